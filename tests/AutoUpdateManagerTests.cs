using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Start shares one static log, and its dialog needs the display to itself
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVOVIA.AutoUpdater.Tests
{
    public class AutoUpdateManagerTests
    {
        private static readonly Version Installed = new Version(1, 0);
        private static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdateLog");
        /// <summary>
        /// The date part comes from the current culture's month names, so it has to match how Start
        /// names its log.
        /// </summary>
        private static readonly string LogFile = Path.Combine(LogFolder, $"ALVOVIA.AutoUpdate{DateTime.Today.ToString("dd MMM yyyy")}.log");

        [Fact]
        public void StartRefusesAnIncompleteRequest()
        {
            // Each request lacks something Start needs: the request itself, InstalledVersion, any
            // of CurrentVersion or VersionEndpoint, or a DownloadEndpoint.
            var download = new EndpointInfo { Url = "http://127.0.0.1:1/download" };
            Assert.Throws<MissingMemberException>(() => AutoUpdateManager.Start(null));
            Assert.Throws<MissingMemberException>(() => AutoUpdateManager.Start(new AutoUpdateInfo { CurrentVersion = Installed, DownloadEndpoint = download }));
            Assert.Throws<MissingMemberException>(() => AutoUpdateManager.Start(new AutoUpdateInfo { InstalledVersion = Installed, DownloadEndpoint = download }));
            Assert.Throws<MissingMemberException>(() => AutoUpdateManager.Start(new AutoUpdateInfo { InstalledVersion = Installed, CurrentVersion = Installed }));
        }

        [Fact]
        public async Task VersionEndpointGetsTheArgumentAsJsonAndTheCallersAuthentication()
        {
            // The server answers 0.9, below the installed 1.0, so nothing is downloaded.
            var request = ServeOnce(out var url, 200, "0.9");
            var log = StartAndReadLog(new AutoUpdateInfo
            {
                InstalledVersion = Installed,
                VersionEndpoint = new VesionEndpointInfo { Url = url, ApiArgument = new { Name = "app" }, Authenication = new BearerToken() },
                DownloadEndpoint = new EndpointInfo { Url = url }
            });
            // The object ApiArgument arrives as JSON. The handler's header follows the body, as
            // ServeOnce joins them.
            Assert.Equal("{\"Name\":\"app\"} Bearer token", await request);
            Assert.DoesNotContain("Version checking error", log);
            Assert.Contains("Installed version is latest 1.0", log);

            //the same from a Windows Forms program's running message loop, in a domain of its own:
            //Mono's Windows Forms runs a domain's continuations on the thread that made its first control
            _ = ServeOnce(out url, 200, "0.9");
            // The same setup lets the new domain load the same assemblies. DoCallBack takes a
            // static method, so the URL goes in through SetData.
            var program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            program.SetData("url", url);
            // Windows Forms needs an STA thread.
            var loop = new Thread(() => program.DoCallBack(StartFromMessageLoop)) { IsBackground = true };
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();
            // The time limit catches a Start that waits forever on the thread running the message
            // loop.
            Assert.True(loop.Join(TimeSpan.FromSeconds(30)), "Start did not return");
            // null here would mean Start never returned inside the loop.
            Assert.Equal(false, program.GetData("returned"));
        }

        [Fact]
        public void VersionAnswerIsParsedByTheCallersHandlerAndAFailureFallsBackToTheInstalledVersion()
        {
            // Only the caller's handler can read a version out of "release 0.5".
            _ = ServeOnce(out var url, 200, "release 0.5");
            var log = StartAndReadLog(new AutoUpdateInfo
            {
                InstalledVersion = Installed,
                VersionEndpoint = new VesionEndpointInfo { Url = url, Response = new ReleaseParser() },
                DownloadEndpoint = new EndpointInfo { Url = url }
            });
            // The line break makes sure the logged version is exactly 0.5.
            Assert.Contains("Version Api result: 0.5" + Environment.NewLine, log);

            log = StartAndReadLog(new AutoUpdateInfo
            {
                InstalledVersion = Installed,
                VersionEndpoint = new VesionEndpointInfo { Url = $"http://127.0.0.1:{FreePort()}/version" },
                DownloadEndpoint = new EndpointInfo { Url = url }
            });
            Assert.Contains("Version checking error", log);
            Assert.Contains("Installed version is latest 1.0", log);
        }

        [Fact]
        public async Task AFailedDownloadClosesTheDialogAndStartReturnsFalse()
        {
            // Both a 200 with no file name and a 500 are failed downloads.
            foreach (var status in new[] { 200, 500 })
            {
                //200 without Content-Disposition has no file name
                var request = ServeOnce(out var url, status, "zip");
                var log = StartAndReadLog(new AutoUpdateInfo
                {
                    InstalledVersion = Installed,
                    CurrentVersion = new Version(2, 0),
                    DownloadEndpoint = new EndpointInfo { Url = url, ApiArgument = "raw", Authenication = new BearerToken() }
                });
                // A string ApiArgument is sent as it is, not as a quoted JSON string.
                Assert.Equal("raw Bearer token", await request);
                Assert.Contains("Downloading and starting installation process Failed", log);
            }
        }

        [Fact]
        public void StartAppendsItsLogAndDeletesLogsOlderThanSevenDays()
        {
            Directory.CreateDirectory(LogFolder);
            // Both the name and the write time of this log are over seven days old.
            var old = Path.Combine(LogFolder, "ALVOVIA.AutoUpdate01 Jan 2000.log");
            File.WriteAllText(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
            // Start has to append to this, not replace it.
            File.WriteAllText(LogFile, "earlier session" + Environment.NewLine);
            // With CurrentVersion equal to the installed one there is nothing to install, so Start
            // returns false.
            Assert.False(AutoUpdateManager.Start(new AutoUpdateInfo { InstalledVersion = Installed, CurrentVersion = Installed, InstallZipFile = new byte[1] }));
            Assert.False(File.Exists(old));
            var log = File.ReadAllText(LogFile);
            Assert.StartsWith("earlier session", log);
            Assert.Contains("Version started", log);
            Assert.Contains("Installed version is latest 1.0", log);
        }

        [Fact]
        public async Task DownloadDataAsyncReportsProgressUpToTheWholeFile()
        {
            var served = new string('x', 100000);
            _ = ServeOnce(out var url, 200, served);
            var last = default(HttpProgressEventArgs);
            var progress = new HttpProgressHandler();
            progress.ProgressChanged += (sender, e) => last = e;
            using (var client = new HttpClient())
            using (var stream = new MemoryStream())
            {
                await client.DownloadDataAsync(url, stream, progress);
                Assert.Equal(served, Encoding.UTF8.GetString(stream.ToArray()));
            }
            // The last event covers the whole 100000 bytes.
            Assert.Equal(100000, last.BytesTransferred);
            Assert.Equal(100, last.ProgressPercentage);

            //an error page is no download
            _ = ServeOnce(out url, 500, "error");
            using (var client = new HttpClient())
                await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadDataAsync(url, new MemoryStream(), progress));
        }

        private static void StartFromMessageLoop()
        {
            var url = (string)AppDomain.CurrentDomain.GetData("url");
            var form = new Form();
            // Start runs through BeginInvoke from Shown, so it runs inside the running message
            // loop and not before Application.Run.
            form.Shown += (sender, e) => form.BeginInvoke(new Action(() =>
            {
                AppDomain.CurrentDomain.SetData("returned", AutoUpdateManager.Start(new AutoUpdateInfo { InstalledVersion = Installed, VersionEndpoint = new VesionEndpointInfo { Url = url }, DownloadEndpoint = new EndpointInfo { Url = url } }));
                // Closing the form ends Application.Run, and with it the thread the test joins.
                form.Close();
            }));
            Application.Run(form);
        }

        private static string StartAndReadLog(AutoUpdateInfo info)
        {
            // The log is deleted first, so it holds only this call's lines.
            if (File.Exists(LogFile))
                File.Delete(LogFile);
            Assert.False(AutoUpdateManager.Start(info));
            return File.ReadAllText(LogFile);
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the caller can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Answers one request; its result is the request's body and Authorization header.</summary>
        private static Task<string> ServeOnce(out string url, int status, string answer)
        {
            // HttpListener prefixes must end in a slash.
            url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener is started before this returns, so the request cannot arrive ahead of
            // it.
            return Task.Run(() =>
            {
                var context = listener.GetContext();
                var request = new StreamReader(context.Request.InputStream).ReadToEnd() + " " + context.Request.Headers["Authorization"];
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
                // Only one request is answered. Later requests to the same URL fail.
                listener.Close();
                return request;
            });
        }

        private class BearerToken : IHttpAuthenicationHandler
        {
            public void Invoke(HttpClient httpClient) => httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer token");
        }

        private class ReleaseParser : IHttpVersionResponseHandler
        {
            public Version Parse(string response) => new Version(response.Split(' ').Last());
        }
    }
}
