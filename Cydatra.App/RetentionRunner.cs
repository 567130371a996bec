/*
 * Runs the retention offer branch of the uninstall command and returns the exit code that tells
 * the uninstaller whether to go on. Run starts a watchdog that ends the process after the hard
 * limit. Show then loads the device id and the stored token, starts telemetry, asks the billing
 * API for an offer and, when one is available, shows RetentionForm. The form lists the cheapest
 * periods, creates a payment on a worker thread and opens the confirmation page; its Accepted flag
 * maps to ExitKeep. Events go through one static telemetry client and are flushed with a bounded
 * wait before Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Serves the one-time retention offer from the uninstall command.
    /// </summary>
    internal static class RetentionRunner
    {
        /// <summary>Uninstall command: Cydatra.exe --retention-offer</summary>
        internal const string Argument = "--retention-offer";

        /// <summary>
        /// Returned to the uninstaller: ExitContinue lets removal go on, and ExitKeep follows a
        /// payment created from the offer.
        /// </summary>
        internal const int ExitContinue = 0;
        internal const int ExitKeep = 1;

        /// <summary>One hard limit for the whole branch (HTTP, page open, UI).</summary>
        internal const int HardLimitMs = 30 * 60 * 1000;
        /// <summary>
        /// Upper bound on how long Run waits for the telemetry flush.
        /// </summary>
        private const int FlushWaitMs = 4000;

        /// <summary>
        /// Shared by Track and SendFunnel. It stays null when telemetry is off or failed to start,
        /// which turns every Track call into a no-op.
        /// </summary>
        private static TelemetryClient _telemetry;
        /// <summary>
        /// Set only once an offer is available, so a non-null value tells the final event that the
        /// offer was shown.
        /// </summary>
        private static string _campaignId;

        internal static int Run()
        {
            // Started first so that a hung HTTP call or an open window cannot hold the uninstaller
            // longer than HardLimitMs.
            StartWatchdog();
            var rc = ExitContinue;
            try { rc = Show(); }
            catch (Exception ex)
            {
                AppLog.Write("retention_fail " + ex.GetType().Name);
                // Any failure in the offer path falls back to letting the uninstall continue.
                rc = ExitContinue;
            }
            try
            {
                // The completion event is sent only when removal goes on; offer_shown is 1 when a
                // campaign reached the window.
                if (rc == ExitContinue)
                    Track("uninstall_completed", null, "offer_shown", _campaignId == null ? "0" : "1");
                SendFunnel();
            }
            catch (Exception) { }
            return rc;
        }

        private static int Show()
        {
            // A missing cached device id becomes empty rather than null for the API and telemetry.
            var deviceId = DeviceIdCache.Load() ?? string.Empty;
            StartTelemetry(deviceId);
            Track("uninstall_started", null, null, null);
            string token;
            // A token that cannot be read is treated as absent; the offer is still requested, and
            // Accept later refuses to pay without one.
            try { token = new DpapiStore(null).Load(); }
            catch (Exception) { token = null; }
            var api = new BillingApi("https://service.example", deviceId, AppSettings.AppTag,
                3000);
            var retention = api.GetRetentionOffer(token, "legacy", "1.4.119");
            string reason;
            if (retention == null || !retention.Available)
            {
                // A null answer is recorded as server_error; otherwise the server's own reason is
                // logged and tracked.
                reason = retention == null ? "server_error" : retention.Reason;
                AppLog.Write("retention_skip reason=" + reason);
                Track("uninstall_offer_skipped", null, "reason", reason);
                return ExitContinue;
            }
            _campaignId = retention.Offer.CampaignId;
            AppLog.Write("retention_show campaign=" + _campaignId + " periods="
                + retention.Offer.Periods.Count);
            Track("uninstall_offer_shown", _campaignId, null, null);
            // Both calls come before the first window is created, which WinForms requires for
            // SetCompatibleTextRenderingDefault.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new RetentionForm(retention, api, token, TrackCampaign))
            {
                form.ShowDialog();
                // Closing the window by any means other than a finished payment leaves Accepted
                // false, and the uninstall continues.
                return form.Accepted ? ExitKeep : ExitContinue;
            }
        }

        private static void StartWatchdog()
        {
            var watchdog = new Thread(() =>
            {
                // The thread sleeps through the whole limit; as a background thread it does not
                // keep the process alive if Run returns first.
                Thread.Sleep(HardLimitMs);
                try { AppLog.Write("retention_watchdog"); } catch (Exception) { }
                // Exits with 0, the same value as ExitContinue, so a timeout lets removal proceed.
                Environment.Exit(0);
            });
            watchdog.IsBackground = true;
            watchdog.Start();
        }

        private static void StartTelemetry(string deviceId)
        {
            try
            {
                bool enabled;
                // If the setting cannot be read, telemetry defaults to enabled.
                try { enabled = AppSettings.TelemetryEnabled; }
                catch (Exception) { enabled = true; }
                if (!enabled) return;
                _telemetry = new TelemetryClient("https://service.example", deviceId, AppSettings.AppTag)
                { Enabled = true };
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Cydatra", "diagnostics", "legacy");
                string token = null;
                try { token = new DpapiStore(null).Load(); }
                catch (Exception) { }
                var ownerId = new TelemetryOwnerCache(Path.Combine(dir, "owner.json")).Load(token);
                // Without both a token and a cached owner id, events are sent as anonymous and the
                // token is dropped.
                if (string.IsNullOrEmpty(token) || ownerId == null)
                {
                    token = null;
                    ownerId = "anonymous";
                }
                _telemetry.SetClientToken(token, ownerId);
                // Storage initialisation gets at most two seconds; a slower start is not waited
                // for any longer.
                _telemetry.InitializeStorageAsync(new BoundedTelemetryOutbox(Path.Combine(dir,
                    "telemetry")), ownerId, interrupted: false).Wait(2000);
            }
            catch (Exception ex)
            {
                AppLog.Write("retention_telemetry_fail " + ex.GetType().Name);
                // A failed start leaves the client null, so later Track and SendFunnel calls do
                // nothing.
                _telemetry = null;
            }
        }

        /// <summary>
        /// Passed to RetentionForm as its tracking callback, so the form's events carry the
        /// campaign id and the common properties.
        /// </summary>
        private static void TrackCampaign(string type, string campaignId)
        {
            Track(type, campaignId, null, null);
        }

        private static void Track(string type, string campaignId, string key, string value)
        {
            if (_telemetry == null) return;
            try
            {
                var props = new Dictionary<string, string>(StringComparer.Ordinal);
                props["build"] = "legacy";
                props["version"] = "1.4.119";
                if (!string.IsNullOrEmpty(campaignId)) props["campaign_id"] = campaignId;
                // The optional key is added only when it is named, with a null value stored as
                // empty.
                if (!string.IsNullOrEmpty(key)) props[key] = value ?? string.Empty;
                _telemetry.Track(type, "info", null, props, null);
            }
            catch (Exception) { }
        }

        private static void SendFunnel()
        {
            if (_telemetry == null) return;
            try
            {
                // The flush runs on a pool thread so the wait can stop after FlushWaitMs, even if
                // the flush has not finished.
                var send = Task.Run(() => _telemetry.Flush());
                send.Wait(FlushWaitMs);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Offer window that stacks, from top to bottom, a title, optional text, up to four payment
    /// period rows, a status line, and the accept and decline buttons.
    /// </summary>
    internal sealed class RetentionForm : Form
    {
        private const int WindowWidth = 460;
        private const int Pad = 24;
        private const int Inner = WindowWidth - Pad * 2;
        private const int TitleHeight = 30;
        private const int TitleGap = 10;
        private const int BodyLineHeight = 19;
        private const int BodyGap = 16;
        private const int RowGap = 8;
        private const int ListGap = 16;
        private const int ButtonHeight = 40;
        private const int ButtonGap = 10;
        /// <summary>
        /// Cap that BestPeriods applies to the number of rows shown.
        /// </summary>
        private const int MaxRows = 4;

        private readonly RetentionOffer _retention;
        private readonly BillingApi _billing;
        private readonly string _clientToken;
        private readonly Action<string, string> _track;
        private readonly List<PaymentPlanRow> _rows = new List<PaymentPlanRow>();
        private Label _statusLabel;
        private Ui.FlatButton _acceptButton;
        private Ui.FlatButton _declineButton;
        private string _selectedCode;
        /// <summary>
        /// True while a payment request is out; selection, accept and decline are ignored until
        /// FinishPayment clears it.
        /// </summary>
        private bool _payInProgress;

        public bool Accepted { get; private set; }

        public RetentionForm(RetentionOffer retention, BillingApi billing, string clientToken,
            Action<string, string> track)
        {
            _retention = retention;
            _billing = billing;
            _clientToken = clientToken;
            // A null callback becomes a no-op so _track can be called without null checks, as in
            // the preview form.
            _track = track ?? ((a, b) => { });
            Build();
            Ui.Dpi.ApplyDesignScale(this);
        }

        /// <summary>Design-time construction for one named state.</summary>
        internal static RetentionForm CreateForPreview(string state)
        {
            var info = new OfferInfo
            {
                CampaignId = "preview", OfferToken = "preview",
                Title = "Останьтесь — 70 % на любой тариф",
                Text = "Это предложение мы делаем один раз. Скидка действует трое суток и работает на любом тарифе и любом сроке.",
                DiscountPercent = 70, ValidUntilUtc = DateTime.UtcNow.AddDays(3),
            };
            info.Periods.Add(new OfferPeriod { PayCode = "personal_12m", PeriodCode = "12m", PlanTitle = "Личная", FullRub = 5400, OfferRub = 1620 });
            info.Periods.Add(new OfferPeriod { PayCode = "personal_6m", PeriodCode = "6m", PlanTitle = "Личная", FullRub = 3240, OfferRub = 972 });
            info.Periods.Add(new OfferPeriod { PayCode = "personal_1m", PeriodCode = "1m", PlanTitle = "Личная", FullRub = 600, OfferRub = 180 });
            // The preview has no billing client and no token, so pressing accept only shows the
            // error status.
            return new RetentionForm(new RetentionOffer
            {
                Available = true, Offer = info,
                AcceptLabel = "Забрать скидку", DeclineLabel = "Всё равно удалить", AutoRenew = false,
            }, null, null, null);
        }

        private void Build()
        {
            Text = "Cydatra";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            BackColor = Ui.Brand.Surface;
            Font = Ui.Brand.FontBody;

            // y is the running top edge; each block adds its height and gap, and the final value
            // sets ClientSize.
            int y = Pad;
            var title = MakeLabel(_retention.Offer.Title, Ui.Brand.FontTitle, Ui.Brand.Text,
                new Rectangle(Pad, y, Inner, TitleHeight));
            Controls.Add(title);
            y += TitleHeight + TitleGap;

            var text = _retention.Offer.Text ?? string.Empty;
            if (text.Length > 0)
            {
                // The body height is estimated from the character count rather than measured; see
                // MeasureLines.
                int lines = MeasureLines(text);
                var body = MakeLabel(text, Ui.Brand.FontBody, Ui.Brand.TextMuted,
                    new Rectangle(Pad, y, Inner, BodyLineHeight * lines));
                body.TextAlign = ContentAlignment.TopLeft;
                Controls.Add(body);
                y += BodyLineHeight * lines + BodyGap;
            }

            // Rows follow BestPeriods order and the first one starts selected, so _selectedCode
            // begins at the lowest per-month price.
            var shown = BestPeriods();
            for (int i = 0; i < shown.Count; i++)
            {
                var period = shown[i];
                var row = new PaymentPlanRow
                {
                    Bounds = new Rectangle(Pad, y, Inner, 54),
                    Code = period.PayCode,
                    MonthsText = PaymentForm.MonthsLabel(MonthsOf(period)),
                    PriceText = PaymentForm.FormatRub(period.OfferRub),
                    FullPriceText = period.FullRub > period.OfferRub
                        ? PaymentForm.FormatRub(period.FullRub) : string.Empty,
                    SubText = period.PlanTitle ?? string.Empty,
                    Selected = i == 0, BackColor = Ui.Brand.Surface,
                };
                // Copied into a local so each click handler captures its own code.
                string code = period.PayCode;
                row.Click += (s, ev) => SelectPeriod(code);
                Controls.Add(row);
                _rows.Add(row);
                if (i == 0) _selectedCode = code;
                y += 54 + RowGap;
            }

            // Replaces the last row's RowGap with ListGap; with no rows this still moves y down by
            // 8.
            y += ListGap - RowGap;

            _statusLabel = MakeLabel(string.Empty, Ui.Brand.FontSmall, Ui.Brand.Danger,
                new Rectangle(Pad, y, Inner, BodyLineHeight));
            Controls.Add(_statusLabel);
            y += BodyLineHeight + 4;

            _acceptButton = new Ui.FlatButton
            {
                Kind = Ui.FlatButtonKind.Primary,
                Text = AcceptText(),
                Bounds = new Rectangle(Pad, y, Inner, ButtonHeight),
                BackColor = Ui.Brand.Surface,
            };
            _acceptButton.Click += (s, ev) => Accept();
            Controls.Add(_acceptButton);
            y += ButtonHeight + ButtonGap;

            _declineButton = new Ui.FlatButton
            {
                Kind = Ui.FlatButtonKind.Secondary,
                Text = _retention.DeclineLabel,
                Bounds = new Rectangle(Pad, y, Inner, ButtonHeight),
                BackColor = Ui.Brand.Surface,
            };
            _declineButton.Click += (s, ev) => Decline();
            Controls.Add(_declineButton);
            y += ButtonHeight;

            ClientSize = new Size(WindowWidth, y + Pad);
        }

        private string AcceptText()
        {
            // With no selected period, the button shows the plain label without a price.
            var period = SelectedPeriod();
            return period == null
                ? _retention.AcceptLabel
                : _retention.AcceptLabel + " — " + PaymentForm.FormatRub(period.OfferRub);
        }

        /// <summary>
        /// At most four rows. Lowest per-month price first, then longest term.
        /// </summary>
        private List<OfferPeriod> BestPeriods()
        {
            // Sorting a copy leaves the offer's own period list in server order, which is the list
            // SelectedPeriod searches.
            var all = new List<OfferPeriod>(_retention.Offer.Periods);
            all.Sort((a, b) =>
            {
                // With the preview data, 1620 over 12 months gives 135, 972 over 6 gives 162 and
                // 180 over 1 gives 180, so the rows come out 12m, 6m, 1m. Equal per-month prices
                // put the longer term first.
                int av = PerMonth(a), bv = PerMonth(b);
                if (av != bv) return av.CompareTo(bv);
                return MonthsOf(b).CompareTo(MonthsOf(a));
            });
            if (all.Count > MaxRows) all.RemoveRange(MaxRows, all.Count - MaxRows);
            return all;
        }

        private static int PerMonth(OfferPeriod period)
        {
            int months = MonthsOf(period);
            // Integer division rounds down; a period of unknown length is compared by its whole
            // price.
            return months > 0 ? period.OfferRub / months : period.OfferRub;
        }

        /// <summary>12m -> 12, 6m -> 6, otherwise 0 (unknown).</summary>
        internal static int MonthsOf(OfferPeriod period)
        {
            if (period == null || string.IsNullOrEmpty(period.PeriodCode)) return 0;
            // A trailing m or M is stripped, so 12m gives 12; a code such as 1y fails to parse and
            // gives 0.
            var code = period.PeriodCode.Trim().TrimEnd('m', 'M');
            int months;
            return int.TryParse(code, out months) && months > 0 ? months : 0;
        }

        private OfferPeriod SelectedPeriod()
        {
            var periods = _retention.Offer.Periods;
            // Matched by PayCode over the full list; with duplicate codes the first match wins.
            for (int i = 0; i < periods.Count; i++)
                if (string.Equals(periods[i].PayCode, _selectedCode, StringComparison.Ordinal))
                    return periods[i];
            return null;
        }

        private void SelectPeriod(string code)
        {
            // Row clicks are ignored while a payment is in progress, and clicking the selected row
            // does nothing.
            if (_payInProgress) return;
            if (string.Equals(_selectedCode, code, StringComparison.Ordinal)) return;
            _selectedCode = code;
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].Selected = string.Equals(_rows[i].Code, code, StringComparison.Ordinal);
            // The accept text carries the price, so it is rebuilt on every change.
            _acceptButton.Text = AcceptText();
        }

        private void Decline()
        {
            if (_payInProgress) return;
            _track("uninstall_offer_declined", _retention.Offer.CampaignId);
            Accepted = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void Accept()
        {
            if (_payInProgress) return;
            var period = SelectedPeriod();
            // Without a period, a billing client or a token, no request is made; the error appears
            // in the status line and the window stays open.
            if (period == null || _billing == null || string.IsNullOrEmpty(_clientToken))
            {
                SetStatus("Не получилось создать платёж. Попробуйте позже.");
                return;
            }
            _track("uninstall_offer_taken", _retention.Offer.CampaignId);
            // The busy state is set before the worker starts, so repeated clicks and decline are
            // blocked.
            _payInProgress = true;
            _acceptButton.Busy = true;
            _acceptButton.Text = "Создаём платёж…";
            _declineButton.Enabled = false;
            SetStatus(string.Empty);
            // Copied to locals so the worker uses values fixed at the moment of the click.
            var payCode = period.PayCode;
            var offer = _retention.Offer;
            bool autoRenew = _retention.AutoRenew;
            var token = _clientToken;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string url = null;
                string failure = null;
                try
                {
                    // Runs off the UI thread; an empty confirmation URL counts as a failure just
                    // like an exception does.
                    var created = _billing.PayWithOffer(token, payCode, autoRenew, offer, useSavedMethod: false);
                    url = created == null ? null : created.ConfirmationUrl;
                    if (string.IsNullOrEmpty(url)) failure = "Сервер не дал страницу оплаты.";
                }
                catch (ApiException ex)
                {
                    // HTTP errors and other exceptions get different messages; only the status
                    // code or the exception type is logged.
                    AppLog.Write("retention_pay_fail http=" + ex.StatusCode);
                    failure = "Не получилось создать платёж. Попробуйте позже.";
                }
                catch (Exception ex)
                {
                    AppLog.Write("retention_pay_fail " + ex.GetType().Name);
                    failure = "Не получилось создать платёж. Проверьте интернет.";
                }
                var openUrl = url;
                var problem = failure;
                // The result is handed back through OnUi, which drops it if the window is already
                // gone.
                OnUi(() => FinishPayment(openUrl, problem));
            });
        }

        private void FinishPayment(string url, string failure)
        {
            // The busy state is cleared in both outcomes, so a failure leaves the form ready for
            // another try.
            _payInProgress = false;
            _acceptButton.Busy = false;
            _acceptButton.Text = AcceptText();
            _declineButton.Enabled = true;
            if (failure != null)
            {
                SetStatus(failure);
                return;
            }
            // OpenBrowser returns nothing, so Accepted is set after the attempt whether or not a
            // page opened.
            OpenBrowser(url);
            Accepted = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static void OpenBrowser(string url)
        {
            // PlanFor picks the ordered launch attempts from the URL, the default browser kind and
            // a lookup for browser executables; Skip means no attempt is planned.
            var plan = PaymentPageOpen.PlanFor(url, DefaultBrowser.Kind(),
                name => BrowserExtensionsPage.ExecutablePath(name));
            if (plan.Kind == PaymentOpenPlanKind.Skip)
            {
                AppLog.Write("retention_pay_open_skip browser=" + plan.DefaultBrowser + " alt=none");
                return;
            }
            var attempts = plan.Attempts;
            // Attempts run in order until one starts; a false result from StartAsDesktopUser or
            // any exception moves on to the next attempt.
            for (int attempt = 0; attempt < attempts.Count; attempt++)
            {
                try
                {
                    if (attempts[attempt].RunAsUser)
                    {
                        string asUserError;
                        if (UserProcessLaunch.StartAsDesktopUser(attempts[attempt].FileName,
                            attempts[attempt].Arguments, out asUserError))
                        {
                            // The first attempt is logged as ok, later ones as shell with their
                            // one-based number.
                            AppLog.Write((attempt == 0
                                    ? "retention_pay_open_ok attempt=1"
                                    : "retention_pay_open_shell attempt=" + (attempt + 1))
                                + " browser=" + plan.DefaultBrowser
                                + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                            return;
                        }
                        AppLog.Write("retention_pay_open_fail attempt=" + (attempt + 1)
                            + " as_user " + asUserError);
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = attempts[attempt].FileName,
                            Arguments = attempts[attempt].Arguments ?? string.Empty,
                            UseShellExecute = attempts[attempt].UseShellExecute,
                        });
                        AppLog.Write((attempt == 0
                                ? "retention_pay_open_ok attempt=1"
                                : "retention_pay_open_shell attempt=" + (attempt + 1))
                            + " browser=" + plan.DefaultBrowser
                            + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                        return;
                    }
                }
                catch (Exception) { }
            }
            // Reached only when every attempt has failed.
            AppLog.Write("retention_pay_open_fail browser=" + plan.DefaultBrowser);
        }

        private void SetStatus(string text)
        {
            if (_statusLabel != null) _statusLabel.Text = text ?? string.Empty;
        }

        private void OnUi(Action action)
        {
            // BeginInvoke needs a live handle; when the form is disposed or has no handle, the
            // action is dropped.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (Exception) { }
        }

        private static Label MakeLabel(string text, Font font, Color color, Rectangle bounds)
        {
            return new Label
            {
                Text = text ?? string.Empty,
                Font = font,
                ForeColor = color,
                BackColor = Color.Transparent,
                Bounds = bounds,
                AutoSize = false,
                UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        /// <summary>Roughly 52 characters per line at the body size; at least one line.</summary>
        internal static int MeasureLines(string text)
        {
            // Empty text gives 0 lines, though Build only calls this for non-empty text.
            if (string.IsNullOrEmpty(text)) return 0;
            // Ceiling division, then clamped to between 1 and 8 lines: 110 characters gives (110 +
            // 51) / 52 = 3 lines.
            int lines = (text.Length + 52 - 1) / 52;
            return Math.Max(1, Math.Min(8, lines));
        }
    }
}
