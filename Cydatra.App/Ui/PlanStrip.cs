/*
 * Lays out and paints a rounded tile that shows up to four plan facts (tariff, status, devices,
 * remaining traffic), or a title and subtitle note when there are none, with an optional action
 * button. Apply turns a PlanStripModel into a fact list and a button state. Relayout then measures
 * the texts and passes the widths to the static Compute. The Placement of rectangles that Compute
 * returns is stored and read by OnPaint and by the tooltip. Compute picks a single row or a
 * two-row grid, hides facts or adds icon badges to fit the width, and scales every design size by
 * the control height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    /// <summary>Карточка тарифа на главном: тариф, статус, устройства и остаток трафика,
    /// плюс кнопка действия. Всё читается с одной модели, Apply только показывает.</summary>
    internal sealed class PlanStrip : Control
    {
        /// <summary>
        /// Design sizes in pixels for the 68-pixel row height; each use goes through ScaleFor, so
        /// they grow or shrink with the control height.
        /// </summary>
        internal const int PadV = 12;
        internal const int PadH = 16;
        internal const int LabelHeight = 16;
        internal const int ValueHeight = 20;
        internal const int BarGap = 4;
        /// <summary>Содержимое ряда по высоте: подпись, значение и полоса.</summary>
        internal const int RowContent = LabelHeight + ValueHeight + BarGap + 4;
        /// <summary>Зазор между рядами сетки.</summary>
        internal const int GridRowGap = 8;
        /// <summary>Содержимое сетки по высоте: две строки фактов и зазор между ними.</summary>
        internal const int GridContent = LabelHeight + ValueHeight + GridRowGap
            + LabelHeight + ValueHeight + BarGap + 4;
        /// <summary>Высота в один ряд. Дизайн-макет 580×68, подпись 13, значение 16/600, полоса 4.</summary>
        public const int RowHeight = PadV + RowContent + PadV;
        /// <summary>Высота в два ряда.</summary>
        public const int GridHeight = PadV + GridContent + PadV;
        /// <summary>Высота в дизайн-макете (в один ряд) – размер в конструкторе.</summary>
        public const int DesignHeight = RowHeight;
        /// <summary>Минимальное содержимое ряда: при меньшей доступной ширине включается сетка.</summary>
        internal const int RowMinContent = 548;
        /// <summary>Минимальная ширина плашки: уже неё плашка не сжимается, пока позволяет ширина контрола.</summary>
        internal const int MinTileWidth = 560;
        /// <summary>
        /// Gap between facts in a row without a button, and between the two grid columns.
        /// </summary>
        internal const int FactGap = 24;
        /// <summary>Зазор в ряд с иконками, когда обычный зазор не помещается.</summary>
        internal const int FactGapWithIcons = 16;
        /// <summary>Зазор между фактами рядом с кнопкой.</summary>
        internal const int FactGapBesideCta = 16;
        /// <summary>Значок слева от подписи факта: мягкий акцентный фон и линейная иконка, 32 пк.</summary>
        internal const int BadgeSize = 32;
        /// <summary>Линейная иконка в значке: 16 пк, как в остальном интерфейсе.</summary>
        internal const int BadgeGlyph = 16;
        /// <summary>
        /// Space between a badge and its fact's label.
        /// </summary>
        internal const int BadgeGap = 12;
        /// <summary>
        /// Button sizes: gap before the button, its height (clamped to the control height), padding
        /// on each side of its text, and its minimum width. A 50-pixel text gives max(96, 50 +
        /// 2·16) = 96; an 80-pixel text gives 112.
        /// </summary>
        internal const int CtaGap = 16;
        internal const int CtaHeight = 38;
        internal const int CtaPad = 16;
        internal const int CtaMinWidth = 96;
        /// <summary>Первый столбец сетки не шире этой ширины при соседней кнопке.</summary>
        internal const int GridFirstColumnMax = 150;
        /// <summary>
        /// A fact with a traffic bar is never narrower than this before proportional shrinking.
        /// </summary>
        internal const int MinBarWidth = 64;
        /// <summary>Запас к измеренной ширине текста, чтобы значение не уходило в многоточие.</summary>
        internal const int MeasureSafety = 4;

        /// <summary>
        /// Tile corner radius, scaled like the other sizes when painting.
        /// </summary>
        internal const int CornerRadius = 12;
        /// <summary>Заливка плашки.</summary>
        internal static readonly Color TileFill = Brand.Surface;
        internal static readonly Font ValueFont = Brand.FontBodySemibold;

        /// <summary>
        /// Labels double as keys: FactIndex finds the devices and tariff facts by them for
        /// dropping, and GlyphOf picks the badge icon by them, so renaming one changes both.
        /// </summary>
        private const string TariffLabel = "Ваш тариф";
        private const string StatusLabel = "Статус";
        private const string DevicesLabel = "Устройств";
        private const string TrafficLabel = "Осталось трафика";

        private readonly FlatButton _cta;
        private readonly ToolTip _tip;
        /// <summary>
        /// Never null: Apply replaces a null model with an empty one, so Relayout and OnPaint read
        /// it directly.
        /// </summary>
        private PlanStripModel _model = new PlanStripModel();
        /// <summary>
        /// Result of the last Compute; its Facts array is indexed like _facts.
        /// </summary>
        private Placement _placement;
        /// <summary>
        /// Shown facts in order tariff, status, devices, traffic. A fact with an empty value is not
        /// added, so indices shift and the list may hold fewer than four.
        /// </summary>
        private readonly List<Fact> _facts = new List<Fact>(4);
        private bool _grid;
        /// <summary>
        /// Guards Relayout against reentry while it sets the button bounds, which may raise layout
        /// again.
        /// </summary>
        private bool _laying;

        public event EventHandler CtaClicked;

        public PlanStrip()
        {
            // Custom painting with double buffering; ResizeRedraw repaints the whole control on
            // each size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            // Setting Size here can raise OnSizeChanged before _cta and _tip exist; Relayout
            // returns early while _tip is null.
            Size = new Size(580, DesignHeight);
            // Кнопка действия; её вид и текст задаёт Apply по модели.
            _cta = new FlatButton { Kind = FlatButtonKind.Tonal, Font = Brand.FontBodyBold, BackColor = TileFill, Visible = false };
            _cta.Click += delegate { Raise(); };
            Controls.Add(_cta);
            _tip = new ToolTip { InitialDelay = 400, AutoPopDelay = 8000, ReshowDelay = 200 };
            // First layout once the button and tooltip exist, using the default empty model.
            Relayout();
        }

        public PlanStripModel Model { get { return _model; } }

        /// <summary>Раскладка в два ряда (высота 112).</summary>
        public bool GridLayout
        {
            get { return _grid; }
            set
            {
                // An unchanged value does nothing, so setting it on every parent layout pass costs
                // no relayout.
                if (_grid == value) return;
                _grid = value;
                Relayout();
                Invalidate();
            }
        }

        internal FlatButton Cta { get { return _cta; } }
        internal System.Drawing.Rectangle TileBounds { get { return _placement.Tile; } }

        /// <summary>Плашку показывают, только когда модель видима и в ней есть факты или заголовок.</summary>
        public static bool ShowsTile(PlanStripModel model)
        {
            return model != null && model.Visible && (model.HasFacts || !string.IsNullOrEmpty(model.Title));
        }

        public static bool UsesGrid(int availableDesignWidth)
        {
            // The grid is used when the width left after one badge is under the row minimum. 580
            // leaves 548 and stays a row; 570 leaves 538 and switches to the grid.
            return availableDesignWidth - BadgeSize < RowMinContent;
        }

        public static int HeightFor(bool grid)
        {
            // 68 for a row and 112 for the grid; this is also the natural height that ScaleFor
            // divides by.
            return grid ? GridHeight : RowHeight;
        }

        public void Apply(PlanStripModel model)
        {
            // Facts are rebuilt from scratch on each call; a fact whose value is null or empty is
            // skipped by AddFact.
            _model = model ?? new PlanStripModel();
            _facts.Clear();
            if (_model.HasFacts)
            {
                AddFact(TariffLabel, _model.Tariff, Brand.Text, false);
                AddFact(StatusLabel, _model.Status, ToneColor(_model.StatusTone), false);
                AddFact(DevicesLabel, _model.Devices, _model.DevicesOver ? Brand.Warn : Brand.Text, false);
                // Only the traffic fact can carry a bar, and only when the model says to show it.
                AddFact(TrafficLabel, _model.TrafficValue, _model.TrafficEmpty ? Brand.Danger : Brand.Text, _model.ShowsBar);
            }
            // The button shows only when the policy allows it for this kind, there is text, and
            // the button kind is Primary or Tonal. Relayout repeats the same check against the
            // button text.
            bool cta = PlanStripPolicy.ShowsCta(_model.Kind) && !string.IsNullOrEmpty(_model.CtaText)
                && (_model.CtaKind == PlanCtaKind.Primary || _model.CtaKind == PlanCtaKind.Tonal);
            _cta.Text = _model.CtaText ?? string.Empty;
            // The button is filled as Primary either for a Primary button kind or for the X2 strip
            // kind; otherwise it is tonal.
            _cta.Kind = _model.CtaKind == PlanCtaKind.Primary || _model.Kind == PlanStripKind.X2
                ? FlatButtonKind.Primary : FlatButtonKind.Tonal;
            _cta.Visible = cta;
            // Layout must follow the new facts and button state before the repaint reads
            // _placement.
            Relayout();
            Invalidate();
        }

        private int FactIndex(string label)
        {
            // Ordinal match on the label. Returns -1 when that fact was skipped, and Compute
            // ignores -1 as a drop index.
            for (int i = 0; i < _facts.Count; i++)
                if (string.Equals(_facts[i].Label, label, StringComparison.Ordinal)) return i;
            return -1;
        }

        private void AddFact(string label, string value, Color color, bool bar)
        {
            // An empty value would draw as a blank cell, so the fact is left out entirely.
            if (string.IsNullOrEmpty(value)) return;
            _facts.Add(new Fact { Label = label, Value = value, Color = color, Bar = bar });
        }

        private static Color ToneColor(PlanAccent tone)
        {
            // Warning and Critical map to the warning and danger colors; any other tone uses the
            // normal text color.
            if (tone == PlanAccent.Warning) return Brand.Warn;
            if (tone == PlanAccent.Critical) return Brand.Danger;
            return Brand.Text;
        }

        public void Relayout()
        {
            // During construction _tip is still null, and while _laying is set a nested call is
            // ignored.
            if (_tip == null || _laying) return;
            _laying = true;
            try
            {
                // Uses the button text already set by Apply, which is never null, so the layout
                // agrees with what the button shows.
                bool cta = PlanStripPolicy.ShowsCta(_model.Kind) && _cta.Text.Length > 0
                    && (_model.CtaKind == PlanCtaKind.Primary || _model.CtaKind == PlanCtaKind.Tonal);
                // The measuring slack scales with height like the other sizes.
                int safety = ScaleFor(MeasureSafety, Height, _grid);
                int[] natural = new int[_facts.Count];
                bool[] bars = new bool[_facts.Count];
                for (int i = 0; i < _facts.Count; i++)
                {
                    Fact fact = _facts[i];
                    // Natural width is the wider of label and value, plus slack. It drives both
                    // Compute and the clipping test for the tooltip.
                    natural[i] = Math.Max(Measure(fact.Label, Brand.FontSmall), Measure(fact.Value, ValueFont)) + safety;
                    bars[i] = fact.Bar;
                }
                // Note mode: there are no facts to list but the tile still shows, sized by the
                // wider of title and subtitle.
                bool note = !_model.HasFacts && ShowsTile(_model);
                int noteWidth = note
                    ? Math.Max(Measure(_model.Title, ValueFont), Measure(_model.Subtitle, Brand.FontSmall)) + safety
                    : 0;
                // A hidden tile gets an empty placement, so the button bounds become empty and
                // OnPaint draws only the background.
                _placement = ShowsTile(_model)
                    ? Compute(Width, Height, _grid, natural, bars, cta, cta ? Measure(_cta.Text, _cta.Font) : 0,
                        note, noteWidth, FactIndex(DevicesLabel), FactIndex(TariffLabel))
                    : new Placement { Facts = new FactPlace[0] };
                // The button is placed as a child control; OnPaint does not draw it.
                _cta.Bounds = _placement.Cta;
                UpdateTip(natural);
            }
            finally
            {
                _laying = false;
            }
        }

        /// <summary>Масштабирует размер из дизайна по высоте контрола.</summary>
        internal static int Scale(int value, int height)
        {
            return ScaleFor(value, height, false);
        }

        internal static int ScaleFor(int value, int height, bool grid)
        {
            int natural = HeightFor(grid);
            if (height <= 0 || height == natural) return value;
            // Rounds to nearest. 12 at height 80 in a row gives (960 + 34) / 68 = 14. A zero or
            // negative height, or the natural height, returns the design value unchanged.
            return (value * height + natural / 2) / natural;
        }

        /// <param name="factWidths">Естественная ширина подписи и значения каждого факта.</param>
        internal static Placement Compute(int width, int height, bool grid, int[] factWidths, bool[] factBars,
            bool cta, int ctaTextWidth, bool note, int noteWidth, int dropFirst, int dropNext = -1)
        {
            // Every design size below passes through this scaler for the given height and layout.
            Func<int, int> s = delegate(int value) { return ScaleFor(value, height, grid); };
            int count = factWidths == null ? 0 : factWidths.Length;
            Placement result = new Placement { Facts = new FactPlace[count] };
            int unit = s(PadH);
            int top = s(PadV);
            // Button width is the larger of its minimum and its text plus padding; ctaBand adds
            // the gap before it.
            int ctaButton = cta ? Math.Max(s(CtaMinWidth), ctaTextWidth + s(CtaPad) * 2) : 0;
            int ctaBand = cta ? s(CtaGap) + ctaButton : 0;
            // Facts sit closer together beside the button than in a row without one.
            int bandStep = cta ? s(FactGapBesideCta) : s(FactGap);
            int[] widths = new int[count];
            for (int i = 0; i < widths.Length; i++)
            {
                // Negative widths are clamped to zero.
                widths[i] = Math.Max(0, factWidths[i]);
                // Полоса трафика занимает всю ячейку, поэтому ячейка не уже минимальной полосы.
                if (factBars != null && i < factBars.Length && factBars[i])
                    widths[i] = Math.Max(widths[i], s(MinBarWidth));
            }
            bool[] gone = new bool[widths.Length];
            // Only a single row with a button can drop facts. The devices fact goes first, then
            // the tariff fact, each only while the row, button band and outer padding still exceed
            // the width. The last remaining fact is never dropped.
            if (!note && !grid && cta)
            {
                int left = count;
                foreach (int drop in new[] { dropFirst, dropNext })
                {
                    if (drop >= 0 && drop < widths.Length && !gone[drop] && left > 1
                        && RowWidth(widths, gone, bandStep) + ctaBand + unit * 2 > width)
                    { gone[drop] = true; left--; }
                }
            }
            // Значок слева от подписи: своя полоса у каждого оставшегося факта.
            int bandLeft = s(BadgeSize) + s(BadgeGap);
            int remaining = 0;
            for (int i = 0; i < gone.Length; i++) if (!gone[i]) remaining++;
            // Badges are added only in a row with facts and no button. The row first tries the
            // normal gap, then the tighter icon gap. If neither fits, it has no icons and keeps
            // the normal gap.
            if (!note && !grid && !cta && widths.Length > 0)
            {
                if (RowWidth(widths, gone, bandStep) + bandLeft * remaining + unit * 2 <= width)
                    result.Icons = true;
                else if (RowWidth(widths, gone, s(FactGapWithIcons)) + bandLeft * remaining + unit * 2 <= width)
                { result.Icons = true; bandStep = s(FactGapWithIcons); }
            }
            int factsWidth;
            // Note mode, or no facts at all, sizes the content by the note width.
            if (note || widths.Length == 0) factsWidth = noteWidth;
            else if (grid)
            {
                // Grid columns take the widest even-index and odd-index facts; with a button, the
                // first column is capped at 150 design pixels.
                int first = ColumnWidth(widths, 0);
                int next = ColumnWidth(widths, 1);
                if (cta) first = Math.Min(first, s(GridFirstColumnMax));
                factsWidth = first + s(FactGap) + next;
            }
            else factsWidth = RowWidth(widths, gone, bandStep) + (result.Icons ? bandLeft * remaining : 0);
            // Сетку без кнопки растягивают во всю ширину, остальное сжимают по содержимому.
            int groupWidth = Math.Max(0, grid && !note && widths.Length > 0 && !cta ? width
                    : Math.Min(width, factsWidth + ctaBand + unit * 2));
            // The group of facts and button is centered in the control, and its width never
            // exceeds the control width.
            int groupLeft = (width - groupWidth) / 2;
            // The tile is at least 560 design pixels wide when the control allows it, so a short
            // row still sits on a wide centered tile. At width 700 with a 400-pixel group, the
            // tile is 560 wide and starts at 70.
            int tileWidth = Math.Max(groupWidth, Math.Min(width, s(MinTileWidth)));
            result.Tile = new Rectangle((width - tileWidth) / 2, 0, tileWidth, height);
            int contentLeft = groupLeft + unit;
            // Room for facts is the group minus padding on both sides and the button band, never
            // negative.
            int room = Math.Max(0, groupWidth - unit * 2 - ctaBand);
            if (cta)
            {
                // The button sits at the right end of the group, vertically centered, and shrinks
                // if the group is narrower than the button.
                int buttonWidth = Math.Min(ctaButton, Math.Max(0, groupWidth - unit * 2));
                int buttonHeight = Math.Min(s(CtaHeight), height);
                result.Cta = new Rectangle(groupLeft + groupWidth - unit - buttonWidth, (height - buttonHeight) / 2,
                    buttonWidth, buttonHeight);
            }
            if (note || widths.Length == 0)
            {
                // Title and subtitle are stacked and centered vertically as one block, both
                // spanning the full room.
                int noteHeight = s(ValueHeight) + s(LabelHeight);
                int noteTop = (height - noteHeight) / 2;
                result.NoteTitle = new Rectangle(contentLeft, noteTop, room, s(ValueHeight));
                result.NoteSubtitle = new Rectangle(contentLeft, noteTop + s(ValueHeight), room, s(LabelHeight));
                return result;
            }
            // The grid ignores dropping and icons; the row gets the gone flags, the chosen gap and
            // the badge band.
            if (grid) LayoutGrid(result, widths, factBars, cta, contentLeft, room, top, s);
            else LayoutRow(result, widths, factBars, contentLeft, room, top, bandStep, gone, result.Icons ? bandLeft : 0, s);
            return result;
        }

        private static int RowWidth(int[] widths, bool[] gone, int gap)
        {
            int total = 0;
            int shown = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                if (gone[i]) continue;
                total += widths[i];
                shown++;
            }
            // Sum of shown widths plus one gap between each neighbouring pair: widths 100, 80 and
            // 60 with gap 24 give 288.
            return total + gap * Math.Max(0, shown - 1);
        }

        private static void LayoutRow(Placement result, int[] widths, bool[] bars, int contentLeft, int room, int top,
            int gap, bool[] gone, int iconBand, Func<int, int> s)
        {
            int count = widths.Length;
            int shown = 0;
            int total = 0;
            for (int i = 0; i < count; i++)
            {
                if (gone[i]) continue;
                shown++;
                total += widths[i];
            }
            // Spacing counts the gaps between shown facts and one badge band per shown fact.
            int spacing = gap * Math.Max(0, shown - 1) + iconBand * shown;
            int[] cells = new int[count];
            for (int i = 0; i < count; i++) cells[i] = gone[i] ? 0 : widths[i];
            // Cells shrink only when the facts overflow. Room 300 with three shown facts and gap
            // 24 gives spacing 48. Widths 100, 150 and 150 total 400, leaving 252 available, so
            // the cells become 63, 94 and 94.
            if (total + spacing > room && total > 0)
            {
                // Не помещается: факты сжимаются пропорционально своей ширине.
                int available = Math.Max(0, room - spacing);
                for (int i = 0; i < count; i++)
                    cells[i] = gone[i] ? 0 : (int)Math.Floor((double)widths[i] * available / total);
            }
            int x = contentLeft;
            for (int i = 0; i < count; i++)
            {
                if (gone[i])
                {
                    // A dropped fact gets an empty placement, whose zero value width makes OnPaint
                    // skip it; x does not advance.
                    result.Facts[i] = new FactPlace();
                    continue;
                }
                Rectangle badge = Rectangle.Empty;
                if (iconBand > 0)
                {
                    int size = s(BadgeSize);
                    // The badge is centered on the label-plus-value block, then x moves past the
                    // badge and its gap.
                    badge = new Rectangle(x, top + (s(LabelHeight) + s(ValueHeight) - size) / 2, size, size);
                    x += iconBand;
                }
                FactPlace place = Place(x, top, cells[i], bars != null && i < bars.Length && bars[i], s);
                place.Badge = badge;
                result.Facts[i] = place;
                x += cells[i] + gap;
            }
        }

        private static void LayoutGrid(Placement result, int[] widths, bool[] bars, bool cta, int contentLeft, int room,
            int top, Func<int, int> s)
        {
            int gap = s(FactGap);
            int first;
            int second;
            if (cta)
            {
                // With a button, the first column keeps its natural width up to 150 and the second
                // takes the rest.
                first = Math.Min(Math.Min(ColumnWidth(widths, 0), s(GridFirstColumnMax)), Math.Max(0, room - gap));
                second = Math.Max(0, room - gap - first);
            }
            else
            {
                // Without a button the room splits in half: room 500 with gap 24 gives two columns
                // of 238.
                first = Math.Max(0, (room - gap) / 2);
                second = Math.Max(0, room - gap - first);
            }
            int secondTop = top + s(LabelHeight) + s(ValueHeight) + s(GridRowGap);
            for (int i = 0; i < widths.Length; i++)
            {
                // Facts fill the grid left to right, then top to bottom: indices 0 and 1 on the
                // first row, 2 and 3 on the second.
                int column = i % 2;
                int x = column == 0 ? contentLeft : contentLeft + first + gap;
                int cell = column == 0 ? first : second;
                bool bar = bars != null && i < bars.Length && bars[i];
                // A bar spans its whole column; plain text keeps its natural width, up to the
                // column width.
                int cellWidth = bar ? cell : Math.Min(widths[i], cell);
                result.Facts[i] = Place(x, i < 2 ? top : secondTop, cellWidth, bar, s);
            }
        }

        private static FactPlace Place(int x, int top, int width, bool bar, Func<int, int> s)
        {
            FactPlace place = new FactPlace();
            // Label above value above an optional bar, each as wide as the cell.
            place.Label = new Rectangle(x, top, width, s(LabelHeight));
            place.Value = new Rectangle(x, top + s(LabelHeight), width, s(ValueHeight));
            if (bar)
                place.Bar = new Rectangle(x, top + s(LabelHeight) + s(ValueHeight) + s(BarGap), width, Math.Max(1, s(4)));
            return place;
        }

        private static int ColumnWidth(int[] widths, int column)
        {
            int max = 0;
            // Steps over every other index, giving the widest fact in that grid column; an empty
            // array gives 0.
            for (int i = column; i < widths.Length; i += 2) max = Math.Max(max, widths[i]);
            return max;
        }

        private static int Sum(int[] values)
        {
            int total = 0;
            foreach (int value in values) total += value;
            return total;
        }

        private static int Measure(string text, Font font)
        {
            // Null or empty text measures as zero; NoPadding matches the flags used when drawing.
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private void Raise()
        {
            // The handler is copied before the null check, so an unsubscribe between the check and
            // the call cannot leave it null.
            EventHandler handler = CtaClicked;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void UpdateTip(int[] natural)
        {
            // Подсказка: примечание о пустом трафике и полные значения, если какое-то обрезано.
            List<string> lines = new List<string>(_facts.Count + 1);
            // Empty traffic puts the subtitle in the tip, and any clipped value adds every fact as
            // label and value. With neither, the tip is set to an empty string.
            if (_model.TrafficEmpty && !string.IsNullOrEmpty(_model.Subtitle)) lines.Add(_model.Subtitle);
            if (_placement.Facts != null)
            {
                bool clipped = false;
                for (int i = 0; i < _placement.Facts.Length && i < natural.Length; i++)
                    if (_placement.Facts[i].Value.Width < natural[i]) clipped = true;
                if (clipped) foreach (Fact fact in _facts) lines.Add(fact.Label + ": " + fact.Value);
            }
            _tip.SetToolTip(this, string.Join(Environment.NewLine, lines.ToArray()));
        }

        internal string TipText { get { return _tip.GetToolTip(this); } }

        /// <summary>
        /// Both size and layout changes rerun the layout, so the placement follows the current
        /// bounds.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }
        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Relayout(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            Rectangle tile = _placement.Tile;
            // Only the background is drawn for a hidden or degenerate tile.
            if (tile.Width <= 1 || tile.Height <= 1 || !ShowsTile(_model)) return;
            // Inset by half a pixel so the antialiased rounded edge stays within the tile
            // rectangle.
            RectangleF fill = new RectangleF(tile.X + 0.5f, tile.Y + 0.5f, tile.Width - 1f, tile.Height - 1f);
            Brand.FillRounded(g, fill, ScaleFor(CornerRadius, Height, _grid), TileFill);
            const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Note mode draws the title, in the danger color for a critical accent, and then the
            // muted subtitle.
            if (_placement.Facts == null || _placement.Facts.Length == 0 || !_model.HasFacts)
            {
                TextRenderer.DrawText(g, _model.Title ?? string.Empty, ValueFont, _placement.NoteTitle,
                    _model.Accent == PlanAccent.Critical ? Brand.Danger : Brand.Text, TileFill, flags);
                TextRenderer.DrawText(g, _model.Subtitle ?? string.Empty, Brand.FontSmall, _placement.NoteSubtitle,
                    Brand.TextMuted, TileFill, flags);
                return;
            }
            for (int i = 0; i < _placement.Facts.Length && i < _facts.Count; i++)
            {
                FactPlace place = _placement.Facts[i];
                Fact fact = _facts[i];
                // Zero width marks a dropped fact.
                if (place.Value.Width <= 0) continue;
                if (place.Badge.Width > 0)
                {
                    // Badge: a rounded soft-accent square with the fact's icon centered inside it.
                    Brand.FillRounded(g, place.Badge, ScaleFor(10, Height, _grid), Brand.AccentSoft);
                    int glyph = ScaleFor(BadgeGlyph, Height, _grid);
                    LineIcons.Draw(g, GlyphOf(fact.Label),
                        new RectangleF(place.Badge.X + (place.Badge.Width - glyph) / 2f,
                            place.Badge.Y + (place.Badge.Height - glyph) / 2f, glyph, glyph),
                        Brand.Accent);
                }
                TextRenderer.DrawText(g, fact.Label, Brand.FontSmall, place.Label, Brand.TextSubtle, TileFill, flags);
                TextRenderer.DrawText(g, fact.Value, ValueFont, place.Value, fact.Color, TileFill, flags);
                // The bar draws the model fraction, zero when none is set, together with the
                // empty-traffic state.
                if (fact.Bar && place.Bar.Width > 0)
                    TrafficBar.PaintBar(g, place.Bar, _model.Fraction.GetValueOrDefault(), _model.TrafficEmpty);
            }
        }

        internal static LineIcons.Glyph GlyphOf(string label)
        {
            // Any label other than tariff, status or devices gets the traffic icon.
            if (string.Equals(label, TariffLabel, StringComparison.Ordinal)) return LineIcons.Glyph.Gem;
            if (string.Equals(label, StatusLabel, StringComparison.Ordinal)) return LineIcons.Glyph.CalendarClock;
            if (string.Equals(label, DevicesLabel, StringComparison.Ordinal)) return LineIcons.Glyph.MonitorSmartphone;
            return LineIcons.Glyph.ArrowDownUp;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not a child control, so it is disposed here; the button goes with
            // Controls in the base class.
            if (disposing && _tip != null) _tip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// One shown fact: its label, value text, value color and whether it draws the traffic bar.
        /// </summary>
        private sealed class Fact
        {
            public string Label;
            public string Value;
            public Color Color;
            public bool Bar;
        }

        /// <summary>
        /// Rectangles for one fact. All are empty for a dropped fact, Bar is empty without a bar,
        /// and Badge is empty without icons.
        /// </summary>
        internal struct FactPlace
        {
            public Rectangle Label;
            public Rectangle Value;
            public Rectangle Bar;
            public Rectangle Badge;
        }

        /// <summary>
        /// Full layout result. Facts matches _facts by index, and Cta is empty without a button.
        /// The note rectangles are set only in note mode, and Icons tells whether badges were
        /// placed.
        /// </summary>
        internal struct Placement
        {
            public Rectangle Tile;
            public FactPlace[] Facts;
            public Rectangle Cta;
            public Rectangle NoteTitle;
            public Rectangle NoteSubtitle;
            public bool Icons;
        }
    }
}
