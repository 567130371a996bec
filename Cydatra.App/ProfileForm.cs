/*
 * A profile window that shows the signed-in account, its devices and an auto-renew switch, and
 * passes user actions to the host through events. Every state change ends in RefreshAll, which
 * pushes auto-renew state into the popover controls, rebuilds the view's texts from one
 * ProfileInputs snapshot and resizes the window to the content. Account, device and auto-renew
 * requests run on the thread pool, and their results return through OnUi, which posts them back to
 * the UI thread. The auto-renew popover is a separate borderless form, built on first open and
 * placed next to the view's billing row. A preview mode fills the same fields with sample data and
 * makes no network calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
public sealed class ProfileForm : Form
    {
        /// <summary>
        /// Design-time pixel sizes at 96 DPI; the S helper scales each one before use.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int MaxWindowHeight = 672;

        private readonly TrialApi _api;
        private readonly BillingApi _billing;
        private readonly string _clientToken;
        private readonly bool _preview;
        /// <summary>
        /// Preview only: simulates having no session, which HasSession and HasBillingSession then
        /// report.
        /// </summary>
        private bool _previewNoSession;
        private AccountState _account;
        private string _loadError;
        /// <summary>
        /// True while an account request is in flight; BeginLoadAccount checks it so that two loads
        /// never overlap.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Auto-renew state shown by the switch; null means it is not known yet, and the switch
        /// then shows off.
        /// </summary>
        private bool? _autoRenew;
        /// <summary>
        /// True while a SetAutoRenew call is in flight; further toggles are ignored and the switch
        /// is disabled until it finishes.
        /// </summary>
        private bool _autoRenewBusy;
        /// <summary>
        /// Bumped on each user toggle; an account load that began before a toggle must not
        /// overwrite the value the user just chose.
        /// </summary>
        private int _autoRenewEpoch;

        private ScrollHost _scroll;
        private Panel _content;
        private ProfileView _view;
        private int? _nextChargeRub;
        private AutoRenewPopover _autoRenewPopover;
        private Label _autoRenewTitle;
        private Label _autoRenewHint;
        private ToggleSwitch _autoRenewToggle;
        private bool _previewOpenAutoRenew;
        /// <summary>
        /// Set while the code changes the switch itself, so the CheckedChanged handler does not
        /// treat that change as a user toggle.
        /// </summary>
        private bool _suspendAutoRenew;
        private string _email;
        private AppDevicesResult _devices;
        private bool _devicesLoading;
        private bool _devicesFailed;
        private bool _supportCopied;
        private System.Windows.Forms.Timer _supportCopiedTimer;
        private string _machineName;
        private string _osName;
        private const int PopoverReopenGuardMs = 250;
        internal const bool ProfileShowsAutoRenewRow = false;

        public ProfileForm(TrialApi api, BillingApi billing, string clientToken)
            : this(api, billing, clientToken, false)
        {
        }

        public event EventHandler RenewRequested;
        public event EventHandler BindEmailRequested;
        public event EventHandler RegisterRequested;
        public event EventHandler SignOutRequested;
        public event EventHandler DevicesRequested;
        public event EventHandler PaymentsRequested;
        public event EventHandler AddDeviceRequested;

        /// <summary>
        /// Tick at which the popover was last hidden; it is read only once a popover exists.
        /// </summary>
        private int _autoRenewPopoverHiddenTick = -1073741824;
        private bool _trialOffer = true;

        /// <summary>
        /// Gathers the email and the machine details first, because Build ends in RefreshAll, which
        /// puts them on the view. Build must also run before design scaling is applied to the
        /// finished control tree.
        /// </summary>
        private ProfileForm(TrialApi api, BillingApi billing, string clientToken, bool preview)
        {
            _api = api;
            _billing = billing;
            _clientToken = clientToken;
            _preview = preview;
            _email = ReadAccountEmail();
            // Preview uses fixed machine and OS names so that its screenshots stay the same on
            // every machine.
            _machineName = preview ? "DESKTOP-7" : SafeMachineName();
            _osName = preview ? "Windows 7 Service Pack 1" : SafeOsName();
            Build();
            Dpi.ApplyDesignScale(this);
        }

        public bool TrialOffer
        {
            get { return _trialOffer; }
            set
            {
                // Skips the refresh when the value is unchanged. Before the handle exists,
                // OnLoad's RefreshAll picks up the new value.
                if (_trialOffer == value) { return; }
                _trialOffer = value;
                if (IsHandleCreated) { RefreshAll(); }
            }
        }

        public string AccountEmail
        {
            get { return _email; }
            set
            {
                // Empty input becomes null and other input is trimmed, so " a@b " is stored as
                // "a@b".
                _email = string.IsNullOrEmpty(value) ? null : value.Trim();
                RefreshAll();
            }
        }

        internal ProfileView View
        {
            get { return _view; }
        }

        /// <summary>
        /// The demo name chooses which sample state is shown, matched case-insensitively after
        /// trimming. Unknown names get the default trial account.
        /// </summary>
        internal static ProfileForm CreateForPreview(string demo)
        {
            ProfileForm form = new ProfileForm(null, null, null, true);
            string name = (demo ?? string.Empty).Trim().ToLowerInvariant();
            // The flags cascade: "active-autorenew-off" sets autoOff, autoOn and active all at
            // once, so one name gives an active plan with the popover open and auto-renew off.
            bool autoOff = name == "active-autorenew-off";
            bool autoOn = autoOff || name == "active-autorenew";
            bool active = autoOn || name == "active";
            form._previewOpenAutoRenew = autoOn || name == "autorenew";

            DateTime utc = DateTime.UtcNow;
            AccountState account = new AccountState
            {
                Status = "trial",
                DaysLeft = 2,
                DeviceLimit = 3,
                AutoRenew = true,
                SupportCode = "P-7-AAAA",
                SubUrl = name == "nokey" ? null : "https://subs.example/s/preview0000000000000000",
                ExpireAt = utc.AddDays(2).ToString("o", CultureInfo.InvariantCulture),
                TrafficLimitGb = 500,
                TrafficUsedBytes = 288000000000L,
                TrafficResetAt = utc.AddDays(2).ToString("o", CultureInfo.InvariantCulture)
            };
            // "family" and the active variants differ only in plan code, title, device limit and
            // traffic limit.
            if (active || name == "family")
            {
                bool family = name == "family";
                account.Status = "active";
                account.PlanCode = family ? "family" : "personal";
                account.PlanTitle = family ? "Семейная" : "Личная";
                account.DaysLeft = 80;
                account.DeviceLimit = family ? 10 : 2;
                account.AutoRenew = !autoOff;
                account.ExpireAt = utc.AddDays(80).ToString("o", CultureInfo.InvariantCulture);
                account.TrafficLimitGb = family ? 1000 : 500;
            }
            else if (name == "expired")
            {
                account.Status = "expired";
                account.DaysLeft = 0;
                account.ExpireAt = utc.AddDays(-6).ToString("o", CultureInfo.InvariantCulture);
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "paidentry" || name == "paidentry-off")
            {
                account.Status = "expired";
                account.DaysLeft = 0;
                account.ExpireAt = null;
                account.PlanCode = null;
                account.TrialGranted = false;
                account.TrialReason = name == "paidentry-off" ? "trial_disabled" : "trial_used";
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "suspended")
            {
                account.Status = "suspended";
                account.DaysLeft = 0;
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
            }
            else if (name == "notraffic")
            {
                account.TrafficLimitGb = null;
                account.TrafficUsedBytes = null;
                account.TrafficResetAt = null;
            }
            form._account = account;
            // These names drop the account after it is built, so the signed-out layout appears;
            // "none-paid" also hides the trial offer.
            if (name == "none" || name == "none-paid")
            {
                form._account = null;
                form._previewNoSession = true;
                form._trialOffer = name == "none";
            }
            else if (name == "loading")
            {
                form._loading = true;
            }
            else if (name == "error")
            {
                form._account = null;
                form._loadError = "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз.";
            }
            // Keeps the switch state in step with the sample account, or unknown when there is no
            // account.
            form._autoRenew = form._account == null ? (bool?)null : form._account.AutoRenew;
            bool noEmail = name == "noemail" || name == "none" || name == "none-paid";
            form._email = noEmail ? null : "ivan@example.com";
            form._devices = PreviewDevices(name);
            form._devicesFailed = name == "devices-failed";

            // Empty handlers make every On* flag true in RefreshView, so the preview shows every
            // action the view can offer.
            form.RenewRequested += delegate { };
            form.BindEmailRequested += delegate { };
            form.RegisterRequested += delegate { };
            form.SignOutRequested += delegate { };
            form.DevicesRequested += delegate { };
            form.PaymentsRequested += delegate { };
            form.AddDeviceRequested += delegate { };
            form.RefreshAll();
            return form;
        }

        // Sample devices for the preview window only: several by default,
        // five with "devices-many", none with "devices-empty".
        private static AppDevicesResult PreviewDevices(string name)
        {
            // Null here is read as a failed device fetch, and the next line sets the failure flag
            // to match.
            if (name == "devices-failed") { return null; }
            AppDevicesResult result = new AppDevicesResult();
            if (name == "devices-empty") { return result; }
            DateTime now = DateTime.UtcNow;
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "d1",
                OsName = "Windows 10",
                AppBuild = "0.5.106",
                AppOnline = false,
                LastSeenAtUtc = now.AddDays(-2)
            });
            result.Devices.Add(new AppDeviceInfo
            {
                PublicId = "d2",
                OsName = "Windows 7",
                AppBuild = "1.4.115",
                AppOnline = true,
                LastSeenAtUtc = now
            });
            if (name == "devices-many")
            {
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d3",
                    OsName = "Android",
                    AppBuild = "0.3.23",
                    AppOnline = true,
                    LastSeenAtUtc = now
                });
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d4",
                    OsName = "Windows 11",
                    AppBuild = "0.5.106",
                    LastSeenAtUtc = now.AddDays(-20)
                });
                result.Devices.Add(new AppDeviceInfo
                {
                    PublicId = "d5",
                    OsName = "Windows 8.1",
                    AppBuild = "1.4.112"
                });
            }
            return result;
        }

        /// <summary>
        /// Sets up the window chrome, creates the scroll host, title bar and view, and wires each
        /// view event either to a host event or to a local action. It ends with a first RefreshAll.
        /// That pass runs before the handle exists, so S returns unscaled sizes until OnLoad
        /// refreshes again.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — профиль";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            // The window has no system frame; the title bar and the one-pixel padding drawn in
            // OnPaint take its place.
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // Lets the form see Escape before the focused child does, so OnKeyDown can close the
            // window from anywhere.
            KeyPreview = true;

            _scroll = new ScrollHost();
            _scroll.Dock = DockStyle.Fill;
            _scroll.BackColor = Brand.Bg;
            Controls.Add(_scroll);
            _content = _scroll.Content;

            TitleBar titleBar = new TitleBar();
            titleBar.Text = "Профиль";
            titleBar.ShowMinimize = false;
            titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(titleBar);

            _view = new ProfileView(this);
            _view.Location = new Point(Pad + 6, Pad + 6);
            _view.SignOutClicked += delegate { Raise(SignOutRequested); };
            _view.CopyCodeClicked += delegate { CopySupportCode(); };
            _view.RenewClicked += delegate { Raise(RenewRequested); };
            _view.RetryClicked += delegate { BeginLoadAccount(); };
            // Signed-out: «Войти» raises the sign-in request; «Зарегистрироваться»
            // raises registration, or sign-in when no registration handler is wired.
            _view.SignInClicked += delegate { Raise(BindEmailRequested); };
            // The ?? is checked at click time, so a registration handler attached after Build is
            // still used.
            _view.RegisterClicked += delegate { Raise(RegisterRequested ?? BindEmailRequested); };
            _view.DevicesClicked += delegate { Raise(DevicesRequested); };
            _view.DevicesRetryClicked += delegate { BeginLoadDevices(); };
            _view.AddDeviceClicked += delegate { Raise(AddDeviceRequested); };
            // The billing row opens or closes the auto-renew popover; it raises no host event.
            _view.BillingClicked += delegate { ToggleAutoRenewPopover(); };
            _view.PaymentsClicked += delegate { Raise(PaymentsRequested); };
            _content.Controls.Add(_view);

            // Clears the "copied" mark 2000 ms after the last copy; it stops itself after one
            // tick.
            _supportCopiedTimer = new System.Windows.Forms.Timer();
            _supportCopiedTimer.Interval = 2000;
            _supportCopiedTimer.Tick += delegate
            {
                _supportCopiedTimer.Stop();
                _supportCopied = false;
                RefreshView();
            };

            BuildAutoRenewControls();
            RefreshAll();
        }

        private static int CardWidth()
        {
            return 540 + 12;
        }

        // ---- auto-renew popover ----

        private void BuildAutoRenewControls()
        {
            _autoRenewToggle = new ToggleSwitch();
            _autoRenewToggle.BackColor = Color.White;
            _autoRenewToggle.CheckedChanged += delegate { OnAutoRenewChanged(); };

            _autoRenewTitle = Caption("Автопродление", Rectangle.Empty,
                Brand.FontBodyBold, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _autoRenewHint = Caption(string.Empty, Rectangle.Empty,
                Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopLeft);

            // Clicking either caption flips the switch while it is enabled. That raises
            // CheckedChanged and so runs OnAutoRenewChanged as if the switch itself were clicked.
            EventHandler makeToggleClick = delegate
            {
                if (_autoRenewToggle.Enabled) { _autoRenewToggle.Checked = !_autoRenewToggle.Checked; }
            };
            _autoRenewTitle.Click += makeToggleClick;
            _autoRenewHint.Click += makeToggleClick;
        }

        private void ToggleAutoRenewPopover()
        {
            // A second click on the billing row closes an open popover.
            if (_autoRenewPopover != null && _autoRenewPopover.Visible)
            {
                _autoRenewPopover.Hide();
                return;
            }
            // The click that just auto-hid the popover (its deactivation)
            // arrives here too; without this guard it would reopen at once.
            int sinceHidden = Environment.TickCount - _autoRenewPopoverHiddenTick;
            if (_autoRenewPopover != null && sinceHidden < PopoverReopenGuardMs) { return; }
            OpenAutoRenewPopover();
        }

        /// <summary>
        /// Built on first use. Outside preview the popover hides when it loses activation; in
        /// preview it stays open so that it can be inspected.
        /// </summary>
        private void EnsureAutoRenewPopover()
        {
            if (_autoRenewPopover != null) { return; }
            _autoRenewPopover = new AutoRenewPopover();
            _autoRenewPopover.CloseOnDeactivate = !_preview;
            _autoRenewPopover.Controls.Add(_autoRenewToggle);
            _autoRenewPopover.Controls.Add(_autoRenewTitle);
            _autoRenewPopover.Controls.Add(_autoRenewHint);
            _autoRenewPopover.VisibleChanged += delegate
            {
                // Records when it hid, for ToggleAutoRenewPopover's reopen guard.
                if (_autoRenewPopover != null && !_autoRenewPopover.Visible)
                {
                    _autoRenewPopoverHiddenTick = Environment.TickCount;
                }
            };
        }

        /// <summary>
        /// Sizes the popover around its hint text. At 96 DPI: pad 14 and width 280 give inner 252;
        /// the toggle sits at x 220, the title is 196 wide, and the hint starts at y 44. An empty
        /// hint gets the 18 px minimum, so the client area is 280 × 76.
        /// </summary>
        private void LayoutAutoRenewPopover()
        {
            int pad = S(14);
            int width = S(280);
            int inner = width - pad * 2;
            int toggleW = S(46);
            int toggleH = S(26);
            _autoRenewToggle.Bounds = new Rectangle(width - pad - toggleW, pad, toggleW, toggleH);
            _autoRenewTitle.Bounds = new Rectangle(pad, pad + S(3), inner - toggleW - S(10), S(20));

            int hintTop = pad + S(30);
            Size hintSize = TextRenderer.MeasureText(_autoRenewHint.Text ?? string.Empty,
                _autoRenewHint.Font, new Size(inner, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            int hintH = Math.Max(S(18), hintSize.Height);
            _autoRenewHint.Bounds = new Rectangle(pad, hintTop, inner, hintH);

            _autoRenewPopover.ClientSize = new Size(S(280), hintTop + hintH + pad);
        }

        /// <summary>
        /// The order matters: the hint text is set first because the layout measures it, and the
        /// layout runs before placement because placement uses the final size.
        /// </summary>
        private void OpenAutoRenewPopover()
        {
            EnsureAutoRenewPopover();
            RefreshAutoRenew(null);
            LayoutAutoRenewPopover();
            PlaceAutoRenewPopover();
            // Showing with an owner keeps the popover above the profile window. When the form is
            // hosted inside another form, that top-level form is the owner.
            Form owner = TopLevel ? (Form)this : this.TopLevelControl as Form;
            if (owner != null)
            {
                _autoRenewPopover.Show(owner);
            }
            else
            {
                _autoRenewPopover.Show();
            }
        }

        private void RelayoutAutoRenewPopover()
        {
            // Only relayouts a popover that is open; the others are laid out again when they open.
            if (_autoRenewPopover == null || !_autoRenewPopover.Visible) { return; }
            LayoutAutoRenewPopover();
            PlaceAutoRenewPopover();
        }

        // Keep the popover on the monitor that owns the window, clamped
        // inside that screen's work area.
        private void PlaceAutoRenewPopover()
        {
            if (_autoRenewPopover == null || _view == null) { return; }
            // The anchor comes from the view in screen coordinates. The work area is that of the
            // monitor the view is on.
            Rectangle anchor = _view.RectangleToScreen(_view.PopoverAnchorBounds);
            Rectangle workingArea = Screen.FromControl(_view).WorkingArea;
            Form owner = TopLevel ? (Form)this : this.TopLevelControl as Form;
            Rectangle window = owner == null ? Rectangle.Empty : owner.Bounds;
            Rectangle area = AutoRenewPopoverArea(workingArea, window, _autoRenewPopover.Size);
            _autoRenewPopover.Location = AutoRenewPopoverLocation(anchor, _autoRenewPopover.Size, area, S(6));
        }

        // The clamp area is the display the window overlaps, but only
        // when the popover fits on that overlap; a sliver left on one screen
        // by a monitor-straddling window must not trap the popover there.
        internal static Rectangle AutoRenewPopoverArea(Rectangle workingArea, Rectangle window, Size popover)
        {
            Rectangle overlap = Rectangle.Intersect(workingArea, window);
            if (overlap.Width < popover.Width || overlap.Height < popover.Height)
            {
                return workingArea;
            }
            return overlap;
        }

        /// <summary>
        /// Public entry for the host. It does nothing before the handle exists or while the popover
        /// is already open, and it scrolls the billing row into view before placing the popover
        /// against it.
        /// </summary>
        public void ShowAutoRenew()
        {
            if (IsDisposed || !IsHandleCreated) { return; }
            if (_autoRenewPopover != null && _autoRenewPopover.Visible) { return; }
            RevealBillingRow();
            OpenAutoRenewPopover();
        }

        // The billing row may sit below the window's fold: scroll it into
        // the client area before the popover is placed against it.
        private void RevealBillingRow()
        {
            Rectangle row = _view.BillingRowBounds;
            // A zero width means the view has no billing row in its current layout, so there is
            // nothing to scroll to.
            if (row.Width <= 0) { return; }
            // Row bounds are relative to the view, so the view's top is added to turn them into
            // content coordinates.
            _scroll.ScrollIntoView(_view.Top + row.Top, _view.Top + row.Bottom);
        }

        public bool AutoRenewPopoverVisible
        {
            get { return _autoRenewPopover != null && _autoRenewPopover.Visible; }
        }

        // The switch opens below its anchor, or above it when there is no
        // room below — within the given work area either way.
        public static Point AutoRenewPopoverLocation(Rectangle anchorScreen, Size popover, Rectangle workingArea, int gap)
        {
            int x = anchorScreen.Right - popover.Width;
            // A right-edge clamp followed by a left-edge clamp means that a popover wider than the
            // area ends up at the area's left edge.
            if (x + popover.Width > workingArea.Right) { x = workingArea.Right - popover.Width; }
            if (x < workingArea.Left) { x = workingArea.Left; }
            int y = anchorScreen.Bottom + gap;
            if (y + popover.Height > workingArea.Bottom)
            {
                int above = anchorScreen.Top - gap - popover.Height;
                y = above >= workingArea.Top
                    ? above
                    : Math.Max(workingArea.Top, workingArea.Bottom - popover.Height);
            }
            return new Point(x, y);
        }

        /// <summary>
        /// The order matters: the switch state first, then the view texts, then layout, because
        /// layout sizes the view from the texts just applied.
        /// </summary>
        private void RefreshAll()
        {
            RefreshAutoRenew(null);
            RefreshView();
            LayoutContent();
        }

        /// <summary>
        /// All view text comes from one snapshot of the form's fields. Each On* flag records
        /// whether the host has attached a handler, which decides whether that action is shown.
        /// </summary>
        private void RefreshView()
        {
            if (_view == null) { return; }
            _view.Apply(ProfileTileTexts.Build(new ProfileInputs
            {
                Account = _account,
                Email = _email,
                HasSession = HasSession(),
                Loading = _loading,
                LoadError = _loadError,
                TrialOffer = _trialOffer,
                BillingAvailable = HasBillingSession(),
                Devices = _devices,
                DevicesLoading = _devicesLoading,
                DevicesFailed = _devicesFailed,
                SupportCopied = _supportCopied,
                MachineName = _machineName,
                OsName = _osName,
                AutoRenewRow = AutoRenewRowText(),
                NowLocal = DateTime.Now,
                OnRenew = RenewRequested != null,
                OnBindEmail = BindEmailRequested != null,
                OnSignOut = SignOutRequested != null,
                OnDevices = DevicesRequested != null,
                OnPayments = PaymentsRequested != null,
                OnAddDevice = AddDeviceRequested != null
            }));
            _view.Invalidate();
        }

        /// <summary>
        /// Outside preview, a non-empty client token counts as a session.
        /// </summary>
        private bool HasSession()
        {
            if (!_preview)
            {
                return !string.IsNullOrEmpty(_clientToken);
            }
            return !_previewNoSession;
        }

        /// <summary>
        /// Billing also needs a BillingApi instance, so a session without one cannot change
        /// auto-renew.
        /// </summary>
        private bool HasBillingSession()
        {
            if (!_preview)
            {
                return _billing != null && !string.IsNullOrEmpty(_clientToken);
            }
            return !_previewNoSession;
        }

        /// <summary>
        /// Syncs the switch and captions with the current state. A non-null error replaces the hint
        /// with red text and skips the usual colours and cursors.
        /// </summary>
        private void RefreshAutoRenew(string error)
        {
            bool available = HasBillingSession();
            // The suspend flag brackets the Checked assignment, so this programmatic change does
            // not start a network call.
            _suspendAutoRenew = true;
            _autoRenewToggle.Checked = _autoRenew.HasValue && _autoRenew.Value;
            _suspendAutoRenew = false;
            _autoRenewToggle.Enabled = available && !_autoRenewBusy && !_loading;

            if (error != null)
            {
                _autoRenewHint.Text = error;
                _autoRenewHint.ForeColor = Brand.Danger;
                _autoRenewTitle.ForeColor = Brand.Text;
                RelayoutAutoRenewPopover();
                return;
            }
            // Hint priority: saving, then unavailable, then loading, then unknown state, then on
            // or off. The on state shows no hint.
            if (_autoRenewBusy) { _autoRenewHint.Text = "Сохраняем…"; }
            else if (!available) { _autoRenewHint.Text = "Станет доступно после активации подписки"; }
            else if (_loading) { _autoRenewHint.Text = "Проверяем…"; }
            else if (!_autoRenew.HasValue) { _autoRenewHint.Text = "Выбрано при оплате — переключите, чтобы изменить"; }
            else { _autoRenewHint.Text = _autoRenew.Value ? string.Empty : "Продлевать нужно вручную"; }

            _autoRenewHint.ForeColor = available ? Brand.TextMuted : Brand.TextSubtle;
            _autoRenewTitle.ForeColor = available ? Brand.Text : Brand.TextFaint;
            _autoRenewTitle.Cursor = available ? Cursors.Hand : Cursors.Default;
            _autoRenewHint.Cursor = _autoRenewTitle.Cursor;
            RelayoutAutoRenewPopover();
        }

        // The standalone Автопродление tile row is retired: the billing row
        // opens this same switch instead.

        private string AutoRenewRowText()
        {
            return string.Empty;
        }

        /// <summary>
        /// Applies a toggle at once and rolls it back if the server rejects it. The previous value
        /// is captured so that a failure can restore it, and the epoch bump stops an account load
        /// already in flight from overwriting the new value.
        /// </summary>
        private void OnAutoRenewChanged()
        {
            if (_suspendAutoRenew || _autoRenewBusy) { return; }
            bool value = _autoRenewToggle.Checked;
            // Without billing or a token, the state is only kept locally. Outside preview the hint
            // then explains that no account exists yet.
            if (_preview || _billing == null || string.IsNullOrEmpty(_clientToken))
            {
                // Preview or no session: keep the state locally, no network call.
                _autoRenew = value;
                RefreshAutoRenew(_preview ? null : "Сначала подключитесь — аккаунт ещё не создан.");
                return;
            }

            bool? previous = _autoRenew;
            _autoRenew = value;
            _autoRenewBusy = true;
            _autoRenewEpoch++;
            RefreshAutoRenew(null);
            // _billing and _clientToken are readonly, so the worker reads the same values the
            // check above saw.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    _billing.SetAutoRenew(_clientToken, value);
                    AppLog.Write("autorenew " + (value ? "on" : "off"));
                }
                catch (Exception ex)
                {
                    error = AutoRenewErrorText(ex);
                }
                string captured = error;
                // Back on the UI thread: clears busy, restores the earlier value on error and
                // redraws everything. The view's billing row may depend on the auto-renew state.
                OnUi(delegate
                {
                    _autoRenewBusy = false;
                    if (captured != null) { _autoRenew = previous; }
                    RefreshAutoRenew(captured);
                    RefreshView();
                    LayoutContent();
                });
            });
        }

        /// <summary>
        /// Known server codes get specific texts; every other error falls back to the shared
        /// message mapping.
        /// </summary>
        private static string AutoRenewErrorText(Exception error)
        {
            ApiException api = error as ApiException;
            if (api != null)
            {
                switch (api.Code)
                {
                    case "no_card": return "Нужна сохранённая карта: оплатите с включённым автопродлением";
                    case "recurrents_disabled": return "Автопродление пока недоступно — продлевайте вручную";
                    case "sub_not_found": return "Автопродление появится после оформления подписки";
                }
            }
            return AuthApi.ErrorMessage(error);
        }

        /// <summary>
        /// Copies the support code and marks it "copied" for two seconds. Nothing happens without a
        /// code. Preview skips the clipboard but still shows the mark.
        /// </summary>
        private void CopySupportCode()
        {
            string code = _account == null ? null : _account.SupportCode;
            if (string.IsNullOrEmpty(code)) { return; }
            if (!_preview)
            {
                try
                {
                    // Text only.
                    Clipboard.SetText(code);
                }
                catch (Exception ex)
                {
                    // A clipboard the OS refuses to hand over must not throw
                    // up into the click handler.
                    AppLog.Write("support_code_copy_fail " + ex.Message);
                    return;
                }
            }
            _supportCopied = true;
            // Stop before Start restarts the countdown, so a repeated copy keeps the mark for a
            // full two seconds from the last click.
            _supportCopiedTimer.Stop();
            _supportCopiedTimer.Start();
            RefreshView();
        }

        /// <summary>
        /// Returns the value unscaled until the handle exists; RefreshAll in OnLoad redoes the
        /// layout with scaled values.
        /// </summary>
        private int S(int value)
        {
            if (!IsHandleCreated) { return value; }
            return Dpi.Scale(this, value);
        }

        /// <summary>
        /// Fits the card to the content and the window to the card, up to a height cap. At 96 DPI
        /// the card is 552 − 12 = 540 wide at x 22, y 22. If Arrange returns 400, the content is 22
        /// + 400 + 6 + 16 = 444 high and the window 44 + 444 + 2 = 490. A taller card is capped at
        /// 672 and the scroll host scrolls the rest.
        /// </summary>
        private void LayoutContent()
        {
            if (_view == null) { return; }
            int cardX = 6;
            int cardW = S(CardWidth()) - cardX * 2;
            int top = S(Pad) + cardX;
            _view.SetBounds(S(Pad) + cardX, top, cardW, _view.Height);
            int cardBottom = _view.Arrange(cardW);
            int contentHeight = top + cardBottom + cardX + S(Pad);
            _scroll.SetContentHeight(contentHeight);
            int titleH = S(44);
            int heightNeeded = titleH + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, heightNeeded));
            // The content height changed, so an open popover follows its row to the new position.
            if (_autoRenewPopover != null && _autoRenewPopover.Visible)
            {
                RevealBillingRow();
                PlaceAutoRenewPopover();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel scrolls the content only while the cursor is over the scroll host and the
            // host uses the delta; otherwise normal handling runs.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Refreshes again now that the handle exists, so that S returns DPI-scaled sizes. The
            // window is then fitted to the work area with an 8 px margin.
            RefreshAll();
            WindowFit.FitToWorkArea(this, 8);
            // Network loads start only outside preview, after the window is ready to receive their
            // results.
            if (!_preview)
            {
                BeginLoadAccount();
                BeginLoadDevices();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_previewOpenAutoRenew)
            {
                // The preview asked for the popover: open it once the
                // profile has settled.
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) { ShowAutoRenew(); } });
            }
        }

        /// <summary>
        /// The timer and the auto-renew controls are not in the form's control tree, so they need
        /// disposing here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_supportCopiedTimer != null)
                {
                    _supportCopiedTimer.Dispose();
                    _supportCopiedTimer = null;
                }
                if (_autoRenewPopover != null)
                {
                    // The popover owns both child controls: one Dispose.
                    _autoRenewPopover.Dispose();
                    _autoRenewPopover = null;
                }
                else
                {
                    // Popover never built: the toggle and the captions still
                    // live as private fields, so own their teardown here.
                    if (_autoRenewToggle != null) { _autoRenewToggle.Dispose(); }
                    if (_autoRenewTitle != null) { _autoRenewTitle.Dispose(); }
                    if (_autoRenewHint != null) { _autoRenewHint.Dispose(); }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads the account and, for active plans, the next charge. With no API or token it shows
        /// the signed-out state instead. The epoch is read before the request, so a toggle made
        /// meanwhile wins over the server's value.
        /// </summary>
        private void BeginLoadAccount()
        {
            if (_preview || _loading) { return; }
            if (_api == null || string.IsNullOrEmpty(_clientToken))
            {
                _account = null;
                _loadError = null;
                RefreshAll();
                return;
            }
            _loading = true;
            _loadError = null;
            int epoch = _autoRenewEpoch;
            RefreshAll();
            BillingApi billing = _billing;
            ThreadPool.QueueUserWorkItem(delegate
            {
                AccountState account = null;
                string error = null;
                int? charge = null;
                try { account = _api.GetMe(_clientToken); }
                catch (Exception ex) { error = AuthApi.ErrorMessage(ex); }
                // Billing is asked only for active accounts. A failure there is only logged and
                // leaves the charge null; it does not count as a load error.
                if (account != null && billing != null && string.Equals(account.Status, "active", StringComparison.Ordinal))
                {
                    try
                    {
                        BillingInfo info = billing.GetBilling(_clientToken);
                        charge = info == null ? (int?)null : info.NextChargeRub;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("billing_fetch_fail " + ex.GetType().Name);
                    }
                }
                AccountState captured = account;
                string capturedError = error;
                int? capturedCharge = charge;
                OnUi(delegate
                {
                    _loading = false;
                    _account = captured;
                    _loadError = capturedError;
                    _nextChargeRub = capturedCharge;
                    // Takes the server's auto-renew value only when no toggle happened during the
                    // load and none is being saved.
                    if (captured != null && epoch == _autoRenewEpoch && !_autoRenewBusy)
                    {
                        _autoRenew = captured.AutoRenew;
                    }
                    RefreshAll();
                });
            });
        }

        // Devices are fetched once per window open, only for the devices-list
        // layout and when the host handles the devices request.
        private void BeginLoadDevices()
        {
            // Device loading needs a real session, no load in flight, the devices-list layout, an
            // open devices section and a host handler for DevicesRequested.
            if (_preview || _devicesLoading || _api == null || string.IsNullOrEmpty(_clientToken)) { return; }
            bool hasEmail = !string.IsNullOrEmpty(_email);
            ProfileLayoutKind requested = ProfileTileTexts.LayoutFor(hasEmail, HasSession());
            if (requested != ProfileLayoutKind.DevicesList
                || !AccountDevicesGate.SectionAvailable(hasEmail, HasSession())
                || DevicesRequested == null)
            {
                return;
            }
            _devicesLoading = true;
            _devicesFailed = false;
            RefreshAll();
            TrialApi api = _api;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                AppDevicesResult result = null;
                try { result = api.GetAppDevices(token); }
                catch (Exception ex)
                {
                    ApiException api2 = ex as ApiException;
                    AppLog.Write("profile_devices_fail " + (api2 != null && api2.StatusCode > 0 ? api2.StatusCode.ToString(CultureInfo.InvariantCulture) : ex.GetType().Name));
                }
                AppDevicesResult captured = result;
                OnUi(delegate
                {
                    _devicesLoading = false;
                    // A failure keeps the last device list and sets the failure flag, which the
                    // view can offer a retry for.
                    if (captured != null) { _devices = captured; _devicesFailed = false; }
                    else { _devicesFailed = true; }
                    RefreshAll();
                });
            });
        }

        /// <summary>
        /// Posts work to the UI thread and drops it when the form is gone. The catches cover a
        /// handle destroyed between the check and BeginInvoke.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated) { return; }
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        /// <summary>
        /// A settings read that throws is treated the same as no email.
        /// </summary>
        private static string ReadAccountEmail()
        {
            try
            {
                string email = AppSettings.AccountEmail;
                return string.IsNullOrEmpty(email) ? null : email;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SafeMachineName()
        {
            try { return Environment.MachineName; }
            catch (Exception) { return string.Empty; }
        }

        private static string SafeOsName()
        {
            try { return AppSettings.OsDescription; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Labels built with mnemonics off, so an ampersand in the text is shown as written.
        /// </summary>
        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = false;
            label.Bounds = bounds;
            label.Font = font;
            label.ForeColor = fore;
            label.BackColor = back;
            label.TextAlign = align;
            label.UseMnemonic = false;
            return label;
        }

        /// <summary>
        /// Escape closes the window from any focused child, because KeyPreview is on.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        /// <summary>
        /// Draws a one-pixel outline in the one-pixel form padding, but only when the form is its
        /// own top-level window.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (TopLevel == false) { return; }
            using (Pen outline = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(outline, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Borderless rounded popup that hides on Escape and, by default, when it loses activation.
        /// Hiding keeps it alive, so it can be shown again with the same controls.
        /// </summary>
        private sealed class AutoRenewPopover : Form
        {
            private int _radius = 12;

            public AutoRenewPopover()
            {
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                MinimizeBox = false;
                MaximizeBox = false;
                KeyPreview = true;
                DoubleBuffered = true;
                BackColor = Brand.Surface;
                Font = Brand.FontBody;
                CloseOnDeactivate = true;
            }

            public bool CloseOnDeactivate { get; set; }

            protected override void OnDeactivate(EventArgs e)
            {
                base.OnDeactivate(e);
                if (CloseOnDeactivate) { Hide(); }
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    Hide();
                }
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                // The Region clips the window to a rounded shape of the current size and is
                // rebuilt on every resize. Zero sizes are skipped.
                if (Width > 0 && Height > 0)
                {
                    using (GraphicsPath path = Brand.RoundedRect(new RectangleF(0, 0, Width, Height), _radius))
                    {
                        Region = new Region(path);
                    }
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(Brand.Surface);
                // The half-pixel inset places a one-pixel stroke on whole pixels inside the
                // clipped region.
                RectangleF bounds = new RectangleF(0.5F, 0.5F, Width - 1, Height - 1);
                Brand.StrokeRounded(g, bounds, _radius, Brand.BorderStrong, 1F);
            }
        }
    }
}
