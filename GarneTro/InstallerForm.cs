/*
 * Builds and runs a fixed-size setup window that shows what is detected on the machine and
 * installs, repairs or removes the add-in through the static InstallerLogic class. The constructor
 * lays out the controls first and then fills the four status rows, the folder line and the button
 * states from InstallerLogic. Install and Uninstall each run synchronously on the UI thread: they
 * check their preconditions, lock the buttons, pass Log as the progress callback to
 * InstallerLogic, and then unlock and refresh the status. Every message, whether from the form or
 * from InstallerLogic, is appended to one read-only text box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GarneTro
{
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// Shared palette: Ink for values and log text, Muted for captions and the folder line,
        /// Accent for the primary button, Header for the top band, Page for the form background,
        /// and Line for the borders of the secondary buttons.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(31, 38, 48);
        private static readonly Color Muted = Color.FromArgb(104, 114, 128);
        private static readonly Color Accent = Color.FromArgb(23, 105, 170);
        private static readonly Color Header = Color.FromArgb(47, 52, 59);
        private static readonly Color Page = Color.FromArgb(243, 245, 248);
        private static readonly Color Line = Color.FromArgb(221, 227, 234);
        private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

        /// <summary>
        /// Value labels for the status rows. RefreshStatus rewrites them after each install or
        /// uninstall.
        /// </summary>
        private readonly Label _lblRevit = new Label();
        private readonly Label _lblWebView = new Label();
        private readonly Label _lblPlugin = new Label();
        private readonly Label _lblLegacy = new Label();
        private readonly Label _lblPath = new Label();
        private readonly TextBox _txtLog = new TextBox();
        private readonly Button _btnInstall = new Button();
        private readonly Button _btnUninstall = new Button();
        private readonly Button _btnClose = new Button();

        /// <summary>
        /// BuildUi must run first because RefreshStatus writes into the labels and buttons that
        /// BuildUi positions and styles.
        /// </summary>
        public InstallerForm()
        {
            BuildUi();
            RefreshStatus();
        }

        private void BuildUi()
        {
            // Layout is suspended while dozens of controls are added, then resumed once at the end
            // of the method.
            SuspendLayout();
            Text = "Zalvefen - Setup";
            ClientSize = new Size(700, 540);
            MinimumSize = new Size(700, 540);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Page;
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // Uses the executable's own associated icon. If extraction fails, the form stays
            // usable with the default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception)
            {
                // No icon resource available; keep the default Form icon.
            }

            // Docked to the top at 92 pixels high. The status panel at y=112 therefore sits 20
            // pixels below it.
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 92,
                BackColor = Header
            };
            Controls.Add(header);

            var logo = new PictureBox
            {
                Location = new Point(22, 22),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            try
            {
                // ToBitmap makes a separate bitmap, so the extracted icon can be disposed right
                // away while the picture box keeps the image.
                using (var appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                {
                    logo.Image = appIcon?.ToBitmap();
                }
            }
            catch (Exception)
            {
                // Header shows the wordmark only.
            }
            header.Controls.Add(logo);

            var title = new Label
            {
                Text = "Zalvefen",
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 19f),
                Location = new Point(84, 16)
            };
            header.Controls.Add(title);

            // Labels treat '&' as a mnemonic prefix by default, so the doubled "&&" is shown as a
            // single '&'.
            var subtitle = new Label
            {
                Text = "Tag List + Element Selector + Straighten Tags  •  Revit 2025 && Revit 2027",
                AutoSize = true,
                ForeColor = Color.FromArgb(184, 192, 202),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(86, 50)
            };
            header.Controls.Add(subtitle);

            var statusPanel = new Panel
            {
                Location = new Point(22, 112),
                Size = new Size(656, 122),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(statusPanel);

            // Rows start at 12 and step by 28 with a height of 22, so the last row ends at 118,
            // inside the panel's 122-pixel height.
            AddStatusRow(statusPanel, "Revit", _lblRevit, 12);
            AddStatusRow(statusPanel, "WebView2 runtime", _lblWebView, 40);
            AddStatusRow(statusPanel, "Zalvefen add-in", _lblPlugin, 68);
            AddStatusRow(statusPanel, "Old add-ins", _lblLegacy, 96);

            _lblPath.AutoSize = false;
            _lblPath.Location = new Point(22, 244);
            _lblPath.Size = new Size(656, 34);
            _lblPath.ForeColor = Muted;
            _lblPath.BackColor = Color.Transparent;
            _lblPath.Font = new Font("Segoe UI", 8.5f);
            _lblPath.AutoEllipsis = true;
            _lblPath.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(_lblPath);

            _txtLog.Location = new Point(22, 282);
            _txtLog.Size = new Size(656, 184);
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.BackColor = Color.White;
            _txtLog.ForeColor = Ink;
            _txtLog.Font = new Font("Consolas", 8.5f);
            _txtLog.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_txtLog);

            // Buttons run right to left so the Close button ends at x=678 (630+48). That leaves
            // the same 22-pixel right margin as the left margin on the 700-wide client area.
            _btnInstall.Text = "Install";
            _btnInstall.Size = new Size(156, 38);
            _btnInstall.Location = new Point(352, 482);
            ConfigureButton(_btnInstall, true);
            _btnInstall.Click += delegate { RunInstall(); };
            Controls.Add(_btnInstall);

            _btnUninstall.Text = "Uninstall";
            _btnUninstall.Size = new Size(104, 38);
            _btnUninstall.Location = new Point(518, 482);
            ConfigureButton(_btnUninstall, false);
            _btnUninstall.Click += delegate { RunUninstall(); };
            Controls.Add(_btnUninstall);

            _btnClose.Text = "Close";
            _btnClose.Size = new Size(48, 38);
            _btnClose.Location = new Point(630, 482);
            ConfigureButton(_btnClose, false);
            _btnClose.Click += delegate { Close(); };
            Controls.Add(_btnClose);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Adds a fixed caption at x=16 and restyles the caller's value label at x=176 in the same
        /// row. The value label is 462 wide, so it ends at 638 within the 656-wide panel.
        /// </summary>
        private static void AddStatusRow(Panel parent, string caption, Label value, int top)
        {
            var label = new Label
            {
                Text = caption,
                AutoSize = false,
                Location = new Point(16, top),
                Size = new Size(150, 22),
                ForeColor = Muted,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);

            value.AutoSize = false;
            value.Location = new Point(176, top);
            value.Size = new Size(462, 22);
            value.ForeColor = Ink;
            value.BackColor = Color.Transparent;
            value.TextAlign = ContentAlignment.MiddleLeft;
            value.Font = new Font("Segoe UI Semibold", 9f);
            parent.Controls.Add(value);
        }

        /// <summary>
        /// The accent button gets a filled Accent background with white text. Other buttons get
        /// white with Ink text and a Line border. UseVisualStyleBackColor is turned off so the
        /// custom BackColor is actually drawn.
        /// </summary>
        private static void ConfigureButton(Button button, bool accent)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = accent ? Accent : Line;
            button.BackColor = accent ? Accent : Color.White;
            button.ForeColor = accent ? Color.White : Ink;
            button.Font = new Font("Segoe UI Semibold", 9f);
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
        }

        /// <summary>
        /// Runs at startup and again after every install or uninstall. The two warnings at the end
        /// are therefore appended to the log again after each operation's own messages.
        /// </summary>
        private void RefreshStatus()
        {
            _lblRevit.Text = InstallerLogic.IsRevitInstalled
                ? InstallerLogic.RevitDirectory
                : "Not found";

            _lblWebView.Text = InstallerLogic.IsWebView2Installed
                ? InstallerLogic.WebView2Version
                : "Not found - download from Microsoft";

            _lblPlugin.Text = InstallerLogic.IsInstalled
                ? "Installed, version 1.1.0"
                : "Not installed";

            _lblLegacy.Text = InstallerLogic.HasLegacyAddins
                ? "Old Zalvefen add-ins detected - they will be replaced"
                : "None";

            // An amber colour marks old add-ins that the next install will replace. Otherwise the
            // row uses the normal Ink colour.
            _lblLegacy.ForeColor = InstallerLogic.HasLegacyAddins ? Color.FromArgb(176, 88, 24) : Ink;
            _lblPath.Text = "Install folder: " + InstallerLogic.InstallDirectory;
            // The same action button says "Repair" once the add-in is present. Uninstall is only
            // enabled when there is something to remove.
            _btnInstall.Text = InstallerLogic.IsInstalled ? "Repair" : "Install";
            _btnUninstall.Enabled = InstallerLogic.IsInstalled;

            if (!InstallerLogic.IsWebView2Installed)
            {
                Log("WebView2 runtime is missing. Install it from " + WebView2DownloadUrl);
            }

            if (InstallerLogic.IsRevitRunning)
            {
                Log("Revit is running. Close it before installing or uninstalling.");
            }
        }

        /// <summary>
        /// Install stops with a warning, without touching the log, while Revit is running. The form
        /// itself only performs that check here; at startup the button stays enabled whether or not
        /// Revit is running.
        /// </summary>
        private void RunInstall()
        {
            if (InstallerLogic.IsRevitRunning)
            {
                MessageBox.Show(
                    this,
                    "Close Revit 2025 or Revit 2027 before installing Zalvefen.",
                    "Zalvefen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (!InstallerLogic.IsWebView2Installed)
            {
                var answer = MessageBox.Show(
                    this,
                    "The Microsoft Edge WebView2 runtime is not installed.\n\n"
                    + "Tag List needs it. Choose Yes to open the Microsoft download page "
                    + "(install the runtime, then run GarneTro again), or No to install "
                    + "Zalvefen anyway and add the runtime later.",
                    "Zalvefen",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                // Yes opens the download page and ends without installing, so the user reruns
                // setup after adding the runtime. A failure to open the browser is ignored, and
                // the method still returns.
                if (answer == DialogResult.Yes)
                {
                    try
                    {
                        Process.Start(WebView2DownloadUrl);
                    }
                    catch (Exception)
                    {
                        // Browser could not be started.
                    }

                    return;
                }

                // Choosing No continues the install without the runtime; the warning opens the
                // install's log.
                _txtLog.Clear();
                Log("Warning: WebView2 is missing. Tag List will ask for it when started.");
            }
            else
            {
                _txtLog.Clear();
            }

            // The UI is locked before the work starts. Install runs on the UI thread, so the
            // window stays unresponsive until InstallerLogic returns or throws.
            SetBusy(true);
            Log("Installing Zalvefen...");
            try
            {
                // InstallerLogic reports each step through Log, so its progress lines appear
                // between "Installing..." and the final summary.
                InstallerLogic.Install(Log);
                // An empty message writes a blank line that separates the step lines from the
                // summary.
                Log(string.Empty);
                Log("Done. Open Revit 2025 or Revit 2027 and use the Zalvefen tab.");
                MessageBox.Show(
                    this,
                    "Zalvefen was installed successfully.\n\n"
                    + "Open Revit 2025 or Revit 2027 and use the Zalvefen tab.",
                    "Zalvefen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from InstallerLogic ends up in both the log and an error box
                // instead of closing the form.
                Log("ERROR: " + ex.Message);
                MessageBox.Show(
                    this,
                    "Zalvefen could not be installed.\n\n" + ex.Message,
                    "GarneTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and on failure, so the buttons are always unlocked and the
                // status rows show the state after the attempt.
                SetBusy(false);
                RefreshStatus();
            }
        }

        private void RunUninstall()
        {
            // This guard matches the disabled Uninstall button, so a click can do nothing when no
            // install is detected.
            if (!InstallerLogic.IsInstalled)
            {
                return;
            }

            var answer = MessageBox.Show(
                this,
                "Uninstall Zalvefen from Revit 2025 and Revit 2027?",
                "Zalvefen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            SetBusy(true);
            _txtLog.Clear();
            Log("Uninstalling Zalvefen...");
            try
            {
                InstallerLogic.Uninstall(Log);
                MessageBox.Show(this, "Zalvefen was removed.", "Zalvefen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex.Message);
                MessageBox.Show(
                    this,
                    "Zalvefen could not be uninstalled.\n\n" + ex.Message,
                    "GarneTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                SetBusy(false);
                RefreshStatus();
            }
        }

        /// <summary>
        /// All three buttons are disabled while busy. When the form is no longer busy, Install is
        /// enabled only if Revit is not running, and Uninstall only if the add-in is installed.
        /// RefreshStatus does not reset Install's Enabled state, so the state set here persists.
        /// </summary>
        private void SetBusy(bool busy)
        {
            UseWaitCursor = busy;
            _btnInstall.Enabled = !busy && !InstallerLogic.IsRevitRunning;
            _btnUninstall.Enabled = !busy && InstallerLogic.IsInstalled;
            _btnClose.Enabled = !busy;
            // Pumps pending messages so the wait cursor and disabled buttons repaint before the
            // blocking work starts. Any clicks handled here land on buttons that are already
            // disabled.
            Application.DoEvents();
        }

        private void Log(string message)
        {
            _txtLog.AppendText(message + Environment.NewLine);
            // Moves the caret to the end and scrolls to it, so the newest line stays visible as
            // the log grows.
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
        }
    }
}
