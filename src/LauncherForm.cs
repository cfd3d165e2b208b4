/*
 * Runs the launcher's single window, building every control in code and painting a custom header
 * over the form. Each action goes through `_service`: periodic server status polling, the patch
 * check, a full client install, the runtime DLL check before launch, and the optional login.
 * Controls are filled from the results, and progress reported by the service comes back through
 * `ReportProgressUi`. State shared by the handlers is the install folder, the last status
 * snapshot, a busy flag and the current cancellation source. A long operation must call
 * `SetBusy(true)` before reading `_opCts.Token` and `SetBusy(false)` in its finally block, because
 * the busy flag both blocks re-entry and sets the button states.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PBTikArenaLauncher
{
    /// <summary>
    /// The only window of the launcher. Controls are placed at absolute pixel positions that assume
    /// the fixed 940x610 client size set in the constructor, which is why resizing and maximizing
    /// are turned off.
    /// </summary>
    public sealed class LauncherForm : Form
    {
        // === Tactical Palette ===
        private static readonly Color BgColor = Color.FromArgb(11, 17, 32);
        /// <summary>
        /// These colours are private static members of the outer class, so the nested card, badge
        /// and progress bar classes below read them directly instead of taking them as constructor
        /// arguments.
        /// </summary>
        private static readonly Color PanelColor = Color.FromArgb(17, 24, 39);
        private static readonly Color CardInsetColor = Color.FromArgb(15, 23, 42);
        private static readonly Color BorderColor = Color.FromArgb(51, 65, 85);
        private static readonly Color AmberColor = Color.FromArgb(245, 158, 11);
        private static readonly Color AmberDark = Color.FromArgb(180, 83, 9);
        private static readonly Color CyanColor = Color.FromArgb(34, 211, 238);
        private static readonly Color TextColor = Color.FromArgb(241, 245, 249);
        private static readonly Color MutedText = Color.FromArgb(148, 163, 184);
        private static readonly Color OnlineGreen = Color.FromArgb(34, 197, 94);
        private static readonly Color OfflineRed = Color.FromArgb(239, 68, 68);

        /// <summary>
        /// Created in the constructor and disposed in `OnFormClosing`; every network, disk and
        /// process call goes through this instance or its static helpers.
        /// </summary>
        private readonly PatchService _service;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the tick handler can update
        /// badges without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer;

        /// <summary>
        /// The target folder read by every presence check and passed to each service call; it
        /// changes only in the constructor and in the folder dialog handler.
        /// </summary>
        private string _installDir;
        /// <summary>
        /// Null until the first successful fetch. A fetch that throws leaves the previous value in
        /// place, and the install flow reads the archive URL and hash from whatever is stored here.
        /// </summary>
        private ServerStatusInfo _lastStatus;
        /// <summary>
        /// True while a patch check or client install runs. It blocks `RunPatchCheckAsync` and the
        /// primary button from starting a second operation, and `UpdatePrimaryButtonState` derives
        /// button states from it.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Replaced by a fresh source on every `SetBusy(true)`; the Batal button and form closing
        /// cancel it. `SetBusy(false)` does not clear it, so it survives until the next operation
        /// or closing.
        /// </summary>
        private CancellationTokenSource _opCts;

        // UI Elements
        private StatusBadge _badgeAuth;
        /// <summary>
        /// Created once in `BuildLayout`; only `RefreshStatusAsync` changes them afterwards,
        /// through `UpdateState`.
        /// </summary>
        private StatusBadge _badgeGame;
        private StatusBadge _badgeBattle;
        private StatusBadge _badgePlayers;
        private StatusBadge _badgePatch;

        /// <summary>
        /// Display only: the path changes through the folder dialog, which also saves it and
        /// rechecks the client.
        /// </summary>
        private TextBox _txtInstallPath;
        private Button _btnBrowse;
        private Label _lblClientState;
        private Label _lblPatchStatus;
        private Label _lblPatchDetail;
        /// <summary>
        /// Shared by the patch check and the install flow; its setter clamps any value to 0–100.
        /// </summary>
        private TacticalProgressBar _progressBar;
        private Button _btnCheckUpdate;
        /// <summary>
        /// Hidden at rest; `UpdatePrimaryButtonState` shows it exactly while `_isBusy` is true.
        /// </summary>
        private Button _btnCancelOp;
        private Button _btnPbConfig;
        private Button _btnRegister;
        private Button _btnPortal;
        private TextBox _txtUsername;
        private TextBox _txtPassword;
        private Button _btnLogin;
        private Label _lblLoginFeedback;
        /// <summary>
        /// Stays hidden until a login succeeds, and a failed login hides it again so stale stats
        /// are not shown.
        /// </summary>
        private Panel _pnlProfile;
        private Label _lblPlayerNameVal;
        private Label _lblRankVal;
        private Label _lblCashVal;
        private Label _lblGpVal;
        /// <summary>
        /// One button with two roles: it installs when no client is detected and launches when one
        /// is, as chosen in `OnPrimaryButtonClick`.
        /// </summary>
        private Button _btnPrimary;

        /// <summary>
        /// Order matters here: the install path is detected before any control exists, the layout
        /// is built, and only then are text boxes filled. The timer is created but not started
        /// until the form is shown.
        /// </summary>
        public LauncherForm()
        {
            _service = new PatchService();
            // Whatever the service returns is used as is; folder presence is checked later, not
            // here.
            _installDir = _service.DetectInitialInstallPath();

            Text = "PB TIK Arena — Tactical Launcher";
            ClientSize = new Size(940, 610);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = BgColor;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            DoubleBuffered = true;

            BuildLayout();

            // Must follow `BuildLayout`, since `_txtInstallPath` is null until the layout creates
            // it.
            _txtInstallPath.Text = _installDir;

            // Load last username
            _txtUsername.Text = _service.LoadLastUsername();

            // Status timer
            _statusTimer = new System.Windows.Forms.Timer();
            // The first poll does not wait for this interval; `OnFormShown` refreshes once
            // immediately.
            _statusTimer.Interval = 30000; // 30 detik
            _statusTimer.Tick += OnStatusTimerTick;

            // Network work starts on Shown rather than in the constructor, so the window is
            // already visible while status and patches are fetched.
            Shown += OnFormShown;
            FormClosing += OnFormClosing;

            // Sets the client label and primary button before the first paint, so the button never
            // shows its placeholder text.
            RefreshClientPresenceUi();
        }

        /// <summary>
        /// Cards are Panels, so child coordinates are relative to their card. The left column sits
        /// at x=20 (540 wide) and the right column at x=576 (344 wide). Both start at y=96, below
        /// the 82-pixel header that `OnPaint` draws.
        /// </summary>
        private void BuildLayout()
        {
            // --- Header status badges ---
            int badgeY = 26;
            // Badges run left to right with 6-pixel gaps: 410+94=504, next at 510; 510+94=604,
            // next at 610; 610+102=712, next at 718; 718+96=814, next at 820. The last one ends at
            // 920, leaving the same 20-pixel margin as the cards on the 940-wide form.
            _badgeAuth = CreateBadge("AUTH", "CHECK", MutedText, 410, badgeY, 94);
            _badgeGame = CreateBadge("GAME", "CHECK", MutedText, 510, badgeY, 94);
            _badgeBattle = CreateBadge("BATTLE", "CHECK", MutedText, 610, badgeY, 102);
            _badgePlayers = CreateBadge("ONLINE", "0", CyanColor, 718, badgeY, 96);
            _badgePatch = CreateBadge("PATCH", "-", AmberColor, 820, badgeY, 100);

            Controls.Add(_badgeAuth);
            Controls.Add(_badgeGame);
            Controls.Add(_badgeBattle);
            Controls.Add(_badgePlayers);
            Controls.Add(_badgePatch);

            // --- Main Content Area (Left Column) ---
            TacticalCard client = new TacticalCard("FOLDER INSTALASI CLIENT", AmberColor);
            // Height 126 holds the path row at y=42 and the state label at y=82 beneath the card's
            // painted title strip.
            client.SetBounds(20, 96, 540, 126);
            Controls.Add(client);

            // ReadOnly so the only way to change the path is the dialog, which keeps the saved
            // setting and the presence check in step.
            _txtInstallPath = new TextBox
            {
                Location = new Point(16, 42),
                Size = new Size(388, 28),
                BackColor = CardInsetColor,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9.5f, FontStyle.Regular),
                ReadOnly = true
            };
            client.Controls.Add(_txtInstallPath);

            // Disabled while busy, so the folder cannot change under a running operation.
            _btnBrowse = CreateTacticalButton("Pilih Folder", 414, 41, 110, 29);
            _btnBrowse.Click += OnBrowseFolderClick;
            client.Controls.Add(_btnBrowse);

            // The initial text is temporary; `RefreshClientPresenceUi` replaces it at the end of
            // the constructor.
            _lblClientState = new Label
            {
                Location = new Point(16, 82),
                Size = new Size(508, 28),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = MutedText,
                Text = "Memeriksa folder game..."
            };
            client.Controls.Add(_lblClientState);

            // Auto-Updater Card
            TacticalCard patch = new TacticalCard("AUTO-UPDATER & INSTALLER", CyanColor);
            patch.SetBounds(20, 236, 540, 274);
            Controls.Add(patch);

            _lblPatchStatus = new Label
            {
                Location = new Point(16, 44),
                Size = new Size(508, 24),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = TextColor,
                Text = "Menunggu pemeriksaan server..."
            };
            patch.Controls.Add(_lblPatchStatus);

            // The custom control paints its own percentage text, so no separate percent label is
            // needed.
            _progressBar = new TacticalProgressBar
            {
                Location = new Point(16, 78),
                Size = new Size(508, 30)
            };
            patch.Controls.Add(_progressBar);

            _lblPatchDetail = new Label
            {
                Location = new Point(16, 116),
                Size = new Size(508, 42),
                Font = new Font("Consolas", 8.5f, FontStyle.Regular),
                ForeColor = MutedText,
                Text = "Server API: " + _service.BaseUrl
            };
            patch.Controls.Add(_lblPatchDetail);

            _btnCheckUpdate = CreateTacticalButton("Cek Update", 16, 172, 134, 34);
            _btnCheckUpdate.Click += OnCheckUpdateClick;
            patch.Controls.Add(_btnCheckUpdate);

            // Starts hidden, and its red text marks it apart from the other buttons; visibility is
            // toggled only by `UpdatePrimaryButtonState`.
            _btnCancelOp = CreateTacticalButton("Batal", 158, 172, 86, 34);
            _btnCancelOp.ForeColor = OfflineRed;
            _btnCancelOp.Visible = false;
            _btnCancelOp.Click += OnCancelOpClick;
            patch.Controls.Add(_btnCancelOp);

            // Stays enabled during busy operations, since `UpdatePrimaryButtonState` never touches
            // it.
            _btnPbConfig = CreateTacticalButton("Setting (PBConfig)", 368, 172, 156, 34);
            _btnPbConfig.Click += OnOpenPbConfigClick;
            patch.Controls.Add(_btnPbConfig);

            Label portalLabel = new Label
            {
                Location = new Point(16, 224),
                Size = new Size(120, 26),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = MutedText,
                Text = "AKSES PORTAL:",
                TextAlign = ContentAlignment.MiddleLeft
            };
            patch.Controls.Add(portalLabel);

            _btnRegister = CreateTacticalButton("Daftar Akun", 140, 222, 126, 30);
            _btnRegister.ForeColor = AmberColor;
            // Both portal buttons build their URL through the service and open it via
            // `OpenUrlSafe`, which ignores anything that is not an absolute http or https address.
            _btnRegister.Click += (s, e) => OpenUrlSafe(_service.BuildUrl("/register"));
            patch.Controls.Add(_btnRegister);

            _btnPortal = CreateTacticalButton("Web Portal", 276, 222, 126, 30);
            _btnPortal.ForeColor = CyanColor;
            _btnPortal.Click += (s, e) => OpenUrlSafe(_service.BuildUrl("/"));
            patch.Controls.Add(_btnPortal);

            // The two-line hint sits under the patch card (236+274=510, then a 16-pixel gap) and
            // fills the space beside the primary button.
            Label hint = new Label
            {
                Location = new Point(20, 526),
                Size = new Size(540, 62),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = MutedText,
                Text = "Pastikan koneksi WireGuard / jaringan lokal aktif menuju server arena.\r\nConfig URL dapat diubah via file launcher.ini di folder launcher."
            };
            Controls.Add(hint);

            // --- Right Panel Column: Web Login & Player Profile ---
            TacticalCard login = new TacticalCard("LOGIN AKUN ARENA", AmberColor);
            login.SetBounds(576, 96, 344, 414);
            Controls.Add(login);

            Label userLbl = new Label
            {
                Location = new Point(16, 42),
                Size = new Size(312, 20),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = MutedText,
                Text = "USERNAME"
            };
            login.Controls.Add(userLbl);

            _txtUsername = new TextBox
            {
                Location = new Point(16, 64),
                Size = new Size(312, 28),
                BackColor = CardInsetColor,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular)
            };
            login.Controls.Add(_txtUsername);

            Label passLbl = new Label
            {
                Location = new Point(16, 102),
                Size = new Size(312, 20),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = MutedText,
                Text = "PASSWORD"
            };
            login.Controls.Add(passLbl);

            // Masked input. Pressing Enter here logs in through `OnPasswordKeyDown`, the same path
            // as the button.
            _txtPassword = new TextBox
            {
                Location = new Point(16, 124),
                Size = new Size(312, 28),
                BackColor = CardInsetColor,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular),
                UseSystemPasswordChar = true
            };
            _txtPassword.KeyDown += OnPasswordKeyDown;
            login.Controls.Add(_txtPassword);

            _btnLogin = CreateTacticalButton("Login Akun", 16, 164, 312, 36);
            _btnLogin.ForeColor = CyanColor;
            _btnLogin.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _btnLogin.Click += OnLoginClick;
            login.Controls.Add(_btnLogin);

            _lblLoginFeedback = new Label
            {
                Location = new Point(16, 208),
                Size = new Size(312, 36),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = MutedText,
                Text = "Login opsional untuk cek Cash, GP, & Rank sebelum bermain."
            };
            login.Controls.Add(_lblLoginFeedback);

            // Player Profile Stats Panel
            _pnlProfile = new Panel
            {
                Location = new Point(16, 250),
                Size = new Size(312, 146),
                BackColor = CardInsetColor,
                Visible = false
            };
            // Draws a 1-pixel border and a 2-pixel cyan top edge. Width-1 and Height-1 keep the
            // rectangle inside the panel, because `DrawRectangle` covers one pixel past the given
            // size.
            _pnlProfile.Paint += (s, e) =>
            {
                using (Pen p = new Pen(BorderColor, 1))
                    e.Graphics.DrawRectangle(p, 0, 0, _pnlProfile.Width - 1, _pnlProfile.Height - 1);
                using (Pen cyan = new Pen(CyanColor, 2))
                    e.Graphics.DrawLine(cyan, 0, 0, _pnlProfile.Width - 1, 0);
            };
            login.Controls.Add(_pnlProfile);

            // Rows step 32 pixels (12, 44, 76, 108); the last 24-pixel row ends at 132 inside the
            // 146-pixel panel.
            _lblPlayerNameVal = AddProfileRow(_pnlProfile, "NICKNAME", 12, TextColor);
            _lblRankVal = AddProfileRow(_pnlProfile, "PANGKAT", 44, TextColor);
            _lblCashVal = AddProfileRow(_pnlProfile, "CASH", 76, AmberColor);
            _lblGpVal = AddProfileRow(_pnlProfile, "POINT (GP)", 108, CyanColor);

            // Bottom Dominant Action Button
            _btnPrimary = CreateTacticalButton("PLAY GAME", 576, 524, 344, 62, isPrimary: true);
            _btnPrimary.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _btnPrimary.Click += OnPrimaryButtonClick;
            Controls.Add(_btnPrimary);
        }

        /// <summary>
        /// Adds a muted key label on the left and a right-aligned value label, then returns the
        /// value label so login can fill it later. The value starts as "-".
        /// </summary>
        private static Label AddProfileRow(Panel parent, string label, int y, Color valColor)
        {
            Label lblKey = new Label
            {
                Location = new Point(12, y),
                Size = new Size(92, 24),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = MutedText,
                Text = label,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Label lblVal = new Label
            {
                Location = new Point(106, y),
                Size = new Size(194, 24),
                Font = new Font("Consolas", 9.5f, FontStyle.Bold),
                ForeColor = valColor,
                Text = "-",
                TextAlign = ContentAlignment.MiddleRight
            };
            parent.Controls.Add(lblKey);
            parent.Controls.Add(lblVal);
            return lblVal;
        }

        /// <summary>
        /// Every badge gets the same 46-pixel height, which fits the title at y=6 and the value at
        /// y=22 that `StatusBadge` paints.
        /// </summary>
        private static StatusBadge CreateBadge(string title, string value, Color accent, int x, int y, int w)
        {
            StatusBadge b = new StatusBadge(title, value, accent);
            b.SetBounds(x, y, w, 46);
            return b;
        }

        /// <summary>
        /// Flat buttons with explicit hover and pressed colours. `UseVisualStyleBackColor` is false
        /// so the assigned `BackColor` is honoured. The primary variant uses amber with dark text;
        /// the rest use a slate fill with light text.
        /// </summary>
        private static Button CreateTacticalButton(string text, int x, int y, int w, int h, bool isPrimary = false)
        {
            Button b = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                UseVisualStyleBackColor = false
            };
            if (isPrimary)
            {
                b.BackColor = AmberColor;
                b.ForeColor = BgColor;
                b.FlatAppearance.BorderColor = AmberColor;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(251, 191, 36);
                b.FlatAppearance.MouseDownBackColor = AmberDark;
            }
            else
            {
                b.BackColor = Color.FromArgb(24, 34, 53);
                b.ForeColor = TextColor;
                b.FlatAppearance.BorderColor = BorderColor;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(34, 48, 74);
                b.FlatAppearance.MouseDownBackColor = CardInsetColor;
            }
            return b;
        }

        // Header background drawing
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints on the form surface behind the child controls, so the badges placed at y=26
            // to 72 sit on top of this 82-pixel band.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Header background
            using (SolidBrush b = new SolidBrush(PanelColor))
            {
                g.FillRectangle(b, 0, 0, ClientSize.Width, 82);
            }

            // Vertical line accents
            using (Pen pOverlay = new Pen(Color.FromArgb(25, MutedText), 1))
            {
                // A faint line every 28 pixels: on the 940-wide client that is x=0, 28, … 924, 34
                // lines.
                for (int x = 0; x < ClientSize.Width; x += 28)
                {
                    g.DrawLine(pOverlay, x, 0, x, 82);
                }
            }

            // The brush runs from amber at x=0 to cyan at the right edge. The 2-pixel line at y=81
            // marks the bottom of the header.
            using (LinearGradientBrush gb = new LinearGradientBrush(
                new Point(0, 80), new Point(ClientSize.Width, 80),
                AmberColor, CyanColor))
            {
                using (Pen p = new Pen(gb, 2))
                {
                    g.DrawLine(p, 0, 81, ClientSize.Width, 81);
                }
            }

            // Hex emblem
            DrawTacticalEmblem(g, 20, 17, 46);

            // Fonts and brushes are created per paint and disposed by the using blocks before the
            // method returns.
            using (Font titleFont = new Font("Segoe UI", 17f, FontStyle.Bold))
            using (Font subFont = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (SolidBrush tBrush = new SolidBrush(TextColor))
            using (SolidBrush sBrush = new SolidBrush(CyanColor))
            {
                g.DrawString("PB TIK ARENA", titleFont, tBrush, 78, 16);
                g.DrawString("TACTICAL ESPORTS LAUNCHER & AUTO-UPDATER", subFont, sBrush, 80, 48);
            }
        }

        /// <summary>
        /// Builds a six-point outline whose lower side vertices are pulled in 4 pixels, then adds a
        /// reticle at its centre. With x=20, y=17, size=46 the integer maths gives size/4=11 and
        /// size*3/4=34, so the points are (43,17), (66,28), (62,51), (43,63), (24,51) and (20,28).
        /// </summary>
        private static void DrawTacticalEmblem(Graphics g, int x, int y, int size)
        {
            Point[] hex = new Point[]
            {
                new Point(x + size / 2, y),
                new Point(x + size, y + size / 4),
                new Point(x + size - 4, y + size * 3 / 4),
                new Point(x + size / 2, y + size),
                new Point(x + 4, y + size * 3 / 4),
                new Point(x, y + size / 4)
            };

            using (SolidBrush hexBg = new SolidBrush(CardInsetColor))
            using (Pen hexPen = new Pen(AmberColor, 2))
            {
                g.FillPolygon(hexBg, hex);
                g.DrawPolygon(hexPen, hex);
            }

            // Inner target reticle
            int cx = x + size / 2;
            // For the header call the centre is (43,40). The circle has radius 9, and each tick
            // runs 5 to 13 pixels out from the centre, leaving a gap in the middle.
            int cy = y + size / 2;
            using (Pen reticle = new Pen(CyanColor, 1.8f))
            {
                g.DrawEllipse(reticle, cx - 9, cy - 9, 18, 18);
                g.DrawLine(reticle, cx - 13, cy, cx - 5, cy);
                g.DrawLine(reticle, cx + 5, cy, cx + 13, cy);
                g.DrawLine(reticle, cx, cy - 13, cx, cy - 5);
                g.DrawLine(reticle, cx, cy + 5, cx, cy + 13);
            }
        }

        // === Lifecycle & Data Loading ===
        private async void OnFormShown(object sender, EventArgs e)
        {
            // The timer starts before the first await, so polling continues on schedule even while
            // this first refresh and patch check are still running.
            _statusTimer.Start();
            await RefreshStatusAsync();

            // With a client present the patch check runs at once; otherwise only a prompt is
            // shown, and installing waits for the user to press the primary button.
            if (PatchService.IsClientPresent(_installDir))
            {
                await RunPatchCheckAsync();
            }
            else
            {
                _lblPatchStatus.Text = "Client belum terpasang di folder target.";
                _lblPatchDetail.Text = "Klik INSTALL CLIENT untuk mengunduh & memasang paket game.";
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops polling, cancels any running operation so its awaited service call can end,
            // and then disposes the service.
            _statusTimer.Stop();
            if (_opCts != null)
            {
                _opCts.Cancel();
                _opCts.Dispose();
                _opCts = null;
            }
            _service.Dispose();
        }

        private async void OnStatusTimerTick(object sender, EventArgs e)
        {
            await RefreshStatusAsync();
        }

        /// <summary>
        /// Fetches without a cancellation token. A reachable server sets each badge from its own
        /// flag; an unreachable one shows N/A everywhere and OFFLINE on the patch badge. Any
        /// exception is swallowed, leaving the badges and `_lastStatus` as they were. Callers await
        /// it on the UI thread, so the badge updates run there.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            try
            {
                ServerStatusInfo status = await _service.FetchStatusAsync(CancellationToken.None);
                // Stored before the branch, so an unreachable status is also kept and the install
                // flow can read its `SecurityBlocked` and error fields.
                _lastStatus = status;

                if (status.Reachable)
                {
                    _badgeAuth.UpdateState(status.AuthOnline ? "ONLINE" : "OFFLINE", status.AuthOnline ? OnlineGreen : OfflineRed);
                    _badgeGame.UpdateState(status.GameOnline ? "ONLINE" : "OFFLINE", status.GameOnline ? OnlineGreen : OfflineRed);
                    _badgeBattle.UpdateState(status.BattleOnline ? "ONLINE" : "OFFLINE", status.BattleOnline ? OnlineGreen : OfflineRed);
                    _badgePlayers.UpdateState(status.OnlinePlayers.ToString(), CyanColor);
                    // An empty or whitespace version shows "-" instead of a blank badge.
                    _badgePatch.UpdateState(string.IsNullOrWhiteSpace(status.PatchVersion) ? "-" : status.PatchVersion, AmberColor);
                }
                else
                {
                    _badgeAuth.UpdateState("N/A", MutedText);
                    _badgeGame.UpdateState("N/A", MutedText);
                    _badgeBattle.UpdateState("N/A", MutedText);
                    _badgePlayers.UpdateState("-", MutedText);
                    _badgePatch.UpdateState("OFFLINE", OfflineRed);
                }
            }
            catch
            {
                // Abaikan error pengecekan status
            }
        }

        private void RefreshClientPresenceUi()
        {
            // The label is based on what the service finds in the folder right now, not on any
            // cached state, so it is called again after every folder change and operation.
            bool present = PatchService.IsClientPresent(_installDir);
            if (present)
            {
                _lblClientState.ForeColor = OnlineGreen;
                _lblClientState.Text = "PointBlank.exe terdeteksi — client siap.";
            }
            else
            {
                _lblClientState.ForeColor = AmberColor;
                _lblClientState.Text = "PointBlank.exe belum ada — siap INSTALL CLIENT.";
            }
            UpdatePrimaryButtonState();
        }

        /// <summary>
        /// Chooses one of three primary button states: busy (disabled, grey), client present (PLAY
        /// GAME, amber) or absent (INSTALL CLIENT, cyan). Browse and Cek Update follow the busy
        /// flag; the login, portal and PBConfig buttons are never changed here.
        /// </summary>
        private void UpdatePrimaryButtonState()
        {
            bool present = PatchService.IsClientPresent(_installDir);
            _btnBrowse.Enabled = !_isBusy;
            _btnCheckUpdate.Enabled = !_isBusy;

            _btnCancelOp.Visible = _isBusy;

            if (_isBusy)
            {
                _btnPrimary.Enabled = false;
                _btnPrimary.Text = "MEMPROSES...";
                _btnPrimary.BackColor = Color.FromArgb(71, 85, 105);
                _btnPrimary.ForeColor = MutedText;
            }
            else
            {
                if (present)
                {
                    _btnPrimary.Enabled = true;
                    _btnPrimary.Text = "PLAY GAME";
                    _btnPrimary.BackColor = AmberColor;
                    _btnPrimary.ForeColor = BgColor;
                }
                else
                {
                    _btnPrimary.Enabled = true;
                    _btnPrimary.Text = "INSTALL CLIENT";
                    _btnPrimary.BackColor = CyanColor;
                    _btnPrimary.ForeColor = BgColor;
                }
            }
        }

        /// <summary>
        /// Turning busy on disposes the previous source and creates a new one, so each operation
        /// starts with an uncancelled token. Turning it off only updates the buttons and leaves
        /// `_opCts` for the next operation or closing to dispose.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            if (busy)
            {
                if (_opCts != null) _opCts.Dispose();
                _opCts = new CancellationTokenSource();
            }
            UpdatePrimaryButtonState();
        }

        /// <summary>
        /// The service may call this from a worker thread. `BeginInvoke` reposts the same call to
        /// the UI thread without waiting, and the second run takes the direct path. Out-of-range
        /// percentages are clamped by the progress bar.
        /// </summary>
        private void ReportProgressUi(ProgressInfo p)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ProgressInfo>(ReportProgressUi), p);
                return;
            }
            _progressBar.Value = p.Percent;
            _lblPatchStatus.Text = p.StatusText;
            _lblPatchDetail.Text = p.DetailText;
        }

        // === Event Handlers ===

        private async void OnBrowseFolderClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Pilih folder instalasi PB TIK Arena";
                dlg.ShowNewFolderButton = true;

                // The dialog opens at the current folder only if it still exists; otherwise it
                // starts at its default.
                if (Directory.Exists(_installDir))
                {
                    dlg.SelectedPath = _installDir;
                }

                // A cancelled dialog or an empty selection returns with the path, the saved
                // setting and the UI unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    return;
                }

                // Normalised to a full path before being shown, saved and passed to the service.
                _installDir = Path.GetFullPath(dlg.SelectedPath);
                _txtInstallPath.Text = _installDir;
                try
                {
                    // A failed save only warns; the new path is still used for this session.
                    _service.SaveInstallPath(_installDir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Gagal menyimpan path instalasi: " + ex.Message, "Peringatan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                RefreshClientPresenceUi();
                // Runs the patch check for the new folder whether or not a client was found there;
                // while busy, `RunPatchCheckAsync` returns immediately.
                await RunPatchCheckAsync();
            }
        }

        private async void OnCheckUpdateClick(object sender, EventArgs e)
        {
            // Status first, so the badges are current before the patch check starts.
            await RefreshStatusAsync();
            await RunPatchCheckAsync();
        }

        private void OnCancelOpClick(object sender, EventArgs e)
        {
            // Only signals the token; the running operation ends by throwing
            // `OperationCanceledException`, which its own catch turns into the amber message. The
            // check stops a second click from cancelling twice.
            if (_opCts != null && !_opCts.IsCancellationRequested)
            {
                _opCts.Cancel();
                _lblPatchStatus.Text = "Membatalkan proses...";
            }
        }

        private async Task RunPatchCheckAsync()
        {
            // Silent return when another operation holds the busy flag;
            // `RunFullClientInstallAsync` clears the flag before calling this so the follow-up
            // check can run.
            if (_isBusy) return;

            SetBusy(true);
            _progressBar.Value = 0;

            try
            {
                // `_opCts.Token` is read after `SetBusy(true)`, so it belongs to the fresh source
                // that Batal will cancel.
                PatchSummary summary = await _service.CheckAndApplyPatchesAsync(
                    _installDir,
                    ReportProgressUi,
                    _opCts.Token
                );

                _progressBar.Value = 100;
                _lblPatchStatus.ForeColor = OnlineGreen;
                _lblPatchStatus.Text = summary.Message;
                // For example, a manifest of 120 entries with 3 replaced shows "Total file
                // manifest: 120 | Diperbarui: 3".
                _lblPatchDetail.Text = string.Format("Total file manifest: {0} | Diperbarui: {1}", summary.TotalFiles, summary.UpdatedFiles);
            }
            catch (OperationCanceledException)
            {
                _lblPatchStatus.ForeColor = AmberColor;
                _lblPatchStatus.Text = "Pemeriksaan / download patch dibatalkan.";
            }
            catch (Exception ex)
            {
                _lblPatchStatus.ForeColor = OfflineRed;
                _lblPatchStatus.Text = "Gagal cek / unduh patch.";
                _lblPatchDetail.Text = ex.Message;
            }
            finally
            {
                // Clears busy first so the presence refresh sets the primary button to PLAY or
                // INSTALL, not the busy state.
                SetBusy(false);
                RefreshClientPresenceUi();
            }
        }

        private async void OnPrimaryButtonClick(object sender, EventArgs e)
        {
            // The busy check guards direct calls even though the button is already disabled while
            // busy.
            if (_isBusy) return;

            // Decides from the folder at click time rather than from the button label.
            bool present = PatchService.IsClientPresent(_installDir);
            if (!present)
            {
                await RunFullClientInstallAsync();
                return;
            }

            await LaunchGameFlowAsync();
        }

        /// <summary>
        /// Needs the archive URL and hash from the last server status. It refreshes that status
        /// first if none is known or the server was last unreachable, installs, then chains a patch
        /// check if the client is now present.
        /// </summary>
        private async Task RunFullClientInstallAsync()
        {
            SetBusy(true);
            _progressBar.Value = 0;
            _lblPatchStatus.ForeColor = TextColor;
            _lblPatchStatus.Text = "Menyiapkan download paket client...";

            try
            {
                // A reachable status already in memory is reused as is, so the archive URL may
                // come from a poll up to 30 seconds old.
                if (_lastStatus == null || !_lastStatus.Reachable)
                {
                    await RefreshStatusAsync();
                }

                // A blocked status aborts before any download. The `SecurityException` falls into
                // the general catch and shows the error box, using a fallback message when
                // `ErrorMessage` is null.
                if (_lastStatus != null && _lastStatus.SecurityBlocked)
                {
                    throw new System.Security.SecurityException(_lastStatus.ErrorMessage ?? "URL server ditolak oleh kebijakan same-origin.");
                }

                // If no status could be fetched at all, a null URL and hash and `requireSha` false
                // are passed, and the service decides how to handle them.
                string archiveUrl = _lastStatus != null ? _lastStatus.ClientArchiveUrl : null;
                string expectedSha = _lastStatus != null ? _lastStatus.ClientArchiveSha256 : null;
                bool requireSha = _lastStatus != null && _lastStatus.RequireClientArchiveSha256;

                await _service.InstallFullClientAsync(
                    _installDir,
                    archiveUrl,
                    expectedSha,
                    requireSha,
                    ReportProgressUi,
                    _opCts.Token
                );

                // Success is shown before the presence refresh, so the label reads "installed"
                // even if the follow-up check below then fails.
                _progressBar.Value = 100;
                _lblPatchStatus.ForeColor = OnlineGreen;
                _lblPatchStatus.Text = "Client berhasil diinstall & shortcut Desktop dibuat.";
                RefreshClientPresenceUi();

                if (PatchService.IsClientPresent(_installDir))
                {
                    // Busy must be cleared before the call, because `RunPatchCheckAsync` returns
                    // at once while `_isBusy` is true; that method then sets and clears busy
                    // itself.
                    SetBusy(false);
                    await RunPatchCheckAsync();
                }
            }
            catch (OperationCanceledException)
            {
                _lblPatchStatus.ForeColor = AmberColor;
                _lblPatchStatus.Text = "Download client dijeda/dibatalkan (.part disimpan untuk resume).";
            }
            catch (Exception ex)
            {
                _lblPatchStatus.ForeColor = OfflineRed;
                _lblPatchStatus.Text = "Instalasi client gagal.";
                _lblPatchDetail.Text = ex.Message;
                MessageBox.Show(this, "Instalasi client gagal:\r\n" + ex.Message, "Install Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clears busy only if it is still set: the success path may already have cleared
                // it, and the chained patch check handles its own flag.
                if (_isBusy) SetBusy(false);
                RefreshClientPresenceUi();
            }
        }

        /// <summary>
        /// Checks the runtime DLLs through the service first. When any are missing, it offers an
        /// automatic install, the download page or cancel, and always returns without launching, so
        /// the user must press PLAY again after installing. Otherwise it disables the button,
        /// launches, and restores the button in finally.
        /// </summary>
        private async Task LaunchGameFlowAsync()
        {
            try
            {
                List<string> missingVcDlls;
                if (!PatchService.CheckVcRedist2013X86(_installDir, out missingVcDlls))
                {
                    // The service fills `missingVcDlls` with the names it could not find; they are
                    // joined with ", " for both the label and the dialog.
                    string missingJoined = string.Join(", ", missingVcDlls.ToArray());
                    _lblPatchStatus.ForeColor = AmberColor;
                    _lblPatchStatus.Text = "Prasyarat Microsoft Visual C++ 2013 (x86) belum terpasang.";
                    _lblPatchDetail.Text = "File tidak ditemukan: " + missingJoined;

                    string msg = string.Format(
                        "PointBlank.exe membutuhkan Microsoft Visual C++ 2013 Redistributable (x86) agar tidak langsung keluar saat dijalankan.\r\n\r\n" +
                        "DLL yang belum ditemukan: {0}\r\n" +
                        "(Dibutuhkan: msvcr120.dll dan msvcp120.dll versi x86)\r\n\r\n" +
                        "Pilih opsi:\r\n" +
                        "- Yes: Install otomatis via winget (Microsoft.VCRedist.2013.x86)\r\n" +
                        "- No: Buka halaman download resmi Microsoft di browser\r\n" +
                        "- Cancel: Batal menjalankan game",
                        missingJoined
                    );

                    DialogResult res = MessageBox.Show(
                        this,
                        msg,
                        "Prasyarat VC++ 2013 (x86) Diperlukan",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Warning
                    );

                    // Yes only starts the external installer; the launcher does not wait for it to
                    // finish.
                    if (res == DialogResult.Yes)
                    {
                        string installErr;
                        if (PatchService.TryStartVcRedist2013Install(out installErr))
                        {
                            _lblPatchStatus.ForeColor = CyanColor;
                            _lblPatchStatus.Text = "Menjalankan instalasi VC++ 2013 (x86) via winget...";
                            _lblPatchDetail.Text = "Selesaikan instalasi pada jendela winget, lalu klik PLAY GAME kembali.";
                        }
                        else
                        {
                            _lblPatchStatus.ForeColor = OfflineRed;
                            _lblPatchStatus.Text = "Gagal menjalankan instalasi otomatis winget.";
                            _lblPatchDetail.Text = installErr;
                            // Shows the service's error text followed by the manual download
                            // address.
                            MessageBox.Show(
                                this,
                                installErr + "\r\n\r\nSilakan unduh manual dari halaman resmi Microsoft:\r\nhttps://aka.ms/highdpimfc2013x86enu",
                                "Instalasi Winget Gagal",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning
                            );
                        }
                    }
                    else if (res == DialogResult.No)
                    {
                        string openErr;
                        if (PatchService.OpenVcRedistDownloadPage(out openErr))
                        {
                            _lblPatchStatus.ForeColor = CyanColor;
                            _lblPatchStatus.Text = "Halaman download resmi VC++ 2013 (x86) dibuka.";
                            _lblPatchDetail.Text = "Pasang paket x86 (vcredist_x86.exe), lalu klik PLAY GAME kembali.";
                        }
                        else
                        {
                            _lblPatchStatus.ForeColor = OfflineRed;
                            _lblPatchStatus.Text = "Gagal membuka halaman download VC++ 2013 (x86).";
                            _lblPatchDetail.Text = openErr;
                            MessageBox.Show(this, openErr, "Gagal Membuka Browser", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        _lblPatchStatus.ForeColor = AmberColor;
                        _lblPatchStatus.Text = "Peluncuran game dibatalkan (VC++ 2013 x86 belum terpasang).";
                        _lblPatchDetail.Text = "File tidak ditemukan: " + missingJoined;
                    }
                    return;
                }

                // Disabled directly rather than through `SetBusy`, so no cancellation source is
                // created for the launch.
                _btnPrimary.Enabled = false;
                _btnPrimary.Text = "MELUNCURKAN...";

                // Awaited so that failures to start the game reach the catch and its error box.
                await PatchService.LaunchGameAsync(_installDir);

                _lblPatchStatus.ForeColor = OnlineGreen;
                _lblPatchStatus.Text = "PointBlank.exe diluncurkan (ver:player).";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Gagal menjalankan game:\r\n" + ex.Message, "Launch Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Restores the PLAY or INSTALL state on every path, including the early return for
                // missing DLLs.
                UpdatePrimaryButtonState();
            }
        }

        private async void OnPasswordKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key press stops the Enter keystroke from also reaching the
                // single-line text box.
                e.SuppressKeyPress = true;
                await PerformLoginAsync();
            }
        }

        private async void OnLoginClick(object sender, EventArgs e)
        {
            await PerformLoginAsync();
        }

        /// <summary>
        /// Disables the login button during the request and passes the raw text box values to the
        /// service. Success fills the four profile values and shows the panel; a failure hides the
        /// panel and shows the service message in red. The finally block re-enables the button on
        /// every outcome.
        /// </summary>
        private async Task PerformLoginAsync()
        {
            _btnLogin.Enabled = false;
            _lblLoginFeedback.ForeColor = CyanColor;
            _lblLoginFeedback.Text = "Menghubungi server autentikasi...";

            try
            {
                LoginResult result = await _service.LoginAsync(_txtUsername.Text, _txtPassword.Text, CancellationToken.None);
                if (result.Success)
                {
                    _lblLoginFeedback.ForeColor = OnlineGreen;
                    _lblLoginFeedback.Text = result.Message;

                    _lblPlayerNameVal.Text = result.PlayerName;
                    _lblRankVal.Text = result.RankName;
                    // N0 adds the culture's group separators with no decimals, so 1234567 shows as
                    // "1,234,567" under an English culture.
                    _lblCashVal.Text = string.Format("{0:N0}", result.Cash);
                    _lblGpVal.Text = string.Format("{0:N0}", result.Gp);
                    _pnlProfile.Visible = true;
                }
                else
                {
                    _pnlProfile.Visible = false;
                    _lblLoginFeedback.ForeColor = OfflineRed;
                    _lblLoginFeedback.Text = result.Message;
                }
            }
            finally
            {
                _btnLogin.Enabled = true;
            }
        }

        /// <summary>
        /// Looks for the settings executable in the install folder, shows an info box if it is
        /// absent, and otherwise starts it through the shell with the install folder as working
        /// directory.
        /// </summary>
        private void OnOpenPbConfigClick(object sender, EventArgs e)
        {
            string p = Path.Combine(_installDir, "PBConfig.exe");
            if (!File.Exists(p))
            {
                MessageBox.Show(this, "PBConfig.exe tidak ditemukan di:\r\n" + _installDir, "PBConfig Tidak Ada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = p,
                    WorkingDirectory = _installDir,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Gagal membuka PBConfig.exe: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs; anything else is ignored without a message.
        /// The normalised `AbsoluteUri` is passed to the shell, and a failure to start the browser
        /// shows a warning.
        /// </summary>
        private void OpenUrlSafe(string url)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Gagal membuka browser: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // === Tactical UI Components ===

        private sealed class TacticalCard : Panel
        {
            /// <summary>
            /// Title and accent are fixed at construction; `OnPaint` reads them on every repaint.
            /// </summary>
            private readonly string _title;
            private readonly Color _accent;

            public TacticalCard(string title, Color accent)
            {
                _title = title;
                _accent = accent;
                BackColor = PanelColor;
                DoubleBuffered = true;
            }

            /// <summary>
            /// Paints a 1-pixel border, a 4x28 accent strip at the top left, the title at (14,10)
            /// and a faint line at y=30. Children are placed from y=42 so they clear this header.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using (Pen border = new Pen(BorderColor, 1))
                {
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }

                using (SolidBrush accentBrush = new SolidBrush(_accent))
                {
                    g.FillRectangle(accentBrush, 0, 0, 4, 28);
                }

                using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(_accent))
                {
                    g.DrawString(_title, f, tb, 14, 10);
                }

                using (Pen underline = new Pen(Color.FromArgb(40, MutedText), 1))
                {
                    g.DrawLine(underline, 14, 30, Width - 14, 30);
                }
            }
        }

        /// <summary>
        /// A small painted tile that shows a title, a value and a coloured dot. The dot colour is
        /// also used for the value text, so one `UpdateState` call changes both.
        /// </summary>
        private sealed class StatusBadge : Control
        {
            private readonly string _label;
            private string _value;
            private Color _dotColor;

            public StatusBadge(string label, string value, Color dotColor)
            {
                _label = label;
                _value = value;
                _dotColor = dotColor;
                DoubleBuffered = true;
                BackColor = CardInsetColor;
            }

            /// <summary>
            /// Invalidate only queues a repaint. Callers must be on the UI thread, which holds for
            /// `RefreshStatusAsync` as it runs.
            /// </summary>
            public void UpdateState(string value, Color dotColor)
            {
                _value = value;
                _dotColor = dotColor;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using (SolidBrush b = new SolidBrush(CardInsetColor))
                using (Pen bd = new Pen(BorderColor, 1))
                {
                    g.FillRectangle(b, 0, 0, Width - 1, Height - 1);
                    g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);
                }

                using (SolidBrush db = new SolidBrush(_dotColor))
                {
                    // A 7-pixel dot at (8,9) sits left of the title drawn at x=19; the value goes
                    // on a second line at y=22.
                    g.FillEllipse(db, 8, 9, 7, 7);
                }

                using (Font tf = new Font("Segoe UI", 7f, FontStyle.Bold))
                using (Font vf = new Font("Consolas", 8.5f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(MutedText))
                using (SolidBrush vb = new SolidBrush(_dotColor))
                {
                    g.DrawString(_label, tf, tb, 19, 6);
                    g.DrawString(_value, vf, vb, 8, 22);
                }
            }
        }

        /// <summary>
        /// A painted 0–100 bar with a gradient fill and the percentage centred over it.
        /// </summary>
        private sealed class TacticalProgressBar : Control
        {
            private int _value;

            public TacticalProgressBar()
            {
                DoubleBuffered = true;
            }

            public int Value
            {
                get { return _value; }
                set
                {
                    // Clamps the input, so -5 stores 0 and 150 stores 100. It repaints only when
                    // the stored value actually changes.
                    int v = Math.Max(0, Math.Min(100, value));
                    if (_value != v)
                    {
                        _value = v;
                        Invalidate();
                    }
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using (SolidBrush bg = new SolidBrush(CardInsetColor))
                {
                    g.FillRectangle(bg, 0, 0, Width - 1, Height - 1);
                }

                // The fill spans the inner width in proportion to the value: with Width 508 and
                // value 40, (506*40/100.0)=202.4 truncates to 202 pixels. A value of 0 gives 0 and
                // skips the fill.
                int fillW = (int)((Width - 2) * _value / 100.0);
                if (fillW > 0)
                {
                    Rectangle fillRect = new Rectangle(1, 1, fillW, Height - 2);
                    // The gradient always spans the full bar, so a partial fill shows only the
                    // cyan end. `Math.Max(2, …)` keeps the two gradient endpoints apart on a very
                    // narrow control.
                    using (LinearGradientBrush lgb = new LinearGradientBrush(
                        new Point(1, 0), new Point(Math.Max(2, Width - 1), 0),
                        CyanColor, AmberColor))
                    {
                        g.FillRectangle(lgb, fillRect);
                    }
                }

                using (Pen border = new Pen(BorderColor, 1))
                {
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }

                string pct = _value + "%";
                using (Font pf = new Font("Consolas", 9.5f, FontStyle.Bold))
                using (SolidBrush ptb = new SolidBrush(TextColor))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    // The text is drawn twice: first a translucent dark copy shifted 1 pixel as a
                    // shadow, then the light text on top, which keeps the percentage readable over
                    // both ends of the gradient.
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(200, BgColor)))
                    {
                        g.DrawString(pct, pf, sb, new RectangleF(1, 1, Width, Height), sf);
                    }
                    g.DrawString(pct, pf, ptb, new RectangleF(0, 0, Width, Height), sf);
                }
            }
        }
    }
}
