/*
 * Shows a borderless dialog where the user picks a server country or the automatic choice and,
 * when the model allows it, asks for a country that is not offered yet. One form holds three
 * screens: picker, request and done. Every control is built once into a single card; ShowScreen
 * switches which ones are visible, and LayoutContent positions them and resizes the window.
 * Picking a selectable tile raises LocationChosen and closes the form. On the request screen, the
 * fields _code, _kind, _busy and _error drive RefreshRequestState. Send runs RequestSender on the
 * thread pool and returns the outcome to OnSent through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    public sealed class LocationForm : Form
    {
        /// <summary>
        /// Sizes are design pixels at 96 DPI. LayoutContent and its helpers pass them through S
        /// when they set bounds, so the layout follows the window's DPI once a handle exists.
        /// </summary>
        private const int WindowWidth = 640;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;
        private const int ColumnGap = 12;
        private const int TileGap = 12;
        private const int AutoTileHeight = 64;
        private const int PillHeight = 30;
        private const int PillPad = 14;
        private const int MarkSize = 24;
        private const int DetailsHeight = 64;
        private const int FieldPadH = 12;
        private const int FieldPadV = 8;

        internal const string Title = "Где подключаться";
        internal const string Lead = "Выберите страну — сервер внутри неё подберём сами.";
        internal const string AutoTitle = "Авто";
        internal const string AutoText = "Самый быстрый и свободный сервер";
        /// <summary>
        /// Each format string takes one argument. AutoNowFormat and ExistsFormat get a catalog
        /// location's NameRu, and DoneFormat gets the trimmed country text the user sent. All are
        /// filled with the invariant culture.
        /// </summary>
        internal const string AutoNowFormat = "Сейчас — {0}";
        internal const string Recommended = "Рекомендуем";
        internal const string DownText = "Временно недоступна";
        internal const string NoReplyText = "Не отвечает у вас";
        internal const string FastestText = "Быстрее всего у вас";
        internal const string RequestOpen = "Нужна другая страна?";
        internal const string RequestOpenText = "Напишите, какую добавить, — сообщим, когда появится";
        internal const string RequestTitle = "Какая страна нужна?";
        internal const string RequestLead =
            "Мы добавляем страны по просьбам. Как только ваша появится — сообщим в программе.";
        internal const string CountryCaption = "Страна";
        internal const string CountryHint = "Например, Япония";
        internal const string ReasonCaption = "Зачем она нужна";
        internal const string DetailsOptional = "Подробнее (по желанию)";
        internal const string DetailsRequired = "Расскажите, зачем нужна страна";
        internal const string SendText = "Отправить";
        internal const string BackText = "Назад";
        internal const string ExistsFormat = "«{0}» уже есть в списке — выберите страну выше";
        internal const string DoneTitle = "Спасибо, записали";
        internal const string DoneFormat = "Страна «{0}» скоро появится — мы сообщим в программе, как только её добавим.";
        internal const string DoneButton = "Готово";
        internal const string RateLimitedText = "Сегодня заявок уже много — попробуйте завтра.";
        internal const string RejectedText = "Сервер не принял заявку — проверьте страну и причину.";
        internal const string UnavailableText = "Не удалось отправить — проверьте интернет и попробуйте ещё раз.";

        /// <summary>
        /// Maps a reason kind to its pill label. Other, and any value not listed, falls to the
        /// default label.
        /// </summary>
        internal static string ReasonText(LocationReasonKind kind)
        {
            switch (kind)
            {
                case LocationReasonKind.Games: return "Игры";
                case LocationReasonKind.Site: return "Сайт или сервис работает только оттуда";
                case LocationReasonKind.Speed: return "Скорость и пинг";
                case LocationReasonKind.Work: return "Работа или учёба";
                default: return "Другое";
            }
        }

        /// <summary>
        /// The order here sets the pill order. Pills are created in this order, so pill i always
        /// stands for Reasons[i]; RefreshRequestState depends on that mapping.
        /// </summary>
        private static readonly LocationReasonKind[] Reasons =
            { LocationReasonKind.Games, LocationReasonKind.Site, LocationReasonKind.Speed,
              LocationReasonKind.Work, LocationReasonKind.Other };

        internal enum Screen { Picker, Request, Done }

        /// <summary>
        /// Raised by Choose just before the form closes. It carries the chosen location code, or
        /// null for the automatic choice, and is never raised in preview mode.
        /// </summary>
        public event EventHandler<LocationChosenEventArgs> LocationChosen;

        /// <summary>
        /// Set only through CreateForPreview. It keeps Choose from raising LocationChosen while the
        /// rest of the behaviour stays the same.
        /// </summary>
        private readonly bool _preview;

        /// <summary>
        /// Replaced by UpdateModel. The constructor turns null into an empty model and UpdateModel
        /// ignores null, so this field is never null.
        /// </summary>
        private LocationPickerModel _model;

        /// <summary>
        /// The current screen. It decides control visibility, which layout routine LayoutContent
        /// runs, and what Escape does.
        /// </summary>
        private Screen _screen;

        private ScrollHost _scroll;

        private Card _card;

        private TitleBar _bar;

        private ToolTip _tips;

        private Label _lead;

        private LocationTile _autoTile;

        /// <summary>
        /// Country tiles in catalog order. Each tile's Tag holds its location code, and BuildTiles
        /// reuses tiles across rebuilds by matching that code.
        /// </summary>
        private readonly List<LocationTile> _tiles = new List<LocationTile>();

        private LocationTile _requestTile;

        private Label _requestLead;

        private Label _countryCaption;

        private LocationMark _countryMark;

        private Card _countryFrame;

        private TextBox _countryBox;

        private Card _detailsFrame;

        private Label _existsLine;

        private Label _reasonCaption;

        private readonly List<FlatButton> _reasonPills = new List<FlatButton>();

        private Label _detailsCaption;

        private TextBox _detailsBox;

        private Label _errorLine;

        private FlatButton _backButton;

        private FlatButton _sendButton;

        private LocationMark _doneMark;

        private Label _doneTitle;

        private Label _doneText;

        private FlatButton _doneButton;

        /// <summary>
        /// Country code resolved from the typed name by LocationCountryNames.CodeOf. While it is
        /// null, Existing returns null and the country mark gets no flag code.
        /// </summary>
        private string _code;

        /// <summary>
        /// Stays null until a reason pill or SelectReason sets it. Other switches the details
        /// caption to the required wording.
        /// </summary>
        private LocationReasonKind? _kind;

        /// <summary>
        /// True from the start of Send until OnSent runs. While set, CanSend fails, Back and Escape
        /// do not leave the request screen, and the send button shows as busy.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Message shown under the details box. Editing the country, the reason or the details
        /// clears it; OnSent sets it for every outcome except Sent.
        /// </summary>
        private string _error;

        /// <summary>
        /// Lets code fill the country box without TextChanged running OnCountryChanged; the caller
        /// then runs OnCountryChanged itself.
        /// </summary>
        private bool _suspendCountry;

        /// <summary>
        /// Name shown in the done text. It must be set before ShowScreen(Screen.Done), which
        /// formats it into the label.
        /// </summary>
        private string _doneName = string.Empty;

        /// <summary>
        /// Called with a snapshot of the request; a null sender counts as Unavailable. Send calls
        /// it on a thread pool thread, so it must not touch controls. SendNow calls it on the
        /// caller's thread.
        /// </summary>
        internal Func<LocationRequest, LocationRequestOutcome> RequestSender;

        internal LocationForm(LocationPickerModel model)
            : this(model, false)
        {
        }

        /// <summary>
        /// A null model becomes an empty LocationPickerModel, so Build and the layout code can read
        /// _model without null checks. Build creates every control before the form is passed to
        /// Dpi.ApplyDesignScale.
        /// </summary>
        private LocationForm(LocationPickerModel model, bool preview)
        {
            _preview = preview;
            _model = model ?? new LocationPickerModel();
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// The preview form uses a sender that reports Sent without sending anything. A null model
        /// falls back to PreviewModel(null), which has no explicit choice, so the auto tile starts
        /// selected.
        /// </summary>
        internal static LocationForm CreateForPreview(string state, LocationPickerModel model)
        {
            var form = new LocationForm(model ?? PreviewModel(null), true)
            {
                RequestSender = delegate { return LocationRequestOutcome.Sent; }
            };
            form.ApplyPreviewState(state);
            return form;
        }

        /// <summary>
        /// The state name is trimmed and lower-cased, so null, empty or unknown names leave the
        /// form on the picker. The two filled request states also enter a country, pick Other and
        /// type details; "request-error" adds the rate-limit message, and "done" opens the done
        /// screen with a fixed name.
        /// </summary>
        private void ApplyPreviewState(string state)
        {
            string code = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (code == "request" || code == "request-filled" || code == "request-error")
            {
                ShowScreen(Screen.Request);
                if (code != "request")
                {
                    // TextChanged is muted while the box is filled, and the code is then resolved
                    // by the explicit OnCountryChanged call that follows.
                    _suspendCountry = true;
                    _countryBox.Text = "Япония";
                    _suspendCountry = false;
                    OnCountryChanged();
                    SelectReason(LocationReasonKind.Other);
                    _detailsBox.Text = "Нужны японские магазины игр";
                }
                if (code == "request-error")
                {
                    // Set last because SelectReason and the details TextChanged handler both clear
                    // _error. RefreshRequestState then shows the message.
                    _error = RateLimitedText;
                }
                RefreshRequestState();
                return;
            }
            if (code == "done")
            {
                _doneName = "Япония";
                ShowScreen(Screen.Done);
            }
        }

        internal Screen CurrentScreen { get { return _screen; } }

        /// <summary>
        /// Builds a new list of tile texts in catalog order each time it is read, so callers cannot
        /// change _tiles through it.
        /// </summary>
        internal List<string> TileTitles
        {
            get
            {
                var list = new List<string>();
                foreach (LocationTile tile in _tiles) list.Add(tile.Text);
                return list;
            }
        }

        internal LocationTile AutoTile { get { return _autoTile; } }

        /// <summary>
        /// Linear search by the code stored in Tag. Returns null when no tile has that code.
        /// </summary>
        internal LocationTile TileFor(string code)
        {
            foreach (LocationTile tile in _tiles)
            {
                if (tile.Tag as string == code) return tile;
            }
            return null;
        }

        /// <summary>
        /// Computed from state rather than the tile's Visible property, so it is false on the
        /// request and done screens and whenever the model disallows requests.
        /// </summary>
        internal bool RequestLinkShown
        {
            get { return _requestTile != null && _model.CanRequest && _screen == Screen.Picker; }
        }

        internal bool SendEnabled { get { return _sendButton != null && _sendButton.Enabled; } }

        /// <summary>
        /// Empty unless the typed country resolves to a selectable catalog location, in which case
        /// it returns the text RefreshRequestState put on the line.
        /// </summary>
        internal string ExistsText
        {
            get { return _existsLine != null && Existing() != null ? _existsLine.Text : string.Empty; }
        }

        internal string DetailsCaptionText { get { return _detailsCaption != null ? _detailsCaption.Text : string.Empty; } }

        internal string ErrorText { get { return _error ?? string.Empty; } }

        internal string DoneText { get { return _doneText != null ? _doneText.Text : string.Empty; } }

        /// <summary>
        /// Takes the same path as a click: null means automatic, and unknown or unselectable codes
        /// are ignored without closing the form.
        /// </summary>
        internal void PressTile(string code)
        {
            Choose(code);
        }

        internal void PressRequestLink()
        {
            if (_model.CanRequest) ShowScreen(Screen.Request);
        }

        /// <summary>
        /// Setting Text fires TextChanged, so OnCountryChanged resolves the code and clears the
        /// error just as typing does.
        /// </summary>
        internal void TypeCountry(string text)
        {
            _countryBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Has the same effect as clicking the matching pill: it clears any error and recomputes
        /// the request state.
        /// </summary>
        internal void SelectReason(LocationReasonKind kind)
        {
            _kind = kind;
            _error = null;
            RefreshRequestState();
        }

        internal void TypeDetails(string text)
        {
            _detailsBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// A synchronous form of Send. It uses the same CanSend guard but leaves _busy unset, calls
        /// the sender on this thread and passes the outcome straight to OnSent. Exceptions from the
        /// sender are not caught here.
        /// </summary>
        internal void SendNow()
        {
            LocationRequest request = CurrentRequest();
            if (!CanSend(request)) return;
            Func<LocationRequest, LocationRequestOutcome> sender = RequestSender;
            OnSent(sender == null ? LocationRequestOutcome.Unavailable : sender(request), request);
        }

        /// <summary>
        /// Null models and disposed forms are ignored. On the picker the tiles are reconciled and
        /// the request tile follows CanRequest. On the request screen only the state is refreshed,
        /// because Existing reads the new catalog. The done screen is just laid out again.
        /// </summary>
        internal void UpdateModel(LocationPickerModel model)
        {
            if (model == null || IsDisposed) return;
            _model = model;
            if (_screen == Screen.Picker)
            {
                _requestTile.Visible = _model.CanRequest;
                BuildTiles();
            }
            else if (_screen == Screen.Request)
            {
                RefreshRequestState();
            }
            LayoutContent();
        }

        /// <summary>
        /// Builds a model from the embedded catalog and pings. An unknown or null choice goes
        /// through NormalizeCode; AutoNowCode sets which location the auto subtitle names when
        /// there is no explicit choice.
        /// </summary>
        internal static LocationPickerModel PreviewModel(string choice)
        {
            var catalog = ServerLocations.ParseCatalog(PreviewCatalogJson);
            return new LocationPickerModel
            {
                Catalog = catalog,
                Choice = ServerLocations.NormalizeCode(choice),
                Pings = PreviewPings(),
                AutoNowCode = "de",
                CanRequest = true
            };
        }

        /// <summary>
        /// Fixed catalog with entries whose status is ok, busy or down (the down one has no nodes),
        /// and with requests enabled, so every tile state and the request link can be seen.
        /// </summary>
        internal const string PreviewCatalogJson =
            "{\"locations\":[{\"code\":\"de\",\"name\":{\"ru\":\"Германия\",\"en\":\"Germany\"},"
            + "\"city\":{\"ru\":\"Франкфурт\"},\"status\":\"ok\",\"load\":\"low\",\"nodes\":[{\"host\":\"n1.nodes.example\",\"port\":2053}]},"
            + "{\"code\":\"nl\",\"name\":{\"ru\":\"Нидерланды\"},\"city\":{\"ru\":\"Амстердам\"},\"status\":\"ok\",\"load\":\"mid\","
            + "\"nodes\":[{\"host\":\"n2.nodes.example\",\"port\":2053}]},"
            + "{\"code\":\"fi\",\"name\":{\"ru\":\"Финляндия\"},\"city\":{\"ru\":\"Хельсинки\"},\"status\":\"ok\",\"load\":\"low\","
            + "\"nodes\":[{\"host\":\"n3.nodes.example\",\"port\":2053}]},"
            + "{\"code\":\"kz\",\"name\":{\"ru\":\"Казахстан\"},\"city\":{\"ru\":\"Алматы\"},\"status\":\"busy\",\"load\":\"high\","
            + "\"nodes\":[{\"host\":\"pr1.nodes.example\",\"port\":443}]},"
            + "{\"code\":\"ba\",\"name\":{\"ru\":\"Босния и Герцеговина\"},\"city\":{\"ru\":\"Сараево\"},\"status\":\"ok\",\"load\":\"low\","
            + "\"nodes\":[{\"host\":\"ba1.nodes.example\",\"port\":2053}]},"
            + "{\"code\":\"us\",\"name\":{\"ru\":\"США\"},\"city\":{\"ru\":\"Нью-Йорк\"},\"status\":\"down\"}],"
            + "\"request\":{\"enabled\":true}}";

        /// <summary>
        /// One ping result per catalog country except the down one. One of them carries a NoReply
        /// error instead of a time, which exercises the no-reply subtitle path in ApplyTile.
        /// </summary>
        internal static PingRound PreviewPings()
        {
            return new PingRound(DateTime.UtcNow, false, new List<CountryPing>
            {
                new CountryPing("de", new List<NodePing> { new NodePing("n1.nodes.example", 38, null) }),
                new CountryPing("nl", new List<NodePing> { new NodePing("n2.nodes.example", 46, null) }),
                new CountryPing("fi", new List<NodePing> { new NodePing("n3.nodes.example", 61, null) }),
                new CountryPing("kz", new List<NodePing> { new NodePing("pr1.nodes.example", null, PingError.NoReply) }),
                new CountryPing("ba", new List<NodePing> { new NodePing("ba1.nodes.example", 212, null) })
            });
        }

        /// <summary>
        /// Sets up the window, then creates the controls. _tips must exist before BuildTiles
        /// because ApplyTile sets tooltips. The request and done controls must exist before
        /// ShowScreen, which sets the visibility of all of them. The 480 height is only a starting
        /// size; LayoutContent replaces it.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — Где подключаться";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            // The window has no system frame, so the title bar's close request and Escape are the
            // ways to close it. Padding(1) keeps docked children off the outer pixel where OnPaint
            // draws the border.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // With KeyPreview on, OnKeyDown sees Escape even while a text box has focus.
            KeyPreview = true;
            ClientSize = new Size(S(WindowWidth), S(480));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            _bar = new TitleBar { Text = Title, ShowMinimize = false };
            _bar.CloseRequested += delegate { Close(); };
            Controls.Add(_bar);

            // Delays are in milliseconds. Tooltip text is assigned per tile by ApplyTile and
            // cleared by DropTile.
            _tips = new ToolTip { InitialDelay = 400, AutoPopDelay = 8000, ReshowDelay = 200 };

            _card = new Card { Name = "locationCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_card);

            _lead = Caption(Lead, Brand.FontBody, Brand.TextMuted);
            _card.Controls.Add(_lead);

            // Bars is -1 here, the same value ApplyTile uses when there is no signal estimate.
            _autoTile = new LocationTile
            {
                IsAuto = true,
                Text = AutoTitle,
                Pill = Recommended,
                Bars = -1
            };
            _autoTile.Height = AutoTileHeight;
            // Choose(null) means the automatic choice, which Choose always accepts.
            _autoTile.Click += delegate { Choose(null); };
            _card.Controls.Add(_autoTile);

            _requestTile = new LocationTile
            {
                LinkStyle = true,
                Text = RequestOpen,
                Subtitle = RequestOpenText,
                Bars = -1
            };
            // Goes through PressRequestLink so CanRequest is checked again at click time.
            _requestTile.Click += delegate { PressRequestLink(); };
            _card.Controls.Add(_requestTile);

            BuildRequestControls();
            BuildDoneControls();
            BuildTiles();
            ShowScreen(Screen.Picker);
        }

        /// <summary>
        /// Every request-screen control is created once and added to the shared card. ShowScreen
        /// hides them all until the request screen is shown.
        /// </summary>
        private void BuildRequestControls()
        {
            _requestLead = Caption(RequestLead, Brand.FontBody, Brand.TextMuted);

            _countryCaption = Caption(CountryCaption, Brand.FontBodyBold, Brand.Text);

            _countryMark = new LocationMark { Size = new Size(MarkSize, MarkSize) };

            _countryBox = new TextBox
            {
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                MaxLength = 64,
                BorderStyle = BorderStyle.None,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            };
            _countryFrame = InputFrame(_countryBox);
            // Suggestions from LocationCountryNames drive the SuggestAppend autocomplete.
            // MaxLength 64 limits the name the user can type.
            _countryBox.AutoCompleteCustomSource.AddRange(LocationCountryNames.Suggestions);
            _countryBox.TextChanged += delegate { OnCountryChanged(); };
            // The cue banner lives in the native edit control, so it is sent each time a handle is
            // created rather than once at construction.
            _countryBox.HandleCreated += delegate { SetCueBanner(_countryBox, CountryHint); };

            _existsLine = Caption(string.Empty, Brand.FontSmall, Brand.Accent);

            _reasonCaption = Caption(ReasonCaption, Brand.FontBodyBold, Brand.Text);
            foreach (LocationReasonKind reason in Reasons)
            {
                // Each handler gets its own copy of the loop value, so every pill sets the reason
                // it was created for.
                LocationReasonKind captured = reason;
                var pill = new FlatButton
                {
                    Text = ReasonText(reason),
                    Kind = FlatButtonKind.Secondary,
                    Font = Brand.FontSmall,
                    BackColor = Color.White,
                    Height = PillHeight,
                    CornerRadius = PillHeight / 2
                };
                // Same effect as SelectReason: it stores the reason, clears the error and
                // refreshes.
                pill.Click += delegate
                {
                    _kind = captured;
                    _error = null;
                    RefreshRequestState();
                };
                _reasonPills.Add(pill);
            }

            _detailsCaption = Caption(DetailsOptional, Brand.FontSmall, Brand.TextMuted);
            // Multiline with AcceptsReturn, so Enter inserts a new line instead of pressing a
            // button. The text is capped at 500 characters.
            _detailsBox = new TextBox
            {
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                Multiline = true,
                ScrollBars = ScrollBars.None,
                MaxLength = 500,
                BorderStyle = BorderStyle.None,
                AcceptsReturn = true
            };
            _detailsFrame = InputFrame(_detailsBox);
            // Any change to the details clears a previous send error and recomputes whether Send
            // is enabled.
            _detailsBox.TextChanged += delegate
            {
                _error = null;
                RefreshRequestState();
            };

            _errorLine = Caption(string.Empty, Brand.FontSmall, Brand.Danger);

            _backButton = new FlatButton
            {
                Text = BackText,
                Kind = FlatButtonKind.Secondary,
                BackColor = Color.White,
                Height = 38
            };
            // Ignored while a send is in flight, so the outcome always arrives on the request
            // screen it belongs to.
            _backButton.Click += delegate { if (!_busy) ShowScreen(Screen.Picker); };

            _sendButton = new FlatButton
            {
                Text = SendText,
                Kind = FlatButtonKind.Primary,
                BackColor = Color.White,
                Height = 38
            };
            _sendButton.Click += delegate { Send(); };

            _card.Controls.Add(_requestLead);
            _card.Controls.Add(_countryCaption);
            _card.Controls.Add(_countryMark);
            _card.Controls.Add(_countryFrame);
            _card.Controls.Add(_existsLine);
            _card.Controls.Add(_reasonCaption);
            foreach (FlatButton pill in _reasonPills) _card.Controls.Add(pill);
            _card.Controls.Add(_detailsCaption);
            _card.Controls.Add(_detailsFrame);
            _card.Controls.Add(_errorLine);
            _card.Controls.Add(_backButton);
            _card.Controls.Add(_sendButton);
        }

        /// <summary>
        /// Wraps a text box in a shadowless, rounded card whose border turns accent-coloured while
        /// the box has focus. LayoutRequest places the box inside the frame at FieldPadH/FieldPadV
        /// offsets, in the frame's coordinates.
        /// </summary>
        private static Card InputFrame(TextBox box)
        {
            var frame = new Card
            {
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                BorderColor = Brand.BorderStrong
            };
            frame.Controls.Add(box);
            box.Enter += delegate { frame.BorderColor = Brand.Accent; frame.Invalidate(); };
            box.Leave += delegate { frame.BorderColor = Brand.BorderStrong; frame.Invalidate(); };
            return frame;
        }

        /// <summary>
        /// The done text starts empty; ShowScreen fills it from _doneName each time the done screen
        /// opens.
        /// </summary>
        private void BuildDoneControls()
        {
            _doneMark = new LocationMark { Done = true, Size = new Size(40, 40) };

            _doneTitle = Caption(DoneTitle, Brand.FontTitle, Brand.Text);
            _doneText = Caption(string.Empty, Brand.FontBody, Brand.Text);

            _doneButton = new FlatButton
            {
                Text = DoneButton,
                Kind = FlatButtonKind.Primary,
                BackColor = Color.White,
                Height = 38
            };
            // Closes without raising LocationChosen, so the server choice stays as it was.
            _doneButton.Click += delegate { Close(); };

            _card.Controls.Add(_doneMark);
            _card.Controls.Add(_doneTitle);
            _card.Controls.Add(_doneText);
            _card.Controls.Add(_doneButton);
        }

        /// <summary>
        /// Reconciles the tiles with the catalog instead of rebuilding them. Tiles are indexed by
        /// code, and tiles with a null or duplicate code are disposed. Each catalog location then
        /// reuses its tile or gets a new one, and leftovers are disposed. Example: tiles de, nl, fi
        /// and catalog nl, us give nl reused, us created, de and fi disposed, and _tiles = [nl,
        /// us].
        /// </summary>
        private void BuildTiles()
        {
            LocationsCatalog catalog = _model.Catalog ?? LocationsCatalog.Empty;

            var idle = new Dictionary<string, LocationTile>(StringComparer.Ordinal);
            foreach (LocationTile tile in _tiles)
            {
                string code = tile.Tag as string;
                if (code != null && !idle.ContainsKey(code)) idle[code] = tile;
                else DropTile(tile);
            }
            _tiles.Clear();

            PingRound pings = _model.Pings;
            string choice = _model.Choice;
            // The auto subtitle names the current automatic location only when nothing is chosen
            // explicitly and AutoNowCode is found in the catalog; otherwise it shows the generic
            // text.
            ServerLocation now = choice == null ? catalog.ByCode(_model.AutoNowCode) : null;
            _autoTile.Selected = choice == null;
            _autoTile.Subtitle = now != null
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, AutoNowFormat, now.NameRu)
                : AutoText;
            _autoTile.Invalidate();

            // Only selectable locations with a measured time count. When pings is null this list
            // stays empty, so FastestOf is never reached with null pings.
            var reachable = new List<string>();
            foreach (ServerLocation location in catalog.Locations)
            {
                if (!location.Selectable || pings == null) continue;
                if (pings.MsOf(location.Code).HasValue) reachable.Add(location.Code);
            }
            // A "fastest" label needs at least two candidates. With one reachable country nothing
            // is marked fastest.
            string fastest = reachable.Count >= 2 ? pings.FastestOf(reachable) : null;

            foreach (ServerLocation location in catalog.Locations)
            {
                LocationTile tile;
                if (idle.TryGetValue(location.Code, out tile))
                {
                    idle.Remove(location.Code);
                    if (tile.Text != location.NameRu) tile.Text = location.NameRu;
                }
                else
                {
                    tile = new LocationTile
                    {
                        Text = location.NameRu,
                        FlagCode = location.Code,
                        Tag = location.Code
                    };
                    tile.Height = 60;
                    // The handler reads the code from sender.Tag at click time, so a reused tile
                    // keeps working after later rebuilds.
                    tile.Click += delegate(object sender, EventArgs e)
                    {
                        Choose(((Control)sender).Tag as string);
                    };
                    _card.Controls.Add(tile);
                }
                ApplyTile(tile, location, pings == null ? null : pings[location.Code],
                          location.Code == fastest, location.Code == choice);
                _tiles.Add(tile);
            }

            foreach (LocationTile leftover in idle.Values) DropTile(leftover);

            // Before a handle exists, OnLoad lays out the form instead.
            if (IsHandleCreated) LayoutContent();
        }

        /// <summary>
        /// Removes the tile from the card, clears its tooltip and disposes it, so a removed tile
        /// leaves no control, tooltip or handle behind.
        /// </summary>
        private void DropTile(LocationTile tile)
        {
            _card.Controls.Remove(tile);
            _tips.SetToolTip(tile, null);
            tile.Dispose();
        }

        /// <summary>
        /// The tooltip is disposed here explicitly. Setting it to null makes a second Dispose call
        /// skip this block.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _tips != null)
            {
                _tips.RemoveAll();
                _tips.Dispose();
                _tips = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The subtitle priority is down, then no reply, then fastest, then city. When there is no
        /// city it falls back to the load text, and a Down location with unknown load counts as
        /// High load. Bars are -1 for down, 0 for no reply, and otherwise come from SignalBars (-1
        /// if it returns null); the tooltip appears only when bars is 0 or more. Example: 46 ms,
        /// not fastest, city set gives the city as subtitle, PingText(46) and SignalBars(46, load)
        /// bars.
        /// </summary>
        internal void ApplyTile(LocationTile tile, ServerLocation l, CountryPing ping,
                                bool fastest, bool selected)
        {
            // "Down" here means not selectable, which can cover more than Status being Down.
            bool down = !l.Selectable;
            LocationLoad load = l.Load == LocationLoad.Unknown && l.Status == LocationStatus.Down
                ? LocationLoad.High : l.Load;
            int? ms = ping == null ? null : ping.Ms;
            bool noReply = !down && ping != null && ping.Unreachable;

            tile.Selected = selected;
            tile.Dimmed = down;
            tile.Cursor = down ? Cursors.Default : Cursors.Hand;

            if (down)
            {
                tile.Subtitle = DownText;
                tile.SubtitleColor = Brand.TextMuted;
                tile.SubtitleBold = false;
            }
            else if (noReply)
            {
                tile.Subtitle = NoReplyText;
                tile.SubtitleColor = Brand.Warn;
                tile.SubtitleBold = true;
            }
            else if (fastest)
            {
                tile.Subtitle = FastestText;
                tile.SubtitleColor = Brand.Success;
                tile.SubtitleBold = true;
            }
            else
            {
                tile.Subtitle = l.CityRu ?? LocationPolicy.LoadText(load);
                tile.SubtitleColor = Brand.TextMuted;
                tile.SubtitleBold = false;
            }

            tile.PingText = down || ms == null ? null : LocationButton.PingText(ms.Value);
            tile.PingColor = ms == null ? Brand.TextMuted : LocationButton.PingColor(ms.Value);
            int bars = down ? -1 : noReply ? 0 : LocationPolicy.SignalBars(ms, load) ?? -1;
            tile.Bars = bars;
            _tips.SetToolTip(tile, bars >= 0 ? LocationPolicy.SignalTooltip(bars, load) : null);
            tile.Invalidate();
        }

        /// <summary>
        /// Labels have a fixed size that the layout sets from measured text. UseMnemonic is off so
        /// an '&amp;' in a country name is shown rather than turned into an underline.
        /// </summary>
        private static Label Caption(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Font = font,
                ForeColor = color,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// 640 − 2 × 16 = 608 design pixels. InnerWidth removes both card insets: 608 − 2 × 22 =
        /// 564.
        /// </summary>
        private static int CardWidth()
        {
            return WindowWidth - Pad * 2;
        }

        private static int InnerWidth()
        {
            return CardWidth() - CardInset * 2;
        }

        /// <summary>
        /// Before the handle exists the value is returned unscaled, so sizes set in Build are
        /// design pixels. After that, Dpi.Scale converts them for the window's DPI.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// _screen is set first because RefreshRequestState and LayoutContent read it. The exists
        /// and error lines are always hidden here; RefreshRequestState shows them again only on the
        /// request screen. Then the picker rebuilds its tiles, or the request screen refreshes and
        /// focuses the country box, and the view scrolls to the top and is laid out.
        /// </summary>
        private void ShowScreen(Screen screen)
        {
            _screen = screen;
            bool picker = screen == Screen.Picker;
            bool request = screen == Screen.Request;
            bool done = screen == Screen.Done;

            _bar.Text = request ? RequestTitle : Title;

            _lead.Visible = picker;
            _autoTile.Visible = picker;
            foreach (LocationTile tile in _tiles) tile.Visible = picker;
            _requestTile.Visible = picker && _model.CanRequest;

            _requestLead.Visible = request;
            _countryCaption.Visible = request;
            _countryMark.Visible = request;
            _countryFrame.Visible = request;
            _reasonCaption.Visible = request;
            foreach (FlatButton pill in _reasonPills) pill.Visible = request;
            _detailsCaption.Visible = request;
            _detailsFrame.Visible = request;
            _backButton.Visible = request;
            _sendButton.Visible = request;
            _existsLine.Visible = false;
            _errorLine.Visible = false;

            _doneMark.Visible = done;
            _doneTitle.Visible = done;
            _doneText.Visible = done;
            _doneButton.Visible = done;
            if (done)
            {
                _doneText.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                               DoneFormat, _doneName);
            }

            if (picker) BuildTiles();
            if (request)
            {
                RefreshRequestState();
                // CanFocus is false until the form is visible, so the focus call is skipped while
                // the form is still being built.
                if (_countryBox.CanFocus) _countryBox.Focus();
            }

            _scroll.ScrollToTop();
            LayoutContent();
        }

        /// <summary>
        /// Null means the automatic choice and is always accepted. Any other code must be a
        /// selectable catalog location, or nothing happens and the form stays open. Preview mode
        /// still closes but raises no event.
        /// </summary>
        private void Choose(string code)
        {
            if (code != null)
            {
                ServerLocation location = _model.Catalog == null ? null : _model.Catalog.ByCode(code);
                if (location == null || !location.Selectable) return;
            }
            EventHandler<LocationChosenEventArgs> handler = LocationChosen;
            if (handler != null && !_preview) handler(this, new LocationChosenEventArgs(code));
            Close();
        }

        private void OnCountryChanged()
        {
            if (_suspendCountry) return;
            // Each edit resolves the typed text again and drops any stale send error before
            // refreshing.
            _code = LocationCountryNames.CodeOf(_countryBox.Text);
            _error = null;
            RefreshRequestState();
        }

        /// <summary>
        /// Snapshot of the current inputs. LocationRequest itself works out Problem and
        /// CountryTrimmed from these values.
        /// </summary>
        private LocationRequest CurrentRequest()
        {
            return new LocationRequest
            {
                Country = _countryBox.Text,
                Code = _code,
                Kind = _kind,
                Reason = _detailsBox.Text
            };
        }

        /// <summary>
        /// Returns a location only if the typed country is already offered and selectable. A known
        /// but unselectable country returns null, so it can still be requested.
        /// </summary>
        private ServerLocation Existing()
        {
            if (_code == null || _model.Catalog == null) return null;
            ServerLocation location = _model.Catalog.ByCode(_code);
            return location != null && location.Selectable ? location : null;
        }

        /// <summary>
        /// Sending needs a request with no Problem, a country that is not already offered, and no
        /// send in flight. Both Send and the send button's Enabled state use this check.
        /// </summary>
        private bool CanSend(LocationRequest request)
        {
            return request.Problem == LocationRequestProblem.None && Existing() == null && !_busy;
        }

        /// <summary>
        /// Returns early until the request controls exist. Updates the flag, the exists message,
        /// the pill styles, the details caption, the error text and the button states. Visibility
        /// and layout change only on the request screen, so calls from other screens just update
        /// the hidden controls.
        /// </summary>
        private void RefreshRequestState()
        {
            if (_countryMark == null) return;

            _countryMark.FlagCode = _code;
            _countryMark.Invalidate();

            ServerLocation existing = Existing();
            _existsLine.Text = existing == null ? string.Empty
                : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                ExistsFormat, existing.NameRu);

            for (int i = 0; i < _reasonPills.Count; i++)
            {
                // Pill i stands for Reasons[i] because the pills were created in that order; the
                // selected pill is drawn as Primary in the bold font.
                LocationReasonKind kind = Reasons[_reasonPills.IndexOf(_reasonPills[i])];
                _reasonPills[i].Kind = _kind == kind ? FlatButtonKind.Primary : FlatButtonKind.Secondary;
                _reasonPills[i].Font = _kind == kind ? Brand.FontSmallBold : Brand.FontSmall;
                _reasonPills[i].Invalidate();
            }

            // Only the caption wording changes here. Whether missing details block sending is
            // decided by request.Problem through CanSend.
            bool needs = _kind == LocationReasonKind.Other;
            _detailsCaption.Text = needs ? DetailsRequired : DetailsOptional;
            _detailsCaption.ForeColor = needs ? Brand.Text : Brand.TextMuted;

            _errorLine.Text = _error ?? string.Empty;

            _sendButton.Enabled = CanSend(CurrentRequest());
            _sendButton.Busy = _busy;
            _backButton.Enabled = !_busy;

            if (_screen == Screen.Request)
            {
                _existsLine.Visible = existing != null;
                _errorLine.Visible = !string.IsNullOrEmpty(_error);
                LayoutContent();
            }
        }

        /// <summary>
        /// _busy is set and the view refreshed before the work is queued, so the button shows as
        /// busy and a second click fails CanSend. The sender is copied so the worker uses the one
        /// set at click time. Any exception from it becomes Unavailable. The result is posted back
        /// only while the form is alive, and InvalidOperationException covers a handle destroyed
        /// between the check and BeginInvoke, in which case the outcome is dropped.
        /// </summary>
        private void Send()
        {
            LocationRequest request = CurrentRequest();
            if (!CanSend(request)) return;
            _busy = true;
            _error = null;
            RefreshRequestState();

            Func<LocationRequest, LocationRequestOutcome> sender = RequestSender;
            ThreadPool.QueueUserWorkItem(delegate
            {
                LocationRequestOutcome outcome;
                try
                {
                    outcome = sender == null ? LocationRequestOutcome.Unavailable : sender(request);
                }
                catch (Exception)
                {
                    outcome = LocationRequestOutcome.Unavailable;
                }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke((MethodInvoker)delegate { OnSent(outcome, request); });
                    }
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Runs on the UI thread. Disposal can happen after the callback was queued, so it checks
        /// for that first. It clears _busy; Sent stores the trimmed country and opens the done
        /// screen. RateLimited and Rejected get their own messages, and every other outcome,
        /// Unavailable included, gets the connectivity message.
        /// </summary>
        private void OnSent(LocationRequestOutcome outcome, LocationRequest request)
        {
            if (IsDisposed) return;
            _busy = false;
            switch (outcome)
            {
                case LocationRequestOutcome.Sent:
                    _doneName = request.CountryTrimmed;
                    ShowScreen(Screen.Done);
                    return;
                case LocationRequestOutcome.RateLimited:
                    _error = RateLimitedText;
                    break;
                case LocationRequestOutcome.Rejected:
                    _error = RejectedText;
                    break;
                default:
                    _error = UnavailableText;
                    break;
            }
            RefreshRequestState();
        }

        /// <summary>
        /// EM_SETCUEBANNER. SetCueBanner passes a wParam of 1, which keeps the hint visible while
        /// the box has focus and is empty.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Any exception is swallowed, so a failed cue banner never stops the form from opening.
        /// </summary>
        private static void SetCueBanner(TextBox box, string text)
        {
            try
            {
                SendMessage(box.Handle, EmSetCueBanner, new IntPtr(1), text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lays out the active screen from the card's top inset, sets the card height, and gives
        /// the scroll host the full content height. The window height adds S(44) and the padding,
        /// capped at MaxWindowHeight; the rest scrolls. Example at 96 DPI: y = 478 gives a card of
        /// 500, content of 532 and wanted height 44 + 532 + 2 = 578, under the 672 cap.
        /// </summary>
        private void LayoutContent()
        {
            if (_card == null) return;
            int inner = S(InnerWidth());
            int left = S(CardInset);
            int y = S(CardInset);

            switch (_screen)
            {
                case Screen.Picker: y = LayoutPicker(left, y, inner); break;
                case Screen.Request: y = LayoutRequest(left, y, inner); break;
                default: y = LayoutDone(left, y, inner); break;
            }

            _card.Height = y + S(CardInset);
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);

            int wanted = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, wanted));
        }

        /// <summary>
        /// Lead text, then the full-width auto tile, then a two-column grid and an optional request
        /// link. Example at 96 DPI: inner 564 gives column (564 − 12) / 2 = 276, and the right
        /// column gets inner − column − gap, so any odd pixel goes there. Five tiles make 3 rows: 3
        /// × 60 + 2 × 12 = 204.
        /// </summary>
        private int LayoutPicker(int left, int y, int inner)
        {
            int leadHeight = Math.Max(S(18), ContentView.MeasureTextFor(this, Lead, Brand.FontBody, inner));
            _lead.SetBounds(left, y, inner, leadHeight);
            y += leadHeight + S(12);

            _autoTile.SetBounds(left, y, inner, S(AutoTileHeight));
            y += S(AutoTileHeight) + S(TileGap);

            int column = (inner - S(ColumnGap)) / 2;
            int line = S(60);
            for (int i = 0; i < _tiles.Count; i++)
            {
                int row = i / 2;
                int col = i % 2;
                _tiles[i].SetBounds(left + col * (column + S(ColumnGap)),
                                    y + row * (line + S(TileGap)),
                                    col == 1 ? inner - column - S(ColumnGap) : column,
                                    line);
            }
            if (_tiles.Count > 0)
            {
                int rows = (_tiles.Count + 1) / 2;
                y += rows * line + (rows - 1) * S(TileGap);
            }
            else
            {
                // With no tiles, this takes back the gap added after the auto tile so the request
                // link keeps its normal spacing.
                y -= S(TileGap);
            }

            // The request tile gets bounds only when requests are allowed; otherwise ShowScreen or
            // UpdateModel has already hidden it.
            if (_model.CanRequest)
            {
                y += S(16);
                _requestTile.SetBounds(left, y, inner, line);
                y += line;
            }
            return y;
        }

        /// <summary>
        /// Stacks the lead, the country row, the optional exists line, the reason pills, the
        /// details box, the optional error and the buttons. In the country row the mark and frame
        /// are centred vertically in the taller of the two. The text box bounds are relative to its
        /// frame.
        /// </summary>
        private int LayoutRequest(int left, int y, int inner)
        {
            int leadHeight = Math.Max(S(18), ContentView.MeasureTextFor(this, RequestLead, Brand.FontBody, inner));
            _requestLead.SetBounds(left, y, inner, leadHeight);
            y += leadHeight + S(16);

            _countryCaption.SetBounds(left, y, inner, S(20));
            y += S(20) + S(8);

            int mark = S(MarkSize);
            int gap = S(8);
            int fieldLeft = left + mark + gap;
            int fieldWidth = inner - (fieldLeft - left);
            int textHeight = _countryBox.PreferredHeight;
            int frameHeight = textHeight + S(FieldPadV) * 2;
            int rowHeight = Math.Max(mark, frameHeight);
            _countryMark.SetBounds(left, y + (rowHeight - mark) / 2, mark, mark);
            _countryFrame.SetBounds(fieldLeft, y + (rowHeight - frameHeight) / 2, fieldWidth, frameHeight);
            _countryBox.SetBounds(S(FieldPadH), S(FieldPadV), fieldWidth - S(FieldPadH) * 2, textHeight);
            y += rowHeight;

            if (Existing() != null)
            {
                int existsHeight = Math.Max(S(16), ContentView.MeasureTextFor(this, _existsLine.Text, Brand.FontSmall, inner));
                _existsLine.SetBounds(left, y + S(4), inner, existsHeight);
                y += S(4) + existsHeight;
            }

            y += S(16);
            _reasonCaption.SetBounds(left, y, inner, S(20));
            y += S(20) + S(8);

            int x = left;
            int pillHeight = S(PillHeight);
            foreach (FlatButton pill in _reasonPills)
            {
                // Widths are measured in the bold font, so a pill does not change size when it
                // becomes selected, and each width is capped at the inner width.
                int width = System.Windows.Forms.TextRenderer.MeasureText(
                    pill.Text, Brand.FontSmallBold,
                    new Size(int.MaxValue, int.MaxValue),
                    System.Windows.Forms.TextFormatFlags.NoPrefix
                        | System.Windows.Forms.TextFormatFlags.SingleLine
                        | System.Windows.Forms.TextFormatFlags.NoPadding).Width + S(PillPad) * 2;
                width = Math.Min(width, inner);
                // A pill wraps to a new row only when it is not first in its row and would
                // overflow. Example: inner 564 and widths 100, 300, 200: the second pill ends at
                // 408 and fits; the third would end at 616, so it starts a new row.
                if (x > left && x + width > left + inner)
                {
                    x = left;
                    y += pillHeight + S(8);
                }
                pill.SetBounds(x, y, width, pillHeight);
                x += width + S(8);
            }
            y += pillHeight + S(12);

            _detailsCaption.SetBounds(left, y, inner, S(18));
            y += S(18) + S(4);

            int boxHeight = S(DetailsHeight);
            int frameBoxHeight = boxHeight + S(FieldPadV) * 2;
            _detailsFrame.SetBounds(left, y, inner, frameBoxHeight);
            _detailsBox.SetBounds(S(FieldPadH), S(FieldPadV), inner - S(FieldPadH) * 2, boxHeight);
            y += frameBoxHeight;

            // The same condition that makes the error line visible in RefreshRequestState, so
            // space is reserved only when a message is shown.
            if (!string.IsNullOrEmpty(_error))
            {
                int errorHeight = Math.Max(S(16), ContentView.MeasureTextFor(this, _errorLine.Text, Brand.FontSmall, inner));
                _errorLine.SetBounds(left, y + S(8), inner, errorHeight);
                y += S(8) + errorHeight;
            }

            y += S(16);
            int buttonHeight = S(38);
            int sendWidth = ButtonWidth(_sendButton.Text);
            int backWidth = ButtonWidth(_backButton.Text);
            // Buttons are right-aligned: Send is at the right edge and Back sits 8 units to its
            // left.
            _sendButton.SetBounds(left + inner - sendWidth, y, sendWidth, buttonHeight);
            _backButton.SetBounds(left + inner - sendWidth - S(8) - backWidth, y, backWidth, buttonHeight);
            return y + buttonHeight;
        }

        /// <summary>
        /// Mark, title, message and a right-aligned Done button, stacked with fixed gaps; the title
        /// and message heights follow their measured text.
        /// </summary>
        private int LayoutDone(int left, int y, int inner)
        {
            int mark = S(40);
            _doneMark.SetBounds(left, y, mark, mark);
            y += mark + S(16);

            int titleHeight = Math.Max(S(26), ContentView.MeasureTextFor(this, DoneTitle, Brand.FontTitle, inner));
            _doneTitle.SetBounds(left, y, inner, titleHeight);
            y += titleHeight + S(8);

            int textHeight = Math.Max(S(20), ContentView.MeasureTextFor(this, _doneText.Text, Brand.FontBody, inner));
            _doneText.SetBounds(left, y, inner, textHeight);
            y += textHeight + S(24);

            int width = ButtonWidth(_doneButton.Text);
            _doneButton.SetBounds(left + inner - width, y, width, S(38));
            return y + S(38);
        }

        /// <summary>
        /// Width is the measured bold text, converted by Dpi.ToLayout, plus two MarkSize paddings,
        /// with at least S(120). Example at 96 DPI: a converted width of 90 gives max(120, 90 + 48)
        /// = 138.
        /// </summary>
        private int ButtonWidth(string text)
        {
            int measured = System.Windows.Forms.TextRenderer.MeasureText(
                text ?? string.Empty, Brand.FontBodyBold,
                new Size(int.MaxValue, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.NoPrefix
                    | System.Windows.Forms.TextFormatFlags.SingleLine
                    | System.Windows.Forms.TextFormatFlags.NoPadding).Width;
            return Math.Max(S(120), Dpi.ToLayout(this, measured) + S(MarkSize) * 2);
        }

        /// <summary>
        /// The form is laid out again once the handle exists, so S now scales, and then the window
        /// is fitted to the screen's work area.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutContent();
            WindowFit.FitToWorkArea(this);
        }

        /// <summary>
        /// The scroll host takes the wheel when the cursor is over it and it actually scrolled;
        /// otherwise the default handling runs.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // On the request screen, Escape goes back to the picker unless a send is in flight.
            // Everywhere else, including during a send, it closes the form.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                if (_screen == Screen.Request && !_busy) ShowScreen(Screen.Picker);
                else Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The 1-pixel border is drawn only when the form is a top-level window, since it has
            // no system frame; when hosted as a child it is skipped.
            if (!TopLevel) return;
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
