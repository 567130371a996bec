/*
 * Shows a borderless window listing notice cards from a ContentStore, split into a new group and a
 * read group with captions and a closing line, or an empty tile when nothing is visible. Rebuild
 * loads read marks and the visible feed, orders the cards through NoticeCards, creates one
 * NoticeTile per card, then LayoutContent stacks them in a scroll host and fits the window height
 * between fixed limits. Rebuild runs on load, after a dismissal, and from ContentUpdated once a
 * handle exists. Closing the window by any route marks every shown tile read and raises
 * MarksChanged. Preview mode, built by CreateForPreview, uses a fixed mark set and skips links,
 * broadcast forwarding, dismissals and read-marking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Уведомления Cydatra — список карточек: сначала новые, затем прочитанные.
    /// Окно растёт под контент до предельной высоты, длинный список прокручивается внутри.
    /// </summary>
    public sealed class NoticesForm : Form
    {
        /// <summary>
        /// Layout sizes in design pixels at 96 DPI; S converts them once the handle exists.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int TileGap = 12;
        private const int GroupGap = 8;
        /// <summary>
        /// MinWindowHeight and MaxWindowHeight bound the client height that LayoutContent computes
        /// from the content.
        /// </summary>
        private const int MaxWindowHeight = 672;
        private const int MinWindowHeight = 220;

        /// <summary>
        /// May be null: Rebuild then shows the empty tile, and Dismiss and MarkVisibleRead pass
        /// null or an empty key list.
        /// </summary>
        private readonly ContentStore _store;
        /// <summary>
        /// Превью: те же карточки и кнопки, только клик ничего не трогает,
        /// а отметки «прочитано» берутся из заданного набора.
        /// </summary>
        private readonly bool _preview;
        private ScrollHost _scroll;

        /// <summary>
        /// Tiles in the order of _groups.All(); LayoutContent treats the first Fresh.Count entries
        /// as the new group and the rest as read.
        /// </summary>
        private readonly List<NoticeTile> _tiles = new List<NoticeTile>();
        private Label _groupNew, _groupRead, _end;
        private NoticeEmptyTile _empty;
        /// <summary>
        /// Starts as a new instance so Groups and LayoutContent have a value before the first
        /// Rebuild.
        /// </summary>
        private NoticeGroups _groups = new NoticeGroups();
        /// <summary>
        /// Read only when _preview is set; null falls back to an empty set in Rebuild.
        /// </summary>
        private readonly ICollection<string> _previewMarks;

        /// <summary>
        /// Visibility decisions recorded by LayoutContent and exposed through the Shows*
        /// properties.
        /// </summary>
        private bool _showsEmpty, _showsGroupNew, _showsGroupRead, _showsEnd;

        public event EventHandler MarksChanged;
        public event EventHandler PlansRequested;
        /// <summary>Клик в карточке с кнопкой «Написать в поддержку».</summary>
        public event EventHandler SupportRequested;
        /// <summary>Клик в карточке с кнопкой «Телефон».</summary>
        public event EventHandler PhoneRequested;
        public event EventHandler ProfileRequested;
        /// <summary>
        /// Receives the BroadcastNotice of a clicked broadcast card.
        /// </summary>
        public event Action<BroadcastNotice> BroadcastRequested;

        public NoticesForm(ContentStore store)
            : this(store, false, null)
        {
        }

        private NoticesForm(ContentStore store, bool preview, ICollection<string> previewMarks)
        {
            _store = store;
            _preview = preview;
            _previewMarks = previewMarks;

            // Build runs before any handle exists, so every S call inside it returns the design
            // value unchanged.
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Фиксированные карточки для одного прогона превью.
        /// </summary>
        internal static NoticesForm CreateForPreview(string demo)
        {
            // Null becomes empty, then trimmed and lower-cased; the values checked below are
            // "empty", "long", "read", "broadcast" and "new", and anything else gives the default
            // feed with only d:11 read.
            string d = (demo ?? string.Empty).Trim().ToLowerInvariant();
            DateTime now = DateTime.UtcNow;
            ContentStore store = new ContentStore(null, false);
            // "empty" applies no feed, so the form opens on the empty tile.
            if (d != "empty")
            {
                store.Apply(PreviewFeedJson(now, d == "long"), null);
            }

            HashSet<string> marks = new HashSet<string>(StringComparer.Ordinal);
            foreach (ContentDoc doc in store.Feed)
            {
                // "read" and "broadcast" mark every feed card read, "new" marks none, any other
                // value marks only d:11. Example: the default feed leaves d:14 and d:13 new and
                // d:11 read.
                if (d == "read" || d == "broadcast" || (d != "new" && string.Equals(doc.Id, "d:11", StringComparison.Ordinal)))
                {
                    marks.Add(ContentMarks.ReadKey(doc.MarkKey));
                }
            }
            // The two broadcast cards are put after the marks were collected, so they are not in
            // the mark set.
            if (d == "broadcast")
            {
                ContentDoc svc = BroadcastView.Card(BroadcastView.PreviewService(), true);
                svc.CreatedAtUtc = now;
                ContentDoc offer = BroadcastView.Card(BroadcastView.PreviewOffer(), true);
                offer.CreatedAtUtc = now;
                store.PutLocal(svc);
                store.PutLocal(offer);
            }

            NoticesForm form = new NoticesForm(store, true, marks);
            form.PlansRequested += (s, e) => { };
            return form;
        }

        private static string Iso(DateTime utc)
        {
            // Formats an ISO 8601 UTC timestamp with a literal Z, independent of the current
            // culture.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Демонстрационная лента для превью.
        /// </summary>
        private static string PreviewFeedJson(DateTime now, bool longCards)
        {
            // "long" swaps d:14 and d:13 for d:21 and d:20; d:11 is appended in both cases.
            // Timestamps are relative to now, so the cards are 0, 1 and 3 days old.
            List<string> cards = new List<string>();
            if (longCards)
            {
                cards.Add("{\"id\":\"d:21\",\"ver\":1,\"title\":\"Подписка закончилась ночью — продлите её, чтобы снова открыть все серверы\",\"tone\":\"critical\",\"createdAt\":\"" + Iso(now) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Доступ к серверам Cydatra приостановлен. Сайты и приложения снова пойдут напрямую — так, как будто VPN не включён. Продлите подписку в разделе «Тарифы»: доступ вернётся сразу после оплаты, настраивать заново ничего не нужно. Если оплата уже прошла, а доступа нет — напишите в поддержку.\"},{\"kind\":\"button\",\"label\":\"Продлить\",\"style\":\"primary\",\"action\":\"open_plans\"},{\"kind\":\"button\",\"label\":\"Написать в поддержку\",\"style\":\"secondary\",\"action\":\"open_support\"}]}");
                cards.Add("{\"id\":\"d:20\",\"ver\":1,\"title\":\"Плановые работы на серверах в Европе\",\"tone\":\"high\",\"createdAt\":\"" + Iso(now.AddDays(-1)) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Ночью с 2:00 до 3:00 по Москве возможны короткие обрывы. Программа переподключится сама.\"}]}");
            }
            else
            {
                cards.Add("{\"id\":\"d:14\",\"ver\":1,\"title\":\"Подключение стало быстрее\",\"tone\":\"normal\",\"createdAt\":\"" + Iso(now) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Обновили серверы в Европе: сайты и видео открываются быстрее.\"}]}");
                cards.Add("{\"id\":\"d:13\",\"ver\":1,\"title\":\"Плановые работы завершены\",\"tone\":\"high\",\"createdAt\":\"" + Iso(now.AddDays(-1)) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Ночные работы на серверах закончились, всё работает как обычно.\"}]}");
            }
            cards.Add("{\"id\":\"d:11\",\"ver\":2,\"title\":\"Годовая подписка со скидкой\",\"tone\":\"low\",\"createdAt\":\"" + Iso(now.AddDays(-3)) + "\",\"dismissible\":true,\"blocks\":[{\"kind\":\"text\",\"text\":\"До конца недели годовая подписка дешевле. Цену видно в Тарифах — скидка применяется сама.\"},{\"kind\":\"button\",\"label\":\"Посмотреть тарифы\",\"style\":\"primary\",\"action\":\"open_plans\"}]}");
            return "{\"rev\":41,\"ttlS\":21600,\"docs\":{},\"feed\":[" + string.Join(",", cards.ToArray()) + "]}";
        }

        // ---------- масштаб ----------

        private int S(int value)
        {
            // Before the handle exists the DPI is not known here, so the design value is returned
            // as is.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private int LineHeight(Font font)
        {
            // Font height converted to layout units through Dpi.ToLayout.
            return Dpi.ToLayout(this, font.Height);
        }

        // ---------- построение ----------

        private void Build()
        {
            Text = "Cydatra — Уведомления";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // One pixel of padding keeps docked children off the frame drawn in OnPaint, since the
            // form has no system border.
            Padding = new Padding(1);
            // KeyPreview lets Esc reach OnKeyDown even while a child control has focus.
            KeyPreview = true;
            // Исходные ширина и высота; живая высота считается в LayoutContent.
            ClientSize = new Size(S(WindowWidth), S(MinWindowHeight));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            // Лента заголовка без кнопки сворачивания.
            TitleBar strip = new TitleBar { Text = "Уведомления", ShowMinimize = false };
            // Goes through Close so OnFormClosing still marks the shown cards read.
            strip.CloseRequested += (s, e) => Close();
            Controls.Add(strip);

            // Captions start hidden; LayoutContent decides which to show.
            _groupNew = Caption("Новые", Brand.FontBodySemibold, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _groupRead = Caption("Прочитанные", Brand.FontBodySemibold, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _end = Caption("Это все уведомления — новые появятся здесь", Brand.FontSmall, Brand.TextMuted, ContentAlignment.MiddleCenter);
            _empty = new NoticeEmptyTile(this) { Visible = false };

            _scroll.Content.Controls.Add(_groupNew);
            _scroll.Content.Controls.Add(_groupRead);
            _scroll.Content.Controls.Add(_end);
            _scroll.Content.Controls.Add(_empty);
        }

        /// <summary>Ширина колонки: внутренняя ширина окна минус поля справа и слева.</summary>
        private static int ContentWidth()
        {
            // 600 − 2 × 16 = 568 design pixels, scaled by the caller.
            return WindowWidth - Pad * 2;
        }

        // ---------- содержимое ----------

        private void Rebuild()
        {
            // Only tiles are replaced; captions and the empty tile stay in the scroll content and
            // are reused.
            foreach (NoticeTile tile in _tiles)
            {
                _scroll.Content.Controls.Remove(tile);
                tile.Dispose();
            }
            _tiles.Clear();

            // Preview uses its fixed mark set; otherwise marks are loaded through ContentMarks
            // each time.
            ICollection<string> marks = _preview
                ? (_previewMarks ?? (ICollection<string>)new HashSet<string>(StringComparer.Ordinal))
                : ContentMarks.Load();
            List<ContentDoc> visible = _store == null
                ? new List<ContentDoc>()
                : (_preview ? _store.VisibleFeed(marks, true) : _store.VisibleFeed(marks));
            // The same marks feed both the visible-feed filter and the card grouping.
            _groups = NoticeCards.Order(NoticeCards.FromFeed(visible, marks));

            // Local time, passed to each tile at creation.
            DateTime now = DateTime.Now;
            foreach (NoticeCard card in _groups.All())
            {
                NoticeTile tile = new NoticeTile(this, card, now) { Location = new Point(S(Pad), 0) };
                ContentDoc doc = card.Doc;
                // doc is a per-iteration local, so each handler refers to its own card.
                tile.ActionClicked += block => OnActionClick(block, doc);
                tile.DismissClicked += (s, e) => Dismiss(doc);
                _scroll.Content.Controls.Add(tile);
                _tiles.Add(tile);
            }

            LayoutContent();
        }

        private void LayoutContent()
        {
            int x = S(Pad);
            int colW = S(ContentWidth());
            int gap = S(TileGap);
            int bottom = S(Pad);

            // Example: 2 new and 1 read card show both captions; 0 new and 3 read show no
            // captions, just three tiles and the end line, because the read caption needs the new
            // caption.
            _showsEmpty = _tiles.Count == 0;
            _showsGroupNew = !_showsEmpty && _groups.Fresh.Count > 0;
            _showsGroupRead = _showsGroupNew && _groups.Read.Count > 0;
            _showsEnd = !_showsEmpty;

            _empty.Visible = _showsEmpty;
            _groupNew.Visible = _showsGroupNew;
            _groupRead.Visible = _showsGroupRead;
            _end.Visible = _showsEnd;

            if (_showsEmpty)
            {
                int h = _empty.Arrange(colW);
                _empty.SetBounds(x, bottom, colW, h);
                bottom += h;
            }
            else
            {
                int i = 0;
                if (_showsGroupNew)
                {
                    // Each caption is followed by an extra 8 design pixels before the first tile.
                    bottom = PlaceCaption(_groupNew, x, bottom, colW) + S(8);
                }
                while (i < _groups.Fresh.Count) bottom = PlaceTile(_tiles[i++], x, bottom, colW, gap);
                // PlaceTile already left a gap after the last new tile; one more gap widens the
                // break before the read group.
                if (_showsGroupRead)
                {
                    bottom += gap;
                    bottom = PlaceCaption(_groupRead, x, bottom, colW) + S(8);
                }
                while (i < _tiles.Count) bottom = PlaceTile(_tiles[i++], x, bottom, colW, gap);

                // After the last tile's gap, 8 more pixels before the end line.
                bottom += S(8);
                bottom = PlaceCaption(_end, x, bottom, colW);
            }

            bottom += S(Pad);
            // The scroll host gets the full content height so a list taller than the window
            // scrolls inside it.
            _scroll.SetContentHeight(bottom);

            // 44 design pixels for the title strip. Example at 96 DPI: content 300 gives 44 + 300
            // + 2 = 346, inside the limits; content 900 gives 946, clamped to 672, and the rest
            // scrolls.
            int captionHeight = S(44);
            int desired = captionHeight + bottom + Padding.Vertical;
            int clamped = Math.Max(S(MinWindowHeight), Math.Min(MaxWindowHeight, desired));
            ClientSize = new Size(S(WindowWidth), clamped);
        }

        private int PlaceCaption(Label caption, int x, int y, int width)
        {
            // Caption height is the font line height plus 2 pixels.
            int h = LineHeight(caption.Font) + S(2);
            caption.SetBounds(x, y, width, h);
            return y + h;
        }

        private int PlaceTile(NoticeTile tile, int x, int y, int width, int gap)
        {
            // Arrange returns the tile height for the given width; the returned y includes the
            // trailing gap.
            int h = tile.Arrange(width);
            tile.SetBounds(x, y, width, h);
            return y + h + gap;
        }

        // ---------- действия ----------

        private void OnActionClick(ContentBlock block, ContentDoc doc)
        {
            // Broadcast cards are handled first, whatever URL or action the clicked block carries.
            if (doc != null && doc.Broadcast != null)
            {
                AppLog.Write("content_click slot=bell block=broadcast id=" + doc.Broadcast.Id);
                if (_preview)
                {
                    return;
                }
                BroadcastNotice n = doc.Broadcast;
                // Copied to a local before the null check so an unsubscribe in between cannot
                // break the call.
                Action<BroadcastNotice> hBroadcast = BroadcastRequested;
                if (hBroadcast != null)
                {
                    hBroadcast(n);
                }
                // The window stays open only for a WebOffer button; any other or missing button
                // closes it.
                if (n.Button == null || n.Button.Action != BroadcastAction.WebOffer)
                {
                    Close();
                }
                return;
            }
            // A blocked URL is logged and ignored in both modes; an allowed one is only logged in
            // preview.
            if (!string.IsNullOrEmpty(block.Url))
            {
                if (!ContentUrl.IsAllowed(block.Url))
                {
                    AppLog.Write("content_link_blocked slot=bell block=" + block.Id);
                    return;
                }
                AppLog.Write("content_click slot=bell block=" + block.Id);
                if (_preview)
                {
                    return;
                }
                // A non-empty returned note is shown to the user in a message box.
                string note = ContentLinkOpen.OpenOrCopy(block.Url);
                if (note.Length > 0)
                {
                    MessageBox.Show(this, note, "Cydatra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            // No preview check on this path: the four known actions raise their event and close
            // the window in both modes; any other action is only logged.
            AppLog.Write("content_click slot=bell block=" + block.Id);
            switch (block.Action)
            {
                case "open_plans":
                    Raise(PlansRequested);
                    Close();
                    break;
                case "open_support":
                    Raise(SupportRequested);
                    Close();
                    break;
                case "open_phone":
                    Raise(PhoneRequested);
                    Close();
                    break;
                case "open_profile":
                    Raise(ProfileRequested);
                    Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Скрыть одну карточку за крестик: скрывается именно эта версия карточки.
        /// </summary>
        private void Dismiss(ContentDoc doc)
        {
            // Preview cards cannot be hidden.
            if (_preview)
            {
                return;
            }
            // The hidden key comes from the card's MarkKey; the list is then rebuilt with the new
            // mark.
            ContentMarks.Mark(ContentMarks.HiddenKey(doc.MarkKey), _store == null ? null : _store.LiveMarkKeys());
            Raise(MarksChanged);
            Rebuild();
        }

        /// <summary>
        /// Открыть форму — значит прочитать всё, что в ней есть. Ключи карточек,
        /// которых больше нет в ленте, при сохранении вычищаются.
        /// </summary>
        private void MarkVisibleRead()
        {
            if (_preview)
            {
                return;
            }
            // The ordered list keeps existing keys in order, with new ones appended.
            List<string> marks = ContentMarks.LoadOrdered();
            List<string> visibleNow = _store == null ? new List<string>() : _store.LiveMarkKeys();
            bool changed = false;
            foreach (NoticeTile tile in _tiles)
            {
                string key = ContentMarks.ReadKey(tile.Card.Doc.MarkKey);
                // Only keys not yet stored count; if every shown card was already read, nothing is
                // saved and MarksChanged is not raised.
                if (!marks.Contains(key))
                {
                    marks.Add(key);
                    changed = true;
                }
            }
            if (!changed)
            {
                return;
            }
            // Keys are pruned against the feed's live keys before saving.
            ContentMarks.Save(ContentMarks.Prune(marks, visibleNow, null));
            Raise(MarksChanged);
        }

        /// <summary>Пересобирает список — для сценарного раннера.</summary>
        internal void RebuildForTest()
        {
            Rebuild();
        }

        // ---------- данные снаружи ----------

        /// <summary>Плитки раздела — для сценариев; снаружи не меняют.</summary>
        internal IList<NoticeTile> Tiles
        {
            // A read-only wrapper over the live list, so callers see later rebuilds but cannot add
            // or remove tiles.
            get { return _tiles.AsReadOnly(); }
        }

        /// <summary>Как карточки разложились по группам.</summary>
        internal NoticeGroups Groups
        {
            get { return _groups; }
        }

        internal Label GroupNewCaption { get { return _groupNew; } }
        internal Label GroupReadCaption { get { return _groupRead; } }
        internal Label EndCaption { get { return _end; } }
        internal NoticeEmptyTile EmptyTile { get { return _empty; } }

        internal bool ShowsEmpty { get { return _showsEmpty; } }
        internal bool ShowsGroupNew { get { return _showsGroupNew; } }
        internal bool ShowsGroupRead { get { return _showsGroupRead; } }
        internal bool ShowsEnd { get { return _showsEnd; } }

        // ---------- служебное ----------

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first build happens here, after the handle exists, so S applies the real DPI.
            Rebuild();
        }

        /// <summary>
        /// Любой путь закрытия формы (крестик, Esc, кнопка на карточке) — одна точка:
        /// всё, что было на экране, считается прочитанным.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Runs after the FormClosing handlers, also when one of them sets Cancel.
            base.OnFormClosing(e);
            MarkVisibleRead();
        }

        /// <summary>
        /// Кэш обновлён (возможно, с сервера): пересобрать, если форма уже на экране.
        /// Хэндла может и не быть (форма создана, но OnLoad ещё не прошёл) — тогда
        /// пересборку сделает OnLoad.
        /// </summary>
        public void ContentUpdated()
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            Rebuild();
        }

        /// <summary>Колесо мыши — прокрутка списка, если курсор над ним.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The host takes the wheel only when the cursor is over it and it reports that it
            // scrolled; otherwise the base handling runs.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressing the key press keeps Esc from reaching the focused control as a
                // character.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        /// <summary>Рамка в один пиксель.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The frame is drawn only when the form is top-level.
            if (!TopLevel)
            {
                return;
            }
            // The frame colour is mixed from Brand.Border and Brand.TextFaint; Width − 1 and
            // Height − 1 keep the right and bottom edges inside the form.
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        // ---------- подписи и даты ----------

        private static readonly string[] Months = new[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };

        /// <summary>
        /// DateTime.MinValue counts as no date and yields an empty string. Otherwise the value is
        /// converted to local time and rendered as day plus genitive month name, e.g. day 5 of
        /// month 3 gives "5 марта".
        /// </summary>
        public static string FormatDate(DateTime utc)
        {
            if (utc == DateTime.MinValue) return string.Empty;
            DateTime local = utc.ToLocalTime();
            return local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Months[local.Month - 1];
        }

        /// <summary>
        /// UseMnemonic is off so an ampersand in the text shows literally; every caption starts
        /// hidden.
        /// </summary>
        private static Label Caption(string text, Font font, Color fore, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Font = font,
                ForeColor = fore,
                BackColor = Brand.Bg,
                TextAlign = align,
                UseMnemonic = false,
                Visible = false,
            };
        }
    }
}
