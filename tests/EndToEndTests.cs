using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ALVOVIA.AutoUpdater.Tests
{
    /// <summary>
    /// The built example (1.0.0) updates itself to 2.0.0 from the stand-in update server, through the installer.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// Root is four folders above the test output folder. Built relies on that output lying
        /// under Root/tests.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Lazy builds the 2.0.0 release only once for both tests. The zip's name is the version
        /// the server offers, and the built files sit at the zip's root.
        /// </summary>
        private static readonly Lazy<string> Release = new Lazy<string>(() =>
        {
            var folder = NewFolder();
            using (var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Path.Combine(Root, "example")}\" -c Release -p:Version=2.0.0 -o \"{Path.Combine(folder, "build")}\"") { UseShellExecute = false }))
                build.WaitForExit();
            ZipFile.CreateFromDirectory(Path.Combine(folder, "build"), Path.Combine(folder, "2.0.0.zip"));
            return folder;
        });

        [Fact]
        public void ExampleUpdatesThroughTheDownload() => AssertExampleUpdates(false);

        [Fact]
        public void ExampleUpdatesFromZipBytes() => AssertExampleUpdates(true);

        private static void AssertExampleUpdates(bool fromZip)
        {
            var work = NewFolder();
            // The app runs from a copy, so the installer overwrites that copy and not the built
            // example.
            var app = Directory.CreateDirectory(Path.Combine(work, "app")).FullName;
            foreach (var file in Directory.GetFiles(Built("example")))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            var exe = Path.Combine(app, "ALVOVIA.AutoUpdater.Example.exe");
            bool exited, updated = false;
            var url = $"http://127.0.0.1:{AutoUpdateManagerTests.FreePort()}/";
            using (var server = Process.Start(new ProcessStartInfo(Path.Combine(Built(Path.Combine("stubs", "UpdateServer")), "UpdateServer.exe"), $"{url} \"{Release.Value}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The server's first line is awaited so it is listening before the example asks
                // it.
                server.StandardOutput.ReadLine();
                var example = new ProcessStartInfo(exe, url + (fromZip ? $" \"{Path.Combine(Release.Value, "2.0.0.zip")}\"" : "")) { UseShellExecute = false };
                // Temporary files of the run land in the work folder.
                example.EnvironmentVariables["TMPDIR"] = work;
                using (var process = Process.Start(example))
                {
                    //Start ends the program once the installer is started
                    exited = process.WaitForExit(60000);
                    if (!exited)
                        process.Kill();
                }
                //the installer restarts the example, which finds itself up to date
                var log = Path.Combine(app, "AutoUpdateLog");
                // The log is polled for at most 120 × 500 ms = 60 s.
                for (var i = 0; i < 120 && !updated; i++)
                {
                    Thread.Sleep(500);
                    var text = Directory.Exists(log) ? string.Concat(Directory.GetFiles(log).Select(File.ReadAllText)) : "";
                    // The restarted build logs its four-part assembly version, 2.0.0.0.
                    updated = text.Contains("Installation application successfully started") && text.Contains("Installed version is latest 2.0.0.0");
                }
                server.Kill();
            }
            Assert.True(exited);
            Assert.True(updated);
            Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(exe).Version);
        }

        /// <summary>A project's output folder, built like the tests'.</summary>
        private static string Built(string project) => Path.Combine(Root, project, AppDomain.CurrentDomain.BaseDirectory.Substring(Path.Combine(Root, "tests").Length + 1));

        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }
}
