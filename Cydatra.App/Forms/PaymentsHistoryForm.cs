/*
 * Shows the account's payment history as a list that grows page by page, fetched on a thread-pool
 * worker. BeginLoad asks for the first page and BeginLoadMore for the next by the stored cursor;
 * both go through FetchPage, which posts the result back via OnUi. ApplyPage merges the entries,
 * skips repeated ids and decides whether another page exists. LayoutContent then shows either one
 * status line (loading, error with retry, empty) or the rows with an optional error and "more"
 * button, and resizes the window within fixed bounds. A preview mode fills the same state from
 * built-in sample pages without any network request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// История платежей аккаунта (раздел из Профиля). Страницы приходят из
    /// <see cref="TrialApi.GetPayments"/> в фоне: первая — при открытии, следующая — по
    /// непрозрачному курсору, когда список докручен до конца или нажата «Показать ещё».
    /// Строки подписываются <see cref="PaymentHistoryTexts"/>.
    /// </summary>
    public sealed class PaymentsHistoryForm : Form
    {
        /// <summary>
        /// Design units, as in the logs window: cardWidth = 600 - 2 - 32 = 566 and inner = 522. The
        /// window height is kept between 240 and 672.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int RowGap = 10;
        private const int MaxWindowHeight = 672;
        private const int MinWindowHeight = 240;
        /// <summary>Насколько близко к концу списка должна дойти прокрутка, чтобы подгрузить дальше.</summary>
        private const int LoadAheadPx = 120;

        private const string MoreLabel = "Показать ещё";
        private const string RetryLabel = "Повторить";

        /// <summary>
        /// _api and _clientToken are null in preview; outside preview, BeginLoad treats a missing
        /// one as "not signed in".
        /// </summary>
        private readonly TrialApi _api;
        private readonly string _clientToken;
        /// <summary>
        /// When set, no request is sent: BeginLoad returns at once and BeginLoadMore serves
        /// _previewNextPage.
        /// </summary>
        private readonly bool _preview;

        private ScrollHost _scroll;
        private Card _card;
        private Label _statusLabel;
        private FlatButton _retryButton;
        private FlatButton _moreButton;
        private Label _moreError;
        /// <summary>
        /// Every label and divider made by BuildRows. They are owned here and disposed by
        /// ClearRows.
        /// </summary>
        private readonly List<Control> _rows = new List<Control>();

        /// <summary>
        /// All loaded entries in arrival order. Entries without an id skip the duplicate check in
        /// ApplyPage.
        /// </summary>
        private readonly List<PaymentHistoryEntry> _entries = new List<PaymentHistoryEntry>();
        private readonly HashSet<string> _seenIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Kept null unless another page exists, so a non-null value always goes with _hasMore.
        /// </summary>
        private string _nextCursor;
        private bool _hasMore;
        /// <summary>
        /// Separates "not requested yet" from "loaded, nothing there" when choosing the status
        /// text.
        /// </summary>
        private bool _loadedOnce;
        private bool _loading;
        /// <summary>
        /// A failure of the first page replaces the list. A failure of a later page is held in
        /// _moreErrorText and shown under the rows, with the button relabelled Retry.
        /// </summary>
        private string _loadError;
        private string _moreErrorText;
        /// <summary>Превью: вторая страница, которую отдаст «Показать ещё» без сети.</summary>
        private List<PaymentHistoryEntry> _previewNextPage;
        /// <summary>
        /// The inner width the rows were built for. -1 forces a rebuild on the next layout.
        /// </summary>
        private int _rowsWidth = -1;

        public PaymentsHistoryForm(TrialApi api, string token)
            : this(api, token, false)
        {
        }

        private PaymentsHistoryForm(TrialApi api, string token, bool preview)
        {
            _api = api;
            _clientToken = token;
            _preview = preview;

            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Окно превью без сети. <paramref name="tier"/>: «empty» — платежей нет, «error» —
        /// первая страница не загрузилась, «loading» — идёт загрузка, «more» — первая страница
        /// с продолжением (кнопка отдаёт вторую), иначе — одна страница записей разных видов.
        /// </summary>
        internal static PaymentsHistoryForm CreateForPreview(string tier)
        {
            // Null becomes empty, and the value is trimmed and lowercased; anything unrecognised
            // falls to the default sample page.
            string t = (tier ?? string.Empty).Trim().ToLowerInvariant();
            var form = new PaymentsHistoryForm(null, null, true);
            DateTime now = DateTime.UtcNow;
            switch (t)
            {
                case "empty":
                    form.ApplyPage(new PaymentsHistoryPage());
                    break;
                case "error":
                    // _loadedOnce stays false here. The loading branch in LayoutContent excludes
                    // preview, so the error text shows, and the retry button is visible because
                    // _preview is set.
                    form._loadError = "Не удалось загрузить историю платежей";
                    break;
                case "loading":
                    // Nothing ever clears _loading in preview, so the loading text stays.
                    form._loading = true;
                    break;
                case "more":
                    {
                        // The cursor differs from the current null cursor, so ApplyPage counts it
                        // as moved and keeps the more button.
                        PaymentsHistoryPage first = PreviewPage(now, 0);
                        first.HasMore = true;
                        first.NextCursor = "preview_2";
                        form._previewNextPage = PreviewPage(now, 1).Payments;
                        form.ApplyPage(first);
                        break;
                    }
                default:
                    form.ApplyPage(PreviewPage(now, 0));
                    break;
            }
            // Build laid out an empty state; this repeats the layout for the state chosen above.
            form.LayoutContent();
            return form;
        }

        /// <summary>
        /// Index 0 gives four entries and any other index gives two older ones. Ids differ across
        /// both, so all six survive deduplication.
        /// </summary>
        private static PaymentsHistoryPage PreviewPage(DateTime now, int index)
        {
            var page = new PaymentsHistoryPage();
            if (index == 0)
            {
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_6", Kind = "auto_renewal", Status = "pending", PlanTitle = "Cydatra · 1 месяц · 3 устройства", AmountRub = 299, CreatedAtUtc = now.AddMinutes(-20) });
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_5", Kind = "traffic_topup", Status = "succeeded", AmountRub = 149, PaidAtUtc = now.AddDays(-9) });
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_4", Kind = "auto_renewal", Status = "succeeded", PlanTitle = "Cydatra · 1 месяц · 3 устройства", AmountRub = 299, PaidAtUtc = now.AddDays(-31) });
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_3", Kind = "subscription", Status = "succeeded", PlanTitle = "Cydatra · 1 месяц · 3 устройства", AmountRub = 249, DiscountRub = 50, PaidAtUtc = now.AddDays(-61) });
            }
            else
            {
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_2", Kind = "manual_renewal", Status = "succeeded", PlanTitle = "Cydatra · 3 месяца · 1 устройство", AmountRub = 599, RefundedAmountRub = 200, PaidAtUtc = now.AddDays(-150) });
                page.Payments.Add(new PaymentHistoryEntry { Id = "p_1", Kind = "subscription", Status = "canceled", PlanTitle = "Cydatra · 1 месяц · 1 устройство", CreatedAtUtc = now.AddDays(-152) });
            }
            return page;
        }

        // ---------- построение ----------

        private void Build()
        {
            Text = "Cydatra — история платежей";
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
            // Starts at the minimum height; LayoutContent grows the window to fit its content.
            ClientSize = new Size(WindowWidth, MinWindowHeight);

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            // Прокрутка двигает содержимое — так видно, что список докручен до конца.
            _scroll.Content.LocationChanged += delegate { MaybeLoadMoreOnScroll(); };

            // Added after the scroll host, so it docks first and takes the top edge.
            var titleBar = new TitleBar { Text = "История платежей", ShowMinimize = false };
            titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(titleBar);

            int cardWidth = WindowWidth - Padding.Horizontal - Pad * 2;
            int inner = cardWidth - CardInset * 2;

            _card = new Card { Location = new Point(Pad, Pad), Width = cardWidth, Height = 120 };
            _scroll.Content.Controls.Add(_card);

            _statusLabel = Caption(string.Empty, new Rectangle(CardInset, CardInset, inner, 36),
                Brand.FontBody, Brand.TextMuted, ContentAlignment.TopLeft);
            _card.Controls.Add(_statusLabel);

            // Position is a starting value; LayoutContent places the button under the status text.
            _retryButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = RetryLabel,
                Bounds = new Rectangle(CardInset, 64, 112, 32),
                BackColor = Color.White,
                Visible = false,
            };
            _retryButton.Click += delegate { BeginLoad(); };
            _card.Controls.Add(_retryButton);

            // Spans the full inner width; its top is set by LayoutContent.
            _moreButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = MoreLabel,
                Bounds = new Rectangle(CardInset, 0, inner, 34),
                BackColor = Color.White,
                Visible = false,
            };
            _moreButton.Click += delegate { BeginLoadMore(); };
            _card.Controls.Add(_moreButton);

            _moreError = Caption(string.Empty, new Rectangle(CardInset, 0, inner, 18),
                Brand.FontSmall, Brand.Danger, ContentAlignment.MiddleLeft);
            _moreError.Visible = false;
            _card.Controls.Add(_moreError);

            LayoutContent();
        }

        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Width of one unwrapped line without padding, in layout units. AddRow uses it to size the
        /// amount column.
        /// </summary>
        private int TextWidth(string text, Font font)
        {
            return Dpi.ToLayout(this, TextRenderer.MeasureText(text ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
        }

        /// <summary>
        /// Removes and disposes every row control, then resets _rowsWidth so the next layout builds
        /// rows again.
        /// </summary>
        private void ClearRows()
        {
            foreach (Control row in _rows)
            {
                _card.Controls.Remove(row);
                row.Dispose();
            }
            _rows.Clear();
            _rowsWidth = -1;
        }

        /// <summary>
        /// Two modes. With no entries, a status line shows loading, an error or the empty text.
        /// With entries, it shows the rows, then the optional next-page error and the more button.
        /// Either way it ends by sizing the card, the scroll content and the window.
        /// </summary>
        private void LayoutContent()
        {
            int inner = _card.Width - S(CardInset) * 2;
            int y = S(CardInset);

            bool showList = _entries.Count > 0;
            if (!showList)
            {
                ClearRows();
                _moreButton.Visible = false;
                _moreError.Visible = false;
                _retryButton.Visible = false;
                _statusLabel.Visible = true;
                // The loading text also shows before any request outside preview, as between Build
                // and OnLoad.
                if (_loading || (!_loadedOnce && _loadError == null && !_preview))
                {
                    _statusLabel.ForeColor = Brand.TextMuted;
                    _statusLabel.Text = "Загружаем историю платежей…";
                    y += S(36);
                }
                else if (_loadError != null)
                {
                    _statusLabel.ForeColor = Brand.Danger;
                    _statusLabel.Text = _loadError;
                    // Без входа повторять нечего: запрос всё равно не уйдёт.
                    bool canRetry = _preview || (_api != null && !string.IsNullOrEmpty(_clientToken));
                    // Where S returns its input: the status starts at 22, Retry covers 64–96, and
                    // y becomes 104, so the card is 126 tall. Without the button, y becomes 58.
                    _retryButton.SetBounds(S(CardInset), y + S(42), S(112), S(32));
                    _retryButton.Visible = canRetry;
                    y += canRetry ? S(82) : S(36);
                }
                else
                {
                    _statusLabel.ForeColor = Brand.TextMuted;
                    _statusLabel.Text = "Платежей пока нет. Когда вы оплатите подписку или пакет трафика, запись появится здесь.";
                    y += S(36);
                }
                // The height is measured only after the text is chosen, with a minimum of 20.
                _statusLabel.SetBounds(S(CardInset), S(CardInset), inner,
                    Math.Max(S(20), ContentView.MeasureTextFor(this, _statusLabel.Text, Brand.FontBody, inner)));
            }
            else
            {
                _statusLabel.Visible = false;
                _retryButton.Visible = false;
                // Rows are rebuilt when the width changed, after ApplyPage or OnLoad reset
                // _rowsWidth, or when none exist. A rebuild recreates every row.
                if (_rowsWidth != inner || _rows.Count == 0)
                {
                    BuildRows(inner);
                }
                // Further content starts below the lowest row control.
                y = _rows.Count == 0 ? y : RowsBottom();

                _moreError.Visible = _moreErrorText != null;
                if (_moreErrorText != null)
                {
                    _moreError.Text = _moreErrorText;
                    _moreError.SetBounds(S(CardInset), y + S(12), inner, S(18));
                    y += S(12) + S(18);
                }

                // After a failed next page the button reads Retry and still calls BeginLoadMore
                // with the same cursor.
                bool more = _hasMore && !string.IsNullOrEmpty(_nextCursor);
                _moreButton.Visible = more;
                if (more)
                {
                    // While the next page loads, the button stays visible in its busy state.
                    _moreButton.Busy = _loading;
                    _moreButton.Text = _moreErrorText != null ? RetryLabel : MoreLabel;
                    _moreButton.SetBounds(S(CardInset), y + S(14), inner, S(34));
                    y += S(14) + S(34);
                }
            }

            // Where S returns its input, a 126-tall card gives content 16 + 126 + 16 = 158 and
            // total 44 + 158 + 2 = 204, clamped up to 240. Lists taller than 672 scroll inside the
            // scroll host.
            _card.Height = y + S(CardInset);
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);

            int total = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Max(S(MinWindowHeight), Math.Min(S(MaxWindowHeight), total)));
        }

        /// <summary>
        /// The lowest bottom edge among row controls, or 0 when there are none.
        /// </summary>
        private int RowsBottom()
        {
            int bottom = 0;
            foreach (Control row in _rows)
            {
                if (row.Bottom > bottom)
                {
                    bottom = row.Bottom;
                }
            }
            return bottom;
        }

        /// <summary>
        /// Строки всех загруженных записей: заголовок и сумма в одну строку, под ними дата
        /// и пометки; между записями — тонкая линия.
        /// </summary>
        private void BuildRows(int inner)
        {
            // Layout is suspended while controls are added. ResumeLayout(false) does not run a
            // layout pass, because every control already has explicit bounds.
            ClearRows();
            _card.SuspendLayout();
            int y = S(CardInset);
            for (int i = 0; i < _entries.Count; i++)
            {
                // Between entries there is a gap, a 1-pixel line and another gap: with RowGap 10
                // that is 21 pixels in design units.
                if (i > 0)
                {
                    y += S(RowGap);
                    var line = new Panel
                    {
                        Bounds = new Rectangle(S(CardInset), y, inner, 1),
                        BackColor = Brand.Border,
                    };
                    _card.Controls.Add(line);
                    _rows.Add(line);
                    y += 1 + S(RowGap);
                }
                y = AddRow(_entries[i], y, inner);
            }
            _card.ResumeLayout(false);
            _rowsWidth = inner;
        }

        /// <summary>
        /// The amount column is the text width plus 6, capped at a third of inner (174 when inner
        /// is 522). The title gets the rest minus a 12 gap and is shortened with an ellipsis.
        /// </summary>
        private int AddRow(PaymentHistoryEntry entry, int y, int inner)
        {
            string amount = PaymentHistoryTexts.AmountText(entry);
            int amountWidth = amount.Length == 0 ? 0 : Math.Min(inner / 3, TextWidth(amount, Brand.FontBodySemibold) + S(6));

            // Cancelled entries are drawn in the muted colour, both title and amount.
            bool muted = string.Equals(entry.Status, "canceled", StringComparison.Ordinal);
            var title = Caption(PaymentHistoryTexts.TitleFor(entry),
                new Rectangle(S(CardInset), y, inner - amountWidth - (amountWidth > 0 ? S(12) : 0), S(20)),
                Brand.FontBodySemibold, muted ? Brand.TextMuted : Brand.Text, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            _card.Controls.Add(title);
            _rows.Add(title);

            if (amountWidth > 0)
            {
                var sum = Caption(amount, new Rectangle(S(CardInset) + inner - amountWidth, y, amountWidth, S(20)),
                    Brand.FontBodySemibold, muted ? Brand.TextMuted : Brand.Text, ContentAlignment.MiddleRight);
                _card.Controls.Add(sum);
                _rows.Add(sum);
            }
            y += S(20);

            // The details line wraps to the measured height. It uses the warning colour for
            // pending entries or a pending refund.
            string details = PaymentHistoryTexts.DetailsLine(entry);
            if (details.Length > 0)
            {
                int height = Math.Max(S(18), ContentView.MeasureTextFor(this, details, Brand.FontSmall, inner));
                bool attention = string.Equals(entry.Status, "pending", StringComparison.Ordinal) || entry.RefundPending;
                var sub = Caption(details, new Rectangle(S(CardInset), y + S(2), inner, height),
                    Brand.FontSmall, attention ? Brand.Warn : Brand.TextMuted, ContentAlignment.TopLeft);
                _card.Controls.Add(sub);
                _rows.Add(sub);
                y += S(2) + height;
            }
            return y;
        }

        // ---------- загрузка ----------

        protected override void OnLoad(EventArgs e)
        {
            // Clearing _rowsWidth makes rows built before the handle existed (in preview) rebuild
            // with scaled sizes. Fitting comes after LayoutContent because that call sets
            // ClientSize.
            base.OnLoad(e);
            _rowsWidth = -1;
            LayoutContent();
            WindowFit.FitToWorkArea(this, 8);
            if (!_preview)
            {
                BeginLoad();
            }
        }

        /// <summary>Первая страница (открытие окна, «Повторить» после ошибки).</summary>
        private void BeginLoad()
        {
            if (_preview || _loading)
            {
                return;
            }
            // Without an API or token nothing is sent; the sign-in message shows as a load error.
            if (_api == null || string.IsNullOrEmpty(_clientToken))
            {
                _loadedOnce = true;
                _loadError = "Войдите в аккаунт, чтобы увидеть историю платежей";
                LayoutContent();
                return;
            }

            // Loading is set and the error cleared before layout, so the status switches to the
            // loading text while the request runs.
            _loading = true;
            _loadError = null;
            LayoutContent();
            FetchPage(null, true);
        }

        /// <summary>Следующая страница по курсору — кнопкой или прокруткой до конца.</summary>
        private void BeginLoadMore()
        {
            if (_loading || !_hasMore || string.IsNullOrEmpty(_nextCursor))
            {
                return;
            }
            // Preview serves the stored second page once. That page has no cursor, so ApplyPage
            // ends paging and the button disappears.
            if (_preview)
            {
                var page = new PaymentsHistoryPage();
                if (_previewNextPage != null)
                {
                    page.Payments.AddRange(_previewNextPage);
                }
                _previewNextPage = null;
                ApplyPage(page);
                LayoutContent();
                return;
            }

            _loading = true;
            // Clearing the old error restores the "more" label while the request runs.
            _moreErrorText = null;
            LayoutContent();
            FetchPage(_nextCursor, false);
        }

        private void FetchPage(string cursor, bool first)
        {
            // Fields are copied into locals for the worker thread.
            TrialApi api = _api;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PaymentsHistoryPage page = null;
                string error = null;
                try
                {
                    // Any exception becomes user-facing text; only the exception type is logged.
                    page = api.GetPayments(token, cursor);
                }
                catch (Exception ex)
                {
                    AppLog.Write("payments_history_fetch_fail " + (first ? "first" : "next") + " " + ex.GetType().Name);
                    error = first
                        ? "Не удалось загрузить историю платежей. Проверьте интернет и повторите."
                        : "Не удалось загрузить следующие платежи.";
                }

                PaymentsHistoryPage capturedPage = page;
                string capturedError = error;
                OnUi(delegate
                {
                    // Runs on the UI thread. An error leaves loaded entries in place.
                    _loading = false;
                    if (capturedError != null)
                    {
                        if (first)
                        {
                            _loadError = capturedError;
                        }
                        else
                        {
                            _moreErrorText = capturedError;
                        }
                    }
                    else
                    {
                        if (first)
                        {
                            // A successful first page replaces the list, so a retry cannot
                            // duplicate entries. The cursor is reset so the moved check in
                            // ApplyPage compares against null.
                            _entries.Clear();
                            _seenIds.Clear();
                            _nextCursor = null;
                            ClearRows();
                        }
                        ApplyPage(capturedPage);
                    }
                    LayoutContent();
                });
            });
        }

        /// <summary>
        /// Добавляет записи страницы (повторы по id — если между запросами пришёл новый платёж
        /// и страницы сдвинулись — пропускаются) и запоминает, есть ли продолжение.
        /// </summary>
        private void ApplyPage(PaymentsHistoryPage page)
        {
            _loadedOnce = true;
            _loadError = null;
            _moreErrorText = null;
            // A null page ends paging without touching the entries already loaded.
            if (page == null)
            {
                _hasMore = false;
                _nextCursor = null;
                return;
            }
            foreach (PaymentHistoryEntry entry in page.Payments)
            {
                if (entry == null)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(entry.Id) && !_seenIds.Add(entry.Id))
                {
                    continue;
                }
                _entries.Add(entry);
            }
            // Курсор, который не сдвинулся, означал бы бесконечную подгрузку одной и той же страницы.
            bool moved = !string.IsNullOrEmpty(page.NextCursor) && !string.Equals(page.NextCursor, _nextCursor, StringComparison.Ordinal);
            // Example: the server repeats the current cursor with HasMore true; moved is false, so
            // paging stops instead of fetching the same page forever.
            _hasMore = page.HasMore && moved;
            _nextCursor = _hasMore ? page.NextCursor : null;
            _rowsWidth = -1;
        }

        private void MaybeLoadMoreOnScroll()
        {
            // There is no automatic loading after a next-page failure, so scrolling does not keep
            // retrying; only the button retries.
            if (_loading || !_hasMore || _moreErrorText != null || !IsHandleCreated)
            {
                return;
            }
            // Content Top is negative when scrolled. With Top -300 and height 400, viewBottom is
            // 700; with the card bottom at 780 and a 120 margin, 700 ≥ 660, so the next page
            // loads.
            int viewBottom = -_scroll.Content.Top + _scroll.Height;
            if (viewBottom >= _card.Bottom - S(LoadAheadPx))
            {
                BeginLoadMore();
            }
        }

        // ---------- служебное ----------

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host when the cursor is over it and it used the delta;
            // otherwise default handling runs.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        private void OnUi(MethodInvoker action)
        {
            // Drops the callback if the form is disposed or has no handle. The catches cover the
            // window closing between that check and BeginInvoke.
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

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets Escape close the form even when a child control has focus.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws a 1-pixel frame inside the Padding(1) border of the borderless form, only when
            // top-level.
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// AutoSize is off because the layout code sets bounds. UseMnemonic false keeps '&amp;' in
        /// titles literal.
        /// </summary>
        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = align,
                UseMnemonic = false,
            };
        }
    }
}
