/*
 * Starts an application packed onto the end of this executable. A fixed-size footer at the very
 * end gives the sizes and SHA-256 hashes of two zip archives stored after the launcher's own
 * bytes. Main reads the footer, then calls Prepare once for the runtime archive and once for the
 * app archive. Each call copies its archive out, checks its hash and unpacks it into a per-user
 * cache folder named by that hash, reusing the folder when Ready finds it complete. The runtime
 * executable is then run with the app folder and the user's quoted arguments, and its exit code
 * becomes this process's.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class FastLauncher {
    /// <summary>
    /// Footer layout in characters: a 12-character magic line, two 20-digit decimal sizes at 12 and
    /// 32, and two 64-character hex hashes at 52 and 116; the byte at 180 is not read.
    /// </summary>
    private const int FooterSize = 181;

    /// <summary>
    /// Wraps one argument in double quotes so the child's command-line parser gives back the same
    /// string. Runs of backslashes are counted and written only once the next character is known:
    /// before a quote they are doubled plus one, and at the end they are doubled. Example: a\"b
    /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value) {
        StringBuilder output = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') {
                slashes++;
            } else {
                output.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                output.Append(c);
                slashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        output.Append('\\', slashes * 2);
        output.Append('"');
        return output.ToString();
    }

    /// <summary>
    /// Gives lowercase hex with no separators, the same form Prepare requires of the footer hashes.
    /// </summary>
    private static string Digest(byte[] data) {
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// A cache folder counts as usable only when the .complete marker and its kind's sentinel files
    /// exist; a runtime folder needs the executable and two bundled DLLs.
    /// </summary>
    private static bool Ready(string folder, bool engine) {
        if (!File.Exists(Path.Combine(folder, ".complete"))) {
            return false;
        }
        if (!engine) {
            return File.Exists(Path.Combine(folder, "opsie-runtime.json"));
        }
        return File.Exists(Path.Combine(folder, "OpsieRuntime.exe")) &&
            File.Exists(Path.Combine(folder, "_internal", "python314.dll")) &&
            File.Exists(Path.Combine(folder, "_internal", "PySide6", "Qt6WebEngineCore.dll"));
    }

    private static string Prepare(string self, long offset, long size, string hash, bool engine) {
        // The hash becomes part of a folder name and a mutex name, so only 64 lowercase hex digits
        // are let through.
        if (!Regex.IsMatch(hash, "^[a-f0-9]{64}$")) {
            throw new InvalidDataException("Invalid cache identifier.");
        }
        string kind = engine ? "Runtime" : "Apps";
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Opsie", "ExportCache", kind);
        string cache = Path.Combine(root, hash);
        if (Ready(cache, engine)) {
            return cache;
        }
        // One named mutex per kind and hash stops concurrent launches from unpacking the same
        // archive at once; the Local prefix scopes it to the current session.
        using (Mutex mutex = new Mutex(false, "Local\\OpsieExport_" + kind + "_" + hash)) {
            bool haveLock = false;
            try {
                // Waits up to two minutes. An abandoned mutex still grants ownership, so a crashed
                // earlier launch does not block later ones.
                try { haveLock = mutex.WaitOne(120000); } catch (AbandonedMutexException) { haveLock = true; }
                if (!haveLock) {
                    throw new IOException("Another launch is still preparing this application. Try again shortly.");
                }
                // Checked again under the lock, since another launch may have finished the folder
                // while this one waited.
                if (Ready(cache, engine)) {
                    return cache;
                }
                Directory.CreateDirectory(root);
                // Unpacking goes into a fresh, uniquely named folder so a half-written result
                // never appears under the cache name.
                string working = Path.Combine(root, ".preparing-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(working);
                string zipPath = Path.Combine(working, ".payload.zip");
                using (FileStream source = File.OpenRead(self), local = File.Create(zipPath))
                using (SHA256 sha = SHA256.Create()) {
                    source.Position = offset;
                    byte[] buffer = new byte[1024 * 1024];
                    long remaining = size;
                    while (remaining > 0) {
                        // Reads one buffer or whatever is left, whichever is smaller; a zero-byte
                        // read means the file ended before size bytes.
                        int count = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        if (count == 0) {
                            throw new EndOfStreamException("Incomplete application package.");
                        }
                        local.Write(buffer, 0, count);
                        sha.TransformBlock(buffer, 0, count, null, 0);
                        remaining -= count;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // The copied archive is checked against the footer hash before anything in it
                    // is unpacked.
                    if (Digest(sha.Hash) != hash) {
                        throw new InvalidDataException("Application package verification failed.");
                    }
                }
                using (ZipArchive archive = ZipFile.OpenRead(zipPath)) {
                    string scratchPrefix = Path.GetFullPath(working) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        // Each entry's resolved path must stay inside the working folder. A name
                        // whose .. segments or rooted form resolves elsewhere stops the whole
                        // preparation.
                        string target = Path.GetFullPath(Path.Combine(working, entry.FullName));
                        if (!target.StartsWith(scratchPrefix, StringComparison.OrdinalIgnoreCase)) {
                            throw new InvalidDataException("Invalid application asset path.");
                        }
                        // Names ending in a slash are directory entries with no content.
                        if (entry.FullName.EndsWith("/")) {
                            Directory.CreateDirectory(target);
                        } else {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (Stream input = entry.Open(), output = File.Create(target)) { input.CopyTo(output); }
                        }
                    }
                }
                File.Delete(zipPath);
                // The marker is written before the move, so the folder is already complete when it
                // appears under the cache name.
                File.WriteAllText(Path.Combine(working, ".complete"), hash);
                if (Directory.Exists(cache)) {
                    // A folder left under the cache name that failed Ready is moved aside under a
                    // unique name rather than deleted.
                    Directory.Move(cache, cache + ".old-" + Guid.NewGuid().ToString("N"));
                }
                Directory.Move(working, cache);
                if (!Ready(cache, engine)) {
                    throw new InvalidDataException("Application runtime is incomplete.");
                }
                return cache;
            } finally {
                if (haveLock) { mutex.ReleaseMutex(); }
            }
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        // These switches let paths past the legacy length limit through, which deeply nested
        // extracted files may need.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        try {
            string self = Assembly.GetEntryAssembly().Location;
            long totalSize = new FileInfo(self).Length;
            string footer;
            using (FileStream input = File.OpenRead(self)) {
                if (totalSize < FooterSize) {
                    throw new InvalidDataException("Missing application package.");
                }
                input.Position = totalSize - FooterSize;
                byte[] buffer = new byte[FooterSize];
                if (input.Read(buffer, 0, buffer.Length) != buffer.Length) {
                    throw new InvalidDataException("Incomplete footer.");
                }
                footer = Encoding.ASCII.GetString(buffer);
            }
            if (!footer.StartsWith("OPSIEFAST08\n")) {
                throw new InvalidDataException("Missing Opsie application package.");
            }
            // Example: for a 10,000,000-byte file with sizes 6,000,000 and 2,000,000, the launcher
            // occupies the first 1,999,819 bytes, the runtime starts there and the app starts at
            // 7,999,819.
            long engineSize = long.Parse(footer.Substring(12, 20));
            long appSize = long.Parse(footer.Substring(32, 20));
            long launcherSize = totalSize - FooterSize - engineSize - appSize;
            // A nonpositive size, or a launcher part under 256 bytes, means the footer's sizes do
            // not fit this file.
            if (engineSize <= 0 || appSize <= 0 || launcherSize < 256) {
                throw new InvalidDataException("Invalid application package size.");
            }
            // Archive order after the launcher's bytes: the runtime (first size field and first
            // hash), then the app files.
            string engineRoot = Prepare(self, launcherSize, engineSize, footer.Substring(52, 64), true);
            string appRoot = Prepare(self, launcherSize + engineSize, appSize, footer.Substring(116, 64), false);
            // The app folder is passed first, followed by each original argument, quoted
            // separately.
            StringBuilder argument = new StringBuilder("--opsie-project-dir " + Quote(appRoot));
            foreach (string item in args) { argument.Append(" " + Quote(item)); }

            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(engineRoot, "OpsieRuntime.exe"), argument.ToString());
            start.WorkingDirectory = appRoot;
            start.UseShellExecute = false;
            start.EnvironmentVariables["PYINSTALLER_RESET_ENVIRONMENT"] = "1";
            // The keys are copied first because removing entries while enumerating the live
            // collection would fail; the child then sees neither these inherited variables nor a
            // missing reset flag.
            foreach (string key in new System.Collections.ArrayList(start.EnvironmentVariables.Keys)) {
                if (key.StartsWith("_PYI_") || key == "_MEIPASS2") {
                    start.EnvironmentVariables.Remove(key);
                }
            }
            // Blocks until the runtime exits and forwards its exit code.
            using (Process process = Process.Start(start)) {
                process.WaitForExit();
                return process.ExitCode;
            }
        } catch (Exception exception) {
            // When --opsie-test-report is followed by a value, the error goes to a file named from
            // that value instead of a dialog, so unattended runs do not stall.
            int reportIndex = Array.IndexOf(args, "--opsie-test-report");
            if (reportIndex >= 0 && reportIndex + 1 < args.Length) {
                File.WriteAllText(args[reportIndex + 1] + ".launcher-error.txt", exception.ToString());
                return 1;
            }
            MessageBox.Show(exception.Message, "Unable to open application", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
