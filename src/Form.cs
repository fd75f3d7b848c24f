/*
 * Checks for, downloads and starts a Java launcher while a small progress window is shown. init
 * fetches a JSON configuration from a web address, keeps the raw text in jsonString, and reports
 * whether the runtime archive or launcher jar it names is missing under the user's
 * application-data folder. Execute must follow init: without fetched text it reads the config.json
 * cached by an earlier run and starts the launcher only if everything is already on disk.
 * Otherwise it downloads and unpacks what is missing, starts the launcher, and caches the fetched
 * text. Downloads drive the progress bar and stop early when the window is closed or a download
 * fails.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LauncherApp
{
    public class Form : System.Windows.Forms.Form
    {
        /// <summary>
        /// Raw configuration text set by init; Execute reads it, and a null value selects the
        /// offline path that uses the cached config.json.
        /// </summary>
        private string jsonString;
        /// <summary>
        /// Starts false, so init returns false when the fetch or the JSON parse fails; set true
        /// when a required file is missing.
        /// </summary>
        private bool update;
        private IContainer components;
        private ProgressBar progressBar;
        private Button abort;
        private Label labelTitle;
        private Label labelText1;
        private Label labelText2;

        public Form()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns true only when a configuration was fetched and parsed and its runtime archive or
        /// launcher jar is not yet on disk; network and parse failures are swallowed.
        /// </summary>
        public bool init()
        {
            string directory = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/dradanex/launcher/LauncherApp");
            Directory.CreateDirectory(directory);

            // The LAUNCHER_UPDATE_URL environment variable replaces the built-in base address; the
            // query always asks for the Windows environment and the operating system's bitness, 64
            // or 32.
            string configUrl = (Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_URL") ?? "https://guard.vendor.example/guard-websrv/web") + "?command=launcher-update&environment-cd=windows&environment-bit=" + (Environment.Is64BitOperatingSystem ? 64 : 32);
            WebClient webClient = new WebClient();
            webClient.Credentials = new NetworkCredential("abc", "PASSWORD_PLACEHOLDER");
            try 
            {
              jsonString = webClient.DownloadString(configUrl);
            }
            catch (Exception e) 
            {
            }
            
            if (jsonString != null)
            {
                dynamic config = null;
                try
                {
                    config = JsonConvert.DeserializeObject<dynamic>(jsonString);
                }
                catch (Exception e)
                {
                }

                if (config != null)
                {
                    // Keys are read with indexer access on the dynamic JSON object; the int fields
                    // depend on the JSON values converting to int.
                    string envCode = config["environment.cd"];
                    string runtimeCode = config["runtime.cd"];
                    int runtimeBit = config["runtime.bit"];
                    int runtimeVersionNo = config["runtime.version.no"];
                    int runtimeVersionBuild = config["runtime.version.build"];
                    string runtimeUrl = config["runtime.version.url"];
                    string launcherUrl = config["launcher.version.url"];
                    string launcherHash = config["launcher.version.hash"];

                    // With example values environment.cd "win", runtime.cd "jre", bit 64, version
                    // 17 and build 2, this checks environment/win/jre-64-17-2.zip; Execute builds
                    // the same path, so both must change together.
                    if (!File.Exists(directory + "/environment/" + envCode + "/" + runtimeCode + "-" + runtimeBit + "-" + runtimeVersionNo + "-" + runtimeVersionBuild + ".zip"))
                    {
                        update = true;
                    }
                    // The jar is named after launcher.version.hash, so a new hash in the
                    // configuration makes the existing jar count as missing.
                    if (!File.Exists(directory + "/version/" + launcherHash + ".jar"))
                    {
                        update = true;
                    }
                }
            }

            return update;
        }

        /// <summary>
        /// Blocks until any downloads finish, then disposes the window through Invoke whether or
        /// not the launcher was started.
        /// </summary>
        public void Execute()
        {
            string directory = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/dradanex/launcher/LauncherApp");
            Directory.CreateDirectory(directory);

            WebClient webClient = new WebClient();
            webClient.Credentials = new NetworkCredential("dradanex", "PASSWORD_PLACEHOLDER");

            string configPath = directory + "/config.json";
            // Offline path: nothing is downloaded, and the launcher starts only if the cached
            // archive, extracted runtime and jar all exist.
            if (jsonString == null)
            {
                if (File.Exists(configPath))
                {

                    dynamic config = null;
                    try
                    {
                        using (StreamReader sr = new StreamReader(configPath))
                        {
                            string line;
                            StringBuilder sb = new StringBuilder();

                            while ((line = sr.ReadLine()) != null)
                            {
                                sb.AppendLine(line);
                            }

                            // Lines are rejoined with AppendLine, so the text handed to the JSON
                            // parser has normalised line endings.
                            config = JsonConvert.DeserializeObject<dynamic>(sb.ToString());
                            sr.Close();
                        }
                    }
                    catch (Exception e)
                    {
                    }

                    if (config != null)
                    {
                        string envCode = config["environment.cd"];
                        string runtimeCode = config["runtime.cd"];
                        int runtimeBit = config["runtime.bit"];
                        int runtimeVersionNo = config["runtime.version.no"];
                        int runtimeVersionBuild = config["runtime.version.build"];
                        string runtimeUrl = config["runtime.version.url"];
                        string launcherUrl = config["launcher.version.url"];
                        string launcherVersionHash = config["launcher.version.hash"];

                        string envFile = directory + "/environment/" + envCode + "/" + runtimeCode + "-" + runtimeBit + "-" + runtimeVersionNo + "-" + runtimeVersionBuild + ".zip";
                        if (File.Exists(envFile))
                        {
                            // The runtime is extracted into
                            // runtime/<runtime.cd>/<bit>/<version>/<build>, e.g.
                            // runtime/jre/64/17/2; the directory's existence is taken as proof of
                            // a finished extraction.
                            string runtimePath = directory + "/runtime/" + runtimeCode + "/" + runtimeBit + "/" + runtimeVersionNo + "/" + runtimeVersionBuild;
                            if (Directory.Exists(runtimePath))
                            {
                                string launcherFile = directory + "/version/" + launcherVersionHash + ".jar";
                                if (File.Exists(launcherFile))
                                {
                                    string workingDir = directory + "/home";
                                    Directory.CreateDirectory(workingDir);
                                    // The launcher gets, in order: environment code, bitness,
                                    // runtime path, home working directory and the mode flag
                                    // "offline"; the online branch passes the same list ending in
                                    // "online".
                                    ProcessStartInfo processStartInfo = new ProcessStartInfo
                                    {
                                        FileName = Path.GetFullPath(runtimePath + "/bin/java"),
                                        Arguments = "-jar " + QuoteArgument(Path.GetFullPath(launcherFile)) + " " + QuoteArgument(envCode) + " " + runtimeBit + " " + QuoteArgument(runtimePath) + " " + QuoteArgument(Path.GetFullPath(workingDir)) + " \"offline\"",
                                        WorkingDirectory = directory + "/version",
                                        CreateNoWindow = true,
                                        UseShellExecute = false
                                    };
                                    Process process = new Process
                                    {
                                        StartInfo = processStartInfo
                                    };
                                    process.Start();
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Online path: each missing piece is fetched or built in turn (archive, extracted
                // runtime, jar) before the launcher starts.
                dynamic config = null;
                try
                {
                    config = JsonConvert.DeserializeObject<dynamic>(jsonString);
                }
                catch (Exception e)
                {
                }

                if (config != null)
                {
                    string environmentCode = config["environment.cd"];
                    string runtimeCode = config["runtime.cd"];
                    int runtimeBit = config["runtime.bit"];
                    int runtimeVersionNo = config["runtime.version.no"];
                    int runtimeVersionBuild = config["runtime.version.build"];
                    string runtimeUrl = config["runtime.version.url"];
                    string launcherUrl = config["launcher.version.url"];
                    string launcherVersionHash = config["launcher.version.hash"];

                    string downloadEnvPath = directory + "/environment/" + environmentCode + "/" + runtimeCode + "-" + runtimeBit + "-" + runtimeVersionNo + "-" + runtimeVersionBuild + ".zip";
                    while (!File.Exists(downloadEnvPath))
                    {
                        // Downloads go to a uniquely named temp file first, so the final archive
                        // name only appears once the transfer is complete.
                        string tempPath = directory + "/temp/" + Guid.NewGuid().ToString() + ".temp";
                        Directory.CreateDirectory(directory + "/temp");
                        object mutex = new object();
                        bool abort = false;
                        // Invoke runs the bar update on the form's thread; if it throws, e.g.
                        // because the window was closed, the download is marked aborted and the
                        // waiting thread is woken.
                        webClient.DownloadProgressChanged += (sender, evt) =>
                        {
                            if (!IsDisposed)
                            {
                                try
                                {
                                    this.Invoke(new Action(() => { progressBar.Value = evt.ProgressPercentage; }));
                                }
                                catch (Exception e)
                                {
                                    abort = true;
                                    lock (mutex) Monitor.Pulse(mutex);
                                }
                            }
                        };
                        // On a failed download the bar is reset, the flag is set and the window is
                        // disposed; the pulse is sent in every case so the wait below always ends.
                        webClient.DownloadFileCompleted += (sender, evt) =>
                        {
                            try
                            {
                                this.Invoke(new Action(() => { progressBar.Value = 0; if (evt.Error != null) { abort = true; this.Dispose(); } }));
                            }
                            catch (Exception e)
                            {
                                abort = true;
                            }
                            lock (mutex) Monitor.Pulse(mutex);
                        };
                        // The download starts while the lock is held and Monitor.Wait releases it,
                        // so the completion handler cannot pulse before this thread is waiting.
                        lock (mutex)
                        {
                            webClient.DownloadFileAsync(new Uri(runtimeUrl), tempPath);
                            Monitor.Wait(mutex);
                        }
                        // An aborted download leaves its temp file in place and returns without
                        // starting the launcher or writing the cache.
                        if (abort)
                        {
                            return;
                        }
                        Directory.CreateDirectory(directory + "/environment/" + environmentCode);
                        // Moving the finished file into place ends the loop, because the existence
                        // check now succeeds.
                        File.Move(tempPath, downloadEnvPath);
                    }
                    string runtimePath = directory + "/runtime/" + runtimeCode + "/" + runtimeBit + "/" + runtimeVersionNo + "/" + runtimeVersionBuild;
                    // Extracting into a fresh temp folder and then moving it means the runtime
                    // path appears only after a complete extraction; the parent is created first
                    // because Directory.Move needs the parent to exist but not the target.
                    while (!Directory.Exists(runtimePath))
                    {
                        string extractPath = directory + "/temp/" + Guid.NewGuid().ToString();
                        ZipFile.ExtractToDirectory(downloadEnvPath, extractPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(runtimePath));
                        Directory.Move(extractPath, runtimePath);
                    }

                    string launcherPath = directory + "/version/" + launcherVersionHash + ".jar";
                    // Same temp-download-then-move scheme as the runtime archive, using
                    // launcherUrl and the version folder.
                    while (!File.Exists(launcherPath))
                    {
                        string tempPath = directory + "/temp/" + Guid.NewGuid().ToString() + ".temp";
                        Directory.CreateDirectory(directory + "/temp");
                        object mutex = new object();
                        bool abort = false;
                        webClient.DownloadProgressChanged += (sender, evt) =>
                        {
                            if (!IsDisposed)
                            {
                                try
                                {
                                    this.Invoke(new Action(() => { progressBar.Value = evt.ProgressPercentage; }));
                                }
                                catch (Exception e)
                                {
                                    abort = true;
                                    lock (mutex) Monitor.Pulse(mutex);
                                }
                            }
                        };
                        webClient.DownloadFileCompleted += (sender, evt) =>
                        {
                            try
                            {
                                this.Invoke(new Action(() => { progressBar.Value = 0; if (evt.Error != null) { abort = true; this.Dispose(); } }));
                            }
                            catch (Exception e)
                            {
                                abort = true;
                            }
                            lock (mutex) Monitor.Pulse(mutex);
                        };
                        lock (mutex)
                        {
                            webClient.DownloadFileAsync(new Uri(launcherUrl), tempPath);
                            Monitor.Wait(mutex);
                        }
                        if (abort)
                        {
                            return;
                        }
                        Directory.CreateDirectory(directory + "/version/");
                        File.Move(tempPath, launcherPath);
                    }

                    string workingDir = directory + "/home";
                    Directory.CreateDirectory(workingDir);
                    ProcessStartInfo processStartInfo = new ProcessStartInfo
                    {
                        FileName = Path.GetFullPath(runtimePath + "/bin/java"),
                        Arguments = "-jar " + QuoteArgument(Path.GetFullPath(launcherPath)) + " " + QuoteArgument(environmentCode) + " " + runtimeBit + " " + QuoteArgument(runtimePath) + " " + QuoteArgument(Path.GetFullPath(workingDir)) + " \"online\"",
                        WorkingDirectory = directory + "/version",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    Process process = new Process
                    {
                        StartInfo = processStartInfo
                    };
                    // The launcher is started without a console window and is not waited on.
                    process.Start();

                    // The fetched text is cached only after a successful online start, giving the
                    // next run without network access a configuration whose files are known to be
                    // present.
                    using (StreamWriter sw = new StreamWriter(configPath))
                    {
                        sw.WriteLine(jsonString);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }

            try
            {
                // Invoke throws if the window is already disposed, e.g. after a failed download or
                // the abort button; that exception is ignored.
                this.Invoke(new Action(() => { this.Dispose(); }));
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line: backslashes stay literal
        /// unless they come before a quote, where they are doubled. Example: a\"b becomes "a\\\"b"
        /// (one backslash doubled plus one escaping the quote), and C:\dir\ becomes "C:\dir\\" so
        /// the trailing backslash does not escape the closing quote. Null yields an empty quoted
        /// pair.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Each pending backslash is doubled and one more escapes the quote itself.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are emitted unchanged.
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes sit right before the closing quote and must be doubled.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Closing the window makes the download handlers' Invoke calls throw, which is how a
        /// running download gets marked aborted.
        /// </summary>
        private void abort_Click(object sender, EventArgs e)
        {
            this.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed-size window: a progress bar, the abort button wired to abort_Click, and
        /// German text labels, centred on screen.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form));
            this.progressBar = new ProgressBar();
            this.abort = new Button();
            this.labelTitle = new Label();
            this.labelText1 = new Label();
            this.labelText2 = new Label();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.ForeColor = System.Drawing.Color.FromArgb(38, 86, 170);
            this.progressBar.Location = new System.Drawing.Point(35, 125);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(330, 10);
            this.progressBar.TabIndex = 0;
            // 
            // abort
            // 
            this.abort.BackColor = System.Drawing.Color.Black;
            this.abort.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 255, 255, 255);
            this.abort.FlatAppearance.BorderSize = 0;
            this.abort.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.abort.ForeColor = System.Drawing.Color.FromArgb(255, 255, 255);
            this.abort.Location = new System.Drawing.Point(110, 155);
            this.abort.Margin = new Padding(0);
            this.abort.Name = "abort";
            this.abort.Size = new System.Drawing.Size(190, 40);
            this.abort.TabIndex = 1;
            this.abort.TabStop = false;
            this.abort.Text = "Abbrechen";
            this.abort.UseVisualStyleBackColor = false;
            this.abort.Click += new EventHandler(this.abort_Click);
            // 
            // labelTitle
            // 
            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Bold);
            this.labelTitle.Location = new System.Drawing.Point(75, 21);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(251, 22);
            this.labelTitle.TabIndex = 2;
            this.labelTitle.Text = "Launcher wird aktualisiert";
            // 
            // labelText1
            // 
            this.labelText1.AutoSize = true;
            this.labelText1.Font = new System.Drawing.Font("Arial", 9F);
            this.labelText1.Location = new System.Drawing.Point(87, 68);
            this.labelText1.Name = "labelText1";
            this.labelText1.Size = new System.Drawing.Size(239, 15);
            this.labelText1.TabIndex = 3;
            this.labelText1.Text = "Nach der Aktualisierung wird der Launcher";
            // 
            // labelText2
            // 
            this.labelText2.AutoSize = true;
            this.labelText2.Font = new System.Drawing.Font("Arial", 9F);
            this.labelText2.Location = new System.Drawing.Point(141, 83);
            this.labelText2.Name = "labelText2";
            this.labelText2.Size = new System.Drawing.Size(129, 15);
            this.labelText2.TabIndex = 4;
            this.labelText2.Text = "automatisch gestartet.";
            // 
            // Form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(404, 216);
            this.Controls.Add(this.labelText2);
            this.Controls.Add(this.labelText1);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.abort);
            this.Controls.Add(this.progressBar);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "Form";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Launcher Update";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
