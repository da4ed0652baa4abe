/*
 * Tests the packaged launcher end to end by building packages from real build output and running
 * them under Mono. Pack lays out the launcher binary, a runtime zip, an app zip and a 181-byte
 * trailer, and can corrupt one byte of the result. Run starts the package with a private
 * XDG_DATA_HOME and returns the exit code and standard output. AppFolder reads the app digest back
 * from the trailer to find where the launcher should unpack.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Runs the built launcher under Mono on packages made here, each test with its own
/// XDG_DATA_HOME, which is Mono's LocalApplicationData and so holds the cache.
/// </summary>
public class LauncherTests : IDisposable {
    /// <summary>
    /// The first entry is the built runtime program and the other two are empty files; the last
    /// theory case drops python314.dll to make the runtime incomplete.
    /// </summary>
    private const string Runtime = "OpsieRuntime.exe _internal/python314.dll _internal/PySide6/Qt6WebEngineCore.dll";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose removes it with everything inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() {
        Directory.Delete(folder, true);
    }

    /// <summary>A file that the build, in this test's configuration, put beside the given project.</summary>
    private static string Built(string project, string file) {
        // Takes the configuration name from the folder above the test's target-framework output
        // folder.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        // Five levels up from the test output folder is the repository root, which holds both src
        // and stubs.
        return Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", project, "bin", configuration, "net48", file);
    }

    private static byte[] Zip(string entries) {
        using (MemoryStream stream = new MemoryStream()) {
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
                foreach (string name in entries.Split(' ')) {
                    using (Stream output = archive.CreateEntry(name).Open()) {
                        // Only the runtime program gets real content.
                        byte[] data = name == "OpsieRuntime.exe" ? File.ReadAllBytes(Built("stubs/OpsieRuntime", name)) : new byte[0];
                        output.Write(data, 0, data.Length);
                    }
                }
            }
            // The archive is disposed first so that its central directory gets written; ToArray
            // still works after the stream is closed.
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Writes the built launcher, a runtime zip of the given entries, an app zip and the trailer,
    /// then sets the byte that many from the end, if any, to the given value.
    /// </summary>
    private string Pack(string runtimeEntries, int fromEnd = 0, char value = ' ') {
        byte[] runtime = Zip(runtimeEntries);
        byte[] app = Zip("opsie-runtime.json");
        // Trailer: 12-byte magic with newline, two 20-digit lengths, two 64-character digests,
        // newline, 181 bytes in all.
        string trailer = "OPSIEFAST08\n" + runtime.Length.ToString("D20") + app.Length.ToString("D20") +
            Convert.ToHexStringLower(SHA256.HashData(runtime)) + Convert.ToHexStringLower(SHA256.HashData(app)) + "\n";
        MemoryStream package = new MemoryStream();
        package.Write(File.ReadAllBytes(Built("src", "FastLauncher.exe")));
        package.Write(runtime);
        package.Write(app);
        package.Write(Encoding.ASCII.GetBytes(trailer));
        byte[] bytes = package.ToArray();
        // One counts back to the final newline, and 181 reaches the first magic byte.
        if (fromEnd > 0) {
            bytes[bytes.Length - fromEnd] = (byte)value;
        }
        string path = Path.Combine(folder, "MyApp.exe");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Runs the package with _PYI_X and _MEIPASS2 set, which the runtime must not see.</summary>
    private (int Code, string Output) Run(string package, params string[] args) {
        // Setting the working directory to the temporary folder lets OpensPackagedApp see that the
        // launcher switches to the app folder.
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, WorkingDirectory = folder };
        start.ArgumentList.Add(package);
        foreach (string item in args) {
            start.ArgumentList.Add(item);
        }
        start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
        start.Environment["_PYI_X"] = "1";
        start.Environment["_MEIPASS2"] = "1";
        using (Process process = Process.Start(start)) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    private string AppFolder(string package) {
        byte[] bytes = File.ReadAllBytes(package);
        // The last 65 bytes are the app digest and its newline, so the digest names the cache
        // folder.
        return Path.Combine(folder, "data", "Opsie", "ExportCache", "Apps", Encoding.ASCII.GetString(bytes, bytes.Length - 65, 64));
    }

    [Fact]
    public void OpensPackagedApp() {
        string package = Pack(Runtime);
        string app = AppFolder(package);
        (int code, string output) = Run(package, "two words", "a\\\"b", "c:\\dir\\", "", "--exit-code", "7");
        string expected = "arg: --opsie-project-dir\narg: " + app + "\narg: two words\narg: a\\\"b\narg: c:\\dir\\\narg: \n" +
            "arg: --exit-code\narg: 7\ncwd: " + app + "\nPYINSTALLER_RESET_ENVIRONMENT=1\n";
        Assert.Equal(expected, output);
        Assert.Equal(7, code);
        Assert.True(File.Exists(Path.Combine(app, "opsie-runtime.json")));
    }

    [Fact]
    public void ReusesReadyCacheAndUnpacksIncompleteOneAfresh() {
        string package = Pack(Runtime);
        string app = AppFolder(package);
        Assert.Equal(0, Run(package).Code);
        File.WriteAllText(Path.Combine(app, "added"), "");
        Assert.Equal(0, Run(package).Code);
        Assert.True(File.Exists(Path.Combine(app, "added")));
        // Without the marker the cache counts as unfinished. The next run moves it to a single
        // sibling named with ".old-" plus a suffix and unpacks again.
        File.Delete(Path.Combine(app, ".complete"));
        Assert.Equal(0, Run(package).Code);
        Assert.False(File.Exists(Path.Combine(app, "added")));
        string[] old = Directory.GetDirectories(Path.GetDirectoryName(app), Path.GetFileName(app) + ".old-*");
        Assert.True(File.Exists(Path.Combine(Assert.Single(old), "added")));
    }

    /// <summary>
    /// With 181 trailer bytes, 168 hits the second digit of the runtime length, 129 the first
    /// runtime digest character and 182 the last app-zip byte.
    /// </summary>
    [Theory]
    [InlineData(Runtime, 181, 'X', "Missing Opsie application package.")]
    [InlineData(Runtime, 168, 'x', "FormatException")]
    [InlineData(Runtime, 168, '9', "Invalid application package size.")]
    [InlineData(Runtime, 129, 'G', "Invalid cache identifier.")]
    [InlineData(Runtime, 182, '\u0001', "Application package verification failed.")]
    [InlineData(Runtime + " ../x", 0, ' ', "Invalid application asset path.")]
    [InlineData("OpsieRuntime.exe _internal/PySide6/Qt6WebEngineCore.dll", 0, ' ', "Application runtime is incomplete.")]
    public void RefusesPackageThatIsNotWhole(string runtimeEntries, int fromEnd, char value, string message) {
        string report = Path.Combine(folder, "report");
        (int code, string output) = Run(Pack(runtimeEntries, fromEnd, value), "--opsie-test-report", report);
        Assert.Equal(1, code);
        Assert.Contains(message, File.ReadAllText(report + ".launcher-error.txt"));
        Assert.Equal("", output);
    }
}
