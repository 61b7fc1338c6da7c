using System;
using System.IO;
using System.Reflection;
using ALVOVIA.AutoUpdater;

namespace ALVOVIA.AutoUpdater.Example
{
    internal static class Program
    {
        /// <summary>
        /// ALVOVIA.AutoUpdater.Example.exe server-url [update-zip]
        /// </summary>
        private static void Main(string[] args)
        {
            var server = args[0].TrimEnd('/');
            var installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // InstallZipFile is null unless a second argument names a zip, whose bytes are then
            // passed as they are.
            var updateStarted = AutoUpdateManager.Start(new AutoUpdateInfo
            {
                InstalledVersion = installedVersion,
                VersionEndpoint = new VesionEndpointInfo { Url = server + "/version" },
                DownloadEndpoint = new EndpointInfo
                {
                    Url = server + "/download",
                    ApiArgument = new { Name = "ALVOVIA.AutoUpdater.Example", Version = installedVersion.ToString() }
                },
                InstallZipFile = args.Length > 1 ? File.ReadAllBytes(args[1]) : null
            });
            Console.WriteLine($"Version {installedVersion}: AutoUpdateManager.Start returned {updateStarted}");
        }
    }
}
