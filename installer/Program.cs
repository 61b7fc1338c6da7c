using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace ALVOVIA.AutoUpdateInstaller
{
    /// <summary>
    /// Started by ALVOVIA.AutoUpdater (DownloadFrom.StartInstallerApplication) with
    /// --input "zip" --output "program folder" --executable "program exe" [--args "program arguments"]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Exit codes: 1 when --input, --output or --executable is missing, 2 when extraction fails
        /// (the program is then not restarted), 0 once it is started again.
        /// </summary>
        private static int Main(string[] args)
        {
            var input = GetArgument(args, "--input");
            var output = GetArgument(args, "--output");
            var executable = GetArgument(args, "--executable");
            if (input == null || output == null || executable == null)
            {
                Console.Error.WriteLine("Usage: ALVOVIA.AutoUpdateInstaller --input <zip> --output <folder> --executable <exe> [--args \"<arguments>\"]");
                return 1;
            }
            //the program's files are in use until it has exited
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
                process.WaitForExit();
            try
            {
                using (var zip = ZipFile.OpenRead(input))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var path = Path.Combine(output, entry.FullName);
                        // Every entry's parent folder is created first, so files in subfolders
                        // extract even if the zip has no folder entries. Existing files are
                        // overwritten.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        //an entry without a name is a folder
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(path, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Update failed: {ex.Message}");
                return 2;
            }
            // A missing --args starts the program with no arguments.
            Process.Start(executable, GetArgument(args, "--args") ?? "");
            return 0;
        }
        private static string GetArgument(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            // A name that is absent, or is the last argument with no value after it, gives null.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
