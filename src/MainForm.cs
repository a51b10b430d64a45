/*
 * Runs a borderless WinForms launcher window that keeps a list of saved game accounts, brings the
 * local client files in line with a remote manifest, and starts one game process per account. The
 * Shown handler drives startup: it checks server status, starts a 30-second status timer and a
 * 2-second process timer, then runs a patch check. A set of flags (_isPatching, _isLaunching,
 * _isAuthBusy, _patchReady, _clientMissing, _showingAddForm) is the shared state. Every long
 * operation sets these flags, and UpdatePrimaryButtonState and RenderAccountList read them to
 * decide which buttons work. Background loops reach the UI only through Log and SetProgress, which
 * marshal back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalneNor
{
    /// <summary>
    /// Holds all launcher state. Code runs on the UI thread except the bodies passed to Task.Run
    /// (the manifest verify loop, file hashing, zip extraction, the status probe and the port
    /// check), which touch controls only through SetProgress.
    /// </summary>
    public class MainForm : Form
    {
        // Window drag support for custom frameless UI
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wp, int lp);
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat a press as a press on a
        /// title bar. The system then runs its normal window move, even though this form has no
        /// frame.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        // Bring game window to foreground (for "already running" clients)
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// SW_RESTORE brings a minimized game window back to its normal size before it is made the
        /// foreground window; otherwise a minimized client would stay hidden.
        /// </summary>
        private const int SW_RESTORE = 9;

        private readonly string _baseDir;
        private readonly LauncherConfig _cfg;
        /// <summary>
        /// One shared client serves the manifest, patch files, the helper download, the full-client
        /// download and portal verification. The 30-minute timeout allows for large archives, and
        /// the manifest fetch adds its own shorter cancellation. It is disposed when the form
        /// closes.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// The positions in this list match the rows built by RenderAccountList, and the row click
        /// handlers capture those indexes. Any add, replace or remove must therefore be followed by
        /// a re-render.
        /// </summary>
        private readonly List<AccountEntry> _accounts;
        /// <summary>
        /// A value of -1 means no account is selected; any other value indexes _accounts. Callers
        /// clamp it again after removals, because a removal can leave it past the end of the list.
        /// </summary>
        private int _selectedIndex = -1;

        // Background dashboard image
        private Image _bannerImg;

        // Informational labels in hero
        private Label _lblServerStatus;

        // Live RaceStats label
        private Label _lblRaceStats;

        // Log panel and Account panel controls
        private TextBox _txtLog;
        private Label _lblAccountHdr;
        private OverclockButton _btnAddAccount;
        private LinkLabel _lnkRegister;
        private Panel _pnlAccountList;
        private Panel _pnlAddForm;
        private Label _lblAccountFoot;
        private LinkLabel _lnkLogoutAll;

        // Add-account in-form login fields
        private TextBox _txtIdentity;
        private TextBox _txtPassword;
        private Button _btnTogglePw;
        private LinkLabel _lnkForgotPassword;
        private CheckBox _chkPersist;
        private OverclockButton _btnSignInSubmit;
        private OverclockButton _btnAddBack;
        private Label _lblAuthMsg;
        /// <summary>
        /// Tracks the SHOW/HIDE toggle. When it is true, the password box shows plain text.
        /// </summary>
        private bool _pwVisible;
        /// <summary>
        /// True while the add/sign-in panel replaces the account list. Re-renders are skipped while
        /// it is set, and the primary button switches to ADD ACCOUNT.
        /// </summary>
        private bool _showingAddForm;

        // Progress UI
        private Label _lblProgressStatus;
        private Label _lblProgressDetail;
        private OverclockProgressBar _progressBar;
        private OverclockButton _btnPlay;
        private OverclockButton _btnVerify;
        /// <summary>
        /// _isPatching and _isLaunching act as mutual-exclusion guards. RunPatchCheckAsync,
        /// LaunchAccountAsync and OnPrimaryButtonClick return at once while either one is set.
        /// </summary>
        private bool _isPatching;
        private bool _isAuthBusy;
        private bool _isLaunching;
        /// <summary>
        /// Set by the core verify step when neither the main client binary nor the Map folder
        /// exists. Once set, the primary button downloads the full client instead of patching.
        /// </summary>
        private bool _clientMissing;
        /// <summary>
        /// Becomes true only after a verify/download pass succeeds, or when patching is skipped or
        /// allowed offline. Launches and the row PLAY buttons require it.
        /// </summary>
        private bool _patchReady;
        /// <summary>
        /// Both timers are created only in the Shown handler. They stay null until startup has
        /// finished its first status check, which is why FormClosing stops them with
        /// null-conditional calls.
        /// </summary>
        private System.Windows.Forms.Timer _statusTimer;
        private System.Windows.Forms.Timer _procTimer;

        public MainForm()
        {
            // Every client path, including the manifest targets, archive entries and helper, is
            // resolved against this folder, so the launcher has to sit inside the client
            // directory.
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _cfg = LauncherConfig.Load(_baseDir);
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            _accounts = new List<AccountEntry>();

            // Custom frameless window setup
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // All control coordinates in BuildUI are absolute and assume this client size. The
            // hero takes rows 1–226, the rates strip 234–264, the two cards 274–528 and the bottom
            // dock 538–620.
            ClientSize = new Size(940, 636);
            BackColor = Color.FromArgb(13, 16, 23);
            ForeColor = Color.FromArgb(232, 236, 244);
            Font = new Font("Segoe UI", 9.5f);
            // Double buffering cuts flicker from the custom Paint handlers and the gradient fill.
            DoubleBuffered = true;
            Text = _cfg.Title;

            // The order matters here. The banner must be loaded before BuildUI wires the hero
            // Paint handler, and every control must exist before LoadSavedAccounts calls a view
            // switch that touches them.
            LoadEmbeddedResources();
            BuildUI();
            LoadSavedAccounts();

            // Startup work runs on Shown instead of in the constructor, so the window is already
            // visible while the network checks and hashing run.
            Shown += async (o, e) =>
            {
                // Wipe legacy helper remnants from prior versions
                HeadlessAuthEngine.CleanupLegacyHelperFiles(_baseDir);

                // The announcement from the configuration is the first log line the user sees.
                Log(_cfg.Announcement);
                if (_accounts.Count > 0)
                {
                    Log($"Restored {_accounts.Count} saved account(s) from encrypted DPAPI vault.");
                }

                // Refresh server status and start background auto-patch
                await RefreshServerStatusAsync();
                
                // The first status refresh is awaited before this timer is created, so the first
                // tick comes about 30 seconds after the initial check. The tick handler is async
                // and does not block the UI.
                _statusTimer = new System.Windows.Forms.Timer { Interval = 30000 };
                _statusTimer.Tick += async (os, oe) => await RefreshServerStatusAsync();
                _statusTimer.Start();

                // Polls every 2 seconds so tracked game processes that have exited are noticed and
                // their rows revert from FOCUS to PLAY.
                _procTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                _procTimer.Tick += (os, oe) => RefreshRunningProcesses();
                _procTimer.Start();

                // The patch check runs last. When the add form is showing, the identity box gets
                // focus again afterwards, so the caret ends up there once startup work is done.
                await RunPatchCheckAsync(forceHashCheck: false);
                if (_showingAddForm)
                {
                    _txtIdentity.Focus();
                }
            };
            // Stops both timers so no tick fires against a closing form, then disposes the shared
            // HTTP client.
            FormClosing += (o, e) =>
            {
                _statusTimer?.Stop();
                _procTimer?.Stop();
                _http.Dispose();
            };
        }

        /// <summary>
        /// Loads the optional banner and window icon from the assembly's manifest resources. When a
        /// resource is missing, its stream is null and that step is skipped.
        /// </summary>
        private void LoadEmbeddedResources()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("EvroVio.banner.jpg"))
            {
                // Image.FromStream needs its source stream for the life of the image. Copying into
                // a new Bitmap lets both the stream and the temporary image be disposed right
                // away.
                if (s != null) using (var img = Image.FromStream(s)) _bannerImg = new Bitmap(img);
            }
            using (var s = asm.GetManifestResourceStream("EvroVio.app.ico"))
            {
                if (s != null) Icon = new Icon(s);
            }
        }

        /// <summary>
        /// Replaces the in-memory list with whatever AccountVault.Load returns. With at least one
        /// account, the first one is selected and the list is shown; with none, the form opens on
        /// the sign-in panel.
        /// </summary>
        private void LoadSavedAccounts()
        {
            _accounts.Clear();
            var saved = AccountVault.Load();
            _accounts.AddRange(saved);
            if (_accounts.Count > 0)
            {
                _selectedIndex = 0;
                ShowAccountListView();
            }
            else
            {
                _selectedIndex = -1;
                ShowAddAccountView();
            }
        }

        /// <summary>
        /// The form has no frame, so a 1-pixel border is drawn around the client area to mark its
        /// edge.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Color.FromArgb(52, 60, 78), 1))
            {
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Attached to the hero and its badge label so dragging either one moves the window. Only
        /// the left button starts a drag.
        /// </summary>
        private void StartDrag(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // The control that got the mouse-down holds mouse capture. Capture must be
                // released before the caption-click message is sent, or the system move loop would
                // not start.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Builds a bordered panel around a borderless TextBox and returns the TextBox through the
        /// out parameter. For a password box the text width shrinks to make room for the toggle.
        /// With width 378, a plain box gets a 358 px text field; a password box gets 312 px, with
        /// the toggle at x 326.
        /// </summary>
        private Panel CreateInputBox(int x, int y, int width, bool isPassword, out TextBox txt)
        {
            var box = new Panel { Location = new Point(x, y), Size = new Size(width, 32), BackColor = Color.FromArgb(13, 16, 24) };
            box.Paint += (s, pe) =>
            {
                using (var p = new Pen(Color.FromArgb(56, 66, 88), 1))
                    pe.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
            };
            txt = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(13, 16, 24),
                ForeColor = Color.FromArgb(240, 244, 250),
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(10, 7),
                Width = isPassword ? width - 66 : width - 20
            };
            if (isPassword) txt.UseSystemPasswordChar = true;
            box.Controls.Add(txt);

            if (isPassword)
            {
                // The toggle is stored in a field, so only one password box can have a working
                // toggle. A second password box would overwrite this field.
                _btnTogglePw = new Button
                {
                    Text = "SHOW",
                    Font = new Font("Segoe UI", 7.2f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(170, 180, 202),
                    BackColor = Color.FromArgb(24, 30, 44),
                    FlatStyle = FlatStyle.Flat,
                    FlatAppearance = { BorderSize = 0 },
                    Size = new Size(46, 22),
                    Location = new Point(width - 52, 5),
                    Cursor = Cursors.Hand
                };
                box.Controls.Add(_btnTogglePw);
            }
            return box;
        }

        /// <summary>
        /// Builds the whole window once, in top-to-bottom order: hero with banner and window
        /// buttons, rates strip, news/log card, account card with its list and add-form panels, and
        /// the bottom dock with progress and PLAY.
        /// </summary>
        private void BuildUI()
        {
            // HERO SECTION (1 - 226)
            var hero = new Panel { Location = new Point(1, 1), Size = new Size(938, 226), BackColor = Color.FromArgb(13, 16, 23) };
            hero.MouseDown += StartDrag;
            hero.Paint += (s, pe) =>
            {
                if (_bannerImg != null)
                {
                    pe.Graphics.DrawImage(_bannerImg, new Rectangle(0, 0, hero.Width, hero.Height));
                }
                // Draws a 44 px vertical gradient from alpha 180 to 0 over the top of the banner,
                // so the badge and window buttons stay readable whatever image is shown.
                using (var brush = new LinearGradientBrush(new Rectangle(0, 0, hero.Width, 44), Color.FromArgb(180, 8, 10, 16), Color.FromArgb(0, 8, 10, 16), LinearGradientMode.Vertical))
                {
                    pe.Graphics.FillRectangle(brush, 0, 0, hero.Width, 44);
                }
            };
            Controls.Add(hero);

            // Server badge over banner
            var lblBadge = new Label
            {
                Text = $"  {_cfg.Subtitle}  ",
                Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 198, 128),
                BackColor = Color.FromArgb(180, 16, 20, 30),
                Location = new Point(18, 12),
                AutoSize = true,
                Padding = new Padding(4, 3, 4, 3)
            };
            lblBadge.MouseDown += StartDrag;
            hero.Controls.Add(lblBadge);

            // Window Controls (Close & Minimize)
            var btnClose = new Button
            {
                Text = "X",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 224, 232),
                BackColor = Color.FromArgb(190, 22, 26, 36),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(210, 48, 32) },
                Size = new Size(34, 28),
                Location = new Point(hero.Width - 44, 10),
                Cursor = Cursors.Hand
            };
            btnClose.Click += (o, e) => Close();
            hero.Controls.Add(btnClose);

            var btnMin = new Button
            {
                Text = "_",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 224, 232),
                BackColor = Color.FromArgb(190, 22, 26, 36),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(52, 60, 78) },
                Size = new Size(34, 28),
                Location = new Point(hero.Width - 82, 10),
                Cursor = Cursors.Hand
            };
            btnMin.Click += (o, e) => WindowState = FormWindowState.Minimized;
            hero.Controls.Add(btnMin);

            // Status Badge
            _lblServerStatus = new Label
            {
                Text = "  CHECKING SERVER...  ",
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 200, 96),
                BackColor = Color.FromArgb(215, 16, 20, 30),
                Location = new Point(hero.Width - 270, hero.Height - 36),
                Size = new Size(252, 26),
                TextAlign = ContentAlignment.MiddleCenter
            };
            hero.Controls.Add(_lblServerStatus);


            // FULL RATES STRIP (234 - 264)
            var strip = new Panel { Location = new Point(20, 234), Size = new Size(900, 30), BackColor = Color.FromArgb(22, 26, 37) };
            strip.Paint += (s, pe) =>
            {
                using (var accent = new SolidBrush(Color.FromArgb(240, 90, 40)))
                {
                    pe.Graphics.FillRectangle(accent, 0, 0, 4, strip.Height);
                }
                using (var p = new Pen(Color.FromArgb(44, 52, 70), 1))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, strip.Width - 1, strip.Height - 1);
                }
            };
            Controls.Add(strip);

            var lblRates = new Label
            {
                Text = _cfg.Rates,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(245, 204, 146),
                Location = new Point(14, 0),
                Size = new Size(876, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            strip.Controls.Add(lblRates);

            // LEFT CARD: NEWS, LOG & UTILITIES (274 - 528)
            var leftCard = new Panel { Location = new Point(20, 274), Size = new Size(478, 254), BackColor = Color.FromArgb(19, 23, 33) };
            leftCard.Paint += (s, pe) =>
            {
                using (var p = new Pen(Color.FromArgb(40, 48, 65), 1))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, leftCard.Width - 1, leftCard.Height - 1);
                }
            };
            Controls.Add(leftCard);

            var lblLogHdr = new Label
            {
                Text = "OVERCLOCK NEWS & LOG",
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 108, 48),
                Location = new Point(12, 9),
                AutoSize = true
            };
            leftCard.Controls.Add(lblLogHdr);

            _lblRaceStats = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 7.9f),
                ForeColor = Color.FromArgb(156, 168, 192),
                Location = new Point(180, 9),
                Size = new Size(286, 18),
                TextAlign = ContentAlignment.MiddleRight
            };
            leftCard.Controls.Add(_lblRaceStats);

            _txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(14, 17, 25),
                ForeColor = Color.FromArgb(204, 212, 226),
                Font = new Font("Consolas", 8.3f),
                Location = new Point(12, 31),
                Size = new Size(454, 177)
            };
            leftCard.Controls.Add(_txtLog);

            var btnSettings = MakeUtilButton("SETTINGS", 12, 216, 108);
            btnSettings.Click += (o, e) =>
            {
                // The dialog works on the engine ini file in the base folder. Only an OK result is
                // logged.
                using (var dlg = new SettingsDialog(Path.Combine(_baseDir, "R3Engine.ini")))
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        Log("Saved display/audio settings to R3Engine.ini.");
                    }
                }
            };
            leftCard.Controls.Add(btnSettings);

            _btnVerify = MakeUtilButton("VERIFY / REPAIR", 127, 216, 108);
            // A manual verify reruns the same check as startup. RunPatchCheckAsync ignores the
            // click while a patch or launch is in progress.
            _btnVerify.Click += async (o, e) => await RunPatchCheckAsync(forceHashCheck: true);
            leftCard.Controls.Add(_btnVerify);

            var btnWeb = MakeUtilButton("PORTAL WEB", 242, 216, 108);
            btnWeb.Click += (o, e) => OpenUrl(_cfg.WebsiteUrl);
            leftCard.Controls.Add(btnWeb);

            var btnGameFolder = MakeUtilButton("GAME FOLDER", 357, 216, 109);
            btnGameFolder.Click += (o, e) => 
            {
                if (!string.IsNullOrEmpty(_cfg.DiscordUrl) && _cfg.DiscordUrl.Length > 20)
                    OpenUrl(_cfg.DiscordUrl);
                else
                    Process.Start("explorer.exe", _baseDir);
            };
            leftCard.Controls.Add(btnGameFolder);

            // RIGHT CARD: ACCOUNT SIGN IN / ADD (274 - 528)
            var acctCard = new Panel { Location = new Point(510, 274), Size = new Size(410, 254), BackColor = Color.FromArgb(19, 23, 33) };
            acctCard.Paint += (s, pe) =>
            {
                using (var accent = new SolidBrush(Color.FromArgb(228, 68, 28)))
                {
                    pe.Graphics.FillRectangle(accent, 0, 0, acctCard.Width, 3);
                }
                using (var p = new Pen(Color.FromArgb(46, 55, 76), 1))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, acctCard.Width - 1, acctCard.Height - 1);
                }
            };
            Controls.Add(acctCard);

            _lblAccountHdr = new Label
            {
                Text = "ACCOUNTS (0)",
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 162, 86),
                Location = new Point(14, 12),
                AutoSize = true
            };
            acctCard.Controls.Add(_lblAccountHdr);

            // Small "+ ADD ACCOUNT" orange button overlay
            _btnAddAccount = MakeUtilButton("+ ADD ACCOUNT", 288, 9, 108);
            _btnAddAccount.Height = 24;
            _btnAddAccount.Font = new Font("Segoe UI", 7.6f, FontStyle.Bold);
            _btnAddAccount.BaseColorTop = Color.FromArgb(42, 54, 78);
            _btnAddAccount.BaseColorBottom = Color.FromArgb(28, 37, 56);
            _btnAddAccount.BorderColor = Color.FromArgb(92, 114, 152);
            _btnAddAccount.Click += (o, e) => ShowAddAccountView();
            acctCard.Controls.Add(_btnAddAccount);

            _lnkRegister = new LinkLabel
            {
                Text = "Register ->",
                Font = new Font("Segoe UI", 8.1f, FontStyle.Bold),
                LinkColor = Color.FromArgb(255, 138, 66),
                ActiveLinkColor = Color.FromArgb(255, 198, 128),
                VisitedLinkColor = Color.FromArgb(255, 138, 66),
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                Location = new Point(208, 13)
            };
            _lnkRegister.Click += (o, e) => OpenUrl(_cfg.RegisterUrl);
            acctCard.Controls.Add(_lnkRegister);

            // Regions
            _pnlAccountList = new Panel { Location = new Point(12, 38), Size = new Size(386, 186), BackColor = Color.FromArgb(14, 17, 25), AutoScroll = true };
            acctCard.Controls.Add(_pnlAccountList);

            _pnlAddForm = new Panel { Location = new Point(12, 38), Size = new Size(386, 186), BackColor = Color.FromArgb(19, 23, 33), Visible = false };
            acctCard.Controls.Add(_pnlAddForm);

            // Add Form Components
            var lblUser = new Label
            {
                Text = _cfg.RequireWebVerify ? "Email or Username" : "Account Email",
                Font = new Font("Segoe UI", 8.1f),
                ForeColor = Color.FromArgb(172, 182, 204),
                Location = new Point(4, 2), AutoSize = true
            };
            _pnlAddForm.Controls.Add(lblUser);
            var bxUser = CreateInputBox(4, 19, 378, false, out _txtIdentity);
            // Enter moves focus to the password. SuppressKeyPress stops the single-line TextBox
            // from beeping on Return.
            _txtIdentity.KeyDown += (s, ke) =>
            {
                if (ke.KeyCode == Keys.Return)
                {
                    ke.SuppressKeyPress = true;
                    _txtPassword.Focus();
                }
            };
            _pnlAddForm.Controls.Add(bxUser);

            var lblPass = new Label
            {
                Text = "Password",
                Font = new Font("Segoe UI", 8.1f),
                ForeColor = Color.FromArgb(172, 182, 204),
                Location = new Point(4, 57), AutoSize = true
            };
            _pnlAddForm.Controls.Add(lblPass);

            _lnkForgotPassword = new LinkLabel
            {
                Text = "Lupa Password?",
                Font = new Font("Segoe UI", 7.9f, FontStyle.Bold),
                LinkColor = Color.FromArgb(255, 148, 76),
                ActiveLinkColor = Color.FromArgb(255, 202, 134),
                VisitedLinkColor = Color.FromArgb(255, 148, 76),
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                Location = new Point(290, 57)
            };
            _lnkForgotPassword.Click += (o, e) => OpenUrl(_cfg.ForgotPasswordUrl);
            _pnlAddForm.Controls.Add(_lnkForgotPassword);

            var bxPass = CreateInputBox(4, 74, 378, true, out _txtPassword);
            // Enter in the password box submits, the same as clicking the sign-in button.
            // HandleAddAccountSignInAsync ignores repeats while _isAuthBusy is set.
            _txtPassword.KeyDown += async (s, ke) =>
            {
                if (ke.KeyCode == Keys.Return)
                {
                    ke.SuppressKeyPress = true;
                    await HandleAddAccountSignInAsync();
                }
            };
            // The toggle exists only if CreateInputBox was called with isPassword true, so the
            // null check keeps this wiring tied to that call.
            if (_btnTogglePw != null)
            {
                _btnTogglePw.Click += (o, e) =>
                {
                    _pwVisible = !_pwVisible;
                    // UseSystemPasswordChar is the inverse of _pwVisible, and the button text
                    // shows the action the next click will take.
                    _txtPassword.UseSystemPasswordChar = !_pwVisible;
                    _btnTogglePw.Text = _pwVisible ? "HIDE" : "SHOW";
                };
            }
            _pnlAddForm.Controls.Add(bxPass);

            // Checked by default. The value is copied onto each new AccountEntry as Persist, and
            // the row shows "Session only" when it is off.
            _chkPersist = new CheckBox
            {
                Text = "Keep signed in on this PC (Encrypted DPAPI)",
                Font = new Font("Segoe UI", 8.1f),
                ForeColor = Color.FromArgb(196, 204, 220),
                Location = new Point(4, 111), AutoSize = true,
                Checked = true
            };
            _pnlAddForm.Controls.Add(_chkPersist);

            _btnSignInSubmit = new OverclockButton
            {
                Text = "SIGN IN (ADD TO LIST)",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(4, 134), Size = new Size(268, 30)
            };
            _btnSignInSubmit.Click += async (o, e) => await HandleAddAccountSignInAsync();
            _pnlAddForm.Controls.Add(_btnSignInSubmit);

            _btnAddBack = MakeUtilButton("CANCEL", 280, 134, 102);
            _btnAddBack.Height = 30;
            _btnAddBack.Click += (o, e) => ShowAccountListView();
            _pnlAddForm.Controls.Add(_btnAddBack);

            _lblAuthMsg = new Label
            {
                Text = "Sign in adds your account here — launch anytime with PLAY.",
                Font = new Font("Segoe UI", 7.8f),
                ForeColor = Color.FromArgb(132, 144, 168),
                Location = new Point(4, 167), Size = new Size(378, 18)
            };
            _pnlAddForm.Controls.Add(_lblAuthMsg);

            _lblAccountFoot = new Label
            {
                Text = "Multi-client supported — launch multiple accounts anytime.",
                Font = new Font("Segoe UI", 7.6f),
                ForeColor = Color.FromArgb(128, 140, 164),
                Location = new Point(14, 231), Size = new Size(300, 16)
            };
            acctCard.Controls.Add(_lblAccountFoot);

            // Starts hidden. RenderAccountList shows it only when two or more accounts are listed.
            _lnkLogoutAll = new LinkLabel
            {
                Text = "Logout All",
                Font = new Font("Segoe UI", 7.8f, FontStyle.Bold),
                LinkColor = Color.FromArgb(230, 112, 98),
                ActiveLinkColor = Color.FromArgb(255, 146, 132),
                VisitedLinkColor = Color.FromArgb(230, 112, 98),
                LinkBehavior = LinkBehavior.HoverUnderline,
                AutoSize = true,
                Location = new Point(332, 230),
                Visible = false
            };
            _lnkLogoutAll.Click += (o, e) => LogoutAllAccounts();
            acctCard.Controls.Add(_lnkLogoutAll);


            // PLAY & PATCH BOTTOM DOCK (538 - 620)
            var dock = new Panel { Location = new Point(20, 538), Size = new Size(900, 82), BackColor = Color.FromArgb(16, 20, 29) };
            dock.Paint += (s, pe) =>
            {
                using (var p = new Pen(Color.FromArgb(42, 50, 68), 1))
                {
                    pe.Graphics.DrawRectangle(p, 0, 0, dock.Width - 1, dock.Height - 1);
                }
            };
            Controls.Add(dock);

            _lblProgressStatus = new Label
            {
                Text = "Initializing RF Overclock...",
                Font = new Font("Segoe UI", 9.2f, FontStyle.Bold),
                ForeColor = Color.FromArgb(236, 240, 248),
                Location = new Point(16, 12),
                Size = new Size(460, 22)
            };
            dock.Controls.Add(_lblProgressStatus);

            _lblProgressDetail = new Label
            {
                Text = "",
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(160, 170, 192),
                Location = new Point(478, 13),
                Size = new Size(168, 20),
                TextAlign = ContentAlignment.MiddleRight
            };
            dock.Controls.Add(_lblProgressDetail);

            _progressBar = new OverclockProgressBar
            {
                Location = new Point(16, 40),
                Size = new Size(630, 16)
            };
            dock.Controls.Add(_progressBar);

            var lblServerInfo = new Label
            {
                Text = $"Server: {_cfg.Host}:{_cfg.GamePort}   •   Multi-Account Manager (DPAPI)   •   xxHash64 Auto-Patch",
                Font = new Font("Segoe UI", 7.8f),
                ForeColor = Color.FromArgb(116, 126, 148),
                Location = new Point(16, 60),
                Size = new Size(630, 16)
            };
            dock.Controls.Add(lblServerInfo);

            // Starts disabled with a checking caption. UpdatePrimaryButtonState gives it its real
            // text and enabled state after the first patch check.
            _btnPlay = new OverclockButton
            {
                Text = "CHECKING...",
                Font = new Font("Segoe UI", 11.2f, FontStyle.Bold),
                Location = new Point(662, 14),
                Size = new Size(222, 54),
                Enabled = false
            };
            // One handler serves every caption the button can show. OnPrimaryButtonClick picks the
            // action from the same state that chose the text.
            _btnPlay.Click += OnPrimaryButtonClick;
            dock.Controls.Add(_btnPlay);
        }

        /// <summary>
        /// Creates the small dark button used for utilities and row actions. Callers change size,
        /// font or colours afterwards when they need something different.
        /// </summary>
        private OverclockButton MakeUtilButton(string text, int x, int y, int width)
        {
            return new OverclockButton
            {
                Text = text,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                BaseColorTop = Color.FromArgb(34, 41, 56),
                BaseColorBottom = Color.FromArgb(24, 29, 41),
                HoverColorTop = Color.FromArgb(52, 62, 84),
                HoverColorBottom = Color.FromArgb(36, 43, 60),
                BorderColor = Color.FromArgb(66, 77, 100),
                ForeColor = Color.FromArgb(228, 234, 245),
                Location = new Point(x, y),
                Size = new Size(width, 28)
            };
        }

        /// <summary>
        /// Switches to the list panel and rebuilds the rows. The register link moves back left to
        /// make room for the + ADD ACCOUNT button, which is visible again.
        /// </summary>
        private void ShowAccountListView()
        {
            _showingAddForm = false;
            _pnlAddForm.Visible = false;
            _pnlAccountList.Visible = true;
            _btnAddAccount.Visible = true;
            _lnkRegister.Location = new Point(208, 13);
            RenderAccountList();
            UpdatePrimaryButtonState();
        }

        private void ShowAddAccountView()
        {
            ShowAddAccountView(null, null);
        }

        /// <summary>
        /// Switches to the sign-in panel. A non-empty prefillIdentity means re-entering a password
        /// for a known account: the identity is filled in, the header reads UPDATE PASSWORD and the
        /// password box gets focus. A custom hint is shown in amber instead of the default grey
        /// message.
        /// </summary>
        private void ShowAddAccountView(string prefillIdentity, string customHint)
        {
            _showingAddForm = true;
            _pnlAccountList.Visible = false;
            _pnlAddForm.Visible = true;
            _btnAddAccount.Visible = false;
            _lnkRegister.Location = new Point(324, 13);
            bool isReauth = !string.IsNullOrEmpty(prefillIdentity);
            _lblAccountHdr.Text = isReauth
                ? "UPDATE PASSWORD"
                : (_accounts.Count > 0 ? "ADD ANOTHER ACCOUNT" : "SIGN IN ACCOUNT");
            // CANCEL is shown only when there is a list to go back to. Without it, the submit
            // button widens from 268 to 378 px to fill the row.
            _btnAddBack.Visible = _accounts.Count > 0;
            _btnSignInSubmit.Width = _accounts.Count > 0 ? 268 : 378;
            _txtIdentity.Text = isReauth ? prefillIdentity : "";
            _txtPassword.Text = "";

            if (!string.IsNullOrEmpty(customHint))
            {
                SetAuthMessage(customHint, Color.FromArgb(255, 192, 92));
            }
            else
            {
                SetAuthMessage("Sign in adds your account here — launch anytime with PLAY.", Color.FromArgb(132, 144, 168));
            }
            UpdatePrimaryButtonState();
            if (isReauth)
            {
                _txtPassword.Focus();
            }
            else
            {
                _txtIdentity.Focus();
            }
        }

        /// <summary>
        /// A stored PID counts as alive only if the process still runs and its name contains the
        /// game binary's name. A PID later reused by an unrelated program therefore reads as dead.
        /// Zero or negative PIDs, and any lookup exception, return false.
        /// </summary>
        private bool IsPidAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(pid))
                {
                    return !p.HasExited && p.ProcessName.IndexOf("RF_Online", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Called by the 2-second timer and at the end of every render. It clears PIDs of exited
        /// processes, counts live ones for the footer text, and rebuilds the list only when a PID
        /// was cleared and the list is visible. This avoids rebuilding every row on each tick.
        /// </summary>
        private void RefreshRunningProcesses()
        {
            bool changed = false;
            int runCount = 0;
            foreach (var acc in _accounts)
            {
                if (acc.RunningPid > 0)
                {
                    if (IsPidAlive(acc.RunningPid)) runCount++;
                    else
                    {
                        acc.RunningPid = 0;
                        changed = true;
                    }
                }
            }

            if (runCount > 0)
            {
                _lblAccountFoot.Text = $"● {runCount} client(s) running — you can launch more accounts!";
            }
            else if (_accounts.Count > 0)
            {
                _lblAccountFoot.Text = "Multi-client ready — click PLAY on any account.";
            }
            else
            {
                _lblAccountFoot.Text = "Add one or more accounts to play (multi-login supported).";
            }

            if (changed && !_showingAddForm)
            {
                RenderAccountList();
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Restores and raises the tracked game window. If the process is gone, GetProcessById
        /// throws, the PID is cleared and the list is redrawn so the row shows PLAY again. A
        /// running process with no main window yet is left alone.
        /// </summary>
        private void FocusGameProcess(AccountEntry acc)
        {
            if (acc.RunningPid <= 0) return;
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(acc.RunningPid))
                {
                    if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(p.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(p.MainWindowHandle);
                        Log($"Focused RF Online window for {acc.DisplayName}.");
                    }
                }
            }
            catch
            {
                acc.RunningPid = 0;
                RenderAccountList();
            }
        }

        /// <summary>
        /// Rebuilds every account row from _accounts. Each row shows the name, premium and in-game
        /// tags, the email, credits and session-only notes, a PLAY or FOCUS button and an OUT
        /// button. It also re-clamps _selectedIndex and clears PIDs of processes that have exited.
        /// </summary>
        private void RenderAccountList()
        {
            _pnlAccountList.SuspendLayout();
            // The old rows are copied out and the collection cleared before disposal, so nothing
            // is disposed while the live Controls collection is being walked.
            var oldRows = new Control[_pnlAccountList.Controls.Count];
            _pnlAccountList.Controls.CopyTo(oldRows, 0);
            _pnlAccountList.Controls.Clear();
            foreach (var oldRow in oldRows)
            {
                // Each row's labels and buttons got their own new Font, and disposing a control
                // does not dispose its Font. Their fonts are released here explicitly.
                foreach (Control c in oldRow.Controls) c.Font.Dispose();
                oldRow.Dispose();
            }
            _lblAccountHdr.Text = $"ACCOUNTS ({_accounts.Count})";

            _lnkLogoutAll.Visible = _accounts.Count >= 2;

            if (_accounts.Count > 0)
            {
                // Keeps the selection valid after removals. For example, an index of 3 with only 2
                // accounts left resets to 0.
                if (_selectedIndex < 0 || _selectedIndex >= _accounts.Count)
                {
                    _selectedIndex = 0;
                }
            }

            // Rows are 54 px tall, with a 60 px step starting at 4. Three rows end at 184, inside
            // the 186 px panel. A fourth row pushes content to 244 and brings up the vertical
            // scrollbar, so rows narrow from 380 to 364 px to leave room for it.
            int rowW = _accounts.Count > 3 ? 364 : 380;
            int yPos = 4;
            for (int i = 0; i < _accounts.Count; i++)
            {
                // A for-loop variable is a single variable shared across iterations. Without this
                // copy, every row's click handlers would see the final value of i.
                int idx = i;
                var acc = _accounts[idx];
                bool isSel = idx == _selectedIndex;
                
                // Liveness is checked while rendering, so a stale PID is cleared before the row
                // picks between FOCUS and PLAY.
                bool isAlive = IsPidAlive(acc.RunningPid);
                if (!isAlive) acc.RunningPid = 0;
                
                var row = new Panel { Location = new Point(3, yPos), Size = new Size(rowW, 54),
                    BackColor = isSel ? Color.FromArgb(28, 34, 49) : Color.FromArgb(20, 24, 35), Cursor = Cursors.Hand };
                row.Paint += (s, pe) =>
                {
                    if (isSel)
                    {
                        using (var accent = new SolidBrush(Color.FromArgb(240, 96, 40)))
                        {
                            pe.Graphics.FillRectangle(accent, 0, 0, 3, row.Height);
                        }
                    }
                    using (var p = new Pen(isSel ? Color.FromArgb(90, 62, 54) : Color.FromArgb(38, 45, 62), 1))
                    {
                        pe.Graphics.DrawRectangle(p, 0, 0, row.Width - 1, row.Height - 1);
                    }
                };
                // Clicking the row, its name or its detail label selects the account and rebuilds
                // the list, so the highlight and the main PLAY caption follow the selection.
                row.Click += (o, e) => { _selectedIndex = idx; RenderAccountList(); UpdatePrimaryButtonState(); };

                string titleStr = acc.DisplayName;
                if (acc.PremiumLevel > 0) titleStr += "  [PREM]";
                if (isAlive) titleStr += "  ● IN-GAME";

                var lblUser = new Label
                {
                    Text = titleStr,
                    Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                    ForeColor = isAlive ? Color.FromArgb(98, 240, 148) : Color.FromArgb(240, 244, 250),
                    Location = new Point(10, 7), Size = new Size(rowW - 148, 19)
                };
                lblUser.Click += (o, e) => { _selectedIndex = idx; RenderAccountList(); UpdatePrimaryButtonState(); };
                row.Controls.Add(lblUser);

                string detailStr = acc.Email;
                if (acc.Credits > 0) detailStr += $"  •  {acc.Credits:N0} Cash";
                if (!acc.Persist) detailStr += "  •  Session only";

                var lblDetail = new Label
                {
                    Text = detailStr,
                    Font = new Font("Segoe UI", 7.8f),
                    ForeColor = Color.FromArgb(148, 160, 184),
                    Location = new Point(10, 28), Size = new Size(rowW - 148, 18)
                };
                lblDetail.Click += (o, e) => { _selectedIndex = idx; RenderAccountList(); UpdatePrimaryButtonState(); };
                row.Controls.Add(lblDetail);

                var btnRowPlay = new OverclockButton
                {
                    Size = new Size(70, 30),
                    Location = new Point(rowW - 134, 12),
                    Font = new Font("Segoe UI", 7.9f, FontStyle.Bold)
                };
                // A running account gets a green FOCUS button that is always enabled and only
                // raises the existing window; it never starts a second copy of the same account.
                if (isAlive)
                {
                    btnRowPlay.Text = "FOCUS";
                    btnRowPlay.BaseColorTop = Color.FromArgb(28, 140, 82);
                    btnRowPlay.BaseColorBottom = Color.FromArgb(20, 102, 60);
                    btnRowPlay.HoverColorTop = Color.FromArgb(38, 168, 98);
                    btnRowPlay.HoverColorBottom = Color.FromArgb(26, 124, 72);
                    btnRowPlay.BorderColor = Color.FromArgb(88, 224, 146);
                    btnRowPlay.Enabled = true;
                    btnRowPlay.Click += (o, e) => FocusGameProcess(acc);
                }
                else
                {
                    btnRowPlay.Text = _isLaunching ? "WAIT..." : "PLAY";
                    // The row PLAY button follows the same gate as LaunchAccountAsync: the patch
                    // must be ready, and there must be no patch, launch or missing-client
                    // condition. This is why patch and launch code re-render the list when they
                    // start and finish.
                    btnRowPlay.Enabled = _patchReady && !_isPatching && !_isLaunching && !_clientMissing;
                    btnRowPlay.Click += async (o, e) =>
                    {
                        _selectedIndex = idx;
                        await LaunchAccountAsync(acc);
                    };
                }
                row.Controls.Add(btnRowPlay);

                // OUT removes the account at this row's index. It is disabled during a launch so
                // the list cannot shift under the account being launched.
                var btnRowDel = MakeUtilButton("OUT", rowW - 58, 12, 48);
                btnRowDel.Height = 30;
                btnRowDel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
                btnRowDel.HoverColorTop = Color.FromArgb(156, 42, 36);
                btnRowDel.HoverColorBottom = Color.FromArgb(118, 28, 24);
                btnRowDel.Enabled = !_isLaunching;
                btnRowDel.Click += (o, e) => LogoutAccountAt(idx);
                row.Controls.Add(btnRowDel);

                _pnlAccountList.Controls.Add(row);
                yPos += 60;
            }
            _pnlAccountList.ResumeLayout();
            // PIDs of exited processes were already cleared above, so this refresh finds no
            // changes and does not render again. Its job here is to update the footer text.
            RefreshRunningProcesses();
        }

        /// <summary>
        /// Removes one account, saves the remaining list and keeps the selection in range. With
        /// three accounts and the last one selected (index 2), removing any of them leaves index 1.
        /// Removing the only account clears the selection and opens the sign-in form.
        /// </summary>
        private void LogoutAccountAt(int idx)
        {
            if (idx < 0 || idx >= _accounts.Count) return;
            var removed = _accounts[idx];
            _accounts.RemoveAt(idx);
            AccountVault.Save(_accounts);
            Log($"Logged out account: {removed.DisplayName} ({removed.Email}).");

            if (_accounts.Count == 0)
            {
                _selectedIndex = -1;
                ShowAddAccountView();
            }
            else
            {
                if (_selectedIndex >= _accounts.Count) _selectedIndex = _accounts.Count - 1;
                RenderAccountList();
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Clears every account at once and saves the empty list. Nothing happens when the list is
        /// already empty, so the log line is never written with a count of zero.
        /// </summary>
        private void LogoutAllAccounts()
        {
            if (_accounts.Count == 0) return;
            int count = _accounts.Count;
            _accounts.Clear();
            _selectedIndex = -1;
            AccountVault.Save(_accounts);
            Log($"Logged out all {count} saved account(s).");
            ShowAddAccountView();
        }

        /// <summary>
        /// Sets the main button from state, first match wins: patching (disabled, caption left to
        /// the patch code), client missing (DOWNLOAD CLIENT), patch not ready (RETRY PATCH),
        /// launching (disabled), add form (ADD ACCOUNT or SIGNING IN...), no accounts (ADD
        /// ACCOUNT), otherwise PLAY or FOCUS for the selected account. OnPrimaryButtonClick checks
        /// the same conditions in the same order.
        /// </summary>
        private void UpdatePrimaryButtonState()
        {
            // May be called from a background continuation. In that case it re-posts itself to the
            // UI thread and returns.
            if (InvokeRequired) { BeginInvoke((Action)UpdatePrimaryButtonState); return; }

            if (_isPatching)
            {
                _btnPlay.Enabled = false;
                return;
            }

            if (_clientMissing)
            {
                _btnPlay.Text = "DOWNLOAD CLIENT";
                _btnPlay.Enabled = true;
                return;
            }

            if (!_patchReady)
            {
                _btnPlay.Text = "RETRY PATCH";
                _btnPlay.Enabled = true;
                return;
            }

            if (_isLaunching)
            {
                _btnPlay.Text = "LAUNCHING...";
                _btnPlay.Enabled = false;
                return;
            }

            if (_showingAddForm)
            {
                _btnPlay.Text = _isAuthBusy ? "SIGNING IN..." : "ADD ACCOUNT";
                _btnPlay.Enabled = !_isAuthBusy;
                return;
            }

            if (_accounts.Count == 0)
            {
                _btnPlay.Text = "ADD ACCOUNT";
                _btnPlay.Enabled = true;
            }
            else
            {
                // If the selection is out of range, the caption and launch fall back to the first
                // account, the same fallback OnPrimaryButtonClick uses.
                var acc = _selectedIndex >= 0 && _selectedIndex < _accounts.Count ? _accounts[_selectedIndex] : _accounts[0];
                if (IsPidAlive(acc.RunningPid))
                {
                    _btnPlay.Text = $"FOCUS {TruncateUpper(acc.DisplayName, 11)}";
                }
                else
                {
                    _btnPlay.Text = $"PLAY {TruncateUpper(acc.DisplayName, 12)}";
                }
                _btnPlay.Enabled = true;
            }
        }

        /// <summary>
        /// Upper-cases the name for the button caption and shortens it to maxLen characters, with a
        /// trailing dot. "Warrior12345" with maxLen 11 becomes "WARRIOR123.", which is 11
        /// characters. Null or empty input gives "GAME".
        /// </summary>
        private static string TruncateUpper(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "GAME";
            string up = s.ToUpperInvariant();
            return up.Length <= maxLen ? up : up.Substring(0, maxLen - 1) + ".";
        }

        private void SetAuthMessage(string msg, Color color)
        {
            // Posts itself to the UI thread when called from elsewhere, so the label is only ever
            // changed on the thread that owns it.
            if (InvokeRequired) { BeginInvoke((Action<string, Color>)SetAuthMessage, msg, color); return; }
            _lblAuthMsg.Text = msg;
            _lblAuthMsg.ForeColor = color;
        }

        // ------------------------------------------------------------
        //  Status fetching core
        // ------------------------------------------------------------
        private async Task RefreshServerStatusAsync()
        {
            // Status is found in up to three steps: the JSON status API if one is configured, then
            // ProbeStatusViaRflauncher, then a plain TCP connect to the game port. Each later step
            // runs only when the step before it gave no answer.
            bool apiQueried = false;
            if (!string.IsNullOrEmpty(_cfg.StatusApiUrl))
            {
                try
                {
                    // A separate client with a 4-second timeout is used, so a slow status endpoint
                    // gives up quickly. The shared client's 30-minute timeout would stall the
                    // refresh.
                    using (var cli = new HttpClient())
                    {
                        cli.Timeout = TimeSpan.FromSeconds(4);
                        string json = await cli.GetStringAsync(_cfg.StatusApiUrl);
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var data = serializer.Deserialize<Dictionary<string, object>>(json);
                        
                        // A missing or false "online" key reads as offline. A missing "players"
                        // key shows as 0 players.
                        bool onlineViaApi = data != null && data.ContainsKey("online") && Convert.ToBoolean(data["online"]);
                        int players = data != null && data.ContainsKey("players") ? Convert.ToInt32(data["players"]) : 0;
                        if (onlineViaApi)
                        {
                            _lblServerStatus.Text = $"● SERVER ONLINE  •  {players} Players";
                            _lblServerStatus.ForeColor = Color.FromArgb(88, 236, 138);
                        }
                        else
                        {
                            _lblServerStatus.Text = "● SERVER OFFLINE";
                            _lblServerStatus.ForeColor = Color.FromArgb(245, 92, 92);
                        }

                        // The race line is written only when "races" deserializes to a nested
                        // dictionary; otherwise the label keeps its previous text. Each missing
                        // race key shows as 0.
                        if (data != null && data.ContainsKey("races") && data["races"] is Dictionary<string, object> races)
                        {
                            object raceB = races.ContainsKey("Bellato") ? races["Bellato"] : 0;
                            object raceC = races.ContainsKey("Cora") ? races["Cora"] : 0;
                            object raceA = races.ContainsKey("Accretia") ? races["Accretia"] : 0;
                            _lblRaceStats.Text = $"Bellato: {raceB}  |  Cora: {raceC}  |  Accretia: {raceA}";
                        }
                        apiQueried = true;
                    }
                }
                catch
                {
                    // Any failure falls through to the probe: timeout, HTTP error, bad JSON or a
                    // failed conversion.
                    apiQueried = false;
                }
            }

            // Fallback to rflauncher.exe status, then a direct port check, if HTTP query fails
            if (!apiQueried)
            {
                int probedPlayers = -1;
                // The probe runs on the thread pool because it may block. A null result means it
                // could not decide, and a player count below zero means the count is unknown, so
                // the label then omits it.
                string probeResult = await Task.Run(() => HeadlessAuthEngine.ProbeStatusViaRflauncher(_baseDir, _cfg, out probedPlayers));
                if (probeResult != null)
                {
                    if (probeResult == "ONLINE")
                    {
                        _lblServerStatus.Text = probedPlayers >= 0 
                            ? $"● SERVER ONLINE  •  {probedPlayers} Players" 
                            : "● SERVER ONLINE";
                        _lblServerStatus.ForeColor = Color.FromArgb(88, 236, 138);
                    }
                    else
                    {
                        _lblServerStatus.Text = "● SERVER OFFLINE";
                        _lblServerStatus.ForeColor = Color.FromArgb(245, 92, 92);
                    }
                }
                else
                {
                    // The last fallback reports only whether a TCP connection to the game host and
                    // port succeeds, with no player count.
                    bool reachable = await Task.Run(() => IsGamePortReachable());
                    _lblServerStatus.Text = reachable ? "● SERVER ONLINE" : "● SERVER OFFLINE";
                    _lblServerStatus.ForeColor = reachable ? Color.FromArgb(88, 236, 138) : Color.FromArgb(245, 92, 92);
                }
            }
        }

        private bool IsGamePortReachable()
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(_cfg.Host, _cfg.GamePort, null, null);
                    // Waits at most 2000 ms for the connect. The address counts as reachable only
                    // if the wait completes and the socket reports itself connected.
                    return ar.AsyncWaitHandle.WaitOne(2000) && client.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads a manifest of tab-separated lines: hash, relative path, size. The hash is
        /// lower-cased, backslashes in the path become forward slashes, and the size must parse as
        /// a long. For example, "ABC\tData\\a.dat\t1024" becomes hash "abc", path "Data/a.dat" and
        /// size 1024. Null or empty text gives an empty list.
        /// </summary>
        public static List<ManifestEntry> ParseManifest(string content)
        {
            var list = new List<ManifestEntry>();
            if (string.IsNullOrEmpty(content))
                return list;
            var lines = content.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # are skipped, so the manifest can carry
                // comments.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var parts = line.Split('\t');
                // Lines with fewer than three fields, or with a size that does not parse, are
                // dropped silently instead of failing the whole manifest.
                if (parts.Length < 3)
                    continue;
                long size;
                if (!long.TryParse(parts[2].Trim(), out size))
                    continue;
                list.Add(new ManifestEntry
                {
                    Hash = parts[0].Trim().ToLowerInvariant(),
                    RelativePath = parts[1].Trim().Replace('\\', '/'),
                    Size = size
                });
            }
            return list;
        }

        /// <summary>
        /// Adds one URL-escaped query parameter, using "&amp;" if the URL already has a "?" and "?"
        /// otherwise. "manifest.txt" plus t=5 gives "manifest.txt?t=5"; "manifest.txt?x=1" gives
        /// "manifest.txt?x=1&amp;t=5". An empty URL comes back unchanged.
        /// </summary>
        private static string AppendQueryParam(string url, string key, string value)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string sep = url.IndexOf('?') >= 0 ? "&" : "?";
            return url + sep + key + "=" + Uri.EscapeDataString(value);
        }

        /// <summary>
        /// Reports whether any process with the game's name exists, and disposes every Process
        /// object it gets. Any exception counts as not running.
        /// </summary>
        private static bool IsAnyGameClientRunning()
        {
            try
            {
                var procs = Process.GetProcessesByName("RF_Online");
                bool alive = procs != null && procs.Length > 0;
                if (procs != null)
                {
                    foreach (var p in procs) p.Dispose();
                }
                return alive;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------
        //  Auto Patch Engine
        // ------------------------------------------------------------
        private async Task<bool> VerifyAndDownloadPatchesCoreAsync(bool isPreLaunch)
        {
            // Returns whether the client may launch, and sets _clientMissing and _patchReady to
            // match. Steps: detect a missing client, fetch the manifest, hash-check each tracked
            // file on the thread pool, then download mismatches to .part files, verify them and
            // swap them in. isPreLaunch only changes the progress ranges and log wording.
            string rfBin = Path.Combine(_baseDir, "RF_Online.bin");
            string mapDir = Path.Combine(_baseDir, "Map");

            // The client counts as missing only when both the main binary and the Map folder are
            // absent. Either one alone is enough to go on to patching.
            _clientMissing = !File.Exists(rfBin) && !Directory.Exists(mapDir);
            if (_clientMissing)
            {
                SetProgress("RF Overclock client not found in this folder.", "Full Client Required", 0);
                Log("Client files missing. Place EvroVio.exe inside your RF Client folder or click DOWNLOAD CLIENT.");
                _patchReady = false;
                return false;
            }

            // With no manifest URL, patching is skipped and the client is treated as ready. The
            // progress line is shown only outside pre-launch checks.
            if (string.IsNullOrEmpty(_cfg.ManifestUrl))
            {
                if (!isPreLaunch) SetProgress("Ready to play (auto-patch URL disabled).", "", 100);
                _patchReady = true;
                return true;
            }

            SetProgress(isPreLaunch ? "Checking latest updates before launch..." : "Fetching patch manifest...", _cfg.Host, isPreLaunch ? 15 : 5);
            if (!isPreLaunch) Log($"Checking updates from {_cfg.ManifestUrl}");

            string manifestText;
            // A tick-count query parameter gives every fetch a new URL, so intermediate caches
            // cannot return an old manifest.
            string bustUrl = AppendQueryParam(_cfg.ManifestUrl, "t", DateTime.UtcNow.Ticks.ToString());

            try
            {
                // The manifest request is cancelled after 15 seconds, which is much shorter than
                // the shared client's timeout.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                using (var resp = await _http.GetAsync(bustUrl, timeoutCts.Token))
                {
                    resp.EnsureSuccessStatusCode();
                    manifestText = await resp.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                // With StrictPatch, an unreachable manifest blocks play until a retry. Without it,
                // the launcher marks itself ready and lets the local files be used as they are.
                if (_cfg.StrictPatch)
                {
                    Log($"Patch server unreachable ({ex.Message}). Retry before launching.");
                    SetProgress("Update server unreachable — click RETRY PATCH.", "Offline", 0);
                    _patchReady = false;
                    return false;
                }
                Log($"Update server unreachable ({ex.Message}). StrictPatch=false — allowing local play.");
                SetProgress("Offline patch mode — ready.", "Ready", 100);
                _patchReady = true;
                return true;
            }

            var entries = ParseManifest(manifestText);
            if (!isPreLaunch)
                Log($"Manifest loaded: {entries.Count} tracked client file(s). Verifying integrity...");

            var toDownload = new List<ManifestEntry>();
            long totalDownloadBytes = 0;

            await Task.Run(() =>
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    // Verification fills 5–50% on a normal check and 20–50% before a launch. With
                    // 4 entries on a normal check, the second file (i=1) reports 5 + 45·2/4 =
                    // 27.5%. Math.Max keeps an empty manifest from dividing by zero.
                    double pct = isPreLaunch ? 20.0 + 30.0 * (i + 1) / Math.Max(1, entries.Count) : 5.0 + 45.0 * (i + 1) / Math.Max(1, entries.Count);
                    SetProgress(isPreLaunch ? $"Pre-launch verify: {e.RelativePath}" : $"Verifying {e.RelativePath}...", $"{i + 1} / {entries.Count}", pct);

                    // Manifest paths go through ResolveUnderBaseDir. An entry that resolves
                    // outside the client folder throws, which aborts the whole pass.
                    string localPath = ResolveUnderBaseDir(e.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    bool localMatch = false;
                    if (File.Exists(localPath))
                    {
                        FileInfo fi = new FileInfo(localPath);
                        // The file is hashed only when its length already matches. A size mismatch
                        // queues the download without spending time reading the file.
                        if (fi.Length == e.Size)
                        {
                            string localHash = XxHash64.ComputeFileHex(localPath);
                            if (localHash.Equals(e.Hash, StringComparison.OrdinalIgnoreCase))
                                localMatch = true;
                        }
                    }

                    if (!localMatch)
                    {
                        toDownload.Add(e);
                        totalDownloadBytes += e.Size;
                    }
                }
            });

            // Nothing to download means the client is current. _patchReady is set and the caller
            // may go on.
            if (toDownload.Count == 0)
            {
                SetProgress($"Client is up to date! ({entries.Count}/{entries.Count} files verified)", "100%", 100);
                if (isPreLaunch) Log($"Pre-launch check OK ({entries.Count}/{entries.Count} files up to date).");
                else Log($"All {entries.Count} files verified with xxHash64. Ready!");
                _patchReady = true;
                return true;
            }

            if (isPreLaunch)
                Log($"New update detected before launch! Downloading {toDownload.Count} file(s) ({totalDownloadBytes / 1048576.0:0.00} MB)...");
            else
                Log($"Downloading {toDownload.Count} updated file(s) ({totalDownloadBytes / 1048576.0:0.00} MB)...");

            // Changes the caption directly when on the UI thread, or posts the change when not.
            if (InvokeRequired) BeginInvoke((Action)(() => _btnPlay.Text = "PATCHING..."));
            else _btnPlay.Text = "PATCHING...";

            // Bytes are counted across all files, so the progress bar and speed reflect the whole
            // batch, not just the current file.
            long downloadedBytes = 0;
            var globalStopwatch = Stopwatch.StartNew();

            for (int i = 0; i < toDownload.Count; i++)
            {
                var e = toDownload[i];
                // The hash is added as a query parameter, so each file version has a distinct URL
                // and a cached copy of an older version is not reused. The relative path is
                // URI-escaped before being joined to PatchBaseUrl.
                string remoteUrl = AppendQueryParam(_cfg.PatchBaseUrl + Uri.EscapeUriString(e.RelativePath), "v", e.Hash);
                string localPath = ResolveUnderBaseDir(e.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                string directory = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Data is written to a .part file first, so a failed or interrupted transfer never
                // replaces a working file.
                string tempPath = localPath + ".part";

                Log($"  [{i + 1}/{toDownload.Count}] Downloading {e.RelativePath} ({e.Size / 1048576.0:0.00} MB)...");

                using (var response = await _http.GetAsync(remoteUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, read);
                            downloadedBytes += read;
                            
                            // Downloads fill 50–100%. With 120 MB queued and 60 MB received, the
                            // bar shows 50 + 50·60/120 = 75%. Speed divides by at least 0.1 s, so
                            // the first chunk cannot divide by zero.
                            double overallPct = 50.0 + 50.0 * downloadedBytes / Math.Max(1L, totalDownloadBytes);
                            double speedMbps = (downloadedBytes / 1048576.0) / Math.Max(0.1, globalStopwatch.Elapsed.TotalSeconds);
                            
                            SetProgress($"Patching {e.RelativePath}", $"{downloadedBytes / 1048576.0:0.0} / {totalDownloadBytes / 1048576.0:0.0} MB  ({speedMbps:0.0} MB/s)", overallPct);
                        }
                    }
                }

                // The finished file is hashed again. On a mismatch the .part file is deleted and
                // an exception is thrown, which stops the batch and sends it to the caller's error
                // handling.
                string downloadedHash = await Task.Run(() => XxHash64.ComputeFileHex(tempPath));
                if (!downloadedHash.Equals(e.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tempPath); } catch { }
                    throw new Exception($"Checksum mismatch on {e.RelativePath} (got {downloadedHash}, expected {e.Hash})");
                }

                // The old file is deleted and the verified .part file moved into its place. If
                // this fails, the .part file is cleaned up.
                try
                {
                    if (File.Exists(localPath)) File.Delete(localPath);
                    File.Move(tempPath, localPath);
                }
                catch (Exception)
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    // A file in use by a running game is the expected cause of a failed replace.
                    // The user is told to close the game and retry, and the method returns false
                    // instead of throwing.
                    if (IsAnyGameClientRunning())
                    {
                        Log($"Cannot replace {e.RelativePath} while RF_Online.bin is running.");
                        SetProgress("Update ready — close running RF Online windows, then click PLAY.", "Close Game", 0);
                        _patchReady = false;
                        MessageBox.Show(
                            this,
                            $"Update baru RF Overclock tersedia ({e.RelativePath}), namun file sedang digunakan oleh jendela game yang aktif.\n\nTutup semua jendela RF Online terlebih dahulu, lalu klik PLAY / RETRY PATCH untuk memasang update terbaru.",
                            "RF Overclock — Update Tersedia",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return false;
                    }
                    // Any other replace failure is rethrown unchanged for the caller's catch block
                    // to log.
                    throw;
                }
            }

            SetProgress($"Patch complete! ({toDownload.Count} file(s) updated)", "100%", 100);
            Log(isPreLaunch ? "New update installed & verified! Proceeding to launch..." : "All patches installed & verified cleanly!");
            _patchReady = true;
            return true;
        }

        /// <summary>
        /// Wraps the core verify for startup, the verify button and RETRY PATCH. It sets the busy
        /// state, turns any exception into a log line and a failed status, and always restores the
        /// buttons in finally.
        /// </summary>
        private async Task RunPatchCheckAsync(bool forceHashCheck)
        {
            if (_isPatching || _isLaunching) return;

            _isPatching = true;
            _patchReady = false;
            _btnPlay.Enabled = false;
            _btnVerify.Enabled = false;
            _btnPlay.Text = "CHECKING...";
            // Re-rendering while _isPatching is set disables the row PLAY buttons at once, because
            // their enabled state depends on the patch flags.
            if (!_showingAddForm) RenderAccountList();

            try
            {
                await VerifyAndDownloadPatchesCoreAsync(isPreLaunch: false);
            }
            catch (Exception ex)
            {
                Log($"ERROR during patch: {ex.Message}");
                SetProgress("Patch failed — click RETRY PATCH to try again.", "Error", 0);
                _patchReady = false;
            }
            finally
            {
                // The flag is cleared before the re-render and button update, so both see the
                // finished state.
                _isPatching = false;
                _btnVerify.Enabled = true;
                if (!_showingAddForm) RenderAccountList();
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Checks the typed identity and password, then either verifies against the web portal
        /// (when configured) or runs HeadlessAuthEngine's headless login. A matching email replaces
        /// the existing entry; otherwise the account is added. The list is then saved and shown.
        /// </summary>
        private async Task HandleAddAccountSignInAsync()
        {
            if (_isAuthBusy) return;
            string identity = (_txtIdentity.Text ?? "").Trim();
            string password = _txtPassword.Text ?? "";

            if (identity.Length == 0)
            {
                SetAuthMessage("Please enter your Email or Username.", Color.FromArgb(255, 118, 96));
                _txtIdentity.Focus();
                return;
            }
            if (password.Length == 0)
            {
                SetAuthMessage("Please enter your Password.", Color.FromArgb(255, 118, 96));
                _txtPassword.Focus();
                return;
            }

            // The inputs and buttons are locked for the whole attempt. The finally block unlocks
            // them on every path, including the early returns after a rejection.
            _isAuthBusy = true;
            _btnSignInSubmit.Enabled = false;
            _btnAddBack.Enabled = false;
            _txtIdentity.Enabled = false;
            _txtPassword.Enabled = false;
            _btnSignInSubmit.Text = "VERIFYING...";
            SetAuthMessage("Checking credentials with server...", Color.FromArgb(255, 200, 96));
            UpdatePrimaryButtonState();

            try
            {
                // The password is stored on the entry together with the persist choice, because
                // launching later needs it again for verification and the headless login.
                var newAcc = new AccountEntry { Password = password, Persist = _chkPersist.Checked };

                if (_cfg.RequireWebVerify && !string.IsNullOrEmpty(_cfg.AuthVerifyUrl))
                {
                    // The portal supplies the account's id, email, name, premium level and
                    // credits. A rejection shows the portal's message and leaves the form open for
                    // another try.
                    PortalVerifyResult portal = await HeadlessAuthEngine.VerifyWithPortalAsync(_http, _cfg, identity, password);
                    if (!portal.Ok)
                    {
                        SetAuthMessage(portal.Message, Color.FromArgb(255, 108, 92));
                        Log($"Add account rejected: {portal.Message}");
                        return;
                    }
                    newAcc.AccountId = portal.AccountId;
                    newAcc.Email = portal.Email;
                    newAcc.Name = portal.Name;
                    newAcc.PremiumLevel = portal.PremiumLevel;
                    newAcc.Credits = portal.Credits;
                }
                else
                {
                    // Verify via HeadlessAuthEngine offline login check
                    HeadlessAuthEngine.SyncGoMmoLauncherIni(_baseDir, _cfg);
                    // The same ini preparation as the launch path runs before the headless login.
                    // Here it is called with writeOnly true, unlike the launch call. On success
                    // the typed identity becomes both the email and the name.
                    HeadlessAuthEngine.EnsureR3EngineLanguage(_baseDir);
                    HeadlessLaunchResult result = await HeadlessAuthEngine.RunHeadlessLoginAsync(_baseDir, _cfg, identity, password, writeOnly: true);
                    if (!result.Ok)
                    {
                        SetAuthMessage(result.ErrorMessage, Color.FromArgb(255, 108, 92));
                        Log($"Add account rejected: {result.ErrorMessage}");
                        return;
                    }
                    newAcc.Email = identity;
                    newAcc.Name = identity;
                }

                // Check for duplicate email
                int existingIdx = -1;
                // Emails are compared case-insensitively, so signing in again with different
                // letter case updates the existing entry instead of adding a second one.
                for (int i = 0; i < _accounts.Count; i++)
                {
                    if (_accounts[i].Email.Equals(newAcc.Email, StringComparison.OrdinalIgnoreCase))
                    {
                        existingIdx = i;
                        break;
                    }
                }

                if (existingIdx >= 0)
                {
                    // The running PID is carried over to the replacing entry, so a game already
                    // open for this account is still tracked after a password update.
                    newAcc.RunningPid = _accounts[existingIdx].RunningPid;
                    _accounts[existingIdx] = newAcc;
                    _selectedIndex = existingIdx;
                    Log($"Updated saved account: {newAcc.DisplayName} ({newAcc.Email}).");
                }
                else
                {
                    _accounts.Add(newAcc);
                    _selectedIndex = _accounts.Count - 1;
                    string premStr = newAcc.PremiumLevel > 0 ? " [PREMIUM]" : "";
                    Log($"Signed in account: {newAcc.DisplayName} ({newAcc.Email}){premStr} | Cash: {newAcc.Credits:N0} — click PLAY whenever ready!");
                }

                // The list is saved before the view switch. ShowAccountListView then redraws the
                // rows with the new or updated account selected.
                AccountVault.Save(_accounts);
                ShowAccountListView();
            }
            catch (Exception ex)
            {
                SetAuthMessage($"Sign-in error: {ex.Message}", Color.FromArgb(255, 108, 92));
                Log($"ERROR signing in account: {ex.Message}");
            }
            finally
            {
                _isAuthBusy = false;
                _btnSignInSubmit.Enabled = true;
                _btnAddBack.Enabled = true;
                _txtIdentity.Enabled = true;
                _txtPassword.Enabled = true;
                _btnSignInSubmit.Text = "SIGN IN (ADD TO LIST)";
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Starts the game for one account. The steps are: focus it if it is already running,
        /// re-run the patch check, re-verify with the portal when configured, make sure the auth
        /// helper exists, run the headless login, then record the spawned PID. The launcher stays
        /// open so more accounts can be started.
        /// </summary>
        private async Task LaunchAccountAsync(AccountEntry acc)
        {
            if (_isLaunching || _isPatching || !_patchReady) return;
            if (acc == null) return;

            // If the account's game is already running, its window is focused instead of starting
            // a second client for the same account.
            if (IsPidAlive(acc.RunningPid))
            {
                FocusGameProcess(acc);
                return;
            }

            // Both flags are set before re-rendering, so every row's PLAY and OUT button is
            // disabled for the duration of the launch.
            _isLaunching = true;
            _btnVerify.Enabled = false;
            RenderAccountList();
            UpdatePrimaryButtonState();

            try
            {
                _btnPlay.Text = "CHECKING...";
                // Every launch re-checks the manifest first, so an update published after startup
                // is installed before the client runs. A false result stops the launch; the core
                // routine has already reported why.
                bool patchOk = await VerifyAndDownloadPatchesCoreAsync(isPreLaunch: true);
                if (!patchOk) return;

                _btnPlay.Text = "LAUNCHING...";

                // Saved credentials are checked against the portal again at launch. This catches
                // changed passwords and deleted accounts, and refreshes the name, premium level
                // and credits.
                if (_cfg.RequireWebVerify && !string.IsNullOrEmpty(_cfg.AuthVerifyUrl))
                {
                    SetProgress($"Verifying {acc.DisplayName}...", _cfg.Host, 100);
                    var portal = await HeadlessAuthEngine.VerifyWithPortalAsync(_http, _cfg, acc.Email, acc.Password);
                    if (!portal.Ok)
                    {
                        Log($"Launch blocked for {acc.DisplayName}: {portal.Message}");
                        
                        // If the password has changed, ask for the new one; drop accounts that no longer exist
                        if (string.Equals(portal.Code, "invalid_password", StringComparison.OrdinalIgnoreCase))
                        {
                            string attemptedEmail = acc.Email;
                            string attemptedName = acc.DisplayName;
                            // On invalid_password, the entry is removed and saved so the old
                            // password is not kept. The sign-in form then opens pre-filled with
                            // the email, so the new password goes through the normal add flow.
                            int idx = _accounts.IndexOf(acc);
                            if (idx >= 0) _accounts.RemoveAt(idx);
                            // Keeps the selection in range after the removal. With 3 accounts and
                            // index 2 selected, removing one leaves index 1. When the list becomes
                            // empty, the index becomes -1.
                            if (_selectedIndex >= _accounts.Count) _selectedIndex = _accounts.Count - 1;
                            AccountVault.Save(_accounts);
                            Log($"Cleared outdated saved password for {attemptedName} — enter your new password to update.");
                            SetProgress($"Password changed for {attemptedName} — enter your new password.", "Re-Login Required", 100);
                            ShowAddAccountView(attemptedEmail, "Password berubah! Masukkan password baru lalu tekan Enter.");
                            return;
                        }

                        // not_found also removes the saved entry. Every other failure code keeps
                        // the account and only shows the portal message.
                        if (string.Equals(portal.Code, "not_found", StringComparison.OrdinalIgnoreCase))
                        {
                            int idx = _accounts.IndexOf(acc);
                            if (idx >= 0) _accounts.RemoveAt(idx);
                            if (_selectedIndex >= _accounts.Count) _selectedIndex = _accounts.Count - 1;
                            AccountVault.Save(_accounts);
                        }
                        SetProgress($"Account verification failed — {acc.DisplayName}.", "Auth Error", 100);
                        MessageBox.Show(this,
                            $"Account {acc.DisplayName} cannot sign in:\n{portal.Message}",
                            "RF Overclock — Sign-In Check",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                    // The portal's latest values are written back and saved, so the row shows the
                    // current name, premium level and credits.
                    acc.Name = portal.Name;
                    acc.PremiumLevel = portal.PremiumLevel;
                    acc.Credits = portal.Credits;
                    AccountVault.Save(_accounts);
                }

                HeadlessAuthEngine.CleanupLegacyHelperFiles(_baseDir);

                string authHelperPath = HeadlessAuthEngine.GetAuthHelperPath(_baseDir);
                // When the helper binary is missing, it is fetched from PatchBaseUrl plus
                // HeadlessAuthEngine.AuthHelperUrlPath and written into place, creating its folder
                // first if needed.
                if (!File.Exists(authHelperPath))
                {
                    Log("Auth engine (System\\rfoc-auth.exe) missing — downloading from patch server...");
                    string dir = Path.GetDirectoryName(authHelperPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    using (var helperResp = await _http.GetAsync(_cfg.PatchBaseUrl + HeadlessAuthEngine.AuthHelperUrlPath))
                    {
                        helperResp.EnsureSuccessStatusCode();
                        byte[] bytes = await helperResp.Content.ReadAsByteArrayAsync();
                        File.WriteAllBytes(authHelperPath, bytes);
                    }
                }

                // The ini preparation runs on every launch right before the headless login.
                HeadlessAuthEngine.SyncGoMmoLauncherIni(_baseDir, _cfg);
                HeadlessAuthEngine.EnsureR3EngineLanguage(_baseDir);
                SetProgress($"Launching {acc.DisplayName} (RF Online 4.55)...", $"{_cfg.Host}:{_cfg.AuthPort}", 100);
                Log($"Launching {acc.DisplayName} ({acc.Email}) via headless GoMMO auth...");

                // Called with writeOnly false, unlike the sign-in check. A failed result is
                // logged, shown in the progress line and in a message box, and no PID is recorded.
                HeadlessLaunchResult launch = await HeadlessAuthEngine.RunHeadlessLoginAsync(_baseDir, _cfg, acc.Email, acc.Password, writeOnly: false);
                if (!launch.Ok)
                {
                    Log($"Launch failed for {acc.DisplayName}: {launch.ErrorMessage}");
                    SetProgress($"Launch failed: {launch.ErrorMessage}", "Failed", 100);
                    MessageBox.Show(this,
                        $"Failed to launch game for {acc.DisplayName}:\n{launch.ErrorMessage}",
                        "RF Overclock — Launch Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Store spawned game PID so the sidebar & PLAY button can track this account
                acc.RunningPid = launch.SpawnedPid;

                // Stay on launcher screen so the user can log in more accounts and create multi-clients
                string pidSuffix = launch.SpawnedPid > 0 ? $" (PID {launch.SpawnedPid})" : "";
                // The PID stored just above is what IsPidAlive, the FOCUS buttons and the 2-second
                // timer track for this account. A PID of 0 leaves the account looking not running.
                Log($"Started RF_Online.bin for {acc.DisplayName}{pidSuffix} — launcher stays ready for multi-login!");
                SetProgress($"{acc.DisplayName} is live! Click PLAY on another account for multi-client.", "Ready", 100);
            }
            catch (Exception ex)
            {
                Log($"ERROR launching {acc.DisplayName}: {ex.Message}");
                SetProgress($"Launch error: {ex.Message}", "Error", 100);
            }
            finally
            {
                // Cleanup runs after every outcome. The list is redrawn only when the sign-in form
                // is not showing, so an invalid-password redirect keeps that form visible.
                _isLaunching = false;
                _btnVerify.Enabled = true;
                if (!_showingAddForm) RenderAccountList();
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Downloads the full client archive from FullClientUrl into a .part file, extracts every
        /// entry under the base folder, deletes the archive, then runs a normal patch check.
        /// Without a configured URL, it only shows instructions.
        /// </summary>
        private async Task DownloadFullClientAsync()
        {
            if (string.IsNullOrEmpty(_cfg.FullClientUrl))
            {
                MessageBox.Show(this,
                    "FullClientUrl is not configured in overclock_launcher.ini.\n\nCopy EvroVio.exe into your RF Overclock Client folder, or set a Full Client link in overclock_launcher.ini -> [Update] FullClientUrl.",
                    "RF Overclock — Full Client Downloader",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Marks the download as a patch operation, so the primary button, verify button and
            // row launches stay blocked until the download finishes or fails.
            _isPatching = true;
            _btnPlay.Enabled = false;
            _btnVerify.Enabled = false;
            _btnPlay.Text = "DOWNLOADING...";

            // The archive is written inside the client folder. It is deleted only after a
            // successful extraction, so a failed run leaves it in place.
            string zipPath = Path.Combine(_baseDir, "EvroVio_FullClient.zip.part");

            try
            {
                Log("Starting Full Client download from " + _cfg.FullClientUrl);
                var downloadStopwatch = Stopwatch.StartNew();
                using (var response = await _http.GetAsync(_cfg.FullClientUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    long totalLen = response.Content.Headers.ContentLength ?? 0L;
                    long downloadedLen = 0L;

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072))
                    {
                        var buffer = new byte[131072];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, read);
                            downloadedLen += read;

                            double speedMbps = (downloadedLen / 1048576.0) / Math.Max(0.1, downloadStopwatch.Elapsed.TotalSeconds);
                            // Downloading fills 0–80% when the server sends a length. When it does
                            // not, the bar stays at 40% and only the byte count and speed change.
                            // For example, 400 MB received of 800 MB shows 40%.
                            double pct = totalLen > 0 ? 80.0 * downloadedLen / totalLen : 40.0;
                            SetProgress("Downloading RF Overclock Full Client...", totalLen > 0 ? $"{downloadedLen / 1048576.0:0.0} / {totalLen / 1048576.0:0.0} MB ({speedMbps:0.0} MB/s)" : $"{downloadedLen / 1048576.0:0.0} MB ({speedMbps:0.0} MB/s)", pct);
                        }
                    }
                }

                SetProgress("Extracting Full Client archive...", "Please wait", 85);
                Log("Download finished! Extracting into " + _baseDir);

                await Task.Run(() =>
                {
                    using (var archive = ZipFile.OpenRead(zipPath))
                    {
                        int total = archive.Entries.Count;
                        int idx = 0;
                        foreach (var entry in archive.Entries)
                        {
                            idx++;
                            // Each entry path is checked by ResolveUnderBaseDir. An entry that
                            // would land outside the client folder throws and ends the extraction.
                            string fullPath = ResolveUnderBaseDir(entry.FullName);
                            // An entry with an empty Name is a directory entry and only creates
                            // the folder. File entries create their parent folder and overwrite
                            // any existing file.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(fullPath);
                            }
                            else
                            {
                                string dir = Path.GetDirectoryName(fullPath);
                                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                                entry.ExtractToFile(fullPath, true);
                            }

                            // Extraction fills 85–100%, updated every 25 entries and on the last
                            // one. After 50 of 200 entries the bar shows 85 + 15·50/200 = 88.75%.
                            if (idx % 25 == 0 || idx == total)
                            {
                                SetProgress("Extracting Full Client...", $"{idx} / {total} files", 85.0 + 15.0 * idx / Math.Max(1, total));
                            }
                        }
                    }
                });

                File.Delete(zipPath);
                Log("Full Client extracted successfully! Running patch check...");
                // The flag must be cleared first, because RunPatchCheckAsync returns at once while
                // _isPatching is set. It sets the flag again itself and restores the buttons when
                // done.
                _isPatching = false;
                await RunPatchCheckAsync(forceHashCheck: false);
            }
            catch (Exception ex)
            {
                Log("Full Client download error: " + ex.Message);
                SetProgress("Full Client download failed.", "Error", 0);
                // On failure the busy state is reset by hand, since the patch check that would
                // normally do it never runs. The button stays on DOWNLOAD CLIENT because
                // _clientMissing is still set.
                _isPatching = false;
                _btnVerify.Enabled = true;
                UpdatePrimaryButtonState();
            }
        }

        /// <summary>
        /// Acts on the same priority order UpdatePrimaryButtonState uses for the caption: full
        /// download, patch retry, submit the add form, open the add form, then launch the selected
        /// account (or the first one if the selection is out of range).
        /// </summary>
        private async void OnPrimaryButtonClick(object sender, EventArgs e)
        {
            if (_isPatching || _isLaunching) return;

            if (_clientMissing)
            {
                await DownloadFullClientAsync();
                return;
            }

            if (!_patchReady)
            {
                await RunPatchCheckAsync(forceHashCheck: true);
                return;
            }

            if (_showingAddForm)
            {
                await HandleAddAccountSignInAsync();
                return;
            }

            if (_accounts.Count == 0)
            {
                ShowAddAccountView();
                return;
            }

            int targetIdx = (_selectedIndex >= 0 && _selectedIndex < _accounts.Count) ? _selectedIndex : 0;
            await LaunchAccountAsync(_accounts[targetIdx]);
        }

        // ------------------------------------------------------------
        //  Utilities
        // ------------------------------------------------------------
        private string ResolveUnderBaseDir(string relativePath)
        {
            // Joins a relative path to the client folder and normalizes it. The result is accepted
            // only if it lies under the folder or is the folder itself. For example, "..\\x.dat"
            // resolves to the parent folder, so InvalidDataException is thrown.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
            // The trailing separator makes the prefix test match whole folder names, so a sibling
            // folder whose name merely starts with the client folder's name does not pass.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString())) baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseFull, relativePath ?? ""));
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(full + Path.DirectorySeparatorChar, baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Path '{relativePath}' is outside the client folder.");
            return full;
        }

        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Opens the URL through the shell with the default handler. Empty URLs are ignored,
            // and launch errors are swallowed so a broken link never crashes the launcher.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void Log(string msg)
        {
            // Posts itself to the UI thread when needed. Each line is prefixed with the local time
            // as HH:mm:ss.
            if (InvokeRequired) { BeginInvoke((Action<string>)Log, msg); return; }
            string line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            // A newline is added only before lines after the first, so the log never ends with a
            // blank line.
            if (_txtLog.TextLength > 0) _txtLog.AppendText(Environment.NewLine);
            _txtLog.AppendText(line);
        }

        /// <summary>
        /// Updates the status text, the detail text and the bar value together. Calls from the
        /// verify, download and extract loops are posted to the UI thread, so the three values
        /// always change as one update.
        /// </summary>
        private void SetProgress(string status, string detail, double pct)
        {
            if (InvokeRequired) { BeginInvoke((Action<string, string, double>)SetProgress, status, detail, pct); return; }
            _lblProgressStatus.Text = status;
            _lblProgressDetail.Text = detail;
            _progressBar.Progress = pct;
        }
    }
}
