/*
 * Shows a dialog for a wrong system clock. It builds its card from a ClockCheck verdict. When the
 * user presses the repair button, it runs ClockRepair on a thread-pool thread and posts the result
 * back to the UI thread. There ApplyResult rewrites the texts and buttons, and LayoutContent
 * recomputes every position and the window height. While a repair runs, the title-bar close, the
 * close button, Escape and a user close are all refused, so the outcome can reach Repaired. A
 * preview instance shows the same states without touching the clock or opening settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Clock;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Часы компьютера врут (<see cref="ClockCheck"/> от <see cref="ClockHealth"/>): окно
    /// объясняет, почему из-за этого не работает защищённое соединение, и чинит часы через
    /// <see cref="ClockRepair"/> — службой времени Windows, затем по времени из сети. Если
    /// починить не вышло, открывает настройки даты и времени Windows. После удачной починки
    /// <see cref="Repaired"/> — true, и метка «последний раз видели» переписывается на верное время.
    /// </summary>
    public sealed class ClockForm : Form
    {
        /// <summary>
        /// Sizes are design units at 96 DPI; LayoutContent scales them through S once the handle
        /// exists.
        /// </summary>
        private const int WindowWidth = 560;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;

        private const string RepairLabel = "Исправить время";
        private const string RepairBusyLabel = "Исправляем…";
        private const string RetryLabel = "Попробовать ещё раз";
        private const string SettingsLabel = "Настройки времени Windows";
        private const string LaterLabel = "Позже";
        private const string DoneLabel = "Готово";

        /// <summary>
        /// Month names are indexed by Month - 1 and joined with invariant-culture numbers, so the
        /// dates read the same whatever the system locale is.
        /// </summary>
        private static readonly string[] MonthNames =
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря",
        };

        /// <summary>
        /// Never null after construction; both the texts and the repair work from this check.
        /// </summary>
        private readonly ClockCheck _check;
        /// <summary>
        /// May be null; OnRepairClick then creates WindowsClockOps.
        /// </summary>
        private readonly ISystemClockOps _ops;
        /// <summary>
        /// In preview, repair and settings only show a notice, and Locked is always false.
        /// </summary>
        private readonly bool _preview;

        private ScrollHost _scroll;
        private Card _card;
        private Label _headline;
        private Label _why;
        private Label _now;
        private Label _result;
        private FlatButton _repairButton;
        private FlatButton _settingsButton;
        private FlatButton _closeButton;
        /// <summary>
        /// Both flags change only on the UI thread; _failed turns the idle repair label into the
        /// retry text.
        /// </summary>
        private bool _busy;
        private bool _failed;

        /// <summary>
        /// <paramref name="ops"/> — доступ к часам системы; null — часы Windows
        /// (<see cref="WindowsClockOps"/>).
        /// </summary>
        public ClockForm(ClockCheck check, ISystemClockOps ops)
            : this(check, ops, false)
        {
        }

        private ClockForm(ClockCheck check, ISystemClockOps ops, bool preview)
        {
            // A null check is replaced by a fresh ClockHealth.Check of the current clock against
            // the build stamp, with DateTime.MinValue as the third argument.
            _check = check ?? ClockHealth.Check(DateTime.UtcNow, ClockHealth.BuildStampUtc, DateTime.MinValue);
            _ops = ops;
            _preview = preview;
            // The controls must exist before Dpi.ApplyDesignScale. The layout is computed here in
            // design units and again in OnLoad, once the handle gives real DPI values.
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Часы исправлены — хозяину окна пора повторить то, что мешали сделать часы.</summary>
        public bool Repaired { get; private set; }

        /// <summary>
        /// Окно превью: часы не трогаются. <paramref name="tier"/>: «backwards» — часы ушли назад,
        /// иначе отстают от даты выхода программы; «busy», «repaired», «failed» — вид окна
        /// во время, после удачной и после неудачной починки.
        /// </summary>
        internal static ClockForm CreateForPreview(string tier)
        {
            // Matching is by substring, so one tier string picks both the verdict and the state.
            // For example, "back-failed" gives WentBackwards shown after a failed repair. The
            // "busy" test comes first, and "ok" is tested before "fail".
            string t = (tier ?? string.Empty).Trim().ToLowerInvariant();
            ClockCheck check;
            if (t.Contains("back"))
            {
                // The sample puts the last-seen mark at 09:00 UTC today and the clock 40 days
                // earlier.
                DateTime seen = DateTime.UtcNow.Date.AddHours(9);
                check = new ClockCheck
                {
                    Verdict = ClockVerdict.WentBackwards,
                    LocalNowUtc = seen.AddDays(-40),
                    ReferenceUtc = seen,
                };
            }
            else
            {
                // A fixed past date stands for the clock and the build stamp is the reference, so
                // the sample always reads as lagging.
                check = new ClockCheck
                {
                    Verdict = ClockVerdict.BeforeBuild,
                    LocalNowUtc = new DateTime(2020, 1, 1, 9, 30, 0, DateTimeKind.Utc),
                    ReferenceUtc = ClockHealth.BuildStampUtc,
                };
            }

            // A preview gets null ops; OnRepairClick returns before ops would be needed.
            ClockForm form = new ClockForm(check, null, true);
            if (t.Contains("busy"))
            {
                form.SetBusy(true);
            }
            else if (t.Contains("repaired") || t.Contains("fixed") || t.Contains("ok"))
            {
                form.ApplyResult(new ClockRepairResult
                {
                    Outcome = ClockRepairOutcome.RepairedByTimeService,
                    ClockAfterUtc = DateTime.UtcNow,
                });
            }
            else if (t.Contains("failed") || t.Contains("fail"))
            {
                form.ApplyResult(new ClockRepairResult
                {
                    Outcome = ClockRepairOutcome.Failed,
                    ClockAfterUtc = check.LocalNowUtc,
                });
            }
            return form;
        }

        // ---------- тексты ----------

        private static string FormatMoment(DateTime utc)
        {
            // Both formatters convert to local time first, so the shown day can differ from the
            // UTC day; 23:30 UTC appears as 02:30 on the next day at UTC+3.
            DateTime local = utc.ToLocalTime();
            return local.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthNames[local.Month - 1] + " "
                + local.Year.ToString(CultureInfo.InvariantCulture) + ", "
                + local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private static string FormatDay(DateTime utc)
        {
            DateTime local = utc.ToLocalTime();
            return local.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthNames[local.Month - 1] + " "
                + local.Year.ToString(CultureInfo.InvariantCulture);
        }

        private static string HeadlineFor(ClockCheck check)
        {
            // Broken also decides the headline colour, the repair button's visibility and the
            // close button's label in Build.
            return check.Broken ? "На компьютере неверное время" : "Часы компьютера в порядке";
        }

        private static string WhyFor(ClockCheck check)
        {
            const string Consequence =
                " С неверным временем защищённые соединения не устанавливаются: Cydatra не может войти в аккаунт "
                + "и подключиться, а сайты в браузере пишут об ошибке сертификата.";
            // Only BeforeBuild and WentBackwards get an explanation with the consequence sentence;
            // any other verdict gets the all-fine text.
            switch (check.Verdict)
            {
                case ClockVerdict.BeforeBuild:
                    return "Часы показывают " + FormatDay(check.LocalNowUtc) + ", а эта версия Cydatra вышла "
                        + FormatDay(check.ReferenceUtc) + " — часы сильно отстают." + Consequence;
                case ClockVerdict.WentBackwards:
                    return "Часы ушли назад: Cydatra уже работала на этом компьютере " + FormatMoment(check.ReferenceUtc)
                        + ", а сейчас часы показывают более раннее время." + Consequence;
                default:
                    return "Время на компьютере выглядит верным — исправлять ничего не нужно.";
            }
        }

        private static string NowLine(DateTime utc)
        {
            return "Сейчас на часах компьютера: " + FormatMoment(utc);
        }

        /// <summary>Что стало с часами после удачной починки.</summary>
        private static string RepairedText(ClockRepairResult result)
        {
            // Any repaired outcome other than RepairedByNetworkDate is described as a sync with
            // the Windows time service.
            string how = result.Outcome == ClockRepairOutcome.RepairedByNetworkDate
                ? "Часы выставлены по времени сервера."
                : "Часы сверены со службой времени Windows.";
            return how + " Защищённые соединения снова работают — Cydatra войдёт в аккаунт и подключится как обычно.";
        }

        private const string FailedText =
            "Исправить автоматически не получилось — обычно Windows не даёт программе менять время без "
            + "прав администратора. Откройте настройки времени Windows, включите «Установить время "
            + "автоматически» и нажмите «Синхронизировать» — или выставьте дату и время вручную.";

        // ---------- построение ----------

        private void Build()
        {
            // The headline also becomes the window caption, though the border is hidden and the
            // TitleBar shows its own text.
            string headline = HeadlineFor(_check);
            Text = "Cydatra — " + headline;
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
            Padding = new Padding(1);
            KeyPreview = true;
            // A provisional height; LayoutContent replaces it with the measured one.
            ClientSize = new Size(WindowWidth, 320);

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            TitleBar titleBar = new TitleBar { Text = "Часы компьютера", ShowMinimize = false };
            // Title-bar close obeys Locked, like the close button, Escape and OnFormClosing.
            titleBar.CloseRequested += delegate { if (!Locked) Close(); };
            Controls.Add(titleBar);

            int cardWidth = WindowWidth - Pad * 2;
            int inner = cardWidth - CardInset * 2;
            _card = new Card { Location = new Point(Pad, Pad), Width = cardWidth };
            _scroll.Content.Controls.Add(_card);

            // Only the x and width of these rectangles survive; LayoutContent sets every y and
            // height.
            _headline = Caption(headline, new Rectangle(CardInset, CardInset, inner, 22), Brand.FontHeading,
                _check.Broken ? Brand.Danger : Brand.Text);
            _card.Controls.Add(_headline);

            _why = Caption(WhyFor(_check), new Rectangle(CardInset, 0, inner, 20), Brand.FontBody, Brand.Text);
            _card.Controls.Add(_why);

            _now = Caption(NowLine(_check.LocalNowUtc), new Rectangle(CardInset, 0, inner, 18), Brand.FontSmall, Brand.TextMuted);
            _card.Controls.Add(_now);

            // The repair button shows only for a broken clock; the settings button stays hidden
            // until a repair fails.
            _repairButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = RepairLabel,
                Width = 180,
                Height = 38,
                BackColor = Color.White,
                Visible = _check.Broken,
            };
            _repairButton.Click += delegate { OnRepairClick(); };
            _card.Controls.Add(_repairButton);

            _settingsButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = SettingsLabel,
                Width = 220,
                Height = 38,
                BackColor = Color.White,
                Visible = false,
            };
            _settingsButton.Click += delegate { OpenTimeSettings(); };
            _card.Controls.Add(_settingsButton);

            _closeButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = _check.Broken ? LaterLabel : DoneLabel,
                Width = 120,
                Height = 38,
                BackColor = Color.White,
            };
            _closeButton.Click += delegate { if (!Locked) Close(); };
            _card.Controls.Add(_closeButton);

            // Stays empty and hidden until ShowResult puts text in it.
            _result = Caption(string.Empty, new Rectangle(CardInset, 0, inner, 18), Brand.FontSmall, Brand.TextMuted);
            _result.Visible = false;
            _card.Controls.Add(_result);

            LayoutContent();
        }

        /// <summary>Идёт починка: окно не закрывается (превью закрывается всегда).</summary>
        private bool Locked
        {
            get { return _busy && !_preview; }
        }

        private int S(int value)
        {
            // Returns design units until the handle exists, and scaled values after.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private int ButtonWidthFor(FlatButton button)
        {
            // Measured text is converted back with Dpi.ToLayout so it adds up with the scaled
            // padding. At 96 DPI, text 100 wide without a spinner gives max(110, 100 + 32) = 132.
            int textWidth = Dpi.ToLayout(this, TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font ?? Font).Width);
            // Крутилка занятой кнопки стоит рядом с подписью.
            int spinner = button.Busy ? S(26) : 0;
            return Math.Max(S(110), textWidth + S(32) + spinner);
        }

        private void LayoutContent()
        {
            int inner = _card.Width - S(CardInset) * 2;

            _headline.Width = inner;
            _headline.Height = Math.Max(S(22), ContentView.MeasureTextFor(this, _headline.Text, Brand.FontHeading, inner));
            // Blocks stack downward: each starts at the previous block's bottom plus a fixed gap.
            int y = S(CardInset) + _headline.Height + S(8);

            _why.SetBounds(S(CardInset), y, inner,
                Math.Max(S(20), ContentView.MeasureTextFor(this, _why.Text, Brand.FontBody, inner)));
            y += _why.Height + S(10);

            _now.SetBounds(S(CardInset), y, inner,
                Math.Max(S(18), ContentView.MeasureTextFor(this, _now.Text, Brand.FontSmall, inner)));
            y += _now.Height + S(16);

            // Кнопки в ряд, а если не помещаются — друг под другом.
            int x = S(CardInset);
            // A button that would cross the right edge starts a new row; the first one is only
            // capped to the inner width. At 96 DPI inner is 560 − 32 − 44 = 484, so buttons 200,
            // 240 and 130 wide sit at x 22 and 232, and the third wraps because 482 + 130 > 506.
            int gap = S(10);
            bool first = true;
            foreach (FlatButton button in new[] { _repairButton, _settingsButton, _closeButton })
            {
                if (!button.Visible)
                {
                    continue;
                }
                int width = Math.Min(ButtonWidthFor(button), inner);
                if (!first && x + width > S(CardInset) + inner)
                {
                    x = S(CardInset);
                    y += S(38) + gap;
                }
                button.SetBounds(x, y, width, S(38));
                x += width + gap;
                first = false;
            }
            // y now points below the last row of buttons.
            y += S(38);

            // An empty result text hides the line and adds no height, which is how
            // ShowResult(string.Empty) clears it.
            if (_result.Text.Length > 0)
            {
                _result.Visible = true;
                int height = Math.Max(S(18), ContentView.MeasureTextFor(this, _result.Text, Brand.FontSmall, inner));
                _result.SetBounds(S(CardInset), y + S(12), inner, height);
                y += S(12) + height;
            }
            else
            {
                _result.Visible = false;
            }

            _card.Height = y + S(CardInset);
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);
            // The height adds 44 units for the title bar and the two pixels of Padding(1), capped
            // at MaxWindowHeight; past that, the ScrollHost scrolls. A card 300 high gives 16 +
            // 300 + 16 = 332 and a total of 378.
            int total = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), total));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Laid out again now that the handle gives the real DPI, then moved to fit the work
            // area.
            LayoutContent();
            WindowFit.FitToWorkArea(this, 8);
        }

        // ---------- починка ----------

        private void OnRepairClick()
        {
            // Ignores clicks while a repair is running.
            if (_busy)
            {
                return;
            }
            if (_preview)
            {
                ShowResult("Предпросмотр интерфейса: часы не трогаем.", Brand.TextMuted);
                return;
            }

            // Set before queuing, so a second click returns at the busy check.
            SetBusy(true);
            // The worker uses these locals rather than the form's fields.
            ISystemClockOps ops = _ops ?? new WindowsClockOps();
            ClockCheck check = _check;
            AppLog.Write("clock_repair_start verdict=" + check.Verdict);
            ThreadPool.QueueUserWorkItem(delegate
            {
                ClockRepairResult result;
                try
                {
                    result = new ClockRepair(ops, check).Run();
                }
                catch (Exception ex)
                {
                    AppLog.Write("clock_repair_fail " + ex.GetType().Name + ": " + ex.Message);
                    // Any exception becomes a Failed result with the clock read through SafeNow,
                    // so the UI still receives an outcome.
                    result = new ClockRepairResult { Outcome = ClockRepairOutcome.Failed, ClockAfterUtc = SafeNow(ops) };
                }
                foreach (string step in result.Log)
                {
                    AppLog.Write("clock_repair_step " + step);
                }
                AppLog.Write("clock_repair_done outcome=" + result.Outcome
                    + " clock=" + result.ClockAfterUtc.ToString("o", CultureInfo.InvariantCulture));
                if (result.Repaired)
                {
                    // Верное время могло оказаться раньше прежней метки (часы раньше убегали вперёд):
                    // метка переписывается как есть, иначе следующий запуск снова решит, что часы ушли назад.
                    ClockHealth.WriteLastSeen(result.ClockAfterUtc, true);
                }
                ClockRepairResult captured = result;
                // Posted with BeginInvoke. If the form is disposed or has no handle by then, the
                // result is dropped and Repaired stays false.
                OnUi(delegate
                {
                    SetBusy(false);
                    ApplyResult(captured);
                });
            });
        }

        /// <summary>
        /// Falls back to DateTime.UtcNow when reading the clock through ops throws.
        /// </summary>
        private static DateTime SafeNow(ISystemClockOps ops)
        {
            try
            {
                return ops.NowUtc();
            }
            catch (Exception)
            {
                return DateTime.UtcNow;
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _repairButton.Busy = busy;
            // The idle label depends on _failed, so after a failure the button offers a retry.
            _repairButton.Text = busy ? RepairBusyLabel : (_failed ? RetryLabel : RepairLabel);
            _settingsButton.Enabled = !busy;
            _closeButton.Enabled = !busy;
            // When busy, the note in _result triggers the layout. When idle, only LayoutContent
            // runs, re-measuring the button without its spinner; the note stays until ApplyResult
            // replaces or clears it.
            if (busy)
            {
                ShowResult("Сверяем время со службой времени Windows и с сервером — это может занять до минуты.", Brand.TextMuted);
            }
            else
            {
                LayoutContent();
            }
        }

        private void ApplyResult(ClockRepairResult result)
        {
            if (result.Repaired)
            {
                // The only place Repaired becomes true.
                Repaired = true;
                _failed = false;
                _headline.Text = "Время исправлено";
                _headline.ForeColor = Brand.Success;
                _why.Text = RepairedText(result);
                _now.Text = NowLine(result.ClockAfterUtc);
                _repairButton.Visible = false;
                _settingsButton.Visible = false;
                _closeButton.Kind = FlatButtonKind.Primary;
                _closeButton.Text = DoneLabel;
                // Clearing the result also hides its line and re-runs the layout for the new
                // texts.
                ShowResult(string.Empty, Brand.TextMuted);
                return;
            }

            _failed = true;
            // A result without a clock reading falls back to the clock from the original check.
            _now.Text = NowLine(result.ClockAfterUtc == DateTime.MinValue ? _check.LocalNowUtc : result.ClockAfterUtc);
            _repairButton.Text = RetryLabel;
            _repairButton.Kind = FlatButtonKind.Secondary;
            // After a failure the settings button becomes the primary action and the repair button
            // becomes secondary.
            _settingsButton.Kind = FlatButtonKind.Primary;
            _settingsButton.Visible = true;
            ShowResult(FailedText, Brand.Danger);
        }

        private void ShowResult(string text, Color color)
        {
            _result.ForeColor = color;
            _result.Text = text ?? string.Empty;
            LayoutContent();
        }

        /// <summary>Настройки даты и времени: страница параметров Windows 10+, иначе панель управления.</summary>
        private void OpenTimeSettings()
        {
            if (_preview)
            {
                ShowResult("Предпросмотр интерфейса: настройки Windows не открываем.", Brand.TextMuted);
                return;
            }
            // The Settings URI needs shell execution; if starting it throws, the Control Panel
            // applet is tried next.
            string[][] attempts =
            {
                new[] { "ms-settings:dateandtime", null },
                new[] { "control.exe", "timedate.cpl" },
            };
            foreach (string[] attempt in attempts)
            {
                try
                {
                    ProcessStartInfo info = attempt[1] == null
                        ? new ProcessStartInfo(attempt[0]) { UseShellExecute = true }
                        : new ProcessStartInfo(attempt[0], attempt[1]) { UseShellExecute = true };
                    Process.Start(info);
                    AppLog.Write("clock_settings_opened via=" + attempt[0]);
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Write("clock_settings_open_fail via=" + attempt[0] + " " + ex.GetType().Name);
                }
            }
            // Reached only when both attempts threw.
            ShowResult("Не удалось открыть настройки. Нажмите правой кнопкой на часы в углу экрана и выберите "
                + "«Настройка даты и времени».", Brand.Danger);
        }

        // ---------- служебное ----------

        private void OnUi(MethodInvoker action)
        {
            // Skips posting to a disposed window or one without a handle; exceptions from a close
            // racing with the post are swallowed.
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

        /// <summary>
        /// Only UserClosing is refused while locked; other close reasons, such as a Windows
        /// shutdown, still close the window.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Пока идёт починка, окно не закрывается: результат должен дойти до хозяина.
            if (Locked && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only when the cursor is over it and it actually
            // scrolled.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes unless a repair is running.
            if (e.KeyCode == Keys.Escape && !Locked)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel frame inside the Padding(1) border, only when the form is top
            // level.
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore)
        {
            // UseMnemonic off keeps an ampersand in a text from being turned into an access-key
            // underline.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false,
            };
        }
    }
}
