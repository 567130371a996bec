/*
 * Lays out, paints and handles mouse input for a profile page drawn entirely by hand as a vertical
 * stack of tiles: identity or a sign-in hero, a subscription row with optional traffic tile, a
 * device list or device table, and a payment tile. The caller adopts a model with Apply and must
 * then call Arrange(width), which computes every rectangle from the top down, sets Height and
 * repaints. OnPaint draws only tiles whose rectangle was laid in that pass. HitAt tests a point
 * against those same rectangles, and the mouse handlers use it to keep hover and pressed state. An
 * event is raised when a left press is released over the sub-control it started on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    /// <summary>The Profile content, laid out and painted in one owner-drawn pass.</summary>
    /// <remarks>Every wrapped string is measured at the width it is then laid out at
    /// (<see cref="ContentView.MeasureTextFor"/>), and the measured and drawn formatting
    /// flags come from the one <see cref="ContentView.FlagsFor"/> source.</remarks>
    internal sealed class ProfileView : Control
    {
        #region Layout constants

        /// <summary>
        /// Sizes are in design units and pass through S before use, so they grow with the owner's
        /// DPI. Some are halved first: ButtonPad / 2 gives 12 design units of side padding for the
        /// small text buttons.
        /// </summary>
        internal const int Pad = 24, PadTight = 20, Gap = 16, Badge = 36, BadgeIcon = 20,
            InsetRadius = 12, Monogram = 44, SignOutHeight = 32, CodeRow = 32, CopyButton = 28,
            EntryHeight = 44, EntryGap = 8, MachineMin = 196, MachineGap = 12, OnlineDot = 12,
            FigureHeight = 36, BarHeight = 6, ButtonHeight = 40, ButtonMinWidth = 140,
            ButtonPad = 24, HeroBadge = 48, HeroButtonWidth = 148, HeroButtonHeight = 40,
            HeroTextMin = 240, TableRow = 44, TableLabel = 150;

        /// <summary>Design-coordinate angle of the hero gradient's diagonal.</summary>
        internal const float HeroAngle = 25f;

        #endregion

        #region Events

        /// <summary>
        /// Raised only from Press, always with this view as sender and EventArgs.Empty.
        /// DevicesClicked serves both the devices header and the "all devices" entry, and
        /// RenewClicked serves both the whole subscription tile and its button.
        /// </summary>
        public event EventHandler SignOutClicked, CopyCodeClicked, RenewClicked, RetryClicked,
            SignInClicked, RegisterClicked, DevicesClicked, DevicesRetryClicked,
            AddDeviceClicked, BillingClicked, PaymentsClicked;

        #endregion

        #region State

        /// <summary>The sub-control hit by a point.</summary>
        internal enum Hit
        {
            /// <summary>No sub-control.</summary>
            None,
            /// <summary>The sign-out link.</summary>
            SignOut,
            /// <summary>The support code text.</summary>
            Code,
            /// <summary>The copy disc.</summary>
            CopyCode,
            /// <summary>The subscription tile whole (hero face only).</summary>
            Subscription,
            /// <summary>The subscription's action button.</summary>
            Renew,
            /// <summary>"Повторить" under an error note.</summary>
            Retry,
            /// <summary>The hero's "Войти" button.</summary>
            SignIn,
            /// <summary>The hero's "Создать аккаунт" button.</summary>
            Register,
            /// <summary>"Мои устройства" header.</summary>
            DevicesHeader,
            /// <summary>"Управлять устройствами".</summary>
            DevicesAll,
            /// <summary>The list's "Повторить".</summary>
            DevicesRetry,
            /// <summary>"Добавить устройство".</summary>
            AddDevice,
            /// <summary>"Оплата и карты".</summary>
            Billing,
            /// <summary>"История платежей".</summary>
            Payments,
            /// <summary>One of the machine cards; <see cref="_hoverMachine"/> names it.</summary>
            Machine,
        }

        /// <summary>
        /// Supplies the DPI for S, LineHeight, TextWidth and text measuring. While it is null or
        /// has no handle, S returns design values unchanged.
        /// </summary>
        private readonly Control _owner;
        /// <summary>
        /// ShowAlways lets the tip appear even when the form is not active. Its text is replaced
        /// whenever the hovered sub-control changes, and it is disposed with the view.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { ShowAlways = true };
        /// <summary>
        /// Never null: the constructor sets an empty model, and Apply replaces a null argument with
        /// an empty one.
        /// </summary>
        private ProfileModel _model = new ProfileModel();
        /// <summary>
        /// _pressed only ever holds a kind that Clickable accepts, or None. It is cleared on mouse
        /// up and on leave, and painting reads both fields to choose hover and press fills.
        /// </summary>
        private Hit _hover, _pressed;
        /// <summary>
        /// Index into the machine card lists while _hover is Machine, otherwise -1. Together with
        /// _hover it decides whether a mouse move changed anything.
        /// </summary>
        private int _hoverMachine = -1;

        #endregion

        #region Geometry

        // The tiles, regions and per-item cells arranged last pass. Empty until then.

        private Rectangle _identity, _monogram, _email, _verifiedIcon, _verified,
            _signOut, _codeCaption, _code, _copyCode, _copied;
        /// <summary>
        /// Sign-in hero rectangles, laid only when the model asks for the sign-in prompt instead of
        /// the identity tile.
        /// </summary>
        private Rectangle _signInHero, _signInBadge, _signInTitle, _signInBody, _signIn, _register;
        /// <summary>
        /// Subscription tile rectangles. ResetSubscription clears them at the start of every
        /// ArrangeSubscription call, because the subscription/traffic row arranges each tile twice.
        /// </summary>
        private Rectangle _sub, _subBadge, _subCaption, _subArrow, _subFigure, _subLine, _subBig,
            _subNote, _subRetry, _renew;
        /// <summary>
        /// Traffic tile rectangles, cleared by ResetTraffic on every ArrangeTraffic call for the
        /// same two-pass reason.
        /// </summary>
        private Rectangle _traffic, _trafficBadge, _trafficCaption, _trafficFigure, _trafficBar,
            _trafficReset;
        /// <summary>
        /// Devices tile rectangles. Which of the count, text, retry and entry rectangles are
        /// non-empty depends on the devices state.
        /// </summary>
        private Rectangle _devices, _devicesHeader, _devicesBadge, _devicesCaption,
            _devicesCount, _devicesText, _devicesRetry, _devicesAll, _addDevice;
        /// <summary>
        /// Four lists filled in step, one entry per card, so index i in each list and in the
        /// model's Machines list refers to the same device.
        /// </summary>
        private readonly List<Rectangle> _machines = new List<Rectangle>();
        private readonly List<Rectangle> _machineBadges = new List<Rectangle>();
        private readonly List<Rectangle> _machineTitles = new List<Rectangle>();
        private readonly List<Rectangle> _machineStates = new List<Rectangle>();
        /// <summary>
        /// Label for the "all devices" entry. ArrangeDevices recomputes it from the machine count
        /// and the number of cards that fit, and ResetRects restores the default.
        /// </summary>
        private string _devicesAllLabel = "Управлять устройствами";
        /// <summary>
        /// Device table tile and its header rectangles.
        /// </summary>
        private Rectangle _table, _tableBadge, _tableCaption;
        /// <summary>
        /// Label and value cells, one per table row. A value cell is Empty on the support code row,
        /// where ArrangeCode's rectangles hold the content instead.
        /// </summary>
        private readonly List<Rectangle> _tableLabels = new List<Rectangle>();
        private readonly List<Rectangle> _tableValues = new List<Rectangle>();
        /// <summary>
        /// One string per table row: the label and the value joined by a line break, which
        /// PaintTable splits again.
        /// </summary>
        private readonly List<string> _tableTexts = new List<string>();
        /// <summary>
        /// The y of each one-pixel divider drawn above every table row except the first.
        /// </summary>
        private readonly List<int> _tableDividers = new List<int>();
        /// <summary>
        /// Payment tile rectangles. _billing and _payments stay Empty when the model hides that
        /// entry.
        /// </summary>
        private Rectangle _payment, _paymentBadge, _paymentCaption, _billing, _payments,
            _autoRenewRow;

        #endregion

        #region Construct

        /// <summary>Creates the view.</summary>
        /// <param name="owner">The <see cref="ContentView"/> whose DPI the view uses.</param>
        public ProfileView(Control owner)
        {
            _owner = owner;
            // The view paints everything in OnPaint, double-buffered. ResizeRedraw repaints after
            // a resize, since the layout is width-dependent.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Never takes keyboard focus, so the view is driven only by the mouse.
            SetStyle(ControlStyles.Selectable, false);
            Name = "profileView";
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // Only Height is set again later, by Arrange.
            Size = new Size(540, 100);
        }

        /// <summary>The model last applied with <see cref="Apply"/>.</summary>
        public ProfileModel Model { get { return _model; } }

        /// <summary>Adopts a model; the caller re-arranges to show it.</summary>
        /// <param name="model">The model to display.</param>
        public void Apply(ProfileModel model)
        {
            // Only swaps the model. The rectangles from the last Arrange stay in place, and
            // nothing repaints until the caller runs Arrange.
            _model = model ?? new ProfileModel();
        }

        #endregion

        #region Internal geometry for tests

        /// <summary>
        /// Test accessors for the rectangles of the last Arrange. A section that was not laid
        /// reports Rectangle.Empty.
        /// </summary>
        internal Rectangle IdentityBounds { get { return _identity; } }
        internal Rectangle SignInHeroBounds { get { return _signInHero; } }
        internal Rectangle SubscriptionBounds { get { return _sub; } }
        internal Rectangle TrafficBounds { get { return _traffic; } }
        internal Rectangle DevicesBounds { get { return _devices; } }
        internal Rectangle DeviceTableBounds { get { return _table; } }
        internal Rectangle PaymentBounds { get { return _payment; } }
        internal Rectangle SignOutBounds { get { return _signOut; } }
        internal Rectangle CodeBounds { get { return _code; } }
        internal Rectangle CodeCaptionBounds { get { return _codeCaption; } }
        internal Rectangle CopyCodeBounds { get { return _copyCode; } }
        internal Rectangle RenewBounds { get { return _renew; } }
        internal Rectangle RetryBounds { get { return _subRetry; } }
        internal Rectangle SignInBounds { get { return _signIn; } }
        internal Rectangle RegisterBounds { get { return _register; } }
        internal Rectangle DevicesHeaderBounds { get { return _devicesHeader; } }
        internal Rectangle DevicesAllBounds { get { return _devicesAll; } }
        internal Rectangle DevicesRetryBounds { get { return _devicesRetry; } }
        internal Rectangle AddDeviceBounds { get { return _addDevice; } }
        internal Rectangle BillingRowBounds { get { return _billing; } }
        internal Rectangle PaymentsRowBounds { get { return _payments; } }
        internal Rectangle SubscriptionFigureBounds { get { return _subFigure; } }
        internal Rectangle SubscriptionLineBounds { get { return _subLine; } }
        /// <summary>
        /// A read-only wrapper over the live list, so it shows whatever cards the latest Arrange
        /// laid.
        /// </summary>
        internal IList<Rectangle> MachineBounds { get { return _machines.AsReadOnly(); } }
        internal string DevicesAllLabel { get { return _devicesAllLabel; } }

        /// <summary>The rectangle a popover opened from Billing anchors to — the row it
        /// belongs to, or else the top-right corner of the first card, in the view's
        /// coordinates.</summary>
        internal Rectangle PopoverAnchorBounds
        {
            get
            {
                // Prefer the Billing entry itself whenever the payment tile laid it.
                if (_billing.Width > 0)
                    return _billing;
                // Otherwise use the first tile present, in this order: identity, sign-in hero,
                // then the subscription tile.
                var card = _identity.Width > 0 ? _identity : _signInHero.Width > 0 ? _signInHero : _sub;
                // A square of 36 design units in that tile's top-right corner. Math.Max keeps the
                // rectangle at least one pixel wide and tall.
                int t = Math.Max(1, S(36));
                return new Rectangle(card.Right - t, card.Y, t, Math.Max(1, S(36)));
            }
        }

        /// <summary>The rectangle of a sub-control kind, for tests.</summary>
        internal Rectangle BoundsOf(Hit hit)
        {
            // Hit.None and Hit.Machine fall through to Empty. Card rectangles are exposed through
            // MachineBounds instead.
            switch (hit)
            {
                case Hit.SignOut: return _signOut;
                case Hit.Code: return _code;
                case Hit.CopyCode: return _copyCode;
                case Hit.Subscription: return _sub;
                case Hit.Renew: return _renew;
                case Hit.Retry: return _subRetry;
                case Hit.SignIn: return _signIn;
                case Hit.Register: return _register;
                case Hit.DevicesHeader: return _devicesHeader;
                case Hit.DevicesAll: return _devicesAll;
                case Hit.DevicesRetry: return _devicesRetry;
                case Hit.AddDevice: return _addDevice;
                case Hit.Billing: return _billing;
                case Hit.Payments: return _payments;
                default: return Rectangle.Empty;
            }
        }

        #endregion

        #region Measuring helpers

        private int S(int value)
        {
            // Until the owner's handle exists there is no DPI to read, so values pass through
            // unchanged. For example, S(24) stays 24 before the handle is created.
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        private int TextHeight(string text, Font font, int width, int maxLines)
        {
            // Empty text or no width yields height zero. DrawWrapped then skips the resulting
            // zero-height rectangle.
            if (string.IsNullOrEmpty(text) || width <= 0)
                return 0;
            // Measured by the same ContentView helper and at the same width the text is later
            // drawn at, so wrapping in layout and in paint agree.
            int h = ContentView.MeasureTextFor(_owner, text, font, width);
            // A positive maxLines caps the height at that many line heights. For example, a
            // 20-pixel line, maxLines 2 and a measured height of 65 give 40. Zero means no cap.
            return maxLines > 0 ? Math.Min(h, LineHeight(font) * maxLines) : h;
        }

        private int TextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPadding;
            // Measures against a screen device context, so no control handle is needed.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                var size = TextRenderer.MeasureText(g, text, font,
                    new Size(int.MaxValue, int.MaxValue), flags);
                // The device-pixel width is converted back to layout units, and one scaled pixel
                // is added so single-line text is not ellipsized by rounding.
                return Dpi.ToLayout(_owner, size.Width) + S(1);
            }
        }

        private int LineHeight(Font font)
        {
            // Converts the font's pixel height to layout units, so line-based rows scale like the
            // rest of the layout.
            return Dpi.ToLayout(_owner, font.Height);
        }

        /// <summary>The width of text drawn letter by letter with a fixed <paramref name="spacing"/>.</summary>
        private int SpacedWidth(string text, Font font, int spacing)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            int width = 0;
            // Each character is measured on its own, exactly as DrawSpaced measures and advances,
            // so the width matches the drawn result.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                foreach (char c in text)
                    width += TextRenderer.MeasureText(g, c.ToString(), font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Letter widths plus spacing between letters (one fewer gap than letters), plus two
            // scaled pixels of slack. For example, "AB" with letters 10 and 11 wide and spacing 1
            // gives 21 + 1 + 2 = 24 when ToLayout leaves the width as is.
            return Dpi.ToLayout(_owner, width) + spacing * (text.Length - 1) + S(2);
        }

        #endregion

        #region Layout

        /// <summary>Arranges the content at <paramref name="width"/>, returning the height it needs.</summary>
        public int Arrange(int width)
        {
            // Starting from Empty lets a section skipped this pass vanish from painting, hit
            // testing and Press, all of which treat a zero width as "not shown".
            ResetRects();
            var m = _model;
            // Each section returns its bottom edge, and one gap is added after it before the next
            // section starts.
            int g = S(Gap);
            int y = 0;
            // A single-column layout always opens with the identity tile. Otherwise the sign-in
            // hero appears only when the model asks for it, and the top may have neither.
            if (m.Layout == ProfileLayout.SingleColumn)
            {
                y = ArrangeIdentity(width, y) + g;
            }
            else if (m.ShowSignIn)
            {
                y = ArrangeSignIn(width, y) + g;
            }
            // The subscription row is laid in every layout.
            y = ArrangeSubscriptionRow(width, y) + g;
            // Only one device section is laid: the device list wins over the table when both flags
            // are set.
            if (m.ShowDevices)
            {
                y = ArrangeDevices(width, y) + g;
            }
            else if (m.ShowDeviceTable)
            {
                y = ArrangeDeviceTable(width, y) + g;
            }
            if (m.ShowPayment)
            {
                y = ArrangePayment(width, y) + g;
            }
            // Drops the gap added after the last section. For example, a lone 180-pixel
            // subscription row with a gap of 16 leaves y at 196, giving 180. Math.Max keeps the
            // height at least 1.
            int requested = Math.Max(1, y - g);
            // The view sizes itself here, and the returned height lets the caller size any
            // container around it.
            Height = requested;
            Invalidate();
            return requested;
        }

        private void ResetRects()
        {
            _identity = _monogram = _email = _verifiedIcon = _verified = _signOut = Rectangle.Empty;
            _codeCaption = _code = _copyCode = _copied = Rectangle.Empty;
            _signInHero = _signInBadge = _signInTitle = _signInBody = _signIn = _register = Rectangle.Empty;
            ResetSubscription();
            ResetTraffic();
            _devices = _devicesHeader = _devicesBadge = _devicesCaption = _devicesCount =
                _devicesText = Rectangle.Empty;
            _devicesRetry = _devicesAll = _addDevice = Rectangle.Empty;
            _machines.Clear();
            _machineBadges.Clear();
            _machineTitles.Clear();
            _machineStates.Clear();
            // Restores the default label, since ArrangeDevices replaces it only when the devices
            // tile is laid.
            _devicesAllLabel = "Управлять устройствами";
            _table = _tableBadge = _tableCaption = Rectangle.Empty;
            _tableLabels.Clear();
            _tableValues.Clear();
            _tableTexts.Clear();
            _tableDividers.Clear();
            _payment = _paymentBadge = _paymentCaption = _billing = _payments =
                _autoRenewRow = Rectangle.Empty;
        }

        private void ResetSubscription()
        {
            _sub = _subBadge = _subCaption = _subArrow = _subFigure = _subLine =
                _subBig = _subNote = _subRetry = _renew = Rectangle.Empty;
        }

        private void ResetTraffic()
        {
            _traffic = _trafficBadge = _trafficCaption = _trafficFigure =
                _trafficBar = _trafficReset = Rectangle.Empty;
        }

        // MARK: - Identity

        private int ArrangeIdentity(int width, int top)
        {
            var m = _model;
            int pad = S(Pad);
            int mono = S(Monogram);
            // Avatar circle, inset PadTight from the tile top.
            _monogram = new Rectangle(pad, top + S(PadTight), mono, mono);
            int right = width - pad;
            if (m.ShowSignOut)
            {
                // Text width plus 12 design units on each side, but never narrower than 72.
                int signOutW = Math.Max(S(72), TextWidth("Выйти", Brand.FontBody) + S(ButtonPad / 2) * 2);
                // Vertically centred on the monogram, flush with the right padding.
                _signOut = new Rectangle(right - signOutW, top + S(PadTight) + (mono - S(SignOutHeight)) / 2,
                    signOutW, S(SignOutHeight));
                // The email column then ends 12 units before the sign-out button.
                right = _signOut.Left - S(12);
            }
            int x = pad + mono + S(12);
            // Keeps at least 40 units of text width even when the button leaves less room.
            int textW = Math.Max(S(40), right - x);
            int emailH = LineHeight(Brand.FontBodySemibold);
            int icon = S(14);
            int rowH = Math.Max(LineHeight(Brand.FontSmall), icon);
            // The email line, a 2-unit gap and the verified row form one block, which the next
            // line centres on the monogram.
            int blockH = emailH + S(2) + rowH;
            int by = top + S(PadTight) + (mono - blockH) / 2;
            _email = new Rectangle(x, by, textW, emailH);
            int rowY = by + emailH + S(2);
            _verifiedIcon = new Rectangle(x, rowY + (rowH - icon) / 2, icon, icon);
            // The verified text starts 4 units after its icon and never gets a negative width.
            _verified = new Rectangle(_verifiedIcon.Right + S(4), rowY, Math.Max(0, textW - icon - S(4)), rowH);
            int y = top + S(PadTight) + mono;
            // The support code row is added for any non-null code, including an empty one.
            if (m.SupportCode != null)
            {
                y += S(12);
                int row = S(CodeRow);
                int capW = TextWidth("Код поддержки", Brand.FontSmall);
                _codeCaption = new Rectangle(pad, y, capW, row);
                // The code starts 8 units after its caption and may extend to the right padding.
                ArrangeCode(_codeCaption.Right + S(8), y, width - pad, row);
                y += row;
            }
            y += S(PadTight);
            // Spans the full width, from the top down to PadTight below the last row.
            _identity = new Rectangle(0, top, width, y - top);
            return y;
        }

        private void ArrangeCode(int x, int y, int right, int row)
        {
            var m = _model;
            // The letter-spaced code width, capped at whatever room is left after the copy disc
            // and its 4-unit gap, and never below zero.
            int codeW = Math.Min(Math.Max(0, right - x - S(CopyButton) - S(4)),
                SpacedWidth(m.SupportCode, Brand.FontBodySemibold, S(1)));
            _code = new Rectangle(x, y, codeW, row);
            // The copy disc sits right after the code, centred vertically in the row.
            _copyCode = new Rectangle(_code.Right + S(4), y + (row - S(CopyButton)) / 2, S(CopyButton), S(CopyButton));
            // The area that shows the "copied" note takes the remaining width up to the right
            // edge.
            _copied = new Rectangle(_copyCode.Right + S(4), y, Math.Max(0, right - _copyCode.Right - S(4)), row);
        }

        // MARK: - Sign-in prompt

        private int ArrangeSignIn(int width, int top)
        {
            int pad = S(Pad);
            int badge = S(HeroBadge), bw = S(HeroButtonWidth), bh = S(HeroButtonHeight), g2 = S(8);
            // Text starts 20 units after the hero badge.
            int textLeft = pad + badge + S(20);
            // Room for text if the two buttons sit in a column on the right, with a 24-unit gap
            // before them.
            int textW = width - textLeft - pad - bw - S(24);
            // Buttons go beside the text only if the text keeps HeroTextMin. Example at unscaled
            // width 540: textLeft is 24 + 48 + 20 = 92, and textW is 540 − 92 − 24 − 148 − 24 =
            // 252, which is at least 240, so they sit beside. At width 520 it would be 232, so the
            // buttons drop below and the text widens to 404.
            bool beside = textW >= S(HeroTextMin);
            if (!beside)
                textW = width - textLeft - pad;
            // The title wraps to at most two lines, while the body is not capped.
            int titleH = TextHeight("Войдите или создайте аккаунт",
                Brand.FontFigureSmall, textW, 2);
            int bodyH = TextHeight("Подписка будет на всех ваших устройствах, и её легко вернуть после переустановки Windows",
                Brand.FontBody, textW, 0);
            int blockH = titleH + S(4) + bodyH;
            // Height of the stacked button column: two buttons with an 8-unit gap. Zero when the
            // buttons go below, so it cannot affect the region height.
            int rowH = beside ? bh * 2 + g2 : 0;
            // The tallest of badge, text block and button stack sets the region height.
            int regionH = Math.Max(badge, Math.Max(blockH, rowH));
            int by = top + pad;
            // Badge, text block and button column are each centred within the shared region
            // height.
            _signInBadge = new Rectangle(pad, by + (regionH - badge) / 2, badge, badge);
            int textTop = by + (regionH - blockH) / 2;
            _signInTitle = new Rectangle(textLeft, textTop, textW, titleH);
            _signInBody = new Rectangle(textLeft, textTop + titleH + S(4), textW, bodyH);
            if (beside)
            {
                // Button column flush with the right padding.
                int rx = width - pad - bw;
                int ry = by + (regionH - rowH) / 2;
                _signIn = new Rectangle(rx, ry, bw, bh);
                _register = new Rectangle(rx, ry + bh + g2, bw, bh);
                by += regionH;
            }
            else
            {
                by += regionH + S(Gap);
                // Two buttons side by side under the text, each half of the remaining width minus
                // the gap, capped at the hero button width.
                int each = Math.Min(bw, Math.Max(0, (width - textLeft - pad - g2) / 2));
                _signIn = new Rectangle(textLeft, by, each, bh);
                _register = new Rectangle(textLeft + each + g2, by, each, bh);
                by += bh;
            }
            by += pad;
            // Hero tile spans the full width and includes the bottom padding.
            _signInHero = new Rectangle(0, top, width, by - top);
            return by;
        }

        // MARK: - Subscription / traffic row

        private int ArrangeSubscriptionRow(int width, int top)
        {
            // Without traffic, the subscription tile takes the full width with no minimum height.
            if (!_model.ShowTraffic)
                return top + ArrangeSubscription(0, top, width, 0);
            int g = S(Gap);
            // Two columns split by one gap. The right column absorbs any odd pixel left by the
            // integer halving.
            int leftW = (width - g) / 2;
            int rightX = leftW + g;
            int rightW = width - rightX;
            // First pass, at natural heights, to find the taller tile.
            int sub = ArrangeSubscription(0, top, leftW, 0);
            int traffic = ArrangeTraffic(rightX, top, rightW, 0);
            int row = Math.Max(sub, traffic);
            // Second pass with that height as the minimum, so both tiles end level. Each call
            // resets its own rectangles first, so the second pass fully replaces the first. For
            // example, natural heights of 200 and 170 lay both tiles at 200.
            ArrangeSubscription(0, top, leftW, row);
            ArrangeTraffic(rightX, top, rightW, row);
            return top + row;
        }

        private int ArrangeSubscription(int x, int top, int w, int minHeight)
        {
            ResetSubscription();
            // A null subscription is drawn as a default tile.
            var s = _model.Subscription ?? new ProfileSubscriptionTile();
            int pad = S(PadTight), g = S(Gap);
            int iw = Math.Max(0, w - pad * 2);
            int ix = x + pad, y = top + pad;
            _subBadge = new Rectangle(ix, y, S(Badge), S(Badge));
            // The arrow appears only on a clickable tile, and the caption then stops 8 units
            // before it.
            int arrow = s.Clickable ? S(18) : 0;
            if (arrow > 0)
                _subArrow = new Rectangle(x + w - pad - arrow, y + (S(Badge) - arrow) / 2, arrow, arrow);
            int capX = _subBadge.Right + S(InsetRadius);
            int capRight = arrow > 0 ? _subArrow.Left - S(8) : x + w - pad;
            _subCaption = new Rectangle(capX, y, Math.Max(0, capRight - capX), S(Badge));
            y += S(Badge) + S(Gap);
            // A days figure with one line under it (wrapped to at most two lines), or else a big
            // text of up to three lines with an optional note and retry button.
            if (s.HasDays)
            {
                _subFigure = new Rectangle(ix, y, iw, S(FigureHeight));
                y += S(FigureHeight) + S(4);
                int lh = TextHeight(s.Line, Brand.FontBody, iw, 2);
                _subLine = new Rectangle(ix, y, iw, lh);
                y += lh;
            }
            else
            {
                // BigQuiet switches the big text to body size. The same choice is made when
                // painting, so measured and drawn heights match.
                int bigH = TextHeight(s.Big, s.BigQuiet ? Brand.FontBody : Brand.FontFigureSmall, iw, 3);
                _subBig = new Rectangle(ix, y, iw, bigH);
                y += bigH;
                if (!string.IsNullOrEmpty(s.Note))
                {
                    y += S(4);
                    int nh = TextHeight(s.Note, Brand.FontSmall, iw, 0);
                    _subNote = new Rectangle(ix, y, iw, nh);
                    y += nh;
                }
                if (s.Retry)
                {
                    y += S(4);
                    int rw = TextWidth("Повторить", Brand.FontBodySemibold) + S(ButtonPad / 2) * 2;
                    // Starts 12 units left of the text column, because the label is drawn 12 units
                    // inside the button, so the label lines up with the text above it.
                    _subRetry = new Rectangle(ix - S(ButtonPad / 2), y, rw, S(CopyButton));
                    y += S(CopyButton);
                }
            }
            if (s.Clickable)
            {
                y += g;
                // Label width plus 24 units on each side, at least ButtonMinWidth, but never wider
                // than the inner width.
                int bw = Math.Min(iw, Math.Max(S(ButtonMinWidth), TextWidth(s.ActionLabel, Brand.FontBodyBold) + S(ButtonPad) * 2));
                _renew = new Rectangle(ix, y, bw, S(ButtonHeight));
                y += S(ButtonHeight);
            }
            y += pad;
            int natural = y - top;
            // The tile may be stretched to the row height set by the traffic tile.
            int used = Math.Max(natural, minHeight);
            int extra = used - natural;
            // The stretch pushes the button, and in the days branch the line as well, down by the
            // extra height, so the button sits at the tile's bottom. For example, natural 180 and
            // minimum 200 shift them by 20.
            if (extra > 0)
            {
                if (_renew.Width > 0)
                    _renew.Offset(0, extra);
                if (s.HasDays)
                    _subLine.Offset(0, extra);
            }
            // The tile's bounds, which also serve as its whole-tile hit area when it is clickable.
            _sub = new Rectangle(x, top, w, used);
            return used;
        }

        private int ArrangeTraffic(int x, int top, int w, int minHeight)
        {
            ResetTraffic();
            var m = _model;
            int pad = S(PadTight), g = S(Gap);
            int iw = Math.Max(0, w - pad * 2);
            int ix = x + pad, y = top + pad;
            _trafficBadge = new Rectangle(ix, y, S(Badge), S(Badge));
            // The caption fills the space from the badge to the right padding.
            _trafficCaption = new Rectangle(_trafficBadge.Right + S(InsetRadius), y,
                Math.Max(0, x + w - pad - _trafficBadge.Right - S(InsetRadius)), S(Badge));
            y += S(Badge) + g;
            _trafficFigure = new Rectangle(ix, y, iw, S(FigureHeight));
            y += S(FigureHeight);
            // The progress bar is laid only when the model has a fraction, and is at least one
            // pixel tall.
            if (m.TrafficFraction.HasValue)
            {
                y += S(12);
                _trafficBar = new Rectangle(ix, y, iw, Math.Max(1, S(BarHeight)));
                y += _trafficBar.Height;
            }
            // The reset line is laid only when the text is non-empty.
            if (!string.IsNullOrEmpty(m.TrafficReset))
            {
                y += S(8);
                int rh = LineHeight(Brand.FontSmall);
                _trafficReset = new Rectangle(ix, y, iw, rh);
                y += rh;
            }
            y += pad;
            // When stretched to the row height, the extra space stays at the bottom of this tile.
            int used = Math.Max(y - top, minHeight);
            _traffic = new Rectangle(x, top, w, used);
            return used;
        }

        // MARK: - Devices

        private int ArrangeDevices(int width, int top)
        {
            var m = _model;
            int pad = S(Pad), g = S(Gap);
            int iw = Math.Max(0, width - pad * 2);
            int ix = pad, y = top + pad;
            _devicesBadge = new Rectangle(ix, y, S(Badge), S(Badge));
            int capX = _devicesBadge.Right + S(InsetRadius);
            int right = width - pad;
            int headerMid;
            // Only the list state shows a right-aligned online count, and the caption is narrowed
            // to end before it.
            if (m.DevicesState == ProfileDevicesState.List)
            {
                string count = ProfileTileTexts.OnlineOf(m.DevicesOnline, m.Machines.Count);
                int cw = TextWidth(count, Brand.FontBody);
                _devicesCount = new Rectangle(width - pad - cw, y, cw, S(Badge));
                right = _devicesCount.Left - S(InsetRadius);
            }
            // The caption runs from the badge to the count, or to the right padding when there is
            // no count.
            _devicesCaption = new Rectangle(capX, y, Math.Max(0, right - capX), S(Badge));
            // The whole header row is one control — badge, caption and count — so the
            // clickable extent matches the affordance.
            _devicesHeader = new Rectangle(ix, y, iw, S(Badge));
            y += S(Badge) + g;
            // Number of cards laid. It stays zero for the loading, empty and failed states.
            headerMid = 0;
            switch (m.DevicesState)
            {
                // Retry is right-aligned and centred in a badge-height row. The message text ends
                // 8 units before it.
                case ProfileDevicesState.Failed:
                {
                    // Text and button: one row, the text left, the button right.
                    int rw = TextWidth("Повторить", Brand.FontBodySemibold) + S(ButtonPad / 2) * 2;
                    _devicesRetry = new Rectangle(width - pad - rw,
                        y + (S(Badge) - S(CopyButton)) / 2, rw, S(CopyButton));
                    _devicesText = new Rectangle(ix, y, Math.Max(0, _devicesRetry.Left - S(8) - ix), S(Badge));
                    y += S(Badge);
                    break;
                }
                case ProfileDevicesState.List:
                {
                    // The cards occupy one badge-height row.
                    headerMid = ArrangeMachineCards(ix, y, iw);
                    y += S(Badge);
                    break;
                }
                // Loading and Empty show a single line of text across the inner width.
                default:
                    _devicesText = new Rectangle(ix, y, iw, S(Badge));
                    y += S(Badge);
                    break;
            }
            // The label for the "all devices" entry depends on how many machines exist versus how
            // many cards fit.
            _devicesAllLabel = ProfileTileTexts.DevicesAllLabel(m.Machines.Count, headerMid);
            y += g;
            // The first entry is always laid. The add-device entry is laid only when the model
            // allows it, and the entries stack or sit side by side according to ArrangeEntries.
            y = ArrangeEntries(ix, y, iw, true, m.ShowAddDevice,
                out _devicesAll, out _addDevice);
            y += pad;
            _devices = new Rectangle(0, top, width, y - top);
            return y;
        }

        /// <summary>Lays the machine cards in one row, as many as fit.</summary>
        /// <returns>The count of cards laid.</returns>
        private int ArrangeMachineCards(int left, int top, int width)
        {
            _machines.Clear();
            _machineBadges.Clear();
            _machineTitles.Clear();
            _machineStates.Clear();
            int gap = S(MachineGap);
            // How many cards fit in one row, given a minimum card width and the gap between cards.
            int per = ProfileTileTexts.PerRow(width, S(MachineMin), gap);
            int shown = Math.Min(per, _model.Machines.Count);
            // Cards take the full column width for that many columns even when fewer machines
            // exist, so one machine keeps a normal-sized card. For example, width 492, gap 12 and
            // two per row give cards 240 wide.
            int cardW = Math.Max(0, (width - (per - 1) * gap) / per);
            // The title line height (held in textW) and the state line height stack into one
            // block, centred vertically in the card.
            int textW = LineHeight(Brand.FontBodySemibold);
            int stateH = LineHeight(Brand.FontSmall);
            int blockH = textW + stateH;
            for (int i = 0; i < shown; i++)
            {
                // Cards are placed left to right, one column width plus the gap apart.
                var card = new Rectangle(left + i * (cardW + gap), top, cardW, S(Badge));
                var badge = new Rectangle(card.X, card.Y, S(Badge), S(Badge));
                int textLeft = badge.Right + S(InsetRadius);
                int textWidth = Math.Max(0, card.Right - textLeft);
                int textTop = card.Y + (card.Height - blockH) / 2;
                _machines.Add(card);
                _machineBadges.Add(badge);
                _machineTitles.Add(new Rectangle(textLeft, textTop, textWidth, textW));
                _machineStates.Add(new Rectangle(textLeft, textTop + textW, textWidth, stateH));
            }
            return shown;
        }

        // MARK: - Device table

        private int ArrangeDeviceTable(int width, int top)
        {
            var m = _model;
            int pad = S(Pad);
            int iw = Math.Max(0, width - pad * 2);
            int y = top + pad;
            _tableBadge = new Rectangle(pad, y, S(Badge), S(Badge));
            _tableCaption = new Rectangle(_tableBadge.Right + S(InsetRadius), y,
                Math.Max(0, width - pad - _tableBadge.Right - S(InsetRadius)), S(Badge));
            y += S(Badge) + S(8);
            int row = S(TableRow);
            // The label column is 150 units wide, or half the inner width if that is less.
            int labelW = Math.Min(S(TableLabel), iw / 2);
            int valueX = pad + labelW + S(12);
            int valueW = Math.Max(0, width - pad - valueX);
            var rows = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Имя устройства", m.MachineName),
                new KeyValuePair<string, string>("ОС", m.OsName),
            };
            // The support code row has no text value; its cell holds the code and copy disc.
            if (m.SupportCode != null)
                rows.Add(new KeyValuePair<string, string>("Код поддержки", null));
            // Rows are name, OS and, when a support code exists, the code row with a null value.
            for (int i = 0; i < rows.Count; i++)
            {
                // From the second row on, a divider's y is recorded and one pixel is consumed
                // before the row. For example, three 44-pixel rows span 44 + 1 + 44 + 1 + 44 =
                // 134.
                if (i > 0)
                {
                    _tableDividers.Add(y);
                    y++;
                }
                _tableLabels.Add(new Rectangle(pad, y, labelW, row));
                if (rows[i].Value == null)
                {
                    // The code row's cell is laid by ArrangeCode. Its value cell is Empty, so
                    // PaintTable draws no text there and PaintCode fills the cell instead.
                    ArrangeCode(valueX, y, width - pad, row);
                    _tableValues.Add(Rectangle.Empty);
                }
                else
                {
                    _tableValues.Add(new Rectangle(valueX, y, valueW, row));
                }
                // Stores "label\nvalue", with an empty value for the code row.
                _tableTexts.Add(rows[i].Key + "\n" + (rows[i].Value ?? string.Empty));
                y += row;
            }
            if (m.ShowAddDevice)
            {
                y += S(Gap);
                Rectangle unused;
                // Only the add-device entry is laid here, at the full inner width. The first entry
                // rectangle is discarded.
                y = ArrangeEntries(pad, y, iw, false, true, out unused, out _addDevice);
            }
            y += pad;
            _table = new Rectangle(0, top, width, y - top);
            return y;
        }

        /// <summary>Lays a one or two column entry group and returns the y after it.</summary>
        /// <remarks>Two entries sit side by side only when each cell keeps a label-sized
        /// width; in a narrow window they stack, so no entry is ever squeezed.</remarks>
        private int ArrangeEntries(int x, int y, int inner, bool first, bool second,
            out Rectangle a, out Rectangle b)
        {
            a = b = Rectangle.Empty;
            int h = S(EntryHeight), gap = S(EntryGap);
            if (first && second)
            {
                // Side by side only when the inner width is at least 480 units. For example, inner
                // 492 and gap 8 give two cells 242 wide. Anything narrower stacks the entries with
                // an 8-unit gap.
                if (inner >= S(480))
                {
                    int half = (inner - gap) / 2;
                    a = new Rectangle(x, y, half, h);
                    // The second cell takes the remainder, so an odd width leaves no pixel unused.
                    b = new Rectangle(x + half + gap, y, inner - half - gap, h);
                    return y + h;
                }
                a = new Rectangle(x, y, inner, h);
                b = new Rectangle(x, y + h + gap, inner, h);
                return y + h * 2 + gap;
            }
            if (first)
            {
                a = new Rectangle(x, y, inner, h);
                return y + h;
            }
            if (second)
            {
                b = new Rectangle(x, y, inner, h);
                return y + h;
            }
            // With neither entry requested, both rectangles are Empty and y is unchanged.
            return y;
        }

        // MARK: - Payment

        private int ArrangePayment(int width, int top)
        {
            var m = _model;
            int pad = S(Pad), g = S(Gap);
            int iw = Math.Max(0, width - pad * 2);
            int ix = pad, y = top + pad;
            _paymentBadge = new Rectangle(ix, y, S(Badge), S(Badge));
            _paymentCaption = new Rectangle(_paymentBadge.Right + S(InsetRadius), y,
                Math.Max(0, width - pad - _paymentBadge.Right - S(InsetRadius)), S(Badge));
            y += S(Badge) + g;
            // Billing and payments entries follow the model's flags. If both are hidden, y does
            // not move.
            y = ArrangeEntries(ix, y, iw, m.ShowBilling, m.ShowPayments, out _billing, out _payments);
            // The auto-renew line is laid only when its text is non-empty.
            if (!string.IsNullOrEmpty(m.AutoRenewRow))
            {
                y += S(8);
                int h = LineHeight(Brand.FontSmall);
                _autoRenewRow = new Rectangle(ix, y, iw, h);
                y += h;
            }
            y += pad;
            _payment = new Rectangle(0, top, width, y - top);
            return y;
        }

        #endregion

        #region Hit testing

        /// <summary>The sub-control under a point, and the machine index behind a
        /// machine hit.</summary>
        internal Hit HitAt(Point p, out int machine)
        {
            // Order matters: small controls are tested before the regions that contain them. The
            // copy disc comes before the code, the buttons before the devices header, and the
            // subscription tile last, so its button and retry win.
            machine = -1;
            var s = _model.Subscription ?? new ProfileSubscriptionTile();
            if (Inside(_signOut, p)) return Hit.SignOut;
            if (Inside(_copyCode, p)) return Hit.CopyCode;
            if (Inside(_code, p)) return Hit.Code;
            // The button counts only while the subscription is clickable, matching Press.
            if (s.Clickable && Inside(_renew, p)) return Hit.Renew;
            if (Inside(_subRetry, p)) return Hit.Retry;
            if (Inside(_signIn, p)) return Hit.SignIn;
            if (Inside(_register, p)) return Hit.Register;
            if (Inside(_devicesRetry, p)) return Hit.DevicesRetry;
            if (Inside(_devicesAll, p)) return Hit.DevicesAll;
            if (Inside(_addDevice, p)) return Hit.AddDevice;
            if (Inside(_billing, p)) return Hit.Billing;
            if (Inside(_payments, p)) return Hit.Payments;
            if (Inside(_devicesHeader, p)) return Hit.DevicesHeader;
            // Machine cards carry their index out, so the tooltip can name the device.
            for (int i = 0; i < _machines.Count; i++)
                if (_machines[i].Contains(p))
                {
                    machine = i;
                    return Hit.Machine;
                }
            // The whole subscription tile is a target only when the tile is clickable.
            if (s.Clickable && Inside(_sub, p)) return Hit.Subscription;
            return Hit.None;
        }

        private static bool Inside(Rectangle r, Point p)
        {
            // Zero-sized rectangles, which mark sections not laid this pass, never match.
            return r.Width > 0 && r.Height > 0 && r.Contains(p);
        }

        private static bool Clickable(Hit hit)
        {
            // Code and Machine give tooltips only: no hand cursor, no press state and no event.
            return hit != Hit.None && hit != Hit.Code && hit != Hit.Machine;
        }

        #endregion

        #region Input

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int m;
            var hit = HitAt(e.Location, out m);
            var cursor = Clickable(hit) ? Cursors.Hand : Cursors.Default;
            // The cursor is assigned only when it changes.
            if (Cursor != cursor)
                Cursor = cursor;
            // Nothing else happens unless the hovered sub-control or card index changed, so the
            // tooltip is not reset and the view not repainted on every move.
            if (hit == _hover && m == _hoverMachine)
                return;
            _hover = hit;
            _hoverMachine = m;
            // A null tip clears the tooltip for sub-controls that have none.
            _tip.SetToolTip(this, TipFor(hit, m));
            Invalidate();
        }

        /// <summary>The tip for a sub-control: the support code, the copy disc, the
        /// subscription's action and a machine's full name.</summary>
        internal string TipFor(Hit hit, int machine)
        {
            switch (hit)
            {
                case Hit.Code: return "Назовите его в поддержке — по нему мы найдём вашу подписку";
                // The copy disc's tip follows the model's copied flag.
                case Hit.CopyCode: return _model.SupportCopied ? "Скопировано" : "Скопировать";
                case Hit.Subscription:
                // The tile and its button share the action label as their tip. There is no tip
                // when the subscription is null.
                case Hit.Renew: return _model.Subscription != null ? _model.Subscription.ActionLabel : null;
                case Hit.Machine:
                {
                    // The device name could be too long to fit the card.
                    if (machine >= 0 && machine < _model.Machines.Count)
                    {
                        // The index comes from the last Arrange, so it is checked against the
                        // current machine list first. An empty full name gives no tip.
                        string full = ProfileTileTexts.MachineTip(_model.Machines[machine]);
                        if (full.Length > 0)
                            return full;
                    }
                    return null;
                }
                default: return null;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            // State is cleared and the view repainted only when something was actually
            // highlighted.
            if (_hover != Hit.None || _pressed != Hit.None)
            {
                _hover = _pressed = Hit.None;
                _hoverMachine = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                int m;
                var hit = HitAt(e.Location, out m);
                // Only a left press on a clickable sub-control is remembered. Anything else leaves
                // no pressed state.
                _pressed = Clickable(hit) ? hit : Hit.None;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var pressed = _pressed;
            // The pressed look is cleared and repainted before deciding whether to click.
            _pressed = Hit.None;
            Invalidate();
            int m;
            // A click needs a left release over the same sub-control the press began on. Dragging
            // off and releasing elsewhere cancels it.
            if (e.Button != MouseButtons.Left || pressed == Hit.None || HitAt(e.Location, out m) != pressed)
                return;
            Press(pressed);
        }

        /// <summary>Forwards a clicked sub-control. A guard in case the control went
        /// stale between the arrange and the click; each event is gated on its own rect.</summary>
        internal void Press(Hit hit)
        {
            // Each kind raises its event only while its rectangle is laid. The subscription kinds
            // also require a clickable tile, so a model applied after the last Arrange cannot fire
            // an action that is no longer shown.
            var s = _model.Subscription ?? new ProfileSubscriptionTile();
            EventHandler raise = null;
            switch (hit)
            {
                case Hit.SignOut: raise = _signOut.Width > 0 ? SignOutClicked : null; break;
                case Hit.CopyCode: raise = _copyCode.Width > 0 ? CopyCodeClicked : null; break;
                case Hit.Subscription: raise = s.Clickable && _sub.Width > 0 ? RenewClicked : null; break;
                case Hit.Renew: raise = s.Clickable && _renew.Width > 0 ? RenewClicked : null; break;
                case Hit.Retry: raise = _subRetry.Width > 0 ? RetryClicked : null; break;
                case Hit.SignIn: raise = _signIn.Width > 0 ? SignInClicked : null; break;
                case Hit.Register: raise = _register.Width > 0 ? RegisterClicked : null; break;
                case Hit.DevicesHeader: raise = _devicesHeader.Width > 0 ? DevicesClicked : null; break;
                case Hit.DevicesAll: raise = _devicesAll.Width > 0 ? DevicesClicked : null; break;
                case Hit.DevicesRetry: raise = _devicesRetry.Width > 0 ? DevicesRetryClicked : null; break;
                case Hit.AddDevice: raise = _addDevice.Width > 0 ? AddDeviceClicked : null; break;
                case Hit.Billing: raise = _billing.Width > 0 ? BillingClicked : null; break;
                case Hit.Payments: raise = _payments.Width > 0 ? PaymentsClicked : null; break;
            }
            // A handler set with no subscribers is null, and nothing is raised.
            if (raise != null)
                raise(this, EventArgs.Empty);
        }

        #endregion

        #region Paint

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The background is cleared first, and each tile then paints its own surface.
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Sections are painted in layout order, and only the ones the last Arrange laid.
            if (_identity.Width > 0) PaintIdentity(g);
            if (_signInHero.Width > 0) PaintSignIn(g);
            if (_sub.Width > 0) PaintSubscription(g);
            if (_traffic.Width > 0) PaintTraffic(g);
            if (_devices.Width > 0) PaintDevices(g);
            if (_table.Width > 0) PaintTable(g);
            if (_payment.Width > 0) PaintPayment(g);
        }

        // MARK: - Marks

        /// <summary>A corner radius in design units, scaled to the display.</summary>
        private float Radius(int design)
        {
            // Scaled through S and returned as a float for the rounded-shape helpers.
            return S(design);
        }

        private static RectangleF Surface(Rectangle r)
        {
            // A half-pixel inset puts one-pixel strokes on pixel centres inside the rectangle, so
            // edges stay crisp and unclipped.
            return new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
        }

        private void PaintTile(Graphics g, Rectangle r, Color fill)
        {
            var f = Surface(r);
            // Tiles use a radius of InsetRadius + 2, with a one-pixel border drawn on top of the
            // fill.
            Brand.FillRounded(g, f, Radius(InsetRadius + 2), fill);
            Brand.StrokeRounded(g, f, Radius(InsetRadius + 2), Brand.Border, 1f);
        }

        private void PaintHeroSurface(Graphics g, Rectangle r)
        {
            // Hero tiles get a diagonal gradient from the accent colour at HeroAngle instead of a
            // bordered fill.
            Brand.FillRoundedGradient(g, Surface(r), Radius(InsetRadius + 2),
                Brand.Accent, Brand.HeroGradientTo, HeroAngle);
        }

        /// <summary>A rounded icon badge: a 12pt radius, a glyph at 20/36 of its width.</summary>
        private void PaintBadge(Graphics g, Rectangle r, LineIcons.Glyph glyph, Color fill, Color ink)
        {
            if (r.Width <= 0)
                return;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Radius(12), fill);
            // The glyph is 20/36 of the badge width, so a 36-pixel badge draws a 20-pixel glyph,
            // centred.
            float size = r.Width * 20f / 36f;
            LineIcons.Draw(g, glyph,
                new RectangleF(r.X + (r.Width - size) / 2f, r.Y + (r.Height - size) / 2f, size, size), ink);
        }

        private static void DrawLine(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0)
                return;
            // Single line, vertically centred, ellipsized at the end. Empty text or a zero-width
            // rectangle draws nothing.
            TextRenderer.DrawText(g, text, font, r, color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static void DrawLineRight(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0)
                return;
            // Same as DrawLine, but right-aligned, for counts that hug the tile's right edge.
            TextRenderer.DrawText(g, text, font, r, color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static void DrawWrapped(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0 || r.Height <= 0)
                return;
            // The wrap flags come from the same ContentView source used when measuring, so lines
            // break where TextHeight assumed. EndEllipsis marks text cut by a line cap.
            TextRenderer.DrawText(g, text, font, r, color,
                ContentView.FlagsFor(text, font, r.Width) | TextFormatFlags.Default | TextFormatFlags.EndEllipsis);
        }

        private static void DrawCentered(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            // Null text is drawn as empty. Used for button labels and the monogram.
            TextRenderer.DrawText(g, text ?? string.Empty, font, r, color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>Letter-spaced single-line text, stopping before a cut-off letter.</summary>
        private static void DrawSpaced(Graphics g, string text, Font font, Rectangle r, Color color, int spacing)
        {
            if (string.IsNullOrEmpty(text))
                return;
            int x = r.X;
            foreach (char c in text)
            {
                var size = TextRenderer.MeasureText(g, c.ToString(), font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // A letter that would run more than one pixel past the right edge stops the
                // drawing, so no letter is drawn clipped.
                if (x + size.Width > r.Right + 1)
                    break;
                // Each letter's cell is two pixels wider than measured, so its right edge is not
                // clipped.
                TextRenderer.DrawText(g, c.ToString(), font, new Rectangle(x, r.Y, size.Width + 2, r.Height),
                    color, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Advances by the letter width plus the spacing, the same sum SpacedWidth adds up
                // during layout.
                x += size.Width + spacing;
            }
        }

        // MARK: - Identity

        private void PaintIdentity(Graphics g)
        {
            var m = _model;
            PaintTile(g, _identity, Brand.Surface);
            // A neutral disc behind the monogram letters.
            using (var neutral = new SolidBrush(Brand.Neutral))
                g.FillEllipse(neutral, new RectangleF(_monogram.X, _monogram.Y, _monogram.Width, _monogram.Height));
            DrawCentered(g, m.Monogram, Brand.FontTitle, _monogram, Brand.Text);
            DrawLine(g, m.Email, Brand.FontBodySemibold, _email, Brand.Text);
            LineIcons.Draw(g, LineIcons.Glyph.CircleCheck,
                new RectangleF(_verifiedIcon.X, _verifiedIcon.Y, _verifiedIcon.Width, _verifiedIcon.Height),
                Brand.Success);
            DrawLine(g, "Почта подтверждена", Brand.FontSmall, _verified, Brand.TextMuted);
            if (_signOut.Width > 0)
            {
                // The sign-out background appears only under hover or press. Press mixes in 6% of
                // the text colour to darken it.
                if (_hover == Hit.SignOut || _pressed == Hit.SignOut)
                    Brand.FillRounded(g, Surface(_signOut), Radius(8),
                        _pressed == Hit.SignOut ? Brand.Mix(Brand.Track, Brand.Text, 0.06) : Brand.Track);
                DrawCentered(g, "Выйти", Brand.FontBody, _signOut, Brand.TextMuted);
            }
            // The caption rectangle exists only when the support code row was laid in this tile.
            if (_codeCaption.Width > 0)
            {
                DrawLine(g, "Код поддержки", Brand.FontSmall, _codeCaption, Brand.TextMuted);
                PaintCode(g);
            }
        }

        private void PaintCode(Graphics g)
        {
            var m = _model;
            // Uses the same one-pixel spacing as ArrangeCode's SpacedWidth call, so the code fits
            // its measured cell.
            DrawSpaced(g, m.SupportCode, Brand.FontBodySemibold, _code, Brand.Text, S(1));
            if (_copyCode.Width <= 0)
                return;
            // The disc fill is shown only on hover or press, darker while pressed.
            if (_hover == Hit.CopyCode || _pressed == Hit.CopyCode)
            {
                using (var fill = new SolidBrush(_pressed == Hit.CopyCode ? Brand.Mix(Brand.Neutral, Brand.Text, 0.06) : Brand.Neutral))
                    g.FillEllipse(fill, new RectangleF(_copyCode.X, _copyCode.Y, _copyCode.Width, _copyCode.Height));
            }
            int size = S(Gap);
            // Shows a check in the success colour once the model marks the code as copied, and the
            // copy icon otherwise.
            LineIcons.Draw(g, m.SupportCopied ? LineIcons.Glyph.Check : LineIcons.Glyph.CopyIcon,
                new RectangleF(_copyCode.X + (_copyCode.Width - size) / 2f,
                    _copyCode.Y + (_copyCode.Height - size) / 2f, size, size),
                m.SupportCopied ? Brand.Success : Brand.TextMuted);
            // The "copied" note fills the area to the right of the disc.
            if (m.SupportCopied && _copied.Width > 0)
                DrawLine(g, "Скопировано", Brand.FontSmall, _copied, Brand.Success);
        }

        // MARK: - Sign-in prompt

        private void PaintSignIn(Graphics g)
        {
            PaintHeroSurface(g, _signInHero);
            var badge = _signInBadge;
            // A translucent white square (alpha 41) over the gradient.
            Brand.FillRounded(g, new RectangleF(badge.X, badge.Y, badge.Width, badge.Height), Radius(InsetRadius + 2),
                Color.FromArgb(41, Color.White));
            // The glyph is 26/48 of the badge, so a 48-pixel badge draws a 26-pixel glyph.
            float size = badge.Width * 26f / 48f;
            LineIcons.Draw(g, LineIcons.Glyph.CircleUser,
                new RectangleF(badge.X + (badge.Width - size) / 2f, badge.Y + (badge.Height - size) / 2f, size, size),
                Color.White);
            DrawWrapped(g, "Войдите или создайте аккаунт", Brand.FontFigureSmall, _signInTitle, Color.White);
            DrawWrapped(g, "Подписка будет на всех ваших устройствах, и её легко вернуть после переустановки Windows",
                Brand.FontBody, _signInBody, Brand.OnHeroMuted);
            float r = Radius(10);
            if (_signIn.Width > 0)
            {
                // The filled white button tints halfway toward AccentSoft on hover, and fully to
                // AccentSoft while pressed.
                Color fill = _pressed == Hit.SignIn ? Brand.AccentSoft
                    : _hover == Hit.SignIn ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White;
                Brand.FillRounded(g, Surface(_signIn), r, fill);
                DrawCentered(g, "Войти", Brand.FontBodyBold, _signIn, Brand.Accent);
            }
            if (_register.Width > 0)
            {
                // The outlined button gains a faint white fill on hover (alpha 32) and a stronger
                // one when pressed (alpha 56).
                if (_hover == Hit.Register || _pressed == Hit.Register)
                    Brand.FillRounded(g, Surface(_register), r,
                        Color.FromArgb(_pressed == Hit.Register ? 56 : 32, Color.White));
                Brand.StrokeRounded(g, Surface(_register), r, Color.FromArgb(140, Color.White), 1f);
                DrawCentered(g, "Создать аккаунт", Brand.FontBodyBold, _register, Color.White);
            }
        }

        // MARK: - Subscription

        private void PaintSubscription(Graphics g)
        {
            var s = _model.Subscription ?? new ProfileSubscriptionTile();
            bool hero = s.Hero;
            // Hover and press highlight the whole tile only when it is clickable, matching HitAt.
            bool hot = s.Clickable && (_hover == Hit.Subscription || _pressed == Hit.Subscription);
            // The hero tile uses the gradient surface with a white wash when hot. A plain tile is
            // tinted 3.5% toward the accent on hover and 7% when pressed.
            if (hero)
            {
                PaintHeroSurface(g, _sub);
                if (hot)
                    Brand.FillRounded(g, Surface(_sub), Radius(InsetRadius + 2),
                        Color.FromArgb(_pressed == Hit.Subscription ? 36 : 20, Color.White));
            }
            else
            {
                PaintTile(g, _sub, hot
                    ? Brand.Mix(Brand.Surface, Brand.Accent, _pressed == Hit.Subscription ? 0.07 : 0.035)
                    : Brand.Surface);
            }
            // Badge, caption and arrow colours switch to white-on-gradient tones for the hero
            // face.
            PaintBadge(g, _subBadge, LineIcons.Glyph.CalendarClock,
                hero ? Color.FromArgb(41, Color.White) : Brand.Neutral, hero ? Color.White : Brand.Text);
            DrawLine(g, "Подписка", Brand.FontBody, _subCaption, hero ? Brand.OnHeroMuted : Brand.TextMuted);
            if (_subArrow.Width > 0)
                LineIcons.Draw(g, LineIcons.Glyph.ArrowUpRight,
                    new RectangleF(_subArrow.X, _subArrow.Y, _subArrow.Width, _subArrow.Height),
                    hero ? Color.White : Brand.Accent);
            if (s.HasDays)
            {
                // The number and its unit are drawn as two runs in different fonts and colours
                // within one figure row.
                TextRuns.Draw(g, _subFigure, new[] { s.DaysNumber, " " + s.DaysUnit },
                    new[] { Brand.FontFigure, Brand.FontBody },
                    hero ? new[] { Color.White, Brand.OnHeroMuted }
                         : new[] { Brand.Text, Brand.TextMuted });
                DrawWrapped(g, s.Line, Brand.FontBody, _subLine,
                    hero ? Brand.OnHeroMuted : Brand.TextMuted);
            }
            else
            {
                // Must use the same BigQuiet font choice as ArrangeSubscription, or the text would
                // not fit its measured height.
                DrawWrapped(g, s.Big, s.BigQuiet ? Brand.FontBody : Brand.FontFigureSmall, _subBig,
                    hero ? Color.White : Brand.TextMuted);
                if (_subNote.Width > 0)
                    DrawWrapped(g, s.Note, Brand.FontSmall, _subNote,
                        s.NoteIsError ? Brand.Danger : hero ? Brand.OnHeroMuted : Brand.TextMuted);
                if (_subRetry.Width > 0)
                {
                    if (_hover == Hit.Retry || _pressed == Hit.Retry)
                        Brand.FillRounded(g, Surface(_subRetry), Radius(8),
                            Brand.Mix(Brand.Surface, Brand.Accent, _pressed == Hit.Retry ? 0.12 : 0.06));
                    // The label is inset 12 units from the button's left edge, matching the offset
                    // ArrangeSubscription gave the button.
                    DrawLine(g, "Повторить", Brand.FontBodySemibold,
                        new Rectangle(_subRetry.X + S(ButtonPad / 2), _subRetry.Y,
                            Math.Max(0, _subRetry.Width - S(ButtonPad / 2)), _subRetry.Height),
                        Brand.Accent);
                }
            }
            if (_renew.Width > 0)
                PaintRenew(g, hero, s.ActionLabel);
        }

        private void PaintRenew(Graphics g, bool hero, string label)
        {
            var r = Surface(_renew);
            float radius = Radius(10);
            bool pressed = _pressed == Hit.Renew;
            bool hover = _hover == Hit.Renew;
            // On the hero face the button is white with accent text. Elsewhere it is a gradient
            // with white text.
            if (hero)
            {
                Color fill = pressed ? Brand.AccentSoft
                    : hover ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White;
                Brand.FillRounded(g, r, radius, fill);
                DrawCentered(g, label, Brand.FontBodyBold, _renew, Brand.Accent);
            }
            else
            {
                Color from = Brand.GradientFrom, to = Brand.Accent;
                // Press darkens both gradient stops by 12%, and hover lightens them by 6%.
                if (pressed) { from = Brand.Darken(from, 0.12); to = Brand.Darken(to, 0.12); }
                else if (hover) { from = Brand.Lighten(from, 0.06); to = Brand.Lighten(to, 0.06); }
                // The gradient runs at 15 degrees.
                Brand.FillRoundedGradient(g, r, radius, from, to, 15f);
                DrawCentered(g, label, Brand.FontBodyBold, _renew, Color.White);
            }
        }

        // MARK: - Traffic

        private void PaintTraffic(Graphics g)
        {
            var m = _model;
            PaintTile(g, _traffic, Brand.Surface);
            PaintBadge(g, _trafficBadge, LineIcons.Glyph.Gauge, Brand.Neutral, Brand.Text);
            DrawLine(g, "Трафик", Brand.FontBody, _trafficCaption, Brand.TextMuted);
            // Prefix, number and suffix are three runs, with the number in the figure font.
            TextRuns.Draw(g, _trafficFigure,
                new[] { m.TrafficPrefix, m.TrafficNumber, m.TrafficSuffix },
                new[] { Brand.FontBody, Brand.FontFigure, Brand.FontBody },
                new[] { Brand.TextMuted, Brand.Text, Brand.TextMuted });
            if (_trafficBar.Width > 0 && m.TrafficFraction.HasValue)
            {
                var bar = new RectangleF(_trafficBar.X, _trafficBar.Y, _trafficBar.Width, _trafficBar.Height);
                // The radius is half the bar height, giving fully rounded ends.
                float rounds = bar.Height / 2f;
                Brand.FillRounded(g, bar, rounds, Brand.Track);
                // The fraction is clamped to 0..1 before scaling to the bar width.
                float fill = (float)(bar.Width * Math.Max(0, Math.Min(1, m.TrafficFraction.Value)));
                // The fill is drawn only when it is at least as long as the bar is tall, so its
                // rounded ends fit. For example, width 200, height 6 and fraction 0.02 give 4,
                // which draws only the track.
                if (fill >= bar.Height)
                    Brand.FillRounded(g, new RectangleF(bar.X, bar.Y, fill, bar.Height), rounds, Brand.Accent);
            }
            DrawLine(g, m.TrafficReset, Brand.FontSmall, _trafficReset, Brand.TextMuted);
        }

        // MARK: - Devices tile

        private void PaintDevices(Graphics g)
        {
            var m = _model;
            PaintTile(g, _devices, Brand.Surface);
            if (_hover == Hit.DevicesHeader || _pressed == Hit.DevicesHeader)
            {
                // The highlight band extends 8 pixels past the header on each side and 4 above and
                // below.
                var band = Rectangle.Inflate(_devicesHeader, S(8), S(4));
                Brand.FillRounded(g, Surface(band), Radius(InsetRadius),
                    Brand.Mix(Brand.Surface, Brand.Accent, _pressed == Hit.DevicesHeader ? 0.08 : 0.04));
            }
            PaintBadge(g, _devicesBadge, LineIcons.Glyph.MonitorSmartphone, Brand.Neutral, Brand.Text);
            DrawLine(g, "Мои устройства", Brand.FontBody, _devicesCaption, Brand.TextMuted);
            // The count is drawn only when the list state laid its rectangle.
            if (_devicesCount.Width > 0)
                DrawLineRight(g, ProfileTileTexts.OnlineOf(m.DevicesOnline, m.Machines.Count),
                    Brand.FontBody, _devicesCount, Brand.TextMuted);
            switch (m.DevicesState)
            {
                case ProfileDevicesState.Loading:
                    DrawLine(g, "Загружаем…", Brand.FontBody, _devicesText, Brand.TextMuted);
                    break;
                case ProfileDevicesState.Empty:
                    DrawLine(g, "Пока нет данных об устройствах", Brand.FontBody, _devicesText, Brand.TextMuted);
                    break;
                case ProfileDevicesState.Failed:
                    DrawLine(g, "Не удалось загрузить список устройств", Brand.FontBody, _devicesText, Brand.TextMuted);
                    if (_devicesRetry.Width > 0)
                    {
                        if (_hover == Hit.DevicesRetry || _pressed == Hit.DevicesRetry)
                            Brand.FillRounded(g, Surface(_devicesRetry), Radius(8),
                                Brand.Mix(Brand.Surface, Brand.Accent, _pressed == Hit.DevicesRetry ? 0.12 : 0.06));
                        DrawCentered(g, "Повторить", Brand.FontBodySemibold, _devicesRetry, Brand.Accent);
                    }
                    break;
                // The list state lands here. The loop is bounded by both the laid cards and the
                // current machines, since a newly applied model may hold fewer.
                default:
                    for (int i = 0; i < _machines.Count && i < m.Machines.Count; i++)
                        PaintMachine(g, i, m.Machines[i]);
                    break;
            }
            // Each entry paints only if its rectangle was laid.
            PaintEntry(g, _devicesAll, _devicesAllLabel, Hit.DevicesAll);
            PaintEntry(g, _addDevice, "Добавить устройство", Hit.AddDevice);
        }

        private void PaintMachine(Graphics g, int index, Cydatra.Core.AppDeviceInfo device)
        {
            // A null device paints as offline with a non-Windows glyph.
            bool online = device != null && device.AppOnline;
            // An OS name starting with "Windows", compared case-insensitively, picks the laptop
            // glyph. Any other name picks the phone glyph.
            bool windows = device != null && !string.IsNullOrEmpty(device.OsName) &&
                device.OsName.StartsWith("Windows", StringComparison.OrdinalIgnoreCase);
            var badge = _machineBadges[index];
            PaintBadge(g, badge, windows ? LineIcons.Glyph.Laptop : LineIcons.Glyph.PhoneMobile,
                Brand.Neutral, online ? Brand.Text : Brand.TextMuted);
            if (online)
            {
                // The online dot that rides the badge's corner, ringed in the card's own
                // fill so it stands clear of the glyph.
                int size = S(OnlineDot);
                // The ring is two scaled pixels wide, drawn in the tile's surface colour around
                // the dot.
                int ring = S(2);
                // The dot overhangs the badge's top-right corner by 3 units on both axes.
                int right = badge.Right - size + S(3);
                int top = badge.Top - S(3);
                using (var widen = new SolidBrush(Brand.Surface))
                using (var fill = new SolidBrush(Brand.Success))
                {
                    // The ring ellipse is larger than the dot by the ring width on every side, and
                    // the dot is painted over it.
                    g.FillEllipse(widen, right - ring, top - ring, size + ring * 2, size + ring * 2);
                    g.FillEllipse(fill, right, top, size, size);
                }
            }
            DrawLine(g, DeviceTexts.TitleLine(device), Brand.FontBodySemibold, _machineTitles[index], Brand.Text);
            // The state text is computed against the model's local time.
            DrawLine(g, ProfileTileTexts.MachineState(device, _model.NowLocal), Brand.FontSmall, _machineStates[index],
                // an online device's state reads green
                online ? Brand.Success : Brand.TextMuted);
        }

        /// <summary>A management entry: a neutral chip with label (left) and a
        /// chevron (right), filled light on hover and a little darker under press.
        /// The click is the whole rectangle — see <see cref="HitAt"/>.</summary>
        private void PaintEntry(Graphics g, Rectangle r, string label, Hit hit)
        {
            if (r.Width <= 0)
                return;
            // Neutral fill, mixed 6% toward the accent on hover and 12% when pressed.
            Color fill = _pressed == hit ? Brand.Mix(Brand.Neutral, Brand.Accent, 0.12)
                : _hover == hit ? Brand.Mix(Brand.Neutral, Brand.Accent, 0.06) : Brand.Neutral;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Radius(InsetRadius), fill);
            // A 16-unit chevron sits 12 units in from the right edge.
            int chevron = S(Gap), p = S(12);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                new RectangleF(r.Right - p - chevron, r.Y + (r.Height - chevron) / 2f, chevron, chevron),
                Brand.TextMuted);
            // The label starts 12 units in and stops 8 units before the chevron.
            DrawLine(g, label, Brand.FontBody,
                new Rectangle(r.X + p, r.Y, Math.Max(0, r.Width - p * 2 - chevron - S(8)), r.Height), Brand.Text);
        }

        // MARK: - Table branch

        private void PaintTable(Graphics g)
        {
            PaintTile(g, _table, Brand.Surface);
            PaintBadge(g, _tableBadge, LineIcons.Glyph.Laptop, Brand.Neutral, Brand.Text);
            DrawLine(g, "Устройство", Brand.FontBody, _tableCaption, Brand.TextMuted);
            for (int i = 0; i < _tableLabels.Count; i++)
            {
                // Each row text holds the label and the value, split by a line break.
                var pair = _tableTexts[i].Split('\n');
                // The label is always drawn. The value is drawn only when the row has a value cell
                // and the stored text has a part after the break.
                DrawLine(g, pair[0], Brand.FontBody, _tableLabels[i], Brand.TextMuted);
                if (_tableValues[i].Width > 0 && pair.Length > 1)
                    DrawLine(g, pair[1], Brand.FontBody, _tableValues[i], Brand.Text);
            }
            // Dividers span the tile inside its horizontal padding.
            if (_tableDividers.Count > 0)
            {
                int p = S(Pad);
                using (var pen = new Pen(Brand.Border, 1f))
                    foreach (int y in _tableDividers)
                        g.DrawLine(pen, _table.X + p, y, _table.Right - p, y);
            }
            // Here the support code sits in its table row, with no caption of its own.
            if (_code.Width > 0 && _codeCaption.Width == 0)
                PaintCode(g);
            // Draws only the add-device entry. The table has no "all devices" entry.
            PaintEntry(g, _addDevice, "Добавить устройство", Hit.AddDevice);
        }

        // MARK: - Payment

        private void PaintPayment(Graphics g)
        {
            PaintTile(g, _payment, Brand.Surface);
            PaintBadge(g, _paymentBadge, LineIcons.Glyph.Wallet, Brand.Neutral, Brand.Text);
            DrawLine(g, "Оплата", Brand.FontBody, _paymentCaption, Brand.TextMuted);
            PaintEntry(g, _billing, "Оплата и карты", Hit.Billing);
            PaintEntry(g, _payments, "История платежей", Hit.Payments);
            // Draws nothing when the auto-renew line was not laid.
            DrawLine(g, _model.AutoRenewRow, Brand.FontSmall, _autoRenewRow, Brand.TextMuted);
        }

        #endregion

        #region Cleanup

        protected override void Dispose(bool disposing)
        {
            // The tooltip is released only on an explicit dispose.
            if (disposing)
                _tip.Dispose();
            base.Dispose(disposing);
        }

        #endregion
    }
}
