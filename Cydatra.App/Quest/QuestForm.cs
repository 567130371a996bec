/*
 * Shows one server-defined campaign in a borderless dialog and walks the user through it.
 * RebuildAll turns the current QuestSnapshot, load error, session and referral state into content
 * blocks, per-pass buttons, report fields and one action button, and LayoutContent then stacks
 * them vertically and sizes the window. Start and submit clicks call QuestApi on a thread-pool
 * worker, and the reply comes back through OnUi to ApplyFromServer, which rebuilds everything. The
 * "q_friends" campaign can instead show a FriendsView panel fed by ApplyReferral and
 * ApplyClaimResult, with the card under it or hidden. Reload, sign-in, support and referral
 * requests leave the form only as events, and a preview instance from CreateForPreview parses
 * canned JSON without calling the API or opening a browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Окно акции. Весь его вид — из текстов сервера; кнопка управления ходом
    /// меняется по состоянию участия, но подпись и цвет — тоже сервера
    /// (<see cref="QuestCta"/>). Отчёт наверх уходит только по кнопке.
    /// </summary>
    public sealed class QuestForm : Form
    {
        /// <summary>
        /// Sizes are in 96-DPI design units and go through S() where they are used. The card is 600
        /// − 2×16 = 568 wide and its inner content area is 568 − 2×22 = 524.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;
        private const int MultilineHeight = 92;
        /// <summary>
        /// Apart from what its name says, LayoutContent also uses this value as the gap between
        /// consecutive copy or link buttons and as the gap above the result line.
        /// </summary>
        private const int LargeCtaExtra = 10;

        /// <summary>
        /// These texts are shown as they stand, or as fallbacks: ServerText prefers the campaign's
        /// own queued, approved, rejected, paused and formEmpty texts when they are non-empty.
        /// </summary>
        internal const string SectionTitle = "Акция";
        internal const string LoadingText = "Загружаем акцию…";
        internal const string NoQuestText = "Сейчас акций нет. Загляните сюда позже.";
        internal const string SignInText =
            "Войдите в аккаунт, чтобы участвовать: заявка принадлежит аккаунту, а не компьютеру.";
        internal const string LoadFailedText = "Не удалось загрузить акцию.";
        internal const string RetryButton = "Повторить";
        internal const string SignInButton = "Войти";
        internal const string StartButton = "Начать";
        internal const string SubmitButton = "Я завершил — отправить отчёт";
        internal const string SupportButton = "Написать в поддержку";
        internal const string SubmittedTitle = "Заявка в очереди на проверку";
        internal const string ApprovedTitle = "Принято";
        internal const string RejectedTitle = "Отклонено";
        internal const string PausedNote = "Акция сейчас приостановлена.";
        internal const string EndedNote = "Акция завершена.";
        internal const string SlotsGoneNote = "Мест больше нет.";
        internal const string UnknownStateText =
            "Не удалось разобрать состояние заявки. Обновите программу или напишите в поддержку.";
        internal const string FormEmptyText =
            "Отчёт пока принять нечем — форма не настроена. Напишите в поддержку.";
        internal const string ReportTitle = "Ваш отчёт";
        internal const string SendingText = "Отправляем…";
        internal const string RestartImpossibleText =
            "Начать заново самостоятельно нельзя — напишите в поддержку.";
        internal const string CopyLinkButton = "Копировать ссылку";
        internal const string CopyLinkDone = "Скопировано";
        internal const string CopyLinkOkResult = "Ссылка скопирована.";
        internal const string CopyLinkFailed = "Не удалось скопировать — выделите ссылку в тексте и нажмите Ctrl+C";
        /// <summary>Столько кнопок копирования ссылок — не больше.</summary>
        private const int MaxCopyLinks = 3;

        /// <summary>Акция «Дни за друзей»: показывается своим разделом.</summary>
        internal const string FriendsQuestId = "q_friends";
        internal const string FriendsLoadingText = "Загружаем…";

        /// <summary>
        /// _api is null in preview, and BeginStart and BeginSubmit return early in that case.
        /// _token is called on every session check.
        /// </summary>
        private readonly QuestApi _api;
        private readonly Func<string> _token;
        /// <summary>
        /// In preview, network calls, browser opening and persisted click counts are skipped, and
        /// the friends panel leaves the clipboard untouched.
        /// </summary>
        private readonly bool _preview;

        /// <summary>
        /// _snapshot is null until the first load arrives. A non-null _loadError outranks a present
        /// snapshot in RebuildAll, after the friends and sign-in branches.
        /// </summary>
        private QuestSnapshot _snapshot;
        private string _loadError;
        /// <summary>
        /// Set while a start or submit request is in flight. OnActionClick ignores clicks and
        /// SetActionButton disables the button until ApplyFromServer or SetBusy(false) clears it.
        /// </summary>
        private bool _busy;

        private ScrollHost _scroll;
        private Card _card;
        private ContentView _view;
        /// <summary>
        /// The action button is built once and relabelled on every rebuild. Its label, kind,
        /// colours and animation are reset and reapplied each time by SetActionButton.
        /// </summary>
        private FlatButton _actionButton;
        /// <summary>
        /// The controls in these lists are created anew on each RebuildAll, and ClearDynamic
        /// removes and disposes them. Each button list has the same indexes as its caption list,
        /// and LayoutContent pairs them by index.
        /// </summary>
        private readonly List<FlatButton> _linkButtons = new List<FlatButton>();
        private readonly List<Label> _linkHosts = new List<Label>();
        private readonly List<FlatButton> _copyButtons = new List<FlatButton>();
        private readonly List<Label> _copyHosts = new List<Label>();
        /// <summary>
        /// FontFor adds every font it creates to _ownedFonts. On rebuild they move to _retiredFonts
        /// and are disposed only after the view has new blocks, so the view never paints with a
        /// disposed font.
        /// </summary>
        private readonly List<Font> _ownedFonts = new List<Font>();
        private readonly List<Font> _retiredFonts = new List<Font>();
        /// <summary>
        /// The five field lists run in parallel: index i in each list belongs to the same report
        /// field. ShowFieldErrors, CollectValues and LayoutContent all depend on this.
        /// </summary>
        private readonly List<Label> _fieldLabels = new List<Label>();
        private readonly List<Card> _fieldFrames = new List<Card>();
        private readonly List<TextBox> _fieldBoxes = new List<TextBox>();
        private readonly List<Label> _fieldErrors = new List<Label>();
        private readonly List<QuestField> _fields = new List<QuestField>();
        /// <summary>
        /// Holds the text typed into each field, by field key. Because it outlives rebuilds, a
        /// refresh during typing restores the text. ApplyFromServer clears it once the
        /// participation is no longer started.
        /// </summary>
        private readonly Dictionary<string, string> _draft =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private Label _resultLine;
        /// <summary>
        /// _action picks the button label and what a click does; None hides the button. _ctaLarge
        /// makes LayoutContent give the button 48 units of height instead of 38.
        /// </summary>
        private QuestAction _action;
        private bool _ctaLarge;
        private TitleBar _bar;
        private FriendsView _friends;
        /// <summary>
        /// Recomputed by FriendsModeFor on every rebuild. A null value means the ordinary campaign
        /// card with no friends panel.
        /// </summary>
        private FriendsMode? _friendsMode;
        private ReferralState _referral;
        private bool _referralLoading;
        /// <summary>Загрузка данных приглашений не удалась.</summary>
        private bool _referralFailed;
        /// <summary>
        /// Set only in fallback mode. They hold the URL and lead line the friends panel already
        /// shows, so paragraphs and copy buttons that repeat them are skipped.
        /// </summary>
        private string _fallbackUrl;
        private string _fallbackLead;
        /// <summary>
        /// Flags for the short "copied" confirmation. Each is cleared by its own timer after two
        /// seconds, through RestartCopiedTimer.
        /// </summary>
        private bool _linkCopied;
        private bool _codeCopied;
        private string _copyError;
        private Timer _linkCopiedTimer;
        private Timer _codeCopiedTimer;
        /// <summary>
        /// _bindBusy blocks another claim until ApplyClaimResult arrives. _bindError is the text
        /// under the code input. _bindClosed holds the refusal text only when the refusal is final.
        /// </summary>
        private bool _bindBusy;
        private string _bindError;
        private bool _bindDone;
        private string _bindClosed;
        /// <summary>
        /// Only CreateForPreview sets this. OnLoad reads it to scroll to the end after the window
        /// appears.
        /// </summary>
        private bool _previewScrollEnd;

        /// <summary>
        /// These events only ask the host to act; the form itself loads, signs in and claims
        /// nothing. The results come back through Apply, ShowLoadFailure, ApplyReferral and
        /// ApplyClaimResult.
        /// </summary>
        public event EventHandler ReloadRequested;
        public event Action<QuestSnapshot> SnapshotChanged;
        public event EventHandler SupportRequested;
        public event EventHandler SignInRequested;
        public event Action<string, Dictionary<string, string>> MetricClick;
        public event EventHandler ReferralRefreshRequested;
        public event Action<string> ReferralClaimRequested;
        /// <summary>Пользователь скопировал ссылку или код приглашения.</summary>
        public event EventHandler ReferralShared;

        /// <summary>
        /// Non-preview instances always come through here. The preview path uses the private
        /// overload through CreateForPreview.
        /// </summary>
        public QuestForm(QuestApi api, Func<string> token, QuestSnapshot snapshot)
            : this(api, token, snapshot, false)
        {
        }

        private QuestForm(QuestApi api, Func<string> token, QuestSnapshot snapshot, bool preview)
        {
            _api = api;
            _token = token;
            _snapshot = snapshot;
            _preview = preview;
            // Build creates every control at design-unit sizes, and Dpi.ApplyDesignScale then
            // scales the finished form.
            Build();
            Dpi.ApplyDesignScale(this);
        }

        public QuestSnapshot Snapshot
        {
            get { return _snapshot; }
        }

        internal string ActionLabel
        {
            // Returns the button's actual text, which may be the server's CTA text rather than one
            // of the constants, or null when no button is shown.
            get { return _action == QuestAction.None ? null : _actionButton.Text; }
        }

        /// <summary>
        /// Turns a demo name into a fixed state. For example, "started-end" sets scrollEnd and
        /// trims to "started", gets a non-empty token and a parsed snapshot whose participation is
        /// started, and then scrolls to the bottom after loading.
        /// </summary>
        internal static QuestForm CreateForPreview(string demo)
        {
            // -end: те же данные, но список прокручивается до конца.
            // -friends / -friends-*: раздел «Дни за друзей» — без сервера.
            string state = (demo ?? string.Empty).Trim().ToLowerInvariant();
            bool scrollEnd = state.EndsWith("-end", StringComparison.Ordinal);
            if (scrollEnd)
            {
                // Cuts off the four characters of "-end", so "friends-end" becomes "friends".
                state = state.Substring(0, state.Length - 4);
            }
            // anon и signin — без сеанса; у signin нет ещё и снимка.
            bool anon = string.Equals(state, "anon", StringComparison.Ordinal);
            bool signed = string.Equals(state, "signin", StringComparison.Ordinal);
            // Token: "anon" and "signin" get a delegate that returns null, so HasSession is false,
            // and every other state gets a fixed non-empty string. Snapshot: "error" and "signin"
            // get none, so RebuildAll shows the load error or the sign-in prompt.
            QuestForm form = new QuestForm(
                null,
                anon || signed ? new Func<string>(() => null) : (() => "preview"),
                string.Equals(state, "error", StringComparison.Ordinal) || signed
                    ? null : QuestApi.Parse(PreviewBody(state)),
                true);
            if (string.Equals(state, "error", StringComparison.Ordinal))
            {
                // With no snapshot and this error set, RebuildAll shows the retry branch.
                form._loadError = LoadFailedText;
            }
            if (state.StartsWith("friends", StringComparison.Ordinal))
            {
                // The friends model has to be in place before RebuildAll, because FriendsModeFor
                // reads _referral and _referralLoading.
                form.ApplyFriendsPreview(state);
            }
            form._previewScrollEnd = scrollEnd;
            // The first build happens here, before the handle exists, so S() returns unscaled
            // values. OnLoad builds again once scaling applies.
            form.RebuildAll();
            return form;
        }

        /// <summary>
        /// Starts from a full referral model and changes one flag or field per state.
        /// "friends-fallback" and "friends-loading" pass no model at all, so FriendsModeFor picks
        /// Fallback or Loading from the loading flag alone.
        /// </summary>
        private void ApplyFriendsPreview(string state)
        {
            // Состояния без сервера: без ссылки, загрузка, подтверждение, уже учтён,
            // код записи открыт, код не подошёл.
            ReferralState model = new ReferralState
            {
                Code = "TZVPB5T6",
                Url = "https://cydatra.example/r/TZVPB5T6",
                Invited = 3,
                DaysEarned = 14,
                InviterDays = 7,
                CanBind = true
            };
            switch (state)
            {
                case "friends-fallback":
                    ApplyReferralState(null, false, true);
                    return;
                case "friends-loading":
                    ApplyReferralState(null, true, false);
                    return;
                case "friends-bound":
                    model.CanBind = false;
                    break;
                case "friends-code-only":
                    model.Url = null;
                    break;
                case "friends-refresh-failed":
                    model.CanBind = false;
                    // Passing both a model and failed=true keeps Native mode and shows the
                    // refresh-failed note, because FriendsModelNow sets RefreshFailed only while
                    // not loading.
                    ApplyReferralState(model, false, true);
                    return;
                case "friends-copied":
                    model.CanBind = false;
                    _linkCopied = true;
                    break;
                case "friends-bind-error":
                    _bindError = "Такого кода нет — проверьте его";
                    break;
                case "friends-bind-done":
                    _bindDone = true;
                    model.CanBind = false;
                    break;
                case "friends-bind-closed":
                    _bindClosed = "Код приглашения можно ввести только новому аккаунту";
                    model.CanBind = false;
                    break;
            }
            // States the switch does not name, such as plain "friends", keep the full model that
            // allows binding.
            ApplyReferralState(model, false, false);
        }

        /// <summary>
        /// Returns canned server JSON that goes through the real QuestApi.Parse, so preview
        /// rendering uses the same parsing as live data.
        /// </summary>
        private static string PreviewBody(string state)
        {
            if (string.Equals(state, "none", StringComparison.Ordinal))
            {
                return "{\"quest\":null}";
            }
            if (state.StartsWith("friends", StringComparison.Ordinal))
            {
                return "{\"quest\":{\"id\":\"q_friends\",\"rev\":2,\"status\":\"active\","
                    + "\"tab\":true,\"tabTitle\":\"Дни за друзей\",\"title\":\"Дни за друзей\","
                    + "\"reward\":\"Дни за друзей\","
                    + "\"cta\":{\"start\":{\"text\":\"Показать мою ссылку\",\"bg\":\"#E11D48\",\"fg\":\"#FFFFFF\"}},"
                    + "\"intro\":\"Приглашайте друзей в Cydatra: за каждого друга, который установит программу "
                    + "и подключится, дни подписки получите вы — и друг тоже.\\n\\n"
                    + "Ваша ссылка: https://cydatra.example/r/TZVPB5T6\\n\\n"
                    + "Присылать ничего не нужно.\"},"
                    + "\"participation\":{\"state\":\"available\",\"attempt\":1}}";
            }

            // Participation is available by default. State names with no case here, such as "anon"
            // or "error", keep that default.
            string participation = "\"participation\":{\"state\":\"available\",\"attempt\":1}";
            switch (state)
            {
                case "started":
                    participation = "\"participation\":{\"state\":\"started\",\"attempt\":1,"
                        + "\"startedAt\":\"2026-09-10T08:00:00Z\"}";
                    break;
                case "submitted":
                    participation = "\"participation\":{\"state\":\"submitted\",\"attempt\":1,"
                        + "\"submittedAt\":\"2026-09-10T09:30:00Z\","
                        + "\"report\":{\"url\":\"https://dzen.ru/a/примерная-статья\","
                        + "\"comment\":\"Статья вышла вчера, лайки от друзей.\"}}";
                    break;
                case "approved":
                    participation = "\"participation\":{\"state\":\"approved\",\"attempt\":1,"
                        + "\"reviewedAt\":\"2026-09-11T10:00:00Z\","
                        + "\"message\":\"Спасибо, статья отличная.\","
                        + "\"reward\":{\"days\":365,\"until\":\"2027-09-11T10:00:00Z\"}}";
                    break;
                case "rejected":
                    participation = "\"participation\":{\"state\":\"rejected\",\"attempt\":1,"
                        + "\"reviewedAt\":\"2026-09-11T10:00:00Z\","
                        + "\"message\":\"По ссылке страница недоступна — пришлите открытую публикацию через поддержку.\"}";
                    break;
            }

            // Срочное состояние: конец близко, мест мало, вкладка акции помечена.
            return "{\"quest\":{\"id\":\"q_year_free\",\"rev\":3,\"status\":\"active\","
                + "\"tab\":true,\"tabTitle\":\"VPN на год за 0 ₽\","
                // Дату ставим через несколько дней от текущей — предпросмотр каждый день одинаков.
                + "\"endsAt\":\"" + DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture) + "\","
                + "\"tabBadge\":\"new\",\"slotsLeft\":37,"
                // Каждая часть своим оформлением, как делает сервер.
                + "\"style\":{\"title\":{\"color\":\"#1D4ED8\",\"size\":\"xl\",\"weight\":\"bold\"},"
                + "\"intro\":{\"accent\":\"#B91C1C\"},"
                + "\"task\":{\"accent\":\"#B91C1C\"},"
                + "\"reward\":{\"color\":\"#7A4A00\",\"bg\":\"#FFF3D6\",\"weight\":\"bold\"}},"
                + "\"cta\":{\"start\":{\"text\":\"Участвовать бесплатно\",\"bg\":\"#E11D48\",\"fg\":\"#FFFFFF\","
                + "\"size\":\"lg\",\"anim\":\"pulse\",\"animRepeat\":8},"
                + "\"submit\":{\"text\":\"Отправить статью на проверку\",\"bg\":\"#0F766E\",\"fg\":\"#FFFFFF\"}},"
                + "\"title\":\"VPN на год за 0 ₽\",\"reward\":\"Год подписки «Личная»\","
                + "\"intro\":\"Напишите статью о Cydatra на любой площадке — Дзен, GitHub, форум, блог.\\n\\n"
                + "Соберите под ней не меньше трёх лайков (можно от друзей) и пришлите ссылку. "
                + "Мы проверим руками и начислим год подписки.\","
                + "\"task\":\"1. Опубликуйте статью о Cydatra.\\n2. Наберите не меньше трёх лайков.\\n"
                + "3. Пришлите ссылку в поле ниже.\","
                // Выделения: **…** — полужирное, ==…== — акцент.
                + "\"introRich\":\"Напишите статью о Cydatra на любой площадке — Дзен, GitHub, форум, блог.\\n\\n"
                + "Соберите под ней не меньше **трёх лайков** (можно от друзей) и пришлите ссылку. "
                + "Мы проверим руками и начислим ==год подписки бесплатно==.\","
                + "\"taskRich\":\"1. Опубликуйте статью о Cydatra.\\n2. Наберите не меньше **трёх лайков**.\\n"
                + "3. Пришлите ссылку в поле ниже — ==это обязательное условие==.\","
                + "\"reviewNote\":\"Проверяем до трёх рабочих дней.\","
                + "\"links\":[{\"label\":\"Пример статьи\",\"url\":\"https://cydatra.example/quest/example\"},"
                + "{\"label\":\"Хабр\",\"url\":\"https://habr.com/ru/articles/\"},"
                + "{\"label\":\"vc.ru\",\"url\":\"https://vc.ru/\"}],"
                + "\"form\":{\"fields\":[{\"key\":\"url\",\"kind\":\"url\",\"label\":\"Ссылка на публикацию\","
                + "\"required\":true,\"placeholder\":\"https://dzen.ru/…\",\"maxLen\":500},"
                + "{\"key\":\"comment\",\"kind\":\"multiline\",\"label\":\"Комментарий (необязательно)\","
                + "\"required\":false,\"maxLen\":1000}]}}," + participation + "}";
        }

        /// <summary>
        /// Builds the fixed controls once. Everything that depends on state is added later by
        /// RebuildAll and positioned by LayoutContent.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — Акция";
            // DPI autoscaling with a 96-DPI baseline matches the design units used throughout.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            // The form has no system frame: TitleBar supplies closing, OnPaint draws the 1-pixel
            // border inside Padding(1), and KeyPreview lets OnKeyDown see Escape from any focused
            // child.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            KeyPreview = true;
            // Ширина фиксированная, высота — под содержимое: короткое объявление не должно плавать
            // внутри огромного окна.
            ClientSize = new Size(S(WindowWidth), S(420));

            // The scroll host fills the client area, and the card, and later the friends panel,
            // live inside its Content.
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            _bar = new TitleBar { Text = SectionTitle, ShowMinimize = false };
            _bar.CloseRequested += delegate { Close(); };
            Controls.Add(_bar);

            // Its location is in design units here. LayoutContent later sets scaled bounds.
            _card = new Card { Name = "questCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_card);

            _view = new ContentView { Location = new Point(CardInset, CardInset), Width = InnerWidth(), BackColor = Color.White };
            _card.Controls.Add(_view);

            // Placeholder bounds and text. SetActionButton decides the label and visibility, and
            // LayoutContent decides the position and height.
            _actionButton = new FlatButton
            {
                Name = "questAction",
                Kind = FlatButtonKind.Primary,
                Text = RetryButton,
                Bounds = new Rectangle(CardInset, CardInset, InnerWidth(), 38),
                BackColor = Color.White,
                Visible = false,
            };
            _actionButton.Click += delegate { OnActionClick(); };
            _card.Controls.Add(_actionButton);

            // A single status line under the button for copy results, send progress and errors,
            // shown only while it has text.
            _resultLine = Caption(string.Empty, new Rectangle(CardInset, CardInset, InnerWidth(), 18),
                Brand.FontSmall, Brand.TextMuted, ContentAlignment.TopLeft);
            _resultLine.Visible = false;
            _card.Controls.Add(_resultLine);
        }

        /// <summary>
        /// Creates the friends panel the first time a friends mode is needed and then returns the
        /// same instance. It wires the panel's copy, refresh, retry and bind events back into this
        /// form.
        /// </summary>
        private FriendsView EnsureFriends()
        {
            if (_friends != null)
            {
                return _friends;
            }
            _friends = new FriendsView(this)
            {
                Location = new Point(S(Pad) + _card.ShadowSpread, S(Pad) + _card.ShadowSpread),
                Width = S(CardWidth()) - _card.ShadowSpread * 2
            };
            _friends.CopyLinkClicked += delegate { OnFriendsCopyLink(); };
            _friends.CopyCodeClicked += delegate { OnFriendsCopyCode(); };
            // The explicit refresh button both counts a click and asks the host to reload the
            // referral data.
            _friends.RefreshClicked += delegate
            {
                NoteClick("referral_refresh");
                Raise(ReferralRefreshRequested);
            };
            // Повтор после сбоя загрузки кликом не считается: метрика referral_refresh — только у кнопки «Обновить».
            _friends.RetryClicked += delegate { Raise(ReferralRefreshRequested); };
            _friends.BindRequested += OnFriendsBind;
            // Typing after a failed claim clears the error at once, but not while a claim is
            // pending.
            _friends.BindInputChanged += delegate
            {
                // Новый ввод снимает прошлую ошибку.
                if (_bindError != null && !_bindBusy)
                {
                    _bindError = null;
                    RefreshFriends();
                }
            };
            _scroll.Content.Controls.Add(_friends);
            return _friends;
        }

        /// <summary>
        /// 600 − 32 = 568 design units; callers scale the value with S().
        /// </summary>
        private static int CardWidth()
        {
            return WindowWidth - Pad * 2;
        }

        /// <summary>
        /// 568 − 44 = 524 design units, the width of every row inside the card.
        /// </summary>
        private static int InnerWidth()
        {
            return CardWidth() - CardInset * 2;
        }

        /// <summary>
        /// Takes a fresh snapshot from the host, clears any load error and rebuilds. Calls that
        /// arrive after the form is disposed are ignored.
        /// </summary>
        public void Apply(QuestSnapshot snapshot)
        {
            if (IsDisposed)
            {
                return;
            }
            _snapshot = snapshot;
            _loadError = null;
            RebuildAll();
        }

        /// <summary>
        /// Загрузка не удалась. Окно уже открыто, залипать на «Загружаем…» нельзя — показываем ошибку
        /// и кнопку повтора.
        /// </summary>
        public void ShowLoadFailure(string text)
        {
            if (IsDisposed)
            {
                return;
            }
            // A null or empty text falls back to LoadFailedText, so the retry branch always has a
            // message.
            _loadError = string.IsNullOrEmpty(text) ? LoadFailedText : text;
            RebuildAll();
        }

        /// <summary>Состояние раздела приглашений: данные, загрузка и сбой загрузки.</summary>
        public void ApplyReferral(ReferralState referral, bool loading, bool failed)
        {
            if (IsDisposed)
            {
                return;
            }
            // The state is always stored, so a campaign that arrives later can use it. A rebuild
            // happens now only if the current campaign is the friends one.
            ApplyReferralState(referral, loading, failed);
            // Перерисовываем только для акции «Дни за друзей».
            if (IsFriends(_snapshot == null ? null : _snapshot.Campaign))
            {
                RebuildAll();
            }
        }

        /// <summary>
        /// Only stores the three values. Callers decide whether to rebuild, so CreateForPreview can
        /// set state before its own RebuildAll.
        /// </summary>
        private void ApplyReferralState(ReferralState referral, bool loading, bool failed)
        {
            _referral = referral;
            _referralLoading = loading;
            _referralFailed = failed;
        }

        /// <summary>Итог ввода кода приглашения.</summary>
        public void ApplyClaimResult(ReferralClaimResult result)
        {
            // A null result is treated as Unavailable. The metric is recorded before the disposal
            // check, so the outcome is counted even if the window has already closed.
            result = result ?? ReferralClaimResult.Unavailable();
            // В метрику — только исход, без самого кода.
            NoteClick("referral_bind", 0, result.MetricWord);
            if (IsDisposed)
            {
                return;
            }
            _bindBusy = false;
            _bindDone = result.IsOk;
            _bindError = result.IsOk ? null : FriendsTexts.ClaimText(result);
            // _bindClosed reuses the error text only for a final refusal. BindStateFor then shows
            // the Closed card while binding is not allowed.
            _bindClosed = FriendsTexts.IsFinalRefusal(result) ? _bindError : null;
            RefreshFriends();
        }

        /// <summary>
        /// Matches on campaign id with an ordinal comparison. Title and tab text play no part.
        /// </summary>
        private static bool IsFriends(QuestCampaign campaign)
        {
            return campaign != null && string.Equals(campaign.Id, FriendsQuestId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Режим раздела приглашений. <c>null</c> — окно строит обычный путь акций.
        /// <para>Данных нет и загрузка не идёт — запасной вид, а не загрузка.</para>
        /// </summary>
        internal static FriendsMode? FriendsModeFor(
            QuestCampaign campaign, bool session, string loadError, ReferralState referral, bool loading)
        {
            // Returns null for any other campaign, for a signed-out user, or after a load failure,
            // so those cases take the ordinary paths. Example: the friends campaign, signed in, no
            // error, no referral data and loading=false gives Fallback.
            if (!IsFriends(campaign) || !session || loadError != null)
            {
                return null;
            }
            if (referral != null)
            {
                return FriendsMode.Native;
            }
            return loading ? FriendsMode.Loading : FriendsMode.Fallback;
        }

        /// <summary>Текст шапки окна: заголовок вкладки от сервера (до сорока символов) либо название раздела.</summary>
        internal static string HeaderFor(QuestCampaign campaign)
        {
            // Example: a 41-character tab title, or one made only of spaces, falls back to
            // SectionTitle. A 40-character title is used after trimming.
            string title = campaign == null ? null : campaign.TabTitle;
            if (string.IsNullOrEmpty(title))
            {
                return SectionTitle;
            }
            title = title.Trim();
            return title.Length > 0 && title.Length <= 40 ? title : SectionTitle;
        }

        /// <summary>
        /// Signed in means the token delegate returns a non-empty string. A missing delegate, a
        /// null or empty result, or an exception all count as signed out.
        /// </summary>
        private bool HasSession()
        {
            if (_token == null)
            {
                return false;
            }
            try
            {
                return !string.IsNullOrEmpty(_token.Invoke());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the whole view from current state: it clears per-pass controls, picks the
        /// branch, fills blocks and dynamic controls, and then updates the button, the friends
        /// panel and the layout, in that order. Any state change that affects content goes through
        /// here.
        /// </summary>
        private void RebuildAll()
        {
            if (_view == null)
            {
                return;
            }
            // This has to come first. BuildCampaign appends to the control lists and _ownedFonts,
            // and stale entries would otherwise be laid out again.
            ClearDynamic();

            List<ContentBlock> blocks = new List<ContentBlock>();
            _action = QuestAction.None;
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            QuestParticipation participation = _snapshot == null ? null : _snapshot.Participation;
            // The mode is settled before branching, because BuildCampaign, AddParagraphs and
            // AddCopyLinks all change behaviour in Fallback mode.
            _friendsMode = FriendsModeFor(campaign, HasSession(), _loadError, _referral, _referralLoading);
            _fallbackUrl = null;
            _fallbackLead = null;

            // Заголовок окна — по вкладке акции.
            string header = HeaderFor(campaign);
            // The title bar is touched only when the text changes, which avoids a repaint on every
            // rebuild.
            if (_bar != null && !string.Equals(_bar.Text, header, StringComparison.Ordinal))
            {
                _bar.Text = header;
                _bar.Invalidate();
            }
            // In Native mode no blocks are added, so the view is empty and the card is hidden by
            // LayoutContent. Only the friends panel shows.
            if (_friendsMode != FriendsMode.Native)
            {
                if (_friendsMode == FriendsMode.Loading)
                {
                    blocks.Add(Paragraph(FriendsLoadingText, "muted"));
                }
                else if (_friendsMode == FriendsMode.Fallback)
                {
                    // FriendsModeFor returns Fallback only for the friends campaign, so campaign
                    // is non-null here. The URL and lead must be set before BuildCampaign, because
                    // SkipInFallback and AddCopyLinks read them.
                    _fallbackUrl = FallbackUrlOf(campaign);
                    _fallbackLead = FriendsTexts.RewardLine(campaign.Reward, campaign.Title,
                        campaign.IntroForDisplay, header, null);
                    BuildCampaign(blocks, campaign, participation);
                }
                else if (!HasSession() && campaign == null)
                {
                    blocks.Add(Title(SectionTitle, 1));
                    blocks.Add(Paragraph(SignInText, null));
                    _action = QuestAction.SignIn;
                }
                else if (_loadError != null)
                {
                    blocks.Add(Title(SectionTitle, 1));
                    blocks.Add(Paragraph(_loadError, null));
                    _action = QuestAction.Retry;
                }
                else if (_snapshot == null)
                {
                    blocks.Add(Title(SectionTitle, 1));
                    blocks.Add(Paragraph(LoadingText, "muted"));
                }
                else if (campaign == null)
                {
                    blocks.Add(Title(SectionTitle, 1));
                    blocks.Add(Paragraph(NoQuestText, "muted"));
                }
                else
                {
                    BuildCampaign(blocks, campaign, participation);
                }
            }

            // SetBlocks must run before the retired fonts are disposed, so the old blocks no
            // longer refer to them. SetActionButton and ApplyFriendsModel must run before
            // LayoutContent, which reads the button's visibility and size and the panel's height.
            _view.SetBlocks(blocks);
            ReleaseRetiredFonts();
            SetActionButton();
            ApplyFriendsModel();
            LayoutContent();
        }

        /// <summary>
        /// Адрес для запасного вида раздела приглашений: первая ссылка из вступления, а если там нет —
        /// из задания.
        /// </summary>
        internal static string FallbackUrlOf(QuestCampaign campaign)
        {
            // Returns the first URL found by TextUrls in the intro, then in the task, or null if
            // neither text has one.
            if (campaign == null)
            {
                return null;
            }
            foreach (string text in new[] { campaign.IntroForDisplay, campaign.TaskForDisplay })
            {
                List<string> urls = TextUrls(text);
                if (urls.Count > 0)
                {
                    return urls[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the friends panel's view model from form state. Native mode with referral data
        /// fills the counters and the bind card; otherwise only the lead line and, in fallback
        /// mode, the URL taken from the campaign text.
        /// </summary>
        private FriendsModel FriendsModelNow()
        {
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            string header = HeaderFor(campaign);
            FriendsModel model = new FriendsModel
            {
                Mode = _friendsMode ?? FriendsMode.Loading,
                Subtitle = campaign == null ? null : FriendsTexts.Subtitle(campaign.Title, header),
                LinkCopied = _linkCopied,
                CodeCopied = _codeCopied,
                CopyError = _copyError
            };
            ReferralState referral = _referral;
            if (model.Mode == FriendsMode.Native && referral != null)
            {
                model.Lead = campaign == null ? null : FriendsTexts.RewardLine(campaign.Reward,
                    campaign.Title, campaign.IntroForDisplay, header, referral.Code);
                bool hasLink = !string.IsNullOrEmpty(referral.Url);
                // The main field shows the link when there is one, otherwise the code. Example:
                // Url null and Code set gives FieldText = the code with FieldIsLink false, and no
                // separate Code row.
                model.FieldText = hasLink ? referral.Url : referral.Code;
                model.FieldIsLink = hasLink;
                // Код показываем и вместе со ссылкой, если он есть.
                model.Code = hasLink ? referral.Code : null;
                model.Invited = referral.Invited;
                model.DaysEarned = referral.DaysEarned;
                model.Loading = _referralLoading;
                // A failed refresh is hidden while a new load is running, so the panel shows
                // either loading or failure, never both.
                model.RefreshFailed = _referralFailed && !_referralLoading;
                model.Bind = BindStateFor(referral.CanBind, _bindDone, _bindClosed);
                model.BindError = _bindError;
                model.BindClosed = _bindClosed;
                model.BindBusy = _bindBusy;
            }
            else
            {
                // Без данных приглашений: в запасном виде — адрес из текста акции.
                model.Lead = campaign == null ? null : FriendsTexts.RewardLine(campaign.Reward,
                    campaign.Title, campaign.IntroForDisplay, header, null);
                // In Loading mode the field stays empty, and OnFriendsCopyLink then returns
                // without copying.
                model.FieldText = model.Mode == FriendsMode.Fallback ? _fallbackUrl : null;
            }
            return model;
        }

        /// <summary>
        /// Состояние карточки ввода кода приглашения: принят, закрыт, скрыт или форма ввода.
        /// </summary>
        internal static FriendsBind BindStateFor(bool canBind, bool done, string closed)
        {
            if (done)
            {
                return FriendsBind.Done;
            }
            if (closed != null && !canBind)
            {
                return FriendsBind.Closed;
            }
            return !canBind && closed == null ? FriendsBind.Hidden : FriendsBind.Form;
        }

        /// <summary>
        /// Shows the panel and pushes a new model whenever a friends mode is active, and hides an
        /// existing panel otherwise. It creates the panel on first use.
        /// </summary>
        private void ApplyFriendsModel()
        {
            if (_friendsMode != null)
            {
                EnsureFriends().Apply(FriendsModelNow());
                _friends.Visible = true;
            }
            else if (_friends != null)
            {
                _friends.Visible = false;
            }
        }

        /// <summary>Перерисовать раздел приглашений сразу — по кнопке, таймеру сброса и ответу на ввод кода.</summary>
        private void RefreshFriends()
        {
            if (IsDisposed || _friendsMode == null)
            {
                return;
            }
            ApplyFriendsModel();
            LayoutContent();
        }

        /// <summary>
        /// Appends the blocks for a loaded campaign and creates the copy buttons, link buttons and
        /// report fields the participation state calls for. It also sets _action, which
        /// SetActionButton uses afterwards.
        /// </summary>
        private void BuildCampaign(List<ContentBlock> blocks, QuestCampaign campaign,
            QuestParticipation participation)
        {
            // В запасном виде раздела приглашений — оформление по умолчанию.
            QuestStyle style = campaign.Style ?? new QuestStyle();
            // In fallback mode the server's styling is dropped, and the title and reward are left
            // out, because the friends panel above already shows its own lead.
            if (_friendsMode == FriendsMode.Fallback)
            {
                style = new QuestStyle();
            }
            else
            {
                string titleText = campaign.Title ?? SectionTitle;
                // The title block is added only when FriendsTexts.Subtitle returns text for it
                // against the window header.
                if (FriendsTexts.Subtitle(titleText, HeaderFor(campaign)) != null)
                {
                    blocks.Add(Decorate(Title(titleText, 1), style.Title, "title", Brand.FontTitle, Brand.Surface));
                }
                if (campaign.Reward != null)
                {
                    blocks.Add(DecorateReward(Callout(campaign.Reward, "info"), style.Reward));
                }
            }
            string deadline = DeadlineLine(campaign);
            if (deadline != null)
            {
                // The deadline line is muted while the campaign runs and shown in normal tone once
                // it has ended by clock or run out of places.
                blocks.Add(Paragraph(deadline, campaign.EndedByClock || campaign.SlotsGone ? null : "muted"));
            }

            // A missing participation maps to Skipped. Skipped has no case below, so it goes to
            // the default paragraph.
            QuestState state = participation == null ? QuestState.Skipped : participation.State;

            // Набор закрыт — объясняем почему.
            if (!campaign.AcceptsNow && (state == QuestState.Available || state == QuestState.Started))
            {
                blocks.Add(Callout(ClosedReason(campaign), "warn"));
            }

            switch (state)
            {
                case QuestState.Available:
                    AddParagraphs(blocks, campaign.IntroForDisplay, style.Intro, "intro", campaign.IntroRich != null);
                    AddCopyLinks(campaign.IntroForDisplay);
                    if (participation != null && participation.Message != null)
                    {
                        blocks.Add(Callout(participation.Message, "info"));
                    }
                    AddLinks(campaign);
                    // A signed-out user gets a note and the sign-in action. A signed-in user gets
                    // Start only while the campaign accepts entries; otherwise there is no button,
                    // and the callout above explains why.
                    if (!HasSession())
                    {
                        blocks.Add(Paragraph(SignInText, "muted"));
                        _action = QuestAction.SignIn;
                    }
                    else if (campaign.AcceptsNow)
                    {
                        _action = QuestAction.Start;
                    }
                    break;
                case QuestState.Started:
                    AddParagraphs(blocks, campaign.TaskForDisplay, style.Task, "task", campaign.TaskRich != null);
                    AddCopyLinks(campaign.TaskForDisplay);
                    AddLinks(campaign);
                    // Without form fields there is nothing to submit: a warning is shown and
                    // logged, no fields are built, and _action stays None.
                    if (campaign.FormIsEmpty)
                    {
                        blocks.Add(Callout(ServerText(campaign, "formEmpty", FormEmptyText), "warn"));
                        AppLog.Write("quest form=empty");
                        break;
                    }
                    // Fields are still shown once the campaign is not active or has ended by
                    // clock, but disabled and with no Submit button, so the entered text stays
                    // visible.
                    bool editable = campaign.Status == QuestStatus.Active && !campaign.EndedByClock;
                    BuildFields(campaign.Fields, editable);
                    if (editable)
                    {
                        _action = QuestAction.Submit;
                    }
                    break;
                case QuestState.Submitted:
                    blocks.Add(Callout(SubmittedLine(campaign, participation), "info"));
                    if (campaign.ReviewNote != null)
                    {
                        blocks.Add(Paragraph(campaign.ReviewNote, "muted"));
                    }
                    AddReport(blocks, campaign, participation);
                    break;
                case QuestState.Approved:
                    blocks.Add(Callout(ApprovedLine(campaign, participation), "info"));
                    if (participation != null && participation.Message != null)
                    {
                        blocks.Add(Paragraph(participation.Message, null));
                    }
                    AddReport(blocks, campaign, participation);
                    break;
                case QuestState.Rejected:
                    blocks.Add(Callout(ServerText(campaign, "rejected", RejectedTitle), "danger"));
                    if (participation != null && participation.Message != null)
                    {
                        blocks.Add(Paragraph(participation.Message, null));
                    }
                    blocks.Add(Paragraph(RestartImpossibleText, "muted"));
                    AddReport(blocks, campaign, participation);
                    // A rejected entry cannot be restarted from here, so the only action offered
                    // is contacting support.
                    _action = QuestAction.Support;
                    break;
                default:
                    blocks.Add(Paragraph(UnknownStateText, null));
                    break;
            }
        }

        /// <summary>
        /// Текст акции — каждый абзац отдельным блоком.
        /// </summary>
        private void AddParagraphs(List<ContentBlock> blocks, string text, QuestPartStyle style, string part,
            bool rich)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Line endings are normalised to \n before splitting, so "a\r\n\r\nb" yields two
            // paragraphs and "a\nb" stays as one.
            string[] paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { "\n\n" },
                StringSplitOptions.None);
            foreach (string raw in paragraphs)
            {
                string paragraph = raw.Trim();
                if (paragraph.Length == 0)
                {
                    continue;
                }
                if (_friendsMode == FriendsMode.Fallback && SkipInFallback(paragraph))
                {
                    continue;
                }
                ContentBlock block = Decorate(Paragraph(paragraph, null), style, part, Brand.FontBody,
                    Brand.Surface);
                if (rich)
                {
                    // Выделения поверх оформления части; разметка снимается из самого текста.
                    List<QuestSpan> spans = QuestRich.Parse(paragraph);
                    // Spans are attached only when there is real formatting. A single plain span
                    // just replaces the text with its markup-free form, and the block keeps plain
                    // rendering.
                    if (spans.Count > 1 || (spans.Count == 1 && (spans[0].Bold || spans[0].Accent)))
                    {
                        block.Spans = spans;
                        block.Text = QuestRich.Strip(paragraph);
                        block.AccentOverride = AccentColorFor(style, part);
                    }
                    else if (spans.Count == 1)
                    {
                        block.Text = spans[0].Text;
                    }
                }
                blocks.Add(block);
            }
        }

        /// <summary>
        /// В запасном виде раздела приглашений не повторяем абзацы с показанным адресом
        /// и абзац, совпадающий с вводной строкой.
        /// </summary>
        private bool SkipInFallback(string paragraph)
        {
            if (_fallbackUrl != null && QuestRich.Strip(paragraph).IndexOf(_fallbackUrl, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
            return _fallbackLead != null
                && string.Equals(FriendsTexts.Norm(QuestRich.Strip(paragraph)), FriendsTexts.Norm(_fallbackLead),
                    StringComparison.Ordinal);
        }

        /// <summary>Цвет выделения для акцентных кусков части: свой у автора или как у ссылок.</summary>
        private Color AccentColorFor(QuestPartStyle style, string part)
        {
            if (style == null || style.Accent == -1)
            {
                return Brand.Accent;
            }
            if (QuestContrast.Readable(style.Accent, Rgb(Brand.Surface)))
            {
                return FromRgb(style.Accent);
            }
            NoteLowContrast(part + ".accent");
            return Brand.Accent;
        }

        /// <summary>
        /// Приложить к блоку оформление части: шрифт, цвет (если читается на подложке), выравнивание.
        /// </summary>
        private ContentBlock Decorate(ContentBlock block, QuestPartStyle style, string part, Font baseFont,
            Color surface)
        {
            if (style == null || style.IsEmpty)
            {
                return block;
            }
            Font font = FontFor(style, baseFont);
            if (font != null)
            {
                block.FontOverride = font;
            }
            if (style.Color != -1)
            {
                if (QuestContrast.Readable(style.Color, Rgb(surface)))
                {
                    block.ColorOverride = FromRgb(style.Color);
                }
                else
                {
                    NoteLowContrast(part);
                }
            }
            block.CenterOverride = style.Align == QuestAlign.Center;
            return block;
        }

        /// <summary>
        /// Оформление строки награды: своя подложка, если задана, и цвет, проверенный на ней.
        /// </summary>
        private ContentBlock DecorateReward(ContentBlock block, QuestPartStyle style)
        {
            if (style == null || style.IsEmpty)
            {
                return block;
            }
            Color surface = Brand.InfoSoft;
            if (style.Bg != -1)
            {
                surface = FromRgb(style.Bg);
                block.FillOverride = surface;
            }
            return Decorate(block, style, "reward", Brand.FontSmall, surface);
        }

        /// <summary>
        /// Шрифт части по размеру, весу и множителю; <c>null</c> — когда всё как у блока по умолчанию.
        /// </summary>
        private Font FontFor(QuestPartStyle style, Font baseFont)
        {
            Font basis = baseFont;
            switch (style.Size)
            {
                case QuestTextSize.Small:
                    basis = Brand.FontSmall;
                    break;
                case QuestTextSize.Body:
                    basis = Brand.FontBody;
                    break;
                case QuestTextSize.Heading:
                    basis = Brand.FontHeading;
                    break;
                case QuestTextSize.Title:
                    basis = Brand.FontTitle;
                    break;
            }
            bool bold = basis.Bold;
            switch (style.Weight)
            {
                case QuestWeight.Regular:
                    bold = false;
                    break;
                case QuestWeight.Medium:
                case QuestWeight.Bold:
                    bold = true;
                    break;
            }
            float points = basis.SizeInPoints;
            if (style.Scale > 0)
            {
                points = (float)(points * style.Scale);
            }
            // Example: Normal size, no scale and the same boldness returns null, so no font is
            // created. Normal size with Scale 1.2 on a 10-point basis gives a new 12-point font.
            if (style.Size == QuestTextSize.Normal && style.Scale <= 0 && bold == baseFont.Bold)
            {
                return null;
            }
            Font font = new Font(basis.FontFamily, points, bold ? FontStyle.Bold : FontStyle.Regular);
            // Every new font is tracked, so ClearDynamic and ReleaseRetiredFonts can dispose it
            // after the next rebuild.
            _ownedFonts.Add(font);
            return font;
        }

        private void NoteLowContrast(string part)
        {
            AppLog.Write("quest style=low_contrast part=" + part);
        }

        /// <summary>
        /// Packs a colour as 0xRRGGBB and drops alpha. For example R=0x12, G=0x34, B=0x56 gives
        /// 0x123456, and FromRgb turns that back into an opaque colour.
        /// </summary>
        private static int Rgb(Color color)
        {
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        private static Color FromRgb(int rgb)
        {
            return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// Одна строка со сроком и остатком мест. Остаток срока — в целых днях; меньше суток —
        /// «Последний день акции».
        /// </summary>
        internal static string DeadlineLine(QuestCampaign campaign)
        {
            List<string> parts = new List<string>();
            if (campaign.EndsAtUtc.HasValue)
            {
                if (campaign.EndedByClock)
                {
                    parts.Add(EndedNote);
                }
                else
                {
                    TimeSpan left = campaign.EndsAtUtc.Value - DateTime.UtcNow;
                    int days = (int)left.TotalDays;
                    parts.Add(days >= 1 ? "До конца акции " + Plural(days) : "Последний день акции");
                }
            }
            // A negative SlotsLeft adds no places segment. SlotsGone swaps in the no-places
            // wording.
            if (campaign.SlotsLeft >= 0)
            {
                parts.Add(campaign.SlotsGone
                    ? "мест больше нет"
                    : "осталось мест: " + campaign.SlotsLeft.ToString(CultureInfo.InvariantCulture));
            }
            return parts.Count == 0 ? null : string.Join(" · ", parts.ToArray());
        }

        /// <summary>Почему заявки не принимаются.</summary>
        internal static string ClosedReason(QuestCampaign campaign)
        {
            if (campaign.Status == QuestStatus.Ended || campaign.EndedByClock)
            {
                return EndedNote;
            }
            return campaign.SlotsGone ? SlotsGoneNote : ServerText(campaign, "paused", PausedNote);
        }

        /// <summary>
        /// Adds a heading and one muted "label: value" line for each report entry, taking the label
        /// from the campaign field with the same key and falling back to the raw key. Null or empty
        /// reports add nothing.
        /// </summary>
        private static void AddReport(List<ContentBlock> blocks, QuestCampaign campaign,
            QuestParticipation participation)
        {
            Dictionary<string, string> report = participation == null ? null : participation.Report;
            if (report == null || report.Count == 0)
            {
                return;
            }
            blocks.Add(Title(ReportTitle, 2));
            foreach (KeyValuePair<string, string> entry in report)
            {
                string label = entry.Key;
                if (campaign != null && campaign.Fields != null)
                {
                    foreach (QuestField field in campaign.Fields)
                    {
                        if (field != null && string.Equals(field.Key, entry.Key, StringComparison.Ordinal))
                        {
                            label = field.Label ?? field.Key;
                            break;
                        }
                    }
                }
                blocks.Add(Paragraph(label + ": " + entry.Value, "muted"));
            }
        }

        /// <summary>Текст состояния от сервера, с запасным словом, если его нет.</summary>
        internal static string ServerText(QuestCampaign campaign, string key, string fallback)
        {
            string value = campaign == null ? null : campaign.TextFor(key);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Example: a submission time gives "&lt;queued text&gt; · отправлено &lt;date&gt;, 14:05".
        /// With no time, only the first part is shown.
        /// </summary>
        private static string SubmittedLine(QuestCampaign campaign, QuestParticipation participation)
        {
            string line = ServerText(campaign, "queued", SubmittedTitle);
            string stamp = participation == null ? null : LocalStamp(participation.SubmittedAtUtc);
            return stamp == null ? line : line + " · отправлено " + stamp;
        }

        /// <summary>
        /// Example: RewardDays 365 adds " · начислено 365 дней", and an end date adds " · подписка
        /// до &lt;date&gt;" in local time. RewardDays of zero or less adds nothing.
        /// </summary>
        private static string ApprovedLine(QuestCampaign campaign, QuestParticipation participation)
        {
            string line = ServerText(campaign, "approved", ApprovedTitle);
            if (participation == null)
            {
                return line;
            }
            if (participation.RewardDays > 0)
            {
                line += " · начислено " + Plural(participation.RewardDays);
            }
            if (participation.RewardUntilUtc.HasValue)
            {
                line += " · подписка до " + PaymentForm.FormatDate(participation.RewardUntilUtc.Value.ToLocalTime());
            }
            return line;
        }

        /// <summary>День/дня/дней.</summary>
        internal static string Plural(int days)
        {
            string n = days.ToString(CultureInfo.InvariantCulture);
            int mod100 = days % 100;
            if (mod100 >= 11 && mod100 <= 14)
            {
                return n + " дней";
            }
            switch (days % 10)
            {
                case 1:
                    return n + " день";
                case 2:
                case 3:
                case 4:
                    return n + " дня";
                default:
                    return n + " дней";
            }
        }

        /// <summary>UTC из сервера — в локальное время; без даты — без хвоста, а не «незнамо когда».</summary>
        internal static string LocalStamp(DateTime? utc)
        {
            if (!utc.HasValue)
            {
                return null;
            }
            DateTime local = utc.Value.ToLocalTime();
            return PaymentForm.FormatDate(local) + ", "
                + local.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Для каждого адреса из текста — кнопка «Копировать ссылку» и сам адрес без схемы под ней.
        /// </summary>
        private void AddCopyLinks(string text)
        {
            foreach (string url in TextUrls(text))
            {
                if (_friendsMode == FriendsMode.Fallback && string.Equals(url, _fallbackUrl, StringComparison.Ordinal))
                {
                    // Этот адрес уже показан в разделе приглашений.
                    continue;
                }
                string captured = url;
                // The number is the 1-based position among copy buttons in this pass. It goes to
                // metrics in place of the URL itself.
                int number = _copyButtons.Count + 1;
                FlatButton button = new FlatButton
                {
                    Kind = FlatButtonKind.Secondary,
                    Text = CopyLinkButton,
                    Width = S(InnerWidth()),
                    Height = S(38),
                    BackColor = Color.White,
                };
                button.Click += delegate { OnCopyLink(captured, number, button); };
                _card.Controls.Add(button);
                _copyButtons.Add(button);

                Label host = Caption(StripScheme(url),
                    new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                    Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft);
                _card.Controls.Add(host);
                _copyHosts.Add(host);
            }
        }

        private void OnCopyLink(string url, int number, FlatButton button)
        {
            // The click is counted before the copy, so failed copies are counted too. Only the
            // exception type name is logged.
            NoteClick("quest_copy_link", number);
            try
            {
                Clipboard.SetText(url);
                if (button != null && !button.IsDisposed)
                {
                    // The button keeps the "copied" text until the next rebuild recreates it.
                    button.Text = CopyLinkDone;
                }
                ShowResult(CopyLinkOkResult, Brand.Success);
            }
            catch (Exception e)
            {
                AppLog.Write("quest_copy_link_fail " + e.GetType().Name);
                ShowResult(CopyLinkFailed, Brand.Danger);
            }
        }

        /// <summary>
        /// Matches http or https followed by a run of characters up to whitespace, angle brackets,
        /// quotes, guillemets, parentheses, square brackets or braces. Trailing punctuation is
        /// removed later by TextUrls.
        /// </summary>
        private static readonly Regex UrlPattern =
            new Regex(@"https?://[^\s<>""'«»()\[\]{}]+", RegexOptions.CultureInvariant);

        /// <summary>Первые три адреса из текста участия, в порядке появления, без повторов.</summary>
        internal static List<string> TextUrls(string text)
        {
            List<string> urls = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return urls;
            }
            string clean = QuestRich.Strip(text);
            foreach (Match match in UrlPattern.Matches(clean))
            {
                string url = match.Value;
                // Trailing sentence punctuation is stripped, so an address ending with a full stop
                // or comma is cut back to the address.
                while (url.Length > 0 && ".,;:!?".IndexOf(url[url.Length - 1]) >= 0)
                {
                    url = url.Substring(0, url.Length - 1);
                }
                // Rejected and repeated matches do not count toward the limit of three, so later
                // valid addresses can still fill it.
                if (!LooksLikeHttpUrl(url) || urls.Contains(url))
                {
                    continue;
                }
                urls.Add(url);
                if (urls.Count >= MaxCopyLinks)
                {
                    break;
                }
            }
            return urls;
        }

        /// <summary>
        /// Жёсткий критерий настоящего адреса: http или https, хост с точкой,
        /// без пробелов — чтобы обычное слово с точкой в конце предложения кнопкой не стало.
        /// </summary>
        internal static bool LooksLikeHttpUrl(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c))
                {
                    return false;
                }
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return false;
            }
            string scheme = uri.Scheme;
            if ((string.Equals(scheme, "https", StringComparison.Ordinal)
                || string.Equals(scheme, "http", StringComparison.Ordinal))
                && !string.IsNullOrEmpty(uri.Host))
            {
                return uri.Host.IndexOf('.') >= 0;
            }
            return false;
        }

        /// <summary>Адрес без схемы — для подписи рядом с кнопкой.</summary>
        internal static string StripScheme(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url.Substring(8);
            }
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return url.Substring(7);
            }
            return url;
        }

        /// <summary>
        /// Adds a button for each server link, with a caption naming the host it opens. When
        /// ContentUrl.HostOf returns null the caption is empty, and LayoutContent hides it.
        /// </summary>
        private void AddLinks(QuestCampaign campaign)
        {
            if (campaign.Links == null)
            {
                return;
            }
            foreach (QuestLink link in campaign.Links)
            {
                // Кнопка — имя ссылки; под ней хост, куда она ведёт.
                QuestLink captured = link;
                FlatButton button = new FlatButton
                {
                    Kind = FlatButtonKind.Secondary,
                    Text = link.Label,
                    Width = S(InnerWidth()),
                    Height = S(38),
                    BackColor = Color.White,
                };
                // A 1-based position among link buttons, captured for the click handler and sent
                // to metrics in place of the URL.
                int number = _linkButtons.Count + 1;
                button.Click += delegate { OpenLink(captured, number); };
                _card.Controls.Add(button);
                _linkButtons.Add(button);

                string host = ContentUrl.HostOf(link.Url);
                Label label = Caption(host == null ? string.Empty : "Откроется " + host,
                    new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                    Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft);
                _card.Controls.Add(label);
                _linkHosts.Add(label);
            }
        }

        /// <summary>
        /// The click is counted first. Preview shows a note and opens nothing. Otherwise
        /// ContentLinkOpen.OpenOrCopy handles the URL, and any non-empty note it returns is shown
        /// as a warning.
        /// </summary>
        private void OpenLink(QuestLink link, int number)
        {
            if (link == null)
            {
                return;
            }
            NoteClick("quest_link", number);
            if (_preview)
            {
                ShowResult("Предпросмотр интерфейса: браузер не открываем.", Brand.TextMuted);
                return;
            }
            string note = ContentLinkOpen.OpenOrCopy(link.Url);
            if (note.Length > 0)
            {
                ShowResult(note, Brand.Warn);
            }
        }

        // --- Раздел «Дни за друзей» ---------------------------------

        private void OnFriendsCopyLink()
        {
            FriendsModel model = _friends.Model;
            string text = model.FieldText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            bool legacy = _friendsMode == FriendsMode.Fallback;
            if (legacy)
            {
                // Запасной вид считается как обычная кнопка «Копировать ссылку».
                NoteClick("quest_copy_link", 1);
            }
            else
            {
                NoteClick(model.FieldIsLink ? "referral_copy_link" : "referral_copy_code");
                Raise(ReferralShared);
            }
            // The third argument only labels the log line when the copy fails.
            bool ok = CopyToClipboard(text, legacy ? "quest_link" : model.FieldIsLink ? "referral_link" : "referral_code");
            _copyError = ok ? null : (legacy ? CopyLinkFailed
                : "Не удалось скопировать — выделите текст и нажмите Ctrl+C");
            if (ok)
            {
                _linkCopied = true;
                // The confirmation shows right away through RefreshFriends below. The timer clears
                // it two seconds after the last successful copy.
                RestartCopiedTimer(ref _linkCopiedTimer,
                    delegate { _linkCopied = false; });
            }
            RefreshFriends();
        }

        /// <summary>
        /// Copies the separate code row, which only exists when a link is also shown. It follows
        /// the same pattern as the link copy, with its own flag and timer.
        /// </summary>
        private void OnFriendsCopyCode()
        {
            string code = _friends.Model.Code;
            if (string.IsNullOrEmpty(code))
            {
                return;
            }
            NoteClick("referral_copy_code");
            Raise(ReferralShared);
            bool ok = CopyToClipboard(code, "referral_code");
            _copyError = ok ? null : "Не удалось скопировать — выделите текст и нажмите Ctrl+C";
            if (ok)
            {
                _codeCopied = true;
                RestartCopiedTimer(ref _codeCopiedTimer,
                    delegate { _codeCopied = false; });
            }
            RefreshFriends();
        }

        /// <summary>Текст в буфер обмена; в предпросмотре буфер не трогаем, но подтверждение показываем.</summary>
        private bool CopyToClipboard(string text, string what)
        {
            if (_preview)
            {
                return true;
            }
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception e)
            {
                AppLog.Write("copy " + what + " failed: " + e.GetType().Name);
                return false;
            }
        }

        /// <summary>Подтверждение на две секунды: повторный клик перезапускает таймер.</summary>
        private void RestartCopiedTimer(ref Timer timer, Action reset)
        {
            if (timer == null)
            {
                timer = new Timer { Interval = 2000 };
                Timer own = timer;
                own.Tick += delegate
                {
                    own.Stop();
                    if (IsDisposed)
                    {
                        return;
                    }
                    Action action = own.Tag as Action;
                    if (action != null)
                    {
                        action.Invoke();
                    }
                    RefreshFriends();
                };
            }
            // Действие сброса берётся из Tag: обработчик Tick у таймера один.
            timer.Tag = reset;
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Checks the typed code locally, sends valid codes to the host through
        /// ReferralClaimRequested, and marks the bind as busy until ApplyClaimResult arrives.
        /// Clicks while busy are ignored.
        /// </summary>
        private void OnFriendsBind(string raw)
        {
            if (_bindBusy)
            {
                return;
            }
            InviteCodeInput input = InviteCodeInput.Parse(raw);
            // The self-invite check runs only when the user's own code is known, and compares the
            // parsed code with it upper-cased.
            string own = _referral == null || _referral.Code == null ? null : _referral.Code.ToUpperInvariant();
            if (!input.IsValid || (own != null && string.Equals(input.Code, own, StringComparison.Ordinal)))
            {
                // Неверный или собственный код отклоняем до сети.
                bool valid = input.IsValid;
                NoteClick("referral_bind", 0, valid ? "self_invite" : "invalid");
                _bindError = valid ? "Это ваш собственный код" : "Код записан с ошибкой — проверьте его";
                RefreshFriends();
                return;
            }
            // Writes the parsed code back into the input, so the user sees the form that was sent.
            _friends.BindInput = input.Code;
            _bindError = null;
            Action<string> handler = ReferralClaimRequested;
            if (handler == null)
            {
                // With no subscriber the claim fails at once as Unavailable, so the busy flag is
                // never left set.
                ApplyClaimResult(ReferralClaimResult.Unavailable());
            }
            else
            {
                _bindBusy = true;
                RefreshFriends();
                handler.Invoke(input.Code);
            }
        }

        /// <summary>
        /// Adds, for each field in order, a caption, a framed TextBox and a hint label, all to the
        /// card. The field's draft text is restored, and enabled is passed through.
        /// </summary>
        private void BuildFields(List<QuestField> fields, bool enabled)
        {
            foreach (QuestField field in fields)
            {
                _fields.Add(field);
                _fieldLabels.Add(Caption(field.Label, new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                    Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleLeft));
                _card.Controls.Add(_fieldLabels[_fieldLabels.Count - 1]);

                Card frame = new Card
                {
                    Location = new Point(S(CardInset), 0),
                    Width = S(InnerWidth()),
                    ShowShadow = false,
                    ShadowSpread = 0,
                    CornerRadius = 10,
                    BorderColor = Brand.BorderStrong,
                };
                _card.Controls.Add(frame);
                _fieldFrames.Add(frame);

                bool multiline = field.Kind == QuestFieldKind.Multiline;
                string initial;
                if (!_draft.TryGetValue(field.Key, out initial))
                {
                    initial = string.Empty;
                }
                TextBox box = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = Brand.Surface,
                    ForeColor = Brand.Text,
                    Font = Brand.FontBody,
                    Multiline = multiline,
                    AcceptsReturn = multiline,
                    ScrollBars = ScrollBars.None,
                    MaxLength = field.MaxLen,
                    Text = initial,
                    Enabled = enabled,
                };
                // Inside the frame the box is inset 12 units horizontally and 10 vertically.
                // Multiline boxes get a fixed 92 units; single-line boxes take the font's
                // preferred height.
                box.Bounds = new Rectangle(S(12), S(10), S(InnerWidth()) - S(24),
                    multiline ? S(MultilineHeight) : box.PreferredHeight);
                frame.Controls.Add(box);
                // The frame is 20 units taller than the box, 10 above and 10 below. LayoutContent
                // reads this height to place the rows below.
                frame.Height = box.Height + S(20);
                _fieldBoxes.Add(box);

                QuestField captured = field;
                Card target = frame;
                box.Enter += delegate { target.BorderColor = Brand.Accent; target.Invalidate(); };
                box.Leave += delegate { target.BorderColor = Brand.BorderStrong; target.Invalidate(); };
                TextBox input = box;
                // Every keystroke updates the draft, so a rebuild in the middle of typing restores
                // the text.
                box.TextChanged += delegate { _draft[captured.Key] = input.Text; };

                // Под полем — подсказка; при ошибке её место занимает текст ошибки.
                Label hint = Caption(field.Placeholder ?? string.Empty,
                    new Rectangle(S(CardInset), 0, S(InnerWidth()), S(16)),
                    Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft);
                _card.Controls.Add(hint);
                _fieldErrors.Add(hint);
            }
        }

        /// <summary>
        /// Ошибки полей. У полей без ошибки — снова подсказка и обычная рамка.
        /// </summary>
        private void ShowFieldErrors(Dictionary<string, string> errors)
        {
            for (int i = 0; i < _fields.Count && i < _fieldErrors.Count; i++)
            {
                QuestField field = _fields[i];
                string code;
                if (errors != null && field != null && field.Key != null
                    && errors.TryGetValue(field.Key, out code))
                {
                    _fieldErrors[i].Text = QuestReport.ErrorText(code);
                    _fieldErrors[i].ForeColor = Brand.Danger;
                    _fieldFrames[i].BorderColor = Brand.Danger;
                }
                else
                {
                    _fieldErrors[i].Text = field == null || field.Placeholder == null
                        ? string.Empty : field.Placeholder;
                    _fieldErrors[i].ForeColor = Brand.TextSubtle;
                    _fieldFrames[i].BorderColor = Brand.BorderStrong;
                }
                _fieldFrames[i].Invalidate();
            }
            // Строка ошибки короче и длиннее текста подсказки — раскладка обязана перемерить блоки,
            // иначе следующий элемент встаёт по старому месту (то же, что _resultLine в ShowResult).
            LayoutContent();
        }

        /// <summary>
        /// Removes and disposes every per-pass control. TextBoxes sit inside the frames and are
        /// disposed with them, so their list is only cleared. Fonts are moved to the retired list
        /// rather than disposed, because the view still refers to them until SetBlocks.
        /// </summary>
        private void ClearDynamic()
        {
            foreach (FlatButton b in _linkButtons)
            {
                _card.Controls.Remove(b);
                b.Dispose();
            }
            foreach (Label l in _linkHosts)
            {
                _card.Controls.Remove(l);
                l.Dispose();
            }
            foreach (FlatButton b in _copyButtons)
            {
                _card.Controls.Remove(b);
                b.Dispose();
            }
            foreach (Label l in _copyHosts)
            {
                _card.Controls.Remove(l);
                l.Dispose();
            }
            foreach (Label l in _fieldLabels)
            {
                _card.Controls.Remove(l);
                l.Dispose();
            }
            foreach (Card f in _fieldFrames)
            {
                _card.Controls.Remove(f);
                f.Dispose();
            }
            foreach (Label l in _fieldErrors)
            {
                _card.Controls.Remove(l);
                l.Dispose();
            }
            _linkButtons.Clear();
            _linkHosts.Clear();
            _copyButtons.Clear();
            _copyHosts.Clear();
            _fieldLabels.Clear();
            _fieldFrames.Clear();
            _fieldBoxes.Clear();
            _fieldErrors.Clear();
            _fields.Clear();
            // Шрифты прежних блоков освобождаются после того, как блоки заменены новыми.
            _retiredFonts.AddRange(_ownedFonts);
            _ownedFonts.Clear();
        }

        /// <summary>
        /// Called right after SetBlocks, when no block refers to these fonts any more.
        /// </summary>
        private void ReleaseRetiredFonts()
        {
            foreach (Font font in _retiredFonts)
            {
                font.Dispose();
            }
            _retiredFonts.Clear();
        }

        /// <summary>
        /// Sets the button from _action and _busy. Support uses the secondary look; Start and
        /// Submit take the server's CTA, which in fallback mode supplies only the text, with a
        /// tonal look.
        /// </summary>
        private void SetActionButton()
        {
            switch (_action)
            {
                case QuestAction.Retry:
                    _actionButton.Text = RetryButton;
                    break;
                case QuestAction.Start:
                    _actionButton.Text = StartButton;
                    break;
                case QuestAction.Submit:
                    _actionButton.Text = SubmitButton;
                    break;
                case QuestAction.Support:
                    _actionButton.Text = SupportButton;
                    break;
                case QuestAction.SignIn:
                    _actionButton.Text = SignInButton;
                    break;
            }
            // For Support and the other non-CTA actions, CtaFor returns null, so ApplyCta only
            // resets, and the kind set here stays.
            _actionButton.Kind = _action == QuestAction.Support ? FlatButtonKind.Secondary : FlatButtonKind.Primary;
            // В запасном виде раздела приглашений — подпись сервера, но без его оформления.
            if (_friendsMode == FriendsMode.Fallback
                && (_action == QuestAction.Start || _action == QuestAction.Submit))
            {
                ApplyCta(null);
                QuestCtaStyle label = CtaFor(_action);
                if (label != null && label.Text != null)
                {
                    _actionButton.Text = label.Text;
                }
                _actionButton.Kind = FlatButtonKind.Tonal;
            }
            else
            {
                // Цвет и размер кнопки — от сервера по состоянию.
                ApplyCta(CtaFor(_action));
            }
            _actionButton.Visible = _action != QuestAction.None;
            _actionButton.Enabled = !_busy;
            _actionButton.Busy = _busy;
        }

        /// <summary>Стиль кнопки участия по состоянию: «Начать» — <c>start</c>, «Отправить» — <c>submit</c>.</summary>
        private QuestCtaStyle CtaFor(QuestAction action)
        {
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            QuestCta cta = campaign == null ? null : campaign.Cta;
            if (cta == null)
            {
                return null;
            }
            if (action == QuestAction.Start)
            {
                return cta.Start;
            }
            return action == QuestAction.Submit ? cta.Submit : null;
        }

        /// <summary>
        /// Применить стиль кнопки: подпись, вид, размер, заливку, цвет текста и анимацию.
        /// Нечитаемая заливка отбрасывается (<see cref="QuestContrast.Readable"/>); анимация — только
        /// когда сервер прислал её вид и число повторов.
        /// </summary>
        private void ApplyCta(QuestCtaStyle cta)
        {
            _actionButton.AccentFill = Color.Empty;
            _actionButton.AccentText = Color.Empty;
            _actionButton.SetMotion(QuestAnim.None, 0, 0);
            _actionButton.Font = Brand.FontBodyBold;
            _ctaLarge = false;
            if (cta == null)
            {
                return;
            }
            _ctaLarge = cta.Size == QuestCtaSize.Large;
            if (_ctaLarge)
            {
                _actionButton.Font = Brand.FontHeading;
            }
            if (cta.Text != null)
            {
                _actionButton.Text = cta.Text;
            }
            switch (cta.Kind)
            {
                case QuestCtaKind.Soft:
                    _actionButton.Kind = FlatButtonKind.Tonal;
                    break;
                case QuestCtaKind.Secondary:
                    _actionButton.Kind = FlatButtonKind.Secondary;
                    break;
                default:
                    _actionButton.Kind = FlatButtonKind.Primary;
                    break;
            }
            if (cta.Bg != -1)
            {
                Color fill = FromRgb(cta.Bg);
                Color? textColor = PickCtaText(cta, cta.Bg);
                // The fill is applied only when some readable text colour exists, so a button
                // never ends up with text that cannot be read.
                if (textColor != null)
                {
                    _actionButton.AccentFill = fill;
                    // Цвет текста — только у плотной кнопки.
                    if (cta.Kind == QuestCtaKind.Primary)
                    {
                        _actionButton.AccentText = textColor.Value;
                    }
                }
                else
                {
                    NoteLowContrast("cta.bg");
                }
            }
            // Animation needs both a kind and a non-zero repeat count. PeriodMs is passed through
            // as received.
            if (cta.Anim != QuestAnim.None && cta.Repeat != 0)
            {
                _actionButton.SetMotion(cta.Anim, cta.PeriodMs, cta.Repeat);
            }
        }

        /// <summary>
        /// Цвет надписи на плотной кнопке: прислан — берём (если читается), иначе — белый или тёмный,
        /// что читается; если не читается ничто — null (кнопка без заливки).
        /// </summary>
        private Color? PickCtaText(QuestCtaStyle cta, int fillRgb)
        {
            if (cta.Fg != -1)
            {
                if (QuestContrast.Readable(cta.Fg, fillRgb))
                {
                    return FromRgb(cta.Fg);
                }
                NoteLowContrast("cta.fg");
            }
            if (QuestContrast.Readable(0xFFFFFF, fillRgb))
            {
                return Color.White;
            }
            return QuestContrast.Readable(0x14171F, fillRgb) ? (Color?)FromRgb(0x14171F) : null;
        }

        /// <summary>
        /// Clicks while busy are ignored. Start and Submit count two metrics and start network
        /// work. Retry raises ReloadRequested and shows the loading text until the host calls Apply
        /// or ShowLoadFailure.
        /// </summary>
        private void OnActionClick()
        {
            if (_busy)
            {
                return;
            }
            switch (_action)
            {
                case QuestAction.Retry:
                    Raise(ReloadRequested);
                    ShowResult(LoadingText, Brand.TextMuted);
                    break;
                case QuestAction.Start:
                    // Два счётчика: действие и общая воронка кнопки участия.
                    NoteClick("quest_start");
                    NoteClick("quest_cta");
                    BeginStart();
                    break;
                case QuestAction.Submit:
                    NoteClick("quest_submit");
                    NoteClick("quest_cta");
                    BeginSubmit();
                    break;
                case QuestAction.Support:
                    NoteClick("quest_support");
                    Raise(SupportRequested);
                    // The window closes right after raising the event, so the support flow
                    // replaces this dialog.
                    Close();
                    break;
                case QuestAction.SignIn:
                    Raise(SignInRequested);
                    break;
            }
        }

        /// <summary>
        /// Starts participation on a worker thread. The campaign id and token are copied to locals
        /// first, so the worker never reads form fields. Success and failure both return through
        /// OnUi.
        /// </summary>
        private void BeginStart()
        {
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            if (campaign == null || _api == null || _preview)
            {
                return;
            }
            string questId = campaign.Id;
            string token = SafeToken();
            if (string.IsNullOrEmpty(token))
            {
                // Состояние изменилось между отрисовкой и кликом — перерисуем, а не шлём без токена.
                RebuildAll();
                return;
            }
            // An empty note clears any earlier result text while the button shows as busy.
            SetBusy(true, string.Empty);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    QuestSnapshot snapshot = _api.Start(token, questId);
                    AppLog.Write("quest_start ok");
                    OnUi(delegate { ApplyFromServer(snapshot); });
                }
                catch (Exception ex)
                {
                    string note = FailureFor(ex, "quest_start");
                    bool reload = NeedsReload(ex);
                    OnUi(delegate
                    {
                        SetBusy(false, note);
                        // Only 404 and 409 ask the host to reload, because only those mean the
                        // state on screen is out of date.
                        if (reload)
                        {
                            Raise(ReloadRequested);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Checks the fields locally, then sends the values with the current attempt number on a
        /// worker thread. Local errors stop the call and keep the typed text.
        /// </summary>
        private void BeginSubmit()
        {
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            QuestParticipation participation = _snapshot == null ? null : _snapshot.Participation;
            if (campaign == null || participation == null || _api == null || _preview)
            {
                return;
            }

            Dictionary<string, string> values = CollectValues();
            Dictionary<string, string> localErrors = QuestReport.Check(campaign.Fields, values);
            if (localErrors.Count > 0)
            {
                // Проверка до сети: поля не стираются, запрос не уходит.
                AppLog.Write("quest_submit local_invalid fields="
                    + localErrors.Count.ToString(CultureInfo.InvariantCulture));
                ShowFieldErrors(localErrors);
                ShowResult("Проверьте выделенные поля.", Brand.Danger);
                return;
            }
            // Clears highlights from an earlier failed check before the request goes out.
            ShowFieldErrors(null);

            string questId = campaign.Id;
            int attempt = participation.Attempt;
            string token = SafeToken();
            if (string.IsNullOrEmpty(token))
            {
                RebuildAll();
                return;
            }
            SetBusy(true, SendingText);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    QuestSnapshot snapshot = _api.Submit(token, questId, attempt, values);
                    AppLog.Write("quest_submit ok");
                    OnUi(delegate { ApplyFromServer(snapshot); });
                }
                catch (Exception ex)
                {
                    // Ошибка проверки приходит с ошибками полей, остальные — без них.
                    string note = FailureFor(ex, "quest_submit");
                    QuestApiException qex = ex as QuestApiException;
                    Dictionary<string, string> fieldErrors = qex == null ? null : qex.Fields;
                    bool reload = NeedsReload(ex);
                    OnUi(delegate
                    {
                        SetBusy(false, note);
                        // Only QuestApiException carries field errors. For other failures the
                        // existing field state stays and only the note changes.
                        if (fieldErrors != null)
                        {
                            ShowFieldErrors(fieldErrors);
                        }
                        if (reload)
                        {
                            Raise(ReloadRequested);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Значения полей по ключам, без пробелов по краям.
        /// </summary>
        private Dictionary<string, string> CollectValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < _fields.Count && i < _fieldBoxes.Count; i++)
            {
                QuestField field = _fields[i];
                if (field == null || string.IsNullOrEmpty(field.Key))
                {
                    continue;
                }
                values[field.Key] = (_fieldBoxes[i].Text ?? string.Empty).Trim();
            }
            return values;
        }

        /// <summary>
        /// Applies a server reply on the UI thread. It clears the busy flag and result line
        /// directly, because RebuildAll updates the button through SetActionButton. Then it tells
        /// SnapshotChanged subscribers.
        /// </summary>
        private void ApplyFromServer(QuestSnapshot snapshot)
        {
            _busy = false;
            _resultLine.Text = string.Empty;
            _snapshot = snapshot;
            _loadError = null;
            // The draft survives while the participation is still started, for example when a
            // reply comes back unchanged, and is cleared for any other state.
            if (snapshot != null && snapshot.Participation != null
                && snapshot.Participation.State != QuestState.Started)
            {
                _draft.Clear();
            }
            RebuildAll();
            Action<QuestSnapshot> changed = SnapshotChanged;
            if (changed != null)
            {
                changed.Invoke(snapshot);
            }
        }

        /// <summary>
        /// Logs a short code, never the message, and returns user text: QuestApi.FailureText for
        /// quest errors, a session message for HTTP 401, and a generic retry text otherwise.
        /// </summary>
        private static string FailureFor(Exception ex, string logPrefix)
        {
            QuestApiException qex = ex as QuestApiException;
            if (qex != null)
            {
                AppLog.Write(logPrefix + " " + qex.Code);
                return QuestApi.FailureText(qex);
            }
            ApiException api = ex as ApiException;
            if (api != null)
            {
                AppLog.Write(logPrefix + " " + api.Code);
                return api.StatusCode == 401
                    ? "Сессия недействительна. Переподключитесь в главном окне."
                    : "Не получилось, попробуйте позже";
            }
            AppLog.Write(logPrefix + " " + ex.GetType().Name);
            return "Не получилось, попробуйте позже";
        }

        /// <summary>404 и 409 — состояние на экране устарело; остальное не повод перезагружать акцию.</summary>
        private static bool NeedsReload(Exception ex)
        {
            QuestApiException qex = ex as QuestApiException;
            return qex != null && (qex.Status == 404 || qex.Status == 409);
        }

        /// <summary>
        /// Unlike HasSession, this returns the token itself. Exceptions become null, and callers
        /// then rebuild instead of sending.
        /// </summary>
        private string SafeToken()
        {
            if (_token == null)
            {
                return null;
            }
            try
            {
                return _token.Invoke();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Busy notes are muted. A note given when busy ends is a failure, so it shows in the
        /// danger colour; a null or empty note hides the line.
        /// </summary>
        private void SetBusy(bool busy, string note)
        {
            _busy = busy;
            SetActionButton();
            ShowResult(note, busy ? Brand.TextMuted : Brand.Danger);
        }

        private void NoteClick(string slug, int linkNumber)
        {
            NoteClick(slug, linkNumber, null);
        }

        /// <summary>
        /// Increments the persisted count for this slug, except in preview, and then sends the slug
        /// with context to MetricClick. Extras hold the campaign id, revision and state, and
        /// optionally the button index, outcome and click number, never URLs or codes.
        /// </summary>
        private void NoteClick(string slug, int linkNumber, string result)
        {
            int total = 0;
            if (!_preview)
            {
                string list = AppSettings.QuestClicks;
                // QuestClickCounter.Bump updates the stored list through ref and returns the new
                // total, which is written back to settings right away.
                total = QuestClickCounter.Bump(ref list, slug);
                AppSettings.QuestClicks = list;
            }
            Action<string, Dictionary<string, string>> metrics = MetricClick;
            if (metrics == null)
            {
                return;
            }
            QuestCampaign campaign = _snapshot == null ? null : _snapshot.Campaign;
            QuestParticipation participation = _snapshot == null ? null : _snapshot.Participation;
            Dictionary<string, string> extra =
                new Dictionary<string, string>(StringComparer.Ordinal);
            if (campaign != null)
            {
                extra["questId"] = campaign.Id ?? string.Empty;
                extra["rev"] = campaign.Rev.ToString(CultureInfo.InvariantCulture);
            }
            if (participation != null)
            {
                extra["state"] = QuestApi.StateWire(participation.State);
            }
            if (linkNumber > 0)
            {
                // i — номер кнопки, без адреса.
                extra["i"] = linkNumber.ToString(CultureInfo.InvariantCulture);
            }
            if (result != null)
            {
                // Только исход, без кода и адреса.
                extra["result"] = result;
            }
            if (total > 0)
            {
                // n — порядковый номер этого клика.
                extra["n"] = total.ToString(CultureInfo.InvariantCulture);
            }
            metrics.Invoke(slug, extra);
        }

        private void NoteClick(string slug)
        {
            NoteClick(slug, 0);
        }

        /// <summary>
        /// Any status change goes through a full layout, because the line's height depends on the
        /// wrapped text and pushes the card height.
        /// </summary>
        private void ShowResult(string text, Color color)
        {
            _resultLine.ForeColor = color;
            _resultLine.Text = text ?? string.Empty;
            LayoutContent();
        }

        /// <summary>
        /// Returns the value unscaled until the window handle exists. That is why OnLoad rebuilds
        /// once the handle is in place.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Measures the wrapped height of the label's text, but never less than 16 units.
        /// </summary>
        private int LineHeight(Label label, Font font, int width)
        {
            return Math.Max(S(16), ContentView.MeasureTextFor(this, label.Text, font, width));
        }

        /// <summary>
        /// Stacks the card's contents from the top: content view, copy buttons, link buttons,
        /// fields, action button, result line. It then places the friends panel above the card and
        /// fits the window. Example at 96 DPI with a 200-high view and only a normal button: the
        /// button spans 234–272, the card is 294 high, and the window asks for 44+326+2 = 372.
        /// </summary>
        private void LayoutContent()
        {
            if (_view == null)
            {
                return;
            }

            int innerWidth = S(InnerWidth());
            _view.Width = innerWidth;
            int viewHeight = _view.Measure(innerWidth);
            _view.Height = viewHeight;
            _view.Visible = viewHeight > 0;

            int cursor = S(CardInset) + viewHeight;

            for (int i = 0; i < _copyButtons.Count; i++)
            {
                // The first button in a group sits 12 units below the content above it. Later
                // buttons are spaced by 10.
                cursor += i == 0 ? S(12) : S(LargeCtaExtra);
                _copyButtons[i].Bounds = new Rectangle(S(CardInset), cursor, innerWidth, S(38));
                cursor += S(38);
                Label host = _copyHosts[i];
                bool hasHost = host.Text.Length > 0;
                host.Visible = hasHost;
                if (hasHost)
                {
                    int h = LineHeight(host, Brand.FontCaption, innerWidth);
                    host.SetBounds(S(CardInset), cursor + S(3), innerWidth, h);
                    cursor += S(3) + h;
                }
            }

            for (int i = 0; i < _linkButtons.Count; i++)
            {
                cursor += i == 0 ? S(12) : S(LargeCtaExtra);
                _linkButtons[i].Bounds = new Rectangle(S(CardInset), cursor, innerWidth, S(38));
                cursor += S(38);
                Label host = _linkHosts[i];
                bool hasHost = host.Text.Length > 0;
                host.Visible = hasHost;
                if (hasHost)
                {
                    int h = LineHeight(host, Brand.FontCaption, innerWidth);
                    host.SetBounds(S(CardInset), cursor + S(3), innerWidth, h);
                    cursor += S(3) + h;
                }
            }

            for (int i = 0; i < _fieldBoxes.Count; i++)
            {
                cursor += S(12);
                int labelH = LineHeight(_fieldLabels[i], Brand.FontSmall, innerWidth);
                _fieldLabels[i].SetBounds(S(CardInset), cursor, innerWidth, labelH);
                cursor += labelH + S(4);
                // The frame keeps the height BuildFields gave it, and only its position changes
                // here.
                _fieldFrames[i].SetBounds(S(CardInset), cursor, innerWidth, _fieldFrames[i].Height);
                cursor += _fieldFrames[i].Height;
                Label hint = _fieldErrors[i];
                bool hasHint = hint.Text.Length > 0;
                hint.Visible = hasHint;
                if (hasHint)
                {
                    int hintH = LineHeight(hint, Brand.FontCaption, innerWidth);
                    hint.SetBounds(S(CardInset), cursor + S(3), innerWidth, hintH);
                    cursor += S(3) + hintH;
                }
            }

            if (_actionButton.Visible)
            {
                cursor += S(12);
                int buttonH = S(_ctaLarge ? 48 : 38);
                _actionButton.Bounds = new Rectangle(S(CardInset), cursor, innerWidth, buttonH);
                cursor += buttonH;
            }

            bool hasResult = _resultLine.Text.Length > 0;
            _resultLine.Visible = hasResult;
            if (hasResult)
            {
                // Высота по фактическому (перенесённому) тексту: длинный ответ сервера иначе обрезался бы.
                int resultH = Math.Max(S(18), ContentView.MeasureTextFor(this, _resultLine.Text, Brand.FontSmall,
                    innerWidth));
                _resultLine.SetBounds(S(CardInset), cursor + S(LargeCtaExtra), innerWidth, resultH);
                cursor += S(LargeCtaExtra) + resultH;
            }

            // The card height closes the stack with the same 22-unit inset used at the top.
            _card.Height = cursor + S(CardInset);

            int pos = S(Pad);
            if (_friendsMode != null && _friends != null)
            {
                // Раздел приглашений ставится с учётом тени карточки, карточка — под ним.
                int shadow = _card.ShadowSpread;
                int friendsWidth = S(CardWidth());
                _friends.SetBounds(S(Pad) + shadow, S(Pad) + shadow, friendsWidth - shadow * 2, _friends.Height);
                int friendsH = _friends.Arrange(friendsWidth - shadow * 2);
                _friends.Height = friendsH;
                // This simplifies to 2×Pad + panel height. For example, Pad 16 and a 300-high
                // panel put the card at y 332.
                pos = S(Pad) + shadow + friendsH + S(Pad) - shadow;
            }
            bool showCard = _friendsMode != FriendsMode.Native;
            _card.Visible = showCard;
            _card.SetBounds(S(Pad), pos, S(CardWidth()), _card.Height);
            // In Native mode the card is hidden, and content ends at the panel's bottom plus the
            // shadow and padding. That mode always has a panel, since ApplyFriendsModel creates
            // one for any non-null mode.
            int contentHeight = showCard ? pos + _card.Height + S(Pad) : _friends.Bottom + _card.ShadowSpread + S(Pad);
            _scroll.SetContentHeight(contentHeight);

            int wanted = S(44) + contentHeight + Padding.Vertical;
            // The width stays fixed, and the height follows the content up to MaxWindowHeight.
            // Taller content scrolls inside the ScrollHost.
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, wanted));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Rebuilding here, now that the handle exists, redoes every size through S() with real
            // DPI scaling.
            RebuildAll();
            // Предпросмотр с «-end»: после показа окна прокручиваем список до конца.
            if (_preview && _previewScrollEnd)
            {
                // The 400 ms delay lets the first layout settle. The very large negative wheel
                // delta scrolls as far down as the host allows.
                Timer timer = new Timer { Interval = 400 };
                timer.Tick += delegate
                {
                    timer.Stop();
                    timer.Dispose();
                    if (!IsDisposed)
                    {
                        _scroll.ScrollByWheel(-120000);
                    }
                };
                timer.Start();
            }
        }

        /// <summary>
        /// The copy timers belong to the form and are disposed here. Their Tick handlers also check
        /// IsDisposed before touching anything.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_linkCopiedTimer != null)
                {
                    _linkCopiedTimer.Dispose();
                    _linkCopiedTimer = null;
                }
                if (_codeCopiedTimer != null)
                {
                    _codeCopiedTimer.Dispose();
                    _codeCopiedTimer = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wheel input over the scroll area goes to the ScrollHost. Only input the host does not
        /// use reaches the base handler.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets Escape close the dialog even when a text box has focus.
            // SuppressKeyPress keeps the key from reaching that control.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        /// <summary>
        /// Draws a 1-pixel border when the form is top-level, mixing the border colour 35% toward
        /// the faint text colour. The 1-pixel Padding keeps docked children from covering it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Marshals worker results to the UI thread. Calls after disposal or before the handle
        /// exists are dropped, and BeginInvoke failures from a window that is closing are swallowed
        /// on purpose.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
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
        /// Events are raised with this form as the sender and empty arguments. A missing subscriber
        /// is a no-op.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The block factories fix the kind and a shared Id per kind. Tone is passed as a string
        /// such as "muted", "info", "warn" or "danger", or null for the default.
        /// </summary>
        private static ContentBlock Title(string text, int level)
        {
            return new ContentBlock { Kind = ContentBlockKind.Title, Id = "quest.title", Level = level, Text = text };
        }

        private static ContentBlock Paragraph(string text, string tone)
        {
            return new ContentBlock { Kind = ContentBlockKind.Text, Id = "quest.text", Text = text, Tone = tone };
        }

        private static ContentBlock Callout(string text, string tone)
        {
            return new ContentBlock { Kind = ContentBlockKind.Callout, Id = "quest.callout", Text = text, Tone = tone };
        }

        /// <summary>
        /// Builds a fixed-size caption on the card's white background. UseMnemonic is off, so an
        /// ampersand in server text shows literally instead of turning into an access key.
        /// </summary>
        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, ContentAlignment align)
        {
            return new Label
            {
                Text = text ?? string.Empty,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = align,
                UseMnemonic = false,
            };
        }

        /// <summary>
        /// None hides the action button. Each other value matches one label in SetActionButton and
        /// one branch in OnActionClick.
        /// </summary>
        private enum QuestAction
        {
            None,
            Retry,
            Start,
            Submit,
            Support,
            SignIn
        }
    }
}
