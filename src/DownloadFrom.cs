/*
 * Shows a small download dialog that gets an update package, writes it to the temp folder and
 * hands it to a separate installer program. When the form loads, a zip already held in memory is
 * written out directly; otherwise the package is fetched by HTTP POST while progress callbacks
 * update the labels and bar from any thread. Both paths end in StartInstallerApplication, which
 * extracts the embedded installer executable next to the package and starts it with the package
 * path, the current app folder, the executable path and the app's own command-line arguments. The
 * dialog result tells the caller whether the hand-off succeeded.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ALVOVIA.AutoUpdater
{
    /// <summary>
    /// Form that runs the whole update hand-off from its Load event and then closes itself; the
    /// AutoUpdateInfo given to the constructor drives every step.
    /// </summary>
    public class DownloadFrom : Form
    {
        #region - Private Members -

        private Label lbl_download_size;
        private Label lbl_download;
        private PictureBox pictureBox1;
        private ProgressBar pbr_download;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Update settings: an in-memory zip, download endpoint details and whether to elevate the
        /// installer.
        /// </summary>
        private AutoUpdateInfo _autoUpdateInfo = null;
        /// <summary>
        /// Left at default until the first progress callback, which serves as the "not yet started"
        /// marker for the speed calculation.
        /// </summary>
        private DateTime _startedOn = new DateTime();
        /// <summary>
        /// Temp folder where the package and installer executable are written; set on load, before
        /// either download path runs.
        /// </summary>
        private string _tempPath = "";

        #endregion - Private Members -

        #region - Private Methods -

        public DownloadFrom(AutoUpdateInfo input)
        {
            InitializeComponent();
            _autoUpdateInfo = input;
            // The work starts on Load rather than here, so the window exists before any Invoke
            // marshalling happens.
            this.Load += RaiseFormLoadedEvent;
        }

        private async void RaiseFormLoadedEvent(object sender, EventArgs e)
        {
            // Unsubscribing makes the handler run only once, even if Load fires again.
            this.Load -= RaiseFormLoadedEvent;
            _tempPath = Path.GetTempPath();
            // A non-empty in-memory zip skips the network entirely.
            if (_autoUpdateInfo.InstallZipFile != null && _autoUpdateInfo.InstallZipFile.Length > 0)
            {
                AutoUpdateManager.Log($"File copy Started");
                // The zip is named after the running executable, e.g. "App.exe" becomes "App.zip";
                // an empty location falls back to a fixed name.
                var fileName = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = "ALVOVIA.installation.zip";
                else
                {
                    fileName = Path.GetFileName(fileName);
                    if (fileName.ToLower().EndsWith(".exe"))
                        fileName = fileName.Substring(0, fileName.Length - 4);
                    fileName += ".zip";
                }
                var zipPath = Path.Combine(_tempPath, fileName);
                // Any leftover file from an earlier run is removed before the bytes are written.
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
                File.WriteAllBytes(zipPath, _autoUpdateInfo.InstallZipFile);
                StartInstallerApplication(zipPath);
                this.DialogResult = DialogResult.OK;
                return;
            }
            AutoUpdateManager.Log($"Downloading Started");
            await InitDownloading();
        }

        /// <summary>
        /// Called from progress callbacks that may run off the UI thread; in that case it re-enters
        /// itself through Invoke on the form's thread.
        /// </summary>
        private void SetText(Control control, string text)
        {
            if (control.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                Invoke(d, new object[] { control, text });
            }
            else
            {
                control.Text = text;
            }
        }

        private void SetPercentage(ProgressBar control, int value)
        {
            if (control.InvokeRequired)
            {
                SetPercentageCallback d = new SetPercentageCallback(SetPercentage);
                Invoke(d, new object[] { control, value });
            }
            else
            {
                control.Value = value;
            }
        }

        /// <summary>
        /// Returns true only when the package was saved and the installer started; every outcome
        /// ends in the finally block, which sets the dialog result and closes the form.
        /// </summary>
        private async Task<bool> InitDownloading()
        {
            bool isSuccess = false;
            try
            {
                var filePath = "";
                AutoUpdateManager.Log($"Downloading {_autoUpdateInfo.DownloadEndpoint.Url}");
                using (var httpClient = new HttpClient())
                {
                    // Optional hook that lets the caller configure the client, such as adding
                    // headers, before the request.
                    if (_autoUpdateInfo.DownloadEndpoint.Authenication != null)
                        _autoUpdateInfo.DownloadEndpoint.Authenication.Invoke(httpClient);
                    StringContent content = null;
                    HttpResponseMessage response = null;
                    if (_autoUpdateInfo.DownloadEndpoint.ApiArgument != null)
                    {
                        // A string argument is sent as-is as the JSON body; any other object is
                        // serialized to JSON first.
                        if (_autoUpdateInfo.DownloadEndpoint.ApiArgument is string)
                            content = new StringContent(_autoUpdateInfo.DownloadEndpoint.ApiArgument.ToString(), Encoding.UTF8, "application/json");
                        else
                            content = new StringContent(JsonSerializer.Serialize(_autoUpdateInfo.DownloadEndpoint.ApiArgument), Encoding.UTF8, "application/json");
                        // Removes the charset parameter from the Content-Type header that
                        // StringContent adds.
                        content.Headers.ContentType.CharSet = "";
                        response = await httpClient.PostAsync(_autoUpdateInfo.DownloadEndpoint.Url, content);
                    }
                    else
                    {
                        // Without an argument the POST is sent with no body.
                        response = await httpClient.PostAsync(_autoUpdateInfo.DownloadEndpoint.Url, content);
                    }
                    response.EnsureSuccessStatusCode();
                    // The saved file's name comes from Content-Disposition, preferring the RFC
                    // 5987 filename* value over plain filename.
                    var fileName = response.Content.Headers.ContentDisposition.FileNameStar;
                    fileName ??= response.Content.Headers.ContentDisposition.FileName;
                    // Only the last path segment is kept, so the file lands directly in the temp
                    // folder; empty, "." and ".." are rejected below.
                    fileName = Path.GetFileName(fileName?.Trim().Trim('"'));
                    if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                        throw new InvalidDataException("Download file name is not valid");
                    filePath = Path.Combine(_tempPath, fileName);
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    var progress = new HttpProgressHandler();
                    progress.ProgressChanged += DownloadProgressChanged;
                    // Streams the body to disk, raising ProgressChanged as bytes arrive; the
                    // handler is detached afterwards.
                    bool fileSaved = await response.CopyToAsync(filePath, progress);
                    progress.ProgressChanged -= DownloadProgressChanged;
                    if (!fileSaved)
                        throw new ArgumentNullException("Download stream empty");
                    AutoUpdateManager.Log($"Downloading successfully completed");
                }
                StartInstallerApplication(filePath);
                AutoUpdateManager.Log($"Downloading and starting installation process completed");
                isSuccess = true;
            }
            catch (Exception ex)
            {
                AutoUpdateManager.Log($"Downloading and starting installation process Failed : {ex}");
                // The finally block still runs after this return, so a failure also closes the
                // form with Cancel.
                return false;
            }
            finally
            {
                this.DialogResult = isSuccess ? DialogResult.OK : DialogResult.Cancel;
                this.Close();
            }
            return true;
        }

        /// <summary>
        /// Formats a byte count with a 1024-based unit, e.g. 1536 gives floor(log1024 1536) = 1,
        /// 1536/1024 = 1.5, so "1.5 KB"; zero returns "0B" without a space and a negative count
        /// keeps its sign.
        /// </summary>
        private string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * num).ToString(CultureInfo.InvariantCulture) + ' ' + suf[place];
        }

        /// <summary>
        /// Builds the installer command line and starts it; the package path goes in as --input and
        /// the entry assembly's folder as --output.
        /// </summary>
        private void StartInstallerApplication(string filePath)
        {
            var currentAppExe = Assembly.GetEntryAssembly()?.Location;
            var installApp = Path.GetDirectoryName(currentAppExe);
            var autoUpdateInstallerAppExe = Path.Combine(_tempPath, $"ALVOVIA.AutoUpdateInstaller.exe");
            // The installer is stored as an embedded resource and written to the temp folder on
            // every call, replacing any earlier copy.
            File.WriteAllBytes(autoUpdateInstallerAppExe, Properties.Resources.ALVOVIA_AutoUpdateInstaller);
            AutoUpdateManager.Log($"Installer Application File copied : {autoUpdateInstallerAppExe}");
            StringBuilder param = new StringBuilder($"--input \"{filePath}\" --output \"{installApp}\" --executable \"{currentAppExe}\"");
            var args = Environment.GetCommandLineArgs();
            // Index 0 is the current executable and is skipped; the rest go into one quoted --args
            // value, each wrapped in escaped quotes, e.g. args [app, a, b] give --args "\"a\"
            // \"b\"".
            for (int i = 1; i < args.Length; i++)
            {
                if (i.Equals(1))
                {
                    param.Append($" --args \"");
                }
                param.Append($"\\\"{args[i]}\\\"");
                param.Append(i.Equals(args.Length - 1) ? "\"" : " ");
            }
            AutoUpdateManager.Log($"Installation application arguments: {param}");
            var process = new ProcessStartInfo
            {
                FileName = autoUpdateInstallerAppExe,
                UseShellExecute = true,
                Arguments = param.ToString()
            };
            // The "runas" verb asks Windows to start the installer elevated; it takes effect only
            // with UseShellExecute set, as above.
            if (_autoUpdateInfo.RunUpdateAsAdmin)
            {
                process.Verb = "runas";
            }
            try
            {
                Process.Start(process);
                AutoUpdateManager.Log($"Installation application successfully started");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                AutoUpdateManager.Log($"Installation application process failed {ex}");
                // After logging, this one native error code is swallowed and any other Win32
                // failure is rethrown to the caller.
                if (ex.NativeErrorCode == 1223) { }
                else throw;
            }
        }

        private delegate void SetTextCallback(Control control, string text);

        private delegate void SetPercentageCallback(ProgressBar control, int value);

        /// <summary>
        /// The first callback only records the start time; later ones show average bytes per second
        /// since then, and sizes only when the total is known.
        /// </summary>
        private void DownloadProgressChanged(object? sender, HttpProgressEventArgs e)
        {
            if (_startedOn == default(DateTime))
            {
                _startedOn = DateTime.Now;
            }
            else
            {
                var time = DateTime.Now - _startedOn;
                double seconds = time.TotalSeconds;
                if (seconds > 0)
                {
                    double speed = e.BytesTransferred / seconds;
                    SetText(lbl_download, $"Downloading at {speed}/s.");
                    if (e.TotalBytes > 0)
                        SetText(lbl_download_size, $"{BytesToString(e.BytesTransferred)} / {BytesToString(e.TotalBytes)}");
                    else
                        SetText(lbl_download_size, "");
                }
            }
            // The bar is updated on every callback, including the first.
            SetPercentage(pbr_download, (int)e.ProgressPercentage);
        }

        #endregion - Private Methods -

        #region - Protected Methods -

        /// <summary>
        /// Disposes designer components along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion - Protected Methods -

        #region - Windows Form Designer generated code -

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_download_size = new System.Windows.Forms.Label();
            this.lbl_download = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pbr_download = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lbl_download_size
            // 
            this.lbl_download_size.Location = new System.Drawing.Point(263, 20);
            this.lbl_download_size.Name = "lbl_download_size";
            this.lbl_download_size.Size = new System.Drawing.Size(135, 15);
            this.lbl_download_size.TabIndex = 7;
            // 
            // lbl_download
            // 
            this.lbl_download.Location = new System.Drawing.Point(83, 16);
            this.lbl_download.Name = "lbl_download";
            this.lbl_download.Size = new System.Drawing.Size(128, 15);
            this.lbl_download.TabIndex = 6;
            this.lbl_download.Text = "Downloading Update...";
            // 
            // pictureBox1
            // 
            this.pictureBox1.ErrorImage = null;
            this.pictureBox1.Image = global::ALVOVIA.AutoUpdater.Properties.Resources.download_32;
            this.pictureBox1.Location = new System.Drawing.Point(10, 16);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(63, 54);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // pbr_download
            // 
            this.pbr_download.Location = new System.Drawing.Point(83, 49);
            this.pbr_download.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pbr_download.Name = "pbr_download";
            this.pbr_download.Size = new System.Drawing.Size(319, 26);
            this.pbr_download.TabIndex = 4;
            // 
            // DownloadFrom
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(413, 90);
            this.Controls.Add(this.lbl_download_size);
            this.Controls.Add(this.lbl_download);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.pbr_download);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DownloadFrom";
            this.Text = "Software Update";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion - Windows Form Designer generated code -
    }
}
