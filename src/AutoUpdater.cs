/*
 * Checks whether a newer version than the installed one is available and, if so, shows a download
 * dialog and then shuts the running application down. Start validates the AutoUpdateInfo settings.
 * StartProcessAsync then compares InstalledVersion with a version taken either from CurrentVersion
 * or from a POST to the version endpoint, which an optional IHttpVersionResponseHandler may parse.
 * When the dialog returns OK, Exit closes other processes running the same executable and then
 * ends the host as a WinForms, WPF or plain process. Log lines gather in a static buffer that is
 * appended to a daily file, and the HttpClient extensions copy response streams while raising
 * progress events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ALVOVIA.AutoUpdater
{
    /// <summary>
    /// Describes one HTTP endpoint: its address, an optional object serialized to JSON as the
    /// request body, and an optional hook that prepares the HttpClient before the call.
    /// </summary>
    public class EndpointInfo
    {
        public string Url { get; set; }
        public object ApiArgument { get; set; }
        public IHttpAuthenicationHandler Authenication { get; set; }
    }
    /// <summary>
    /// Adds an optional parser that turns the response text into a Version; without it, the text
    /// itself must be a valid version string.
    /// </summary>
    public class VesionEndpointInfo : EndpointInfo {
        public IHttpVersionResponseHandler Response { get; set; }
    }
    public class AutoUpdateInfo
    {
        /// <summary>
        /// if this property is null then we need to check version from version url
        /// </summary>
        public Version CurrentVersion { get; set; }
        /// <summary>
        /// Required; the fetched or given version is compared with this one, and it is the fallback
        /// whenever the version lookup fails or yields nothing.
        /// </summary>
        public Version InstalledVersion { get; set; }
        public EndpointInfo DownloadEndpoint { get; set; }
        public VesionEndpointInfo VersionEndpoint { get; set; }
        public bool RunUpdateAsAdmin { get; set; }
        /// <summary>
        /// Start requires either this array with at least one byte or a download endpoint URL that
        /// is not blank.
        /// </summary>
        public byte[] InstallZipFile { get; set; }
    }
    public class AutoUpdateManager
    {
        /// <summary>
        /// Runs once before first use: creates the shared log buffer and adds TLS 1.0, 1.1 and 1.2
        /// to the protocols ServicePointManager allows, keeping any already set; a
        /// NotSupportedException from that setting is swallowed so the class still loads.
        /// </summary>
        static AutoUpdateManager()
        {
            LogBuilder = new StringBuilder();
            try
            {
                // https://learn.microsoft.com/en-us/answers/questions/120375/the-request-was-aborted-could-not-create-ssltls-s.html
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
            }
        }
        /// <summary>
        /// Shared by every instance and by Log; entries stay here only until WriteLogToFile appends
        /// and clears them.
        /// </summary>
        private static StringBuilder LogBuilder;
        /// <summary>
        /// Set in StartProcessAsync from Application.MessageLoop and read by Exit to choose how to
        /// end the host.
        /// </summary>
        private bool _isWinFormsApplication = false;
        private AutoUpdateInfo _autoUpdate = null;
        private AutoUpdateManager(AutoUpdateInfo autoUpdate)
        {
            _autoUpdate = autoUpdate;
        }
        /// <summary>
        /// Runs the whole check synchronously and blocks the caller until it is done; returns true
        /// only when the download dialog ended with OK and Exit was called. Invalid settings throw
        /// MissingMemberException, but the finally block still logs and writes the log file first.
        /// </summary>
        public static bool Start(AutoUpdateInfo autoUpdateInfo)
        {
            try
            {
                Log($"Version started");
                if (autoUpdateInfo == null)
                    throw new MissingMemberException($"{nameof(autoUpdateInfo)} may not be null");
                if (autoUpdateInfo.InstalledVersion == null)
                    throw new MissingMemberException($"{nameof(autoUpdateInfo.InstalledVersion)} may not be null");
                // A version source is needed: a fixed CurrentVersion or a version endpoint URL
                // that is not null, empty or white space.
                if (autoUpdateInfo.CurrentVersion == null && string.IsNullOrWhiteSpace(autoUpdateInfo.VersionEndpoint?.Url))
                    throw new MissingMemberException($"Please set {nameof(autoUpdateInfo.CurrentVersion)} or {nameof(autoUpdateInfo.VersionEndpoint)}");
                if (autoUpdateInfo.InstalledVersion == null)
                    throw new MissingMemberException($"{nameof(autoUpdateInfo.InstalledVersion)} may not be null");
                // A null InstallZipFile counts as length 0 through the null-conditional and
                // coalescing operators.
                if ((autoUpdateInfo.InstallZipFile?.Length ?? 0) == 0 && string.IsNullOrWhiteSpace(autoUpdateInfo.DownloadEndpoint?.Url))
                    throw new MissingMemberException($"Please set {nameof(autoUpdateInfo.InstallZipFile)} or {nameof(autoUpdateInfo.DownloadEndpoint)}");
                return new AutoUpdateManager(autoUpdateInfo).StartProcessAsync().GetAwaiter().GetResult();
            }
            finally
            {
                Log($"Version Finished");
                WriteLogToFile();
            }
        }
        /// <summary>
        /// Entries are stamped with the current culture's full date/time pattern and stay in memory
        /// until WriteLogToFile runs.
        /// </summary>
        internal static void Log(string message)
        {
            LogBuilder.AppendLine($"{DateTime.Now.ToString("F")} {message}");
        }
        /// <summary>
        /// Appends the buffered entries to one file per calendar day under the application base
        /// folder. It then clears the buffer so the later call in Start's finally block does not
        /// write them again. Any failure is swallowed; if it happens before Clear, the buffer keeps
        /// its entries.
        /// </summary>
        private static void WriteLogToFile()
        {
            try
            {
                //this log only gather for one session not a real time
                var logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"AutoUpdateLog");
                if (!Directory.Exists(logFolder))
                    Directory.CreateDirectory(logFolder);
                File.AppendAllText(Path.Combine(logFolder, $"ALVOVIA.AutoUpdate{DateTime.Today.ToString("dd MMM yyyy")}.log"), LogBuilder.ToString());
                LogBuilder.Clear();
                //cleaning old logs
                DeleteOldFiles(logFolder);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Removes each file in the folder last written more than seven days ago. The first error,
        /// such as a file in use, silently ends the clean-up and leaves the remaining files.
        /// </summary>
        private static void DeleteOldFiles(string folderPath)
        {
            try
            {
                Directory.GetFiles(folderPath)
                    .Select(f => new FileInfo(f))//get all file
                    .Where(f => f.LastWriteTime < DateTime.Now.AddDays(-7))
                    .ToList().ForEach(f => f.Delete());
            }
            catch
            {
            }
        }
        /// <summary>
        /// Records whether a WinForms message loop is already running; without one, visual styles
        /// are enabled so the download dialog is drawn with themed controls.
        /// </summary>
        async Task<bool> StartProcessAsync()
        {
            _isWinFormsApplication = Application.MessageLoop;
            if (!_isWinFormsApplication)
                Application.EnableVisualStyles();
            // The lookup runs on a thread-pool thread and is waited on there, so its awaits do not
            // need the caller's synchronization context. GetCurrentVersion catches its own
            // exceptions and falls back to InstalledVersion.
            Version currentVersion = Task.Run(GetCurrentVersion).GetAwaiter().GetResult();
            // Only a strictly newer version starts the download: 1.2.0 installed against 1.3.0
            // proceeds, while 1.3.0 against 1.3.0 logs that the installed version is the latest.
            if (_autoUpdate.InstalledVersion < currentVersion)
            {
                Log($"Version: " + _autoUpdate.InstalledVersion.ToString() + " - " + currentVersion.ToString());
                if (DownloadUpdate())
                {
                    Log("Download process completed");
                    // The log is flushed here because Exit may end the process through
                    // Environment.Exit, which skips the finally block in Start.
                    WriteLogToFile();
                    Exit();
                    Log($"Process killed");
                    return true;
                }
            }
            else
            {
                Log($"Installed version is latest " + _autoUpdate.InstalledVersion.ToString());
            }
            return false;
        }
        /// <summary>
        /// Returns CurrentVersion when it is set; otherwise it POSTs to the version endpoint and
        /// turns the reply text into a Version. Any exception, from the network or from parsing, is
        /// logged, and the result falls back to InstalledVersion, which StartProcessAsync treats as
        /// no update.
        /// </summary>
        private async Task<Version> GetCurrentVersion()
        {
            try
            {
                if (_autoUpdate.CurrentVersion != null)
                    return _autoUpdate.CurrentVersion;
                Log($"Version Url: { _autoUpdate.VersionEndpoint.Url}");
                using (HttpClient httpClient = new HttpClient())
                {
                    if (_autoUpdate.VersionEndpoint.Authenication != null)
                        _autoUpdate.VersionEndpoint.Authenication.Invoke(httpClient);
                    StringContent content = null;
                    var response = default(HttpResponseMessage);
                    if (_autoUpdate.VersionEndpoint.ApiArgument != null)
                    {
                        // The argument object is serialized with System.Text.Json and sent as a
                        // UTF-8 JSON body.
                        content = new StringContent(JsonSerializer.Serialize(_autoUpdate.VersionEndpoint.ApiArgument), Encoding.UTF8, "application/json");
                        content.Headers.ContentType.CharSet = "";
                        response = await httpClient.PostAsync(_autoUpdate.VersionEndpoint.Url, content);
                    }
                    else
                    {
                        // Content is still null here, so the POST carries no body.
                        response = await httpClient.PostAsync(_autoUpdate.VersionEndpoint.Url, content);
                    }
                    // The body is read whatever the status code; text that is not a version then
                    // fails in the parser or the Version constructor and ends in the catch below.
                    var responseResult = response.Content.ReadAsStringAsync().Result;
                    Log($"Version Api result: {responseResult}");
                    if (_autoUpdate.VersionEndpoint.Response != null)
                    {
                        var result = _autoUpdate.VersionEndpoint.Response.Parse(responseResult);
                        Log($"Version Api result: {result?.ToString()}");
                        // A null result from the handler falls back to InstalledVersion, so no
                        // update follows.
                        return result ?? _autoUpdate.InstalledVersion;
                    }
                    else if(!string.IsNullOrWhiteSpace(responseResult))
                        return new Version(responseResult);
                }
            }
            catch(Exception exc)
            {
                Log("Version checking error: " + exc.ToString());
            }
            return _autoUpdate.InstalledVersion;
        }
        /// <summary>
        /// First handles every other process with the same name and the same executable path: it
        /// asks each one to close its main window, waits up to 10 seconds, and kills it if it is
        /// still running. Processes whose module can't be read raise Win32Exception and are
        /// skipped. It then ends this application: Application.Exit inside a WinForms loop, a
        /// dispatcher-queued Shutdown for WPF, otherwise Environment.Exit with code 0.
        /// </summary>
        private void Exit()
        {
            var currentProcess = Process.GetCurrentProcess();
            var processesByName = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (var process in processesByName)
            {
                string processFileName;
                try
                {
                    processFileName = process.MainModule?.FileName;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue;
                }
                // The Id check keeps the loop from killing the current process, and matching on
                // the file path leaves unrelated programs that share the process name alone.
                if (process.Id != currentProcess.Id && currentProcess.MainModule?.FileName == processFileName)
                {
                    if (process.CloseMainWindow())
                    {
                        // WaitForExit takes milliseconds, so 10 seconds becomes 10000.
                        process.WaitForExit((int)TimeSpan.FromSeconds(10).TotalMilliseconds);
                    }

                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            if (_isWinFormsApplication)
            {
                Application.Exit();
            }
            else if (System.Windows.Application.Current != null)
            {
                // BeginInvoke queues the shutdown on the UI thread and returns at once, so Start
                // still returns true to its caller.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
            }
            else
            {
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Shows the download dialog modally with the update settings; only DialogResult.OK counts
        /// as success. A TargetInvocationException is logged and gives false, while other
        /// exceptions propagate to Start; the using block disposes the form either way.
        /// </summary>
        private bool DownloadUpdate()
        {
            using (var form = new DownloadFrom(this._autoUpdate))
            {
                try
                {
                    var dialogResult = form.ShowDialog();
                    return dialogResult.Equals(DialogResult.OK);
                }
                catch (TargetInvocationException te)
                {
                    Log("Download Form Exception: " + te.ToString());
                }
            }
            return false;
        }
    }
    public static class HttpClientProgressExtensions
    {
        /// <summary>
        /// Requests with ResponseHeadersRead so the body is streamed instead of buffered, and
        /// throws on a non-success status. Without a handler or a Content-Length header it makes a
        /// plain copy with no progress; otherwise it copies in 81920-byte chunks and reports after
        /// each one. The token reaches only the chunked copy, not GetAsync.
        /// </summary>
        public static async Task DownloadDataAsync(this HttpClient client, string requestUrl, Stream destination, HttpProgressHandler progressHandler = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var response = await client.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var contentLength = response.Content.Headers.ContentLength;
                using (var download = await response.Content.ReadAsStreamAsync())
                {
                    if (progressHandler == null || !contentLength.HasValue)
                    {
                        await download.CopyToAsync(destination);
                        return;
                    } 
                    await download.CopyToAsync(destination, 81920, contentLength.Value, progressHandler, cancellationToken);

                }
            }
        }
        /// <summary>
        /// Used both as the FileStream buffer size and as the chunk size of the progress copy.
        /// </summary>
        private static int BUFFER_SIZE = 8192;
        /// <summary>
        /// Writes the response body to destinationFile, creating or overwriting it, and returns
        /// true when it copied. The file is opened before the length check, so a zero-length body
        /// leaves an empty file and returns false.
        /// </summary>
        public static async Task<bool> CopyToAsync(this HttpResponseMessage response, string destinationFile, HttpProgressHandler progressHandler = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var downloaded = false;
            var contentLength = response.Content.Headers.ContentLength;
            using (var download = await response.Content.ReadAsStreamAsync())
            {
                using (Stream destination = new FileStream(destinationFile, FileMode.Create, FileAccess.Write,
                   FileShare.None, BUFFER_SIZE, true))
                {
                    if (download.Length > 0)
                    {
                        if (progressHandler == null || !contentLength.HasValue)
                        {
                            await download.CopyToAsync(destination);
                            return true;
                        }
                        await download.CopyToAsync(destination, BUFFER_SIZE, contentLength.Value, progressHandler, cancellationToken);
                        downloaded = true;
                    }
                }
            }
            return downloaded;
        }
        /// <summary>
        /// Reads up to bufferSize bytes at a time until ReadAsync returns 0, writes each chunk, and
        /// reports the running total against totalBytes. ConfigureAwait(false) lets continuations
        /// run on pool threads, so progress events may arrive off the UI thread.
        /// </summary>
        private static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, long totalBytes, HttpProgressHandler progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (bufferSize < 0)
                throw new ArgumentOutOfRangeException("bufferSize");
            if (source == null)
                throw new ArgumentNullException("source");
            if (!source.CanRead)
                throw new InvalidOperationException("'source' is not readable.");
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (!destination.CanWrite)
                throw new InvalidOperationException("'destination' is not writable.");

            byte[] buffer = new byte[bufferSize];
            long totalBytesRead = 0L;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // If every read fills an 81920-byte buffer and totalBytes is 819200, ten reports
                // follow, at 10, 20 and so on up to 100 percent.
                progress?.Report(new HttpProgressEventArgs(totalBytes, totalBytesRead));
            }
        }
    }
    public delegate void HttpProgressEventHandler(object sender, HttpProgressEventArgs e);
    public class HttpProgressEventArgs
    {
        public HttpProgressEventArgs(long totalBytes, long bytesTransferred)
        {
            this.TotalBytes = totalBytes;
            this.BytesTransferred = bytesTransferred;
            this.ProgressPercentage = GetProgressPercentage(totalBytes, bytesTransferred);
        }

        public long TotalBytes { get; private set; }
        public long BytesTransferred { get; private set; }
        public float ProgressPercentage { get; private set; }

        /// <summary>
        /// Computed in float: 512 of 2048 bytes gives 25. A totalBytes of 0 yields Infinity or NaN
        /// instead of an exception, because float division does not throw.
        /// </summary>
        private float GetProgressPercentage(float totalBytes, float currentBytes)
            => (currentBytes / totalBytes) * 100;
    }
    public class HttpProgressHandler
    {
        public event HttpProgressEventHandler ProgressChanged;

        /// <summary>
        /// Raises ProgressChanged on the calling thread; with no subscribers it does nothing.
        /// </summary>
        public void Report(HttpProgressEventArgs e)
        {
            if (ProgressChanged != null)
                this.ProgressChanged?.Invoke(this, e);
        }
    }
    /// <summary>
    /// Implemented by callers to prepare the HttpClient before the version request, such as by
    /// adding headers.
    /// </summary>
    public interface IHttpAuthenicationHandler
    {
        void Invoke(HttpClient httpClient);
    }
    /// <summary>
    /// Turns the raw version endpoint response into a Version. Returning null makes
    /// GetCurrentVersion fall back to InstalledVersion, and a thrown exception is caught and logged
    /// with the same fallback.
    /// </summary>
    public interface IHttpVersionResponseHandler
    {
        Version Parse(string response);
    }
}
