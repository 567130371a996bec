/*
 * Shows a borderless window for managing which sites skip the VPN: a server-supplied list with its
 * own switch, the user's own list with an enable switch, preset chips, an add dialog and a list
 * whose rows can be removed. Every user edit goes through Apply. Apply swaps in a new BypassRules
 * value, saves it through BypassStore (except in preview), sets the status line, redraws through
 * RefreshAll and then raises RulesChanged. RefreshAll copies _rules into the controls and ends in
 * LayoutContent, which stacks the blocks with a running y offset and sizes the window to fit.
 * Switch states written by code are wrapped in _suspendToggle so they are not taken for clicks,
 * and the reconnect hint shows while VpnConnected is set and the rules on screen differ from
 * _appliedRules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Bypass;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>Окно списка сайтов, которые открываются напрямую, мимо VPN.</summary>
    public sealed class BypassForm : Form
    {
        /// <summary>
        /// Design width of the client area at 96 DPI. Build derives card widths from it unscaled,
        /// and LayoutContent passes it through S.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int SurfaceInset = 6;
        /// <summary>
        /// Gap between the list card's border and its inner ScrollHost on each side. It is
        /// subtracted twice wherever the viewport size is worked out.
        /// </summary>
        private const int ListEdge = 7;
        /// <summary>
        /// Cap on the list card's height. Longer lists scroll inside _listScroll rather than
        /// growing the window.
        /// </summary>
        private const int ListMaxHeight = 218;
        /// <summary>
        /// Fixed list card height used while the rules hold no sites, so the empty label has room.
        /// </summary>
        private const int ListEmptyHeight = 116;
        private const int ChipHeight = 30;
        private const int ChipGap = 8;
        /// <summary>
        /// Starting height of both top cards, and the server card's height whenever there is no
        /// domains text. The empty label reuses it as its height.
        /// </summary>
        private const int ServerCardBaseHeight = 102;
        private const string EnableNoteText =
            "Перечисленные ниже сайты открываются напрямую, остальное — через VPN.\n" +
            "Обход работает по сайтам: правил для отдельных программ здесь нет.";
        private const string ServerNoteOnText =
            "Банки, госуслуги и платежи открываются напрямую — иначе они не пускают из-за рубежа.";
        private const string ServerNoteOffText = "Выключен: эти сайты идут через VPN, как и всё остальное.";
        private const string ServerNoteNoneText =
            "Список ещё не получен — появится после выхода в сеть.\n" +
            "Обновляется сам, без вашего участия.";
        private const string FullTunnelNoteText =
            "Сейчас не действует: подключение поднято без прямого выхода мимо VPN.\n" +
            "Переподключитесь — проверим снова.";
        /// <summary>
        /// Leads the final line of ServerDomainsText, the one listing the server list's keep
        /// entries.
        /// </summary>
        internal const string KeepLinePrefix = "Через VPN всё равно: ";

        /// <summary>
        /// True only for forms made by CreateForPreview. Apply then skips BypassStore.Save and
        /// treats the change as saved.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// Null when no server list was passed in. RefreshServerCard then shows the "not received
        /// yet" note and hides the domains label.
        /// </summary>
        private readonly BypassList _serverList;
        /// <summary>
        /// Current rules as shown on screen. Apply replaces the whole value with the result of a
        /// With... call instead of editing the old one.
        /// </summary>
        private BypassRules _rules;
        /// <summary>
        /// Baseline for the reconnect hint. RefreshAll shows _reconnectCard only while VpnConnected
        /// is true and _rules no longer equals this value.
        /// </summary>
        private BypassRules _appliedRules;

        private ScrollHost _scroll;
        private Panel _content;

        private Card _serverCard;
        private Label _serverTitle;
        private Label _serverNote;
        private Label _serverDomains;
        private ToggleSwitch _serverToggle;

        private Card _enableCard;
        private Label _enableTitle;
        private Label _enableNote;
        private ToggleSwitch _toggle;

        private Card _reconnectCard;
        private Label _presetsLabel;
        private FlatButton _addButton;
        private Label _countLabel;
        private Card _listCard;
        private ScrollHost _listScroll;
        private SiteListView _list;
        private Label _emptyLabel;
        private Label _statusLabel;

        /// <summary>
        /// Raised while code sets a ToggleSwitch's Checked. Without it the CheckedChanged handlers
        /// would call Apply, save again and re-enter RefreshAll.
        /// </summary>
        private bool _suspendToggle;
        /// <summary>
        /// Set by RefreshAll and read by LayoutContent, which reserves vertical space for the
        /// reconnect card only when it is true.
        /// </summary>
        private bool _showReconnect;

        /// <summary>
        /// Loads the saved rules from BypassStore, with the VPN treated as disconnected and no
        /// server list.
        /// </summary>
        public BypassForm()
            : this(false, null, false, null)
        {
        }

        /// <summary>
        /// Reads server.Current once, here. A null store gives the same "no list" state as the
        /// parameterless constructor.
        /// </summary>
        public BypassForm(BypassListStore server)
            : this(false, null, false, server == null ? null : server.Current)
        {
        }

        /// <summary>
        /// Fields are set before Build because Build ends in RefreshAll, which reads _rules,
        /// _serverList and VpnConnected. Dpi.ApplyDesignScale runs last so it scales controls that
        /// already exist.
        /// </summary>
        private BypassForm(bool preview, BypassRules rules, bool connected, BypassList serverList)
        {
            _preview = preview;
            _serverList = serverList;
            _rules = rules ?? BypassStore.Load();
            // Both fields point at the same value, so the reconnect card starts hidden until the
            // first edit changes _rules.
            _appliedRules = _rules;
            VpnConnected = connected;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>VPN сейчас подключён.</summary>
        public bool VpnConnected { get; set; }

        /// <summary>Подключение подняли без прямого выхода: тумблеры не действуют.</summary>
        public bool FullTunnelUnbound { get; set; }

        /// <summary>Текущее состояние списка, как сейчас на экране.</summary>
        public BypassRules Rules
        {
            get { return _rules; }
        }

        /// <summary>Вызывается, когда пользователь меняет список.</summary>
        public Action<BypassRules> RulesChanged;

        /// <summary>
        /// One chip per entry of BypassRules.Presets, in that order. The chip's Text is the preset
        /// title, which PresetById uses to map the chip back to its preset.
        /// </summary>
        private readonly List<ChipButton> _chips = new List<ChipButton>();

        /// <summary>
        /// Builds a demo form from a scenario name, compared case-insensitively: "empty", "warn",
        /// "server-off", "server-none" and "full" each change one aspect. Any other value gives a
        /// connected form with preset and extra sites. Nothing is saved because the form is created
        /// with preview set.
        /// </summary>
        internal static BypassForm CreateForPreview(string demo)
        {
            // Sites of the second preset plus two more domains, so the chip for that preset shows
            // as applied.
            var added = new List<string>(BypassRules.Presets[1].Sites);
            added.Add("sberbank.ru");
            added.Add("tinkoff.ru");
            bool empty = string.Equals(demo, "empty", StringComparison.OrdinalIgnoreCase);
            bool warn = string.Equals(demo, "warn", StringComparison.OrdinalIgnoreCase);
            bool serverOff = string.Equals(demo, "server-off", StringComparison.OrdinalIgnoreCase);
            bool serverNone = string.Equals(demo, "server-none", StringComparison.OrdinalIgnoreCase);
            // "warn" builds non-empty rules with Enabled false. RefreshAll styles that state as a
            // grey warning card.
            var rules = empty ? BypassRules.Default : new BypassRules(!warn, added);
            if (serverOff) rules = rules.WithServerEnabled(false);
            var list = serverNone ? null : BypassList.Parse(PreviewServerBodyJson);
            // The VPN counts as connected in every scenario except "empty", so the empty demo
            // never shows the reconnect card.
            var form = new BypassForm(true, rules, !empty, list);
            // FullTunnelUnbound is set only after the constructor's RefreshAll has run, which is
            // one reason for the RefreshAll call below.
            form.FullTunnelUnbound = string.Equals(demo, "full", StringComparison.OrdinalIgnoreCase);
            if (form.VpnConnected)
            {
                // Setting the baseline to Empty makes any non-empty rules differ from it, which
                // brings up the reconnect card. The status line gets a sample message.
                form._appliedRules = BypassRules.Empty;
                form._statusLabel.Text = AddedText(2);
                form._statusLabel.ForeColor = Brand.TextMuted;
            }
            form.RefreshAll();
            return form;
        }

        /// <summary>Пример ответа сервера со списком для превью.</summary>
        internal const string PreviewServerBodyJson =
            "{\"listVersion\":\"342f7b3aa771\",\"ttlSeconds\":21600,\"categories\":[\"bank\",\"gov\",\"payment\",\"service\",\"game\",\"shop\",\"telecom\",\"media\",\"other\"],\"entries\":[{\"domain\":\"sberbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"tbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"alfabank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"vtb.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"gazprombank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"raiffeisen.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"psbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"sovcombank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},{\"domain\":\"gosuslugi.ru\",\"match\":\"suffix\",\"category\":\"gov\"},{\"domain\":\"nalog.gov.ru\",\"match\":\"suffix\",\"category\":\"gov\"},{\"domain\":\"mos.ru\",\"match\":\"suffix\",\"category\":\"gov\"},{\"domain\":\"sfr.gov.ru\",\"match\":\"suffix\",\"category\":\"gov\"},{\"domain\":\"rosreestr.gov.ru\",\"match\":\"exact\",\"category\":\"gov\"},{\"domain\":\"nspk.ru\",\"match\":\"suffix\",\"category\":\"payment\"},{\"domain\":\"yoomoney.ru\",\"match\":\"suffix\",\"category\":\"payment\"},{\"domain\":\"mironline.ru\",\"match\":\"suffix\",\"category\":\"payment\"},{\"domain\":\"cydatra.ru\",\"match\":\"suffix\",\"category\":\"service\"},{\"domain\":\"tunnel-service.example\",\"match\":\"suffix\",\"category\":\"service\"},{\"domain\":\"mts.ru\",\"match\":\"suffix\",\"category\":\"telecom\"},{\"domain\":\"beeline.ru\",\"match\":\"suffix\",\"category\":\"telecom\"},{\"domain\":\"wildberries.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"ozon.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"avito.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"dns-shop.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"mvideo.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"citilink.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"eldorado.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"lamoda.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"megamarket.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"market.yandex.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"petrovich.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"leroymerlin.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"vseinstrumenti.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"sportmaster.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"detmir.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"letu.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"goldapple.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"rivegauche.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"ulybkaradugi.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"magnit.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"pyaterochka.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"perekrestok.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"lenta.com\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"auchan.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"metro-cc.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"vkusvill.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"samokat.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"sbermarket.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"delivery-club.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"dodopizza.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"kfc.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"burgerking.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"aliexpress.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"joom.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"kazanexpress.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"onlinetrade.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"technopark.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"holodilnik.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"regard.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"svyaznoy.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"cdek.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"boxberry.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"pochta.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"sdek.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"pickpoint.ru\",\"match\":\"suffix\",\"category\":\"shop\"},{\"domain\":\"steampowered.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"steamcontent.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"steamstatic.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"epicgames.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"gog.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"battle.net\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"blizzard.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"riotgames.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"ea.com\",\"match\":\"suffix\",\"category\":\"game\"},{\"domain\":\"rutube.ru\",\"match\":\"suffix\",\"category\":\"media\"},{\"domain\":\"kinopoisk.ru\",\"match\":\"suffix\",\"category\":\"media\"},{\"domain\":\"2gis.ru\",\"match\":\"suffix\",\"category\":\"other\"}],\"apps\":[{\"name\":\"steam.exe\",\"category\":\"game\",\"enabled\":true},{\"name\":\"epicgameslauncher.exe\",\"category\":\"game\",\"enabled\":true}],\"keep\":[{\"domain\":\"store.steampowered.com\",\"match\":\"suffix\"},{\"domain\":\"steamcommunity.com\",\"match\":\"suffix\"}]}";

        /// <summary>
        /// Creates every control once. Tops are left at 0 here; LayoutContent assigns the real
        /// vertical positions each time RefreshAll runs.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — в обход VPN";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            // With no system frame, the TitleBar provides closing and OnPaint draws the outline.
            // Padding of 1 keeps docked children off that one-pixel border.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // Lets OnKeyDown see Escape even when a child control has focus.
            KeyPreview = true;
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            var bar = new TitleBar { Text = "В обход VPN", ShowMinimize = false };
            bar.CloseRequested += delegate { Close(); };
            Controls.Add(bar);

            // Widths at 96 DPI: inner = 600 - 2 = 598, cardWidth = 598 - 32 = 566, innerWidth =
            // 566 - 44 = 522, and railWidth = 598 - 44 = 554 for rows outside cards.
            int inner = WindowWidth - Padding.Horizontal;
            int cardWidth = inner - 2 * Pad;
            int innerWidth = cardWidth - 2 * CardInset;
            int railWidth = inner - 2 * CardInset;

            // These calls only create controls. Their on-screen order comes from LayoutContent,
            // not from the order here.
            BuildServerCard(cardWidth, innerWidth);
            BuildEnableCard(cardWidth, innerWidth);
            BuildReconnectCard(cardWidth, innerWidth);
            BuildPresets(railWidth);
            BuildAddRow(railWidth);
            BuildList(cardWidth);
            BuildStatus(railWidth);
            // Runs before a handle exists, so S returns design values here. OnLoad repeats the
            // refresh once scaling applies.
            RefreshAll();
        }

        /// <summary>
        /// The switch sits 46 px in from the card's inner right edge. The title stops a further 16
        /// px before it, giving labelWidth = 522 - 62 = 460 at design size.
        /// </summary>
        private void BuildServerCard(int cardWidth, int innerWidth)
        {
            _serverCard = new Card
            {
                Name = "serverCard",
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = ServerCardBaseHeight,
            };
            _content.Controls.Add(_serverCard);

            _serverToggle = new ToggleSwitch
            {
                Name = "serverToggle",
                Location = new Point(CardInset + innerWidth - 46, 20),
                BackColor = Color.White,
            };
            _serverToggle.CheckedChanged += delegate { OnServerToggleChanged(); };
            _serverCard.Controls.Add(_serverToggle);

            int labelWidth = innerWidth - 46 - 16;
            _serverTitle = Caption("Список Cydatra",
                new Rectangle(CardInset, CardInset, labelWidth, CardInset),
                Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _serverTitle.Cursor = Cursors.Hand;
            // Clicking the title flips the switch only while it is enabled. The flip raises
            // CheckedChanged and so reaches Apply like a direct click.
            _serverTitle.Click += delegate { if (_serverToggle.Enabled) _serverToggle.Checked = !_serverToggle.Checked; };
            _serverCard.Controls.Add(_serverTitle);

            _serverNote = Caption(string.Empty, new Rectangle(CardInset, 48, innerWidth, 34),
                Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopLeft);
            _serverNote.Name = "serverNote";
            _serverCard.Controls.Add(_serverNote);

            // Starts with zero height. RefreshServerCard measures the wrapped text and then sets
            // both this label's height and the card's height.
            _serverDomains = Caption(string.Empty, new Rectangle(CardInset, 86, innerWidth, 0),
                Brand.FontSmall, Brand.Text, Color.White, ContentAlignment.TopLeft);
            _serverDomains.Name = "serverDomains";
            _serverCard.Controls.Add(_serverDomains);
        }

        /// <summary>
        /// Uses the same geometry as the server card, so the two switches and titles line up.
        /// </summary>
        private void BuildEnableCard(int cardWidth, int innerWidth)
        {
            _enableCard = new Card
            {
                Name = "ownCard",
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = ServerCardBaseHeight,
            };
            _content.Controls.Add(_enableCard);

            _toggle = new ToggleSwitch
            {
                Location = new Point(CardInset + innerWidth - 46, 20),
                BackColor = Color.White,
            };
            _toggle.CheckedChanged += delegate { OnToggleChanged(); };
            _enableCard.Controls.Add(_toggle);

            int labelWidth = innerWidth - 46 - 16;
            _enableTitle = Caption("Свои сайты",
                new Rectangle(CardInset, CardInset, labelWidth, CardInset),
                Brand.FontHeading, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
            _enableTitle.Cursor = Cursors.Hand;
            _enableTitle.Click += delegate { if (_toggle.Enabled) _toggle.Checked = !_toggle.Checked; };
            _enableCard.Controls.Add(_enableTitle);

            _enableNote = Caption(EnableNoteText, new Rectangle(CardInset, 48, innerWidth, 34),
                Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.TopLeft);
            _enableCard.Controls.Add(_enableNote);
        }

        /// <summary>
        /// A flat, shadowless strip that starts hidden. Its Visible flag and its slot in
        /// LayoutContent both follow _showReconnect.
        /// </summary>
        private void BuildReconnectCard(int cardWidth, int innerWidth)
        {
            _reconnectCard = new Card
            {
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = 46,
                SurfaceColor = Brand.Neutral,
                BorderColor = Brand.BorderStrong,
                ShowShadow = false,
                ShadowSpread = 0,
                Visible = false,
            };
            _content.Controls.Add(_reconnectCard);
            _reconnectCard.Controls.Add(Caption("Изменения применятся после переподключения.",
                new Rectangle(CardInset, 0, innerWidth, 46),
                Brand.FontSmall, Brand.TextMuted, Brand.Neutral, ContentAlignment.MiddleLeft));
        }

        /// <summary>
        /// The small-caps heading is followed by one chip per preset. LayoutContent wraps the chips
        /// into rows.
        /// </summary>
        private void BuildPresets(int railWidth)
        {
            _presetsLabel = Caption("ГОТОВЫЕ НАБОРЫ",
                new Rectangle(CardInset, 0, railWidth, 16),
                Brand.FontCaption, Brand.TextSubtle, Brand.Bg, ContentAlignment.MiddleLeft);
            _content.Controls.Add(_presetsLabel);

            foreach (BypassPreset preset in BypassRules.Presets)
            {
                // A per-iteration copy, so each Click handler toggles its own preset whatever the
                // language's foreach capture rules.
                BypassPreset captured = preset;
                var chip = new ChipButton { Text = preset.Title, Height = ChipHeight, BackColor = Brand.Bg };
                // Each chip's width comes from its text, so chips differ in width and the wrap
                // test in LayoutContent matters.
                chip.Width = chip.PreferredChipWidth;
                chip.Click += delegate { TogglePreset(captured); };
                _chips.Add(chip);
                _content.Controls.Add(chip);
            }
        }

        /// <summary>
        /// The button sits at the left and the count label spans the whole rail, right-aligned, so
        /// both share one row and one Top.
        /// </summary>
        private void BuildAddRow(int railWidth)
        {
            _addButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = "Добавить",
                Size = new Size(122, 36),
                Location = new Point(CardInset, 0),
                BackColor = Brand.Bg,
            };
            _addButton.Click += delegate { OpenAddDialog(); };
            _content.Controls.Add(_addButton);

            _countLabel = Caption(string.Empty, new Rectangle(CardInset, 0, railWidth, 36),
                Brand.FontSmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleRight);
            _content.Controls.Add(_countLabel);
        }

        /// <summary>
        /// The viewport is 566 - 14 = 552 by 218 - 14 = 204 at design size. The empty label and the
        /// scroll host share the card, and RefreshAll shows exactly one of them.
        /// </summary>
        private void BuildList(int cardWidth)
        {
            _listCard = new Card
            {
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = ListMaxHeight,
                ShowShadow = false,
                CornerRadius = 14,
                BorderColor = Brand.BorderStrong,
            };
            _content.Controls.Add(_listCard);

            int viewportWidth = cardWidth - 2 * ListEdge;
            int viewportHeight = ListMaxHeight - 2 * ListEdge;
            _listScroll = new ScrollHost
            {
                BackColor = Brand.Surface,
                Bounds = new Rectangle(ListEdge, ListEdge, viewportWidth, viewportHeight),
            };
            _listCard.Controls.Add(_listScroll);

            _list = new SiteListView { BackColor = Brand.Surface, Top = 0, Left = 0 };
            _list.RemoveRequested += OnRemoveSite;
            _listScroll.Content.Controls.Add(_list);

            _emptyLabel = Caption(
                "Список пуст." + Environment.NewLine + "Добавьте сайт банка или госуслуг — или возьмите готовый набор.",
                new Rectangle(13, ListEdge, cardWidth - 26, ServerCardBaseHeight),
                Brand.FontBody, Brand.TextMuted, Brand.Surface, ContentAlignment.MiddleCenter);
            _listCard.Controls.Add(_emptyLabel);
        }

        private void BuildStatus(int railWidth)
        {
            _statusLabel = Caption(string.Empty, new Rectangle(CardInset, 0, railWidth, 18),
                Brand.FontSmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _content.Controls.Add(_statusLabel);
        }

        /// <summary>
        /// Before the handle exists, controls are still at design size, so values pass through
        /// unscaled. Afterwards they are scaled with Dpi.Scale to match the controls.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Walks a running y down the page. Control heights are read as already scaled, while
        /// constants go through S, so the sum stays consistent at any DPI.
        /// </summary>
        private void LayoutContent()
        {
            int railWidth = S(WindowWidth) - Padding.Horizontal - S(CardInset) * 2;
            int y = S(Pad);

            _serverCard.Top = y;
            // Adds 2 px past the card's own height, then a 12 px gap before the next card.
            y += _serverCard.Height + S(2) + S(12);

            _enableCard.Top = y;
            y += _enableCard.Height + S(2);

            y += S(12);
            if (_showReconnect)
            {
                _reconnectCard.Top = y;
                y += _reconnectCard.Height + S(12);
            }

            _presetsLabel.Top = y;
            y += _presetsLabel.Height + S(6);

            int chipX = S(CardInset);
            int chipRight = S(CardInset) + railWidth;
            // Flow layout: a chip moves to a new row when it would cross chipRight. The first chip
            // is never wrapped, even if it is wider than the rail. At design size the rail runs
            // from x = 22 to 576, so with chipX = 500 a 90 px chip (590 > 576) starts a new row 38
            // px lower.
            for (int i = 0; i < _chips.Count; i++)
            {
                ChipButton chip = _chips[i];
                if (i > 0 && chipX + chip.Width > chipRight)
                {
                    chipX = S(CardInset);
                    y += S(ChipHeight + ChipGap);
                }
                chip.Location = new Point(chipX, y);
                chipX += chip.Width + S(ChipGap);
            }
            // Steps past the last chip row plus 14 px, not the ChipGap used between rows.
            y += S(ChipHeight + 14);

            _addButton.Top = y;
            _countLabel.Top = y;
            y += _addButton.Height + S(10);

            // Empty rules give 116. Otherwise the card fits the list plus 14 of edge, up to 218: a
            // 120 px list gives 134, and a 400 px list gives 218 with the rest scrolling inside.
            int listCardHeight = _rules.IsEmpty
                ? S(ListEmptyHeight)
                : Math.Min(S(ListMaxHeight), _list.Height + S(ListEdge) * 2);
            _listCard.Height = listCardHeight;
            _listScroll.Height = listCardHeight - S(ListEdge) * 2;
            // Keeps the inner scroll range equal to the list's full height after the viewport
            // height changes.
            _listScroll.SetContentHeight(_list.Height);
            _listCard.Top = y;
            y += listCardHeight + S(8);

            _statusLabel.Top = y;
            y += _statusLabel.Height + S(16);

            _scroll.SetContentHeight(y);
            // The window height is the content height plus 44 scaled pixels plus the vertical
            // padding. The width is always the scaled design width.
            ClientSize = new Size(S(WindowWidth), S(44) + y + Padding.Vertical);
        }

        /// <summary>
        /// Order matters: the server card is refreshed first because its height can change, then
        /// switches, styles, chips and list are updated. LayoutContent runs last because it reads
        /// the heights these steps set.
        /// </summary>
        private void RefreshAll()
        {
            RefreshServerCard();

            // Warning state: the own list has sites but is switched off, and no full-tunnel note
            // is shown instead. For example, Enabled false with three sites gives the grey card
            // and the "saved but not in effect" text.
            bool warn = !_rules.Enabled && !_rules.IsEmpty && !FullTunnelUnbound;
            _suspendToggle = true;
            _toggle.Checked = _rules.Enabled;
            // Both switches are always left enabled here, even when FullTunnelUnbound is set.
            _toggle.Enabled = true;
            _suspendToggle = false;

            Color back = warn ? Brand.Neutral : Brand.Surface;
            _enableCard.SurfaceColor = back;
            _enableCard.BorderColor = warn ? Brand.BorderStrong : Brand.Border;
            _enableTitle.BackColor = back;
            _enableNote.BackColor = back;
            _toggle.BackColor = back;
            _enableTitle.ForeColor = Brand.Text;
            _enableNote.ForeColor = Brand.TextMuted;
            _enableNote.Text = warn
                ? "Список сохранён, но сейчас не действует: весь трафик идёт через VPN."
                : (FullTunnelUnbound ? FullTunnelNoteText : EnableNoteText);
            _enableCard.Invalidate();

            foreach (ChipButton chip in _chips)
            {
                // A chip counts as applied only when every site of its preset is in the rules.
                // Sites added by hand that match a preset count too.
                BypassPreset preset = PresetById(chip.Text);
                chip.Applied = _rules.ContainsAll(preset.Sites);
            }

            // The width is set before SetItems, and the scroll range is updated from the list
            // height afterwards. Every refresh, including one after a single removal, scrolls the
            // list back to the top.
            _list.Width = _listScroll.ViewportWidth;
            _list.SetItems(_rules.Sites);
            _listScroll.ScrollToTop();
            _listScroll.SetContentHeight(_list.Height);
            _emptyLabel.Visible = _rules.IsEmpty;
            _listScroll.Visible = !_rules.IsEmpty;
            // The count uses invariant-culture digits and is blank while the list is empty.
            _countLabel.Text = _rules.IsEmpty ? string.Empty : "Сайтов в списке: " + _rules.Sites.Count.ToString(CultureInfo.InvariantCulture);

            _showReconnect = VpnConnected && !_rules.Equals(_appliedRules);
            _reconnectCard.Visible = _showReconnect;
            LayoutContent();
        }

        /// <summary>
        /// Chooses the note in priority order: the full-tunnel text, then the "no list yet" text,
        /// then a version and count line followed by the on or off text for the server switch.
        /// </summary>
        private void RefreshServerCard()
        {
            _suspendToggle = true;
            _serverToggle.Checked = _rules.ServerEnabled;
            _serverToggle.Enabled = true;
            _suspendToggle = false;

            bool hasList = _serverList != null;
            string note;
            if (FullTunnelUnbound) note = FullTunnelNoteText;
            else if (!hasList) note = ServerNoteNoneText;
            else note = "Версия " + BypassList.ShortVersion(_serverList.ListVersion) + " · "
                + BypassList.CountLine(_serverList.Sites.Count) + "\n"
                + (_rules.ServerEnabled ? ServerNoteOnText : ServerNoteOffText);
            _serverNote.Text = note;

            string domains = hasList ? ServerDomainsText(_serverList) : string.Empty;
            _serverDomains.Text = domains;
            _serverDomains.Visible = domains.Length > 0;
            // Domains are drawn muted when the server list is switched off or the tunnel has no
            // direct route.
            _serverDomains.ForeColor = _rules.ServerEnabled && !FullTunnelUnbound ? Brand.Text : Brand.TextMuted;

            if (domains.Length > 0)
            {
                // Measures the wrapped text at the label's current width with unlimited height.
                // Math.Max keeps the width at least 1. For example, Top 86 and a measured 60 give
                // a 62 px label and a 86 + 62 + 22 = 170 px card at design size.
                Size measured = TextRenderer.MeasureText(domains, _serverDomains.Font,
                    new Size(Math.Max(1, _serverDomains.Width), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                _serverDomains.Height = measured.Height + S(2);
                _serverCard.Height = _serverDomains.Top + _serverDomains.Height + S(CardInset);
            }
            else
            {
                _serverCard.Height = S(ServerCardBaseHeight);
            }
            _serverCard.Invalidate();
        }

        /// <summary>Категории в порядке набора, потом «через VPN всё равно».</summary>
        internal static string ServerDomainsText(BypassList list)
        {
            if (list == null) return string.Empty;
            var lines = new List<string>();
            foreach (KeyValuePair<string, IList<string>> category in list.SitesByCategory())
                lines.Add(BypassList.CategoryLine(category.Key, category.Value));
            if (list.Keep.Count > 0)
                lines.Add(KeepLinePrefix + string.Join(", ", ToArray(list.Keep)));
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Copies the IList into a new array for the string.Join overload that takes string[].
        /// </summary>
        private static string[] ToArray(IList<string> items)
        {
            var result = new string[items.Count];
            items.CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Matches on exact ordinal title. If no title matches, the first preset is returned
        /// instead of null, so callers never get null.
        /// </summary>
        private static BypassPreset PresetById(string title)
        {
            foreach (BypassPreset preset in BypassRules.Presets)
                if (string.Equals(preset.Title, title, StringComparison.Ordinal))
                    return preset;
            return BypassRules.Presets[0];
        }

        private void OnToggleChanged()
        {
            if (_suspendToggle) return;
            // userAdded is false here, so Apply never auto-enables the own list because of a
            // switch change.
            Apply(_rules.WithEnabled(_toggle.Checked), _toggle.Checked ? "Свои сайты включены" : "Свои сайты выключены", false);
        }

        private void OnServerToggleChanged()
        {
            if (_suspendToggle) return;
            Apply(_rules.WithServerEnabled(_serverToggle.Checked),
                _serverToggle.Checked ? "Список Cydatra включён" : "Список Cydatra выключен", false);
        }

        private void OnRemoveSite(object sender, SiteEventArgs e)
        {
            // Removal goes through Apply like every other edit, so it is saved and the status line
            // names the removed site.
            Apply(_rules.WithRemoved(e.Site), "Убрали " + e.Site, false);
        }

        /// <summary>
        /// If the preset is fully present, every site equal to one of its sites is removed,
        /// including ones first added by hand. Otherwise its sites are merged in.
        /// </summary>
        private void TogglePreset(BypassPreset preset)
        {
            if (_rules.ContainsAll(preset.Sites))
            {
                var kept = new List<string>();
                foreach (string existing in _rules.Sites)
                    if (!ContainsSite(preset.Sites, existing))
                        kept.Add(existing);
                Apply(_rules.WithSites(kept), "Убрали набор «" + preset.Title + "»", false);
                return;
            }

            BypassRules before = _rules;
            BypassRules after = _rules.WithAdded(preset.Sites);
            // Growth in the site count is the number actually added. Zero is reported as a full
            // list, and the unchanged rules still pass through Apply so the message shows.
            int added = after.Sites.Count - before.Sites.Count;
            if (added == 0)
            {
                Apply(before, "Список заполнен: больше " + 500.ToString(CultureInfo.InvariantCulture) + " сайтов не помещается", false);
                return;
            }
            // userAdded is true, so adding a preset to an empty, disabled list also switches the
            // list on.
            Apply(after, AddedText(added) + " из набора «" + preset.Title + "»", true);
        }

        /// <summary>
        /// Linear ordinal search. Preset lists are searched once per existing site while a preset
        /// is removed.
        /// </summary>
        private static bool ContainsSite(IList<string> sites, string value)
        {
            for (int i = 0; i < sites.Count; i++)
                if (string.Equals(sites[i], value, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private void OpenAddDialog()
        {
            // The dialog receives AddSites as a callback, with this form as owner.
            using (var dialog = new AddSitesDialog(AddSites))
                dialog.ShowDialog(FindForm());
        }

        /// <summary>
        /// Returns null after applying the change, or a message when nothing was added. Input is
        /// split on commas, semicolons and whitespace. Each part is normalized and counted as
        /// unrecognized, already present (in the list or repeated in this input), or fresh.
        /// </summary>
        private string AddSites(string raw)
        {
            string[] parts = (raw ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "Введите адрес сайта, например gosuslugi.ru";

            BypassRules before = _rules;
            int unrecognized = 0;
            int alreadyThere = 0;
            var fresh = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string part in parts)
            {
                string site = BypassRules.NormalizeSite(part);
                if (site == null) { unrecognized++; continue; }
                // The HashSet catches repeats within one input. For example, "a.ru b.ru a.ru" with
                // only b.ru already listed gives fresh = [a.ru] and alreadyThere = 2, assuming
                // both normalize to themselves.
                if (before.Contains(site) || !seen.Add(site)) { alreadyThere++; continue; }
                fresh.Add(site);
            }

            BypassRules after = before.WithAdded(fresh);
            int added = after.Sites.Count - before.Sites.Count;
            // Fresh sites were new and unique, so any that WithAdded did not take are counted as
            // not fitting.
            int dropped = fresh.Count - added;

            if (added == 0)
            {
                // When nothing was added, the causes are checked in order: a full list, a single
                // unreadable entry, no readable entries, and finally sites that were all already
                // listed.
                if (dropped > 0 || before.IsFull)
                    return "Список заполнен: больше " + 500.ToString(CultureInfo.InvariantCulture) + " сайтов не помещается";
                if (unrecognized > 0 && parts.Length == 1) return "Не похоже на адрес сайта. Пример: gosuslugi.ru";
                if (unrecognized > 0) return "Ни один адрес не распознан";
                return "Эти сайты уже в списке";
            }

            // On success the message lists each nonzero count. The example above would read the
            // added text with 1, followed by "already in the list 2".
            string message = AddedText(added);
            if (unrecognized > 0) message += " · не распознали " + unrecognized.ToString(CultureInfo.InvariantCulture);
            if (alreadyThere > 0) message += " · уже были в списке " + alreadyThere.ToString(CultureInfo.InvariantCulture);
            if (dropped > 0) message += " · не поместились " + dropped.ToString(CultureInfo.InvariantCulture);
            Apply(after, message, true);
            return null;
        }

        private static string AddedText(int added)
        {
            return "Добавлено вручную: " + added.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// switchedOn is true only for additions that turn an empty, disabled own list into a
        /// non-empty one; the result is then enabled. _rules is replaced before saving, so the
        /// screen shows the new state even when saving fails. In that case RulesChanged is not
        /// raised.
        /// </summary>
        private void Apply(BypassRules next, string message, bool userAdded)
        {
            bool switchedOn = userAdded && _rules.IsEmpty && !_rules.Enabled && !next.IsEmpty;
            if (switchedOn) next = next.WithEnabled(true);
            _rules = next;
            // Preview forms count as saved without touching BypassStore.
            bool saved = _preview || BypassStore.Save(_rules);
            if (!saved)
            {
                _statusLabel.Text = "Не удалось сохранить список — правила будут потеряны";
                _statusLabel.ForeColor = Brand.Danger;
                RefreshAll();
                return;
            }
            _statusLabel.Text = switchedOn ? message + " · свои сайты включены автоматически" : message;
            _statusLabel.ForeColor = switchedOn ? Brand.Accent : Brand.TextMuted;
            RefreshAll();
            // The delegate is copied to a local first, then checked for null and invoked with the
            // rules now on screen.
            Action<BypassRules> changed = RulesChanged;
            if (changed != null) changed(_rules);
        }

        /// <summary>
        /// Creates a fixed-size label. UseMnemonic is off, so an ampersand in site names or
        /// messages is drawn as itself.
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
                UseMnemonic = false,
            };
        }

        /// <summary>
        /// The wheel scrolls the inner list first when the cursor is over it and it can move, then
        /// the page scroll host. Only when neither scrolls does the base handler run.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_listScroll.ContainsCursor() && _listScroll.ScrollByWheel(e.Delta)) return;
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// A second refresh after the handle exists, so S now scales and the layout matches the
        /// DPI. The window is then moved and clipped to the work area with an 8 px margin.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshAll();
            WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Escape closes the window, and SuppressKeyPress stops the key from reaching the
            // focused child.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only when the form is top-level. Its color is Border blended
            // 35% toward TextFaint.
            if (!TopLevel) return;
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
