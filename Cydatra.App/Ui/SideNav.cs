/*
 * Builds and draws a vertical navigation rail for a WinForms window. A stateless policy class
 * decides which items appear, which one is highlighted for a section stack, and where each row
 * sits. A control applies those decisions to one button per item. Rows are placed in design pixels
 * at a fixed design width, then scaled by the control's real width over that design width, both
 * when button bounds are set and when the brand strip and dividers are painted. Placement tries
 * regular metrics first and switches to compact ones only when the footer would be pushed past the
 * available height. Callers set items, labels, chips and the highlight through public methods, and
 * clicks come back through one event that carries the item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Holds no state: every method derives its result only from its arguments and the constants
    /// below, all in unscaled design pixels.
    /// </summary>
    internal static class SideNavPolicy
    {
        /// <summary>
        /// Design widths of the rail in wide and narrow mode; DesignWidth in SideNav picks one of
        /// these as the base for all scaling.
        /// </summary>
        internal const int Width = 224;
        internal const int NarrowWidth = 196;
        internal const int SectionWidth = 600;
        internal const int BrandHeight = 44;
        internal const int PillInset = 8;
        internal const int IconLeft = 20;
        internal const int IconSize = 18;
        internal const int LabelLeft = 50;
        internal const int NarrowIconSize = 16;
        internal const int ChipHeight = 20;
        internal const int ChipPadH = 8;
        internal const int ChipGap = 8;
        internal const int MarkWidth = 3;
        internal const int MarkHeight = 16;
        internal const int PillRadius = 10;
        internal const int AvatarSize = 24;
        internal const int DotSize = 8;

        /// <summary>
        /// Client widths below 826 select narrow mode, so 825 gives a 196-wide rail and 826 gives
        /// 224.
        /// </summary>
        internal static bool NarrowFor(int clientWidth) { return clientWidth < 826; }

        internal static int WidthFor(int clientWidth) { return NarrowFor(clientWidth) ? NarrowWidth : Width; }

        internal static int IconSizeFor(bool narrow) { return narrow ? NarrowIconSize : IconSize; }

        /// <summary>
        /// The label starts 12 past the icon: 20 + 18 + 12 = 50 in wide mode, 20 + 16 + 12 = 48 in
        /// narrow mode.
        /// </summary>
        internal static int LabelLeftFor(bool narrow) { return IconLeft + IconSizeFor(narrow) + 12; }

        /// <summary>
        /// Space left for a label inside the pill. It is the rail width minus the 1px right border,
        /// both pill insets, and the label offset measured from the pill, minus a right reserve of
        /// 28 for Support or 12 otherwise. Wide mode gives 224 - 1 - 16 - 42 - 12 = 153, or 137 for
        /// Support; narrow mode gives 127 and 111.
        /// </summary>
        internal static int LabelRoom(bool narrow, bool support)
        {
            return (narrow ? NarrowWidth : Width) - 1 - PillInset * 2 - (LabelLeftFor(narrow) - 8) - (support ? 28 : 12);
        }

        /// <summary>
        /// Maps a plan strip kind to the chip caption on the Plans row; a missing kind or any kind
        /// not listed yields null, meaning no chip.
        /// </summary>
        internal static string PlansChipFor(PlanStripKind? kind)
        {
            if (!kind.HasValue)
                return null;
            switch (kind.Value)
            {
                case PlanStripKind.A3:
                case PlanStripKind.E1:
                    return "Продлить";
                case PlanStripKind.T3:
                case PlanStripKind.E2:
                case PlanStripKind.E3:
                case PlanStripKind.X2:
                    return "Купить";
                case PlanStripKind.X1:
                    return "Докупить";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A chip is shown only when its width is positive and label, gap and chip together fit the
        /// room. For example, room 153 fits an 89-wide label, gap 8 and a 56-wide chip exactly,
        /// while a 90-wide label would not fit.
        /// </summary>
        internal static bool ChipFits(int labelRoom, int labelWidth, int chipWidth, int gap)
        {
            return chipWidth > 0 && labelWidth + gap + chipWidth <= labelRoom;
        }

        /// <summary>
        /// Main group in fixed order; Telegram is inserted right after Home only when requested.
        /// </summary>
        internal static List<SideNavItem> MainItems(bool telegram)
        {
            List<SideNavItem> a = new List<SideNavItem>();
            a.Add(SideNavItem.Home);
            if (telegram)
                a.Add(SideNavItem.Telegram);
            a.Add(SideNavItem.Plans);
            a.Add(SideNavItem.AddDevice);
            a.Add(SideNavItem.Support);
            return a;
        }

        /// <summary>
        /// Footer order is Quest, Site, Settings, Account, then SignIn only in ProfileAndSignIn
        /// mode; Settings and Account are always present.
        /// </summary>
        internal static List<SideNavItem> FooterItems(bool quest, bool site, SideNavAccountMode account)
        {
            List<SideNavItem> a = new List<SideNavItem>();
            if (quest)
                a.Add(SideNavItem.Quest);
            if (site)
                a.Add(SideNavItem.Site);
            a.Add(SideNavItem.Settings);
            a.Add(SideNavItem.Account);
            if (account == SideNavAccountMode.ProfileAndSignIn)
                a.Add(SideNavItem.SignIn);
            return a;
        }

        /// <summary>
        /// An email with any non-whitespace character wins outright, while a null, empty or
        /// whitespace-only email falls through. A signed-out barrier then suppresses the extra
        /// sign-in row; otherwise OffersSignIn decides.
        /// </summary>
        internal static SideNavAccountMode AccountModeFor(string email, bool signedOutBarrier, PlanStripKind? kind, bool trialOffered, bool paywallBlocked)
        {
            if (!string.IsNullOrEmpty(email) && email.Trim().Length > 0)
                return SideNavAccountMode.Email;
            if (signedOutBarrier)
                return SideNavAccountMode.Profile;
            return OffersSignIn(kind, trialOffered, paywallBlocked) ? SideNavAccountMode.ProfileAndSignIn : SideNavAccountMode.Profile;
        }

        /// <summary>
        /// No plan kind offers nothing. For N0, sign-in is offered unless a trial is offered and
        /// the paywall is not blocking; E1, E2 and E3 always offer it, and every other kind does
        /// not.
        /// </summary>
        internal static bool OffersSignIn(PlanStripKind? kind, bool trialOffered, bool paywallBlocked)
        {
            if (!kind.HasValue)
                return false;
            PlanStripKind a = kind.Value;
            if (a == PlanStripKind.N0)
                return !trialOffered || paywallBlocked;
            return a == PlanStripKind.E1 || a == PlanStripKind.E2 || a == PlanStripKind.E3;
        }

        /// <summary>
        /// Maps a section key to the rail item to highlight; auth maps to SignIn only when that row
        /// exists, and unknown or null keys fall back to Home.
        /// </summary>
        internal static SideNavItem HighlightFor(string rootSection, bool signInRow)
        {
            switch (rootSection)
            {
                case "profile":
                case "devices":
                case "payments":
                    return SideNavItem.Account;
                case "auth":
                    return signInRow ? SideNavItem.SignIn : SideNavItem.Account;
                case "plans":
                    return SideNavItem.Plans;
                case "support":
                    return SideNavItem.Support;
                case "device2":
                case "phone":
                case "add_device":
                case "tv":
                case "pc":
                    return SideNavItem.AddDevice;
                case "tg":
                    return SideNavItem.Telegram;
                case "quest":
                    return SideNavItem.Quest;
                case "site":
                    return SideNavItem.Site;
                case "settings":
                case "logs":
                case "bypass":
                    return SideNavItem.Settings;
                default:
                    return SideNavItem.Home;
            }
        }

        /// <summary>
        /// Sections that count as menu entry points. Detail sections such as devices, payments,
        /// logs and bypass are not in this set, so the stack walk looks past them to the root
        /// below.
        /// </summary>
        internal static bool IsMenuRoot(string section)
        {
            switch (section)
            {
                case "profile":
                case "support":
                case "auth":
                case "site":
                case "plans":
                case "phone":
                case "quest":
                case "add_device":
                case "tv":
                case "pc":
                case "tg":
                case "settings":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Walks the stack from its last entry back to its first and highlights the nearest menu
        /// root, so a stack ending in settings then logs highlights Settings. If no entry is a
        /// root, the first entry is mapped directly, so a lone devices gives Account; a null or
        /// empty stack gives Home.
        /// </summary>
        internal static SideNavItem HighlightForStack(IList<string> stack, bool signInRow)
        {
            if (stack == null || stack.Count == 0)
                return SideNavItem.Home;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                string section = stack[i];
                if (!IsMenuRoot(section))
                    continue;
                // auth is resolved here because HighlightFor is called with signInRow false for
                // every other root.
                if (section == "auth")
                    return signInRow ? SideNavItem.SignIn : SideNavItem.Account;
                return HighlightFor(section, false);
            }
            return HighlightFor(stack[0], false);
        }

        /// <summary>
        /// True when the section and the rail fit side by side, e.g. 600 + 224 = 824 fits an
        /// 824-wide area but not an 823-wide one.
        /// </summary>
        internal static bool ShowsBesideSection(int availableWidth, int sectionWidth, int sideWidth)
        {
            return sectionWidth + sideWidth <= availableWidth;
        }

        /// <summary>
        /// Account has its own fixed height and ignores the two-line flag; other rows add
        /// SecondLine when wrapped.
        /// </summary>
        internal static int HeightOf(SideNavItem item, Metrics m, bool twoLines)
        {
            if (item == SideNavItem.Account)
                return m.AccountHeight;
            return m.ItemHeight + (twoLines ? m.SecondLine : 0);
        }

        /// <summary>
        /// Keeps the regular placement only when its last slot plus bottom padding stays within the
        /// height; otherwise the compact placement is returned and flagged, whether or not it fits.
        /// </summary>
        internal static Placement Layout(int height, IList<SideNavItem> main, IList<SideNavItem> footer, ICollection<SideNavItem> twoLines)
        {
            Placement regular = Place(height, main, footer, twoLines, Regular);
            if (Bottom(regular, Regular) <= height)
                return regular;

            Placement compact = Place(height, main, footer, twoLines, Compact);
            compact.Compact = true;
            return compact;
        }

        /// <summary>
        /// Sums the main rows with their trailing gaps, the minimum group gap, the footer block and
        /// the bottom padding. With regular metrics, four main rows and a Settings plus Account
        /// footer, this gives 52 + 160 + 16 + 105 + 12 = 345.
        /// </summary>
        internal static int NeededHeight(IList<SideNavItem> main, IList<SideNavItem> footer, ICollection<SideNavItem> twoLines, Metrics m)
        {
            int top = m.FirstTop;
            foreach (SideNavItem item in main)
                top += HeightOf(item, m, IsTwoLine(twoLines, item)) + (m.Step - m.ItemHeight);
            return top + m.MinGroupGap + FooterHeight(footer, twoLines, m) + m.BottomPad;
        }

        /// <summary>
        /// A null set means no item wraps to a second line.
        /// </summary>
        private static bool IsTwoLine(ICollection<SideNavItem> twoLines, SideNavItem item)
        {
            return twoLines != null && twoLines.Contains(item);
        }

        /// <summary>
        /// Each footer row counts its height plus the inter-row gap, and Settings also counts the
        /// divider block above it; a regular Settings plus Account footer gives 17 + 40 + 48 = 105.
        /// </summary>
        private static int FooterHeight(IList<SideNavItem> footer, ICollection<SideNavItem> twoLines, Metrics m)
        {
            int sum = 0;
            foreach (SideNavItem item in footer)
            {
                if (item == SideNavItem.Settings)
                    sum += m.DividerBlock;
                sum += HeightOf(item, m, IsTwoLine(twoLines, item)) + (m.Step - m.ItemHeight);
            }
            return sum;
        }

        private static Placement Place(int height, IList<SideNavItem> main, IList<SideNavItem> footer, ICollection<SideNavItem> twoLines, Metrics m)
        {
            List<Slot> slots = new List<Slot>(main.Count + footer.Count);
            // Gap between consecutive rows: 4 with regular metrics, 2 with compact.
            int gap = m.Step - m.ItemHeight;

            int top = m.FirstTop;
            foreach (SideNavItem item in main)
            {
                int h = HeightOf(item, m, IsTwoLine(twoLines, item));
                slots.Add(new Slot { Item = item, Top = top, Height = h });
                top += h + gap;
            }
            // Removes the gap added after the last main row, giving that row's bottom edge; four
            // regular rows end at 208.
            int mainBottom = top - gap;

            // Pins the footer to the bottom: adding back one gap cancels the trailing gap counted
            // in FooterHeight, so the last footer row ends exactly at height minus BottomPad. The
            // max keeps at least MinGroupGap below the main group; when that wins, the footer
            // overruns the height and Layout falls back to compact. Example: height 500 and footer
            // 105 give 500 - 12 - 105 + 4 = 387, against 208 + 16 = 224, so the footer starts at
            // 387.
            int footerStart = Math.Max(height - m.BottomPad - FooterHeight(footer, twoLines, m) + gap, mainBottom + m.MinGroupGap);

            // Stays -1 when the footer has no Settings row, which tells OnPaint to skip the
            // divider.
            int dividerTop = -1;
            top = footerStart;
            foreach (SideNavItem item in footer)
            {
                if (item == SideNavItem.Settings)
                {
                    // Places the divider partway into the divider block: at top 387, (17 - 4) / 2
                    // = 6 puts it at 393, and Settings then starts at 387 + 17 = 404.
                    dividerTop = top + (m.DividerBlock - gap) / 2;
                    top += m.DividerBlock;
                }
                int h = HeightOf(item, m, IsTwoLine(twoLines, item));
                slots.Add(new Slot { Item = item, Top = top, Height = h });
                top += h + gap;
            }

            return new Placement { Slots = slots.ToArray(), DividerTop = dividerTop };
        }

        /// <summary>
        /// Lowest occupied point including bottom padding; an empty placement counts as 0, so it
        /// always fits.
        /// </summary>
        internal static int Bottom(Placement p, Metrics m)
        {
            if (p.Slots == null || p.Slots.Length == 0)
                return 0;
            Slot last = p.Slots[p.Slots.Length - 1];
            return last.Top + last.Height + m.BottomPad;
        }

        /// <summary>
        /// Spacing for the normal rail, in design pixels.
        /// </summary>
        internal static readonly Metrics Regular = new Metrics
        {
            FirstTop = 52,
            Step = 40,
            ItemHeight = 36,
            SecondLine = 16,
            AccountHeight = 44,
            DividerBlock = 17,
            BottomPad = 12,
            MinGroupGap = 16,
        };

        /// <summary>
        /// Tighter spacing, used only when the regular placement overflows.
        /// </summary>
        internal static readonly Metrics Compact = new Metrics
        {
            FirstTop = 48,
            Step = 30,
            ItemHeight = 28,
            SecondLine = 12,
            AccountHeight = 32,
            DividerBlock = 9,
            BottomPad = 4,
            MinGroupGap = 8,
        };

        /// <summary>
        /// Vertical spacing set: Step minus ItemHeight is the gap between rows, and DividerBlock is
        /// the extra space reserved above Settings.
        /// </summary>
        internal struct Metrics
        {
            public int FirstTop;
            public int Step;
            public int ItemHeight;
            public int SecondLine;
            public int AccountHeight;
            public int DividerBlock;
            public int BottomPad;
            public int MinGroupGap;
        }

        /// <summary>
        /// Placement result: slots in main-then-footer order, the divider's design y or -1, and
        /// whether compact metrics were used.
        /// </summary>
        internal struct Placement
        {
            public Slot[] Slots;
            public int DividerTop;
            public bool Compact;
        }

        /// <summary>
        /// One row's vertical extent in design pixels; SideNav supplies the horizontal bounds.
        /// </summary>
        internal struct Slot
        {
            public SideNavItem Item;
            public int Top;
            public int Height;
        }
    }

    // The layout is measured at DesignWidth and scaled uniformly by Width/DesignWidth;
    // fonts stay native and only the layout scales.
    internal sealed class SideNav : Control
    {
        /// <summary>
        /// Sending a non-client left-button-down with a caption hit-test to the form makes Windows
        /// start a window drag, as if the title bar had been pressed.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public event EventHandler<SideNavClickEventArgs> ItemClicked;

        /// <summary>
        /// One button per enum value, created once and then shown or hidden by SetItems rather than
        /// recreated.
        /// </summary>
        private readonly Dictionary<SideNavItem, SideNavButton> _buttons = new Dictionary<SideNavItem, SideNavButton>();
        /// <summary>
        /// Default item lists before SetItems runs; the constructor still creates every button
        /// hidden.
        /// </summary>
        private List<SideNavItem> _main = SideNavPolicy.MainItems(false);
        private List<SideNavItem> _footer = SideNavPolicy.FooterItems(false, false, SideNavAccountMode.ProfileAndSignIn);
        private readonly ToolTip _tip;
        private readonly Timer _pulse;
        private SideNavPolicy.Placement _placement;
        private SideNavItem _highlight;
        /// <summary>
        /// Cycles from 0 to 33 while the pulse timer runs and is reset to 0 when attention clears.
        /// </summary>
        private int _pulseTick;
        private bool _narrow;
        /// <summary>
        /// Set while Relayout runs so that a nested call made during it returns immediately.
        /// </summary>
        private bool _laying;

        public SideNav()
        {
            // Custom double-buffered painting; the rail itself never takes focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Dock = DockStyle.Left;
            Width = SideNavPolicy.Width;
            TabStop = false;

            // Every button is created hidden and raises ItemClicked with its own item; the loop
            // value is copied so each handler keeps its own item.
            foreach (SideNavItem item in Enum.GetValues(typeof(SideNavItem)))
            {
                SideNavButton b = new SideNavButton(this, item) { Visible = false };
                SideNavItem captured = item;
                b.Click += delegate { Raise(captured); };
                _buttons[item] = b;
            }
            // Buttons join Controls in the fixed menu order, which also sets their child order.
            foreach (SideNavItem item in TabOrder())
                Controls.Add(_buttons[item]);
            _buttons[SideNavItem.Home].Selected = true;

            _tip = new ToolTip { InitialDelay = 400, AutoPopDelay = 8000, ReshowDelay = 200 };

            _pulse = new Timer { Interval = 60 };
            // Each 60 ms tick advances a 34-step cycle, about 2 s per pulse, and repaints only the
            // Support button when it is visible.
            _pulse.Tick += delegate
            {
                _pulseTick = (_pulseTick + 1) % 34;
                SideNavButton b;
                if (_buttons.TryGetValue(SideNavItem.Support, out b) && b.Visible)
                    b.Invalidate();
            };

            // Runs after _tip exists; calls raised earlier in the constructor returned early on
            // its null check.
            Relayout();
        }

        internal bool Narrow
        {
            get { return _narrow; }
            // Switching mode resets every button's font to the unselected label font for the new
            // mode and recomputes placement, because DesignWidth and therefore Factor change.
            set
            {
                if (_narrow == value)
                    return;
                _narrow = value;
                foreach (KeyValuePair<SideNavItem, SideNavButton> pair in _buttons)
                    pair.Value.Font = LabelFont(value, false);
                Relayout();
                Invalidate();
            }
        }

        internal int DesignWidth { get { return _narrow ? SideNavPolicy.NarrowWidth : SideNavPolicy.Width; } }

        internal static Font LabelFont(bool narrow, bool selected)
        {
            if (narrow)
                return selected ? Brand.FontSmallSemibold : Brand.FontSmall;
            return selected ? Brand.FontBodySemibold : Brand.FontBody;
        }

        /// <summary>
        /// Ratio of real to design pixels, e.g. a 280-wide rail in wide mode gives 1.25; a zero
        /// width falls back to 1.
        /// </summary>
        internal float Factor { get { return Width > 0 ? (float)Width / DesignWidth : 1f; } }

        /// <summary>
        /// Math.Round's default rounds halves to even; Scale(8) at factor 1.25 is 10.
        /// </summary>
        internal int Scale(int value)
        {
            return (int)Math.Round(value * Factor);
        }

        /// <summary>
        /// Triangle wave over the tick: 0 at tick 0, 1 at tick 17, then back down to 2 - 33/17,
        /// about 0.06, at tick 33.
        /// </summary>
        internal float PulsePhase { get { float p = _pulseTick / 17f; return p <= 1f ? p : 2f - p; } }

        internal SideNavItem Highlighted { get { return _highlight; } }

        /// <summary>
        /// Builds a new list on each call, with main items followed by footer items.
        /// </summary>
        internal List<SideNavItem> VisibleItems
        {
            get
            {
                List<SideNavItem> all = new List<SideNavItem>(_main);
                all.AddRange(_footer);
                return all;
            }
        }

        internal bool IsCompact { get { return _placement.Compact; } }

        internal SideNavButton ButtonOf(SideNavItem item)
        {
            return _buttons[item];
        }

        /// <summary>
        /// Null lists are treated as empty. A button is visible only when its item is in either
        /// list, and only those items receive slots in Relayout.
        /// </summary>
        public void SetItems(List<SideNavItem> main, List<SideNavItem> footer)
        {
            _main = main ?? new List<SideNavItem>();
            _footer = footer ?? new List<SideNavItem>();
            foreach (KeyValuePair<SideNavItem, SideNavButton> pair in _buttons)
                pair.Value.Visible = _main.Contains(pair.Key) || _footer.Contains(pair.Key);
            Relayout();
            Invalidate();
        }

        /// <summary>
        /// Placement is recomputed only when the caption actually changes. The tooltip is refreshed
        /// on every call, with an empty string when tooltip is false.
        /// </summary>
        public void SetLabel(SideNavItem item, string text, bool tooltip)
        {
            SideNavButton b = _buttons[item];
            string caption = text ?? string.Empty;
            if (!string.Equals(b.Text, caption, StringComparison.Ordinal))
            {
                b.Text = caption;
                b.AccessibleName = AccessibleNameOf(caption, b.Chip);
                Relayout();
            }
            _tip.SetToolTip(b, tooltip ? caption : string.Empty);
        }

        /// <summary>
        /// Empty text is stored as null, so an empty chip and a missing chip compare equal. A chip
        /// change updates the accessible name but does not trigger a relayout.
        /// </summary>
        public void SetChip(SideNavItem item, string text)
        {
            SideNavButton b = _buttons[item];
            string caption = string.IsNullOrEmpty(text) ? null : text;
            if (string.Equals(b.Chip, caption, StringComparison.Ordinal))
                return;
            b.Chip = caption;
            b.AccessibleName = AccessibleNameOf(b.Text, caption);
        }

        /// <summary>
        /// Joins the label and the chip with a comma and a space; a null label becomes empty, and
        /// without a chip the label stands alone.
        /// </summary>
        internal static string AccessibleNameOf(string label, string chip)
        {
            return string.IsNullOrEmpty(chip) ? (label ?? string.Empty) : (label ?? string.Empty) + ", " + chip;
        }

        public void SetTip(SideNavItem item, string text)
        {
            _tip.SetToolTip(_buttons[item], text ?? string.Empty);
        }

        /// <summary>
        /// The Account monogram is the first character of the trimmed email in upper case; a null
        /// or blank email clears it.
        /// </summary>
        public void SetMonogram(string email)
        {
            string e = (email ?? string.Empty).Trim();
            _buttons[SideNavItem.Account].Monogram = e.Length == 0 ? null : e.Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Afterwards exactly one button is selected; asking for the current item again does
        /// nothing.
        /// </summary>
        public void Highlight(SideNavItem item)
        {
            if (_highlight == item)
                return;
            _highlight = item;
            foreach (KeyValuePair<SideNavItem, SideNavButton> pair in _buttons)
                pair.Value.Selected = pair.Key == item;
        }

        /// <summary>
        /// The pulse timer runs while any button needs attention. When the last one clears, the
        /// tick resets so the next pulse starts at phase 0.
        /// </summary>
        public void SetAttention(SideNavItem item, bool on)
        {
            SideNavButton b = _buttons[item];
            if (b.Attention == on)
                return;
            b.Attention = on;
            bool any = false;
            foreach (KeyValuePair<SideNavItem, SideNavButton> pair in _buttons)
                any |= pair.Value.Attention;
            _pulse.Enabled = any;
            if (!any)
                _pulseTick = 0;
        }

        public void SetEnabled(SideNavItem item, bool enabled)
        {
            _buttons[item].Enabled = enabled;
        }

        /// <summary>
        /// Label room scaled to real pixels, e.g. 153 at factor 1.25 gives 191.
        /// </summary>
        internal int LabelRoomPx(bool support)
        {
            return Scale(SideNavPolicy.LabelRoom(_narrow, support));
        }

        /// <summary>
        /// Converts the real height to design units, places the rows there and scales each slot
        /// back; no item is given a second line here.
        /// </summary>
        public void Relayout()
        {
            if (_tip == null || _laying)
                return;
            _laying = true;
            try
            {
                float factor = Factor;
                // Height 600 at factor 1.25 gives a design height of 480; flooring keeps the
                // design height from exceeding the real space.
                int designHeight = (int)Math.Floor(Height / factor);
                _placement = SideNavPolicy.Layout(designHeight, _main, _footer, null);
                // Rows start at the pill inset and span the design width minus the 1px border and
                // both insets, 224 - 17 = 207 before scaling.
                int x = Scale(8);
                int w = Scale(DesignWidth - 1 - 16);
                foreach (SideNavPolicy.Slot slot in _placement.Slots)
                {
                    SideNavButton b = _buttons[slot.Item];
                    b.Compact = _placement.Compact;
                    Rectangle r = new Rectangle(x, Scale(slot.Top), w, Scale(slot.Height));
                    // Bounds are assigned only when they differ, which avoids a layout pass for
                    // rows that did not move.
                    if (b.Bounds != r)
                        b.Bounds = r;
                }
            }
            finally
            {
                _laying = false;
            }
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        /// <summary>
        /// Layout passes also recompute placement; the _laying flag stops the layout raised by
        /// moving buttons from recursing.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Relayout();
        }

        /// <summary>
        /// Paints only the chrome around the buttons: the brand strip at the top, the optional
        /// footer divider and the right border.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // The logo mark is 26 or 22 design pixels, vertically centred in the 44-high strip,
            // e.g. (44 - 26) / 2 = 9 before scaling. The name sits 10 to its right and is cut with
            // an ellipsis 8 short of the edge.
            int brandH = Scale(SideNavPolicy.BrandHeight);
            int markSize = Scale(_narrow ? 22 : 26);
            int start = Scale(20) - Scale(4);
            Brand.DrawLogoMark(g, new RectangleF(start, (brandH - markSize) / 2f, markSize, markSize));
            int textX = start + markSize + Scale(10);
            TextRenderer.DrawText(g, "Cydatra", _narrow ? Brand.FontNavBrandNarrow : Brand.FontNavBrand, new Rectangle(textX, 0, Math.Max(0, Width - textX - Scale(8)), brandH), Brand.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The divider spans from the logo's left edge to the mirrored point near the right
            // edge.
            if (_placement.DividerTop >= 0)
            {
                int dy = Scale(_placement.DividerTop);
                using (Pen pen = new Pen(Brand.Border, 1f))
                    g.DrawLine(pen, Scale(20) - Scale(4), dy, Width - Scale(20) + Scale(4), dy);
            }

            // The half-pixel x keeps the 1px border on the last pixel column.
            using (Pen pen = new Pen(Brand.Border, 1f))
                g.DrawLine(pen, Width - 0.5f, 0, Width - 0.5f, Height);
        }

        /// <summary>
        /// A left press on the rail's empty area drags the whole window; presses on buttons go to
        /// those buttons instead.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            Form form = TopLevelControl as Form;
            if (form == null)
                return;
            // Capture is released first so that the form, not this control, handles the drag.
            ReleaseCapture();
            SendMessage(form.Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
        }

        private void Raise(SideNavItem item)
        {
            if (ItemClicked != null)
                ItemClicked(this, new SideNavClickEventArgs(item));
        }

        /// <summary>
        /// Fixed order in which the buttons join Controls: the main sequence first, then the footer
        /// sequence.
        /// </summary>
        private static IEnumerable<SideNavItem> TabOrder()
        {
            return new[] { SideNavItem.Home, SideNavItem.Telegram, SideNavItem.Plans, SideNavItem.AddDevice, SideNavItem.Support, SideNavItem.Quest, SideNavItem.Site, SideNavItem.Settings, SideNavItem.Account, SideNavItem.SignIn };
        }

        /// <summary>
        /// The timer and tooltip are created and owned here, so they are disposed together with the
        /// control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pulse.Dispose();
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Carries the clicked item to ItemClicked handlers; the item cannot be changed after
    /// construction.
    /// </summary>
    internal sealed class SideNavClickEventArgs : EventArgs
    {
        public SideNavClickEventArgs(SideNavItem item)
        {
            Item = item;
        }

        public SideNavItem Item { get; private set; }
    }
}
