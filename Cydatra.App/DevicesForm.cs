/*
 * Shows a borderless dialog listing the account's app devices in one card and, when the feature
 * allows, VPN device slots with unlink buttons in a second card below it. BeginLoad fetches data
 * on a thread-pool thread and hands the results back through OnUi, which stores them in fields.
 * LayoutContent then rebuilds every dynamic row from those fields, so each state change is
 * followed by a LayoutContent call. Unlinks go through RunUnlink, whose busy flag disables the
 * slot buttons until it reloads on success or shows the error in the slot hint. Preview mode skips
 * the network and lays out canned data, and DeviceTexts turns device records into display strings
 * with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed class DevicesForm : Form
    {
        /// <summary>
        /// Layout sizes are in design pixels at 96 DPI; S() converts them to device pixels once the
        /// window handle exists.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        /// <summary>
        /// CardInset is both the inner margin of each card and, doubled, the amount taken off the
        /// card width to get the row width.
        /// </summary>
        private const int CardInset = 22;
        /// <summary>
        /// Besides the device row height, RowHeight serves as the right margin for status and
        /// heading labels and as the extra client height added above the content in LayoutContent.
        /// </summary>
        private const int RowHeight = 44;
        private const int RowGap = 10;

        private readonly TrialApi _api;
        private readonly string _clientToken;
        private readonly bool _hasEmail;
        /// <summary>
        /// Set only through CreateForPreview; while true, BeginLoad does nothing and no API call is
        /// made.
        /// </summary>
        private readonly bool _preview;

        private ScrollHost _scroll;
        private Panel _content;
        private Card _card;
        private Label _statusLabel;
        private FlatButton _retryButton;
        private Card _slotsCard;
        private Label _slotsHint;
        private FlatButton _unlinkAllButton;
        private const string SlotsHintText = "Отвяжите устройство, чтобы освободить слот для нового — слот освободится сразу.";

        /// <summary>
        /// Latest fetched results; they persist across failed reloads, because the error branch of
        /// BeginLoad does not clear them.
        /// </summary>
        private AppDevicesResult _devices;
        private VpnDevicesResult _slots;
        /// <summary>
        /// LayoutContent checks these states in priority order: loading, then _loadError, then
        /// _notice, then the empty list, then the device rows.
        /// </summary>
        private string _loadError;
        private string _notice;
        /// <summary>
        /// Guards against overlapping fetches: BeginLoad returns early while it is set, so repeated
        /// Retry clicks start only one request.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// While set, unlink requests are ignored and rebuilt slot buttons are created disabled.
        /// </summary>
        private bool _unlinkBusy;

        public DevicesForm(TrialApi api, string clientToken, bool hasEmail)
            : this(api, clientToken, hasEmail, false)
        {
        }

        /// <summary>
        /// Fields are assigned before Build, because Build ends with a LayoutContent pass that
        /// reads them.
        /// </summary>
        private DevicesForm(TrialApi api, string clientToken, bool hasEmail, bool preview)
        {
            _api = api;
            _clientToken = clientToken;
            _hasEmail = hasEmail;
            _preview = preview;

            Build();

            Ui.Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Null API and token plus preview=true keep this instance offline. Any demo value other
        /// than "empty" (compared case-insensitively, null included) yields two sample devices. The
        /// data is set after the constructor's layout pass, so OnLoad lays out again to show it.
        /// </summary>
        internal static DevicesForm CreateForPreview(string demo)
        {
            var form = new DevicesForm(null, null, true, true);
            if (string.Equals(demo, "empty", StringComparison.OrdinalIgnoreCase))
            {
                // The empty collection initializer adds no entries, so the list is left as
                // AppDevicesResult creates it.
                form._devices = new AppDevicesResult { Devices = { } };
            }
            else
            {
                form._devices = new AppDevicesResult
                {
                    Devices =
                    {
                        new AppDeviceInfo { PublicId = "pd_1", OsName = "Windows 7", AppBuild = "1.4.30", AppOnline = true },
                        new AppDeviceInfo { PublicId = "pd_2", OsName = "Windows 10", AppBuild = "0.5.37", AppOnline = false, LastSeenAtUtc = DateTime.UtcNow.AddDays(-5) },
                    },
                };
            }

            return form;
        }

        /// <summary>
        /// Holds only the per-device controls added to _card, so LayoutContent can remove and
        /// dispose them before each rebuild. The status label and retry button are permanent and
        /// not listed here.
        /// </summary>
        private readonly List<Control> _rows = new List<Control>();
        /// <summary>
        /// The same for the slots card; the heading, hint and "unlink all" button are permanent and
        /// not tracked.
        /// </summary>
        private readonly List<Control> _slotRows = new List<Control>();

        private void Build()
        {
            Text = "Cydatra — мои устройства";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding keeps docked children off the outer edge, where OnPaint draws
            // the border.
            Padding = new Padding(1);
            // Lets the form see Escape in OnKeyDown even when a child control has focus.
            KeyPreview = true;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            var titleBar = new TitleBar { Text = "Мои устройства", ShowMinimize = false };
            titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(titleBar);

            // At design size this gives 600 - 2 - 32 = 566 pixels.
            int cardWidth = WindowWidth - Padding.Horizontal - Pad * 2;

            _card = new Card { Location = new Point(Pad, Pad), Width = cardWidth, Height = 120 };
            _content.Controls.Add(_card);

            _statusLabel = Caption(string.Empty, new Rectangle(CardInset, CardInset, cardWidth - RowHeight, 36),
                Brand.FontBody, Brand.TextMuted, Color.White, ContentAlignment.TopLeft);
            _card.Controls.Add(_statusLabel);

            _retryButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Повторить",
                Bounds = new Rectangle(CardInset, 64, 112, 32),
                BackColor = Color.White,
                Visible = false,
            };
            // A click during an active load is ignored by BeginLoad's _loading check.
            _retryButton.Click += delegate { BeginLoad(); };
            _card.Controls.Add(_retryButton);

            // Top is a placeholder; LayoutSlots positions the card under the device card on every
            // layout.
            _slotsCard = new Card { Location = new Point(Pad, 0), Width = cardWidth, Height = 120, Visible = false };
            _content.Controls.Add(_slotsCard);

            _slotsCard.Controls.Add(Heading("Слоты устройств", CardInset, CardInset, cardWidth - RowHeight, Brand.Text, Color.White));

            _slotsHint = Caption(SlotsHintText, new Rectangle(CardInset, 46, cardWidth - RowHeight, 18),
                Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _slotsCard.Controls.Add(_slotsHint);

            _unlinkAllButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Отвязать все",
                Bounds = new Rectangle(CardInset, 70, 140, 32),
                BackColor = Color.White,
                Visible = false,
            };
            _unlinkAllButton.Click += delegate { UnlinkAll(); };
            _slotsCard.Controls.Add(_unlinkAllButton);

            // This first pass runs with no data and before the handle exists, so it shows the
            // empty-list message at unscaled sizes.
            LayoutContent();
        }

        private void LayoutContent()
        {
            // Width comes from the live control rather than the constant, so it reflects any DPI
            // scaling already applied. Unscaled, innerWidth is 566 - 44 = 522.
            int cardWidth = _card.Width;
            int innerWidth = cardWidth - S(CardInset) * 2;

            // Old rows are disposed as well as removed, because each rebuild creates fresh labels
            // and leaving them would leak handles.
            for (int i = 0; i < _rows.Count; i++)
            {
                _card.Controls.Remove(_rows[i]);
                _rows[i].Dispose();
            }

            _rows.Clear();

            int y = S(CardInset);
            var devices = _devices == null ? null : _devices.Devices;

            if (_loading)
            {
                _statusLabel.ForeColor = Brand.TextMuted;
                _statusLabel.Text = "Загружаем список устройств…";
                _statusLabel.Visible = true;
                _retryButton.Visible = false;
                y += S(36);
            }
            else if (_loadError != null)
            {
                _statusLabel.ForeColor = Brand.Danger;
                _statusLabel.Text = _loadError;
                _statusLabel.Visible = true;
                // The retry button sits 42 pixels below the status text, and y advances 82 to
                // clear its 32-pixel height plus a margin.
                _retryButton.Top = y + S(42);
                _retryButton.Visible = true;
                y += S(82);
            }
            else if (_notice != null)
            {
                _statusLabel.ForeColor = Brand.TextMuted;
                _statusLabel.Text = _notice;
                _statusLabel.Visible = true;
                _retryButton.Visible = false;
                y += S(36);
            }
            else if (devices == null || devices.Count == 0)
            {
                _statusLabel.ForeColor = Brand.TextMuted;
                _statusLabel.Text = "Пока нет данных об устройствах";
                _statusLabel.Visible = true;
                _retryButton.Visible = false;
                y += S(36);
            }
            else
            {
                _statusLabel.Visible = false;
                _retryButton.Visible = false;

                for (int i = 0; i < devices.Count; i++)
                {
                    y = AddDeviceRow(devices[i], y, innerWidth);
                    // The gap goes only between rows, not after the last one.
                    if (i < devices.Count - 1)
                    {
                        y += S(RowGap);
                    }
                }

                // Adds a note that the list is incomplete. The note is tracked in _rows so the
                // next rebuild removes it.
                if (_devices.Truncated)
                {
                    var note = Caption("Показаны не все устройства", new Rectangle(S(CardInset), y + S(6), innerWidth, S(18)),
                        Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
                    _card.Controls.Add(note);
                    _rows.Add(note);
                    y += S(24);
                }
            }

            _card.Height = y + S(CardInset);

            // The slot card is placed below the device card; LayoutSlots returns its bottom, or
            // the same value when the section is hidden.
            int contentBottom = S(Pad) + _card.Height;
            contentBottom = LayoutSlots(contentBottom, cardWidth, innerWidth);

            int wanted = contentBottom + S(Pad);

            _scroll.SetContentHeight(wanted);

            // Width stays fixed, and height fits the content. For the empty state at 96 DPI: y =
            // 22 + 36 = 58, card height 80, contentBottom 16 + 80 = 96, wanted 112, client height
            // 44 + 112 + 2 = 158.
            ClientSize = new Size(S(WindowWidth), S(RowHeight) + wanted + Padding.Vertical);
        }

        /// <summary>
        /// Lays out one device: bold title on the left, status text right-aligned, and an optional
        /// version line underneath. It returns the y where the next row starts.
        /// </summary>
        private int AddDeviceRow(AppDeviceInfo device, int y, int innerWidth)
        {
            string trailing = DeviceTexts.OnlineText(device);
            // The measured status width is converted back to layout units and given 6 pixels of
            // slack. It is capped at half the row so the title always keeps at least the other
            // half minus an 8-pixel gap.
            int trailingWidth = Math.Min(innerWidth / 2,
                Dpi.ToLayout(this, TextRenderer.MeasureText(trailing, Brand.FontSmall, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width) + S(6));

            var title = Caption(DeviceTexts.TitleLine(device), new Rectangle(S(CardInset), y, innerWidth - trailingWidth - S(8), S(20)),
                Brand.FontBodyBold, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _card.Controls.Add(title);
            _rows.Add(title);

            var online = Caption(trailing, new Rectangle(S(CardInset) + innerWidth - trailingWidth, y, trailingWidth, S(20)),
                Brand.FontSmall, device.AppOnline ? Brand.Success : Brand.TextSubtle, Color.White, ContentAlignment.MiddleRight);
            _card.Controls.Add(online);
            _rows.Add(online);

            string sub = DeviceTexts.SubLine(device);
            if (sub.Length > 0)
            {
                var subLabel = Caption(sub, new Rectangle(S(CardInset), y + S(20), innerWidth, S(18)),
                    Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
                _card.Controls.Add(subLabel);
                _rows.Add(subLabel);
            }

            // A row with a version line is 44 tall; without one it is 44 - 18 = 26, so rows
            // without a build shrink.
            return y + S(RowHeight - (sub.Length > 0 ? 0 : 18));
        }

        /// <summary>
        /// Rebuilds the slot rows inside _slotsCard and returns the card's bottom edge. When the
        /// section is hidden it returns top unchanged, so the window shrinks to the device card.
        /// </summary>
        private int LayoutSlots(int top, int cardWidth, int innerWidth)
        {
            for (int i = 0; i < _slotRows.Count; i++)
            {
                _slotsCard.Controls.Remove(_slotRows[i]);
                _slotRows[i].Dispose();
            }

            _slotRows.Clear();

            bool visible = VpnDevicesFeature.SectionVisible(VpnDevicesFeature.UnlinkEnabled, _slots);
            _slotsCard.Visible = visible;
            if (!visible)
            {
                return top;
            }

            // Rows start at 70, below the heading at 22 and the hint line at 46–64.
            int y = S(70);
            var slots = _slots.Devices;

            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                int buttonWidth = S(100);
                var title = Caption(DeviceTexts.SlotTitle(slot), new Rectangle(S(CardInset), y + S(4), innerWidth - buttonWidth - S(8), S(20)),
                    Brand.FontBody, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
                _slotsCard.Controls.Add(title);
                _slotRows.Add(title);

                var button = new FlatButton
                {
                    Kind = FlatButtonKind.Secondary,
                    Text = "Отвязать",
                    Bounds = new Rectangle(S(CardInset) + innerWidth - buttonWidth, y, buttonWidth, S(30)),
                    BackColor = Color.White,
                    Enabled = !_unlinkBusy,
                };
                // Copies the id into a per-iteration local so each button's handler unlinks its
                // own slot.
                string publicId = slot.PublicId;
                button.Click += delegate { UnlinkOne(publicId); };
                _slotsCard.Controls.Add(button);
                _slotRows.Add(button);

                // Each slot takes 38 pixels: the 30-pixel button plus an 8-pixel gap.
                y += S(38);
            }

            // The bulk button appears only with two or more slots. For two slots, y = 70 + 76 =
            // 146, then 182 with the button, and the card height is 182 + 22 = 204.
            bool showAll = slots.Count > 1;
            _unlinkAllButton.Visible = showAll;
            _unlinkAllButton.Enabled = !_unlinkBusy;
            if (showAll)
            {
                _unlinkAllButton.Top = y + S(4);
                _unlinkAllButton.Left = S(CardInset);
                y += S(36);
            }

            _slotsCard.Height = y + S(CardInset);
            _slotsCard.Top = top + S(12);

            return _slotsCard.Top + _slotsCard.Height;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The window is fitted before loading starts; in preview mode the extra layout pass
            // shows the sample data now that S() scales.
            WindowFit.FitToWorkArea(this, 8);
            if (_preview)
            {
                LayoutContent();
                return;
            }

            BeginLoad();
        }

        private void BeginLoad()
        {
            if (_preview || _loading)
            {
                return;
            }

            // A missing API or token is passed to the gate as "no token" instead of failing later
            // in the worker.
            bool hasToken = _api != null && !string.IsNullOrEmpty(_clientToken);
            if (!AccountDevicesGate.SectionAvailable(_hasEmail, hasToken))
            {
                // Data and errors are cleared so the notice branch of LayoutContent wins. The
                // notice text depends on whether an email is known.
                _devices = null;
                _slots = null;
                _loadError = null;
                _notice = _hasEmail
                    ? "Подключитесь один раз — аккаунт и список устройств появятся сами."
                    : "Войдите, чтобы управлять устройствами";
                LayoutContent();
                return;
            }

            // The flag is set and the layout redrawn before queuing work, so the loading text
            // shows at once and a second call returns early.
            _loading = true;
            _loadError = null;
            _notice = null;
            LayoutContent();

            var api = _api;
            var token = _clientToken;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AppDevicesResult capturedDevices = null;
                VpnDevicesResult capturedSlots = null;
                string capturedError = null;
                try
                {
                    // A failure here becomes the shown error. A failure in the nested slot fetch
                    // is only logged and leaves the slot list null while the device list still
                    // shows.
                    capturedDevices = api.GetAppDevices(token);
                    if (VpnDevicesFeature.UnlinkEnabled)
                    {
                        try
                        {
                            capturedSlots = api.GetVpnDevices(token);
                        }
                        catch (Exception slotsError)
                        {
                            AppLog.Write("vpn_devices_fetch_fail " + slotsError.GetType().Name);
                        }
                    }
                }
                catch (Exception)
                {
                    capturedError = "Не удалось загрузить список устройств";
                }

                // Results are applied on the UI thread. On error the previous _devices and _slots
                // are kept; the device card shows the error, and the slot card is still built from
                // the old slot list.
                OnUi(() =>
                {
                    _loading = false;
                    if (capturedError != null)
                    {
                        _loadError = capturedError;
                    }
                    else
                    {
                        _loadError = null;
                        _devices = capturedDevices;
                        _slots = capturedSlots;
                    }

                    LayoutContent();
                });
            });
        }

        /// <summary>
        /// Returns quietly when busy or offline. The confirmation defaults to the second button
        /// (No), so pressing Enter does not unlink.
        /// </summary>
        private void UnlinkOne(string publicId)
        {
            if (_unlinkBusy || _api == null || string.IsNullOrEmpty(_clientToken))
            {
                return;
            }

            var confirm = MessageBox.Show(this,
                "Слот освободится сразу, но устройство сможет подключиться заново и снова занять слот. Отвязать?",
                "Cydatra", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            RunUnlink(() => _api.UnlinkVpnDevice(_clientToken, publicId));
        }

        private void UnlinkAll()
        {
            if (_unlinkBusy || _api == null || string.IsNullOrEmpty(_clientToken))
            {
                return;
            }

            var confirm = MessageBox.Show(this,
                "Слоты освободятся сразу, но устройства смогут подключиться заново — каждое снова займёт слот. Отвязать все устройства?",
                "Cydatra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            RunUnlink(() => _api.UnlinkAllVpnDevices(_clientToken));
        }

        /// <summary>
        /// Runs an unlink call on a pool thread with the buttons disabled. On failure the error
        /// replaces the slot hint in the danger color and a rebuild re-enables the buttons. On
        /// success the hint is restored and BeginLoad refreshes both lists; if a load is already
        /// running, BeginLoad returns and that load's completion does the rebuild.
        /// </summary>
        private void RunUnlink(System.Threading.ThreadStart action)
        {
            _unlinkBusy = true;
            LayoutContent();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null;
                try
                {
                    action();
                }
                catch (Exception unlinkError)
                {
                    AppLog.Write("vpn_devices_unlink_fail " + unlinkError.GetType().Name);
                    error = "Не удалось отвязать устройство. Попробуйте ещё раз.";
                }

                string captured = error;
                OnUi(() =>
                {
                    _unlinkBusy = false;
                    if (captured != null)
                    {
                        _slotsHint.ForeColor = Brand.Danger;
                        _slotsHint.Text = captured;
                        LayoutContent();
                        return;
                    }

                    _slotsHint.ForeColor = Brand.TextMuted;
                    _slotsHint.Text = SlotsHintText;
                    BeginLoad();
                });
            });
        }

        /// <summary>
        /// Before the handle exists the value is returned unscaled, as happens during Build in the
        /// constructor.
        /// </summary>
        private int S(int value)
        {
            if (!IsHandleCreated)
            {
                return value;
            }

            return Ui.Dpi.Scale(this, value);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll host gets the wheel only when the cursor is over it and it actually
            // scrolled; otherwise the event goes to the base handler.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }

            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Posts the action to the UI thread without blocking the worker. If the form has closed,
        /// the callback is dropped. The catches cover disposal that happens between the check and
        /// BeginInvoke.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static Label Heading(string text, int x, int y, int width, Color color, Color back)
        {
            return Caption(text, new Rectangle(x, y, width, 20), Brand.FontHeading, color, back, ContentAlignment.MiddleLeft);
        }

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            // AutoSize is off so labels keep the given bounds, and UseMnemonic is off so an '&' in
            // device names shows literally.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false,
            };
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // The key press is suppressed so Escape is not also handled by a focused child
                // after the form closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn only when the form is a top-level window.
            if (!TopLevel)
            {
                return;
            }

            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                // Width - 1 and Height - 1 keep the one-pixel rectangle inside the client area, in
                // the band left free by Padding(1).
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    /// <summary>
    /// Maps device and slot records to display strings, with a generic fallback whenever the record
    /// or the field is missing.
    /// </summary>
    internal static class DeviceTexts
    {
        public static string TitleLine(AppDeviceInfo device)
        {
            if (device == null || string.IsNullOrEmpty(device.OsName))
            {
                return "Устройство";
            }

            return device.OsName;
        }

        /// <summary>
        /// Priority is: online, then a last-seen date in local time, then plain "offline" when
        /// there is no timestamp or no device.
        /// </summary>
        public static string OnlineText(AppDeviceInfo device)
        {
            if (device != null && device.AppOnline)
            {
                return "В сети";
            }

            if (device != null && device.LastSeenAtUtc.HasValue)
            {
                return "Был в сети " + PaymentForm.FormatDate(device.LastSeenAtUtc.Value.ToLocalTime());
            }

            return "Не в сети";
        }

        /// <summary>
        /// Returns an empty string when no build is known; AddDeviceRow then omits the line and
        /// shortens the row.
        /// </summary>
        public static string SubLine(AppDeviceInfo device)
        {
            if (device == null || string.IsNullOrEmpty(device.AppBuild))
            {
                return string.Empty;
            }

            return "Cydatra " + device.AppBuild;
        }

        public static string SlotTitle(VpnDeviceInfo slot)
        {
            if (slot == null || string.IsNullOrEmpty(slot.Title))
            {
                return "Устройство";
            }

            return slot.Title;
        }
    }
}
