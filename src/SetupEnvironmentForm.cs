/*
 * Checks and sets up device tooling from a single window. At start, a background thread probes
 * fixed tool folders, both PATH scopes and the Apple device service, then fills in four status
 * rows. The setup button, or a silent start, runs a second background thread that stops adb and
 * scrcpy, unpacks two tool bundles into C:\Tools, appends both folders to the machine, user and
 * process PATH, broadcasts the environment change, and starts the service and the adb server.
 * Worker threads never touch controls directly: Log, SetStatus and UpdateProgress marshal onto the
 * UI thread through Invoke. The isWorking flag stops a second run from starting while one is
 * active, and a finished run repeats the status check and then either closes the form or shows a
 * message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Threading;

namespace VELVETOR.SetupEnvironment
{
    public class SetupEnvironmentForm : Form
    {
        // Win32 API for broadcasting WM_SETTINGCHANGE
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            string lParam,
            uint fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);

        /// <summary>
        /// Used as the target window handle, this value delivers the message to every top-level
        /// window.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// Tells windows that a system setting changed; with the string Environment as lParam,
        /// listeners reload their environment variables.
        /// </summary>
        private const uint WM_SETTINGCHANGE = 0x001A;
        /// <summary>
        /// Makes SendMessageTimeout skip a hung window instead of waiting out the full timeout for
        /// it.
        /// </summary>
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private Panel headerPanel;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;

        private Panel statusPanel;
        private Label lblStatusHeader;
        private Label lblIosStatus;
        private Label lblAdbStatus;
        private Label lblPathStatus;
        private Label lblServiceStatus;

        private ProgressBar progressBar;
        private Label lblCurrentAction;
        private TextBox txtLog;
        private Button btnOneClickSetup;

        /// <summary>
        /// Keeps RunSetupWorker from starting overlapping runs; it is set on the UI thread and
        /// cleared in the worker's finally block.
        /// </summary>
        private bool isWorking = false;
        /// <summary>
        /// Taken from the constructor argument; in silent mode the form is hidden and setup starts
        /// at once with auto close.
        /// </summary>
        private bool isSilent = false;

        /// <summary>
        /// Order matters here: the controls must exist before CheckEnvironmentStatus writes to the
        /// status labels and RunSetupWorker disables the button.
        /// </summary>
        public SetupEnvironmentForm(bool silent = false)
        {
            this.isSilent = silent;
            InitializeComponent();
            CheckEnvironmentStatus();

            if (isSilent)
            {
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Visible = false;
                // The worker starts before Application.Run would create the handle, and its Invoke
                // calls need one, so the handle is created here.
                this.CreateHandle();
                // Passing true makes the worker close the form on success and suppress the error
                // box on failure, so no dialog waits for a user.
                RunSetupWorker(true);
            }
        }

        /// <summary>
        /// Builds the whole UI in code with fixed pixel positions; the fixed dialog border and
        /// disabled maximize box keep this absolute layout from being resized.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "VELVETOR - Setup Environment Tool";
            this.Size = new Size(680, 680);
            this.MinimumSize = new Size(680, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            
            this.BackColor = Color.FromArgb(24, 25, 28);
            this.ForeColor = Color.FromArgb(220, 222, 225);

            string iconPath = "";
            try {
                iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui\\icon\\mefarm.ico");
                if (!File.Exists(iconPath)) {
                    iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mefarm.ico");
                }
                if (File.Exists(iconPath)) {
                    this.Icon = new Icon(iconPath);
                }
            } catch {}

            // --- HEADER PANEL ---
            headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 85;
            headerPanel.BackColor = Color.FromArgb(16, 17, 20);
            headerPanel.Paint += (s, e) => {
                using (Pen p = new Pen(Color.FromArgb(45, 48, 55), 1))
                    e.Graphics.DrawLine(p, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
            };
            
            lblHeaderTitle = new Label();
            lblHeaderTitle.Text = "VELVETOR - Setup Environment";
            lblHeaderTitle.Font = new Font("Segoe UI", 13.5f, FontStyle.Bold);
            lblHeaderTitle.ForeColor = Color.FromArgb(255, 179, 0);
            lblHeaderTitle.Location = new Point(24, 18);
            lblHeaderTitle.AutoSize = true;
            headerPanel.Controls.Add(lblHeaderTitle);

            lblHeaderSubtitle = new Label();
            lblHeaderSubtitle.Text = "Auto Setup iOS & Android Automation Environment and System PATH";
            lblHeaderSubtitle.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblHeaderSubtitle.ForeColor = Color.FromArgb(160, 164, 175);
            lblHeaderSubtitle.Location = new Point(25, 48);
            lblHeaderSubtitle.AutoSize = true;
            headerPanel.Controls.Add(lblHeaderSubtitle);

            this.Controls.Add(headerPanel);

            // --- STATUS PANEL ---
            statusPanel = new Panel();
            statusPanel.Location = new Point(24, 98);
            statusPanel.Size = new Size(618, 148);
            statusPanel.BackColor = Color.FromArgb(32, 34, 40);
            statusPanel.Paint += (s, e) => {
                using (Pen p = new Pen(Color.FromArgb(50, 53, 62), 1))
                    e.Graphics.DrawRectangle(p, 0, 0, statusPanel.Width - 1, statusPanel.Height - 1);
            };

            lblStatusHeader = new Label();
            lblStatusHeader.Text = "ENVIRONMENT STATUS";
            lblStatusHeader.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblStatusHeader.ForeColor = Color.FromArgb(200, 205, 215);
            lblStatusHeader.Location = new Point(16, 12);
            lblStatusHeader.AutoSize = true;
            statusPanel.Controls.Add(lblStatusHeader);

            lblIosStatus = CreateStatusRow(statusPanel, "1. iOS Tools:", 38);
            lblAdbStatus = CreateStatusRow(statusPanel, "2. Android Tools:", 64);
            lblPathStatus = CreateStatusRow(statusPanel, "3. Windows System PATH:", 90);
            lblServiceStatus = CreateStatusRow(statusPanel, "4. Apple Mobile Device Service:", 116);

            this.Controls.Add(statusPanel);

            // --- ACTION BUTTON ---
            btnOneClickSetup = new Button();
            btnOneClickSetup.Text = "⚡ 1-Click Setup Environment";
            btnOneClickSetup.Location = new Point(24, 260);
            btnOneClickSetup.Size = new Size(618, 45);
            btnOneClickSetup.BackColor = Color.FromArgb(230, 161, 0);
            btnOneClickSetup.ForeColor = Color.Black;
            btnOneClickSetup.FlatStyle = FlatStyle.Flat;
            btnOneClickSetup.FlatAppearance.BorderSize = 0;
            btnOneClickSetup.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btnOneClickSetup.Cursor = Cursors.Hand;
            btnOneClickSetup.Click += (s, e) => RunSetupWorker(false);
            this.Controls.Add(btnOneClickSetup);

            // --- PROGRESS & STATUS ---
            lblCurrentAction = new Label();
            lblCurrentAction.Text = "Ready. Click '1-Click Setup Environment' to configure your system.";
            lblCurrentAction.Location = new Point(24, 318);
            lblCurrentAction.Size = new Size(618, 20);
            lblCurrentAction.ForeColor = Color.FromArgb(170, 175, 185);
            this.Controls.Add(lblCurrentAction);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(24, 342);
            progressBar.Size = new Size(618, 16);
            progressBar.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar);

            Label lblLog = new Label();
            lblLog.Text = "Activity Log:";
            lblLog.Location = new Point(24, 372);
            lblLog.AutoSize = true;
            lblLog.ForeColor = Color.FromArgb(160, 164, 175);
            this.Controls.Add(lblLog);

            txtLog = new TextBox();
            txtLog.Location = new Point(24, 396);
            txtLog.Size = new Size(618, 225);
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(16, 17, 20);
            txtLog.ForeColor = Color.FromArgb(200, 210, 220);
            txtLog.Font = new Font("Consolas", 8.8f, FontStyle.Regular);
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(txtLog);
        }

        /// <summary>
        /// Adds a left title label and a right-aligned value label at the given vertical offset and
        /// returns the value label, which later status updates retext and recolor. The rows sit 26
        /// pixels apart, at 38, 64, 90 and 116.
        /// </summary>
        private Label CreateStatusRow(Panel parent, string title, int top)
        {
            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.Location = new Point(16, top);
            lblTitle.Size = new Size(330, 22);
            lblTitle.ForeColor = Color.FromArgb(190, 194, 202);
            parent.Controls.Add(lblTitle);

            Label lblVal = new Label();
            // Placeholder shown until the background status check reports.
            lblVal.Text = "Checking...";
            lblVal.Location = new Point(350, top);
            lblVal.Size = new Size(250, 22);
            lblVal.TextAlign = ContentAlignment.MiddleRight;
            lblVal.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblVal.ForeColor = Color.FromArgb(240, 173, 78);
            parent.Controls.Add(lblVal);

            return lblVal;
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-enters itself through a blocking
        /// Invoke, so log lines keep call order and the worker waits for each line to be written.
        /// </summary>
        private void Log(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => Log(message)));
            }
            else
            {
                string time = DateTime.Now.ToString("HH:mm:ss");
                txtLog.AppendText(string.Format("[{0}] {1}\r\n", time, message));
                // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Same marshalling pattern as Log; the worker waits until the label shows the new text and
        /// color.
        /// </summary>
        private void SetStatus(Label lbl, string text, Color color)
        {
            if (this.InvokeRequired)
            {
                // The form may be closed while a status check runs, as after a silent setup, so the
                // races around disposal are caught, as in RunSetupWorker's finally block.
                try
                {
                    this.Invoke((Action)(() => SetStatus(lbl, text, color)));
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            else
            {
                lbl.Text = text;
                lbl.ForeColor = color;
            }
        }

        /// <summary>
        /// Force-terminates every process with this name and waits up to one second for each. The
        /// name has no extension, so adb matches adb.exe. A failure for a single process is
        /// swallowed, so setup goes on. Callers use this before writing into C:\Tools so that
        /// running copies don't hold the tool files open.
        /// </summary>
        private void KillProcessesByName(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process p in processes)
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit(1000);
                        Log(string.Format("Closed running process: {0} (PID {1})", processName, p.Id));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on a fresh background thread so the folder, registry and service probes don't
        /// freeze the window; each result reaches the UI through SetStatus. Called once at start
        /// and again after a successful setup.
        /// </summary>
        private void CheckEnvironmentStatus()
        {
            new Thread(() =>
            {
                // 1. Check iOS Tools
                string iosDir = @"C:\Tools\libimobiledevice";
                // The iOS tools count as installed only when the folder holds both ideviceinfo.exe
                // and idevice_id.exe.
                bool iosExists = Directory.Exists(iosDir) && File.Exists(Path.Combine(iosDir, "ideviceinfo.exe")) && File.Exists(Path.Combine(iosDir, "idevice_id.exe"));
                if (iosExists) SetStatus(lblIosStatus, "✔ Installed (OK)", Color.FromArgb(46, 204, 113)); 
                else SetStatus(lblIosStatus, "✖ Missing (Not Installed)", Color.FromArgb(231, 76, 60));

                // 2. Check Android Tools
                string adbDir = @"C:\Tools\adb";
                // The Android tools count as installed if adb.exe exists either in C:\Tools\adb or
                // at the fixed alternate location on drive D.
                bool adbExists = (Directory.Exists(adbDir) && File.Exists(Path.Combine(adbDir, "adb.exe"))) || File.Exists(@"d:\VELVETOR\adb_tools\adb.exe");
                if (adbExists) SetStatus(lblAdbStatus, "✔ Installed (OK)", Color.FromArgb(46, 204, 113)); 
                else SetStatus(lblAdbStatus, "✖ Missing (Not Installed)", Color.FromArgb(231, 76, 60));

                // 3. Check PATH environment
                string machinePath = "";
                string userPath = "";
                try
                {
                    // Reads the registry-backed machine and user targets rather than this
                    // process's block, so entries added by setup show up without a restart; a null
                    // value becomes an empty string.
                    machinePath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
                    userPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
                }
                catch { }
                
                // Lowercased once so the Contains tests below ignore case; for example, a user
                // PATH entry C:\Tools\ADB still matches c:\tools\adb.
                string combinedPath = (machinePath + ";" + userPath).ToLower();
                bool iosInPath = combinedPath.Contains(@"c:\tools\libimobiledevice");
                // adb also counts when any entry contains adb_tools, matching the alternate folder
                // name accepted by the file check above.
                bool adbInPath = combinedPath.Contains(@"c:\tools\adb") || combinedPath.Contains("adb_tools");
                
                // Three outcomes: both folders present is green, only one present is amber, and
                // neither present is red.
                if (iosInPath && adbInPath) SetStatus(lblPathStatus, "✔ Configured in PATH (OK)", Color.FromArgb(46, 204, 113));
                else if (iosInPath || adbInPath) SetStatus(lblPathStatus, "⚠ Partially in PATH", Color.FromArgb(243, 156, 18));
                else SetStatus(lblPathStatus, "✖ Not in System PATH", Color.FromArgb(231, 76, 60));

                // 4. Check Apple Mobile Device Service
                bool svcRunning = false;
                try
                {
                    // Creating the controller doesn't contact the service, but reading Status
                    // does, and it throws when the service isn't installed; the catch then leaves
                    // svcRunning false.
                    using (ServiceController sc = new ServiceController("Apple Mobile Device Service"))
                    {
                        svcRunning = (sc.Status == ServiceControllerStatus.Running);
                    }
                }
                catch { }

                if (svcRunning) SetStatus(lblServiceStatus, "✔ Running (OK)", Color.FromArgb(46, 204, 113));
                else SetStatus(lblServiceStatus, "✖ Stopped / Not Installed", Color.FromArgb(231, 76, 60));

            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the UI thread. The flag and the button are set before the worker starts, so a
        /// second click, or a silent start during an active run, returns at once.
        /// </summary>
        private void RunSetupWorker(bool autoClose = false)
        {
            if (isWorking) return;
            isWorking = true;
            btnOneClickSetup.Enabled = false;
            
            // The worker runs the steps strictly in order, and each later step depends on the
            // earlier ones: processes are stopped before files are overwritten, files are unpacked
            // before PATH is edited, and adb is started only after it has been unpacked.
            new Thread(() =>
            {
                try
                {
                    UpdateProgress(5, "Starting 1-Click Environment Setup...");
                    Log("==================================================");
                    Log("Starting VELVETOR Environment Setup");
                    Log("==================================================");

                    UpdateProgress(10, "Closing existing background adb/scrcpy processes...");
                    // Stopped first because Windows locks the executables and DLLs of running
                    // processes, which would make extraction fail with IOException.
                    KillProcessesByName("adb");
                    KillProcessesByName("scrcpy");

                    string baseTools = @"C:\Tools";
                    if (!Directory.Exists(baseTools))
                    {
                        Directory.CreateDirectory(baseTools);
                        Log("Initialized system tools directory.");
                    }

                    // Step 1: Extract iOS tools
                    UpdateProgress(25, "Installing iOS tools...");
                    string iosDest = Path.Combine(baseTools, "libimobiledevice");
                    // Sources are tried in turn: the embedded resource, the zip under the exe
                    // folder, the same zip under the D folder, and then an existing loose folder.
                    InstallResourceOrFolder("libimobiledevice.zip", "Internal\\libimobiledevice.zip", iosDest);
                    Log("Installed iOS tools successfully.");

                    // Step 2: Extract Android tools
                    UpdateProgress(50, "Installing Android tools...");
                    string adbDest = Path.Combine(baseTools, "adb");
                    InstallResourceOrFolder("adb_tools.zip", "Internal\\adb_tools.zip", adbDest);
                    Log("Installed Android tools successfully.");

                    // Step 3: Configure PATH
                    UpdateProgress(70, "Configuring Windows PATH Environment Variables...");
                    // Only folders that exist are added; AddDirectoryToPath returns early for a
                    // missing one.
                    AddDirectoryToPath(iosDest, "iOS Tools");
                    AddDirectoryToPath(adbDest, "Android Tools");

                    // Broadcast setting change
                    UpdateProgress(80, "Broadcasting environment settings to Windows...");
                    // Running programs keep their old environment until they handle this
                    // broadcast, and only processes they start afterwards see the extended PATH.
                    BroadcastSettingChange();
                    Log("Broadcasted WM_SETTINGCHANGE (PATH is active system-wide)");

                    // Step 4: Check Apple Mobile Device Service
                    UpdateProgress(85, "Checking Apple Mobile Device Service...");
                    // Service errors are logged rather than thrown, so a missing Apple service
                    // doesn't abort the rest of setup.
                    EnsureAppleService();

                    // Step 5: Start ADB server globally
                    UpdateProgress(90, "Starting ADB Server...");
                    // Uses the adb unpacked into C:\Tools\adb; if that file doesn't exist, the
                    // step is skipped without a log line.
                    string adbPath = Path.Combine(adbDest, "adb.exe");
                    if (File.Exists(adbPath))
                    {
                        // start-server launches the adb server in the background so that later adb
                        // calls find it already running.
                        if (RunCommandHidden(adbPath, "start-server") != null) Log("ADB server started successfully.");
                        else Log("Warning: Could not start ADB server.");
                    }

                    UpdateProgress(100, "Setup Environment completed successfully!");
                    Log("==================================================");
                    Log("[SUCCESS] All tools installed & PATH configured!");
                    Log("==================================================");
                    
                    // Back on the UI thread, the status rows are refreshed first, then the form
                    // either closes (auto close) or confirms with a message box.
                    this.Invoke((Action)(() =>
                    {
                        CheckEnvironmentStatus();
                        if (autoClose)
                        {
                            Thread.Sleep(500);
                            this.Close();
                        }
                        else
                        {
                            MessageBox.Show(
                                "Environment setup completed successfully!\n\n" +
                                "• iOS automation tools configured\n" +
                                "• Android automation tools configured\n" +
                                "• Windows PATH updated system-wide\n\n" +
                                "You can now run VELVETOR without missing dependencies.",
                                "VELVETOR Setup Environment",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Any exception from the steps above ends the run here; work already done,
                    // such as unpacked files or PATH entries, stays in place.
                    Log("ERROR: " + ex.Message);
                    this.Invoke((Action)(() =>
                    {
                        if (!autoClose)
                        {
                            MessageBox.Show("Setup error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }));
                }
                finally
                {
                    // Cleared before the button is re-enabled so that a new run can start.
                    isWorking = false;
                    try
                    {
                        // In auto close mode the form may already be closed, so the handle is
                        // checked and the races around disposal are caught.
                        if (!this.IsDisposed && this.IsHandleCreated)
                        {
                            this.Invoke((Action)(() => btnOneClickSetup.Enabled = true));
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Unpacks one tool bundle into destFolder, overwriting existing files, and creates the
        /// folder once a resource or zip is found. It throws FileNotFoundException only when no
        /// resource, no zip and no matching loose folder exists. For example, with adb_tools.zip not
        /// embedded, it looks for Internal\adb_tools.zip next to the exe, then under the D folder,
        /// then copies the D adb_tools folder.
        /// </summary>
        private void InstallResourceOrFolder(string resName, string fallbackZip, string destFolder)
        {
            // Manifest resource names must match exactly; a null stream means nothing is embedded
            // under that name.
            Stream resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
            if (resStream == null)
            {
                // fallback to local zip files
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string fullPath = Path.Combine(baseDir, fallbackZip);
                if (!File.Exists(fullPath))
                {
                    fullPath = Path.Combine(@"d:\VELVETOR", fallbackZip);
                }
                
                // From here on, resStream is owned by the using block below, whichever source it
                // came from.
                if (File.Exists(fullPath)) resStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                else 
                {
                    // If there's no zip, try to find existing loose folders to copy over (safe copying)
                    if (resName.Contains("libimobiledevice") && Directory.Exists(@"C:\Tools\libimobiledevice"))
                    {
                        CopyDirectorySafe(@"C:\Tools\libimobiledevice", destFolder);
                        return;
                    }
                    // This is a substring test on the resource name, so adb_tools.zip takes this
                    // branch.
                    if (resName.Contains("adb") && Directory.Exists(@"d:\VELVETOR\adb_tools"))
                    {
                        CopyDirectorySafe(@"d:\VELVETOR\adb_tools", destFolder);
                        return;
                    }
                    throw new FileNotFoundException("Resource or zip file not found: " + resName);
                }
            }

            // Created only now: the iOS loose-folder test above looks at this very folder, which
            // must not pass for installed tools just because this call created it.
            if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder);
            using (resStream)
            using (ZipArchive archive = new ZipArchive(resStream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Zip entry names use forward slashes; converting them gives a Windows path
                    // under destFolder, e.g. platform/adb.exe becomes destFolder\platform\adb.exe.
                    string destPath = Path.Combine(destFolder, entry.FullName.Replace('/', '\\'));
                    // Names ending in a slash are directory records with no data to extract.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        string dir = Path.GetDirectoryName(destPath);
                        // Parent folders are created here because an archive need not list a
                        // directory record before the files inside it.
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        
                        try
                        {
                            // Overwrite is enabled so that a rerun replaces older versions of the
                            // tools.
                            entry.ExtractToFile(destPath, true);
                        }
                        catch (IOException)
                        {
                            // file in use, try to close conflicting processes and overwrite again
                            KillProcessesByName("adb");
                            KillProcessesByName("scrcpy");
                            // The short pause gives the stopped processes time to release their
                            // file handles before the retry.
                            Thread.Sleep(300);
                            try
                            {
                                entry.ExtractToFile(destPath, true);
                            }
                            catch (Exception)
                            {
                                // After a second failure, an existing file is kept so that one
                                // locked tool doesn't abort setup; only a file that is missing
                                // altogether rethrows.
                                if (File.Exists(destPath))
                                {
                                    Log("Kept existing file (in use): " + Path.GetFileName(destPath));
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively copies sourceDir into targetDir with overwrite, using the same retry rule as
        /// extraction: on IOException it stops adb and scrcpy, waits, retries once, and rethrows
        /// only if the target file doesn't exist.
        /// </summary>
        private void CopyDirectorySafe(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string targetFile = Path.Combine(targetDir, Path.GetFileName(file));
                try
                {
                    File.Copy(file, targetFile, true);
                }
                catch (IOException)
                {
                    KillProcessesByName("adb");
                    KillProcessesByName("scrcpy");
                    Thread.Sleep(200);
                    try
                    {
                        File.Copy(file, targetFile, true);
                    }
                    catch
                    {
                        if (!File.Exists(targetFile)) throw;
                    }
                }
            }
            // Subfolders are handled after the files of each level, so the whole tree is mirrored
            // depth-first.
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string targetSubDir = Path.Combine(targetDir, Path.GetFileName(dir));
                CopyDirectorySafe(dir, targetSubDir);
            }
        }

        /// <summary>
        /// Appends dirPath to the machine PATH, the user PATH and this process's PATH, each only if
        /// a case-insensitive substring test doesn't already find it. The machine scope needs write
        /// access to HKLM, which normally requires elevation; a failure there is logged and the
        /// user scope is still tried.
        /// </summary>
        private void AddDirectoryToPath(string dirPath, string componentName)
        {
            if (!Directory.Exists(dirPath)) return;
            // A trailing backslash is removed so that C:\Tools\adb\ and C:\Tools\adb compare and
            // append the same way.
            dirPath = dirPath.TrimEnd('\\');

            // 1. System Machine PATH
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
                {
                    if (key != null)
                    {
                        // Read unexpanded so that entries such as %SystemRoot% stay as variables
                        // when the value is written back.
                        string currentPath = (string)key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (!currentPath.ToLower().Contains(dirPath.ToLower()))
                        {
                            // Trailing semicolons are trimmed before appending, e.g. C:\A; plus
                            // C:\Tools\adb gives C:\A;C:\Tools\adb with no empty entry between
                            // them.
                            string newPath = currentPath.TrimEnd(';') + ";" + dirPath;
                            // Written as ExpandString so that the preserved %...% references keep
                            // expanding.
                            key.SetValue("Path", newPath, RegistryValueKind.ExpandString);
                            Log("Added to System Machine PATH: " + componentName);
                        }
                        else
                        {
                            Log("Already in System Machine PATH: " + componentName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Warning: Could not modify Machine PATH for " + componentName + ": " + ex.Message);
            }

            // 2. User PATH
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Environment", true))
                {
                    if (key != null)
                    {
                        // Same read-unexpanded, append and expandable-write rule as the machine
                        // scope, applied to the per-user key.
                        string currentPath = (string)key.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (!currentPath.ToLower().Contains(dirPath.ToLower()))
                        {
                            string newPath = currentPath.TrimEnd(';') + ";" + dirPath;
                            key.SetValue("Path", newPath, RegistryValueKind.ExpandString);
                            Log("Added to User PATH: " + componentName);
                        }
                        else
                        {
                            Log("Already in User PATH: " + componentName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Warning: Could not modify User PATH for " + componentName + ": " + ex.Message);
            }

            // 3. Set process PATH immediately
            string procPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process) ?? "";
            // Registry writes don't refresh this process's own block, so it is extended directly;
            // child processes started later, such as adb, inherit it.
            if (!procPath.ToLower().Contains(dirPath.ToLower()))
            {
                Environment.SetEnvironmentVariable("PATH", procPath.TrimEnd(';') + ";" + dirPath, EnvironmentVariableTarget.Process);
            }
        }

        /// <summary>
        /// Sends WM_SETTINGCHANGE with Environment to all top-level windows, allowing up to 2000 ms
        /// per window and skipping hung ones; the result and any exception are ignored.
        /// </summary>
        private void BroadcastSettingChange()
        {
            try
            {
                UIntPtr res;
                SendMessageTimeout(
                    (IntPtr)HWND_BROADCAST,
                    WM_SETTINGCHANGE,
                    UIntPtr.Zero,
                    "Environment",
                    SMTO_ABORTIFHUNG,
                    2000,
                    out res);
            }
            catch { }
        }

        /// <summary>
        /// Starts the service only when it is fully Stopped, then waits up to five seconds for
        /// Running. WaitForStatus throws on timeout, and the catch logs that message. Other states,
        /// such as StartPending, are left alone without a log line.
        /// </summary>
        private void EnsureAppleService()
        {
            try
            {
                using (ServiceController sc = new ServiceController("Apple Mobile Device Service"))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        Log("Starting Apple Mobile Device Service...");
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                        Log("Apple Mobile Device Service is now RUNNING.");
                    }
                    else if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Log("Apple Mobile Device Service is already RUNNING.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Apple Mobile Device Service check: " + ex.Message);
            }
        }

        /// <summary>
        /// The value is clamped to 0..100 because ProgressBar.Value throws outside
        /// Minimum..Maximum, which default to 0 and 100.
        /// </summary>
        private void UpdateProgress(int percent, string action)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => UpdateProgress(percent, action)));
            }
            else
            {
                progressBar.Value = Math.Min(Math.Max(percent, 0), 100);
                lblCurrentAction.Text = action;
            }
        }

        /// <summary>
        /// Starts exe without a window and captures standard output. ReadToEnd blocks until the
        /// child closes its output, then the method waits up to three seconds for the child to
        /// exit. Any failure returns null.
        /// </summary>
        private string RunCommandHidden(string exe, string args)
        {
            try
            {
                var psi = new ProcessStartInfo()
                {
                    FileName = exe,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using (var p = Process.Start(psi))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);
                    return output;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            bool silentMode = false;
            // Any one of /auto, /silent or --silent, in any letter case, turns on silent mode; all
            // other arguments are ignored.
            if (args != null && args.Length > 0)
            {
                foreach (string arg in args)
                {
                    if (arg.Equals("/auto", StringComparison.OrdinalIgnoreCase) || 
                        arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                    {
                        silentMode = true;
                        break;
                    }
                }
            }
            
            Application.Run(new SetupEnvironmentForm(silentMode));
        }
    }
}
