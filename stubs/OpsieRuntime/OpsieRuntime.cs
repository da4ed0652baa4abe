using System;
using System.Collections;
using System.IO;

/// <summary>
/// Stand-in for OpsieRuntime.exe, the Python/PySide6 runtime that the launcher starts, which is
/// not part of this project. It only shows what the launcher handed over: each argument on its own
/// line, the working directory, PYINSTALLER_RESET_ENVIRONMENT and any _PYI_* or _MEIPASS2 variable
/// still set. It exits with the number after --exit-code, else 0.
/// </summary>
internal static class OpsieRuntime {
    private static int Main(string[] args) {
        foreach (string item in args) {
            Console.WriteLine("arg: " + item);
        }
        Console.WriteLine("cwd: " + Directory.GetCurrentDirectory());
        Console.WriteLine("PYINSTALLER_RESET_ENVIRONMENT=" + Environment.GetEnvironmentVariable("PYINSTALLER_RESET_ENVIRONMENT"));
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables()) {
            string name = (string)variable.Key;
            if (name.StartsWith("_PYI_") || name == "_MEIPASS2") {
                Console.WriteLine("inherited: " + name);
            }
        }
        int index = Array.IndexOf(args, "--exit-code");
        return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : 0;
    }
}
