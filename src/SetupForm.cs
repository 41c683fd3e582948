/*
 * Runs a borderless three-step setup wizard that checks shop credentials against a server, then
 * installs an embedded zip payload into the per-user local Programs folder and points it at that
 * server. The constructor builds every control before reading any previous install, because that
 * read writes to the text boxes and labels. The action button verifies credentials on one
 * background thread and then starts RunInstallationWorker on another. That worker reports progress
 * through Invoke. currentStep is shared by the segment painter and the click handler and selects
 * what appears. A silent flag hides the form and runs the same install on load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Management;

namespace TorriLor
{
    /// <summary>
    /// A single form that holds the wizard UI, the install steps and the process entry point; every
    /// install path is built from LocalApplicationData\Programs plus the fixed folder name used
    /// throughout.
    /// </summary>
    public class SetupForm : Form
    {
        private Panel pnlTitleBar;
        private PictureBox picLeftBanner;
        private Panel pnlRightContent;
        private Panel pnlSegments;
        private Label lblStepTag;
        private Label lblHeading;
        private Label lblSubDesc;

        // Input Step-1
        private Panel pnlFormFields;
        private TextBox txtShopId, txtPassword, txtDevName;
        private Label lblNote;
        private ProgressBar progressBar;
        private Label lblStatus;

        // Success Step-3 visual panel
        private Panel pnlSuccessDetails;
        private Label lblShopSuccess, lblDevSuccess;

        private Panel pnlBottomBar;
        private Label lblVersion;
        private Button btnCancel, btnAction;

        /// <summary>
        /// 1 is credentials, 2 is installing and 3 is success. The segment paint handler reads it,
        /// so each change is followed by pnlSegments.Invalidate(). A value of 3 turns the action
        /// button into launch-and-close.
        /// </summary>
        private int currentStep = 1;
        /// <summary>
        /// Set when either a previous config file or the install folder exists; both branches of
        /// CheckExistingInstall otherwise show the same texts.
        /// </summary>
        private bool isUpgradeMode = false;
        private string existingDeviceId = "";
        /// <summary>
        /// Starts as the token from the previous config. Any non-empty token from verification or
        /// registration replaces it, and whatever it holds when WriteUpdatedConfig runs is written
        /// to the new config.
        /// </summary>
        private string existingApiToken = "";
        /// <summary>
        /// Raw text of the previous config.json; RunSilentInstall reads fallback shop, password and
        /// device values from it when the boxes are empty.
        /// </summary>
        private string existingConfigRaw = "";
        private bool silentMode = false;
        /// <summary>
        /// Set from a /version: or /version= argument; a leading v or V is stripped before it goes
        /// into version.txt and the uninstall entry's DisplayVersion.
        /// </summary>
        private string overrideVersion = "";

        /// <summary>
        /// These two imports are used only by TitleBar_MouseDown to move the borderless window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// Both arguments come from Main. The null-coalescing below keeps overrideVersion non-null,
        /// so later IsNullOrEmpty checks and Trim calls need no null guard.
        /// </summary>
        public SetupForm(bool silent = false, string versionOverride = "")
        {
            silentMode = silent;
            overrideVersion = versionOverride ?? "";
            this.Text = "RendaZa Desktop Setup";
            this.Size = new Size(780, 540);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // Load application icon in taskbar
            try
            {
                // Takes the icon embedded in this executable for the taskbar; if extraction fails,
                // the default form icon stays.
                this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            // Title and bottom bars dock, while the banner and content panel sit at fixed
            // positions below the 34-pixel title bar: 34 + 442 + 64 = 540, the form height.
            BuildTitleBar();
            BuildBottomBar();
            BuildLeftBanner();
            BuildRightContent();

            // Must follow BuildRightContent, because it writes to txtShopId, txtPassword, lblNote
            // and btnAction, which are null until then.
            CheckExistingInstall();

            if (silentMode)
            {
                // Zero opacity plus no taskbar button keeps the form invisible, yet
                // Application.Run still shows it, so Load fires and a window handle exists.
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Opacity = 0;
                // The install is deferred to Load so the handle exists before the worker's
                // UpdateProgress and the final Close use Invoke.
                this.Load += (s, e) =>
                {
                    RunSilentInstall();
                };
            }
        }

        /// <summary>
        /// Silent path: collects credentials without any user input, runs the same install worker
        /// as the interactive path, launches the installed exe and closes the form.
        /// </summary>
        private void RunSilentInstall()
        {
            // CheckExistingInstall has cleared the shop and password boxes, so here these come
            // back empty and the config fallbacks below decide them.
            string shop = txtShopId.Text.Trim().ToUpper();
            string pwd = txtPassword.Text.Trim();
            string dev = txtDevName.Text.Trim();

            // Fallback credentials from config if custom installer has default empty boxes
            if (string.IsNullOrEmpty(shop) && !string.IsNullOrEmpty(existingConfigRaw))
            {
                // ExtractJsonString returns "" for a missing key, so a config without the field
                // leaves the value empty for the hard defaults below.
                shop = ExtractJsonString(existingConfigRaw, "shop_code");
            }
            if (string.IsNullOrEmpty(pwd) && !string.IsNullOrEmpty(existingConfigRaw))
            {
                pwd = ExtractJsonString(existingConfigRaw, "password");
            }
            if (string.IsNullOrEmpty(dev) && !string.IsNullOrEmpty(existingConfigRaw))
            {
                dev = ExtractJsonString(existingConfigRaw, "device_name");
            }
            
            // Last-resort values, applied only when both the box and any previous config gave
            // nothing.
            if (string.IsNullOrEmpty(shop)) shop = "SHOP_62CA0D";
            if (string.IsNullOrEmpty(pwd)) pwd = "demo";
            if (string.IsNullOrEmpty(dev)) dev = "Main Counter PC";

            // Runs on a background thread so the UI thread keeps pumping messages and can service
            // the worker's Invoke calls for progress and the step-3 transition.
            new Thread(delegate()
            {
                try
                {
                    // RunInstallationWorker catches its own failures and resets the form instead
                    // of throwing, so the launch below still runs and finds the exe only if
                    // extraction got that far.
                    RunInstallationWorker(shop, pwd, dev, "https://print-agent.example");
                    
                    // Launch application in background immediately
                    string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
                    string exePath = Path.Combine(targetDir, "RendaZa.exe");
                    if (File.Exists(exePath))
                    {
                        // The launch happens here because TransitionToStep3 skips launching when
                        // silentMode is set, so the app starts once.
                        Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = targetDir, UseShellExecute = true });
                    }
                }
                catch { }
                
                try
                {
                    // Close is marshalled to the UI thread; the catch covers a form that is
                    // already closing or disposed.
                    this.Invoke((Action)delegate() { this.Close(); });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        private void BuildTitleBar()
        {
            // Its 34-pixel height is the Y offset that the banner and content panel use to sit
            // just below it.
            pnlTitleBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(241, 244, 249) };
            // The same MouseDown handler is attached to the panel, the icon and the label, so a
            // press on any of them drags the window.
            pnlTitleBar.MouseDown += TitleBar_MouseDown;

            // Icon PictureBox
            PictureBox picIcon = new PictureBox
            {
                Location = new Point(14, 9),
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            
            // Try to load embedded logo.png, leave the box empty if it fails
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null when no resource has that name, so the
                // null check leaves the icon box empty instead of throwing.
                using (Stream stream = asm.GetManifestResourceStream("logo.png"))
                {
                    if (stream != null)
                    {
                        picIcon.Image = Image.FromStream(stream);
                    }
                }
            }
            catch { }
            picIcon.MouseDown += TitleBar_MouseDown;
            pnlTitleBar.Controls.Add(picIcon);

            Label lblTitle = new Label
            {
                Text = "RendaZa Desktop Setup",
                Location = new Point(36, 8),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(68, 80, 106)
            };
            lblTitle.MouseDown += TitleBar_MouseDown;
            pnlTitleBar.Controls.Add(lblTitle);

            Button btnClose = new Button
            {
                Text = "✕",
                Size = new Size(44, 34),
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(68, 80, 106),
                Font = new Font("Segoe UI", 8.5F),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // Hover colouring only: red with white text while the pointer is over the close
            // button, restored on leave.
            btnClose.MouseEnter += (s, e) => { btnClose.BackColor = Color.FromArgb(239, 68, 68); btnClose.ForeColor = Color.White; };
            btnClose.MouseLeave += (s, e) => { btnClose.BackColor = Color.Transparent; btnClose.ForeColor = Color.FromArgb(68, 80, 106); };
            btnClose.Click += (s, e) => { this.Close(); };
            pnlTitleBar.Controls.Add(btnClose);

            Button btnMin = new Button
            {
                Text = "—",
                Size = new Size(44, 34),
                Dock = DockStyle.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(68, 80, 106),
                Font = new Font("Segoe UI", 8F),
                Cursor = Cursors.Hand
            };
            btnMin.FlatAppearance.BorderSize = 0;
            btnMin.MouseEnter += (s, e) => { btnMin.BackColor = Color.FromArgb(226, 232, 240); };
            btnMin.MouseLeave += (s, e) => { btnMin.BackColor = Color.Transparent; };
            btnMin.Click += (s, e) => { this.WindowState = FormWindowState.Minimized; };
            pnlTitleBar.Controls.Add(btnMin);

            this.Controls.Add(pnlTitleBar);
        }

        private void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press moves the window. ReleaseCapture drops the mouse capture the
            // control took on MouseDown. The message forwarded to the form's own handle then lets
            // Windows drag the borderless form with the pointer.
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, 0xA1, 0x2, 0);
            }
        }

        private void BuildBottomBar()
        {
            pnlBottomBar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(246, 248, 251) };
            // The panel has no border of its own, so a 1-pixel line is painted along its top edge
            // to separate it from the content above.
            pnlBottomBar.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(225, 230, 239), 1))
                {
                    e.Graphics.DrawLine(p, 0, 0, pnlBottomBar.Width, 0);
                }
            };

            lblVersion = new Label
            {
                Text = "Version 3.2.11",
                ForeColor = Color.FromArgb(74, 85, 107),
                Font = new Font("Segoe UI", 9F),
                Location = new Point(28, 22),
                AutoSize = true
            };
            pnlBottomBar.Controls.Add(lblVersion);

            // Its text is replaced in CheckExistingInstall and again in later steps; 585 + 165 =
            // 750 leaves a 30-pixel right margin on the 780-wide form.
            btnAction = new Button
            {
                Text = "Upgrade & Launch",
                Size = new Size(165, 38),
                Location = new Point(585, 13),
                BackColor = Color.FromArgb(85, 33, 196),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnAction.FlatAppearance.BorderSize = 0;
            btnAction.MouseEnter += (s, e) => { btnAction.BackColor = Color.FromArgb(67, 24, 163); };
            btnAction.MouseLeave += (s, e) => { btnAction.BackColor = Color.FromArgb(85, 33, 196); };
            // One handler serves every step; BtnAction_Click branches on currentStep, launching at
            // step 3 and verifying otherwise.
            btnAction.Click += BtnAction_Click;
            pnlBottomBar.Controls.Add(btnAction);

            btnCancel = new Button
            {
                Text = "Cancel",
                Size = new Size(95, 38),
                Location = new Point(480, 13),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(15, 27, 51),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(138, 150, 173);
            btnCancel.MouseEnter += (s, e) => { btnCancel.BackColor = Color.FromArgb(238, 241, 246); };
            btnCancel.MouseLeave += (s, e) => { btnCancel.BackColor = Color.White; };
            btnCancel.Click += (s, e) => { this.Close(); };
            pnlBottomBar.Controls.Add(btnCancel);

            this.Controls.Add(pnlBottomBar);
        }

        private void BuildLeftBanner()
        {
            // 250 × 442 fills the space between the title bar and the bottom bar on the left; a
            // missing banner resource leaves the dark background colour.
            picLeftBanner = new PictureBox
            {
                Location = new Point(0, 34),
                Size = new Size(250, 442),
                BackColor = Color.FromArgb(15, 23, 48),
                SizeMode = PictureBoxSizeMode.StretchImage
            };
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("left_banner.png"))
                {
                    if (stream != null)
                    {
                        picLeftBanner.Image = Image.FromStream(stream);
                    }
                }
            }
            catch { }
            this.Controls.Add(picLeftBanner);
        }

        private void BuildRightContent()
        {
            // Starts where the banner ends: 250 + 530 = 780, the full form width.
            pnlRightContent = new Panel
            {
                Location = new Point(250, 34),
                Size = new Size(530, 442),
                BackColor = Color.White
            };

            pnlSegments = new Panel { Location = new Point(40, 24), Size = new Size(450, 6), BackColor = Color.Transparent };
            // Three 146-pixel bars with 6-pixel gaps fill the 450-pixel strip, 146 + 6 + 146 + 6 +
            // 146 = 450. Each bar turns purple once currentStep reaches its number, so at step 2
            // the first two are purple and the third is gray.
            pnlSegments.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color purple = Color.FromArgb(85, 33, 196);
                Color gray = Color.FromArgb(225, 230, 239);

                using (Brush b1 = new SolidBrush(currentStep >= 1 ? purple : gray))
                using (Brush b2 = new SolidBrush(currentStep >= 2 ? purple : gray))
                using (Brush b3 = new SolidBrush(currentStep >= 3 ? purple : gray))
                {
                    e.Graphics.FillRectangle(b1, 0, 0, 146, 4);
                    e.Graphics.FillRectangle(b2, 152, 0, 146, 4);
                    e.Graphics.FillRectangle(b3, 304, 0, 146, 4);
                }
            };
            pnlRightContent.Controls.Add(pnlSegments);

            lblStepTag = new Label
            {
                Text = "STEP 1 / 3 · VERIFY SHOP",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(85, 33, 196),
                Location = new Point(40, 38),
                AutoSize = true
            };
            pnlRightContent.Controls.Add(lblStepTag);

            lblHeading = new Label
            {
                Text = "Connect your shop",
                Font = new Font("Segoe UI", 17.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 27, 51),
                Location = new Point(38, 58),
                AutoSize = true
            };
            pnlRightContent.Controls.Add(lblHeading);

            lblSubDesc = new Label
            {
                Text = "Enter your Shop ID and password, we'll handle the rest.",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(74, 85, 107),
                Location = new Point(40, 95),
                AutoSize = true
            };
            pnlRightContent.Controls.Add(lblSubDesc);

            // Step-1 Inputs Panel
            pnlFormFields = new Panel { Location = new Point(40, 126), Size = new Size(450, 245), BackColor = Color.Transparent };
            
            // Each field panel is 62 pixels high, so stepping by 66 leaves a 4-pixel gap. Fields
            // sit at 0, 66 and 132, the note at 198, the status at 218 and the progress bar at
            // 236–242, inside the 245-pixel panel.
            int y = 0;
            pnlFormFields.Controls.Add(CreateInputField("Shop ID", out txtShopId, false, "", y)); y += 66;
            pnlFormFields.Controls.Add(CreateInputField("Password / PIN", out txtPassword, true, "", y)); y += 66;
            // The device name is pre-filled with the machine name in parentheses, so it is rarely
            // empty when read.
            pnlFormFields.Controls.Add(CreateInputField("Counter PC Name", out txtDevName, false, "Main Counter PC (" + Environment.MachineName + ")", y)); y += 66;

            lblNote = new Label
            {
                Text = "Old files will be updated to v3.2.11. Your data and settings will stay safe.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(74, 85, 107),
                Location = new Point(0, y),
                Size = new Size(450, 20)
            };
            pnlFormFields.Controls.Add(lblNote);

            // Hidden until step 2 or an install error; the worker's catch makes it visible in red
            // with the exception message.
            lblStatus = new Label
            {
                Text = "Ready to upgrade RendaZa Desktop v3.2.11.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(85, 33, 196),
                Location = new Point(0, y + 20),
                Size = new Size(450, 18),
                Visible = false
            };
            pnlFormFields.Controls.Add(lblStatus);

            // Values come only through UpdateProgress, which clamps them to 0–100 before
            // assigning.
            progressBar = new ProgressBar
            {
                Location = new Point(0, y + 38),
                Size = new Size(450, 6),
                Style = ProgressBarStyle.Blocks,
                Value = 0,
                Visible = false
            };
            pnlFormFields.Controls.Add(progressBar);

            pnlRightContent.Controls.Add(pnlFormFields);

            // Step-3 Success Panel
            pnlSuccessDetails = new Panel { Location = new Point(40, 126), Size = new Size(450, 245), BackColor = Color.Transparent, Visible = false };

            Panel cardSuccess = new Panel { Location = new Point(0, 10), Size = new Size(450, 160), BackColor = Color.FromArgb(246, 248, 251) };
            cardSuccess.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Color.FromArgb(225, 230, 239), 1))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, cardSuccess.Width - 1, cardSuccess.Height - 1);
                }
            };

            Label lblCheck = new Label
            {
                Text = "✓",
                Font = new Font("Segoe UI", 26F, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                Location = new Point(16, 16),
                Size = new Size(44, 44),
                TextAlign = ContentAlignment.MiddleCenter
            };
            cardSuccess.Controls.Add(lblCheck);

            Label lblTitleSuccess = new Label
            {
                Text = "RendaZa Desktop Successfully Installed!",
                Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 27, 51),
                Location = new Point(66, 18),
                Size = new Size(360, 24)
            };
            cardSuccess.Controls.Add(lblTitleSuccess);

            // Placeholder text; TransitionToStep3 overwrites both success labels with the
            // installed shop and device name.
            lblShopSuccess = new Label
            {
                Text = "🏪 Connected Shop: SHOP_62CA0D",
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(85, 33, 196),
                Location = new Point(66, 46),
                Size = new Size(360, 20)
            };
            cardSuccess.Controls.Add(lblShopSuccess);

            lblDevSuccess = new Label
            {
                Text = "💻 Counter Computer: Main Counter PC",
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(74, 85, 107),
                Location = new Point(66, 70),
                Size = new Size(360, 20)
            };
            cardSuccess.Controls.Add(lblDevSuccess);

            Label lblShortcut = new Label
            {
                Text = "⚡ Desktop shortcut created & Windows autostart is now active.",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.FromArgb(16, 185, 129),
                Location = new Point(66, 100),
                Size = new Size(360, 36)
            };
            cardSuccess.Controls.Add(lblShortcut);

            pnlSuccessDetails.Controls.Add(cardSuccess);
            pnlRightContent.Controls.Add(pnlSuccessDetails);

            this.Controls.Add(pnlRightContent);
        }

        /// <summary>
        /// Builds a label over a white wrapper panel that holds a borderless TextBox. The wrapper's
        /// painted rectangle stands in for the box edge. The TextBox comes back through the out
        /// parameter so the caller can keep it in a field.
        /// </summary>
        private Panel CreateInputField(string labelText, out TextBox innerBox, bool isPassword, string defaultVal, int top)
        {
            Panel pnl = new Panel
            {
                Location = new Point(0, top),
                Size = new Size(450, 62),
                BackColor = Color.Transparent
            };

            Label lbl = new Label
            {
                Text = labelText,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 27, 51),
                Location = new Point(0, 0),
                AutoSize = true
            };
            pnl.Controls.Add(lbl);

            Panel boxWrap = new Panel
            {
                Location = new Point(0, 20),
                Size = new Size(450, 38),
                BackColor = Color.White
            };

            TextBox txt = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Location = new Point(12, 9),
                Width = 426,
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = Color.FromArgb(15, 27, 51),
                Text = defaultVal
            };
            // A masked field shows a bullet for each typed character, while Text still returns the
            // real input.
            if (isPassword) txt.PasswordChar = '●';

            // Captured by the closures below, so each call gets its own flag and only the focused
            // field draws the highlighted border.
            bool isFocused = false;
            // Invalidate makes the wrapper repaint, so the border switches as focus enters or
            // leaves.
            txt.GotFocus += (s, e) => { isFocused = true; boxWrap.Invalidate(); };
            txt.LostFocus += (s, e) => { isFocused = false; boxWrap.Invalidate(); };

            boxWrap.Paint += (s, e) =>
            {
                // A focused box gets a 2-pixel purple outline, otherwise 1-pixel gray. Drawing to
                // Width − 1 and Height − 1 keeps the 1-pixel line inside the client area.
                using (Pen p = new Pen(isFocused ? Color.FromArgb(85, 33, 196) : Color.FromArgb(138, 150, 173), isFocused ? 2 : 1))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, boxWrap.Width - 1, boxWrap.Height - 1);
                }
            };
            boxWrap.Controls.Add(txt);
            pnl.Controls.Add(boxWrap);

            innerBox = txt;
            return pnl;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With FormBorderStyle.None the form has no frame, so a 1-pixel outline is drawn
            // around it after the base painting.
            base.OnPaint(e);
            using (Pen p = new Pen(Color.FromArgb(203, 210, 222), 1))
            {
                e.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
            }
        }

        /// <summary>
        /// Detects a previous install and reads its config. Any exception inside is swallowed and
        /// leaves the defaults set in the builders.
        /// </summary>
        private void CheckExistingInstall()
        {
            try
            {
                string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
                // Deletes Python source files under the install folder before anything else reads
                // from it; the method returns at once when the folder is absent.
                PurgePlaintextSourceFiles(targetDir);
                string configPath = Path.Combine(targetDir, "agent", "config.json");
                
                // Both boxes are cleared, so the user always types credentials; only the silent
                // path falls back to the stored values.
                txtShopId.Text = "";
                txtPassword.Text = "";

                // The config file or the folder on its own is enough to count as an existing
                // install.
                if (File.Exists(configPath) || Directory.Exists(targetDir))
                {
                    isUpgradeMode = true;
                    if (File.Exists(configPath))
                    {
                        // The raw text is kept for RunSilentInstall's fallbacks; only device_id
                        // and api_token are parsed now.
                        existingConfigRaw = File.ReadAllText(configPath);
                        existingDeviceId = ExtractJsonString(existingConfigRaw, "device_id");
                        existingApiToken = ExtractJsonString(existingConfigRaw, "api_token");
                    }
                    
                    lblNote.Text = "Enter your shop's Shop ID and Password. The desktop agent will connect immediately.";
                    btnAction.Text = "Install & Launch";
                }
                else
                {
                    lblNote.Text = "Enter your shop's Shop ID and Password. The desktop agent will connect immediately.";
                    btnAction.Text = "Install & Launch";
                }
            }
            catch { }
        }

        /// <summary>
        /// Pulls one value for a key out of JSON text with regular expressions rather than a
        /// parser, returning "" when the input is empty or the key is not found. The key goes into
        /// the pattern as written, so callers pass plain word keys.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // Matches a non-empty quoted string value, allowing escaped characters inside, e.g.
            // "token":"a\"b" captures a\"b.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)+)\"");
            // Each backslash pair is replaced by the character after it, so the captured a\"b
            // comes back as a"b.
            if (m.Success) return Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1");
            
            // Fallback for unquoted values such as true or 1: it captures up to the next comma,
            // brace or bracket. "ok": true} yields true. An empty string "" fails the first
            // pattern, and the trim here reduces it to "".
            Match m2 = Regex.Match(json, "\"" + key + "\"\\s*:\\s*([^,}\\]]+)");
            if (m2.Success) return m2.Groups[1].Value.Trim().Trim('"', '\'');
            return "";
        }

        /// <summary>
        /// Escapes backslashes before quotes. In the other order the backslash added for a quote
        /// would itself be doubled, turning a"b into a\\"b instead of a\"b.
        /// </summary>
        private static string JsonEscape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// At step 3 it launches and closes. Otherwise it validates the inputs, locks the form, and
        /// verifies on a background thread. Success moves to step 2 and starts the install worker.
        /// </summary>
        private void BtnAction_Click(object sender, EventArgs e)
        {
            if (currentStep == 3)
            {
                LaunchInstalledApp();
                this.Close();
                return;
            }

            // The shop code is trimmed and upper-cased before both the empty check and the
            // request.
            string shop = txtShopId.Text.Trim().ToUpper();
            string pwd = txtPassword.Text.Trim();
            string dev = txtDevName.Text.Trim();

            if (string.IsNullOrEmpty(shop))
            {
                MessageBox.Show("Please enter your Shop ID / Shop Code.", "Shop ID Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtShopId.Focus();
                return;
            }
            if (string.IsNullOrEmpty(pwd))
            {
                MessageBox.Show("Please enter your Shopkeeper Password.", "Password Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPassword.Focus();
                return;
            }
            // Only the device name gets a default; an empty shop ID or password stops here with a
            // message and focus on that box.
            if (string.IsNullOrEmpty(dev))
            {
                dev = "Main Counter PC";
            }

            // Saved so a failed verification can restore the button's text.
            string origBtnText = btnAction.Text;
            btnAction.Text = "Verifying with server...";
            // Every input and both buttons are disabled so a second click cannot start another
            // verification while the thread runs.
            btnAction.Enabled = false;
            btnCancel.Enabled = false;
            txtShopId.Enabled = false;
            txtPassword.Enabled = false;
            txtDevName.Enabled = false;

            new Thread(delegate()
            {
                try
                {
                    // Sets the process-wide protocol list that WebClient uses; the catch lets
                    // verification go ahead if the runtime rejects one of these values.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch { }

                bool verified = false;
                string errMsg = "";
                string verifiedToken = "";
                // Defaults stand in when the reply omits these fields: the typed shop code, no
                // shop name and the first server.
                string verifiedShopCode = shop;
                string verifiedShopName = "";
                string chosenServer = "https://print-agent.example";

                // Tried in order: the remote server first, then two local endpoints on the same
                // port; the loop stops at the first server that gives a definite answer.
                string[] servers = new string[] { "https://print-agent.example", "http://127.0.0.1:8000", "http://localhost:8000" };
                // Becomes true once a server has answered with a decision, so the generic
                // connectivity message is used only when none did.
                bool requestMade = false;

                foreach (string baseUrl in servers)
                {
                    try
                    {
                        using (System.Net.WebClient wc = new System.Net.WebClient())
                        {
                            wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                            wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "RendaZa-Agent-Installer/3.1.0";

                            string jsonPayload = "{\"shop_code\":\"" + JsonEscape(shop) + "\",\"password\":\"" + JsonEscape(pwd) + "\"}";
                            // UploadString sends a POST and returns the body only for a success
                            // status; error statuses arrive as WebException in the catch below.
                            string reply = wc.UploadString(baseUrl + "/api/agent/verify-credentials", jsonPayload);
                            requestMade = true;

                                // The flag may be JSON true or 1; lower-casing also accepts True.
                                // Any other value, including a missing key, counts as rejection.
                                string okVal = ExtractJsonString(reply, "ok").ToLower();
                                if (okVal == "true" || okVal == "1")
                                {
                                    verified = true;
                                    verifiedToken = ExtractJsonString(reply, "token");
                                    string cleanShop = ExtractJsonString(reply, "shop_code");
                                    if (!string.IsNullOrEmpty(cleanShop)) verifiedShopCode = cleanShop;
                                    verifiedShopName = ExtractJsonString(reply, "shop_name");
                                    chosenServer = baseUrl;
                                    break;
                                }
                                else
                                {
                                    errMsg = ExtractJsonString(reply, "error");
                                    if (string.IsNullOrEmpty(errMsg)) errMsg = "Invalid Password or Shop ID. Server rejected the login.";
                                    // A rejection ends the loop at once; later servers are not
                                    // asked.
                                    break;
                                }
                        }
                    }
                    catch (System.Net.WebException we)
                    {
                        // A WebException without a response, such as a refused connection, skips
                        // this block entirely, so the loop moves on with errMsg unchanged.
                        System.Net.HttpWebResponse errResp = we.Response as System.Net.HttpWebResponse;
                        if (errResp != null)
                        {
                            int statusCode = (int)errResp.StatusCode;
                            string errBody = "";
                            try
                            {
                                using (StreamReader sr = new StreamReader(we.Response.GetResponseStream()))
                                {
                                    string respStr = sr.ReadToEnd();
                                    errBody = ExtractJsonString(respStr, "error");
                                }
                            }
                            catch { }

                            // An error field in the body is taken as the server's own rejection
                            // and ends the loop with that text.
                            if (!string.IsNullOrEmpty(errBody))
                            {
                                requestMade = true;
                                errMsg = errBody;
                                break;
                            }
                            else if (statusCode == 404 || statusCode >= 500)
                            {
                                errMsg = "Server temporarily unavailable (HTTP " + statusCode + ").";
                                continue;
                            }
                            else
                            {
                                requestMade = true;
                                if (string.IsNullOrEmpty(errMsg)) errMsg = "Invalid Password or Shop ID! Please enter the correct details.";
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-web failures keep the first message recorded and let the loop try
                        // the next server.
                        if (string.IsNullOrEmpty(errMsg)) errMsg = ex.Message;
                    }
                }

                // Applies only when every server failed without producing any message.
                if (!requestMade && !verified && string.IsNullOrEmpty(errMsg))
                {
                    errMsg = "Unable to connect to the server (Please check your internet connection).";
                }

                // Invoke runs this block on the UI thread and blocks the verification thread until
                // it finishes.
                this.Invoke((Action)delegate()
                {
                    if (!verified)
                    {
                        btnAction.Text = origBtnText;
                        btnAction.Enabled = true;
                        btnCancel.Enabled = true;
                        txtShopId.Enabled = true;
                        txtPassword.Enabled = true;
                        txtDevName.Enabled = true;
                        txtPassword.Focus();
                        txtPassword.SelectAll();

                        MessageBox.Show("❌ Verification Failed!\n\n" + errMsg + "\n\nPlease verify your Shop ID and password.", "Authentication Failed - RendaZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Credentials verified! Proceed to actual install.
                    if (!string.IsNullOrEmpty(verifiedToken)) existingApiToken = verifiedToken;
                    // The box now holds the server's form of the shop code, which is also what the
                    // worker receives.
                    txtShopId.Text = verifiedShopCode; 

                    currentStep = 2;
                    lblStepTag.Text = "STEP 2 / 3 · INSTALLING FILES";
                    lblHeading.Text = "Installing RendaZa...";
                    // The shop name is shown when the server sent one; otherwise the shop code is
                    // shown, as in "Verified! SHOP_X — …".
                    string finalShopLabel = !string.IsNullOrEmpty(verifiedShopName) ? verifiedShopName : verifiedShopCode;
                    lblSubDesc.Text = "Verified! " + finalShopLabel + " — unpacking and configuring files.";
                    pnlSegments.Invalidate();

                    lblStatus.Visible = true;
                    progressBar.Visible = true;
                    btnAction.Enabled = false;
                    btnCancel.Enabled = false;

                    // Starting a new thread lets this callback return, so the UI thread stays free
                    // to process UpdateProgress calls instead of freezing for the whole install.
                    new Thread(delegate()
                    {
                        RunInstallationWorker(verifiedShopCode, pwd, dev, chosenServer);
                    })
                    { IsBackground = true }.Start();
                });

            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a background thread. It registers, backs up the old config, stops processes,
        /// wipes and re-extracts the folder, writes config and shortcuts, and moves to step 3. Any
        /// thrown exception resets the form to step 1 with the message.
        /// </summary>
        private void RunInstallationWorker(string shop, string pwd, string dev, string serverUrl = "https://print-agent.example")
        {
            try
            {
                // An empty server argument falls back to the default remote server.
                string targetServer = !string.IsNullOrEmpty(serverUrl) ? serverUrl : "https://print-agent.example";

                // 0. Register device with server BEFORE destroying old application files
                UpdateProgress(5, "Registering device with server (" + targetServer + ")...");
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                catch { }
                
                // A registration failure is swallowed, so the install continues with whatever
                // token existingApiToken already holds.
                try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "RendaZa-Agent-Installer/3.1.0";
                        // The same derivation runs again in WriteUpdatedConfig, so registration
                        // and the saved config carry the same ID on one machine.
                        string hwId = GetHardwareDeviceId();
                        // The hardware ID is only DEV_ plus hex digits, so it is inserted without
                        // JsonEscape.
                        string jsonPayload = "{\"shop_code\":\"" + JsonEscape(shop) + "\",\"password\":\"" + JsonEscape(pwd) + "\",\"device_name\":\"" + JsonEscape(dev) + "\",\"device_id\":\"" + hwId + "\"}";
                        // When the chosen server is the default remote host, its fixed register
                        // endpoint is used; otherwise the path is appended to the chosen base URL.
                        string regUrl = targetServer.Contains("print-agent.example") ? "https://print-agent.example/api/agent/device/register" : targetServer + "/api/agent/device/register";
                        string reply = wc.UploadString(regUrl, jsonPayload);
                        
                        string token = ExtractJsonString(reply, "token");
                        if (!string.IsNullOrEmpty(token))
                        {
                            existingApiToken = token;
                        }
                    }
                }
                catch { }

                // 1. Determine expansion target path inside AppData\Local\Programs\RendaZa
                string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
                // The old config is read before cleanup because CleanOldInstallation deletes it;
                // the text is written back as a .bak file after extraction.
                string oldConfigPath = Path.Combine(targetDir, "agent", "config.json");
                
                string preservedConfig = "";
                if (File.Exists(oldConfigPath))
                {
                    try { preservedConfig = File.ReadAllText(oldConfigPath); } catch { }
                }

                // 2. Kill running processes and unlock files
                UpdateProgress(10, "Closing previous running processes...");
                // Processes are stopped first so their open files do not block the deletion that
                // follows.
                StopRunningProcesses();

                // 3. Remove old installation files & legacy .py source files
                UpdateProgress(25, "Preparing installation folder...");
                // The folder is emptied because ZipArchive.ExtractToDirectory throws when a file
                // it would write already exists.
                CleanOldInstallation(targetDir);

                // 4. Create target directory
                Directory.CreateDirectory(targetDir);

                // 5. Extract embedded payload.zip
                UpdateProgress(40, "Extracting v3.2.11 core engine files...");
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("payload.zip"))
                {
                    // A missing payload resource becomes an exception that the catch below shows
                    // in red after returning the form to step 1.
                    if (stream == null) throw new Exception("Embedded payload.zip nahi mila!");
                    using (ZipArchive archive = new ZipArchive(stream))
                    {
                        archive.ExtractToDirectory(targetDir);
                    }
                }

                // Purge legacy .py source files left by previous app releases
                PurgePlaintextSourceFiles(targetDir);

                // 6. Write server-linked config.json and version.txt
                UpdateProgress(70, "Saving your shop's secure configuration...");
                // Writes into the agent subfolder, which is not created here; if the payload lacks
                // it, the write throws into the catch below.
                WriteUpdatedConfig(targetDir, shop, pwd, dev, targetServer);
                if (!string.IsNullOrEmpty(overrideVersion))
                {
                    // A leading v is stripped, so /version:v3.3.0 writes 3.3.0. A write failure is
                    // ignored.
                    try { File.WriteAllText(Path.Combine(targetDir, "agent", "version.txt"), overrideVersion.Trim().TrimStart('v', 'V')); } catch { }
                }

                // 7. Save a backup of the previous config, if there was one
                if (!string.IsNullOrEmpty(preservedConfig))
                {
                    // Written only when an old config was read, so a first install leaves no .bak
                    // file.
                    try { File.WriteAllText(Path.Combine(targetDir, "agent", "config.json.bak"), preservedConfig); } catch { }
                }

                // 8. Create Desktop Shortcut & Registry start-up autostart
                UpdateProgress(85, "Creating desktop shortcut and registering autostart...");
                CreateShortcutsAndRegistry(targetDir);

                UpdateProgress(100, "Installation complete!");
                // A short pause keeps the full progress bar visible before the success screen
                // replaces it.
                Thread.Sleep(400);

                // Transition to step 3 Success screen
                this.Invoke((Action)delegate()
                {
                    TransitionToStep3(shop, dev);
                });
            }
            catch (Exception ex)
            {
                // The failure reset runs on the UI thread. It puts the step markers and texts back
                // to step 1, hides the progress bar and re-enables every input. In silent mode the
                // form is invisible, so the message goes unseen.
                this.Invoke((Action)delegate()
                {
                    currentStep = 1;
                    pnlSegments.Invalidate();
                    lblStepTag.Text = "STEP 1 / 3 · VERIFY SHOP";
                    lblHeading.Text = "Connect your shop";
                    lblSubDesc.Text = "Enter your Shop ID and password, we'll handle the rest.";
                    progressBar.Visible = false;
                    lblStatus.Visible = true;
                    lblStatus.Text = "Error: " + ex.Message;
                    lblStatus.ForeColor = Color.Red;
                    btnAction.Text = "Install & Launch";
                    btnAction.Enabled = true;
                    btnCancel.Enabled = true;
                    txtShopId.Enabled = true;
                    txtPassword.Enabled = true;
                    txtDevName.Enabled = true;
                });
            }
        }

        /// <summary>
        /// Runs on the UI thread via Invoke. It swaps the input panel for the success card, fills
        /// in the shop and device, and turns the action button green for launching.
        /// </summary>
        private void TransitionToStep3(string shop, string dev)
        {
            currentStep = 3;
            pnlSegments.Invalidate();

            lblStepTag.Text = "STEP 3 / 3 · READY!";
            lblStepTag.ForeColor = Color.FromArgb(16, 185, 129);
            lblHeading.Text = "Setup Completed Successfully!";
            lblSubDesc.Text = "RendaZa Desktop v3.2.11 is ready to run in the background.";

            pnlFormFields.Visible = false;
            pnlSuccessDetails.Visible = true;

            lblShopSuccess.Text = "🏪 Connected Shop: " + shop;
            lblDevSuccess.Text = "💻 Counter Computer: " + dev;

            // Cancel is hidden because the install can no longer be cancelled; the action button's
            // step-3 branch now launches and closes.
            btnCancel.Visible = false;
            btnAction.Text = "Open RendaZa Now";
            btnAction.BackColor = Color.FromArgb(16, 185, 129);
            btnAction.Enabled = true;

            // Launch the installed application (a silent install launches it itself)
            if (!silentMode) LaunchInstalledApp();
        }

        /// <summary>
        /// Called from the worker thread. Invoke is synchronous, so each step waits until the UI
        /// shows it. Values are clamped, so 120 becomes 100 and −5 becomes 0. Nothing happens when
        /// the form has no handle yet.
        /// </summary>
        private void UpdateProgress(int val, string msg)
        {
            if (this.IsHandleCreated)
            {
                this.Invoke((Action)delegate()
                {
                    progressBar.Value = Math.Min(100, Math.Max(0, val));
                    lblStatus.Text = msg;
                });
            }
        }

        /// <summary>
        /// Ends each of three named processes with taskkill: /F forces it and /T includes child
        /// processes. Each kill waits at most 1.5 seconds, and missing processes or taskkill
        /// failures are ignored.
        /// </summary>
        private void StopRunningProcesses()
        {
            string[] targetNames = new string[] { "RendaZa", "SumatraPDF", "pythonw" };

            foreach (string name in targetNames)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo("taskkill.exe", "/F /T /IM " + name + ".exe")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process p = Process.Start(psi))
                    {
                        p.WaitForExit(1500);
                    }
                }
                catch { }
            }
            // A short pause after the kills before the worker starts deleting files.
            Thread.Sleep(600);
        }

        // Silently & forcefully purges all legacy .py / .py.bak source files from any previous release
        public static void PurgePlaintextSourceFiles(string targetDir)
        {
            if (!Directory.Exists(targetDir)) return;
            try
            {
                string[] patterns = new string[] { "*.py", "*.pyw", "*.py.bak", "*.pyw.bak" };
                foreach (string pat in patterns)
                {
                    foreach (string f in Directory.GetFiles(targetDir, pat, SearchOption.AllDirectories))
                    {
                        try
                        {
                            // The attributes are reset first because File.Delete fails on a
                            // read-only file; each file has its own catch, so one locked file does
                            // not stop the rest.
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Empties the install folder but keeps its root. Files go first, with attributes cleared,
        /// then subfolders; each delete is tried on its own and failures are ignored.
        /// </summary>
        private void CleanOldInstallation(string targetDir)
        {
            if (!Directory.Exists(targetDir)) return;
            try
            {
                PurgePlaintextSourceFiles(targetDir);

                DirectoryInfo di = new DirectoryInfo(targetDir);
                
                // Delete all files recursively
                foreach (FileInfo fi in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        fi.Attributes = FileAttributes.Normal;
                        fi.Delete();
                    }
                    catch { }
                }

                // Delete subdirectories
                foreach (DirectoryInfo subDi in di.GetDirectories("*", SearchOption.AllDirectories))
                {
                    // Once a parent is deleted recursively, entries for its children no longer
                    // exist, and their Delete fails harmlessly inside this catch.
                    try { subDi.Delete(true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Normalises a hardware property to trimmed upper case and maps common placeholder values
        /// to "", so generic firmware defaults do not feed the device ID.
        /// </summary>
        private static string CleanHwVal(object obj)
        {
            if (obj == null) return "";
            string v = obj.ToString().Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(v) || v == "NONE" || v == "DEFAULT STRING" || 
                v == "TO BE FILLED BY O.E.M." || v == "NOT SPECIFIED" || 
                v == "N/A" || v == "SYSTEM SERIAL NUMBER" || 
                v == "00000000-0000-0000-0000-000000000000" ||
                v == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
            {
                return "";
            }
            return v;
        }

        /// <summary>
        /// Builds a stable ID from up to four hardware properties read through WMI, each query in
        /// its own try so a failing one just leaves that part empty. The joined string is then
        /// hashed into a short label.
        /// </summary>
        private string GetHardwareDeviceId()
        {
            string uuid = "";
            string board = "";
            string cpu = "";
            string disk = "";
            try
            {
                // Only the first value that survives CleanHwVal is kept, for this query and the
                // two that follow.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string val = CleanHwVal(mo["UUID"]);
                        if (!string.IsNullOrEmpty(val)) { uuid = val; break; }
                    }
                }
            }
            catch { }
            
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string val = CleanHwVal(mo["SerialNumber"]);
                        if (!string.IsNullOrEmpty(val)) { board = val; break; }
                    }
                }
            }
            catch { }
            
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string val = CleanHwVal(mo["ProcessorId"]);
                        if (!string.IsNullOrEmpty(val)) { cpu = val; break; }
                    }
                }
            }
            catch { }
            
            try
            {
                string firstValid = "";
                // A fixed disk is preferred; otherwise the first disk with a usable serial is
                // used. With a USB disk listed before an internal one, the internal one wins.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber, MediaType FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string val = CleanHwVal(mo["SerialNumber"]);
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (string.IsNullOrEmpty(firstValid)) firstValid = val;
                            string mediaType = (mo["MediaType"] ?? "").ToString().ToLowerInvariant();
                            if (mediaType.Contains("fixed")) { disk = val; break; }
                        }
                    }
                }
                if (string.IsNullOrEmpty(disk) && !string.IsNullOrEmpty(firstValid)) disk = firstValid;
            }
            catch { }
            
            // Parts keep their positions, so a machine with only a CPU ID gives "||CPUID|" and
            // cannot collide with one that has only a UUID.
            string combined = uuid + "|" + board + "|" + cpu + "|" + disk;
            // When all four parts are empty, the machine name takes their place so the hash still
            // differs between computers.
            if (combined == "|||") combined = "FALLBACK|" + Environment.MachineName.ToUpperInvariant();
            
            // Only the first 6 of the 32 SHA-256 bytes are used, written as 12 upper-case hex
            // digits, so every ID is DEV_ plus 12 characters.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(12);
                for (int i = 0; i < 6; i++) 
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return "DEV_" + sb.ToString();
            }
        }

        /// <summary>
        /// Writes a fresh config.json from the verified values and fixed defaults, replacing any
        /// existing file. Settings from the old file are not merged in; the old file survives only
        /// as the .bak copy.
        /// </summary>
        private void WriteUpdatedConfig(string targetDir, string shop, string pwd, string dev, string serverUrl = "https://print-agent.example")
        {
            string configPath = Path.Combine(targetDir, "agent", "config.json");

            // Recomputed here rather than passed in; on the same machine it matches the ID sent at
            // registration.
            string hwDeviceId = GetHardwareDeviceId();
            string currentServer = !string.IsNullOrEmpty(serverUrl) ? serverUrl : "https://print-agent.example";

            // Apart from the values passed in, the token and the hardware ID, every field is a
            // fixed default, and each printer role starts with an empty printer name.
            string js = "{\n" +
                        "  \"server_url\": \"" + currentServer + "\",\n" +
                        "  \"shop_code\": \"" + JsonEscape(shop) + "\",\n" +
                        "  \"password\": \"" + JsonEscape(pwd) + "\",\n" +
                        "  \"device_name\": \"" + JsonEscape(dev) + "\",\n" +
                        "  \"device_id\": \"" + hwDeviceId + "\",\n" +
                        "  \"api_token\": \"" + existingApiToken + "\",\n" +
                        "  \"poll_interval\": 2,\n" +
                        "  \"auto_print\": true,\n" +
                        "  \"counterApproval\": true,\n" +
                        "  \"duplexMode\": \"auto\",\n" +
                        "  \"roles\": {\n" +
                        "    \"bw\": { \"printer\": \"\", \"quality\": \"normal\" },\n" +
                        "    \"color\": { \"printer\": \"\", \"quality\": \"normal\" },\n" +
                        "    \"duplex\": { \"printer\": \"\", \"quality\": \"normal\" },\n" +
                        "    \"a3\": { \"printer\": \"\", \"quality\": \"normal\" },\n" +
                        "    \"photo\": { \"printer\": \"\", \"quality\": \"normal\" }\n" +
                        "  }\n" +
                        "}";

            File.WriteAllText(configPath, js);
        }

        /// <summary>
        /// Adds the autostart entry, desktop and Start Menu shortcuts, and an uninstall entry under
        /// the current user. Each of the four steps has its own try, so one failure does not skip
        /// the rest.
        /// </summary>
        private void CreateShortcutsAndRegistry(string targetDir)
        {
            string exePath = Path.Combine(targetDir, "RendaZa.exe");
            string iconPath = Path.Combine(targetDir, "app.ico");

            // 1. Registry: Autostart with Windows login
            try
            {
                // The exe path is quoted so a user profile path containing spaces still starts
                // correctly; a missing Run key is skipped.
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (rk != null)
                    {
                        rk.SetValue("RendaZaDesktop", "\"" + exePath + "\"");
                    }
                }
            }
            catch { }

            // 2. Desktop Shortcut
            try
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopDir, "RendaZa.lnk");
                CreateWscriptShortcut(shortcutPath, exePath, targetDir, iconPath, "RendaZa Desktop Print Agent");
            }
            catch { }

            // 3. Start Menu Shortcut
            try
            {
                string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                string startShortcutPath = Path.Combine(programsDir, "RendaZa.lnk");
                CreateWscriptShortcut(startShortcutPath, exePath, targetDir, iconPath, "RendaZa Desktop Print Agent");
            }
            catch { }

            // 4. Uninstall Registry Entry
            try
            {
                // CreateSubKey opens the key when it exists, so a reinstall overwrites the
                // previous values in place.
                using (Microsoft.Win32.RegistryKey uninstReg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\RendaZa"))
                {
                    if (uninstReg != null)
                    {
                        uninstReg.SetValue("DisplayName", "RendaZa Desktop Agent v3.2.11");
                        // Shows the version override with any leading v removed, or the built-in
                        // version when there is none.
                        uninstReg.SetValue("DisplayVersion", !string.IsNullOrEmpty(overrideVersion) ? overrideVersion.Trim().TrimStart('v', 'V') : "3.2.11");
                        uninstReg.SetValue("Publisher", "RendaZa Technologies");
                        uninstReg.SetValue("InstallLocation", targetDir);
                        uninstReg.SetValue("DisplayIcon", iconPath);
                        // The uninstall command runs the installed exe with an --uninstall
                        // argument.
                        uninstReg.SetValue("UninstallString", "\"" + exePath + "\" --uninstall");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates a .lnk file through the Windows Script Host shell COM object, using late
        /// binding. It returns quietly when that ProgID is not registered, and other errors
        /// propagate to the caller's try.
        /// </summary>
        private void CreateWscriptShortcut(string shortcutPath, string targetPath, string workDir, string iconPath, string desc)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            
            dynamic shell = Activator.CreateInstance(t);
            dynamic sc = shell.CreateShortcut(shortcutPath);
            sc.TargetPath = targetPath;
            sc.WorkingDirectory = workDir;
            if (File.Exists(iconPath))
            {
                // The ",0" suffix selects the first icon in the file; without the icon file the
                // shortcut shows the target exe's own icon.
                sc.IconLocation = iconPath + ",0";
            }
            sc.Description = desc;
            sc.Save();
        }

        /// <summary>
        /// Starts the installed exe only if it exists, with its own folder as working directory so
        /// the app can resolve relative paths; any failure is ignored.
        /// </summary>
        private void LaunchInstalledApp()
        {
            try
            {
                string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
                string exePath = Path.Combine(targetDir, "RendaZa.exe");
                
                if (File.Exists(exePath))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(exePath)
                    {
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            }
            catch { }
        }

        /// <summary>
        /// STAThread is needed for WinForms and for the COM shell object used to create shortcuts.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // The protocol list is set once for the whole process, and old source files are
                // purged, before any UI exists.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
                PurgePlaintextSourceFiles(targetDir);
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // /silent or /s in any letter case turns on silent mode.
            bool silent = args != null && Array.Exists(args, delegate (string a) { 
                return a.Equals("/silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/s", StringComparison.OrdinalIgnoreCase); 
            });

            string versionOverride = "";
            if (args != null)
            {
                foreach (string arg in args)
                {
                    // Both prefixes are 9 characters long, so Substring(9) keeps just the value,
                    // e.g. /version=v3.3.0 gives v3.3.0; if the flag appears twice, the last one
                    // wins.
                    if (arg.StartsWith("/version:", StringComparison.OrdinalIgnoreCase))
                    {
                        versionOverride = arg.Substring(9).Trim();
                    }
                    else if (arg.StartsWith("/version=", StringComparison.OrdinalIgnoreCase))
                    {
                        versionOverride = arg.Substring(9).Trim();
                    }
                }
            }

            Application.Run(new SetupForm(silent, versionOverride));
        }
    }
}
