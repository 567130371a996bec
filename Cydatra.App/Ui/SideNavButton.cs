/*
 * Owner-drawn button for one side-menu entry. It paints a background and a selection bar, then an
 * icon or a monogram avatar, an optional chip, an ellipsized label, an attention dot and a focus
 * ring. All sizes pass through the owner's `Scale`, and `Narrow` plus `SideNavPolicy` choose icon
 * size, label column and whether the chip fits. Property setters and mouse, focus and text events
 * only update fields and call `Invalidate`, so `OnPaint` rebuilds everything from that state.
 * Return, Space and the accessible default action all end in `OnClick`, and `ChipShown` reuses
 * `ChipBounds` so checks match what is drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui;

// Одна кнопка бокового меню. Owner-draw, без тяжёлых Panel-цепочек, обе геометрии (44/220)
// отдают фиксированный footprint (D-NAV-7).
internal sealed class SideNavButton : Control
{
    /// <summary>
    /// The owner supplies scaling, narrow mode, label room and pulse phase, all read on each paint;
    /// the button has no timer of its own, so the pulsing dot only animates when something outside
    /// this class invalidates it.
    /// </summary>
    private readonly SideNav _owner;
    private bool _hover;
    private bool _pressed;
    private bool _selected;
    private bool _attention;
    /// <summary>
    /// A non-null value switches the Account item from its glyph to a drawn avatar, and the
    /// monogram's label keeps full text colour.
    /// </summary>
    private string _monogram;
    private string _chip;

    public SideNavButton(SideNav owner, SideNavItem item)
    {
        _owner = owner;
        Item = item;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Brand.Bg;
        Cursor = Cursors.Hand;
        Font = Brand.FontBody;
        AccessibleRole = AccessibleRole.PushButton;
        // Starting size comes from the owner's design width less 17 and a fixed height of 36; a
        // design width of 220 gives 203 by 36.
        Size = new Size(owner.DesignWidth - 1 - 16, 36);
    }

    public SideNavItem Item { get; private set; }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            // Child id -1 refers to the control itself, so screen readers re-query `State`, which
            // reports `Selected`.
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    // Точка «требует внимания» у пункта, пока он не выбран.
    public bool Attention
    {
        get => _attention;
        set
        {
            if (_attention == value) return;
            _attention = value;
            Invalidate();
        }
    }

    public bool Compact { get; set; }

    // Короткая плашка у подписи пункта. Пусто — нет плашки.
    public string Chip
    {
        get => _chip;
        set
        {
            // Ordinal comparison treats null and empty as different, so such a switch still
            // repaints, though both draw no chip.
            if (string.Equals(_chip, value, StringComparison.Ordinal)) return;
            _chip = value;
            Invalidate();
        }
    }

    // Шрифт плашки: в узком меню (44 px) подпись помельче, т.к. пункту не хватает ширины.
    internal static Font ChipFont(bool narrow)
        => narrow ? Brand.FontCaption : Brand.FontSmallSemibold;

    // Геометрия плашки в шкале колонки: правый край прижат к внутреннему краю подписи, центр по высоте
    // кнопки, чтобы не ехать при смене высоты.
    internal Rectangle ChipBounds(int labelLeft, int room)
    {
        if (string.IsNullOrEmpty(_chip)) return Rectangle.Empty;

        bool narrow = _owner.Narrow;
        // An unbounded size makes the measurement return the natural single-line width.
        Size unbounded = new(int.MaxValue, int.MaxValue);
        // Chip width is text width plus scaled 8 on each side: 20 px of text with a scale of 1
        // gives 36.
        int chipWidth = TextRenderer.MeasureText(_chip, SideNavButton.ChipFont(narrow), unbounded,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                        + _owner.Scale(8) * 2;
        // The label is measured with the selected-state font whatever `Selected` is, so the fit
        // decision does not change when the item is selected or deselected.
        int labelWidth = TextRenderer.MeasureText(Text ?? string.Empty, SideNav.LabelFont(narrow, true), unbounded,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        // When the policy rejects the fit, an empty rectangle is returned and the label keeps all
        // of its room.
        if (!SideNavPolicy.ChipFits(room, labelWidth, chipWidth, _owner.Scale(8)))
            return Rectangle.Empty;

        // Height is capped at scaled 20 and the right edge sits at `labelLeft + room`. With
        // `labelLeft` 40, room 150, width 36 and button height 36, the chip is at x 154, y 8.
        int chipHeight = Math.Min(Height, _owner.Scale(20));
        return new Rectangle(labelLeft + room - chipWidth, (Height - chipHeight) / 2, chipWidth, chipHeight);
    }

    // Видна ли плашка (а не ушла в «…»): для тестов и снимков.
    internal bool ChipShown
    {
        get
        {
            // Computed exactly as `OnPaint` does, so this check agrees with what is painted.
            int labelLeft = _owner.Scale(SideNavPolicy.LabelLeftFor(_owner.Narrow) - 8);
            return !ChipBounds(labelLeft, LabelWidth()).IsEmpty;
        }
    }

    public string Monogram
    {
        get => _monogram;
        // Unlike the other setters, this repaints even when the value is unchanged.
        set { _monogram = value; Invalidate(); }
    }

    // Глиф пункта; Account с монограммой рисуется без глифа.
    internal LineIcons.Glyph Glyph => Item switch
    {
        SideNavItem.Home => LineIcons.Glyph.Power,
        SideNavItem.Telegram => LineIcons.Glyph.Send,
        SideNavItem.Plans => LineIcons.Glyph.Gem,
        SideNavItem.AddDevice => LineIcons.Glyph.MonitorSmartphone,
        SideNavItem.Support => LineIcons.Glyph.MessageCircle,
        SideNavItem.Quest => LineIcons.Glyph.Gift,
        SideNavItem.Site => LineIcons.Glyph.Globe,
        SideNavItem.Settings => LineIcons.Glyph.Settings,
        SideNavItem.SignIn => LineIcons.Glyph.LogIn,
        _ => LineIcons.Glyph.CircleUser,
    };

    /// <summary>
    /// Support asks the owner for a different label room; negative room is clamped to 0.
    /// </summary>
    private int LabelWidth()
        => Math.Max(0, _owner.LabelRoomPx(Item == SideNavItem.Support));

    protected override AccessibleObject CreateAccessibilityInstance()
        => new SideNavAccessible(this);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);

        // A half-pixel inset places one-pixel antialiased edges on pixel centres inside the
        // control.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        int r = _owner.Scale(10);

        // Подложка: selected — Track, pressed — затемнение neutral на 6%, hover — смесь Bg и Track.
        Color fill = _selected ? Brand.Track
            : _pressed ? Brand.Darken(Brand.Neutral, 0.06d)
            : _hover ? Brand.Mix(Brand.Bg, Brand.Track, 0.6d)
            : BackColor;
        if (fill != BackColor)
            Brand.FillRounded(g, rect, r, fill);

        if (_selected)
        {
            // The bar is at least 2 px wide, and a radius of half its width rounds its ends.
            int barW = Math.Max(2, _owner.Scale(3));
            int barH = _owner.Scale(16);
            Brand.FillRounded(g, new RectangleF(0f, (Height - barH) / 2f, barW, barH), barW / 2f, Brand.Accent);
        }

        Color iconTint = !Enabled ? Brand.TextFaint
            : _selected || _hover ? Brand.Text : Brand.TextMuted;
        bool narrow = _owner.Narrow;
        int iconSize = _owner.Scale(SideNavPolicy.IconSizeFor(narrow));
        int iconX = _owner.Scale(12);
        float iconY = (Height - iconSize) / 2f;
        if (Item == SideNavItem.Account && _monogram != null)
        {
            int diam = _owner.Scale(narrow ? 22 : 24);
            // The avatar is centred on the icon cell: an icon of 20 and a diameter of 24 start it
            // 2 px left of `iconX`.
            var avatar = new RectangleF(iconX + (iconSize - diam) / 2f, (Height - diam) / 2f, diam, diam);
            using (var ab = new SolidBrush(_selected ? Brand.Surface : Brand.Track))
                g.FillEllipse(ab, avatar);
            TextRenderer.DrawText(g, _monogram, Brand.FontSmallBold, Rectangle.Round(avatar), Brand.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
        {
            LineIcons.Draw(g, Glyph, new RectangleF(iconX, iconY, iconSize, iconSize), iconTint);
        }

        // Колонка текста фиксирована и на 44, и на 220: подпись стартует со своей позиции всегда.
        int labelLeft = _owner.Scale(SideNavPolicy.LabelLeftFor(narrow) - 8);
        int roomPx = LabelWidth();
        Rectangle chip = ChipBounds(labelLeft, roomPx);
        if (!chip.IsEmpty)
        {
            // Подпись сужается до левого края плашки.
            roomPx = chip.Left - _owner.Scale(8) - labelLeft;
            Color chipFill = Enabled ? Brand.Accent : Brand.Track;
            Brand.FillRounded(g, new RectangleF(chip.X, chip.Y, chip.Width, chip.Height), chip.Height / 2f, chipFill);
            TextRenderer.DrawText(g, _chip, ChipFont(narrow), chip,
                Enabled ? Color.White : Brand.TextFaint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        var labelRect = new Rectangle(labelLeft, 0, Math.Max(0, roomPx), Height);
        Font labelFont = SideNav.LabelFont(narrow, _selected);
        // An enabled Account avatar label stays at full text colour even when not hovered or
        // selected.
        Color labelColor = Item == SideNavItem.Account && _monogram != null && Enabled ? Brand.Text : iconTint;
        TextRenderer.DrawText(g, Text ?? string.Empty, labelFont, labelRect, labelColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (_attention && !_selected)
        {
            int dot = _owner.Scale(8);
            // Opacity falls as the phase rises: phase 0 gives 255 and phase 1 gives 140.
            int alpha = 255 - (int)(115f * _owner.PulsePhase);
            using (var ad = new SolidBrush(Brand.Alpha(Brand.Accent, alpha)))
                g.FillEllipse(ad, Width - _owner.Scale(16) - dot / 2f, (Height - dot) / 2f, dot, dot);
        }

        // The ring is drawn only when Windows asks for focus cues, typically after keyboard
        // navigation.
        if (Focused && ShowFocusCues)
        {
            var focus = RectangleF.Inflate(rect, -1f, -1f);
            Brand.StrokeRounded(g, focus, Math.Max(1, r - 1), Brand.Alpha(Brand.Accent, 130), 1.4f);
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        // Leaving also clears the pressed state, so dragging out of the button does not leave it
        // looking pressed.
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any mouse button release clears the pressed look, though only the left button sets it.
        _pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    /// <summary>
    /// Raises `Click` directly without mouse or keyboard input.
    /// </summary>
    internal void PerformClickForTest() => OnClick(EventArgs.Empty);

    protected override bool IsInputKey(Keys keyData)
    {
        // Declaring Return and Space as input keys lets them reach `OnKeyDown` instead of being
        // taken by dialog key handling.
        return keyData == Keys.Return || keyData == Keys.Space || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
        {
            e.Handled = true;
            // Suppressing the key press stops a following `KeyPress` for the same key.
            e.SuppressKeyPress = true;
            OnClick(EventArgs.Empty);
        }
    }

    private sealed class SideNavAccessible : ControlAccessibleObject
    {
        private readonly SideNavButton _button;

        public SideNavAccessible(SideNavButton button) : base(button) => _button = button;

        public override AccessibleStates State
        {
            get
            {
                // `Focusable` is always reported; `Selected` and `Unavailable` mirror the button's
                // current state at query time.
                AccessibleStates states = base.State | AccessibleStates.Focusable;
                if (_button.Selected) states |= AccessibleStates.Selected;
                if (!_button.Enabled) states |= AccessibleStates.Unavailable;
                return states;
            }
        }

        public override string DefaultAction => "Нажать";

        public override void DoDefaultAction()
        {
            // A disabled button ignores the default action instead of raising `Click`.
            if (_button.Enabled) _button.OnClick(EventArgs.Empty);
        }
    }
}
