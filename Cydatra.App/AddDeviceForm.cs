/*
 * Shows a borderless dialog with a heading and four device tiles inside one white card. When a
 * tile is clicked, the form raises DeviceChosen with that tile's choice. The constructor builds
 * every control at unscaled design sizes. LayoutContent runs on load, or from LayoutForTest. It
 * picks a column count with PerRow and decides whether tiles stack. Then it places the tiles row
 * by row and sizes the card, the scroll content and the window to fit. Escape and the title bar's
 * close both close the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Cydatra.App.Ui;
using static Cydatra.App.Ui.LineIcons;

namespace Cydatra.App
{
    // "Добавить устройство": four device tiles under one heading.
    public sealed class AddDeviceForm : Form
    {
        public enum DeviceChoice { Iphone, Android, Tv, SecondPc }

        /// <summary>
        /// Sizes are design units at 96 DPI, scaled through S(). Example: the card is 600 − 2×16 =
        /// 568 wide, and its inner area is 568 − 2×22 = 524.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;
        /// <summary>
        /// TileGap and MinTile serve both as scaled spacing and, unscaled, as PerRow's inputs, so
        /// the column count does not change with DPI.
        /// </summary>
        internal const int TileGap = 12;
        internal const int MinTile = 150;
        private const int TileMinWide = 280;
        /// <summary>
        /// TileHeightListed is the tile height used when tiles are stacked; TileHeight is used when
        /// they sit side by side.
        /// </summary>
        private const int TileHeightListed = 124;
        private const int TileHeight = 64;

        internal const string SectionTitle = "Добавить устройство";
        internal const string PickTitle = "Выберите устройство";
        internal const string IphoneTitle = "iPhone";
        internal const string IphoneHint = "Приложение из App Store";
        internal const string AndroidTitle = "Android";
        internal const string AndroidHint = "Cydatra с нашего сайта";
        // ТВ stays on screen.
        internal const string TvTitle = "Телевизор";
        internal const string TvHint = "Пока в разработке";
        internal const string SecondPcTitle = "Второй компьютер";
        internal const string SecondPcHint = "Ноутбук или другой ПК";

        private ScrollHost _scroll;
        private Card _card;
        private Label _pickHeading;
        /// <summary>
        /// Holds the tiles in Tiles() order; LayoutContent turns each index into a row and column,
        /// filling each row left to right.
        /// </summary>
        private readonly List<DeviceTile> _tiles = new List<DeviceTile>();

        /// <summary>
        /// Returns a new list on every call, so callers can change it without touching the form;
        /// its order is the order of the tiles on screen.
        /// </summary>
        internal static List<DeviceChoice> Tiles() => new List<DeviceChoice>
        {
            DeviceChoice.Iphone,
            DeviceChoice.Android,
            DeviceChoice.Tv,
            DeviceChoice.SecondPc,
        };

        // Tiles per row: as many as fit, never under MinTile, and only a
        // count that divides the set evenly.
        internal static int PerRow(int count, int width, int gap, int minTile)
        {
            // Counts down from the full count and keeps the first n that both fits and divides
            // evenly. Worked example for 4 tiles, width 524, gap 12, min 150: n=4 gives 122 (too
            // narrow); n=3 gives 166 but leaves a remainder; n=2 gives 256, so the result is 2. A
            // count of 0 or 1 returns 1 without entering the loop.
            int n = Math.Max(1, count);
            for (; n > 1; n--)
            {
                // Integer division, so any leftover pixels are dropped from the tile width.
                int tile = (width - gap * (n - 1)) / n;
                bool even = count % n == 0;
                if (tile >= minTile && even) break;
            }
            return n;
        }

        /// <summary>
        /// Raised from PressTile with the choice bound to the clicked tile.
        /// </summary>
        public event Action<DeviceChoice> DeviceChosen;

        public AddDeviceForm()
        {
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Attaches an empty DeviceChosen handler, so tile presses in a preview reach a subscriber
        /// that does nothing.
        /// </summary>
        internal static AddDeviceForm CreateForPreview(string demo)
        {
            var form = new AddDeviceForm();
            form.DeviceChosen += _ => { };
            return form;
        }

        /// <summary>
        /// Rebuilt from Tiles() on every read, not taken from the tile controls.
        /// </summary>
        internal List<DeviceChoice> VisibleTiles { get { return Tiles(); } }
        /// <summary>
        /// Read-only view over the live tile list, in layout order.
        /// </summary>
        internal IList<DeviceTile> TileControls { get { return _tiles.AsReadOnly(); } }

        internal void PressTile(DeviceChoice choice)
        {
            // Copies the delegate into a local first, so an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            var h = DeviceChosen;
            if (h != null) h(choice);
        }

        private void Build()
        {
            Text = "Cydatra — " + SectionTitle;
            // Dpi autoscaling from a 96 DPI base; the layout code then uses S() for its own pixel
            // values.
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
            // A one-pixel padding keeps docked children off the outer pixel, where OnPaint draws
            // the border.
            Padding = new Padding(1);
            // KeyPreview lets OnKeyDown see Escape even when a child control has focus.
            KeyPreview = true;
            // Provisional height only; LayoutContent replaces it with one computed from the
            // content.
            ClientSize = new Size(S(WindowWidth), S(360));

            // One surface — grey page, white cards. No niches,
            // no gradients behind the cards.
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            var title = new TitleBar { Text = SectionTitle, ShowMinimize = false };
            title.CloseRequested += (_, __) => Close();
            Controls.Add(title);

            _card = new Card
            {
                Name = "chooserCard",
                Location = new Point(Pad, Pad),
                Width = CardWidth(),
            };
            // The card lives in the scroll host's content, so it can scroll once the window
            // reaches its height cap.
            _scroll.Content.Controls.Add(_card);

            // "Выберите устройство" heads the cards.
            _pickHeading = Heading(PickTitle, CardInset, CardInset, InnerWidth());
            _card.Controls.Add(_pickHeading);

            BuildTiles();
        }

        private void BuildTiles()
        {
            foreach (DeviceChoice c in Tiles())
            {
                // Each click lambda keeps its own choice through this copy.
                DeviceChoice captured = c;
                var tile = new DeviceTile
                {
                    Name = "deviceTile" + c,
                    Text = TitleOf(c),
                    Subtitle = HintOf(c),
                    Glyph = GlyphOf(c),
                    Width = S(InnerWidth()),
                    Height = S(64),
                    BackColor = Color.White,
                };
                tile.Click += (_, __) => PressTile(captured);
                _card.Controls.Add(tile);
                _tiles.Add(tile);
            }
        }

        internal static string TitleOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone: return IphoneTitle;
                case DeviceChoice.Android: return AndroidTitle;
                case DeviceChoice.Tv: return TvTitle;
                // Every value other than the three named cases falls through to the
                // second-computer text; HintOf and GlyphOf follow the same rule.
                default: return SecondPcTitle;
            }
        }

        internal static string HintOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone: return IphoneHint;
                case DeviceChoice.Android: return AndroidHint;
                case DeviceChoice.Tv: return TvHint;
                default: return SecondPcHint;
            }
        }

        private static Glyph GlyphOf(DeviceChoice choice)
        {
            switch (choice)
            {
                case DeviceChoice.Iphone: return Glyph.Apple;
                case DeviceChoice.Android: return Glyph.Android;
                case DeviceChoice.Tv: return Glyph.Tv;
                default: return Glyph.Laptop;
            }
        }

        private static int CardWidth() { return WindowWidth - Pad * 2; }
        private static int InnerWidth() { return CardWidth() - CardInset * 2; }

        private int S(int value)
        {
            // Before the handle exists, the value passes through unscaled; after that, Dpi.Scale
            // converts it for this window.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            int innerW = S(InnerWidth());

            _pickHeading.SetBounds(S(CardInset), S(CardInset), innerW, _pickHeading.Height);
            int tileTop = S(CardInset) + _pickHeading.Height + S(TileGap);

            int gap = S(TileGap);
            // PerRow and the stacked test use unscaled design values, while tileW is built from
            // scaled widths.
            int perRow = PerRow(_tiles.Count, InnerWidth(), TileGap, MinTile);
            int tileW = (innerW - gap * (perRow - 1)) / perRow;
            // A tile squeezed this narrow lets its text press on the
            // badge, so it stacks; on a wide row it stays side by side.
            bool stacked = (InnerWidth() - TileGap * (perRow - 1)) / perRow < TileMinWide;
            // With the default four tiles, the unscaled width is (524 − 12)/2 = 256, which is
            // under 280, so the tiles stack at 124 high.
            int tileH = S(stacked ? TileHeightListed : TileHeight);

            int bottom = tileTop;
            for (int i = 0; i < _tiles.Count; i++)
            {
                int col = i % perRow, row = i / perRow;
                // bottom ends up as the top of the last row, and the card height is derived from
                // it.
                bottom = tileTop + row * (tileH + gap);
                _tiles[i].Stacked = stacked;
                _tiles[i].Bounds = new Rectangle(
                    S(CardInset) + col * (tileW + gap), bottom, tileW, tileH);
                _tiles[i].Invalidate();
            }

            // At 96 DPI: tileTop = 22 + 22 + 12 = 56. The second row starts at 56 + 136 = 192, so
            // the card is 192 + 124 + 22 = 338 high. With no tiles, the card ends just below the
            // heading.
            int cardH = (_tiles.Count == 0 ? tileTop : bottom + tileH) + S(CardInset);
            _card.Height = cardH;
            _card.SetBounds(S(Pad), S(Pad), S(CardWidth()), _card.Height);

            int contentBottom = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentBottom);

            // 44 units sit above the scrolled content, plus the padding top and bottom. Example:
            // 44 + (16 + 338 + 16) + 2 = 416, which is under the 672 cap.
            int want = S(44) + contentBottom + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(MaxWindowHeight, want));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Layout waits for load so the handle exists and S() scales.
            LayoutContent();
        }

        // Exposes the layout pass for previews/tests that never enter a
        // message loop.
        internal void LayoutForTest() { LayoutContent(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The scroll host takes the wheel only when the cursor is over it and it reports that
            // it scrolled; otherwise the form handles it.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // SuppressKeyPress keeps the Escape key from reaching the focused child after the
                // form closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        // Hairline border for a borderless window.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // When the form is hosted as a child rather than a top-level window, no border is
            // drawn.
            if (!TopLevel) return;

            // The 1-pixel rectangle runs to Width−1 and Height−1 so its right and bottom edges
            // fall inside the window.
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        private static Label Heading(string text, int x, int y, int width)
        {
            // The heading's height reuses CardInset (22 units); UseMnemonic is off, so an
            // ampersand in the text shows as written.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = new Rectangle(x, y, width, CardInset),
                Font = Brand.FontHeading,
                ForeColor = Brand.Text,
                BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
            };
        }
    }
}
