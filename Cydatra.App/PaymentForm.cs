/*
 * Sells subscriptions and traffic packages from inside the client, as a borderless window that
 * holds six pages (plan showcase, email step, waiting, success, current plan and traffic packages)
 * in one scroll host, with the current Stage deciding which page is visible. Server calls for
 * plans, account, email check, login, payment creation, payment status and packages run on
 * thread-pool threads, and OnUi posts their results back to the UI thread, where the screen fields
 * are updated. A purchase runs StartPayment, then the email step when no email is stored, then
 * BeginPay, ApplyPayResponse and OpenPaymentPage, and finally a 3-second poll timer that stops on
 * success, on cancellation or at a 10-minute deadline. Any change to the selection, offer, account
 * or flash text goes through LayoutPick and ApplyPageHeight, with sizes given in design pixels and
 * scaled by S once the window handle exists. A preview constructor loads built-in plans and jumps
 * to named states without any network access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    // Оплата прямо из клиента: подписка (автопродление вкл/выкл) и пакет трафика.
    // Ссылка даёт только показать страницу - если открытие не удалось, её можно
    // скопировать в буфер и открыть на телефоне или в другом браузере.
    public sealed class PaymentForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The six screens. GoTo stores the value and ApplyStage shows the matching page, runs that
        /// page's entry step and resizes the scroll content to fit it.
        /// </summary>
        private enum Stage
        {
            /// <summary>
            /// Showcase: one card per family, a term switch and per-card pay buttons; while plans
            /// are loading or failed it shows a message card with a retry button instead.
            /// </summary>
            Pick,
            /// <summary>
            /// Asks for the receipt email before BeginPay, and switches to a password field when
            /// the server says the address belongs to another account.
            /// </summary>
            Email,
            /// <summary>
            /// A payment exists, its page has been handed to a browser and the poll timer asks the
            /// server about its status.
            /// </summary>
            Waiting,
            /// <summary>
            /// Reached only after a status answer with IsSucceeded; the subtitle comes from
            /// SuccessText.
            /// </summary>
            Success,
            /// <summary>
            /// Summary of the current subscription for accounts that PlanScreenPolicy.ShowsMyPlan
            /// accepts; closing the showcase can return here.
            /// </summary>
            MyPlan,
            /// <summary>
            /// Traffic package list plus an optional card leading to the larger family.
            /// </summary>
            Upgrade
        }

        /// <summary>
        /// Client width in design pixels; the one-pixel Padding set in Build leaves PageWidth = 598
        /// for the pages.
        /// </summary>
        private const int WindowWidth = 600;
        /// <summary>
        /// Top and bottom margin of a page, and the smallest top CenteredTop allows when a card is
        /// taller than the page.
        /// </summary>
        private const int Pad = 16;
        /// <summary>
        /// Horizontal margin inside pages and cards; the showcase column is 598 - 2 * 22 = 554
        /// design pixels wide.
        /// </summary>
        private const int CardInset = 22;
        private const int SurfaceInset = 6;
        private const int PageWidth = 598;
        private const int ContextHeight = 18;
        private const int FlashHeight = 18;
        /// <summary>
        /// Default page height for stages without their own formula; with the 44-pixel title area
        /// and 2 pixels of padding the client area is 454 tall.
        /// </summary>
        private const int PageHeight = 408;
        /// <summary>
        /// Height of the list panel that holds the loading or error card when no showcase can be
        /// drawn.
        /// </summary>
        private const int MessageListHeight = 148;
        private const int WaitCardHeight = 300;
        private const int DoneCardHeight = 230;
        /// <summary>
        /// Starting height only; LayoutEmailCard recomputes the email card height from the fields
        /// that are currently shown.
        /// </summary>
        private const int EmailCardHeight = 310;
        private const int EmailSummaryHeight = 20;
        private const int EmailSubHeight = 36;
        /// <summary>
        /// Width of the email, waiting and done cards; placed at x = 59 they sit centred in the
        /// page, since (598 - 480) / 2 = 59.
        /// </summary>
        private const int StepCardWidth = 480;
        /// <summary>
        /// CardWidth = 598 - 2 * 16 = 566 and CardInnerWidth = 566 - 2 * 22 = 522, the space for
        /// content inside a full-width card.
        /// </summary>
        private const int CardWidth = 566;
        private const int CardInnerWidth = 522;
        /// <summary>
        /// The status timer fires every 3 seconds, and PollTimeoutMs (600000 ms, ten minutes) ends
        /// the wait, which allows roughly 200 ticks.
        /// </summary>
        private const int PollIntervalMs = 3000;
        private const int PollTimeoutMs = 600000;

        /// <summary>
        /// Default subtitle of the email card; ShowPasswordStep replaces it and EnterEmailStep puts
        /// it back.
        /// </summary>
        private static readonly string EmailSubText = "Пришлём на неё чек и доступ к подписке — по ней же вы войдёте на другом компьютере. Пароль придумывать не нужно.";

        /// <summary>
        /// Genitive month names indexed by Month - 1, used by DayMonthText and FormatDate.
        /// </summary>
        private static readonly string[] MonthNames = new[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };

        private readonly TrialApi _api;
        private readonly BillingApi _billing;
        private readonly AuthApi _auth;
        /// <summary>
        /// Not readonly: a successful login in ApplyLogin or a token obtained by EnsureToken
        /// replaces it on the UI thread.
        /// </summary>
        private string _clientToken;
        /// <summary>
        /// Called on a worker thread by EnsureToken when there is no session yet; when it is null,
        /// a missing token ends payment creation with an exception.
        /// </summary>
        private readonly Func<string> _acquireToken;
        /// <summary>
        /// True for the preview constructor and whenever no BillingApi was given; it blocks every
        /// network call and cache write.
        /// </summary>
        private readonly bool _demo;

        // Тарифы витрины: семейства и цены друг под другом
        private readonly List<BillingPlan> _plans = new List<BillingPlan>();
        /// <summary>
        /// _families and _familyBlocked run in parallel by index; SyncShowcase refills both, and
        /// ApplyCards reads them to build one card per family.
        /// </summary>
        private readonly List<string> _families = new List<string>();
        private bool[] _familyBlocked = new bool[0];
        /// <summary>
        /// Code of the plan whose price the pay buttons show; it can be null while no plans are
        /// loaded.
        /// </summary>
        private string _selectedCode;
        /// <summary>
        /// Set once the user has picked a term or card; after that SetShowcaseOffer no longer
        /// replaces the selection with the preselected code.
        /// </summary>
        private bool _pickedByHand;
        private string _selectedFamily;
        /// <summary>
        /// Result of the last RebuildList: true when server or cached plans exist and the card
        /// showcase replaced the message list.
        /// </summary>
        private bool _showcaseShown;
        private bool _termSwitchShown;
        private bool _chipShown;
        private bool _receiptShown;
        private bool _perksShown;
        /// <summary>
        /// Source tag sent with funnel events; StartRenew, StartFamilyUpgrade and LeaveToMyPlan
        /// switch it between "renew", "upgrade" and "plans".
        /// </summary>
        private string _funnelSource = "plans";
        /// <summary>
        /// When any subscription is discounted, every card reserves room for a struck-through price
        /// so the cards stay the same height.
        /// </summary>
        private bool _strikeReserved;
        private bool _statusShown;
        /// <summary>
        /// Also true when the list came from the local cache, since cached plans can be paid for
        /// just like live ones.
        /// </summary>
        private bool _plansFromServer;
        /// <summary>
        /// Non-zero only for a cached list; UpdateStatusLine then shows the date the prices were
        /// fetched.
        /// </summary>
        private long _plansCachedAtMs;
        private bool _plansLoading;
        private string _plansError;
        private OfferInfo _showcaseOffer;
        private Stage _stage;
        /// <summary>
        /// Set from BeginPay or StartTopup until the create response is applied; it locks the term
        /// switch, disables pay buttons and ignores card clicks.
        /// </summary>
        private bool _payInProgress;
        /// <summary>
        /// _confirmationUrl is the link that gets copied; _openUrl is what the browser opens:
        /// ConfirmationOpenUrl when the server sends one (_openUrlIsGo), otherwise the confirmation
        /// link.
        /// </summary>
        private string _confirmationUrl;
        private string _openUrl;
        private bool _openUrlIsGo;
        /// <summary>
        /// The payment being polled; StopPolling clears it, which makes any status answer still on
        /// its way be ignored.
        /// </summary>
        private string _paymentId;
        // Получилось ли (хоть один раз) запустить браузер для этой ссылки
        private bool _openedInBrowser;
        // Открыл не default-браузер, а запасной
        private bool _openedByShellOnly;
        // Все запуски упали
        private bool _openFailed;
        // Браузер по умолчанию не умеет показать страницу - показываем не срок
        // ожидания, а что нужен другой браузер и ссылка для телефона
        private bool _noUsableBrowser;
        /// <summary>
        /// Feedback text after copying the link; UpdateWaitingTexts shows it in place of the
        /// subtitle while PaymentWaitPolicy.ShowsCopyNote accepts its age.
        /// </summary>
        private string _copyNote;
        private DateTime _copyNoteUtc;
        /// <summary>
        /// _checking is set when the user returns from the payment page; _checkAnswered turns true
        /// on the first status answer that is still pending, which changes the subtitle.
        /// </summary>
        private bool _checking;
        private bool _checkAnswered;
        // Пока предыдущий запрос статуса ещё идёт, новый не запускаем
        private bool _pollBusy;
        /// <summary>
        /// Set by StartPolling to ten minutes ahead; PollTick checks it before each request.
        /// </summary>
        private DateTime _pollDeadlineUtc;
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Local expiry time from the success status, handed to MyPlanTexts.SuccessLine for the
        /// success subtitle.
        /// </summary>
        private DateTime? _paidUntilLocal;
        // Сколько раз сервер ответил о платеже в этом ожидании
        private int _pollAnswers;
        // Сервер не видел перехода на платёжную страницу
        private bool _serverUnseen;
        /// <summary>
        /// The open-trace log and funnel step for a payment are sent only once, after six status
        /// answers.
        /// </summary>
        private bool _openTraceSent;
        /// <summary>
        /// Outer scroll host of the whole window; its content height is set by ApplyPageHeight.
        /// </summary>
        private ScrollHost _scroll;
        private BufferedPanel _pickPage;
        private BufferedPanel _emailPage;
        private BufferedPanel _waitPage;
        private BufferedPanel _donePage;
        private Card _emailCard;
        private Card _waitCard;
        private Card _doneCard;
        private Label _contextLabel;
        private ContentView _paywallView;
        private ScrollHost _listPanel;
        /// <summary>
        /// Key of the paywall document last shown; SyncPaywall rebuilds the block only when this
        /// key changes.
        /// </summary>
        private string _paywallKey;
        private TermSwitch _termSwitch;
        private OfferChip _offerChip;
        private Label _flashLabel;
        private string _flashText;
        private TextLink _signInLink;
        // Last laid-out state of the sign-in link, so the pick layout is recomputed only
        // when the link actually appears or disappears.
        private bool _signInShown;
        private PayFooter _payFooter;
        private Label _receiptLabel;
        private PerksStrip _perks;
        private TrustLine _trust;
        /// <summary>
        /// One price card per family, created by EnsureCards and never removed; cards beyond the
        /// current family count are hidden by LayoutPick.
        /// </summary>
        private readonly List<PlanPriceCard> _cards = new List<PlanPriceCard>();
        /// <summary>
        /// Extra legal lines for layouts that ask for more than one legal band; the first band
        /// always goes to _payFooter.Legal.
        /// </summary>
        private readonly List<PayLegalLine> _stackLegals = new List<PayLegalLine>();
        /// <summary>
        /// Formatted amount shown in the waiting title; a changed server price replaces it once the
        /// user accepts the change.
        /// </summary>
        private string _payingAmount;
        private PaymentSpinner _spinner;
        private Label _waitTitle;
        private Label _waitSub;
        private FlatButton _waitOpenButton;
        private FlatButton _waitCopyButton;
        private Label _doneTitle;
        private Label _doneSub;
        private TextBox _emailBox;
        private Card _emailField;
        private Label _emailCaption;
        private Label _emailSummary;
        private bool _emailSummaryShown;
        private Label _passwordCaption;
        private Card _passwordField;
        private TextBox _passwordBox;
        private Label _emailSub;
        private Label _emailMessage;
        private LinkText _emailSuggestLink;
        private FlatButton _emailSubmit;
        private FlatButton _emailBack;
        private LinkText _passwordHelpLink;
        private LinkText _emailLoginLink;
        /// <summary>
        /// True after the server reports the email as taken; the card then shows the password field
        /// and submitting logs in instead of checking the address.
        /// </summary>
        private bool _emailNeedsPassword;
        private bool _emailBusy;
        /// <summary>
        /// Full corrected address offered after an undeliverable or bad-domain answer; clicking it
        /// fills the box and submits again.
        /// </summary>
        private string _emailSuggestion;
        /// <summary>
        /// Set when the new account was claimed but the server says no mail was sent; the waiting
        /// text then tells the user how to set a password.
        /// </summary>
        private bool _accessMailFailed;
        private string _demoReceiptEmail;
        /// <summary>
        /// At most one legal window at a time; its FormClosed handler clears this field and
        /// OnFormClosed closes it together with this form.
        /// </summary>
        private LegalForm _legalForm;
        /// <summary>
        /// Analytics callbacks supplied by the owner; TrackFunnel and TrackOfferFunnel swallow
        /// anything they throw.
        /// </summary>
        internal Action<string> Track;
        internal Action<string, string> TrackOffer;

        internal const string BrowserNoteText = "Страница оплаты откроется в браузере — вернитесь сюда после оплаты.";
        internal const string EmailContinueText = "Продолжить";
        internal const string ClaimNotAppliedText = "Скидка пока не применилась — проверьте цену и нажмите ещё раз.";

        private const int BrowserNoteHeight = 18;

        // Browser note + legal links: the footer below the buy button.
        internal const int PayFooterHeight = 46;

        private const int MyPlanGap = 12;
        private const int UpgradeTitleHeight = 22;
        private const int UpgradeFactsHeight = 18;
        private const int UpgradeRowHeight = 36;
        /// <summary>
        /// Visible surface of the upgrade card: its 136-pixel bounds minus 2 * SurfaceInset; the
        /// devices card works the same way, 80 - 12 = 68.
        /// </summary>
        internal const int MyPlanUpgradeSurface = 124;
        private const int DevicesCaptionHeight = 16;
        private const int DevicesValueHeight = 20;
        internal const int MyPlanDevicesSurface = 68;
        internal const int MyPlanRenewalHeight = 18;
        // "Управлять" in the right corner of the row.
        private const int RenewalLinkWidth = 96;
        private const int TopupRowHeight = 44;
        private const int TopupNoteHeight = 32;

        /// <summary>
        /// Where cancel, timeout and a canceled payment lead: back to the package page while a
        /// package payment is in flight, otherwise to the showcase.
        /// </summary>
        private Stage BackStage => _topupInFlight ? Stage.Upgrade : Stage.Pick;

        // We were buying a package, not a subscription.
        private int _topupGbInFlight;

        private BufferedPanel _myPlanPage;
        private BufferedPanel _upgradePage;
        private MyPlanHero _myPlanHero;
        private Card _myPlanUpgradeCard;
        private Label _myPlanUpgradeTitle;
        private Label _myPlanUpgradeFacts;
        private Label _myPlanUpgradePrice;
        private FlatButton _myPlanUpgradeButton;
        private Card _myPlanDevicesCard;
        private Label _myPlanDevicesCaption;
        private Label _myPlanDevicesValue;
        private Label _myPlanDevicesChevron;
        private Label _myPlanRenewal;
        private LinkText _myPlanRenewalLink;
        private Card _topupCard;
        private Label _topupMessage;
        private FlatButton _topupBuyButton;
        private PayFooter _topupFooter;
        private Label _upgradeFlash;
        private Card _familyCard;
        private Label _familyTitle;
        private Label _familyNote;
        private Label _familyPrice;
        private FlatButton _familyButton;

        /// <summary>
        /// Account state from the owner or from GetMe; it drives MyPlan, family blocking and the
        /// sign-in link.
        /// </summary>
        private AccountState _account;
        /// <summary>
        /// Loaded once per window by LoadBilling; where present, it takes priority over the account
        /// for the auto-renew flag and supplies the next charge amount.
        /// </summary>
        private BillingInfo _billingInfo;
        private readonly List<TopupPackage> _topups = new List<TopupPackage>();
        private string _selectedTopup;
        private bool _topupsLoading;
        private string _topupsError;
        /// <summary>
        /// Set once MyPlan has been shown or requested; after that ApplyAccountOnUi no longer jumps
        /// there, and closing the showcase returns to it.
        /// </summary>
        private bool _myPlanShownOnce;
        /// <summary>
        /// A renewal or upgrade heading; while it is set, ApplyAccountOnUi leaves the context label
        /// alone.
        /// </summary>
        private string _showcaseHeading;
        private bool _topupInFlight;
        /// <summary>
        /// The last created payment and its package size survive StopPolling, so a later return
        /// from the payment page can still check that payment once.
        /// </summary>
        private string _lastPaymentId;
        private int _lastPaymentTopupGb;
        private DateTime? _paymentStartedUtc;
        /// <summary>
        /// Stops a second one-off status check from starting while one is running.
        /// </summary>
        private bool _lastCheckBusy;
        /// <summary>
        /// Flags supplied by the owner: WasTrial and TrialOffer feed PlanStripPolicy, and Paywall
        /// turns on the content block above the showcase.
        /// </summary>
        internal bool WasTrial;
        internal bool TrialOffer = true;
        internal bool Paywall;
        private bool _billingLoading;

        // Какой экран открыть, когда станут известны тарифы и доступ.
        private PendingOpen _pendingOpen;

        private enum PendingOpen
        {
            None,
            Renew,
            Upgrade
        }

        /// <summary>
        /// Design height of the family upgrade card on the package page, also added in
        /// UpgradePageHeight.
        /// </summary>
        private const int FamilyCardHeight = 162;

        /// <summary>
        /// Document store for the paywall block and the legal windows.
        /// </summary>
        public ContentStore Content { get; set; }

        /// <summary>
        /// Normal constructor: live mode with real APIs, unless billing is null, which switches to
        /// preview.
        /// </summary>
        public PaymentForm(TrialApi api, BillingApi billing, AuthApi auth, string clientToken, Func<string> acquireToken)
            : this(api, billing, auth, clientToken, acquireToken, false, null)
        {
        }

        /// <summary>
        /// Build must run first so every control exists, then preview plans are loaded into those
        /// controls, and only then are design sizes scaled to the screen DPI.
        /// </summary>
        private PaymentForm(TrialApi api, BillingApi billing, AuthApi auth, string clientToken,
            Func<string> acquireToken, bool demo, string demoStage)
        {
            _api = api;
            _billing = billing;
            _auth = auth;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            _demo = demo || billing == null;
            Build();
            if (_demo)
            {
                LoadDemoPlans(demoStage);
            }
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Preview window with no APIs; state names a screen in LoadDemoPlans or LoadDemoMyPlan.
        /// </summary>
        internal static PaymentForm CreateForPreview(string state)
        {
            return new PaymentForm(null, null, null, "ct_preview", null, true, state);
        }

        /// <summary>
        /// The token may differ from the one passed in after a login or after EnsureToken obtained
        /// one, so the owner can read it back.
        /// </summary>
        public string ClientToken
        {
            get { return _clientToken; }
        }

        // "Забыли пароль?" — форма закрывается, а восстановление делает главное окно.
        public event EventHandler PasswordHelpRequested;

        // "Войти" — форма закрывается, а вход ведёт главное окно.
        public event EventHandler LoginRequested;

        /// <summary>
        /// Setting a non-empty code counts as a manual choice, so later offer updates keep it; null
        /// or empty clears both.
        /// </summary>
        public string SelectedCode
        {
            get { return _selectedCode; }
            set
            {
                _selectedCode = string.IsNullOrEmpty(value) ? null : value;
                _pickedByHand = _selectedCode != null;
            }
        }

        /// <summary>
        /// The setter goes through SetShowcaseOffer without keepSelection, so an unpicked selection
        /// may move to the new preselected term.
        /// </summary>
        public OfferInfo ShowcaseOffer
        {
            get { return _showcaseOffer; }
            set { SetShowcaseOffer(value, false); }
        }

        // keepSelection — витрину обновили прямо внутри экрана оплаты: выбор
        // пользователя и семейство трогать нельзя, иначе цена под кнопкой
        // сменится без его действия.
        private void SetShowcaseOffer(OfferInfo offer, bool keepSelection)
        {
            _showcaseOffer = offer;
            // Only during construction, before BuildPickPage creates the switch, is the offer
            // stored without rebuilding the showcase.
            if (_termSwitch == null)
            {
                return;
            }
            // Fallback chain: the preselected term, then the family's first plan, then the current
            // code, so the selection never becomes null here while the family has plans.
            if (!keepSelection && !_pickedByHand && !string.IsNullOrEmpty(_selectedFamily))
            {
                _selectedCode = PreselectCode(_selectedFamily) ?? FirstCodeOf(_selectedFamily) ?? _selectedCode;
            }
            RebuildList();
            UpdateSummary();
        }

        // The showcase offer came from the background offers poll while this window was open.
        public void ApplyShowcaseOffer(OfferInfo offer)
        {
            // OnUi drops calls while there is no handle, so before the window is shown the
            // property is set directly, unless the form is already disposed.
            if (!IsHandleCreated)
            {
                if (!IsDisposed && !Disposing)
                {
                    ShowcaseOffer = offer;
                }
                return;
            }
            OnUi(delegate { ShowcaseOffer = offer; });
        }

        /// <summary>
        /// Live means OfferPricePolicy considers the showcase offer valid right now, in UTC.
        /// </summary>
        private bool ShowcaseOfferLive()
        {
            return OfferPricePolicy.IsLive(_showcaseOffer, DateTime.UtcNow);
        }

        /// <summary>
        /// Returns true only when a discount applies. offerRub starts at the plan price (0 for a
        /// null plan) and is then an out argument of OfferPricePolicy.TryDiscount, which sets its
        /// final value; a null plan skips that call.
        /// </summary>
        private bool TryOfferPrice(BillingPlan plan, out int offerRub)
        {
            offerRub = plan == null ? 0 : plan.PriceRub;
            return plan != null && OfferPricePolicy.TryDiscount(_showcaseOffer, ShowcaseOfferLive(),
                plan.Code, PeriodOf(plan), plan.PriceRub, out offerRub);
        }

        // The price the account will actually be charged: the server price, or the
        // discounted amount while the showcase offer still applies.
        private int EffectiveRub(BillingPlan plan)
        {
            // The return value of TryOfferPrice is ignored here; only the amount is used.
            int offerRub;
            TryOfferPrice(plan, out offerRub);
            return offerRub;
        }

        /// <summary>
        /// Set only when a status answer reports success (or in the paid preview); CloseScreen
        /// turns it into DialogResult.OK.
        /// </summary>
        public bool Paid { get; private set; }

        /// <summary>
        /// Uses the current _funnelSource, which depends on how the showcase was entered.
        /// </summary>
        private void TrackFunnel(string eventName)
        {
            TrackFunnel(eventName, _funnelSource);
        }

        private void TrackFunnel(string eventName, string source)
        {
            // checkout_started also goes to the local log with its source, even when no tracker is
            // attached.
            if (string.Equals(eventName, "checkout_started", StringComparison.Ordinal))
            {
                AppLog.Write("funnel step=checkout_started source=" + source);
            }
            // The delegate is copied to a local before the null check, and its exceptions are
            // swallowed so analytics cannot interrupt the payment flow.
            Action<string> track = Track;
            if (track == null)
            {
                return;
            }
            try
            {
                track(eventName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Events without a campaign id are dropped, since they cannot be attributed to an offer.
        /// </summary>
        private void TrackOfferFunnel(string eventName, string campaignId)
        {
            Action<string, string> track = TrackOffer;
            if (track == null || string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            try
            {
                track(eventName, campaignId);
            }
            catch (Exception)
            {
            }
        }

        // Called after the payment page's return link: the status check starts here
        // instead of reopening the plan screen.
        public void OnPaymentReturn()
        {
            // The return link can arrive from another thread, so the whole reaction is posted to
            // the UI thread; failing to restore or activate the window is ignored.
            OnUi(delegate
            {
                try
                {
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    Activate();
                }
                catch (Exception)
                {
                }
                // Waiting with an active id polls that payment at once; otherwise a remembered
                // payment gets a single check; with neither, only the account line is refreshed.
                PaymentReturnAction action = ReturnActionFor(
                    _stage == Stage.Waiting,
                    _paymentId,
                    _lastPaymentId);
                if (action == PaymentReturnAction.CheckLast)
                {
                    CheckLastPaymentOnce();
                    return;
                }
                if (action == PaymentReturnAction.RefreshOnly)
                {
                    LoadAccountLine();
                    return;
                }
                // Resets the open flags so PaymentWaitCaption shows the checking text rather than
                // an open-failure text.
                _checking = true;
                _checkAnswered = false;
                _openedInBrowser = false;
                _openedByShellOnly = false;
                _noUsableBrowser = false;
                UpdateWaitingTexts();
                // One immediate request with force = true; it does not clear _pollBusy, so the
                // timer's own in-flight guard is unaffected.
                var pollId = _paymentId;
                ThreadPool.QueueUserWorkItem(delegate { PollWorker(pollId, true); });
            });
        }

        /// <summary>
        /// Creates every page and control once. Stages switch only visibility, and positions are
        /// set later by the Layout methods.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — тарифы и оплата";
            AutoScaleMode = AutoScaleMode.Dpi;
            // Controls are laid out for 96 DPI; Dpi.ApplyDesignScale in the constructor and S() at
            // layout time scale them to the screen.
            AutoScaleDimensions = new SizeF(96, 96);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // Контур в 1 px: без него светлое окно сливается с фоном.
            Padding = new Padding(1);
            KeyPreview = true;
            // 408 for the page, 44 for the title bar and 2 for the padding outline.
            ClientSize = new Size(WindowWidth, PageHeight + 44 + Padding.Vertical);

            // Pages: exactly one is visible. They all live in ScrollHost,
            // whose content is as tall as the active page.
            _scroll = new ScrollHost {Dock = DockStyle.Fill, BackColor = Brand.Bg};
            Controls.Add(_scroll);
            var content = _scroll.Content;

            // The custom title bar replaces the missing system border; its close button goes
            // through CloseScreen, so it can return to MyPlan instead of closing.
            var title = new TitleBar
            {
                Text = "Тарифы и оплата",
                ShowMinimize = false
            };
            title.CloseRequested += delegate { CloseScreen(); };
            Controls.Add(title);

            // Pages are created in the same order as the Stage values; all start hidden.
            _pickPage = NewPage(content);
            _emailPage = NewPage(content);
            _waitPage = NewPage(content);
            _donePage = NewPage(content);
            _myPlanPage = NewPage(content);
            _upgradePage = NewPage(content);
            BuildPickPage();
            BuildEmailPage();
            BuildWaitPage();
            BuildDonePage();
            BuildMyPlanPage();
            BuildUpgradePage();
            // Shows the initial page before the window is shown, so the window never appears
            // empty.
            ApplyStage();
            if (!_demo)
            {
                // Plans and account load only after Load, since OnUi needs a window handle to
                // deliver their answers.
                Load += delegate
                {
                    LoadPlans();
                    LoadAccountLine();
                };
            }
        }

        /// <summary>
        /// Every page starts at the origin of the scroll content; LayoutPagesIn later gives them
        /// all the same height.
        /// </summary>
        private static BufferedPanel NewPage(Control host)
        {
            var page = new BufferedPanel
            {
                Location = new Point(0, 0),
                Size = new Size(PageWidth, PageHeight),
                BackColor = Brand.Bg,
                Visible = false
            };
            host.Controls.Add(page);
            return page;
        }

        /// <summary>
        /// All controls start at the same top position; LayoutPick moves and shows them once the
        /// showcase state is known.
        /// </summary>
        private void BuildPickPage()
        {
            var left = CardInset;
            var width = PageWidth - 2 * CardInset;
            const int top = Pad;

            _paywallView = new ContentView
            {
                Bounds = new Rectangle(left, top, width, 0),
                BackColor = Brand.Bg,
                Visible = false
            };
            _pickPage.Controls.Add(_paywallView);

            // Context line with the account state or a renewal heading; it shares its row with the
            // sign-in link.
            _contextLabel = Caption(string.Empty, new Rectangle(left, top, width, 24), Brand.FontSmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _pickPage.Controls.Add(_contextLabel);

            _signInLink = new TextLink
            {
                Text = "Уже покупали? Войти",
                AlignRight = true,
                Bounds = new Rectangle(left + width - 160, top, 160, 24),
                Visible = false
            };
            _signInLink.Click += delegate { RequestLoginFromShowcase(); };
            _pickPage.Controls.Add(_signInLink);

            // Discount chip; SyncShowcase sets its text only while the offer is live.
            _offerChip = new OfferChip
            {
                Location = new Point(left, top),
                Visible = false
            };
            _pickPage.Controls.Add(_offerChip);

            // The switch is sized for three terms at first; LayoutPick later takes its width from
            // ShowcaseLayout.
            var switchWidth = TermSwitch.DesignWidthFor(3);
            _termSwitch = new TermSwitch
            {
                Bounds = new Rectangle(left + (width - switchWidth) / 2, top, switchWidth, TopupRowHeight),
                Visible = false
            };
            _termSwitch.MonthsPicked += (sender, months) => SelectTerm(months);
            _pickPage.Controls.Add(_termSwitch);

            // Two cards are created up front; ApplyCards adds more if the server lists more
            // families.
            EnsureCards(2);

            // Hosts only the loading or error message card; it is hidden whenever the showcase is
            // shown.
            _listPanel = new ScrollHost
            {
                Bounds = new Rectangle(left, top, width + 14, MessageListHeight),
                BackColor = Brand.Bg
            };
            _pickPage.Controls.Add(_listPanel);
            // The first pay footer: its browser note and first legal line are placed in the bands
            // from ShowcaseLayout.
            _payFooter = AddPayFooter(_pickPage, Brand.Bg);

            _receiptLabel = Caption(string.Empty, new Rectangle(left, top, width, 16), Brand.FontSmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _receiptLabel.AutoEllipsis = true;
            _receiptLabel.Visible = false;
            _pickPage.Controls.Add(_receiptLabel);

            _flashLabel = Caption(string.Empty, new Rectangle(left, top, width, FlashHeight), Brand.FontSmall, Brand.Danger, Brand.Bg, ContentAlignment.MiddleLeft);
            _flashLabel.Visible = false;
            _pickPage.Controls.Add(_flashLabel);

            _perks = new PerksStrip {Bounds = new Rectangle(left, top, width, 94), Visible = false};
            _pickPage.Controls.Add(_perks);

            // TrustLine gets the form so it can measure text; Arrange returns its height for the
            // layout.
            _trust = new TrustLine(this) {Bounds = new Rectangle(left, top, width, TopupNoteHeight), Visible = false};
            _pickPage.Controls.Add(_trust);
        }

        /// <summary>
        /// The card is captured in each handler and card.Model is read at click time, so a card
        /// that later shows another family pays for that family.
        /// </summary>
        private void EnsureCards(int count)
        {
            while (_cards.Count < count)
            {
                var card = new PlanPriceCard
                {
                    BackColor = Brand.Bg,
                    Visible = false
                };
                card.PayClicked += delegate { PayCard(card.Model.Family); };
                card.BodyClicked += delegate
                {
                    // Switching family is blocked while a payment is being created, so the hero
                    // card cannot change under a busy button.
                    if (!_payInProgress)
                    {
                        SelectFamily(card.Model.Family);
                    }
                };
                _cards.Add(card);
                _pickPage.Controls.Add(card);
            }
        }

        /// <summary>
        /// Only grows; unused lines are hidden by LayoutPick.
        /// </summary>
        private void EnsureStackLegals(int count)
        {
            while (_stackLegals.Count < count)
            {
                var line = new PayLegalLine
                {
                    BackColor = Brand.Bg,
                    Bounds = new Rectangle(CardInset, Pad, PageWidth - 2 * CardInset, 16),
                    Visible = false
                };
                line.OfferClicked += delegate { OpenLegal(LegalKind.Offer); };
                line.PrivacyClicked += delegate { OpenLegal(LegalKind.Privacy); };
                _stackLegals.Add(line);
                _pickPage.Controls.Add(line);
            }
        }

        // The browser note goes right under the buy button, and the legal links go under it.
        private PayFooter AddPayFooter(Control card)
        {
            return AddPayFooter(card, Color.White);
        }

        /// <summary>
        /// The controls are added to the host but not positioned; LayoutPayFooter or LayoutPick
        /// sets their bounds later.
        /// </summary>
        private PayFooter AddPayFooter(Control host, Color back)
        {
            var footer = new PayFooter
            {
                Browser = Caption(BrowserNoteText, new Rectangle(CardInset, 0, CardInnerWidth, BrowserNoteHeight), Brand.FontSmall, Brand.TextMuted, back, ContentAlignment.MiddleLeft),
                Legal = new PayLegalLine { BackColor = back, Bounds = new Rectangle(CardInset, 0, CardInnerWidth, 16) }
            };
            footer.Legal.OfferClicked += delegate { OpenLegal(LegalKind.Offer); };
            footer.Legal.PrivacyClicked += delegate { OpenLegal(LegalKind.Privacy); };
            host.Controls.Add(footer.Browser);
            host.Controls.Add(footer.Legal);
            return footer;
        }

        // Две строки юр-ссылок только при реальном переносе.
        private int LayoutPayFooter(PayFooter footer, int left, int buttonBottom, int width)
        {
            // Example at 96 DPI with the button bottom at 300: the note takes 306 to 324, the
            // links start at 330, and the return value is 346 for one line of links or 364 for
            // two.
            var browserTop = buttonBottom + S(6);
            footer.Browser.SetBounds(left, browserTop, width, S(BrowserNoteHeight));
            var linkTop = browserTop + S(24);
            var twoLines = !PayLegalLine.FitsOneLine(this, footer.Legal.Font, width);
            footer.Legal.TwoLines = twoLines;
            footer.Legal.SetBounds(left, linkTop, width, S(twoLines ? 34 : 16));
            return footer.Legal.Bottom;
        }

        /// <summary>
        /// In preview only the preview address counts; otherwise it is the stored account email,
        /// which can be null.
        /// </summary>
        private string ReceiptEmail()
        {
            return _demo ? _demoReceiptEmail : KnownEmail();
        }

        /// <summary>
        /// Empty for no email, so the receipt row can be hidden.
        /// </summary>
        internal static string ReceiptText(string email)
        {
            return string.IsNullOrEmpty(email) ? string.Empty : "Чек придёт на " + email;
        }

        private void OpenLegal(LegalKind kind)
        {
            // A second click brings the open legal window to the front instead of opening another
            // one.
            if (_legalForm != null && !_legalForm.IsDisposed)
            {
                _legalForm.Activate();
                return;
            }
            _legalForm = new LegalForm(Content, kind);
            _legalForm.FormClosed += delegate { _legalForm = null; };
            // Owned by this form, so it stays above it and can be closed together with it in
            // OnFormClosed.
            _legalForm.Show(FindForm());
        }

        /// <summary>
        /// The y positions set here are provisional; LayoutEmailCard restacks everything whenever
        /// the password field or the suggestion link appears.
        /// </summary>
        private void BuildEmailPage()
        {
            var fieldWidth = StepCardWidth - 2 * CardInset;
            // x = 59 centres the 480-wide card on the 598-wide page.
            var card = new Card {Bounds = new Rectangle(59, 16, StepCardWidth, EmailCardHeight)};
            _emailCard = card;
            _emailPage.Controls.Add(card);
            var y = 22;

            card.Controls.Add(Caption("Почта для чека и входа", new Rectangle(CardInset, y, fieldWidth, 24), Brand.FontTitle, Brand.Text, Color.White, ContentAlignment.MiddleCenter));
            y += 30;
            _emailSummary = Caption(string.Empty, new Rectangle(CardInset, y, fieldWidth, EmailSummaryHeight), Brand.FontBody, Brand.Text, Color.White, ContentAlignment.MiddleCenter);
            _emailSummary.Visible = false;
            card.Controls.Add(_emailSummary);
            _emailSub = Caption(EmailSubText, new Rectangle(CardInset, y, fieldWidth, EmailSubHeight), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopCenter);
            card.Controls.Add(_emailSub);
            y += 42;

            // AddField advances y past the caption, the frame and an 8-pixel gap.
            _emailBox = AddField(card, CardInset, ref y, fieldWidth, "Электронная почта", false, out _emailField, out _emailCaption);

            _passwordCaption = Caption("Пароль от аккаунта", new Rectangle(CardInset, y, fieldWidth, 16), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _passwordCaption.Visible = false;
            card.Controls.Add(_passwordCaption);
            // The password field is built by hand rather than through AddField because its
            // caption, frame and help link all start hidden.
            var fieldTop = y + 18;
            var passwordBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Brand.Surface,
                ForeColor = Brand.Text,
                Font = Brand.FontBody,
                UseSystemPasswordChar = true
            };
            _passwordField = new Card
            {
                Location = new Point(CardInset, fieldTop),
                Width = fieldWidth,
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                BorderColor = Brand.BorderStrong,
                Visible = false
            };
            card.Controls.Add(_passwordField);
            // The text box sits 12 pixels inside the frame, and the frame is 20 pixels taller than
            // the box, which leaves 10 pixels above and below.
            passwordBox.Bounds = new Rectangle(12, 10, fieldWidth - 24, passwordBox.PreferredHeight);
            _passwordField.Controls.Add(passwordBox);
            _passwordField.Height = passwordBox.Height + 20;
            WireFocusBorder(passwordBox, _passwordField);
            _passwordBox = passwordBox;
            // Enter in either box submits, through OnFieldKeyDown.
            passwordBox.KeyDown += OnFieldKeyDown;

            _passwordHelpLink = new LinkText
            {
                Text = "Не помню пароль",
                Bounds = new Rectangle(CardInset, fieldTop + _passwordField.Height + 4, fieldWidth, 16),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
                Visible = false
            };
            _passwordHelpLink.Click += delegate { RequestPasswordHelp(); };
            card.Controls.Add(_passwordHelpLink);

            // Shared line for errors and progress; SetEmailMessage changes its colour for neutral
            // texts.
            _emailMessage = Caption(string.Empty, new Rectangle(CardInset, 0, fieldWidth, TopupNoteHeight), Brand.FontSmall, Brand.Danger, Color.White, ContentAlignment.TopLeft);
            card.Controls.Add(_emailMessage);
            // Text and visibility are set by ShowSuggestion and LayoutEmailCard.
            _emailSuggestLink = new LinkText
            {
                Text = "",
                Bounds = new Rectangle(CardInset, 0, fieldWidth, 16),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.White,
                Visible = false
            };
            _emailSuggestLink.Click += delegate { ApplySuggestion(); };
            card.Controls.Add(_emailSuggestLink);

            // The label changes with state; EmailSubmitText puts the price into it when one is
            // known.
            _emailSubmit = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = EmailContinueText,
                Bounds = new Rectangle(CardInset, 0, fieldWidth, 38),
                BackColor = Color.White
            };
            _emailSubmit.Click += delegate { SubmitEmail(); };
            card.Controls.Add(_emailSubmit);

            _emailLoginLink = new LinkText
            {
                Text = "Уже есть аккаунт? Войти",
                Bounds = new Rectangle(CardInset, 0, fieldWidth, 16),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White
            };
            _emailLoginLink.Click += delegate { RequestLogin(); };
            card.Controls.Add(_emailLoginLink);

            _emailBack = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Назад",
                Bounds = new Rectangle(CardInset, 0, fieldWidth, 34),
                BackColor = Color.White
            };
            _emailBack.Click += delegate { LeaveEmailStep(); };
            card.Controls.Add(_emailBack);

            _emailBox.KeyDown += OnFieldKeyDown;
            // Lays out the card in its default form: no password, no suggestion.
            LayoutEmailCard();
        }

        /// <summary>
        /// Only Enter is handled; it is swallowed so the text box does not beep, and then the form
        /// is submitted.
        /// </summary>
        private void OnFieldKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            e.SuppressKeyPress = true;
            e.Handled = true;
            SubmitEmail();
        }

        // Одно поле формы: подпись, рамка и поле ввода с отступами внутри рамки.
        private TextBox AddField(Card card, int left, ref int y, int width, string caption, bool password, out Card frame, out Label captionLabel)
        {
            // Caption first, then the framed box 18 pixels lower.
            captionLabel = Caption(caption, new Rectangle(left, y, width, 16), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            card.Controls.Add(captionLabel);
            y += 18;
            frame = new Card
            {
                Location = new Point(left, y),
                Width = width,
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                BorderColor = Brand.BorderStrong
            };
            card.Controls.Add(frame);
            var box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Brand.Surface,
                ForeColor = Brand.Text,
                Font = Brand.FontBody,
                UseSystemPasswordChar = password
            };
            box.Bounds = new Rectangle(12, 10, width - 24, box.PreferredHeight);
            frame.Controls.Add(box);
            // The frame hugs the box with 10 pixels of space above and below.
            frame.Height = box.Height + 20;
            WireFocusBorder(box, frame);
            // Leaves y below the field with an 8-pixel gap for the next control.
            y += frame.Height + 8;
            return box;
        }

        /// <summary>
        /// The frame border turns to the accent colour while its box has focus; Invalidate repaints
        /// it right away.
        /// </summary>
        private static void WireFocusBorder(TextBox box, Card frame)
        {
            box.Enter += delegate
            {
                frame.BorderColor = Brand.Accent;
                frame.Invalidate();
            };
            box.Leave += delegate
            {
                frame.BorderColor = Brand.BorderStrong;
                frame.Invalidate();
            };
        }

        /// <summary>
        /// Fixed layout: all three buttons are 240 wide and centred at CardInset + (436 - 240) / 2
        /// = 120.
        /// </summary>
        private void BuildWaitPage()
        {
            var fieldWidth = StepCardWidth - 2 * CardInset;
            var card = new Card { Bounds = new Rectangle(59, 16, StepCardWidth, WaitCardHeight) };
            _waitCard = card;
            _waitPage.Controls.Add(card);
            _spinner = new PaymentSpinner {Location = new Point(222, CardInset)};
            card.Controls.Add(_spinner);
            _waitTitle = Caption("", new Rectangle(CardInset, 68, fieldWidth, 24), Brand.FontTitle, Brand.Text, Color.White, ContentAlignment.MiddleCenter);
            card.Controls.Add(_waitTitle);
            _waitSub = Caption("", new Rectangle(CardInset, 96, fieldWidth, 54), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopCenter);
            card.Controls.Add(_waitSub);

            // Opens the page again through OpenPaymentPage; UpdateWaitingTexts hides it when there
            // is no valid link.
            _waitOpenButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = "Открыть страницу оплаты",
                Bounds = new Rectangle(CardInset + (fieldWidth - 240) / 2, 158, 240, 38),
                BackColor = Color.White
            };
            _waitOpenButton.Click += delegate { OpenPaymentPage(); };
            card.Controls.Add(_waitOpenButton);

            // Hidden until PaymentWaitPolicy.ShowsCopyLink decides the user needs the link, for
            // example after every launch failed.
            _waitCopyButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Скопировать ссылку на оплату",
                Bounds = new Rectangle(CardInset + (fieldWidth - 240) / 2, 202, 240, 34),
                BackColor = Color.White,
                Visible = false
            };
            _waitCopyButton.Click += delegate { CopyPaymentLink(); };
            card.Controls.Add(_waitCopyButton);

            var cancelButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Отмена",
                Bounds = new Rectangle(CardInset + (fieldWidth - 240) / 2, 246, 240, 34),
                BackColor = Color.White
            };
            // Stops polling and returns to BackStage; the payment itself is left as created.
            cancelButton.Click += delegate { CancelWaiting(); };
            card.Controls.Add(cancelButton);
        }

        /// <summary>
        /// Only the subtitle changes; ApplyStage fills it from SuccessText when the stage is
        /// entered.
        /// </summary>
        private void BuildDonePage()
        {
            var fieldWidth = StepCardWidth - 2 * CardInset;
            var card = new Card { Bounds = new Rectangle(59, 16, StepCardWidth, DoneCardHeight) };
            _doneCard = card;
            _donePage.Controls.Add(card);
            card.Controls.Add(new PaymentSuccessMark {Location = new Point(212, 26)});
            _doneTitle = Caption("Оплачено", new Rectangle(CardInset, 96, fieldWidth, 26), Brand.FontTitle, Brand.Text, Color.White, ContentAlignment.MiddleCenter);
            card.Controls.Add(_doneTitle);
            _doneSub = Caption("", new Rectangle(CardInset, 124, fieldWidth, 36), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopCenter);
            card.Controls.Add(_doneSub);

            var doneButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = "Готово",
                Bounds = new Rectangle(CardInset + (fieldWidth - 160) / 2, 168, 160, 40),
                BackColor = Color.White
            };
            // Closes through CloseScreen, which can land on MyPlan instead of closing the window.
            doneButton.Click += delegate { CloseScreen(); };
            card.Controls.Add(doneButton);
        }

        /// <summary>
        /// UseMnemonic is off so an ampersand in server or UI text is shown as written and not
        /// taken as an access key.
        /// </summary>
        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false
            };
        }

        // GET /v1/plans is public (no bearer).
        private void LoadPlans()
        {
            // One fetch at a time, and none in preview.
            if (_plansLoading || _demo)
            {
                return;
            }
            // Clearing the error and rebuilding first makes the message card show the loading text
            // while the request runs.
            _plansLoading = true;
            _plansError = null;
            RebuildList();
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<BillingPlan> plans = null;
                string rawBody = null;
                Exception error = null;
                try
                {
                    // The raw body comes back too, so a good answer can be cached exactly as
                    // received.
                    plans = _billing.GetPlans(out rawBody);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                // The body is copied to a local that the posted delegate uses on the UI thread.
                string captured = rawBody;
                OnUi(delegate { ApplyPlans(plans, error, captured); });
            });
        }

        /// <summary>
        /// Used by the preview, which has no raw body to cache.
        /// </summary>
        private void ApplyPlans(List<BillingPlan> plans, Exception error)
        {
            ApplyPlans(plans, error, null);
        }

        private void ApplyPlans(List<BillingPlan> plans, Exception error, string rawBody)
        {
            // Starts by assuming live data, so a previous cached stamp disappears when the server
            // answers.
            _plansLoading = false;
            _plans.Clear();
            _plansCachedAtMs = 0;
            if (error != null)
            {
                // On a failed request the cache may still fill the list below.
                _plansFromServer = false;
                AppLog.Write("plans_fetch_fail " + ErrorCode(error));
                _plansError = ErrorText(error, "Не удалось получить тарифы.");
            }
            else if (plans == null || plans.Count == 0)
            {
                _plansFromServer = false;
                _plansError = "Тарифы временно недоступны.";
            }
            else
            {
                // A previous selection is kept if its code is still in the new list; otherwise the
                // default code is chosen.
                _plans.AddRange(plans);
                _plansFromServer = true;
                _plansError = null;
                if (SelectedPlan() == null)
                {
                    _selectedCode = DefaultCode();
                }
                // Only a non-empty live answer is cached.
                SavePlansCache(rawBody);
            }
            // Covers both a failed request and an empty list.
            if (!_plansFromServer)
            {
                RestorePlansFromCache();
            }
            RebuildList();
            UpdateSummary();
            if (_stage == Stage.MyPlan)
            {
                // MyPlan's upgrade card depends on the plans, so it is refreshed and its page
                // resized.
                RefreshMyPlanCard();
                ApplyPageHeight(PageHeightFor(Stage.MyPlan));
            }
            // plansSettled = true: a pending renewal can now start even if the list stayed empty.
            ApplyPendingOpen(true);
        }

        // The live tariff body has just arrived: keep it for the next offline open.
        private void SavePlansCache(string rawBody)
        {
            // Never in preview, and never for an empty body.
            if (_demo || string.IsNullOrEmpty(rawBody))
            {
                return;
            }
            PlansCache.Save(rawBody, PlansCache.NowMs());
        }

        // No live plan list: show the last one the server gave before.
        private void RestorePlansFromCache()
        {
            if (_demo)
            {
                return;
            }
            // No snapshot leaves the error message in place.
            PlansSnapshot snapshot = PlansCache.Load();
            if (snapshot == null)
            {
                return;
            }
            List<BillingPlan> cached;
            try
            {
                // A snapshot that cannot be parsed, or that parses to no plans, is deleted so it
                // is not retried on the next open.
                cached = BillingApi.ParsePlans(snapshot.Body);
            }
            catch (Exception)
            {
                PlansCache.Delete();
                return;
            }
            if (cached == null || cached.Count == 0)
            {
                PlansCache.Delete();
                return;
            }
            _plans.Clear();
            _plans.AddRange(cached);
            // Treated as server data, so the showcase and payment work offline; the fetch time is
            // kept so the status line shows the date of the prices.
            _plansFromServer = true;
            _plansCachedAtMs = snapshot.FetchedAtMs;
            _plansError = null;
            if (SelectedPlan() == null)
            {
                _selectedCode = DefaultCode();
            }
            AppLog.Write("plans_from_cache count=" + cached.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Uses the family of the first plan in server order, so the server decides which family is
        /// selected first.
        /// </summary>
        private string DefaultCode()
        {
            if (_plans.Count == 0)
            {
                return null;
            }
            var family = FamilyOf(_plans[0]);
            return PreselectCode(family) ?? FirstCodeOf(family) ?? _plans[0].Code;
        }

        /// <summary>
        /// Ordinal match on the code; null when nothing is selected or the code is no longer
        /// listed.
        /// </summary>
        private BillingPlan SelectedPlan()
        {
            if (string.IsNullOrEmpty(_selectedCode))
            {
                return null;
            }
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(_plans[i].Code, _selectedCode, StringComparison.Ordinal))
                {
                    return _plans[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Layout is suspended while message cards are disposed and rebuilt, then resumed once at
        /// the end.
        /// </summary>
        private void RebuildList()
        {
            _listPanel.SuspendLayout();
            ClearList();
            // The same rule as in SyncShowcase: the cards need at least one plan from the server
            // or the cache.
            bool showcase = _plansFromServer && _plans.Count > 0;
            _showcaseShown = showcase;
            _listPanel.Visible = !showcase;
            SyncShowcase();
            LayoutPick(showcase);
            _contextLabel.TextAlign = showcase ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            if (!showcase)
            {
                // Guards against a very narrow viewport when sizing the message card.
                var width = _listPanel.ViewportWidth;
                if (width < 120)
                {
                    width = 120;
                }
                // With plans neither loading nor failed and still no showcase, the panel stays
                // empty.
                if (_plansLoading)
                {
                    BuildMessageCard(width, "Загружаем тарифы…", null, false);
                }
                else if (_plansError != null)
                {
                    BuildMessageCard(width, _plansError, "Оплата станет доступна, когда загрузятся цены.", true);
                }
            }
            _listPanel.ResumeLayout();
            // Other stages resize when they are entered, so only the visible showcase is resized
            // here.
            if (_stage == Stage.Pick)
            {
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        // No tariffs - message card + "Повторить".
        private void BuildMessageCard(int width, string title, string hint, bool withRetry)
        {
            // Example for the error card in a 148-pixel panel: 22 + 22 + 48 = 92 for the block, so
            // it starts at y = max(22, 28) = 28.
            var card = new Card
            {
                Bounds = new Rectangle(0, 0, width, _listPanel.Height),
                BackColor = Brand.Bg
            };
            _listPanel.Content.Controls.Add(card);
            var inner = width - 2 * 22;
            var blockHeight = 22 + (hint == null ? 0 : 22) + (withRetry ? 48 : 0);
            var y = Math.Max(22, (_listPanel.Height - blockHeight) / 2);
            card.Controls.Add(Caption(title, new Rectangle(22, y, inner, 22), Brand.FontBodyBold, Brand.Text, Color.White, ContentAlignment.MiddleCenter));
            y += 22;
            if (hint != null)
            {
                card.Controls.Add(Caption(hint, new Rectangle(22, y, inner, 20), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleCenter));
                y += 22;
            }
            if (withRetry)
            {
                var retry = new FlatButton
                {
                    Kind = FlatButtonKind.Secondary,
                    Text = "Повторить",
                    Bounds = new Rectangle(22 + (inner - 140) / 2, y + 12, 140, 36),
                    BackColor = Color.White
                };
                // The retry button calls LoadPlans, which is ignored while a fetch is already
                // running.
                retry.Click += delegate { LoadPlans(); };
                card.Controls.Add(retry);
            }
            _listPanel.SetContentHeight(_listPanel.Height);
        }

        /// <summary>
        /// A server title wins; otherwise the family code itself is shown.
        /// </summary>
        internal static string CardTitle(string serverTitle, string family)
        {
            return string.IsNullOrEmpty(serverTitle) ? (family ?? string.Empty) : serverTitle;
        }

        /// <summary>
        /// Two families have their own icons; any other family gets the default one.
        /// </summary>
        internal static LineIcons.Glyph CardGlyph(string family)
        {
            if (string.Equals(family, "personal", StringComparison.Ordinal))
            {
                return LineIcons.Glyph.UserRound;
            }
            if (string.Equals(family, "family", StringComparison.Ordinal))
            {
                return LineIcons.Glyph.UsersRound;
            }
            return LineIcons.Glyph.Gem;
        }

        // Only the call site knows which price is being rendered - the server one or
        // the one with the showcase discount - so the per-month figure comes from the price
        // in rubles.
        public static int PerMonthRub(int priceRub, int months)
        {
            // Example: 540 for 6 months gives 90, and 1000 for 3 months gives 333.33, which rounds
            // to 333; one month or a non-positive price is returned unchanged.
            if (months <= 1 || priceRub <= 0)
            {
                return priceRub;
            }
            return (int)Math.Round(priceRub / (double)months, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Uses the undiscounted server price.
        /// </summary>
        public static string PerMonthText(BillingPlan plan)
        {
            return plan == null ? string.Empty : PerMonthText(plan, plan.PriceRub);
        }

        /// <summary>
        /// priceRub may be the discounted amount while the plan supplies the months.
        /// </summary>
        public static string PerMonthText(BillingPlan plan, int priceRub)
        {
            return plan == null ? string.Empty : FormatRub(PerMonthRub(priceRub, plan.Months)) + " в месяц";
        }

        // The undiscounted per-month figure, shown struck through next to the discounted one.
        public static string FullPerMonthText(BillingPlan plan, bool discounted)
        {
            // Empty unless a discount applies, so a card shows no strike-through at full price.
            if (plan == null || !discounted || plan.PriceRub <= 0)
            {
                return string.Empty;
            }
            return FormatRub(PerMonthRub(plan.PriceRub, plan.Months));
        }

        public static string PeriodTotalText(BillingPlan plan)
        {
            return plan == null ? string.Empty : PeriodTotalText(plan, plan.PriceRub);
        }

        // Empty for a single month: there the total is the same as the per-month price.
        public static string PeriodTotalText(BillingPlan plan, int priceRub)
        {
            // Example: 540 for 6 months gives "540 ₽ за 6 месяцев".
            if (plan == null || plan.Months <= 1 || priceRub <= 0)
            {
                return string.Empty;
            }
            return FormatRub(priceRub) + " за " + MonthsLabel(plan.Months);
        }

        /// <summary>
        /// Controls are copied out first because disposing one also removes it from the collection
        /// being walked.
        /// </summary>
        private void ClearList()
        {
            var items = new List<Control>();
            foreach (Control control in _listPanel.Content.Controls)
            {
                items.Add(control);
            }
            _listPanel.Content.Controls.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Dispose();
            }
            _listPanel.ScrollToTop();
        }

        /// <summary>
        /// Choosing the same code again does nothing; otherwise it counts as a manual choice.
        /// </summary>
        private void SelectPlan(string code)
        {
            if (string.Equals(_selectedCode, code, StringComparison.Ordinal))
            {
                return;
            }
            _selectedCode = code;
            _pickedByHand = true;
            SyncShowcase();
            UpdateSummary();
        }

        // The term switch decides the term of every card at once.
        private void SelectTerm(int months)
        {
            // The term changes while the family stays; a term this family does not sell is
            // ignored.
            if (_payInProgress)
            {
                return;
            }
            var code = TermCodeIn(_selectedFamily, months);
            if (code == null)
            {
                return;
            }
            SelectPlan(code);
        }

        // The buy button on a card pays that card's family at the term selected in the switch.
        private void PayCard(string family)
        {
            // Only from the showcase, when no payment is being created and the family is not
            // blocked.
            if (_payInProgress || _stage != Stage.Pick)
            {
                return;
            }
            if (PlanScreenPolicy.FamilyBlocked(_account, family, _plans))
            {
                return;
            }
            // Pays at the term currently selected: with personal_12m selected, the family card
            // pays its own 12-month plan; if that family lacks the term, nothing happens.
            var code = SameTermCodeIn(family, SelectedPlan());
            if (code == null)
            {
                return;
            }
            _selectedFamily = family;
            _selectedCode = code;
            _pickedByHand = true;
            SyncShowcase();
            UpdateSummary();
            StartPayment();
        }

        /// <summary>
        /// Null for an unknown family or a term it does not sell.
        /// </summary>
        private string TermCodeIn(string family, int months)
        {
            BillingPlan plan = TermPlanIn(family, months);
            return plan == null ? null : plan.Code;
        }

        /// <summary>
        /// The first plan in server order with that term and a positive price; zero-priced entries
        /// are skipped.
        /// </summary>
        private BillingPlan TermPlanIn(string family, int months)
        {
            if (string.IsNullOrEmpty(family) || months <= 0)
            {
                return null;
            }
            for (int i = 0; i < _plans.Count; i++)
            {
                var plan = _plans[i];
                if (plan.Months == months && plan.PriceRub > 0
                    && string.Equals(FamilyOf(plan), family, StringComparison.Ordinal))
                {
                    return plan;
                }
            }
            return null;
        }

        /// <summary>
        /// The wheel scrolls the inner message list first, then the page, and only when neither
        /// moved does the base handler get the event.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_stage == Stage.Pick && _listPanel.ContainsCursor() && _listPanel.ScrollByWheel(e.Delta))
            {
                return;
            }
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// A server PlanCode wins; otherwise the family is derived from the plan code.
        /// </summary>
        public static string FamilyOf(BillingPlan plan)
        {
            if (plan == null)
            {
                return string.Empty;
            }
            return string.IsNullOrEmpty(plan.PlanCode) ? FamilyOf(plan.Code) : plan.PlanCode;
        }

        /// <summary>
        /// Cuts at the last underscore: "personal_12m" gives "personal"; a code with no underscore,
        /// or one starting with it, is returned whole.
        /// </summary>
        public static string FamilyOf(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }
            int index = code.LastIndexOf('_');
            return index <= 0 ? code : code.Substring(0, index);
        }

        /// <summary>
        /// A server PeriodCode wins; otherwise the text after the last underscore: "personal_6m"
        /// gives "6m", while "personal" or "personal_" gives an empty string.
        /// </summary>
        public static string PeriodOf(BillingPlan plan)
        {
            if (plan == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(plan.PeriodCode))
            {
                return plan.PeriodCode;
            }
            var code = plan.Code ?? string.Empty;
            int index = code.LastIndexOf('_');
            return index <= 0 || index >= code.Length - 1 ? string.Empty : code.Substring(index + 1);
        }

        // Subscription families in server order; traffic packages are left out.
        private List<string> Families()
        {
            // Package codes (traffic_ prefix) are skipped, and duplicates are dropped while server
            // order is kept.
            var result = new List<string>(2);
            for (int i = 0; i < _plans.Count; i++)
            {
                if (IsTopupCode(_plans[i].Code))
                {
                    continue;
                }
                var family = FamilyOf(_plans[i]);
                if (!result.Contains(family))
                {
                    result.Add(family);
                }
            }
            return result;
        }

        /// <summary>
        /// Derives the whole showcase state (families, blocks, selection, term options, chip,
        /// perks) and then pushes it to the cards.
        /// </summary>
        private void SyncShowcase()
        {
            var families = Families();
            bool showcase = _plansFromServer && _plans.Count > 0;
            _families.Clear();
            _familyBlocked = new bool[0];
            // Without a showcase every extra row is turned off; the selected family is kept unless
            // there are no families at all.
            if (families.Count == 0 || !showcase)
            {
                _selectedFamily = families.Count == 0 ? null : _selectedFamily;
                _termSwitchShown = false;
                _chipShown = false;
                _strikeReserved = false;
                _receiptShown = false;
                _perksShown = false;
                _termSwitch.SetOptions(null);
                ApplyCards();
                return;
            }
            // A missing or unknown family is replaced by the selected plan's family, or else the
            // first family.
            if (_selectedFamily == null || !families.Contains(_selectedFamily))
            {
                var picked = SelectedPlan();
                _selectedFamily = picked != null ? FamilyOf(picked) : families[0];
            }
            var selectedPlan = SelectedPlan();
            // The selected code must belong to the selected family; if not, the family's
            // preselected or first code is taken.
            if (selectedPlan == null || !string.Equals(FamilyOf(selectedPlan), _selectedFamily, StringComparison.Ordinal))
            {
                _selectedCode = PreselectCode(_selectedFamily) ?? FirstCodeOf(_selectedFamily);
            }

            // Блокировка семейства - решение политики тарифов.
            var blocked = new bool[families.Count];
            // Blocking is computed for every family from the account and the plan list.
            for (int i = 0; i < families.Count; i++)
            {
                blocked[i] = PlanScreenPolicy.FamilyBlocked(_account, families[i], _plans);
            }
            // A blocked selected family moves to the current or the first open one.
            int selectedIndex = families.IndexOf(_selectedFamily);
            // If the selected family is blocked, it moves to the account's current family when
            // that is open, otherwise to the first open family; with none open it stays where it
            // is.
            if (selectedIndex >= 0 && blocked[selectedIndex])
            {
                var current = PlanScreenPolicy.CurrentFamily(_account, _plans);
                var movable = current != null && families.Contains(current) && !blocked[families.IndexOf(current)]
                    ? current
                    : families.Find(delegate(string f) { return !blocked[families.IndexOf(f)]; });
                if (movable != null)
                {
                    _selectedFamily = movable;
                    _selectedCode = PreselectCode(movable) ?? FirstCodeOf(movable);
                }
            }
            _families.AddRange(families);
            _familyBlocked = blocked;

            var selected = SelectedPlan();
            // The switch marks the term of the selected plan; 0 marks none.
            var selectedMonths = selected == null ? 0 : selected.Months;

            // The effective one-month price of the family is the base for the saving percentages.
            var monthlyBase = MonthlyBase(_selectedFamily);
            var options = new List<TermOption>();
            // One option per term sold in any family; terms the selected family lacks are disabled
            // rather than left out. Example with 100 per month: 6 months at 540 is 10% off 600,
            // and 12 months at 900 is 25% off 1200, before ShowcaseRowPolicy.TermSaving adjusts
            // them.
            foreach (var months in TermMonths())
            {
                var plan = TermPlanIn(_selectedFamily, months);
                options.Add(new TermOption
                {
                    Months = months,
                    Label = MonthsLabel(months),
                    SavingPercent = plan == null ? 0 : ShowcaseRowPolicy.TermSaving(SavingsPercent(monthlyBase, EffectiveRub(plan), plan.Months)),
                    Selected = months == selectedMonths,
                    Enabled = plan != null
                });
            }
            _termSwitch.SetOptions(options);
            // A single term needs no switch.
            _termSwitchShown = options.Count >= 2;
            // Space for strike-throughs is kept whenever any subscription is discounted; the chip
            // additionally needs the offer to be live now.
            var hasOffer = AnySubscriptionDiscounted();
            _strikeReserved = hasOffer;
            _chipShown = hasOffer && ShowcaseOfferLive();
            _offerChip.Text = _chipShown ? ShowcaseTexts.OfferChip(_showcaseOffer, DateTime.Now) : string.Empty;
            // Accounts that already see MyPlan do not get the perks strip.
            _perksShown = !PlanScreenPolicy.ShowsMyPlan(_account);
            ApplyCards();
        }

        /// <summary>
        /// Distinct subscription terms with a price, in ascending order, across all families.
        /// </summary>
        private List<int> TermMonths()
        {
            var list = new List<int>(3);
            for (int i = 0; i < _plans.Count; i++)
            {
                var plan = _plans[i];
                if (plan.Months > 0 && plan.PriceRub > 0 && !IsTopupCode(plan.Code) && !list.Contains(plan.Months))
                {
                    list.Add(plan.Months);
                }
            }
            list.Sort();
            return list;
        }

        /// <summary>
        /// Packages do not count; only subscription plans can show the offer.
        /// </summary>
        private bool AnySubscriptionDiscounted()
        {
            for (int i = 0; i < _plans.Count; i++)
            {
                int offerRub;
                if (!IsTopupCode(_plans[i].Code) && TryOfferPrice(_plans[i], out offerRub))
                {
                    return true;
                }
            }
            return false;
        }

        // Re-fills the cards from the current selection; the cards only rewrite properties.
        private void ApplyCards()
        {
            // Cards are created as needed, never removed; indexes line up with _families.
            var families = _families.Count;
            EnsureCards(families);
            var selected = SelectedPlan();
            // Pay buttons need a plan from the server or the cache, a selection, no payment being
            // created, and a token, except in preview.
            bool priced = _plansFromServer && selected != null && !_payInProgress && (_demo || !string.IsNullOrEmpty(_clientToken));
            var selectedMonths = selected == null ? 0 : selected.Months;
            for (int i = 0; i < families; i++)
            {
                var familyName = _families[i];
                bool top = string.Equals(familyName, _selectedFamily, StringComparison.Ordinal);
                // The selected family is never shown as blocked, even when the policy blocks it.
                bool blocked = !top && i < _familyBlocked.Length && _familyBlocked[i];
                // Each card shows its own plan for the selected term; a family without that term
                // shows no price and a disabled button.
                var plan = TermPlanIn(familyName, selectedMonths);
                var model = new PlanPriceCardModel
                {
                    Family = familyName,
                    Title = CardTitle(FamilyTitle(familyName), familyName),
                    Glyph = CardGlyph(familyName),
                    Facts = FamilyNote(familyName),
                    Suffix = "в месяц",
                    Hero = top,
                    BlockedReason = blocked ? "Понизить тариф можно через поддержку" : null,
                    ReserveStrike = _strikeReserved
                };
                if (plan != null)
                {
                    int offerRub;
                    var discounted = TryOfferPrice(plan, out offerRub);
                    // The big figure is the per-month price after any discount, while the button
                    // shows the full charge for the period.
                    model.PriceFigure = FormatRub(PerMonthRub(offerRub, plan.Months));
                    model.Total = PeriodTotalText(plan, offerRub);
                    model.Strike = FullPerMonthText(plan, discounted);
                    model.PayLabel = PayLabel(EffectiveRub(plan));
                }
                model.PayEnabled = priced && plan != null && model.BlockedReason == null;
                // Only the hero card spins while the payment is being created.
                model.Busy = top && _payInProgress;
                _cards[i].Apply(model);
            }
        }

        // A card was clicked: keep the term selected in the switch while switching the family.
        private void SelectFamily(string family)
        {
            // Ignores empty, already selected or blocked families.
            if (string.IsNullOrEmpty(family)
                || string.Equals(_selectedFamily, family, StringComparison.Ordinal)
                || PlanScreenPolicy.FamilyBlocked(_account, family, _plans))
            {
                return;
            }
            var current = SelectedPlan();
            _selectedFamily = family;
            // Keeps the current term if the new family sells it, else falls back to its
            // preselected or first plan.
            _selectedCode = SameTermCodeIn(family, current) ?? PreselectCode(family) ?? FirstCodeOf(family);
            RebuildList();
            UpdateSummary();
        }

        /// <summary>
        /// Null when nothing is selected or the family does not sell that term at a positive price.
        /// </summary>
        private string SameTermCodeIn(string family, BillingPlan current)
        {
            if (current == null || current.Months <= 0)
            {
                return null;
            }
            for (int i = 0; i < _plans.Count; i++)
            {
                var plan = _plans[i];
                if (plan.Months == current.Months && plan.PriceRub > 0
                    && string.Equals(FamilyOf(plan), family, StringComparison.Ordinal))
                {
                    return plan.Code;
                }
            }
            return null;
        }

        /// <summary>
        /// The first plan of the family in server order, whatever its price or term.
        /// </summary>
        private string FirstCodeOf(string family)
        {
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal))
                {
                    return _plans[i].Code;
                }
            }
            return null;
        }

        /// <summary>
        /// Device and traffic facts come from the family's first plan.
        /// </summary>
        private string FamilyNote(string family)
        {
            BillingPlan label = null;
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal))
                {
                    label = _plans[i];
                    break;
                }
            }
            return PlanNoteText(label);
        }

        /// <summary>
        /// Example: DeviceLimit 2 and TrafficGb 100 give "2 устройства · 100 ГБ в месяц"; with
        /// neither, the server subtitle or an empty string is used.
        /// </summary>
        public static string PlanNoteText(BillingPlan plan)
        {
            if (plan == null)
            {
                return string.Empty;
            }
            var parts = new List<string>(2);
            if (plan.DeviceLimit > 0)
            {
                parts.Add(plan.DeviceLimit.ToString(CultureInfo.InvariantCulture) + " "
                    + Plural(plan.DeviceLimit, "устройство", "устройства", "устройств"));
            }
            if (plan.TrafficGb.HasValue && plan.TrafficGb.Value > 0)
            {
                parts.Add(FormatGb(plan.TrafficGb.Value) + " в месяц");
            }
            return parts.Count == 0 ? plan.Subtitle ?? string.Empty : string.Join(" · ", parts.ToArray());
        }

        private string FamilyTitle(string family)
        {
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(FamilyOf(_plans[i]), family, StringComparison.Ordinal) && !string.IsNullOrEmpty(_plans[i].Title))
                {
                    return _plans[i].Title;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// ShowcaseRowPolicy applies the Shortest rule to the effective prices of this family.
        /// </summary>
        private string PreselectCode(string family)
        {
            return ShowcaseRowPolicy.PreselectCode(_plans, family, EffectiveRub, PreselectRule.Shortest);
        }

        /// <summary>
        /// 0 when the family has no one-month plan, which makes every saving 0.
        /// </summary>
        private int MonthlyBase(string family)
        {
            for (int i = 0; i < _plans.Count; i++)
            {
                var plan = _plans[i];
                if (plan.Months == 1 && string.Equals(FamilyOf(plan), family, StringComparison.Ordinal))
                {
                    return EffectiveRub(plan);
                }
            }
            return 0;
        }

        /// <summary>
        /// Example: base 100, 6 months for 540: full = 600, saving = 60 * 100 / 600 = 10; a price
        /// at or above the full amount gives 0.
        /// </summary>
        private static int SavingsPercent(int monthlyBase, int priceRub, int months)
        {
            if (monthlyBase <= 0 || months <= 1)
            {
                return 0;
            }
            var full = monthlyBase * months;
            if (full <= priceRub)
            {
                return 0;
            }
            return (int)Math.Round((full - priceRub) * 100.0 / full);
        }

        /// <summary>
        /// Refreshes cards, the switch lock and the status line; it does not recompute families or
        /// term options.
        /// </summary>
        private void UpdateSummary()
        {
            ApplyCards();
            if (_termSwitch != null)
            {
                _termSwitch.Locked = _payInProgress;
            }
            UpdateStatusLine();
        }

        /// <summary>
        /// Empty for packages and for plans without auto-renewal.
        /// </summary>
        internal static string AutoRenewNoticeText(BillingPlan plan)
        {
            if (!AutoRenewFor(plan))
            {
                return string.Empty;
            }
            return "Подписка продлевается автоматически: " + FormatRub(plan.PriceRub)
                + " " + AutoRenewEvery(plan);
        }

        // The plan is renewed at its own server price; a discount applies only to the
        // payment it was applied to.
        internal static string AutoRenewNoticeText(BillingPlan plan, int shownRub)
        {
            if (!AutoRenewFor(plan))
            {
                return string.Empty;
            }
            // Without a real discount, the plain notice with the server price is used.
            if (shownRub <= 0 || shownRub >= plan.PriceRub)
            {
                return AutoRenewNoticeText(plan);
            }
            return "Сейчас " + FormatRub(shownRub) + " по акции, дальше "
                + FormatRub(plan.PriceRub) + " " + AutoRenewEvery(plan);
        }

        /// <summary>
        /// Example: 1 month gives "каждый месяц", 6 months gives "каждые 6 месяцев".
        /// </summary>
        private static string AutoRenewEvery(BillingPlan plan)
        {
            return plan.Months == 1 ? "каждый месяц" : "каждые " + MonthsLabel(plan.Months);
        }

        /// <summary>
        /// On the package page the message goes to its own flash label; elsewhere it goes into the
        /// showcase status line.
        /// </summary>
        private void SetFlash(string text)
        {
            if (_stage == Stage.Upgrade)
            {
                SetUpgradeFlash(text);
                return;
            }
            _flashText = string.IsNullOrEmpty(text) ? null : text;
            UpdateStatusLine();
        }

        /// <summary>
        /// Priority: an error flash, then the date of cached prices, then nothing.
        /// </summary>
        private void UpdateStatusLine()
        {
            if (_flashLabel == null)
            {
                return;
            }
            if (_flashText != null)
            {
                _flashLabel.ForeColor = Brand.Danger;
                _flashLabel.Text = _flashText;
            }
            else if (_plansCachedAtMs > 0)
            {
                _flashLabel.ForeColor = Brand.TextMuted;
                _flashLabel.Text = PricesStamp(PlansCache.ToLocal(_plansCachedAtMs), DateTime.Now);
            }
            else
            {
                _flashLabel.Text = string.Empty;
            }
            SyncStatusRow();
        }

        // The layout is recomputed only when the status line actually appears or disappears.
        private void SyncStatusRow()
        {
            // Relayout only when the line appears or disappears; changing its text keeps the row
            // height.
            bool shown = !string.IsNullOrEmpty(_flashLabel.Text);
            if (shown == _statusShown)
            {
                return;
            }
            _statusShown = shown;
            if (_stage == Stage.Pick && _showcaseShown && _termSwitch != null)
            {
                LayoutPick(true);
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        public static string PricesStamp(DateTime local, DateTime nowLocal)
        {
            return "Цены на " + DayMonthText(local, nowLocal);
        }

        /// <summary>
        /// Example: 5 March gives "5 марта", with the year added when PlansCache.StampNeedsYear
        /// says so.
        /// </summary>
        internal static string DayMonthText(DateTime local, DateTime nowLocal)
        {
            var text = local.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthNames[local.Month - 1];
            return PlansCache.StampNeedsYear(local, nowLocal)
                ? text + " " + local.Year.ToString(CultureInfo.InvariantCulture)
                : text;
        }

        /// <summary>
        /// Skipped without an API or token; failures and null answers leave the current state as it
        /// is.
        /// </summary>
        private void LoadAccountLine()
        {
            if (_demo || _api == null || string.IsNullOrEmpty(_clientToken))
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                AccountState account = null;
                try
                {
                    account = _api.GetMe(_clientToken);
                }
                catch (Exception)
                {
                }
                if (account == null)
                {
                    return;
                }
                var captured = account;
                OnUi(delegate { ApplyAccountOnUi(captured); });
            });
        }

        /// <summary>
        /// Only the title of the plan strip line is used for the context label.
        /// </summary>
        private string AccountLine(AccountState account)
        {
            var line = PlanStripPolicy.For(account, null, false, null, false, WasTrial, true);
            return line.Title;
        }

        // Design px to device px once the handle exists.
        private int S(int value)
        {
            // Before the handle exists the value is returned unscaled; the constructor's
            // Dpi.ApplyDesignScale scales bounds set at that point.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Stacks the card from y = 52 (scaled); optional rows push everything below them down, and
        /// the card height ends up as the final y.
        /// </summary>
        private void LayoutEmailCard()
        {
            var fieldWidth = _emailCard.Width - S(CardInset) * 2;
            var top = S(52);
            // The price summary and the password step never show together.
            _emailSummary.Visible = _emailSummaryShown && !_emailNeedsPassword;
            if (_emailSummaryShown && !_emailNeedsPassword)
            {
                _emailSummary.SetBounds(S(CardInset), top, fieldWidth, S(EmailSummaryHeight));
                top += S(24);
            }
            _emailSub.SetBounds(S(CardInset), top, fieldWidth, S(EmailSubHeight));
            top += S(42);

            _emailCaption.SetBounds(S(CardInset), top, fieldWidth, S(16));
            top += S(18);
            _emailField.Top = top;
            top += _emailField.Height + S(8);

            _passwordCaption.Visible = _emailNeedsPassword;
            _passwordField.Visible = _emailNeedsPassword;
            _passwordHelpLink.Visible = _emailNeedsPassword;
            // Password rows take 18 for the caption, the frame, 4 pixels, then 20 for the help
            // link.
            if (_emailNeedsPassword)
            {
                _passwordCaption.Top = top;
                _passwordField.Top = top + S(18);
                _passwordHelpLink.Top = top + S(18) + _passwordField.Height + S(4);
                top = _passwordHelpLink.Top + S(20);
            }

            // The message row always takes its height, even when empty, so the submit button does
            // not move when a message appears.
            _emailMessage.SetBounds(S(CardInset), top, fieldWidth, S(TopupNoteHeight));
            top += S(TopupNoteHeight);
            var hasSuggestion = !string.IsNullOrEmpty(_emailSuggestion);
            _emailSuggestLink.Visible = hasSuggestion;
            _emailSuggestLink.SetBounds(S(CardInset), top, fieldWidth, S(16));
            // The suggestion link adds height only when there is a suggestion.
            top += hasSuggestion ? S(20) : 0;
            _emailSubmit.SetBounds(S(CardInset), top, fieldWidth, S(38));
            // PayFooterHeight is reused as the gap between the submit button and the next row.
            top += S(PayFooterHeight);

            // The "already have an account" link is hidden in the password step.
            var hasLogin = !_emailNeedsPassword;
            _emailLoginLink.Visible = hasLogin;
            _emailLoginLink.SetBounds(S(CardInset), top, fieldWidth, S(16));
            top += hasLogin ? S(24) : 0;
            _emailBack.SetBounds(S(CardInset), top, fieldWidth, S(34));
            top += S(56);

            // The card height follows its content, and the card is centred vertically but never
            // above the top padding.
            _emailCard.Height = top;
            _emailCard.Top = Math.Max(S(Pad), (_emailPage.Height - top) / 2);
        }

        private void SetEmailMessage(string text, Color color)
        {
            if (_emailMessage == null)
            {
                return;
            }
            // Null clears the message.
            _emailMessage.Text = text ?? string.Empty;
            _emailMessage.ForeColor = color;
        }

        /// <summary>
        /// Restores the default subtitle and the email-only mode, and shows the price summary when
        /// a priced plan is selected.
        /// </summary>
        private void EnterEmailStep()
        {
            _emailNeedsPassword = false;
            _passwordBox.Text = string.Empty;
            _emailSuggestion = null;
            _emailSub.Text = EmailSubText;
            var plan = SelectedPlan();
            var summary = EmailSummaryText(plan, plan == null ? 0 : EffectiveRub(plan));
            _emailSummary.Text = summary ?? string.Empty;
            _emailSummaryShown = summary != null;
            // Only an empty box is filled with the stored address; text the user typed is kept.
            if (string.IsNullOrEmpty(_emailBox.Text))
            {
                var known = KnownEmail();
                if (!string.IsNullOrEmpty(known))
                {
                    _emailBox.Text = known;
                }
            }
            SetEmailMessage(null, Brand.Danger);
            ApplyEmailBusy();
            LayoutEmailCard();
            // Focusing can throw while the page is not yet shown; that failure is ignored.
            try
            {
                _emailBox.Focus();
                _emailBox.SelectionStart = _emailBox.TextLength;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocked while a request is running, so its answer still lands on the email page.
        /// </summary>
        private void LeaveEmailStep()
        {
            if (_emailBusy)
            {
                return;
            }
            SetEmailMessage(null, Brand.Danger);
            GoTo(Stage.Pick);
        }

        /// <summary>
        /// Everything on the card is disabled during a request except the links; RequestLogin and
        /// RequestPasswordHelp check _emailBusy themselves.
        /// </summary>
        private void ApplyEmailBusy()
        {
            _emailSubmit.Enabled = !_emailBusy;
            _emailSubmit.Text = EmailSubmitText();
            _emailBack.Enabled = !_emailBusy;
            _emailBox.Enabled = !_emailBusy;
            _passwordBox.Enabled = !_emailBusy;
        }

        /// <summary>
        /// Busy text first, then the plain label for the password step, then the label with the
        /// price.
        /// </summary>
        private string EmailSubmitText()
        {
            if (_emailBusy)
            {
                return "Проверяем…";
            }
            if (_emailNeedsPassword)
            {
                return EmailContinueText;
            }
            var plan = SelectedPlan();
            return EmailContinueLabel(plan == null ? 0 : EffectiveRub(plan));
        }

        /// <summary>
        /// Example: 540 gives "Перейти к оплате — 540 ₽"; 0 gives the plain label.
        /// </summary>
        internal static string EmailContinueLabel(int priceRub)
        {
            return priceRub > 0 ? "Перейти к оплате — " + FormatRub(priceRub) : EmailContinueText;
        }

        /// <summary>
        /// Null for no plan or no price, which hides the summary row.
        /// </summary>
        internal static string EmailSummaryText(BillingPlan plan, int priceRub)
        {
            if (plan == null || priceRub <= 0)
            {
                return null;
            }
            var months = MonthsLabel(plan.Months);
            return (string.IsNullOrEmpty(plan.Title) ? months : plan.Title + " · " + months)
                + " — " + FormatRub(priceRub);
        }

        /// <summary>
        /// Accepting the suggestion replaces the text and submits straight away.
        /// </summary>
        private void ApplySuggestion()
        {
            if (string.IsNullOrEmpty(_emailSuggestion))
            {
                return;
            }
            _emailBox.Text = _emailSuggestion;
            _emailSuggestion = null;
            _emailSuggestLink.Visible = false;
            SetEmailMessage(null, Brand.Danger);
            LayoutEmailCard();
            SubmitEmail();
        }

        /// <summary>
        /// The link text is cleared when no usable suggestion can be built.
        /// </summary>
        private void ShowSuggestion(string domainOrEmail, string typedEmail)
        {
            _emailSuggestion = ComposeSuggestion(domainOrEmail, typedEmail);
            _emailSuggestLink.Text = string.IsNullOrEmpty(_emailSuggestion) ? "" : "Вы имели в виду " + _emailSuggestion + "?";
        }

        // The suggestion is either a whole email or just a domain for the typed local part.
        public static string ComposeSuggestion(string suggestion, string typedEmail)
        {
            if (string.IsNullOrEmpty(suggestion))
            {
                return null;
            }
            if (suggestion.IndexOf('@') >= 0)
            {
                return suggestion;
            }
            if (string.IsNullOrEmpty(typedEmail))
            {
                return null;
            }
            var at = typedEmail.IndexOf('@');
            return at <= 0 ? null : typedEmail.Substring(0, at + 1) + suggestion;
        }

        /// <summary>
        /// The address stays in the box; the user only adds a password.
        /// </summary>
        private void ShowPasswordStep()
        {
            _emailNeedsPassword = true;
            _emailSub.Text = "Аккаунт с этой почтой уже есть." + Environment.NewLine
                + "Введите пароль от него — платёж привяжется к нему.";
            SetEmailMessage(null, Brand.Danger);
            _emailSubmit.Text = EmailSubmitText();
            LayoutEmailCard();
            try
            {
                _passwordBox.Focus();
            }
            catch (Exception)
            {
            }
        }

        // Passwords are restored from the main window.
        private void RequestPasswordHelp()
        {
            // With no subscriber the user is told where to go; otherwise the owner handles it and
            // this window closes.
            if (_emailBusy)
            {
                return;
            }
            var handler = PasswordHelpRequested;
            if (handler == null)
            {
                SetEmailMessage("Пароль восстанавливается на экране входа в главном окне.", Brand.TextMuted);
                return;
            }
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        // Sign-in happens on the main window.
        private void RequestLogin()
        {
            if (_emailBusy)
            {
                return;
            }
            var handler = LoginRequested;
            if (handler == null)
            {
                SetEmailMessage("Войти можно на экране входа в главном окне.", Brand.TextMuted);
                return;
            }
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        /// <summary>
        /// Same as RequestLogin, but the hint goes into the showcase status line.
        /// </summary>
        private void RequestLoginFromShowcase()
        {
            var handler = LoginRequested;
            if (handler == null)
            {
                SetFlash("Войти можно на экране входа в главном окне.");
                return;
            }
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        /// <summary>
        /// Only on the email page with no request running. The format is checked locally before any
        /// call, and preview stops after that check.
        /// </summary>
        private void SubmitEmail()
        {
            if (_emailBusy || _stage != Stage.Email)
            {
                return;
            }
            var formatProblem = AuthApi.CheckEmail(_emailBox.Text);
            if (formatProblem != AuthApi.EmailProblem.None)
            {
                SetEmailMessage(AuthApi.EmailProblemText(formatProblem), Brand.Danger);
                return;
            }
            var email = AuthApi.NormalizeEmail(_emailBox.Text);
            if (_demo || _auth == null)
            {
                SetEmailMessage("Предпросмотр интерфейса: запросы отключены.", Brand.TextMuted);
                return;
            }
            _emailSuggestLink.Visible = false;
            _emailSuggestion = null;
            // In the password step the same button logs in instead of checking the address.
            if (_emailNeedsPassword)
            {
                var password = _passwordBox.Text;
                if (string.IsNullOrEmpty(password))
                {
                    SetEmailMessage("Введите пароль от аккаунта.", Brand.Danger);
                    return;
                }
                BeginLogin(email, password);
                return;
            }
            BeginEmailCheck(email);
        }

        /// <summary>
        /// The check and any claim run in one worker job; the claim is made only for a deliverable
        /// address that has no account yet.
        /// </summary>
        private void BeginEmailCheck(string email)
        {
            _emailBusy = true;
            ApplyEmailBusy();
            SetEmailMessage("Проверяем почту…", Brand.TextMuted);
            ThreadPool.QueueUserWorkItem(delegate
            {
                EmailCheck check = null;
                EmailClaim claim = null;
                Exception error = null;
                try
                {
                    // May create a session through _acquireToken when none exists yet.
                    var token = EnsureToken();
                    check = _auth.CheckEmail(token, email);
                    if (check.Deliverable && !check.Exists)
                    {
                        claim = _auth.ClaimEmail(token, email);
                    }
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                EmailCheck capturedCheck = check;
                EmailClaim capturedClaim = claim;
                Exception capturedError = error;
                OnUi(delegate { ApplyEmailCheck(email, capturedCheck, capturedClaim, capturedError); });
            });
        }

        /// <summary>
        /// Order: errors, an empty answer, undeliverable, someone else's account; only then is the
        /// email saved and payment started.
        /// </summary>
        private void ApplyEmailCheck(string email, EmailCheck check, EmailClaim claim, Exception error)
        {
            _emailBusy = false;
            ApplyEmailBusy();
            if (error != null)
            {
                AppLog.Write("email_check_fail " + ErrorCode(error));
                var apiError = error as ApiException;
                // An email_taken error leads to the password step, the same as an existing address
                // that is not this user's.
                if (apiError != null && string.Equals(apiError.Code, "email_taken", StringComparison.Ordinal))
                {
                    ShowPasswordStep();
                    return;
                }
                // A bad domain shows the server's suggestion next to its message.
                if (apiError != null && string.Equals(apiError.Code, "bad_email_domain", StringComparison.Ordinal))
                {
                    ShowSuggestion(apiError.Suggestion, email);
                    SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                    LayoutEmailCard();
                    return;
                }
                SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                return;
            }
            if (check == null)
            {
                SetEmailMessage("Некорректный ответ сервера. Попробуйте ещё раз.", Brand.Danger);
                return;
            }
            // Undeliverable: the suggestion comes from the check itself.
            if (!check.Deliverable)
            {
                ShowSuggestion(check.Suggestion, email);
                SetEmailMessage("Письмо на этот адрес не дойдёт — проверьте домен почты.", Brand.Danger);
                LayoutEmailCard();
                return;
            }
            // An existing account that is this user's goes straight on without a claim.
            if (check.Exists && !check.Mine)
            {
                ShowPasswordStep();
                return;
            }
            SaveEmail(email);
            // Only a claim that reports no mail sent sets the flag; an own existing address clears
            // it.
            _accessMailFailed = claim != null && !claim.MailSent;
            AppLog.Write(claim == null ? "email_mine" : "email_claimed");
            ProceedToPay();
        }

        /// <summary>
        /// The login call sends the machine name and OS description along with the credentials.
        /// </summary>
        private void BeginLogin(string email, string password)
        {
            _emailBusy = true;
            ApplyEmailBusy();
            SetEmailMessage("Входим…", Brand.TextMuted);
            ThreadPool.QueueUserWorkItem(delegate
            {
                AccountState state = null;
                Exception error = null;
                try
                {
                    state = _auth.Login(email, password, Environment.MachineName, AppSettings.OsDescription, "1.4.119");
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                AccountState capturedState = state;
                Exception capturedError = error;
                OnUi(delegate { ApplyLogin(email, capturedState, capturedError); });
            });
        }

        /// <summary>
        /// A login without a client token counts as a bad answer.
        /// </summary>
        private void ApplyLogin(string email, AccountState state, Exception error)
        {
            _emailBusy = false;
            ApplyEmailBusy();
            if (error != null)
            {
                AppLog.Write("pay_login_fail " + ErrorCode(error));
                SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                return;
            }
            if (state == null || string.IsNullOrEmpty(state.ClientToken))
            {
                SetEmailMessage("Некорректный ответ сервера. Попробуйте ещё раз.", Brand.Danger);
                return;
            }
            // The new token replaces the current one and is stored with DPAPI, so later calls and
            // the next start use that account.
            _clientToken = state.ClientToken;
            SaveToken(state.ClientToken);
            SaveEmail(email);
            _accessMailFailed = false;
            AppLog.Write("pay_login_ok");
            LoadAccountLine();
            ProceedToPay();
        }

        /// <summary>
        /// Returns to the showcase first, so the busy state shows on the selected card while the
        /// payment is created.
        /// </summary>
        private void ProceedToPay()
        {
            SetEmailMessage(null, Brand.Danger);
            GoTo(Stage.Pick);
            BeginPay();
        }

        /// <summary>
        /// Storage errors are logged by type and not shown to the user.
        /// </summary>
        private void SaveEmail(string email)
        {
            if (_demo || string.IsNullOrEmpty(email))
            {
                return;
            }
            try
            {
                AppSettings.AccountEmail = email;
            }
            catch (Exception exception)
            {
                AppLog.Write("email_save_fail " + exception.GetType().Name);
            }
        }

        private static void SaveToken(string token)
        {
            try
            {
                // DpapiStore encrypts the token for the current Windows user; a failure is logged
                // and the in-memory token is still used.
                new DpapiStore(null).Save(token);
            }
            catch (Exception exception)
            {
                AppLog.Write("token_save_fail " + exception.GetType().Name);
            }
        }

        // Auto-renewal applies only to subscriptions: a traffic package has no period.
        public static bool AutoRenewFor(BillingPlan plan)
        {
            // Needs both the server flag and a subscription code; packages never auto-renew.
            if (plan == null || !plan.AutoRenewAvailable)
            {
                return false;
            }
            return !IsTopupCode(plan.Code);
        }

        /// <summary>
        /// Ordinal prefix check for traffic_; empty or null codes are not packages.
        /// </summary>
        public static bool IsTopupCode(string code)
        {
            return !string.IsNullOrEmpty(code) && code.StartsWith("traffic_", StringComparison.Ordinal);
        }

        // "Оплатить — N ₽".
        public static string PayLabel(int priceRub)
        {
            return "Оплатить — " + FormatRub(priceRub);
        }

        // ---------------------------------------------------- оплата

        private void StartPayment()
        {
            // Only from the showcase, with no payment being created and a selected plan from the
            // server or the cache.
            if (_payInProgress || _stage != Stage.Pick)
            {
                return;
            }
            var plan = SelectedPlan();
            if (plan == null || !_plansFromServer)
            {
                return;
            }
            SetFlash(null);
            // Preview goes straight to the waiting screen with no link and no polling.
            if (_demo)
            {
                _confirmationUrl = null;
                _openUrl = null;
                _paymentId = null;
                _payingAmount = FormatRub(EffectiveRub(plan));
                _openedInBrowser = true;
                _openedByShellOnly = false;
                _checking = false;
                GoTo(Stage.Waiting);
                return;
            }
            // Without a token and without a way to get one, payment cannot start.
            if (string.IsNullOrEmpty(_clientToken) && _acquireToken == null)
            {
                SetFlash("Аккаунт ещё не создан. Закройте окно и нажмите «Подключить».");
                return;
            }
            // Without a known email the payment is preceded by the email step.
            if (NeedsEmailStep())
            {
                // The email step ends in ProceedToPay, which calls BeginPay.
                GoTo(Stage.Email);
                return;
            }
            BeginPay();
        }

        /// <summary>
        /// Only live mode with an auth API asks for an email.
        /// </summary>
        private bool NeedsEmailStep()
        {
            return !_demo && _auth != null && string.IsNullOrEmpty(KnownEmail());
        }

        // The stored account email; invalid stored data counts as none.
        private static string KnownEmail()
        {
            // A stored value is trimmed; a read error counts as no email.
            try
            {
                var email = AppSettings.AccountEmail;
                return string.IsNullOrEmpty(email) ? null : email.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks again because the email step can reach here later; the price shown at click time
        /// is captured for comparing with the server amount.
        /// </summary>
        private void BeginPay()
        {
            var plan = SelectedPlan();
            if (plan == null || !_plansFromServer || _payInProgress)
            {
                return;
            }
            int shownRub;
            var discounted = TryOfferPrice(plan, out shownRub);
            // The offer the buy button was priced against.
            var offerAtClick = _showcaseOffer;
            // Set before the worker starts, so a second click is ignored.
            _payInProgress = true;
            _payingAmount = FormatRub(shownRub);
            UpdateSummary();
            // Code and auto-renew are read on the UI thread and captured for the worker.
            var code = plan.Code;
            var autoRenew = AutoRenewFor(plan);
            ThreadPool.QueueUserWorkItem(delegate
            {
                PayResponse response = null;
                Exception error = null;
                int? serverRub = null;
                try
                {
                    // The token comes first, since every later call needs it.
                    var token = EnsureToken();
                    _billing.WarmUp();
                    // A public showcase offer has to be claimed before it can be paid.
                    OfferInfo onOfferClaimed = null;
                    // Only a discounted price goes through the offer path; otherwise the plain Pay
                    // call is used.
                    if (discounted)
                    {
                        // Public offers are claimed first; a claim failure ends the attempt with
                        // its reason and no payment is created.
                        if (OfferPayPolicy.RequiresClaim(offerAtClick))
                        {
                            var claimResult = _billing.ClaimOffer(token, offerAtClick.ClaimToken);
                            if (claimResult != OfferClaimResult.Ok)
                            {
                                AppLog.Write("offer_claim_failed " + claimResult);
                                var claimText = ClaimFailureText(claimResult);
                                OnUi(delegate { ShowcaseClaimFailed(claimText); });
                                return;
                            }
                        }
                        // The campaign can end between the claim and the payment: re-read it.
                        var offer = _billing.GetOfferResponse(token).Offer;
                        // Liveness and the price action are computed from the re-read offer, not
                        // from the one seen at click time.
                        var offerLive = OfferPricePolicy.IsLive(offer, DateTime.UtcNow);
                        string priceReason;
                        var priceAction = OfferPricePolicy.PlanPayAction(offer, offerLive, plan.Code,
                            PeriodOf(plan), plan.PriceRub, out priceReason);
                        // An expired offer drops the offer from the showcase and asks the user to
                        // look again, with no payment created.
                        if (priceAction == ShowcasePayAction.ResyncShowcase)
                        {
                            AppLog.Write("offer_showcase_expired_before_pay");
                            OnUi(delegate { ShowcaseOfferGone(); });
                            return;
                        }
                        // Still needing a claim after claiming means the discount did not apply,
                        // so no payment is made at a price the user did not see.
                        if (priceAction == ShowcasePayAction.NeedsClaim)
                        {
                            AppLog.Write("offer_showcase_not_payable_after_claim");
                            OnUi(delegate { ShowcaseClaimFailed(ClaimNotAppliedText); });
                            return;
                        }
                        // A moved offer price is only logged; the later server amount check
                        // decides whether to ask the user.
                        if (OfferPricePolicy.PriceFor(offer, offerLive, plan.Code, PeriodOf(plan), plan.PriceRub) != shownRub)
                        {
                            AppLog.Write("offer_showcase_price_moved");
                        }
                        onOfferClaimed = offer;
                        TrackOfferFunnel("offer_accepted", onOfferClaimed.CampaignId);
                    }
                    // Sent after the offer checks, so attempts stopped above do not count as
                    // started.
                    TrackFunnel("checkout_started");
                    response = onOfferClaimed == null
                        ? _billing.Pay(token, code, autoRenew)
                        : _billing.PayWithOffer(token, code, autoRenew, onOfferClaimed, false);
                    // Reads back the amount the server actually created the payment for.
                    serverRub = ServerAmountRub(token, response);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                int? capturedAmount = serverRub;
                // The shown price, server amount and code go to the UI thread with the response or
                // error.
                OnUi(delegate { ApplyPayResponse(response, error, shownRub, capturedAmount, code); });
            });
        }

        /// <summary>
        /// Called when the offer expired before payment: the lock is released and the showcase
        /// shows regular prices, keeping the user's selection.
        /// </summary>
        private void ShowcaseOfferGone()
        {
            _payInProgress = false;
            SetShowcaseOffer(null, true);
            SetFlash("Предложение обновилось — проверьте условия и нажмите ещё раз.");
        }

        /// <summary>
        /// Same as ShowcaseOfferGone, with the claim failure reason as the message.
        /// </summary>
        private void ShowcaseClaimFailed(string message)
        {
            _payInProgress = false;
            SetShowcaseOffer(null, true);
            SetFlash(message);
        }

        // The server refused the discounted payment: drop the offer and show the full price.
        private void ShowcaseOfferRejected(OfferPayRejection rejection, string paidCode)
        {
            // The plan of this attempt, or the current selection if its code is gone.
            var plan = PlanByCode(paidCode) ?? SelectedPlan();
            if (plan != null)
            {
                // The stored price is changed in place to the full price the policy gives, so
                // cards show it until plans are reloaded.
                plan.PriceRub = OfferPricePolicy.FullPriceAfterRejection(rejection, plan.PriceRub);
            }
            SetShowcaseOffer(null, true);
            SetFlash(OfferRejectionText(rejection));
        }

        /// <summary>
        /// Ordinal search; null for an empty or unknown code.
        /// </summary>
        private BillingPlan PlanByCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(_plans[i].Code, code, StringComparison.Ordinal))
                {
                    return _plans[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Null for results without a message of their own.
        /// </summary>
        internal static string ClaimFailureText(OfferClaimResult result)
        {
            switch (result)
            {
                case OfferClaimResult.Closed:
                    return "Акция уже закончилась — цены обычные.";
                case OfferClaimResult.NotEligible:
                    return "Эта акция вам не положена — цены обычные.";
                case OfferClaimResult.InvalidToken:
                    return "Ссылка на акцию устарела — цены обычные.";
                case OfferClaimResult.Network:
                    return "Не удалось связаться с сервером — попробуйте ещё раз.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null for no rejection or a kind with no text.
        /// </summary>
        internal static string OfferRejectionText(OfferPayRejection rejection)
        {
            if (rejection == null)
            {
                return null;
            }
            switch (rejection.Kind)
            {
                case OfferFailureKind.Closed:
                    return "Акцию отключили — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.NotStarted:
                    return "Акция ещё не началась — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.Expired:
                    return "Срок акции вышел — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.StalePrice:
                    return "Скидка больше не действует — проверьте цену и нажмите ещё раз.";
                default:
                    return null;
            }
        }

        // Runs on a background thread: gets a session token, creating one if needed.
        private string EnsureToken()
        {
            // Runs on a worker thread: an existing token is used as it is.
            var token = _clientToken;
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }
            if (_acquireToken == null)
            {
                // These exceptions reach the caller's catch and show up as a generic error text.
                throw new InvalidOperationException("no session and no way to acquire one");
            }
            token = _acquireToken();
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("trial did not return a token");
            }
            var acquired = token;
            // The new token is stored on the UI thread, while this call still returns it so the
            // worker can go on.
            OnUi(delegate { _clientToken = acquired; });
            return token;
        }

        // The amount the server actually created the payment for.
        private int? ServerAmountRub(string token, PayResponse response)
        {
            // Null when there is no payment id; a failed status call also gives null, which counts
            // as "no change".
            if (response == null || string.IsNullOrEmpty(response.PaymentId))
            {
                return null;
            }
            try
            {
                var status = _billing.GetPaymentStatus(token, response.PaymentId);
                return status == null ? (int?)null : status.AmountRub;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Example: shown 378, server 540 means changed; no server amount means unchanged.
        /// </summary>
        public static bool PriceChanged(int shownRub, int? serverRub)
        {
            return serverRub.HasValue && serverRub.Value != shownRub;
        }

        /// <summary>
        /// Example: 540 and 900 give "Было 540 ₽, стало 900 ₽."
        /// </summary>
        public static string PriceChangedText(int shownRub, int serverRub)
        {
            return "Было " + FormatRub(shownRub) + ", стало " + FormatRub(serverRub) + ".";
        }

        /// <summary>
        /// Used by the package flow; without a paid code an offer rejection falls back to the
        /// current selection.
        /// </summary>
        private void ApplyPayResponse(PayResponse response, Exception error, int shownRub, int? serverRub)
        {
            ApplyPayResponse(response, error, shownRub, serverRub, null);
        }

        // paidCode - the tariff of this payment attempt.
        private void ApplyPayResponse(PayResponse response, Exception error, int shownRub, int? serverRub, string paidCode)
        {
            // The lock is released first, on every outcome.
            _payInProgress = false;
            UpdateSummary();
            if (error != null)
            {
                AppLog.Write("pay_create_fail " + ErrorCode(error));
                // The error code goes into the funnel step only when it is a short plain
                // identifier.
                PayFunnel.Fail(PayFunnelSlug("create", ErrorCode(error)), null, "error");
                var apiFail = error as ApiException;
                // need_email returns to the email step with a neutral hint instead of an error.
                if (apiFail != null && string.Equals(apiFail.Code, "need_email", StringComparison.Ordinal))
                {
                    GoTo(Stage.Email);
                    SetEmailMessage("Для чека нужна почта — укажите её, и продолжим оплату.", Brand.TextMuted);
                    return;
                }
                // Offer-related rejections reset the offer and show the full price; other failures
                // get a generic payment error text.
                var rejection = BillingApi.ClassifyPayFailure(apiFail);
                if (rejection.IsOfferProblem)
                {
                    ShowcaseOfferRejected(rejection, paidCode);
                    return;
                }
                SetFlash(PayErrorText(error));
                return;
            }
            // A response without an id or with a link that PaymentPageOpen rejects is treated as
            // unusable.
            if (response == null || string.IsNullOrEmpty(response.PaymentId) || !IsSafeUrl(response.ConfirmationUrl))
            {
                AppLog.Write("pay_create_bad_response");
                SetFlash("Платёжная страница недоступна. Попробуйте ещё раз.");
                return;
            }
            // A second, different payment while the previous one is still outstanding is only
            // logged.
            if (!string.IsNullOrEmpty(_lastPaymentId)
                && !string.Equals(_lastPaymentId, response.PaymentId, StringComparison.Ordinal)
                && PaymentRefreshPolicy.IsOutstanding(_paymentStartedUtc, DateTime.UtcNow))
            {
                AppLog.Write("pay_second_created");
            }
            AppLog.Write("pay_created id=" + response.PaymentId
                + " renewal_rub=" + RenewalRubText(response.RenewalAmountRub),
                "pay_created");
            PayFunnel.Step(response.Reused ? "create/reused" : "create", response.PaymentId);
            // From here the payment counts as outstanding, even if the user declines a changed
            // price below.
            RememberLastPayment(response.PaymentId);
            _paymentStartedUtc = DateTime.UtcNow;
            if (PriceChanged(shownRub, serverRub))
            {
                AppLog.Write("pay_price_changed shown=" + shownRub.ToString(CultureInfo.InvariantCulture)
                    + " server=" + serverRub.Value.ToString(CultureInfo.InvariantCulture));
                // If the user declines the new price, the prices are reloaded and the created
                // payment is left untouched.
                if (!PriceChangedForm.Ask(FindForm(), shownRub, serverRub.Value))
                {
                    SetFlash("Цены обновились — проверьте сумму и нажмите ещё раз.");
                    LoadPlans();
                    return;
                }
                // The waiting title shows the server amount the user accepted.
                _payingAmount = FormatRub(serverRub.Value);
            }
            _confirmationUrl = response.ConfirmationUrl;
            _openUrlIsGo = !string.IsNullOrEmpty(response.ConfirmationOpenUrl);
            // A separate open link is preferred; without one the browser gets the confirmation
            // link itself.
            _openUrl = _openUrlIsGo ? response.ConfirmationOpenUrl : response.ConfirmationUrl;
            _paymentId = response.PaymentId;
            // Clears every flag from any earlier attempt before the waiting page first draws its
            // texts.
            _checking = false;
            _checkAnswered = false;
            _openedInBrowser = false;
            _openedByShellOnly = false;
            _noUsableBrowser = false;
            _openFailed = false;
            _copyNote = null;
            GoTo(Stage.Waiting);
            // Polling starts before the browser launch, so a quick payment is seen even if
            // launching is slow.
            StartPolling();
            OpenPaymentPage();
        }

        /// <summary>
        /// In preview nothing is launched.
        /// </summary>
        private void OpenPaymentPage()
        {
            if (_demo)
            {
                return;
            }
            // PaymentPageOpen decides the launch attempts from the URL, the default browser kind
            // and a browser executable path.
            PaymentOpenPlan plan = PaymentPageOpen.PlanFor(
                _openUrl, DefaultBrowser.Kind(),
                BrowserExtensionsPage.ExecutablePath);
            IList<BrowserLaunch> attempts = plan.Attempts;
            _openedInBrowser = false;
            _openedByShellOnly = false;
            _noUsableBrowser = false;
            _serverUnseen = false;
            // A default browser that cannot show the page skips launching entirely; the waiting
            // page then offers the link for another device.
            if (plan.Kind == PaymentOpenPlanKind.NoUsableBrowser)
            {
                _openFailed = true;
                _noUsableBrowser = true;
                AppLog.Write("pay_open_skip browser=" + plan.DefaultBrowser
                    + " alt=none");
                PayFunnel.Fail("page_open/no_browser", _paymentId, "warning");
                UpdateWaitingTexts();
                return;
            }
            // No attempts means the URL was unusable.
            if (attempts.Count == 0)
            {
                _openFailed = true;
                AppLog.Write("pay_open_fail no_url");
                PayFunnel.Fail("page_open/no_url", _paymentId, "warning");
                UpdateWaitingTexts();
                return;
            }
            // Attempts run in order until one starts; each failure is logged with its number and
            // the loop moves on.
            for (int i = 0; i < attempts.Count; i++)
            {
                var attempt = attempts[i];
                try
                {
                    // Run-as-user attempts report failure through their result rather than an
                    // exception.
                    if (attempt.RunAsUser)
                    {
                        // Launched as the desktop user rather than from this process.
                        string runError;
                        if (!UserProcessLaunch.StartAsDesktopUser(attempt.FileName, attempt.Arguments, out runError))
                        {
                            AppLog.Write("pay_open_fail attempt=" + (i + 1) + " as_user " + runError);
                            continue;
                        }
                    }
                    else
                    {
                        // Other attempts use Process.Start with the shell-execute setting from the
                        // plan.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = attempt.FileName,
                            Arguments = attempt.Arguments ?? string.Empty,
                            UseShellExecute = attempt.UseShellExecute
                        });
                    }
                    _openedInBrowser = true;
                    _openFailed = false;
                    // A success after the first attempt, by a normal launch, counts as shell-only,
                    // and the text then suggests copying the link.
                    _openedByShellOnly = i > 0 && !attempt.RunAsUser;
                    if (i == 0)
                    {
                        AppLog.Write("pay_open_ok attempt=1 browser=" + plan.DefaultBrowser
                            + (plan.ChosenBrowser == null
                                ? string.Empty : " use=" + plan.ChosenBrowser));
                        PayFunnel.Step("page_open/browser_started", _paymentId);
                    }
                    else
                    {
                        AppLog.Write("pay_open_shell attempt=" + (i + 1)
                            + " browser=" + plan.DefaultBrowser);
                        PayFunnel.Step("page_open/shell_started", _paymentId);
                    }
                    UpdateWaitingTexts();
                    return;
                }
                catch (Exception exception)
                {
                    AppLog.Write("pay_open_fail attempt=" + (i + 1) + " " + exception.GetType().Name);
                }
            }
            // Reached only when every attempt failed.
            _openFailed = true;
            PayFunnel.Fail("page_open/all_failed", _paymentId, "warning");
            UpdateWaitingTexts();
        }

        /// <summary>
        /// Copies the confirmation link, not the open link, and only if it passes the same URL
        /// check.
        /// </summary>
        private void CopyPaymentLink()
        {
            if (!PaymentPageOpen.IsSafeUrl(_confirmationUrl))
            {
                return;
            }
            try
            {
                Clipboard.SetText(_confirmationUrl);
                AppLog.Write("pay_copy_ok");
                PayFunnel.Step("copy_link", _paymentId);
                // The time is stored so the note can expire; PollTick keeps refreshing the text
                // until it does.
                _copyNoteUtc = DateTime.UtcNow;
                _copyNote = "Ссылка скопирована. Вставьте её в адресную строку браузера — экран обновится сам.";
            }
            catch (Exception exception)
            {
                AppLog.Write("pay_copy_fail " + exception.GetType().Name);
                _copyNoteUtc = DateTime.UtcNow;
                _copyNote = "Не удалось скопировать ссылку. Напишите нам в поддержку — поможем оплатить.";
            }
            UpdateWaitingTexts();
        }

        // Step slug for funnel failures: the error code goes into the slug only if it
        // is a short lowercase identifier.
        private static string PayFunnelSlug(string step, string code)
        {
            // Codes longer than 40 characters are left out.
            if (string.IsNullOrEmpty(code) || code.Length > 40)
            {
                return step;
            }
            for (int i = 0; i < code.Length; i++)
            {
                var c = code[i];
                // Example: "network_error" gives "create/network_error"; a code with an upper-case
                // letter or a dash gives just "create".
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_'))
                {
                    return step;
                }
            }
            return step + "/" + code;
        }

        private static bool IsSafeUrl(string url)
        {
            return PaymentPageOpen.IsSafeUrl(url);
        }

        /// <summary>
        /// Resets the per-payment counters and the deadline; the timer is created once and reused
        /// for later payments.
        /// </summary>
        private void StartPolling()
        {
            _pollBusy = false;
            _pollAnswers = 0;
            _serverUnseen = false;
            _openTraceSent = false;
            _pollDeadlineUtc = DateTime.UtcNow.AddMilliseconds(PollTimeoutMs);
            if (_pollTimer == null)
            {
                _pollTimer = new System.Windows.Forms.Timer {Interval = PollIntervalMs};
                _pollTimer.Tick += delegate { PollTick(); };
            }
            _pollTimer.Start();
        }

        /// <summary>
        /// Clearing _paymentId makes late answers from workers that are still running be ignored.
        /// </summary>
        private void StopPolling()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            _paymentId = null;
            _pollBusy = false;
        }

        private void PollTick()
        {
            // The timer stops itself once the waiting page is gone or there is no payment.
            if (_stage != Stage.Waiting || string.IsNullOrEmpty(_paymentId))
            {
                StopPolling();
                return;
            }
            // Lets the copy note expire on time.
            if (_copyNote != null)
            {
                UpdateWaitingTexts();
            }
            // After ten minutes without an answer the window goes back to BackStage; the payment
            // stays remembered for a later check.
            if (DateTime.UtcNow > _pollDeadlineUtc)
            {
                AppLog.Write("pay_timeout");
                PayFunnel.Result("timeout", _paymentId, "warning");
                StopPolling();
                GoTo(BackStage);
                SetFlash("Подтверждения нет уже 10 минут. Если деньги списаны, срок обновится сам.");
                return;
            }
            // At most one timer request at a time; a tick is skipped while the previous request is
            // still running.
            if (_pollBusy)
            {
                return;
            }
            _pollBusy = true;
            var id = _paymentId;
            ThreadPool.QueueUserWorkItem(delegate { PollWorker(id, false); });
        }

        /// <summary>
        /// A failed request is logged and gives a null status, which is ignored on the UI thread.
        /// </summary>
        private void PollWorker(string paymentId, bool force)
        {
            PaymentStatus status = null;
            try
            {
                status = _billing.GetPaymentStatus(_clientToken, paymentId);
            }
            catch (Exception exception)
            {
                AppLog.Write("pay_poll_fail " + exception.GetType().Name);
            }
            OnUi(delegate
            {
                // Only timer requests clear the busy flag; a forced check leaves the timer's guard
                // alone.
                if (!force)
                {
                    _pollBusy = false;
                }
                // Поллинг мог уже завершиться (пришёл другой id или окно закрыто).
                if (status == null || _stage != Stage.Waiting || !string.Equals(paymentId, _paymentId, StringComparison.Ordinal))
                {
                    // Ignores answers for a payment that is no longer current, or arriving after
                    // leaving the waiting page.
                    return;
                }
                // Every answer that counts updates the open trace, before success or cancel is
                // handled.
                NoteOpenTrace(status);
                if (status.IsSucceeded)
                {
                    AppLog.Write("pay_succeeded");
                    PayFunnel.Result("succeeded", _paymentId, "info");
                    StopPolling();
                    Paid = true;
                    // The expiry time is converted to local time for the success text.
                    _paidUntilLocal = status.ExpireAtUtc.HasValue ? status.ExpireAtUtc.Value.ToLocalTime() : (DateTime?)null;
                    GoTo(Stage.Success);
                    RaisePaymentSucceeded();
                    return;
                }
                // A canceled payment is forgotten, so it is no longer outstanding and a return
                // from the page does not check it.
                if (status.IsCanceled)
                {
                    AppLog.Write("pay_canceled");
                    PayFunnel.Result("canceled", _paymentId, "warning");
                    StopPolling();
                    ForgetOutstandingPayment();
                    GoTo(BackStage);
                    SetFlash("Платёж отменён. Можно выбрать тариф и попробовать снова.");
                    return;
                }
                // Still pending: after a return from the page, say that the server answered.
                if (_checking && !_checkAnswered)
                {
                    // Only the first pending answer after a return changes the subtitle.
                    _checkAnswered = true;
                    UpdateWaitingTexts();
                }
            });
        }

        // Whether the server saw the payment page being opened.
        private void NoteOpenTrace(PaymentStatus status)
        {
            // Counts the answers for the current payment; the policy uses the count to wait a few
            // answers before calling the page unseen.
            _pollAnswers++;
            var unseen = PaymentWaitPolicy.ServerMissedOpen(_pollAnswers, _openUrlIsGo, _openedInBrowser,
                status.ConfirmationOpenCount, status.ConfirmationOpenedAtUtc);
            if (unseen != _serverUnseen)
            {
                _serverUnseen = unseen;
                UpdateWaitingTexts();
            }
            // The log and funnel step go out once, after at least six answers (about 18 seconds of
            // polling), only when the go link was opened and the server reported whether it was
            // seen.
            if (_openTraceSent || _pollAnswers < 6
                || !_openUrlIsGo || !_openedInBrowser || status.ConfirmationSeen == null)
            {
                return;
            }
            _openTraceSent = true;
            AppLog.Write((status.ConfirmationSeen.Value ? "pay_open_seen ticks=" : "pay_open_unseen ticks=")
                + _pollAnswers.ToString(CultureInfo.InvariantCulture));
            if (status.ConfirmationSeen.Value)
            {
                PayFunnel.Step("page_open/server_seen", _paymentId);
            }
            else
            {
                PayFunnel.Fail("page_open/server_unseen", _paymentId, "warning");
            }
        }

        /// <summary>
        /// Also clears the checking flags, so a later waiting page starts fresh.
        /// </summary>
        private void CancelWaiting()
        {
            StopPolling();
            _checking = false;
            _checkAnswered = false;
            GoTo(BackStage);
        }

        /// <summary>
        /// Every stage change goes through ApplyStage, so visibility and height always match
        /// _stage.
        /// </summary>
        private void GoTo(Stage stage)
        {
            _stage = stage;
            ApplyStage();
        }

        /// <summary>
        /// The showcase is laid out before heights are applied, because its content bottom feeds
        /// the page height.
        /// </summary>
        private void ApplyStage()
        {
            if (_stage == Stage.Pick && _termSwitch != null && IsHandleCreated)
            {
                LayoutPick(_showcaseShown);
            }
            ApplyPageHeight(PageHeightFor(_stage));
            _pickPage.Visible = _stage == Stage.Pick;
            _emailPage.Visible = _stage == Stage.Email;
            _waitPage.Visible = _stage == Stage.Waiting;
            _donePage.Visible = _stage == Stage.Success;
            // Each stage starts at the top of the scroll area.
            _scroll.ScrollToTop();
            ApplyMyPlanStage();
            if (_stage == Stage.Email)
            {
                EnterEmailStep();
            }
            else if (_stage == Stage.Waiting)
            {
                UpdateWaitingTexts();
            }
            else if (_stage == Stage.Success)
            {
                _doneSub.Text = SuccessText();
            }
        }

        /// <summary>
        /// Covers both subscriptions and packages, with the package size or the new expiry time.
        /// </summary>
        private string SuccessText()
        {
            return MyPlanTexts.SuccessLine(_topupInFlight, _topupGbInFlight, _paidUntilLocal);
        }

        /// <summary>
        /// PaymentWaitPolicy picks one caption from the open, check and trace flags; each caption
        /// has its own title and subtitle.
        /// </summary>
        private void UpdateWaitingTexts()
        {
            PaymentWaitCaption caption = PaymentWaitPolicy.CaptionFor(
                _checking, _openedInBrowser, _openedByShellOnly, _openFailed,
                _serverUnseen, _noUsableBrowser);
            // During a check the subtitle depends on whether the server has already answered.
            if (caption == PaymentWaitCaption.Checking)
            {
                _waitTitle.Text = "Проверяем оплату";
                _waitSub.Text = _checkAnswered
                    ? "Сервер пока не видит оплату. Если страница оплаты так и не открылась — скопируйте ссылку и откройте её сами."
                    : "Вы вернулись со страницы оплаты. Спрашиваем сервер, прошёл ли платёж — это занимает несколько секунд.";
            }
            else if (caption == PaymentWaitCaption.Opened
                || caption == PaymentWaitCaption.ShellOnly)
            {
                _waitTitle.Text = string.IsNullOrEmpty(_payingAmount)
                    ? "Ждём оплату"
                    : "Ждём оплату " + _payingAmount;
                if (caption == PaymentWaitCaption.ShellOnly)
                {
                    _waitSub.Text = "Если окно браузера не появилось — нажмите «Скопировать ссылку на оплату» и вставьте её в адресную строку, здесь или на телефоне.";
                }
                else
                {
                    _waitSub.Text = _accessMailFailed
                        ? "Закончите оплату в открывшемся окне браузера и вернитесь сюда." + Environment.NewLine
                            + "Письмо с паролем не дошло — задайте пароль через «Забыли пароль?»."
                        : "Закончите оплату в открывшемся окне браузера и вернитесь сюда — экран обновится сам.";
                }
            }
            else if (caption == PaymentWaitCaption.NotSeen)
            {
                _waitTitle.Text = "Похоже, страница оплаты не открылась";
                _waitSub.Text = "Мы не видим перехода на страницу оплаты. Нажмите «Скопировать ссылку на оплату» и вставьте её в браузер, здесь или на телефоне.";
            }
            else if (caption == PaymentWaitCaption.NoUsableBrowser)
            {
                _waitTitle.Text = "Нужен другой браузер";
                _waitSub.Text = "На этом компьютере ссылки открывает Internet Explorer — платёжная страница в нём не работает. Нажмите «Скопировать ссылку на оплату» и откройте её на телефоне.";
            }
            else if (caption == PaymentWaitCaption.OpenFailed)
            {
                _waitTitle.Text = "Не удалось открыть браузер";
                _waitSub.Text = "Платёж уже создан. Скопируйте ссылку и вставьте её в браузер — здесь или на телефоне.";
            }
            else
            {
                _waitTitle.Text = "Откройте страницу оплаты";
                _waitSub.Text = "Браузер не открылся. Нажмите «Открыть страницу оплаты» — платёж уже создан.";
            }
            // The copy feedback replaces the text for a while.
            if (PaymentWaitPolicy.ShowsCopyNote(!string.IsNullOrEmpty(_copyNote),
                DateTime.UtcNow - _copyNoteUtc))
            {
                // A fresh copy note replaces the subtitle; an old one is cleared here.
                _waitSub.Text = _copyNote;
            }
            else
            {
                _copyNote = null;
            }
            // The open button needs a valid link, except in preview.
            _waitOpenButton.Visible = _demo || IsSafeUrl(_confirmationUrl);
            _waitCopyButton.Visible = PaymentWaitPolicy.ShowsCopyLink(
                IsSafeUrl(_confirmationUrl), _checking, _openedInBrowser, _openFailed);
            // During a check the open button becomes secondary.
            _waitOpenButton.Kind = _checking ? FlatButtonKind.Secondary : FlatButtonKind.Primary;
        }

        // The page is sized to the actual content of each stage.
        private int PageHeightFor(Stage stage)
        {
            // MyPlan and the package page compute their heights from the cards they show.
            if (stage == Stage.MyPlan)
            {
                return MyPlanPageHeight(
                    MyPlanUpgradeShown(),
                    MyPlanDevicesShown(),
                    MyPlanRenewalShown());
            }
            if (stage == Stage.Upgrade)
            {
                return UpgradePageHeight();
            }
            // Without plans only the message card is shown, so the page is shorter.
            if (stage == Stage.Pick && (!_plansFromServer || _plans.Count <= 0))
            {
                return 206;
            }
            return PageHeight;
        }

        /// <summary>
        /// Places every showcase control from ShowcaseLayout; without a showcase, LayoutMessage
        /// hides them and shows only the message card.
        /// </summary>
        private void LayoutPick(bool showcase)
        {
            var left = S(CardInset);
            var width = S(PageWidth - 2 * CardInset);
            // The sign-in link shares the context row, so the context label gets the width that is
            // left, minus 16.
            var signInVisible = SignInLinkWanted(showcase);
            _signInShown = signInVisible;
            _signInLink.Visible = signInVisible;
            var signInWidth = signInVisible ? Dpi.ToLayout(this, _signInLink.PreferredTextWidth) : 0;
            _contextLabel.Width = signInVisible ? Math.Max(0, width - signInWidth - S(16)) : width;
            var paywallHeight = LayoutPaywall(left, S(Pad));
            var contextVisible = !Paywall;
            // With the paywall block on, the context line is hidden.
            _contextLabel.Visible = contextVisible;

            if (!showcase)
            {
                LayoutMessage(left, width, paywallHeight, contextVisible);
                return;
            }
            _listPanel.Visible = false;

            // The receipt row shows only when an email is known.
            var emailText = ReceiptEmail();
            _receiptShown = !string.IsNullOrEmpty(emailText);
            _receiptLabel.Text = ReceiptText(emailText);
            // Legal links wrap to two lines only when they do not fit the column width.
            var twoStack = !PayLegalLine.FitsOneLine(this, _payFooter.Legal.Font, width);
            // ShowcaseLayout.Compute returns bounds for each band from what is shown; S is passed
            // so it works in device pixels.
            var showcaseLayout = ShowcaseLayout.Compute(new ShowcaseLayout.Input
            {
                Left = left,
                Width = width,
                PaywallHeight = paywallHeight,
                SignInWidth = signInWidth,
                ChipWidth = _chipShown ? OfferChip.LayoutWidth(this, _offerChip.Text, S) : 0,
                TermCount = _termSwitchShown ? _termSwitch.Options.Count : 0,
                CardCount = _families.Count,
                AnchorIndex = _families.IndexOf(_selectedFamily ?? string.Empty),
                Strike = _strikeReserved,
                LegalHeight = S(twoStack ? 34 : 16),
                Receipt = _receiptShown,
                Status = _statusShown,
                Perks = _perksShown,
                TrustHeight = _trust.Arrange(width)
            }, S);
            Place(_contextLabel, showcaseLayout.Context, contextVisible);
            Place(_signInLink, showcaseLayout.SignIn, signInVisible);
            Place(_offerChip, showcaseLayout.Chip, _chipShown);
            Place(_termSwitch, showcaseLayout.Switch, _termSwitchShown);
            for (int i = 0; i < _cards.Count; i++)
            {
                // Cards without a band are hidden, which covers cards left over from a longer
                // family list.
                Place(_cards[i], i < showcaseLayout.Cards.Length ? showcaseLayout.Cards[i] : Rectangle.Empty,
                    i < showcaseLayout.Cards.Length);
            }
            var legalBands = showcaseLayout.Legals;
            // The first legal band goes to the main footer; the rest need stack lines.
            EnsureStackLegals(Math.Max(0, legalBands.Length - 1));
            _payFooter.Legal.TwoLines = twoStack;
            Place(_payFooter.Legal, legalBands.Length > 0 ? legalBands[0] : Rectangle.Empty, legalBands.Length > 0);
            for (int i = 0; i < _stackLegals.Count; i++)
            {
                var shown = i + 1 < legalBands.Length;
                _stackLegals[i].TwoLines = twoStack;
                Place(_stackLegals[i], shown ? legalBands[i + 1] : Rectangle.Empty, shown);
            }
            Place(_payFooter.Browser, showcaseLayout.Browser, true);
            Place(_receiptLabel, showcaseLayout.Receipt, _receiptShown);
            Place(_flashLabel, showcaseLayout.Status, _statusShown);
            // The perks strip gets its grid from the layout, so it fits the width.
            _perks.Grid = showcaseLayout.PerksGrid;
            Place(_perks, showcaseLayout.Perks, _perksShown);
            Place(_trust, showcaseLayout.Trust, true);
        }

        /// <summary>
        /// Hidden controls keep their old bounds; only shown controls are moved.
        /// </summary>
        private static void Place(Control control, Rectangle bounds, bool shown)
        {
            control.Visible = shown;
            if (shown)
            {
                control.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
        }

        // No showcase: only the context line and the message card under the paywall block.
        private void LayoutMessage(int left, int width, int paywallHeight, bool contextShown)
        {
            // The paywall block, plus an 8-pixel gap, pushes the context line and the list down.
            var paywall = paywallHeight > 0 ? paywallHeight + S(8) : 0;
            _contextLabel.SetBounds(left, S(Pad) + paywall, width, S(ContextHeight));
            var top = paywall + (contextShown ? S(42) : S(Pad));
            _listPanel.Visible = true;
            // The list is as wide as the context column plus 14.
            _listPanel.SetBounds(left, top, ListColumnWidth() + 14, S(MessageListHeight));
            _signInLink.Visible = false;
            _offerChip.Visible = false;
            _termSwitch.Visible = false;
            foreach (var card in _cards)
            {
                card.Visible = false;
            }
            _payFooter.Legal.Visible = false;
            foreach (var line in _stackLegals)
            {
                line.Visible = false;
            }
            _payFooter.Browser.Visible = false;
            _receiptLabel.Visible = false;
            _flashLabel.Visible = false;
            _perks.Visible = false;
            _trust.Visible = false;
        }

        /// <summary>
        /// The list column follows the context label width set by LayoutPick.
        /// </summary>
        private int ListColumnWidth()
        {
            return _contextLabel.Width;
        }

        // The sign-in link is offered only when no email is known yet.
        internal static bool ShowsSignInLink(bool demo, string knownEmail, bool plansShown, bool signInOffered)
        {
            // Needs plans on screen, the policy's approval, and no known email; in preview the
            // email check is skipped.
            return plansShown && signInOffered && (demo || string.IsNullOrEmpty(knownEmail));
        }

        /// <summary>
        /// A receipt email also hides the link, which matters in preview where KnownEmail is
        /// ignored.
        /// </summary>
        private bool SignInLinkWanted(bool plansShown)
        {
            return ShowsSignInLink(_demo, KnownEmail(), plansShown, SignInOffered())
                && string.IsNullOrEmpty(ReceiptEmail());
        }

        private bool SignInOffered()
        {
            // Asks the plan strip policy for the account mode, with the trial offer flag, to see
            // whether sign-in is offered.
            var mode = PlanStripPolicy.For(_account, null, false, null, false, WasTrial, TrialOffer).Kind;
            return SideNavPolicy.OffersSignIn(mode, TrialOffer, Paywall);
        }

        // Paywall block above the showcase; returns its height or 0 when it is not shown.
        private int LayoutPaywall(int left, int top)
        {
            // 0 means no block: no view, no handle yet, no content or no measured height.
            if (_paywallView == null)
            {
                return 0;
            }
            // Text cannot be measured before the handle exists.
            if (!IsHandleCreated)
            {
                _paywallView.Visible = false;
                return 0;
            }
            SyncPaywall();
            if (_paywallView.IsEmpty)
            {
                _paywallView.Visible = false;
                return 0;
            }
            var width = _contextLabel.Width;
            var height = _paywallView.Measure(width);
            if (height <= 0)
            {
                _paywallView.Visible = false;
                return 0;
            }
            _paywallView.SetBounds(left, top, width, height);
            _paywallView.Visible = true;
            return height;
        }

        // Fills the paywall block from the "paywall" document, with a built-in text as fallback.
        private void SyncPaywall()
        {
            // The document is read only while the paywall is on; the key comparison keeps it from
            // being rebuilt each time.
            var doc = Paywall && Content != null ? Content.Doc("paywall") : null;
            // "-" marks the paywall with no document, null marks the paywall off, so each change
            // of state leads to a rebuild.
            var key = Paywall ? (doc == null ? "-" : doc.MarkKey) : null;
            if (string.Equals(key, _paywallKey, StringComparison.Ordinal))
            {
                return;
            }
            _paywallKey = key;
            if (!Paywall)
            {
                _paywallView.SetBlocks(null);
                return;
            }
            // A document whose blocks render as empty falls back to the built-in text.
            if (doc != null && doc.Blocks != null && doc.Blocks.Count > 0)
            {
                _paywallView.SetBlocks(doc.Blocks);
                if (!_paywallView.IsEmpty)
                {
                    return;
                }
            }
            _paywallView.SetBlocks(new[]
            {
                new ContentBlock
                {
                    Kind = ContentBlockKind.Text,
                    Text = "Выберите тариф — доступ откроется сразу после оплаты."
                }
            });
        }

        /// <summary>
        /// Setting the same value does nothing; a change updates the block and relays out the
        /// showcase if it is visible.
        /// </summary>
        internal void SetPaywall(bool on)
        {
            if (Paywall == on)
            {
                return;
            }
            Paywall = on;
            if (_paywallView != null)
            {
                SyncPaywall();
                if (!on)
                {
                    _paywallView.Visible = false;
                }
            }
            if (_stage == Stage.Pick)
            {
                LayoutPick(_showcaseShown);
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        // The page is at least as tall as the viewport and never cuts off the content bottom.
        private void ApplyPageHeight(int pageHeight)
        {
            // Design height to device height, before any comparison with real sizes.
            pageHeight = S(pageHeight);
            var viewport = _scroll == null ? 0 : _scroll.Height;
            // First pass: at least the viewport height, then the pages are laid out so centred
            // cards settle.
            pageHeight = PageHeightForContent(pageHeight, viewport, 0, 0);
            LayoutPagesIn(pageHeight);
            var bottom = StageContentBottom();
            // Second pass: if the content bottom plus padding is lower than the page, the page
            // grows and is laid out again.
            var filtered = PageHeightForContent(pageHeight, viewport, bottom, S(Pad));
            if (filtered != pageHeight)
            {
                pageHeight = filtered;
                LayoutPagesIn(pageHeight);
            }
            _scroll.SetContentHeight(pageHeight);
        }

        /// <summary>
        /// Example: wanted 408, viewport 500, content bottom 520, padding 16 gives 536; without a
        /// content bottom it gives 500.
        /// </summary>
        internal static int PageHeightForContent(int wanted, int viewport, int contentBottom, int bottomPad)
        {
            var height = wanted;
            if (viewport > height)
            {
                height = viewport;
            }
            if (contentBottom > 0)
            {
                var needed = contentBottom + bottomPad;
                if (needed > height)
                {
                    height = needed;
                }
            }
            return height;
        }

        /// <summary>
        /// Example: page 600, block 300, pad 16 gives 150; a block taller than the page stops at
        /// the pad.
        /// </summary>
        internal static int CenteredTop(int pageHeight, int blockHeight, int pad)
        {
            var top = (pageHeight - blockHeight) / 2;
            return top >= pad ? top : pad;
        }

        /// <summary>
        /// All pages share one height; the step cards and the MyPlan block are then centred within
        /// it.
        /// </summary>
        private void LayoutPagesIn(int pageHeight)
        {
            _pickPage.Height = pageHeight;
            _emailPage.Height = pageHeight;
            _waitPage.Height = pageHeight;
            _donePage.Height = pageHeight;
            if (_myPlanPage != null)
            {
                _myPlanPage.Height = pageHeight;
            }
            if (_upgradePage != null)
            {
                _upgradePage.Height = pageHeight;
            }
            var pad = S(Pad);
            if (_emailCard != null)
            {
                _emailCard.Top = CenteredTop(pageHeight, _emailCard.Height, pad);
            }
            if (_waitCard != null)
            {
                _waitCard.Top = CenteredTop(pageHeight, _waitCard.Height, pad);
            }
            if (_doneCard != null)
            {
                _doneCard.Top = CenteredTop(pageHeight, _doneCard.Height, pad);
            }
            CenterMyPlanCard(pageHeight);
        }

        /// <summary>
        /// The lowest content edge of the visible stage, which ApplyPageHeight uses to grow the
        /// page.
        /// </summary>
        private int StageContentBottom()
        {
            switch (_stage)
            {
                case Stage.MyPlan:
                    return MyPlanContentBottom();
                case Stage.Upgrade:
                    return UpgradeContentBottom();
                case Stage.Email:
                    return _emailCard == null ? 0 : _emailCard.Bottom;
                case Stage.Waiting:
                    return _waitCard == null ? 0 : _waitCard.Bottom;
                case Stage.Success:
                    return _doneCard == null ? 0 : _doneCard.Bottom;
                default:
                    return PickContentBottom();
            }
        }

        /// <summary>
        /// The trust line ends the showcase; without it, the message list does.
        /// </summary>
        private int PickContentBottom()
        {
            if (_showcaseShown && _trust != null)
            {
                return _trust.Bottom;
            }
            return _listPanel == null ? 0 : _listPanel.Bottom;
        }

        /// <summary>
        /// A resize changes the viewport height; with the paywall block on, the showcase is laid
        /// out again since its measured height can change.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_scroll == null || _pickPage == null)
            {
                return;
            }
            if (Paywall)
            {
                RelayoutPick();
            }
            ApplyPageHeight(PageHeightFor(_stage));
        }

        /// <summary>
        /// Only while the showcase is visible and built.
        /// </summary>
        private void RelayoutPick()
        {
            if (_stage != Stage.Pick || _termSwitch == null)
            {
                return;
            }
            LayoutPick(_showcaseShown);
        }

        /// <summary>
        /// Runs the layouts again now that the handle exists and S scales; MyPlan data starts
        /// loading here because LoadMyPlanData needs the handle.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The handle exists now, so the layout can be scaled to the real DPI.
            RelayoutPick();
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
                LoadMyPlanData();
            }
            ApplyPageHeight(PageHeightFor(_stage));
            // Keeps the window inside the screen's work area with an 8-pixel margin.
            WindowFit.FitToWorkArea(this, 8);
        }

        /// <summary>
        /// With KeyPreview on, Escape works from any field: it cancels the wait, leaves the email
        /// step, or closes the screen.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode != Keys.Escape)
            {
                return;
            }
            e.SuppressKeyPress = true;
            if (_stage == Stage.Waiting)
            {
                CancelWaiting();
                return;
            }
            if (_stage == Stage.Email)
            {
                LeaveEmailStep();
                return;
            }
            CloseScreen();
        }

        /// <summary>
        /// Pick or Upgrade can go back to MyPlan instead; otherwise the result reflects whether
        /// payment went through.
        /// </summary>
        private void CloseScreen()
        {
            if (LeaveToMyPlan())
            {
                return;
            }
            DialogResult = Paid ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Stops the timer and drops the current payment id, and closes any open legal window.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopPolling();
            if (_legalForm != null && !_legalForm.IsDisposed)
            {
                _legalForm.Close();
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The timer is stopped and disposed with the form, so no tick runs on a disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Тонкий контур окна.
            if (!TopLevel)
            {
                // The outline is drawn only when the form is a top-level window.
                return;
            }
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        private void OnUi(MethodInvoker action)
        {
            // The form is already closed - there is no one to deliver the answer to.
            if (IsDisposed || Disposing || !IsHandleCreated)
            {
                // Once the form is closed or has no handle, results are dropped.
                return;
            }
            try
            {
                // BeginInvoke queues the action; races with closing raise these exceptions, which
                // are ignored.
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
        /// Example: an API error bad_plan with status 400 gives "bad_plan/400", with the web status
        /// added when there is one; other exceptions give their type name.
        /// </summary>
        internal static string ErrorCode(Exception error)
        {
            var api = error as ApiException;
            if (api == null)
            {
                return error.GetType().Name;
            }
            var webStatus = ApiRetry.WebStatusOf(api);
            return webStatus.HasValue
                ? api.Code + "/" + api.StatusCode + " (" + webStatus.Value + ")"
                : api.Code + "/" + api.StatusCode;
        }

        internal static string NetworkErrorText(Exception error)
        {
            // A failure before sending, or no web status, means no connection; a web status means
            // the server did not answer in time.
            if (ApiRetry.IsPreSend(error))
            {
                return "Нет соединения с сервером. Проверьте интернет.";
            }
            return ApiRetry.WebStatusOf(error).HasValue
                ? "Сервер не ответил. Попробуйте ещё раз."
                : "Нет соединения с сервером. Проверьте интернет.";
        }

        // Payment-specific wording for transport failures.
        internal static string PayErrorText(Exception error)
        {
            // For network errors it says whether the payment can exist: a failure before sending
            // means none was created.
            var api = error as ApiException;
            if (api != null && string.Equals(api.Code, "network_error", StringComparison.Ordinal))
            {
                if (ApiRetry.IsPreSend(api))
                {
                    return "Не удалось связаться с сервером — платёж не создан. Попробуйте ещё раз.";
                }
                if (ApiRetry.WebStatusOf(api).HasValue)
                {
                    return "Сервер не ответил. Попробуйте ещё раз.";
                }
            }
            return ErrorText(error, "Не удалось создать платёж.");
        }

        /// <summary>
        /// Order: non-API errors, rate limits, network, unknown plan, email, payments off, banned,
        /// session, server errors, then the fallback.
        /// </summary>
        private static string ErrorText(Exception error, string fallback)
        {
            var api = error as ApiException;
            if (api == null)
            {
                return "Нет соединения с сервером. Проверьте интернет.";
            }
            if (BillingApi.IsRateLimited(api))
            {
                return api.RetryAfterSeconds > 0
                    ? "Слишком много попыток. Попробуйте через " + WaitText(api.RetryAfterSeconds) + "."
                    : "Слишком много попыток. Попробуйте позже.";
            }
            if (string.Equals(api.Code, "network_error", StringComparison.Ordinal))
            {
                return NetworkErrorText(api);
            }
            if (string.Equals(api.Code, "plan_not_found", StringComparison.Ordinal)
                || string.Equals(api.Code, "bad_plan", StringComparison.Ordinal))
            {
                return "Этот тариф больше не продаётся. Обновите список.";
            }
            if (string.Equals(api.Code, "need_email", StringComparison.Ordinal))
            {
                return "Для чека нужна подтверждённая почта — привяжите её в профиле.";
            }
            if (string.Equals(api.Code, "payments_disabled", StringComparison.Ordinal))
            {
                return "Оплата временно недоступна. Попробуйте позже.";
            }
            if (string.Equals(api.Code, "user_banned", StringComparison.Ordinal))
            {
                return "Аккаунт заблокирован. Напишите в поддержку.";
            }
            if (string.Equals(api.Code, "invalid_token", StringComparison.Ordinal) || api.StatusCode == 401)
            {
                return "Сессия недействительна. Переподключитесь в главном окне.";
            }
            if (api.StatusCode >= 500)
            {
                return "Сервер временно недоступен. Попробуйте ещё раз.";
            }
            return fallback;
        }

        /// <summary>
        /// Example: 45 gives "45 сек.", 61 gives (61 + 59) / 60 = 2 "мин.", and 120 gives 2 as
        /// well.
        /// </summary>
        private static string WaitText(int seconds)
        {
            if (seconds < 60)
            {
                return seconds.ToString(CultureInfo.InvariantCulture) + " сек.";
            }
            return ((seconds + 59) / 60).ToString(CultureInfo.InvariantCulture) + " мин.";
        }

        internal static string MonthsLabel(int months)
        {
            // A term of 0 or less shows a generic label.
            return months <= 0 ? "Тариф" : months.ToString(CultureInfo.InvariantCulture) + " " + Plural(months, "месяц", "месяца", "месяцев");
        }

        /// <summary>
        /// Russian plural forms: 1, 21 and 101 take the first form; 2 to 4 and 22 to 24 the second;
        /// 0, 5 to 20 and 111 to 114 the third.
        /// </summary>
        internal static string Plural(int count, string one, string few, string many)
        {
            var n = Math.Abs(count) % 100;
            if (n >= 11 && n <= 14)
            {
                return many;
            }
            var m = n % 10;
            if (m == 1)
            {
                return one;
            }
            return m >= 2 && m <= 4 ? few : many;
        }

        internal static string FormatDate(DateTime value)
        {
            // Always includes the year, unlike DayMonthText.
            return value.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthNames[value.Month - 1]
                + " " + value.Year.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatGb(int gb)
        {
            return Group(gb) + " ГБ";
        }

        /// <summary>
        /// Log form of the renewal amount, with "-" when there is none.
        /// </summary>
        internal static string RenewalRubText(int? renewalRub)
        {
            return renewalRub.HasValue ? renewalRub.Value.ToString(CultureInfo.InvariantCulture) : "-";
        }

        internal static string FormatRub(int value)
        {
            // The ruble sign follows a non-breaking space, so it never wraps away from the number.
            return Group(value) + "\u00A0₽";
        }

        // Thousands separated by a non-breaking space.
        private static string Group(int value)
        {
            // Works on the absolute value; a negative number gets a minus sign afterwards.
            var digits = Math.Abs(value).ToString(CultureInfo.InvariantCulture);
            var builder = new StringBuilder(digits.Length + 4);
            for (int i = 0; i < digits.Length; i++)
            {
                // A separator goes in where the digits left are a multiple of three: 1234567 gives
                // "1 234 567".
                if (i > 0 && (digits.Length - i) % 3 == 0)
                {
                    builder.Append('\u00A0');
                }
                builder.Append(digits[i]);
            }
            if (value < 0)
            {
                // Uses the typographic minus sign rather than a hyphen.
                builder.Insert(0, '−');
            }
            return builder.ToString();
        }

        // Preview states of the screen with a built-in plan list.
        private void LoadDemoPlans(string state)
        {
            // Six built-in plans, two families with three terms each, with prices chosen so the
            // term savings come out at 10% and 25%.
            var plans = new List<BillingPlan>
            {
                new BillingPlan
                {
                    Code = "personal_1m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук",
                    DeviceLimit = 2, TrafficGb = 100, Months = 1, PriceRub = 100, AutoRenewAvailable = true
                },
                new BillingPlan
                {
                    Code = "personal_6m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук",
                    DeviceLimit = 2, TrafficGb = 100, Months = 6, PriceRub = 540, AutoRenewAvailable = true
                },
                new BillingPlan
                {
                    Code = "personal_12m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук",
                    DeviceLimit = 2, TrafficGb = 100, Months = 12, PriceRub = 900, AutoRenewAvailable = true
                },
                new BillingPlan
                {
                    Code = "family_1m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью",
                    DeviceLimit = 10, TrafficGb = 2000, Months = 1, PriceRub = 200, AutoRenewAvailable = true
                },
                new BillingPlan
                {
                    Code = "family_6m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью",
                    DeviceLimit = 10, TrafficGb = 2000, Months = 6, PriceRub = 1080, AutoRenewAvailable = true
                },
                new BillingPlan
                {
                    Code = "family_12m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью",
                    DeviceLimit = 10, TrafficGb = 2000, Months = 12, PriceRub = 1800, AutoRenewAvailable = true
                }
            };
            // State names are matched after trimming and lower-casing; an unknown name shows the
            // plain showcase.
            var mode = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (mode == "single")
            {
                // Removes the three family plans, leaving a single family.
                plans.RemoveRange(3, 3);
            }
            if (mode == "offline")
            {
                // A network error with no cache (preview never reads it) shows the error card.
                ApplyPlans(null, new ApiException(0, "network_error", "preview", 0, -1, null));
                _contextLabel.Text = "Пробный период · осталось 3 дня";
                return;
            }
            if (mode == "paywall")
            {
                Paywall = true;
                ApplyPlans(plans, null);
                return;
            }
            if (mode == "receipt")
            {
                _demoReceiptEmail = "ivan@example.com";
            }
            // The remaining states start from the normal showcase.
            ApplyPlans(plans, null);
            _contextLabel.Text = "Пробный период · осталось 3 дня";
            // MyPlan, renewal and upgrade states are handled there and end here.
            if (LoadDemoMyPlan(mode))
            {
                return;
            }
            if (mode == "cached")
            {
                // The list is marked as fetched two days ago, so the status line shows a price
                // date.
                _plansCachedAtMs = PlansCache.NowMs() - 172800000L;
                UpdateStatusLine();
                return;
            }
            if (mode == "offer" || mode == "offer-public")
            {
                var isPublic = mode == "offer-public";
                var offer = new OfferInfo
                {
                    CampaignId = "preview",
                    Title = isPublic ? "Скидка" : "Персональная скидка",
                    DiscountPercent = 30,
                    PlanCode = "personal",
                    PlanTitle = "Личная",
                    IsPublic = isPublic,
                    ValidUntilUtc = DateTime.UtcNow.AddDays(3)
                };
                if (isPublic)
                {
                    offer.ClaimToken = "preview";
                }
                else
                {
                    offer.OfferToken = "preview";
                }
                // Discounts for two terms only: 540 to 378 and 900 to 630, both 30% off.
                offer.Periods.Add(new OfferPeriod {PeriodCode = "6m", FullRub = 540, OfferRub = 378});
                offer.Periods.Add(new OfferPeriod {PeriodCode = "12m", FullRub = 900, OfferRub = 630});
                ShowcaseOffer = offer;
                _contextLabel.Text = "Подписка закончилась";
                return;
            }
            if (mode == "12m")
            {
                SelectTerm(12);
                return;
            }
            // Shows the changed-price dialog once: the handler removes itself from Shown on its
            // first call.
            if (mode == "pricechanged")
            {
                _plansCachedAtMs = PlansCache.NowMs() - 172800000L;
                UpdateStatusLine();
                EventHandler once = null;
                once = delegate
                {
                    Shown -= once;
                    PriceChangedForm.Ask(FindForm(), 540, 900);
                };
                Shown += once;
                return;
            }
            var selected = SelectedPlan();
            // The waiting title in preview uses the selected plan's price.
            _payingAmount = selected == null ? null : FormatRub(EffectiveRub(selected));
            if (mode == "family")
            {
                SelectFamily("family");
                return;
            }
            if (mode == "email")
            {
                GoTo(Stage.Email);
                return;
            }
            if (mode == "email-password")
            {
                GoTo(Stage.Email);
                _emailBox.Text = "ivan@example.com";
                ShowPasswordStep();
                return;
            }
            if (mode == "email-typo")
            {
                GoTo(Stage.Email);
                _emailBox.Text = "ivan@gmail.cm";
                ShowSuggestion("gmail.com", "ivan@gmail.cm");
                SetEmailMessage("Письмо на этот адрес не дойдёт — проверьте домен почты.", Brand.Danger);
                LayoutEmailCard();
                return;
            }
            // Shows the hero card busy and the switch locked without starting any request.
            if (mode == "creating")
            {
                _payInProgress = true;
                UpdateSummary();
                return;
            }
            if (mode == "waiting")
            {
                _openedInBrowser = true;
                GoTo(Stage.Waiting);
                return;
            }
            if (mode == "waiting-shell")
            {
                _confirmationUrl = "https://shop.example/pay/preview";
                _openedInBrowser = true;
                _openedByShellOnly = true;
                GoTo(Stage.Waiting);
                return;
            }
            // Simulates the server not seeing the page being opened.
            if (mode == "waiting-unseen")
            {
                _confirmationUrl = "https://shop.example/pay/preview";
                _openedInBrowser = true;
                _serverUnseen = true;
                GoTo(Stage.Waiting);
                return;
            }
            if (mode == "waiting-no-browser")
            {
                _confirmationUrl = "https://shop.example/pay/preview";
                _noUsableBrowser = true;
                _openFailed = true;
                GoTo(Stage.Waiting);
                return;
            }
            if (mode == "checking")
            {
                _checking = true;
                GoTo(Stage.Waiting);
                return;
            }
            // Expiry six months ahead for the success text.
            if (mode == "paid")
            {
                Paid = true;
                _paidUntilLocal = DateTime.Now.AddMonths(6);
                GoTo(Stage.Success);
            }
        }

        /// <summary>
        /// Raised by the renewal "manage" link; MyPlanRenewalShown hides that row when nobody
        /// subscribes.
        /// </summary>
        public event EventHandler ProfileRequested;
        // "Все устройства" - control goes to the main window.
        public event EventHandler DevicesRequested;
        /// <summary>
        /// Raised on the UI thread when a payment succeeds, whether seen by polling or by a later
        /// check.
        /// </summary>
        public event EventHandler PaymentSucceeded;

        /// <summary>
        /// Handler exceptions are logged by type, so the success screen still shows.
        /// </summary>
        private void RaisePaymentSucceeded()
        {
            var handler = PaymentSucceeded;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                AppLog.Write("pay_succeeded_signal_fail " + exception.GetType().Name);
            }
        }

        // The account known before the window opens: an active subscriber starts on MyPlan.
        public AccountState InitialAccount
        {
            // The same field that ApplyAccountOnUi updates later.
            get { return _account; }
            set
            {
                _account = value;
                // Only before the handle exists can the setter switch the first screen to MyPlan.
                if (!IsHandleCreated && ChooseInitialStage())
                {
                    ApplyStage();
                }
            }
        }

        /// <summary>
        /// A change can show or hide the sign-in link.
        /// </summary>
        internal void SetTrialOffer(bool on)
        {
            if (TrialOffer == on)
            {
                return;
            }
            TrialOffer = on;
            RelayoutSignInLinkIfChanged();
        }

        /// <summary>
        /// Relayout only when the link's visibility actually changes.
        /// </summary>
        private void RelayoutSignInLinkIfChanged()
        {
            if (_stage == Stage.Pick && _termSwitch != null && IsHandleCreated
                && SignInLinkWanted(_showcaseShown) != _signInShown)
            {
                LayoutPick(_showcaseShown);
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        /// <summary>
        /// True while a created payment is recent enough for PaymentRefreshPolicy and no success
        /// has been seen.
        /// </summary>
        public bool HasOutstandingPayment
        {
            get { return !Paid && PaymentRefreshPolicy.IsOutstanding(_paymentStartedUtc, DateTime.UtcNow); }
        }

        public DateTime? PaymentStartedUtc
        {
            get { return _paymentStartedUtc; }
        }

        // A fresh account state from the main window.
        public void ApplyAccount(AccountState account)
        {
            // Null states are ignored; others are applied on the UI thread.
            if (account == null)
            {
                return;
            }
            var captured = account;
            OnUi(delegate { ApplyAccountOnUi(captured); });
        }

        /// <summary>
        /// Example: waiting with id p1 polls p1; not waiting but with a remembered payment checks
        /// that one once; otherwise only the account is refreshed.
        /// </summary>
        internal static PaymentReturnAction ReturnActionFor(bool waiting, string activePaymentId, string lastPaymentId)
        {
            if (waiting && !string.IsNullOrEmpty(activePaymentId))
            {
                return PaymentReturnAction.PollActive;
            }
            if (!string.IsNullOrEmpty(lastPaymentId))
            {
                return PaymentReturnAction.CheckLast;
            }
            return PaymentReturnAction.RefreshOnly;
        }

        // Return from the payment page while the window is no longer waiting:
        // check the last payment once, without polling.
        private void CheckLastPaymentOnce()
        {
            // Without a usable id, token or billing, or when already paid or already checking,
            // only the account line is refreshed.
            var id = _lastPaymentId;
            if (_demo || _billing == null || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(_clientToken) || _lastCheckBusy || Paid)
            {
                LoadAccountLine();
                return;
            }
            _lastCheckBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PaymentStatus status = null;
                try
                {
                    status = _billing.GetPaymentStatus(_clientToken, id);
                }
                catch (Exception)
                {
                }
                OnUi(delegate
                {
                    _lastCheckBusy = false;
                    // A late success shows the success page with the remembered package size, and
                    // notifies the owner.
                    if (status != null && status.IsSucceeded && !Paid)
                    {
                        AppLog.Write("pay_succeeded_late id=" + id, "pay_succeeded_late");
                        StopPolling();
                        Paid = true;
                        _paidUntilLocal = status.ExpireAtUtc.HasValue ? status.ExpireAtUtc.Value.ToLocalTime() : (DateTime?)null;
                        _topupInFlight = _lastPaymentTopupGb > 0;
                        _topupGbInFlight = _lastPaymentTopupGb;
                        GoTo(Stage.Success);
                        RaisePaymentSucceeded();
                        return;
                    }
                    // A canceled payment is forgotten; any other state only refreshes the account.
                    if (status != null && status.IsCanceled)
                    {
                        // A canceled payment is no longer outstanding.
                        ForgetOutstandingPayment();
                    }
                    LoadAccountLine();
                });
            });
        }

        /// <summary>
        /// Keeps the package size with the id, so a later success text still knows it.
        /// </summary>
        private void RememberLastPayment(string paymentId)
        {
            _lastPaymentId = paymentId;
            _lastPaymentTopupGb = _topupInFlight ? _topupGbInFlight : 0;
        }

        /// <summary>
        /// Ends the outstanding state: HasOutstandingPayment turns false and returns stop checking
        /// this payment.
        /// </summary>
        private void ForgetOutstandingPayment()
        {
            _paymentStartedUtc = null;
            _lastPaymentId = null;
            _lastPaymentTopupGb = 0;
        }

        /// <summary>
        /// Clears both the showcase and the package page messages.
        /// </summary>
        private void ClearFlashes()
        {
            _flashText = null;
            UpdateStatusLine();
            SetUpgradeFlash(null);
        }

        /// <summary>
        /// Only from the initial Pick stage and only for accounts that show MyPlan; it also marks
        /// MyPlan as shown.
        /// </summary>
        private bool ChooseInitialStage()
        {
            if (_stage != Stage.Pick || !PlanScreenPolicy.ShowsMyPlan(_account))
            {
                return false;
            }
            _myPlanShownOnce = true;
            _stage = Stage.MyPlan;
            return true;
        }

        private void ApplyAccountOnUi(AccountState account)
        {
            _account = account;
            // An active renewal or upgrade heading keeps the context text.
            if (_contextLabel != null && _showcaseHeading == null)
            {
                _contextLabel.Text = AccountLine(account);
            }
            // The server lifted the restriction - the paywall block goes away.
            if (Paywall && account != null && SubscriptionAccessPolicy.ServerHealsPaywall(account.Status))
            {
                // When the server status lifts the restriction, the paywall block is removed.
                SetPaywall(false);
            }
            RelayoutSignInLinkIfChanged();
            // A MyPlan account goes there once, unless the user has already been there or a
            // payment is being created.
            if (PlanScreenPolicy.ShowsMyPlan(account) && !_myPlanShownOnce && _stage == Stage.Pick && !_payInProgress)
            {
                GoTo(Stage.MyPlan);
                return;
            }
            // On MyPlan, new account data refreshes the card, the height and the billing data.
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
                ApplyPageHeight(PageHeightFor(Stage.MyPlan));
                LoadMyPlanData();
            }
        }

        // ---------------------------------------------------- мой тариф

        private void BuildMyPlanPage()
        {
            // The hero is fixed at 240 tall; the cards below are placed by CenterMyPlanCard.
            var left = CardInset;
            var width = PageWidth - 2 * CardInset;
            _myPlanHero = new MyPlanHero {Bounds = new Rectangle(left, Pad, width, 240), BackColor = Brand.Bg};
            // Renewal reopens the showcase for the current family; the package button goes to the
            // Upgrade stage.
            _myPlanHero.RenewClicked += delegate { StartRenew(); };
            _myPlanHero.TopupClicked += delegate { GoTo(Stage.Upgrade); };
            _myPlanPage.Controls.Add(_myPlanHero);

            var inner = CardInnerWidth;
            // Hidden until RefreshMyPlanCard finds a larger family to offer.
            _myPlanUpgradeCard = new Card {Bounds = new Rectangle(Pad, Pad, CardWidth, 136), Visible = false};
            _myPlanPage.Controls.Add(_myPlanUpgradeCard);
            var y = CardInset;
            _myPlanUpgradeTitle = Caption(string.Empty, new Rectangle(CardInset, y, inner, UpgradeTitleHeight), Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _myPlanUpgradeCard.Controls.Add(_myPlanUpgradeTitle);
            y += 26;
            _myPlanUpgradeFacts = Caption(string.Empty, new Rectangle(CardInset, y, inner, UpgradeFactsHeight), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _myPlanUpgradeCard.Controls.Add(_myPlanUpgradeFacts);
            y += 30;
            _myPlanUpgradePrice = Caption(string.Empty, new Rectangle(CardInset, y, inner / 2, UpgradeRowHeight), Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _myPlanUpgradeCard.Controls.Add(_myPlanUpgradePrice);
            _myPlanUpgradeButton = new FlatButton
            {
                Kind = FlatButtonKind.Tonal,
                Bounds = new Rectangle(CardInset + inner / 2, y, inner - inner / 2, UpgradeRowHeight),
                BackColor = Color.White
            };
            _myPlanUpgradeButton.Click += delegate { StartFamilyUpgrade(); };
            _myPlanUpgradeCard.Controls.Add(_myPlanUpgradeButton);

            _myPlanDevicesCard = new Card {Bounds = new Rectangle(Pad, Pad, CardWidth, 80), Visible = false};
            _myPlanPage.Controls.Add(_myPlanDevicesCard);
            _myPlanDevicesCaption = Caption("Устройства", new Rectangle(CardInset, 22, inner - 24, DevicesCaptionHeight), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _myPlanDevicesCard.Controls.Add(_myPlanDevicesCaption);
            _myPlanDevicesValue = Caption(string.Empty, new Rectangle(CardInset, 38, inner - 24, DevicesValueHeight), Brand.FontBodyBold, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _myPlanDevicesCard.Controls.Add(_myPlanDevicesValue);
            _myPlanDevicesChevron = Caption("›", new Rectangle(CardInset + inner - 16, 22, 16, 36), Brand.FontTitle, Brand.TextMuted, Color.White, ContentAlignment.MiddleRight);
            _myPlanDevicesCard.Controls.Add(_myPlanDevicesChevron);
            // One handler for the whole devices card; it acts only when the owner listens and the
            // devices section is available.
            EventHandler openDevices = delegate
            {
                var handler = DevicesRequested;
                if (handler != null && MyPlanDevicesClickable())
                {
                    handler(this, EventArgs.Empty);
                }
            };
            _myPlanDevicesCard.Click += openDevices;
            _myPlanDevicesCaption.Click += openDevices;
            _myPlanDevicesValue.Click += openDevices;
            _myPlanDevicesChevron.Click += openDevices;

            // The renewal text leaves room at the right for the manage link.
            _myPlanRenewal = Caption(string.Empty, new Rectangle(left, Pad, width - RenewalLinkWidth, MyPlanRenewalHeight), Brand.FontSmall, Brand.TextSubtle, Brand.Bg, ContentAlignment.MiddleLeft);
            _myPlanRenewal.Visible = false;
            _myPlanPage.Controls.Add(_myPlanRenewal);
            _myPlanRenewalLink = new LinkText
            {
                Text = "Управлять",
                Bounds = new Rectangle(left + width - RenewalLinkWidth, Pad, RenewalLinkWidth, MyPlanRenewalHeight),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Brand.Bg,
                Visible = false
            };
            // The link only raises ProfileRequested for the owner.
            _myPlanRenewalLink.Click += delegate
            {
                var handler = ProfileRequested;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
            _myPlanPage.Controls.Add(_myPlanRenewalLink);
        }

        /// <summary>
        /// Clears any renewal heading and package flag; the card is refreshed before data loads so
        /// it shows at once.
        /// </summary>
        private void EnterMyPlan()
        {
            _myPlanShownOnce = true;
            _showcaseHeading = null;
            _topupInFlight = false;
            RefreshMyPlanCard();
            LoadMyPlanData();
        }

        /// <summary>
        /// Billing is loaded once; packages are loaded only if none are loaded, none are loading
        /// and no error is recorded.
        /// </summary>
        private void LoadMyPlanData()
        {
            if (!IsHandleCreated)
            {
                return;
            }
            LoadBilling();
            if (_topups.Count == 0 && !_topupsLoading && _topupsError == null)
            {
                LoadTopups();
            }
        }

        private bool TopupsAvailable()
        {
            return _topups.Count > 0;
        }

        /// <summary>
        /// Needs a listener and AccountDevicesGate approval from the email and token state.
        /// </summary>
        private bool MyPlanDevicesClickable()
        {
            return DevicesRequested != null
                && AccountDevicesGate.SectionAvailable(MyPlanHasEmail(), _demo || !string.IsNullOrEmpty(_clientToken));
        }

        private bool MyPlanUpgradeShown()
        {
            return ShowsFamilyUpgrade();
        }

        private bool MyPlanDevicesShown()
        {
            // The devices card shows only when MyPlanTexts has a value for this account.
            return MyPlanTexts.DevicesValue(_account, MyPlanHasEmail()).Length > 0;
        }

        private bool MyPlanRenewalShown()
        {
            // The renewal row needs a text and a listener for the manage link.
            return MyPlanTexts.AutoRenewLine(MyPlanAutoRenew(), null).Length > 0 && ProfileRequested != null;
        }

        /// <summary>
        /// Billing data wins over the account's auto-renew flag.
        /// </summary>
        private bool? MyPlanAutoRenew()
        {
            if (_billingInfo != null)
            {
                return _billingInfo.AutoRenew;
            }
            return _account == null ? null : _account.AutoRenew;
        }

        /// <summary>
        /// Refreshes the hero, the upgrade card, the devices card and the renewal row, and resizes
        /// the page when MyPlan is visible.
        /// </summary>
        private void RefreshMyPlanCard()
        {
            if (_myPlanHero == null)
            {
                return;
            }
            var account = _account;
            _myPlanHero.Apply(MyPlanTexts.Hero(account, TopupsAvailable()));
            var upgradeShown = MyPlanUpgradeShown();
            _myPlanUpgradeCard.Visible = upgradeShown;
            if (upgradeShown)
            {
                // The family to upgrade to and a sample plan of it come from PlanScreenPolicy; the
                // sample title, when present, names the card.
                var family = PlanScreenPolicy.UpgradeFamily(account == null ? null : account.PlanCode, _plans);
                var sample = PlanScreenPolicy.SampleOf(family, _plans);
                var title = string.IsNullOrEmpty(sample.Title) ? family : sample.Title;
                _myPlanUpgradeTitle.Text = MyPlanTexts.UpgradeCardTitle(title);
                _myPlanUpgradeFacts.Text = MyPlanTexts.FamilyDifference(sample, account);
                // The lowest per-month price of that family, taking the live offer into account.
                _myPlanUpgradePrice.Text = MyPlanTexts.FromPerMonth(PlanScreenPolicy.MinPerMonthRub(family, _plans, ShowcaseOffer, ShowcaseOfferLive()));
                _myPlanUpgradeButton.Text = MyPlanTexts.UpgradeCtaLabel(title) + " →";
                LayoutUpgradeRow();
            }
            var devices = MyPlanTexts.DevicesValue(account, MyPlanHasEmail());
            _myPlanDevicesCard.Visible = devices.Length > 0;
            _myPlanDevicesValue.Text = devices;
            _myPlanDevicesValue.ForeColor = MyPlanTexts.DevicesOver(account, MyPlanHasEmail()) ? Brand.Warn : Brand.Text;
            var clickable = MyPlanDevicesClickable();
            _myPlanDevicesChevron.Visible = clickable;
            var cursor = clickable ? Cursors.Hand : Cursors.Default;
            _myPlanDevicesCard.Cursor = cursor;
            _myPlanDevicesCaption.Cursor = cursor;
            _myPlanDevicesValue.Cursor = cursor;
            _myPlanDevicesChevron.Cursor = cursor;
            var renewalText = MyPlanTexts.AutoRenewLine(MyPlanAutoRenew(),
                _billingInfo == null ? null : _billingInfo.NextChargeRub);
            var renewalShown = MyPlanRenewalShown();
            _myPlanRenewal.Text = renewalText;
            _myPlanRenewal.Visible = renewalShown;
            _myPlanRenewalLink.Visible = renewalShown;
            // Resizes only while MyPlan is visible.
            if (_stage == Stage.MyPlan && _scroll != null)
            {
                ApplyPageHeight(PageHeightFor(Stage.MyPlan));
            }
        }

        // The upgrade button takes the width of its text; the price gets the rest of the row.
        private void LayoutUpgradeRow()
        {
            // The button width fits its text; the price gets what is left.
            var inner = _myPlanUpgradeCard.Width - S(CardInset) * 2;
            var textWidth = TextRenderer.MeasureText(_myPlanUpgradeButton.Text, _myPlanUpgradeButton.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Example at 96 DPI with text 150 wide: max(140, 150 + 32) = 182, capped at the inner
            // width; the price then gets inner - 182 - 12.
            var buttonWidth = Math.Min(inner, Math.Max(S(140), Dpi.ToLayout(this, textWidth) + S(16) * 2));
            _myPlanUpgradeButton.SetBounds(S(CardInset) + inner - buttonWidth, _myPlanUpgradeButton.Top, buttonWidth, _myPlanUpgradeButton.Height);
            _myPlanUpgradePrice.Width = Math.Max(0, inner - buttonWidth - S(MyPlanGap));
        }

        /// <summary>
        /// In preview an email is assumed.
        /// </summary>
        private bool MyPlanHasEmail()
        {
            return _demo || !string.IsNullOrEmpty(KnownEmail());
        }

        /// <summary>
        /// Loaded once per window; later calls return while data is present or still loading.
        /// </summary>
        private void LoadBilling()
        {
            if (_demo || _billingInfo != null || _billing == null || string.IsNullOrEmpty(_clientToken) || _billingLoading || !IsHandleCreated)
            {
                return;
            }
            var billing = _billing;
            _billingLoading = true;
            var token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BillingInfo info = null;
                try
                {
                    info = billing.GetBilling(token);
                }
                catch (Exception exception)
                {
                    AppLog.Write("billing_fetch_fail " + ErrorCode(exception));
                }
                OnUi(delegate
                {
                    _billingLoading = false;
                    if (info != null)
                    {
                        _billingInfo = info;
                        if (_stage == Stage.MyPlan)
                        {
                            RefreshMyPlanCard();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Renewal is started from outside; it waits until plans are known, except in preview.
        /// </summary>
        public void OpenRenew()
        {
            _pendingOpen = PendingOpen.Renew;
            _funnelSource = "renew";
            ApplyPendingOpen(_demo);
        }

        /// <summary>
        /// The upgrade screen needs no plans, so it opens at once.
        /// </summary>
        public void OpenUpgrade()
        {
            _pendingOpen = PendingOpen.Upgrade;
            ApplyPendingOpen(_demo);
        }

        // Renewal waits for the plans; the upgrade screen opens at once.
        private void ApplyPendingOpen(bool plansSettled)
        {
            // A pending open is dropped if the user has already moved past Pick or MyPlan.
            if (_pendingOpen == PendingOpen.None)
            {
                return;
            }
            if (_stage != Stage.Pick && _stage != Stage.MyPlan)
            {
                _pendingOpen = PendingOpen.None;
                return;
            }
            if (_pendingOpen == PendingOpen.Upgrade)
            {
                _pendingOpen = PendingOpen.None;
                _myPlanShownOnce = true;
                GoTo(Stage.Upgrade);
                return;
            }
            // Renewal waits for plans unless told they have settled.
            if (_plans.Count == 0 && !plansSettled)
            {
                return;
            }
            _pendingOpen = PendingOpen.None;
            _myPlanShownOnce = true;
            StartRenew();
        }

        /// <summary>
        /// Selects the account's current family and opens the showcase with a renewal heading.
        /// </summary>
        private void StartRenew()
        {
            var family = PlanScreenPolicy.CurrentFamily(_account, _plans);
            _funnelSource = "renew";
            _showcaseHeading = MyPlanTexts.RenewHeading(RenewTitleOf(family));
            _contextLabel.Text = _showcaseHeading;
            if (!string.IsNullOrEmpty(family))
            {
                _selectedFamily = family;
                _selectedCode = PreselectCode(family) ?? FirstCodeOf(family);
            }
            _topupInFlight = false;
            GoTo(Stage.Pick);
            RebuildList();
            UpdateSummary();
        }

        /// <summary>
        /// The plan title of the family, else the account's plan title.
        /// </summary>
        private string RenewTitleOf(string family)
        {
            var sample = PlanScreenPolicy.SampleOf(family, _plans);
            if (sample != null && !string.IsNullOrEmpty(sample.Title))
            {
                return sample.Title;
            }
            return _account == null ? null : _account.PlanTitle;
        }

        /// <summary>
        /// With a known larger family it is selected and the heading names it; otherwise the plain
        /// showcase opens.
        /// </summary>
        private void StartFamilyUpgrade()
        {
            var family = PlanScreenPolicy.UpgradeFamily(_account == null ? null : _account.PlanCode, _plans);
            _showcaseHeading = null;
            _funnelSource = "upgrade";
            if (!string.IsNullOrEmpty(family) && FirstCodeOf(family) != null)
            {
                _selectedFamily = family;
                _selectedCode = PreselectCode(family) ?? FirstCodeOf(family);
                _showcaseHeading = MyPlanTexts.UpgradeFamilyTitle(FamilyTitleOf(family));
                _contextLabel.Text = _showcaseHeading;
            }
            _topupInFlight = false;
            GoTo(Stage.Pick);
            RebuildList();
            UpdateSummary();
        }

        private string FamilyTitleOf(string family)
        {
            var sample = PlanScreenPolicy.SampleOf(family, _plans);
            if (sample != null && !string.IsNullOrEmpty(sample.Title))
            {
                return sample.Title;
            }
            return family ?? string.Empty;
        }

        // Closing the showcase or the upgrade screen goes back to MyPlan when the account has one.
        private bool LeaveToMyPlan()
        {
            // Only from Pick or Upgrade after MyPlan has been shown.
            if (!_myPlanShownOnce || _stage != Stage.Pick && _stage != Stage.Upgrade)
            {
                return false;
            }
            // The account must still qualify for MyPlan.
            if (!PlanScreenPolicy.ShowsMyPlan(_account))
            {
                return false;
            }
            // Leaves with clean messages and the plain account line, with the funnel source back
            // to "plans".
            ClearFlashes();
            _showcaseHeading = null;
            _funnelSource = "plans";
            _contextLabel.Text = AccountLine(_account);
            GoTo(Stage.MyPlan);
            RebuildList();
            UpdateSummary();
            return true;
        }

        // ---------------------------------------------------- пакеты трафика

        private void BuildUpgradePage()
        {
            // Packages card first, then the message label, then the family card, stacked by
            // LayoutUpgrade.
            var inner = CardInnerWidth;
            _topupCard = new Card {Bounds = new Rectangle(Pad, Pad, CardWidth, 120)};
            _upgradePage.Controls.Add(_topupCard);
            var y = CardInset;
            _topupCard.Controls.Add(Caption("Докупить трафик", new Rectangle(CardInset, y, inner, UpgradeTitleHeight), Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft));
            y += 24;
            _topupCard.Controls.Add(Caption("Гигабайты из пакета сгорают в конце месяца. Платёж разовый.", new Rectangle(CardInset, y, inner, TopupNoteHeight), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopLeft));
            _topupMessage = Caption(string.Empty, new Rectangle(CardInset, y + 26, inner, 20), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _topupCard.Controls.Add(_topupMessage);
            _topupBuyButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = "Оплатить",
                Enabled = false,
                Bounds = new Rectangle(CardInset, y + 26, inner, 40),
                BackColor = Color.White
            };
            _topupBuyButton.Click += delegate { StartTopup(); };
            _topupCard.Controls.Add(_topupBuyButton);
            // AddPayFooter without a colour uses white, to match the card.
            _topupFooter = AddPayFooter(_topupCard);

            _upgradeFlash = Caption(string.Empty, new Rectangle(CardInset, 0, PageWidth - 2 * CardInset, FlashHeight), Brand.FontSmall, Brand.Danger, Brand.Bg, ContentAlignment.MiddleLeft);
            _upgradePage.Controls.Add(_upgradeFlash);

            _familyCard = new Card {Bounds = new Rectangle(Pad, Pad, CardWidth, FamilyCardHeight)};
            _upgradePage.Controls.Add(_familyCard);
            y = CardInset;
            _familyTitle = Caption(string.Empty, new Rectangle(CardInset, y, inner, UpgradeTitleHeight), Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _familyCard.Controls.Add(_familyTitle);
            y += 26;
            _familyNote = Caption(string.Empty, new Rectangle(CardInset, y, inner, UpgradeFactsHeight), Brand.FontBody, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _familyCard.Controls.Add(_familyNote);
            y += 22;
            _familyPrice = Caption(string.Empty, new Rectangle(CardInset, y, inner, UpgradeFactsHeight), Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
            _familyCard.Controls.Add(_familyPrice);
            y += 30;
            _familyButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Перейти",
                Bounds = new Rectangle(CardInset, y, inner, 40),
                BackColor = Color.White
            };
            _familyButton.Click += delegate { StartFamilyUpgrade(); };
            _familyCard.Controls.Add(_familyButton);
        }

        /// <summary>
        /// Entering always reloads packages and clears the package flag and message.
        /// </summary>
        private void EnterUpgrade()
        {
            _topupInFlight = false;
            SetUpgradeFlash(null);
            LoadTopups();
            LayoutUpgrade();
        }

        /// <summary>
        /// Null clears the message.
        /// </summary>
        private void SetUpgradeFlash(string text)
        {
            if (_upgradeFlash != null)
            {
                _upgradeFlash.Text = text ?? string.Empty;
            }
        }

        /// <summary>
        /// Skips preview, a running load, or a missing billing API.
        /// </summary>
        private void LoadTopups()
        {
            if (_demo || _topupsLoading)
            {
                return;
            }
            var billing = _billing;
            if (billing == null)
            {
                return;
            }
            _topupsLoading = true;
            _topupsError = null;
            LayoutUpgrade();
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<TopupPackage> topups = null;
                Exception error = null;
                try
                {
                    topups = billing.GetTopups();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                OnUi(delegate { ApplyTopups(topups, error); });
            });
        }

        /// <summary>
        /// An error or an empty list leaves a message; otherwise the first package is selected if
        /// none is.
        /// </summary>
        private void ApplyTopups(List<TopupPackage> topups, Exception error)
        {
            _topupsLoading = false;
            _topups.Clear();
            if (error != null)
            {
                AppLog.Write("topups_fetch_fail " + ErrorCode(error));
                _topupsError = ErrorText(error, "Не удалось получить пакеты.");
            }
            else if (topups == null || topups.Count == 0)
            {
                _topupsError = "Пакеты сейчас недоступны";
            }
            else
            {
                _topups.AddRange(topups);
                _topupsError = null;
                if (SelectedTopup() == null)
                {
                    _selectedTopup = _topups[0].Code;
                }
            }
            LayoutUpgrade();
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
            }
        }

        /// <summary>
        /// Ordinal match on the selected code; null when none is selected or the code is gone.
        /// </summary>
        private TopupPackage SelectedTopup()
        {
            for (int i = 0; i < _topups.Count; i++)
            {
                if (string.Equals(_topups[i].Code, _selectedTopup, StringComparison.Ordinal))
                {
                    return _topups[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Example: 3 rows give 88 + (3 * 52 + 4) + 40 + 46 + 22 = 356; 0 rows use the 32-pixel
        /// note and give 228.
        /// </summary>
        private static int TopupCardHeight(int rows)
        {
            var list = rows == 0 ? TopupNoteHeight : rows * 52 + 4;
            return 88 + list + 40 + PayFooterHeight + 22;
        }

        /// <summary>
        /// Needs plans from the server or the cache and a sample plan of the upgrade family.
        /// </summary>
        private bool ShowsFamilyUpgrade()
        {
            var family = PlanScreenPolicy.UpgradeFamily(_account == null ? null : _account.PlanCode, _plans);
            return _plansFromServer && PlanScreenPolicy.SampleOf(family, _plans) != null;
        }

        private int UpgradePageHeight()
        {
            return UpgradePageHeight(_topups.Count, ShowsFamilyUpgrade());
        }

        /// <summary>
        /// Example: 3 rows with the family card give 16 + 356 + 18 + 162 + 16 = 568.
        /// </summary>
        internal static int UpgradePageHeight(int topupRows, bool familyCard)
        {
            var height = Pad + TopupCardHeight(topupRows) + 18;
            if (familyCard)
            {
                height += FamilyCardHeight;
            }
            return height + Pad;
        }

        /// <summary>
        /// Rows are rebuilt every time: old rows are removed and disposed, new ones are placed from
        /// y = 88 (design units, scaled).
        /// </summary>
        private void LayoutUpgrade()
        {
            if (_topupCard == null)
            {
                return;
            }
            // Rows are collected first so the control collection is not changed while it is
            // walked.
            var oldRows = new List<Control>();
            foreach (Control control in _topupCard.Controls)
            {
                if (control is PaymentPlanRow)
                {
                    oldRows.Add(control);
                }
            }
            for (int i = 0; i < oldRows.Count; i++)
            {
                _topupCard.Controls.Remove(oldRows[i]);
                oldRows[i].Dispose();
            }

            var inner = _topupCard.Width - S(CardInset) * 2;
            var y = 88;
            if (_topups.Count == 0)
            {
                _topupMessage.Text = _topupsLoading ? "Загружаем пакеты…" : _topupsError ?? string.Empty;
                _topupMessage.Visible = true;
                _topupMessage.SetBounds(S(CardInset), S(y), inner, S(20));
                // Without rows the message takes the row space.
                y += TopupNoteHeight;
            }
            else
            {
                _topupMessage.Visible = false;
                for (int i = 0; i < _topups.Count; i++)
                {
                    var topup = _topups[i];
                    var row = new PaymentPlanRow
                    {
                        Bounds = new Rectangle(S(CardInset), S(y), inner, S(TopupRowHeight)),
                        Code = topup.Code,
                        MonthsText = "+" + FormatGb(topup.Gb),
                        PriceText = FormatRub(topup.PriceRub),
                        Selected = string.Equals(topup.Code, _selectedTopup, StringComparison.Ordinal),
                        BackColor = Color.White
                    };
                    var code = topup.Code;
                    row.Click += delegate { SelectTopup(code); };
                    _topupCard.Controls.Add(row);
                    // Rows take 44 plus an 8-pixel gap.
                    y += 52;
                }
                y += 4;
            }
            _topupBuyButton.SetBounds(S(CardInset), S(y), inner, S(40));
            LayoutPayFooter(_topupFooter, S(CardInset), _topupBuyButton.Bottom, inner);
            // Two-line legal text adds 18 pixels, which also pushes the flash and family card
            // down.
            var legalExtra = _topupFooter.Legal.TwoLines ? S(18) : 0;
            _topupCard.Top = S(Pad);
            _topupCard.Height = S(TopupCardHeight(_topups.Count)) + legalExtra;
            UpdateTopupButton();

            var family = PlanScreenPolicy.UpgradeFamily(_account == null ? null : _account.PlanCode, _plans);
            var sample = PlanScreenPolicy.SampleOf(family, _plans);
            var familyShown = ShowsFamilyUpgrade();
            _familyCard.Visible = familyShown;
            // The flash sits right under the package card, and the family card 18 pixels below
            // that.
            var flashTop = Pad + TopupCardHeight(_topups.Count);
            _upgradeFlash.SetBounds(S(CardInset), S(flashTop) + legalExtra, _topupCard.Width - S(SurfaceInset) * 2, S(FlashHeight));
            if (familyShown)
            {
                var title = string.IsNullOrEmpty(sample.Title) ? family : sample.Title;
                _familyTitle.Text = MyPlanTexts.UpgradeFamilyTitle(title);
                _familyNote.Text = MyPlanTexts.FamilyDifference(sample, _account);
                var fromRub = PlanScreenPolicy.MinPerMonthRub(family, _plans, ShowcaseOffer, ShowcaseOfferLive());
                _familyPrice.Text = fromRub > 0 ? "От " + FormatRub(fromRub) + " в месяц" : string.Empty;
                _familyCard.Top = S(flashTop + 18) + legalExtra;
            }
            if (_stage == Stage.Upgrade)
            {
                ApplyPageHeight(PageHeightFor(Stage.Upgrade));
            }
        }

        /// <summary>
        /// Only the Selected flag of the existing rows changes; no relayout.
        /// </summary>
        private void SelectTopup(string code)
        {
            if (string.Equals(_selectedTopup, code, StringComparison.Ordinal))
            {
                return;
            }
            _selectedTopup = code;
            foreach (Control control in _topupCard.Controls)
            {
                var row = control as PaymentPlanRow;
                if (row != null)
                {
                    row.Selected = string.Equals(row.Code, code, StringComparison.Ordinal);
                }
            }
            UpdateTopupButton();
        }

        /// <summary>
        /// Needs a package, no payment being created, and a token except in preview.
        /// </summary>
        private void UpdateTopupButton()
        {
            var topup = SelectedTopup();
            var enabled = topup != null && !_payInProgress && (_demo || !string.IsNullOrEmpty(_clientToken));
            _topupBuyButton.Enabled = enabled;
            _topupBuyButton.Text = _payInProgress
                ? "Создаём платёж…"
                : topup == null ? "Оплатить" : PayLabel(topup.PriceRub);
            _topupBuyButton.Busy = _payInProgress;
        }

        /// <summary>
        /// Only on the package page with a selection and no payment being created; preview goes
        /// straight to waiting.
        /// </summary>
        private void StartTopup()
        {
            var topup = SelectedTopup();
            if (topup == null || _payInProgress || _stage != Stage.Upgrade)
            {
                return;
            }
            SetUpgradeFlash(null);
            if (_demo)
            {
                _confirmationUrl = null;
                _paymentId = null;
                _payingAmount = FormatRub(topup.PriceRub);
                _openedInBrowser = true;
                _checking = false;
                _topupInFlight = true;
                _topupGbInFlight = topup.Gb;
                GoTo(Stage.Waiting);
                return;
            }
            var billing = _billing;
            if (billing == null || string.IsNullOrEmpty(_clientToken))
            {
                SetUpgradeFlash("Аккаунт ещё не создан. Закройте окно и нажмите «Подключить».");
                return;
            }
            // The package flags are set before the request so BackStage and the success text know
            // it is a package.
            _payInProgress = true;
            _topupInFlight = true;
            _topupGbInFlight = topup.Gb;
            _payingAmount = FormatRub(topup.PriceRub);
            UpdateTopupButton();
            TrackFunnel("checkout_started", "topup");
            var code = topup.Code;
            var shownRub = topup.PriceRub;
            var token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PayResponse response = null;
                Exception error = null;
                int? serverRub = null;
                try
                {
                    billing.WarmUp();
                    response = billing.Topup(token, code);
                    serverRub = ServerAmountRub(token, response);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                int? capturedAmount = serverRub;
                OnUi(delegate { ApplyTopupResponse(response, error, shownRub, capturedAmount); });
            });
        }

        /// <summary>
        /// Create errors reset the package state and show a message on the package page.
        /// </summary>
        private void ApplyTopupResponse(PayResponse response, Exception error, int shownRub, int? serverRub)
        {
            if (error != null)
            {
                _payInProgress = false;
                _topupInFlight = false;
                UpdateTopupButton();
                AppLog.Write("topup_create_fail " + ErrorCode(error));
                var apiError = error as ApiException;
                var needEmail = apiError != null && string.Equals(apiError.Code, "need_email", StringComparison.Ordinal);
                SetUpgradeFlash(needEmail ? "Для чека нужна почта — привяжите её в профиле и повторите." : PayErrorText(error));
                return;
            }
            // ApplyPayResponse handles bad answers, price changes and opening the page; if the
            // stage did not become Waiting, the package flag is reset.
            ApplyPayResponse(response, null, shownRub, serverRub);
            if (_stage != Stage.Waiting)
            {
                _topupInFlight = false;
                UpdateTopupButton();
            }
        }

        /// <summary>
        /// Shows MyPlan or Upgrade and runs its entry step; on other stages, outside waiting and
        /// success, the package flag survives only while a payment is being created.
        /// </summary>
        private void ApplyMyPlanStage()
        {
            if (_myPlanPage == null)
            {
                return;
            }
            _myPlanPage.Visible = _stage == Stage.MyPlan;
            _upgradePage.Visible = _stage == Stage.Upgrade;
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
                ApplyPageHeight(PageHeightFor(Stage.MyPlan));
                EnterMyPlan();
                return;
            }
            if (_stage == Stage.Upgrade)
            {
                EnterUpgrade();
                return;
            }
            if (_stage != Stage.Waiting && _stage != Stage.Success)
            {
                _topupInFlight = _topupInFlight && _payInProgress;
            }
        }

        // Hero, upgrade card, devices card and the renewal line, centered as one block.
        private void CenterMyPlanCard(int pageHeight)
        {
            // The block height is computed from the parts shown, then each part is stacked from
            // the centred top.
            if (_myPlanHero == null)
            {
                return;
            }
            var upgrade = MyPlanUpgradeShown();
            var devices = MyPlanDevicesShown();
            var renewal = MyPlanRenewalShown();
            var blockHeight = S(MyPlanBlockHeight(upgrade, devices, renewal));
            var top = CenteredTop(pageHeight, blockHeight, S(Pad));
            _myPlanHero.Top = top;
            var y = top + _myPlanHero.Height;
            if (upgrade)
            {
                y += S(MyPlanGap);
                // Cards are shifted up by SurfaceInset so their visible surface lines up.
                _myPlanUpgradeCard.Top = y - S(SurfaceInset);
                y += S(MyPlanUpgradeSurface);
            }
            if (devices)
            {
                y += S(MyPlanGap);
                _myPlanDevicesCard.Top = y - S(SurfaceInset);
                y += S(MyPlanDevicesSurface);
            }
            if (renewal)
            {
                y += S(MyPlanGap);
                _myPlanRenewal.Top = y;
                _myPlanRenewalLink.Top = y;
            }
        }

        /// <summary>
        /// The lowest visible edge, with card surfaces trimmed by SurfaceInset.
        /// </summary>
        private int MyPlanContentBottom()
        {
            if (_myPlanHero == null)
            {
                return 0;
            }
            var bottom = _myPlanHero.Bottom;
            if (MyPlanUpgradeShown())
            {
                bottom = Math.Max(bottom, _myPlanUpgradeCard.Bottom - S(SurfaceInset));
            }
            if (MyPlanDevicesShown())
            {
                bottom = Math.Max(bottom, _myPlanDevicesCard.Bottom - S(SurfaceInset));
            }
            if (MyPlanRenewalShown())
            {
                bottom = Math.Max(bottom, _myPlanRenewal.Bottom);
            }
            return bottom;
        }

        /// <summary>
        /// The package card, its flash label and the family card if shown.
        /// </summary>
        private int UpgradeContentBottom()
        {
            if (_topupCard == null)
            {
                return 0;
            }
            var bottom = _topupCard.Bottom;
            if (_upgradeFlash != null && _upgradeFlash.Bottom > bottom)
            {
                bottom = _upgradeFlash.Bottom;
            }
            if (_familyCard != null && ShowsFamilyUpgrade() && _familyCard.Bottom > bottom)
            {
                bottom = _familyCard.Bottom;
            }
            return bottom;
        }

        /// <summary>
        /// Example: all parts shown gives 240 + 136 + 80 + 30 = 486; MyPlanPageHeight adds 2 * 16
        /// for 518.
        /// </summary>
        internal static int MyPlanBlockHeight(bool upgrade, bool devices, bool renewal)
        {
            var height = 240;
            if (upgrade)
            {
                height += 136;
            }
            if (devices)
            {
                height += 80;
            }
            if (renewal)
            {
                height += 30;
            }
            return height;
        }

        internal static int MyPlanPageHeight(bool upgrade, bool devices, bool renewal)
        {
            return Pad + MyPlanBlockHeight(upgrade, devices, renewal) + Pad;
        }

        // Preview states of the MyPlan, renewal and upgrade screens.
        private bool LoadDemoMyPlan(string mode)
        {
            // Returns false for states it does not handle, so LoadDemoPlans goes on.
            if (mode != "active" && mode != "active-family" && mode != "active-over" && mode != "active-notopups"
                && mode != "upgrade" && mode != "renew" && mode != "renew-family" && mode != "upgrade-family")
            {
                return false;
            }
            var family = mode == "active-family" || mode == "renew-family";
            var over = mode == "active-over";
            // The "over" state uses more devices than the limit and fewer days left.
            var daysLeft = over ? 80 : 183;
            _account = new AccountState
            {
                Status = "active",
                IsTrial = false,
                PlanCode = family ? "family" : "personal",
                PlanTitle = family ? "Семейная" : "Личная",
                DeviceLimit = family ? 10 : 2,
                DevicesUsed = over ? 5 : family ? 4 : 1,
                DaysLeft = daysLeft,
                ExpireAt = DateTime.UtcNow.AddDays(daysLeft).ToString("o", CultureInfo.InvariantCulture),
                AutoRenew = true,
                TrafficLimitGb = family ? 2000 : over ? 500 : 100,
                TrafficUsedBytes = family ? 412000000000L : over ? 4400000000L : 27600000000L
            };
            _billingInfo = new BillingInfo
            {
                RecurrentsAvailable = true,
                AutoRenew = true,
                NextChargeRub = family ? 1080 : 540
            };
            // Empty handlers make the devices and manage links appear in preview.
            ProfileRequested += delegate { };
            DevicesRequested += delegate { };
            if (mode != "active-notopups")
            {
                _topups.Add(new TopupPackage {Code = "traffic_50", Title = "Пакет 50 ГБ", Gb = 50, PriceRub = 50});
                _topups.Add(new TopupPackage {Code = "traffic_100", Title = "Пакет 100 ГБ", Gb = 100, PriceRub = 90});
                _topups.Add(new TopupPackage {Code = "traffic_250", Title = "Пакет 250 ГБ", Gb = 250, PriceRub = 200});
                _selectedTopup = "traffic_100";
            }
            _contextLabel.Text = AccountLine(_account);
            _demoReceiptEmail = "ivan@example.com";
            _myPlanShownOnce = true;
            if (mode == "upgrade")
            {
                GoTo(Stage.Upgrade);
            }
            else if (mode == "renew" || mode == "renew-family")
            {
                StartRenew();
            }
            else if (mode == "upgrade-family")
            {
                StartFamilyUpgrade();
            }
            else
            {
                GoTo(Stage.MyPlan);
            }
            return true;
        }

        /// <summary>
        /// Pairs the browser note with its legal line, so both are placed together.
        /// </summary>
        private sealed class PayFooter
        {
            public Label Browser;
            public PayLegalLine Legal;
        }
    }
}
