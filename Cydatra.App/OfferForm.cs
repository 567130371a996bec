/*
 * Shows one discount offer as a borderless dialog and lets the user claim it or pay for one of its
 * terms. In claim mode it shows a single claim button, and in pay mode one pay button per term. A
 * button press sets _payBusy, disables the UI and queues a worker on the thread pool. The worker
 * calls BillingApi and posts every result back through OnUi, which uses BeginInvoke. The claim
 * path fetches the offer again and rebuilds the buttons. The pay path checks the server's offer
 * against the shown one, chooses between the saved card and a payment page, and then opens a
 * browser or polls the charge. The caller reads the public flags after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// The personal offer screen: a discount carrying one discounted price per term,
    /// either claimed first or paid right away.
    /// </summary>
    internal sealed class OfferForm : Form
    {
        const int WindowWidth = 500;
        const int Pad = 16;
        const int CardInset = 22;
        /// <summary>
        /// Caps the height of the client area in LayoutContent, and anything taller scrolls inside
        /// _scroll.
        /// </summary>
        const int MaxWindowHeight = 672;
        const string TitleText = "Специальное предложение";
        const string LaterLabel = "Не сейчас";
        const string ClaimLabel = "Сохранить скидку";
        const string ClaimSignUpLabel = "Создать аккаунт и сохранить скидку";
        const string ClaimSavedText = "Скидка сохранена — выберите срок.";
        const string ClaimSavedNoPriceText = "Скидка сохранена — она появится в «Тарифах».";
        const string OfferMovedText = "Предложение обновилось — проверьте условия и нажмите ещё раз.";
        const string OfferCheckFailedText = "Не удалось связаться с сервером — попробуйте ещё раз.";
        /// <summary>
        /// PollSavedCharge sleeps this long before each status read, so the 90 s deadline below
        /// allows about 30 reads.
        /// </summary>
        const int PollIntervalMs = 3000;
        const int PollDeadlineMs = 90000;

        readonly BillingApi _billing;
        /// <summary>
        /// EnsureToken calls this only when _clientToken is empty, and it may be null, as in the
        /// preview.
        /// </summary>
        readonly Func<string> _acquireToken;
        readonly Action<string, string> _track;

        /// <summary>
        /// ShowOffer replaces this after a claim or a price move, and the pay and claim workers
        /// read it from thread-pool threads.
        /// </summary>
        OfferInfo _offer;
        string _clientToken;
        /// <summary>
        /// Set on the UI thread when a worker starts and cleared by the UI callbacks. While it is
        /// true, StartPay and StartClaim ignore clicks and OnFormClosing refuses to close the
        /// dialog.
        /// </summary>
        bool _payBusy;
        /// <summary>
        /// Recomputed by each BuildPayButtons call. In claim mode StartPay, the saved-card look-up,
        /// the card note and the legal line are all off.
        /// </summary>
        bool _claimMode;
        /// <summary>
        /// Set by ShowFullPrices. From then on the pay worker skips the fresh-offer check,
        /// CreatePayment sends no offer fields and the card note stays hidden.
        /// </summary>
        bool _offerGone;
        ScrollHost _scroll;
        TitleBar _bar;
        Card _card;
        Label _titleLabel;
        Label _textLabel;
        Label _planLabel;
        Label _pricesLabel;
        /// <summary>
        /// Holds either one claim button or one pay button per term in _offer.Periods order, and
        /// ShowFullPrices relies on that index match.
        /// </summary>
        FlatButton[] _payButtons;
        Label _autoRenewNote;
        int _goneFullRub;
        Label _statusLabel;
        FlatButton _laterButton;
        Label _cardNote;
        /// <summary>
        /// Null whenever no card note is shown. StartPay hands it to the worker only while the note
        /// is visible.
        /// </summary>
        string _shownCardLast4;
        /// <summary>
        /// Makes sure the billing read runs at most once per dialog, even though ShowOffer calls
        /// LookUpSavedCard again.
        /// </summary>
        bool _cardLookupStarted;
        PayLegalLine _legalLine;
        readonly ContentStore _content;
        /// <summary>
        /// At most one document window is open, and its FormClosed handler clears this field.
        /// </summary>
        LegalForm _legalForm;

        /// <summary>True once the user pressed a pay or claim button.</summary>
        public bool Accepted { get; private set; }

        /// <summary>True once the server confirms the payment — the caller re-checks status.</summary>
        public bool Paid { get; private set; }

        /// <summary>True once the offer button claimed the discount.</summary>
        public bool Claimed { get; private set; }

        /// <summary>The discounted offer the server returned after the claim.</summary>
        public OfferInfo ClaimedOffer { get; private set; }

        /// <summary>When the payment was handed over to the browser or the copied link,
        /// or the saved-card charge ran out of waiting time.</summary>
        public DateTime? PaymentStartedUtc { get; private set; }

        /// <summary>Set when the server asked for an email: the caller opens «Тарифы»,
        /// which holds the email step.</summary>
        public bool PlansRequested { get; private set; }

        /// <summary>
        /// Build lays everything out before a window handle exists, so S returns design values
        /// there, and Dpi.ApplyDesignScale then scales the finished form.
        /// </summary>
        public OfferForm(BillingApi billing, string clientToken, Func<string> acquireToken,
            OfferInfo offer, ContentStore content, Action<string, string> track)
        {
            _billing = billing;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            _offer = offer;
            // A null tracker becomes a no-op delegate, so the workers can call _track without
            // checking.
            _track = track ?? delegate(string n, string c) { };
            _content = content;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        // Used by the marketing scene renderer (Program.PreviewOfferScreenshot): the SAME
        // build on a synthetic personal offer; a null billing client skips the saved-card look-up.
        internal static OfferForm CreateForPreview(string state)
        {
            bool publicState = string.Equals(state, "public", StringComparison.OrdinalIgnoreCase);
            bool noCardState = string.Equals(state, "nocard", StringComparison.OrdinalIgnoreCase);
            OfferInfo offer = new OfferInfo {
                CampaignId = "preview",
                IsPublic = publicState,
                ClaimToken = publicState ? "preview" : null,
                OfferToken = "preview",
                Title = "Персональная скидка 50%",
                Text = "Только для вас: продлите подписку со скидкой — все серверы и вся скорость вернутся сразу после оплаты.",
                DiscountPercent = 50,
                PlanCode = "personal",
                PlanTitle = "Личная",
                ValidUntilUtc = DateTime.UtcNow.AddDays(10)
            };
            offer.Periods.Add(new OfferPeriod { PeriodCode = "1m", FullRub = 300, OfferRub = 150 });
            offer.Periods.Add(new OfferPeriod { PeriodCode = "6m", FullRub = 1620, OfferRub = 810 });
            // With a null billing client, StartPay and StartClaim return at once and
            // LookUpSavedCard skips, so the preview never makes network calls.
            OfferForm form = new OfferForm(null, null, null, offer, null, null);
            // The preview sets the card note directly because no look-up runs for it. The public
            // and nocard states leave the note hidden.
            if (!publicState && !noCardState)
                form.ShowSavedCard("4242");
            return form;
        }

        void Build()
        {
            Text = "Cydatra — Специальное предложение";
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.DoubleBuffered = true;
            // With no system frame, the TitleBar provides the close button and OnPaint draws the
            // one-pixel outline.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding keeps docked children off the edge, so the border painted in
            // OnPaint stays visible.
            Padding = new Padding(1);
            // Lets OnKeyDown see Escape even when a child control has the focus.
            KeyPreview = true;

            _scroll = new ScrollHost {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg
            };
            Controls.Add(_scroll);

            _bar = new TitleBar { Text = TitleText, ShowMinimize = false };
            _bar.CloseRequested += delegate { Close(); };
            Controls.Add(_bar);

            _card = new Card {
                Location = new Point(Pad, Pad),
                Width = CardWidth()
            };
            _scroll.Content.Controls.Add(_card);

            // Labels start with placeholder bounds, and LayoutContent gives them their real
            // positions and heights.
            _titleLabel = MakeLabel(_offer.Title, Brand.FontTitle, Brand.Text);
            _textLabel = MakeLabel(_offer.Text ?? string.Empty, Brand.FontBody, Brand.TextMuted);
            _planLabel = MakeLabel(PlanLine(), Brand.FontSmall, Brand.TextMuted);
            // Must exist before BuildPayButtons, which writes the price list into it in claim
            // mode.
            _pricesLabel = MakeLabel(string.Empty, Brand.FontBody, Brand.Text);
            _pricesLabel.Visible = false;
            BuildPayButtons();

            _autoRenewNote = MakeLabel(string.Empty, Brand.FontSmall, Brand.TextMuted);
            // As written, this empties and hides the note on every call, so LayoutContent never
            // places it.
            UpdateAutoRenewNote();

            _cardNote = MakeLabel(string.Empty, Brand.FontSmall, Brand.TextMuted);
            _cardNote.Visible = false;

            _legalLine = new PayLegalLine {
                BackColor = Brand.Surface,
                Bounds = new Rectangle(CardInset, CardInset, InnerWidth(), 16)
            };
            _legalLine.OfferClicked += delegate { OpenLegal(LegalKind.Offer); };
            _legalLine.PrivacyClicked += delegate { OpenLegal(LegalKind.Privacy); };
            _card.Controls.Add(_legalLine);

            _statusLabel = MakeLabel(string.Empty, Brand.FontSmall, Brand.TextMuted);
            _statusLabel.Visible = false;

            _laterButton = new FlatButton {
                Kind = FlatButtonKind.Secondary,
                Text = LaterLabel,
                Width = S(InnerWidth()),
                Height = S(38),
                BackColor = Color.White
            };
            // Close goes through OnFormClosing, so it does nothing while a worker holds _payBusy.
            _laterButton.Click += delegate { Close(); };
            _card.Controls.Add(_laterButton);

            LayoutContent();
        }

        /// <summary>
        /// Rebuilds the action buttons: a single claim button, or one pay button per term.
        /// </summary>
        void BuildPayButtons()
        {
            // ShowOffer rebuilds the buttons after a claim, so the old ones are taken off the card
            // and disposed before the array is replaced.
            if (_payButtons != null)
            {
                for (int i = 0; i < _payButtons.Length; i++)
                {
                    _card.Controls.Remove(_payButtons[i]);
                    _payButtons[i].Dispose();
                }
            }
            _claimMode = OfferPayPolicy.RequiresClaim(_offer);
            if (_claimMode)
            {
                // The label depends on whether a session exists, because without one the claim
                // worker creates the account first.
                FlatButton claim = MakeActionButton(ClaimButtonLabel(HasSession()));
                claim.Click += delegate { StartClaim(); };
                _payButtons = new[] { claim };
                // Claim mode has no per-term buttons, so the discounted prices go into the text
                // label. An empty list hides it.
                _pricesLabel.Text = PriceLines(_offer);
                _pricesLabel.Visible = _pricesLabel.Text.Length > 0;
                UpdateAutoRenewNote();
                return;
            }
            _payButtons = new FlatButton[_offer.Periods.Count];
            for (int i = 0; i < _offer.Periods.Count; i++)
            {
                OfferPeriod period = _offer.Periods[i];
                FlatButton pay = MakeActionButton(OfferPayPolicy.PayButtonLabel(period));
                // Each handler captures its own period, so pressing the second button pays for the
                // second term.
                OfferPeriod chosen = period;
                pay.Click += delegate { StartPay(chosen); };
                _payButtons[i] = pay;
            }
            // In pay mode the button labels carry the prices, so the separate price list is
            // cleared.
            _pricesLabel.Text = string.Empty;
            _pricesLabel.Visible = false;
            UpdateAutoRenewNote();
        }

        void UpdateAutoRenewNote()
        {
            // Build calls BuildPayButtons, and so this method, before _autoRenewNote is created.
            if (_autoRenewNote == null)
                return;
            _autoRenewNote.Text = string.Empty;
            _autoRenewNote.Visible = false;
        }

        FlatButton MakeActionButton(string text)
        {
            FlatButton pay = new FlatButton {
                Kind = FlatButtonKind.Primary,
                Text = text,
                Width = S(InnerWidth()),
                Height = S(38),
                BackColor = Color.White
            };
            // The button joins the card at once, and LayoutContent sets its final position.
            _card.Controls.Add(pay);
            return pay;
        }

        internal static string ClaimButtonLabel(bool signedIn)
        {
            return signedIn ? ClaimLabel : ClaimSignUpLabel;
        }

        /// <summary>Discounted prices, one line per term.</summary>
        internal static string PriceLines(OfferInfo offer)
        {
            // A null offer gives an empty string, which hides the price label.
            if (offer == null)
                return string.Empty;
            StringBuilder lines = new StringBuilder(96);
            for (int i = 0; i < offer.Periods.Count; i++)
            {
                // Puts a separator between entries only, so two terms give two lines with no
                // trailing newline, and zero terms give an empty string.
                if (lines.Length > 0)
                    lines.Append(Environment.NewLine);
                lines.Append(OfferPayPolicy.PeriodPriceText(offer.Periods[i]));
            }
            return lines.ToString();
        }

        /// <summary>Pay button label with the full price, used after the offer was refused.</summary>
        internal static string FullPriceButtonLabel(OfferPeriod period, int fullRub)
        {
            // Uses the full amount that the caller passes in, which can differ from period.FullRub
            // after a rejection.
            return "Оплатить " + OfferPayPolicy.PeriodTitle(period.PeriodCode) + " — " + PaymentForm.FormatRub(fullRub);
        }

        bool HasSession()
        {
            return !string.IsNullOrEmpty(_clientToken);
        }

        Label MakeLabel(string text, Font font, Color color)
        {
            Label label = new Label {
                Text = text ?? string.Empty,
                AutoSize = false,
                Font = font,
                ForeColor = color,
                BackColor = Brand.Surface,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false,
                Bounds = new Rectangle(CardInset, CardInset, InnerWidth(), 20)
            };
            _card.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Builds the plan and expiry line. With both parts it joins them with one space. With only
        /// an expiry date it gives just the date part. With neither it gives an empty string, and
        /// LayoutContent then hides the label.
        /// </summary>
        string PlanLine()
        {
            string line = string.Empty;
            if (!string.IsNullOrEmpty(_offer.PlanTitle))
                line = "Тариф «" + _offer.PlanTitle + "».";
            if (_offer.ValidUntilUtc.HasValue)
            {
                string until = "Действует до " + PaymentForm.FormatDate(
                    _offer.ValidUntilUtc.Value.ToLocalTime()) + ".";
                line = line.Length == 0 ? until : line + " " + until;
            }
            return line;
        }

        static int CardWidth()
        {
            return 452;
        }

        static int InnerWidth()
        {
            // 452 − 2 × 22 = 408 design pixels for labels and buttons.
            return CardWidth() - 2 * CardInset;
        }

        int S(int value)
        {
            // Before a handle exists the design value passes through unchanged, and afterwards
            // Dpi.Scale converts it for the form's current DPI.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Stacks every block from top to bottom with a running physical y. Each optional block
        /// shows itself only when it has text. The method then sizes the card, the scroll content
        /// and the window from the final y. Every change to text or state calls it again.
        /// </summary>
        void LayoutContent()
        {
            int inner = S(InnerWidth());
            int pad = S(CardInset);
            int y = pad;
            // The title starts at the inset with no extra gap, and its bottom edge becomes the
            // running y.
            y = PlaceLabel(_titleLabel, Brand.FontTitle, inner, pad, 0);

            bool hasText = _textLabel.Text.Length > 0;
            _textLabel.Visible = hasText;
            if (hasText)
                y = PlaceLabel(_textLabel, Brand.FontBody, inner, y, 12);

            bool hasPlan = _planLabel.Text.Length > 0;
            _planLabel.Visible = hasPlan;
            if (hasPlan)
                y = PlaceLabel(_planLabel, Brand.FontSmall, inner, y, 12);

            bool hasPrices = _pricesLabel.Text.Length > 0;
            _pricesLabel.Visible = hasPrices;
            if (hasPrices)
                y = PlaceLabel(_pricesLabel, Brand.FontBody, inner, y, 12);

            // A 16-pixel design gap separates the text from the first button, and buttons are
            // spaced 8 pixels apart.
            y += S(16);
            for (int i = 0; i < _payButtons.Length; i++)
            {
                _payButtons[i].SetBounds(pad, y, inner, _payButtons[i].Height);
                y += _payButtons[i].Height + S(8);
            }

            if (_autoRenewNote.Visible)
            {
                y = PlaceLabel(_autoRenewNote, Brand.FontSmall, inner, y, 4);
                y += S(4);
            }

            bool showCardNote = CardNoteShown();
            _cardNote.Visible = showCardNote;
            if (showCardNote)
            {
                y = PlaceLabel(_cardNote, Brand.FontSmall, inner, y, 0);
                y += S(4);
            }

            // The offer and privacy links show only next to pay buttons, not in claim mode.
            bool showLegalLine = !_claimMode;
            _legalLine.Visible = showLegalLine;
            if (showLegalLine)
            {
                // When the links do not fit the inner width, the line takes a 34-pixel slot on two
                // lines instead of 16.
                bool twoLines = !PayLegalLine.FitsOneLine(this, _legalLine.Font, inner);
                _legalLine.TwoLines = twoLines;
                _legalLine.SetBounds(pad, y, inner, S(twoLines ? 34 : 16));
                y = _legalLine.Bottom + S(8);
            }

            bool hasStatus = _statusLabel.Text.Length > 0;
            _statusLabel.Visible = hasStatus;
            if (hasStatus)
            {
                y = PlaceLabel(_statusLabel, Brand.FontSmall, inner, y, 4);
                y += S(4);
            }

            y += S(4);
            _laterButton.SetBounds(pad, y, inner, _laterButton.Height);
            y += _laterButton.Height;
            // The card ends one inset below the Later button.
            _card.Height = y + S(CardInset);

            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);
            // Adds 44 design pixels for the title bar plus the padding. At 100 % a 400-pixel card
            // gives 16 + 400 + 16 = 432 of content and 44 + 432 + 2 = 478 wanted, which is under
            // the 672 cap.
            int wanted = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, wanted));
        }

        int PlaceLabel(Label label, Font font, int innerPhysical, int y, int gapBefore)
        {
            // y is already physical, and only the design-pixel gap is scaled. At 100 %, with y =
            // 100 and a gap of 12, the top is 112, and a measured height of 18 returns 130.
            int top = y + (gapBefore > 0 ? S(gapBefore) : 0);
            // The height is the measured wrapped text height, with a floor of one small line, so
            // an empty label still takes 16 design pixels.
            int height = Math.Max(S(16), ContentView.MeasureTextFor(this, label.Text, font, innerPhysical));
            label.SetBounds(S(CardInset), top, innerPhysical, height);
            return top + height;
        }

        bool CardNoteShown()
        {
            // The note needs known last digits, pay mode and a live offer. The pay worker uses the
            // same test to decide which card the user saw.
            return !string.IsNullOrEmpty(_shownCardLast4) && !_claimMode && !_offerGone;
        }

        void ShowSavedCard(string last4)
        {
            // Empty digits are stored as null, so CardNoteShown stays false.
            _shownCardLast4 = string.IsNullOrEmpty(last4) ? null : last4;
            _cardNote.Text = OfferPayPolicy.SavedCardNote(_shownCardLast4);
            LayoutContent();
        }

        /// <summary>
        /// One background billing read decides whether the saved-card note is shown.
        /// Failures stay silent — the note is hinted, never asserted.
        /// </summary>
        void LookUpSavedCard()
        {
            // The claim-mode check comes before the flag is set, so a lookup skipped at OnShown in
            // claim mode can still run after a claim switches to pay buttons.
            if (_cardLookupStarted || _billing == null || _claimMode || _offerGone || !HasSession())
                return;
            _cardLookupStarted = true;
            // Copies the client and token into locals, so the queued work does not read fields the
            // UI thread may change.
            BillingApi billing = _billing;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BillingInfo info = null;
                try
                {
                    info = billing.GetBilling(token);
                }
                catch (Exception ex)
                {
                    AppLog.Write("offer_saved_card lookup_fail " + ex.GetType().Name);
                }
                // The result is posted even when the read fails, with info left null. OnUi drops
                // it if the dialog has already closed.
                OnUi(delegate { ApplySavedCard(info); });
            });
        }

        void ApplySavedCard(BillingInfo info)
        {
            // A card counts only when the server reports recurring charges as available.
            string last4 = (info != null && info.RecurrentsAvailable) ? info.SavedCardLast4 : null;
            // The state is checked again on the UI thread, because a payment, a claim or a
            // rejection may have started while the read ran.
            bool show = !string.IsNullOrEmpty(last4) && !_payBusy && !_claimMode && !_offerGone;
            // Logs only whether a card exists and whether the note was shown, never the digits.
            AppLog.Write("offer_saved_card shown=" + (show ? "1" : "0") + " card=" + (string.IsNullOrEmpty(last4) ? "0" : "1"));
            if (!show)
                return;
            ShowSavedCard(last4);
        }

        /// <summary>Same light document window as PaymentForm / PlansForm — reached from the legal line under the pay buttons.</summary>
        void OpenLegal(LegalKind kind)
        {
            // Brings the open document window forward instead of opening a second one.
            if (_legalForm != null && !_legalForm.IsDisposed)
            {
                _legalForm.Activate();
                return;
            }
            _legalForm = new LegalForm(_content, kind);
            _legalForm.FormClosed += delegate { _legalForm = null; };
            _legalForm.Show(this);
        }

        void StartPay(OfferPeriod period)
        {
            // The billing check makes preview clicks inert, and the claim-mode check keeps
            // claim-mode clicks from paying.
            if (_payBusy || _billing == null || _claimMode)
                return;
            // An explicit pay code from the server wins, and otherwise one is derived from the
            // plan and term. When neither exists the click does nothing and no busy state is set.
            string code = string.IsNullOrEmpty(period.PayCode)
                ? OfferPayPolicy.PayCode(_offer.PlanCode, period.PeriodCode)
                : period.PayCode;
            if (code == null)
                return;
            _payBusy = true;
            Accepted = true;
            _track("offer_accepted", _offer.CampaignId);
            AppLog.Write("funnel step=checkout_started source=offer");
            // Read on the UI thread at click time. The worker uses it to decide on the saved card
            // only when the user actually saw it.
            string shownCard = CardNoteShown() ? _shownCardLast4 : null;
            // Disables every button, including Later, until a callback clears the busy state.
            SetBusyUi("Создаём платёж…");
            ThreadPool.QueueUserWorkItem(delegate { PayWorker(code, period, shownCard); });
        }

        void StartClaim()
        {
            // Unlike StartPay, this has no claim-mode check. The button only exists in claim mode.
            if (_payBusy || _billing == null)
                return;
            _payBusy = true;
            Accepted = true;
            SetBusyUi(HasSession() ? "Сохраняем скидку…" : "Создаём аккаунт…");
            ThreadPool.QueueUserWorkItem(delegate { ClaimWorker(); });
        }

        /// <summary>
        /// Runs on a thread pool thread. Any exception, including a failed account creation in
        /// EnsureToken, is reported as a network failure and can be retried.
        /// </summary>
        void ClaimWorker()
        {
            string token = _offer.ClaimToken;
            string campaignId = _offer.CampaignId;
            try
            {
                // Creates the anonymous account when there is no session, so the claim can go
                // through for a new user.
                string clientToken = EnsureToken();
                _billing.WarmUp();
                OfferClaimResult result = _billing.ClaimOffer(clientToken, token);
                if (result != OfferClaimResult.Ok)
                {
                    AppLog.Write("offer_claim_failed " + result);
                    ClaimFailedOnUi(result);
                    return;
                }
                // After a successful claim the offer is read again. The discounted prices come
                // from this second read, not from the claim reply.
                OfferInfo freshOffer = _billing.GetOfferResponse(clientToken).Offer;
                // A missing, unpayable or empty offer, or one from another campaign, still counts
                // as claimed. The user is told the discount waits in «Тарифы», and the buttons
                // stay disabled because NoteOnUi passes false.
                if (freshOffer == null || !freshOffer.CanPay || freshOffer.Periods.Count == 0
                    || !string.Equals(freshOffer.CampaignId, campaignId, StringComparison.Ordinal))
                {
                    AppLog.Write("offer_claim_no_personal_offer");
                    Claimed = true;
                    NoteOnUi(ClaimSavedNoPriceText);
                    return;
                }
                Claimed = true;
                ClaimedOffer = freshOffer;
                OnUi(delegate { ApplyClaimedOffer(freshOffer); });
            }
            catch (Exception ex)
            {
                AppLog.Write("offer_claim_fail " + ex.GetType().Name + ": " + ex.Message);
                ClaimFailedOnUi(OfferClaimResult.Network);
            }
        }

        /// <summary>Outcomes after which a repeated claim cannot succeed.</summary>
        internal static bool ClaimOutcomeIsFinal(OfferClaimResult result)
        {
            // Invalid, Accepted and Duplicate cannot change on a retry. Every other result,
            // Network included, leaves the button usable.
            return result == OfferClaimResult.Invalid
                || result == OfferClaimResult.Accepted
                || result == OfferClaimResult.Duplicate;
        }

        void ClaimFailedOnUi(OfferClaimResult result)
        {
            string message = PaymentForm.ClaimFailureText(result);
            if (!ClaimOutcomeIsFinal(result))
            {
                FailOnUi(message);
                return;
            }
            // A final outcome disables the claim button and drops the price list, so nothing
            // invites another try.
            StatusOnUi(message, Brand.Danger, false, true);
        }

        void ApplyClaimedOffer(OfferInfo offer)
        {
            ShowOffer(offer, ClaimSavedText);
        }

        void ShowOffer(OfferInfo offer, string status)
        {
            // Clears the busy state first. ShowOffer is the callback that ends a claim or a
            // price-move check.
            _payBusy = false;
            _offer = offer;
            _titleLabel.Text = _offer.Title ?? string.Empty;
            _textLabel.Text = _offer.Text ?? string.Empty;
            _planLabel.Text = PlanLine();
            // May switch the dialog from claim mode to pay buttons, because the fresh offer
            // decides the mode.
            BuildPayButtons();
            _laterButton.Enabled = true;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = status;
            _statusLabel.Visible = true;
            LayoutContent();
            // Runs last, so the look-up sees the new mode. It does nothing if a look-up already
            // ran in pay mode.
            LookUpSavedCard();
        }

        /// <summary>
        /// Runs on a thread pool thread. An exception that escapes the inner steps is classified in
        /// the outer catch as an offer rejection, a missing email or a generic failure.
        /// </summary>
        void PayWorker(string code, OfferPeriod period, string shownCard)
        {
            try
            {
                string token = EnsureToken();
                _billing.WarmUp();
                OfferInfo payOffer = _offer;
                // Once full prices are on screen there is no offer left to check, so _offer is
                // passed as it stands and CreatePayment ignores it.
                if (!_offerGone)
                {
                    OfferInfo freshOffer;
                    FreshOfferVerdict verdict;
                    try
                    {
                        freshOffer = _billing.GetOfferResponse(token).Offer;
                    }
                    catch (Exception refreshException)
                    {
                        AppLog.Write("offer_pay_refresh_fail " + refreshException.GetType().Name);
                        // A failed check read keeps the buttons enabled for a retry instead of
                        // paying against an unchecked offer.
                        FailOnUi(OfferCheckFailedText);
                        return;
                    }
                    verdict = CheckFreshOffer(_offer, period, freshOffer, DateTime.UtcNow);
                    if (verdict != FreshOfferVerdict.Pay)
                    {
                        AppLog.Write("offer_pay_stale " + verdict
                            + " (кампания " + (string.IsNullOrEmpty(_offer.CampaignId) ? "—" : _offer.CampaignId) + ")");
                        OfferMovedOnUi(verdict, freshOffer);
                        return;
                    }
                    // Pays with the server's copy. CheckFreshOffer has just confirmed that its
                    // prices equal the shown ones.
                    payOffer = freshOffer;
                }
                BillingInfo billing = null;
                // Billing is best effort here. A failed read leaves null, and the code below
                // treats null as allowing auto-renewal.
                try { billing = _billing.GetBilling(token); }
                catch (Exception) { }
                // The policy gets the gone flag, the billing data and the card the user saw.
                // Without a shown card the worker pays through a payment page.
                bool useSaved = OfferPayPolicy.UseSavedCard(_offerGone, billing, shownCard);
                if (!useSaved && !string.IsNullOrEmpty(shownCard))
                    AppLog.Write("offer_pay_saved_skip billing=" + (billing == null ? "none" : "ok") + " gone=" + (_offerGone ? "1" : "0"));
                bool autoRenew = billing == null || billing.RecurrentsAvailable;
                PayResponse response;
                try
                {
                    response = CreatePayment(token, code, payOffer, useSaved, autoRenew);
                }
                catch (ApiException first)
                {
                    // Only a saved-card attempt is retried, and only once, as a payment-page
                    // payment. Any other failure falls through to the outer catch.
                    if (!useSaved || !OfferPayPolicy.ShouldFallBackToRedirect(first.Code))
                        throw;
                    useSaved = false;
                    response = CreatePayment(token, code, payOffer, false, autoRenew);
                }
                if (response == null || string.IsNullOrEmpty(response.PaymentId))
                {
                    FailOnUi("Платёж не создался. Попробуйте ещё раз.");
                    return;
                }
                LogPaymentCreated(response, period);
                // A payment page link means the user confirms in a browser. Only absolute http or
                // https links are opened.
                if (IsSafeUrl(response.ConfirmationUrl))
                {
                    OpenBrowser(response.ConfirmationUrl);
                    return;
                }
                // Without a link, only a saved-card charge can go on, by polling. A payment-page
                // payment with no link has nothing to show.
                if (!useSaved)
                {
                    FailOnUi("Платёжная страница недоступна. Попробуйте ещё раз.");
                    return;
                }
                PollSavedCharge(token, code, payOffer, response.PaymentId, period, autoRenew);
            }
            catch (Exception ex)
            {
                // Non-API exceptions reach ClassifyPayFailure as null.
                OfferPayRejection rejection = BillingApi.ClassifyPayFailure(ex as ApiException);
                if (rejection.IsOfferProblem)
                {
                    AppLog.Write("offer_pay_rejected " + rejection.Code);
                    // The server refused the discount, so the dialog switches to full prices
                    // instead of failing.
                    OfferGoneOnUi(rejection, period);
                    return;
                }
                if (ex is ApiException apiEx && string.Equals(apiEx.Code, "need_email", StringComparison.Ordinal))
                {
                    // No email on the account: the plans screen holds the email step —
                    // hand the user there.
                    AppLog.Write("offer_pay_fail need_email — веду в «Тарифы», к шагу почты");
                    PlansRequested = true;
                    // The busy flag is cleared first, because otherwise OnFormClosing would refuse
                    // this Close.
                    OnUi(delegate { _payBusy = false; Close(); });
                    return;
                }
                AppLog.Write("offer_pay_fail " + ex.GetType().Name + ": " + ex.Message);
                FailOnUi("Оплата не прошла. Попробуйте ещё раз или откройте «Тарифы».");
            }
        }

        /// <summary>The offer was refused: show full prices right in this dialog.</summary>
        void OfferGoneOnUi(OfferPayRejection rejection, OfferPeriod paidPeriod)
        {
            // The rejection text is built on the worker thread, and only the UI changes are
            // posted.
            string message = PaymentForm.OfferRejectionText(rejection);
            OnUi(delegate { ShowFullPrices(message, rejection, paidPeriod); });
        }

        void ShowFullPrices(string message, OfferPayRejection rejection, OfferPeriod paidPeriod)
        {
            _payBusy = false;
            // From here on, every pay button pays the full price through the plain Pay call.
            _offerGone = true;
            // Records an amount only when the offer has a single term and that term was the one
            // paid for, and otherwise records 0.
            _goneFullRub = paidPeriod != null && _offer.Periods.Count == 1 && _offer.Periods[0] == paidPeriod
                ? OfferPricePolicy.FullPriceAfterRejection(rejection, paidPeriod.FullRub)
                : 0;
            UpdateAutoRenewNote();
            // Bounded by both lengths because claim mode has one button for several terms. Each
            // button keeps its original click handler, so pressing it pays for the same term
            // again.
            for (int i = 0; i < _payButtons.Length && i < _offer.Periods.Count; i++)
            {
                OfferPeriod period = _offer.Periods[i];
                // Only the rejected term gets the price adjusted for the rejection, and the others
                // show their FullRub. A null paidPeriod from OfferMovedOnUi leaves every term at
                // FullRub.
                int fullRub = period == paidPeriod
                    ? OfferPricePolicy.FullPriceAfterRejection(rejection, period.FullRub)
                    : period.FullRub;
                _payButtons[i].Text = FullPriceButtonLabel(period, fullRub);
                _payButtons[i].Enabled = true;
            }
            _laterButton.Enabled = true;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = message;
            _statusLabel.Visible = true;
            LayoutContent();
        }

        /// <summary>The check before pay found that the offer on screen is no longer the
        /// offer on the server — new prices and terms are on screen, or full prices are.</summary>
        void OfferMovedOnUi(FreshOfferVerdict verdict, OfferInfo fresh)
        {
            // Changed prices on the same campaign show the new offer and buttons, and the user
            // must press again to pay the new amount.
            if (verdict == FreshOfferVerdict.PriceMoved && fresh != null)
            {
                OnUi(delegate { ShowOffer(fresh, OfferMovedText); });
                return;
            }
            // An offer that cannot be paid yet and an offer that is gone both fall back to full
            // prices, each with its own message.
            string message = verdict == FreshOfferVerdict.NotPayable
                ? "Скидка пока не применилась — проверьте цену и нажмите ещё раз."
                : OfferMovedText;
            OnUi(delegate { ShowFullPrices(message, null, null); });
        }

        /// <summary>Compares the offer on screen with the one the server returns right
        /// before the pay call.</summary>
        internal static FreshOfferVerdict CheckFreshOffer(OfferInfo shown, OfferPeriod shownPeriod,
            OfferInfo fresh, DateTime nowUtc)
        {
            // The checks run from identity to price: liveness, campaign, term, pay code,
            // payability, then amounts. For example, shown 1m at 150/300 against a fresh 1m at
            // 120/300, with the same campaign and code and CanPay set, gives PriceMoved. Equal
            // amounts give Pay.
            if (shown == null || shownPeriod == null)
                return FreshOfferVerdict.Gone;
            if (!OfferPricePolicy.IsLive(fresh, nowUtc))
                return FreshOfferVerdict.Gone;
            if (!string.Equals(fresh.CampaignId, shown.CampaignId, StringComparison.Ordinal))
                return FreshOfferVerdict.Gone;
            string shownCode = string.IsNullOrEmpty(shownPeriod.PayCode)
                ? OfferPayPolicy.PayCode(shown.PlanCode, shownPeriod.PeriodCode)
                : shownPeriod.PayCode;
            OfferPeriod freshPeriod = OfferPricePolicy.FindPeriod(fresh, shownPeriod.PeriodCode);
            if (freshPeriod == null)
                return FreshOfferVerdict.Gone;
            string freshCode = string.IsNullOrEmpty(freshPeriod.PayCode)
                ? OfferPayPolicy.PayCode(fresh.PlanCode, freshPeriod.PeriodCode)
                : freshPeriod.PayCode;
            // An empty shown code or a code that differs means the term now stands for another
            // product, and that counts as Gone.
            if (string.IsNullOrEmpty(shownCode) || !string.Equals(shownCode, freshCode, StringComparison.Ordinal))
                return FreshOfferVerdict.Gone;
            // Payability is checked only after identity matches, so NotPayable means the same
            // offer cannot be paid right now.
            if (!fresh.CanPay)
                return FreshOfferVerdict.NotPayable;
            if (freshPeriod.OfferRub != shownPeriod.OfferRub || freshPeriod.FullRub != shownPeriod.FullRub)
                return FreshOfferVerdict.PriceMoved;
            return FreshOfferVerdict.Pay;
        }

        internal static string AmountMismatchText(int shownRub, int serverRub)
        {
            // Shown before the saved-card charge completes.
            return "Сумма платежа изменилась. " + PaymentForm.PriceChangedText(shownRub, serverRub);
        }

        internal static string AmountMismatchPaidText(int shownRub, int serverRub)
        {
            // Used after a saved-card charge succeeded with an amount different from the shown
            // one.
            return "Списали " + PaymentForm.FormatRub(serverRub) + " вместо " + PaymentForm.FormatRub(shownRub)
                + ". Напишите в «Поддержку», если это ошибка.";
        }

        void NoteOnUi(string message)
        {
            // A note leaves the buttons disabled but Later enabled.
            StatusOnUi(message, Brand.TextMuted, false);
        }

        void StatusOnUi(string message, Color color, bool payEnabled)
        {
            StatusOnUi(message, color, payEnabled, false);
        }

        /// <summary>
        /// Every status callback ends the busy state, so the dialog can close again. dropPrices
        /// also hides the claim-mode price list.
        /// </summary>
        void StatusOnUi(string message, Color color, bool payEnabled, bool dropPrices)
        {
            OnUi(delegate
            {
                _payBusy = false;
                if (dropPrices)
                {
                    _pricesLabel.Text = string.Empty;
                    _pricesLabel.Visible = false;
                }
                for (int i = 0; i < _payButtons.Length; i++)
                    _payButtons[i].Enabled = payEnabled;
                _laterButton.Enabled = true;
                _statusLabel.ForeColor = color;
                _statusLabel.Text = message;
                _statusLabel.Visible = true;
                LayoutContent();
            });
        }

        /// <summary>
        /// One place for the create call: after FULL prices are on screen (_offerGone) the
        /// offer fields are not sent.
        /// </summary>
        PayResponse CreatePayment(string token, string code, OfferInfo offer, bool useSaved, bool autoRenew)
        {
            // After full prices are shown, no offer fields and no saved card go to the server. The
            // plain Pay call takes only the code and the auto-renew flag.
            if (_offerGone)
                return _billing.Pay(token, code, autoRenew);
            return _billing.PayWithOffer(token, code, autoRenew, offer, useSaved);
        }

        /// <summary>Logs the server's renewal amount; a mismatch with the shown full price reports itself.</summary>
        static void LogPaymentCreated(PayResponse response, OfferPeriod period)
        {
            // Only logs a mismatch. For example, a shown full price of 300 and a server renewal of
            // 330 add a pay_renewal_mismatch line, and the user sees nothing.
            int? serverRub = response.RenewalAmountRub;
            AppLog.Write("offer_pay_created renewal_rub=" + PaymentForm.RenewalRubText(serverRub));
            if (period != null && period.FullRub > 0 && serverRub.HasValue && serverRub.Value != period.FullRub)
                AppLog.Write("pay_renewal_mismatch shown=" + period.FullRub.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " server=" + serverRub.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>The server's own amount for the payment just created; null means unknown.</summary>
        int? ServerAmountRub(string token, string paymentId)
        {
            // Any failure, or a missing id or status, gives null, which means the amount is
            // unknown.
            if (string.IsNullOrEmpty(paymentId))
                return null;
            try
            {
                PaymentStatus status = _billing.GetPaymentStatus(token, paymentId);
                return status == null ? (int?)null : status.AmountRub;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs on the worker thread until the charge succeeds, is canceled or reaches the
        /// deadline. A different server amount shows a red warning but does not stop the polling.
        /// </summary>
        void PollSavedCharge(string token, string code, OfferInfo payOffer, string paymentId, OfferPeriod period, bool autoRenew)
        {
            // Compares the discounted price the user saw with the server's amount for this
            // payment.
            int shownRub = period.OfferRub;
            int? serverRub = ServerAmountRub(token, paymentId);
            bool mismatch = PaymentForm.PriceChanged(shownRub, serverRub);
            if (mismatch)
            {
                AppLog.Write("offer_pay_amount_mismatch");
                SetStatusOnUi(AmountMismatchText(shownRub, serverRub.Value), Brand.Danger);
            }
            else
                SetStatusOnUi("Списываем с сохранённой карты…");
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(PollDeadlineMs);
            while (DateTime.UtcNow < deadline)
            {
                // Sleeps before each read, so the first status read comes 3 s after the charge was
                // created.
                Thread.Sleep(PollIntervalMs);
                PaymentStatus status;
                try
                {
                    status = _billing.GetPaymentStatus(token, paymentId);
                }
                catch (Exception)
                {
                    continue;
                }
                if (status == null)
                    continue;
                if (status.IsSucceeded)
                {
                    // Set on the worker thread. With a mismatch the dialog stays open showing the
                    // charged amount, and otherwise it closes.
                    Paid = true;
                    if (mismatch)
                        StatusOnUi(AmountMismatchPaidText(shownRub, serverRub.Value), Brand.Danger, false);
                    else
                        OnUi(delegate { _payBusy = false; Close(); });
                    return;
                }
                if (status.IsCanceled)
                {
                    AppLog.Write("offer_pay_saved_canceled -> платёжная страница");
                    // A canceled saved-card charge gets one payment-page attempt, and a missing or
                    // non-http link ends in a failure message.
                    PayResponse retry = CreatePayment(token, code, payOffer, false, autoRenew);
                    if (retry != null && IsSafeUrl(retry.ConfirmationUrl))
                    {
                        LogPaymentCreated(retry, period);
                        OpenBrowser(retry.ConfirmationUrl);
                        return;
                    }
                    FailOnUi("Оплата не прошла. Попробуйте ещё раз или откройте «Тарифы».");
                    return;
                }
            }
            // The charge is still pending after the deadline. The caller gets the start time and
            // can check the status itself.
            PaymentStartedUtc = DateTime.UtcNow;
            if (mismatch)
                StatusOnUi(AmountMismatchText(shownRub, serverRub.Value), Brand.Danger, false);
            else
                OnUi(delegate { _payBusy = false; Close(); });
        }

        void OpenBrowser(string url)
        {
            string fail;
            // PaymentPageOpen builds the list of launch attempts from the URL and the default
            // browser. The delegate looks up an alternative browser's executable.
            PaymentOpenPlan plan = PaymentPageOpen.PlanFor(url, DefaultBrowser.Kind(),
                delegate(string alt) { return BrowserExtensionsPage.ExecutablePath(alt); });
            IList<BrowserLaunch> plan2 = plan.Attempts;
            // When no usable browser exists, the link goes to the clipboard with a message for
            // opening it elsewhere.
            if (plan.Kind == PaymentOpenPlanKind.None)
            {
                AppLog.Write("offer_pay_open_skip browser=" + plan.DefaultBrowser + " alt=none");
                PaymentStartedUtc = DateTime.UtcNow;
                CopyPayLinkOnUi(url, false, noBrowser: true);
                return;
            }
            if (plan2.Count == 0)
            {
                AppLog.Write("offer_pay_open_fail no_url");
                FailOnUi("Не удалось открыть платёжную страницу.");
                return;
            }
            // Tries each launch in order. A failed user-level launch or an exception moves on to
            // the next attempt.
            for (int n = 0; n < plan2.Count; n++)
            {
                BrowserLaunch attempt = plan2[n];
                try
                {
                    if (attempt.RunAsUser)
                    {
                        if (!UserProcessLaunch.StartAsDesktopUser(attempt.FileName, attempt.Arguments, out fail))
                        {
                            AppLog.Write("offer_pay_open_fail attempt=" + (n + 1) + " as_user " + fail);
                            continue;
                        }
                    }
                    else
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            FileName = attempt.FileName,
                            Arguments = attempt.Arguments ?? string.Empty,
                            UseShellExecute = attempt.UseShellExecute
                        };
                        Process.Start(startInfo);
                    }
                    AppLog.Write(
                        (n == 0 ? "offer_pay_open_ok attempt=1" : "offer_pay_open_shell attempt=" + (n + 1))
                        + " browser=" + plan.DefaultBrowser
                        + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                    PaymentStartedUtc = DateTime.UtcNow;
                    // Success on the first attempt closes the dialog. A later attempt also copies
                    // the link as a backup, because the fallback may not have shown the page.
                    if (n == 0)
                        OnUi(delegate { _payBusy = false; Close(); });
                    else
                        CopyPayLinkOnUi(url, true);
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Write("offer_pay_open_fail attempt=" + (n + 1) + " " + ex.GetType().Name);
                }
            }
            // Every attempt failed, so the link is copied and the payment counts as started.
            PaymentStartedUtc = DateTime.UtcNow;
            CopyPayLinkOnUi(url, false);
        }

        /// <summary>Copies the payment link and tells the user where to paste it.</summary>
        void CopyPayLinkOnUi(string url, bool launched, bool noBrowser = false)
        {
            // The clipboard is written inside the UI callback, which runs on the form's STA thread
            // as Clipboard requires.
            OnUi(delegate
            {
                string message;
                Color color;
                try
                {
                    Clipboard.SetText(url);
                    AppLog.Write("offer_pay_copy_ok");
                    message = noBrowser
                        ? "Ссылки на этом компьютере открывает Internet Explorer — платёжная страница в нём не работает. Ссылка скопирована: откройте её на телефоне."
                        : (launched
                        ? "Если страница оплаты не открылась — ссылка уже скопирована, вставьте её в адресную строку браузера, можно на телефоне."
                        : "Браузер не открылся. Ссылка на оплату скопирована — вставьте её в адресную строку браузера, можно на телефоне.");
                    color = Brand.Warn;
                }
                catch (Exception ex)
                {
                    AppLog.Write("offer_pay_copy_fail " + ex.GetType().Name);
                    message = launched
                        ? "Если страница оплаты не открылась — напишите нам в поддержку, поможем оплатить."
                        : "Не удалось открыть платёжную страницу. Напишите нам в поддержку — поможем оплатить.";
                    color = Brand.Danger;
                }
                _payBusy = false;
                // Every caller shown sets PaymentStartedUtc before calling this, so the pay
                // buttons end up disabled and no second payment can start.
                bool inFlight = PaymentStartedUtc.HasValue;
                for (int i = 0; i < _payButtons.Length; i++)
                    _payButtons[i].Enabled = !inFlight;
                _laterButton.Enabled = true;
                _statusLabel.ForeColor = color;
                _statusLabel.Text = message;
                _statusLabel.Visible = true;
                LayoutContent();
            });
        }

        /// <summary>Buy flows create the anonymous account on the first pay.</summary>
        string EnsureToken()
        {
            // Caches a created token in _clientToken, so later calls and HasSession see the
            // session.
            string token = _clientToken;
            if (!string.IsNullOrEmpty(token))
                return token;
            // These exceptions land in the calling worker's catch, as a network failure for a
            // claim or a pay failure for a payment.
            if (_acquireToken == null)
                throw new InvalidOperationException("no session and no way to acquire one");
            token = _acquireToken();
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("trial did not return a token");
            _clientToken = token;
            return token;
        }

        static bool IsSafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;
            // Relative links and schemes other than http and https are rejected, so only web pages
            // reach the browser.
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Runs directly on the UI thread from the click handlers, before the worker is queued.
        /// </summary>
        void SetBusyUi(string status)
        {
            for (int i = 0; i < _payButtons.Length; i++)
                _payButtons[i].Enabled = false;
            _laterButton.Enabled = false;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = status;
            _statusLabel.Visible = true;
            LayoutContent();
        }

        void SetStatusOnUi(string status)
        {
            // Keeps the current colour and changes only the text.
            OnUi(delegate
            {
                _statusLabel.Text = status;
                LayoutContent();
            });
        }

        void SetStatusOnUi(string status, Color color)
        {
            OnUi(delegate
            {
                _statusLabel.ForeColor = color;
                _statusLabel.Text = status;
                LayoutContent();
            });
        }

        void FailOnUi(string message)
        {
            StatusOnUi(message, Brand.Danger, true);
        }

        void OnUi(MethodInvoker action)
        {
            // Results that arrive after the dialog closed are dropped. BeginInvoke posts the
            // action without making the worker wait, and a failure from it is ignored.
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(action);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The card look-up starts after the handle exists, so its OnUi callback can be posted.
            WindowFit.FitToWorkArea(this, 40);
            LookUpSavedCard();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closes the document window together with this dialog.
            if (_legalForm != null && !_legalForm.IsDisposed)
                _legalForm.Close();
            base.OnFormClosed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Blocks every close path while a worker runs, including the title bar, Escape and
            // Later.
            if (_payBusy)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll host gets the wheel first when the cursor is over it and it can scroll.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
                return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width − 1 and Height − 1 keep the one-pixel outline inside the client area.
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
