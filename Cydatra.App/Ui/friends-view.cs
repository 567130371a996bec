using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // The «Друзья» tab: referral hub in the window. One owner-drawn control with its own
    // gradient hero card, figures, step chips, a shaped manual-activation form and a refresh
    // arc spinner. Modes: loading / native / fallback (without the native API, warm notice
    // and retry). Never steals focus.
    internal sealed class FriendsView : Control
    {
        // Layout tokens, dp. Cards, hero and steps share one 24dp inset and a 16dp gutter,
        // the header cell is 36×36 with a 20-drawn glyph, hero corners are 14, field and
        // button height 44 — design grid, not platform defaults.
        internal const int Pad = 24;
        internal const int Gap = 16;
        internal const int Badge = 36;
        internal const int BadgeIcon = 20;
        internal const int InsetRadius = 12;
        internal const int FieldHeight = 44;
        internal const int IconButton = 40;
        internal const int Perforation = 24;
        internal const int NotchRadius = 10;
        internal const int ButtonPad = 16;
        internal const int HeaderGapToRefresh = 8;
        internal const int StatPad = 20;
        internal const int StatBadgeGap = 12;
        internal const int StatLabelGap = 10;

        private readonly Control _owner;
        private readonly TextBox _linkBox;
        private readonly Card _bindFrame;
        private readonly TextBox _bindBox;
        private readonly FlatButton _bindButton;
        private readonly ToolTip _tip;
        private readonly Timer _spin;
        private int _spinAngle;
        private Hit _hover = Hit.None;
        private Hit _pressed = Hit.None;
        private FriendsModel _model = new FriendsModel();

        // Hit rectangles, rebuilt by the last Arrange. Empty = not on screen.
        private Rectangle _subtitle, _lead, _refresh;
        private Rectangle _hero, _heroBadge, _heroLabel, _field, _copyLink;
        private Rectangle _copyErrorIcon, _copyError, _codeTitle, _code, _copyCode;
        private Rectangle _statInvited, _statDays;
        private Rectangle _steps, _stepsLabelBadge, _stepsLabel;
        private readonly Rectangle[] _stepBadges = new Rectangle[3];
        private readonly Rectangle[] _stepTexts = new Rectangle[3];
        private Rectangle _bind, _bindBadge, _bindTitle, _bindHint, _bindError;
        private Rectangle _status, _statusBadge, _statusText, _retry, _refreshFailed;
        private int _perforationY = -1;

        public event EventHandler CopyLinkClicked;
        public event EventHandler CopyCodeClicked;
        public event EventHandler RefreshClicked;
        public event EventHandler RetryClicked;
        public event Action<string> BindRequested;
        public event EventHandler BindInputChanged;

        public FriendsView(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false); // never steals focus from the activation field
            Name = "friendsView";
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Size = new Size(554, 100);

            _linkBox = new TextBox
            {
                Name = "referralLink",
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                Multiline = false,
                Font = Brand.FontBody,
                ForeColor = Color.White,
                BackColor = Brand.Accent,
                TabStop = true,
                Visible = false
            };
            Controls.Add(_linkBox);

            _bindBox = new TextBox
            {
                Name = "referralBindField",
                BorderStyle = BorderStyle.None,
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                MaxLength = 200
            };
            // EM_SETCUEBANNER needs a window handle, so the cue is set on HandleCreated; a
            // recreated handle gets it again.
            _bindBox.HandleCreated += (a, b) => SetCueBanner(_bindBox, "Код приглашения");
            _bindBox.TextChanged += (a, b) =>
            {
                UpdateBindButton();
                var handler = BindInputChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            };
            _bindBox.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Enter acts like the button, never a form submit.
                    e.SuppressKeyPress = true;
                    RaiseBind();
                }
            };
            // The input is shaped like the window's fields: a bordered 10dp rounded frame in
            // the surface tone with the borderless box painted inside it, and CueBanner on
            // modern Windows — one visual verdict everywhere.
            _bindFrame = new Card
            {
                Name = "referralBindFrame",
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                BorderColor = Brand.BorderStrong,
                BackColor = Brand.Surface,
                Visible = false
            };
            _bindFrame.Controls.Add(_bindBox);
            _bindBox.Enter += (a, b) => { _bindFrame.BorderColor = Brand.Accent; _bindFrame.Invalidate(); };
            _bindBox.Leave += (a, b) => { _bindFrame.BorderColor = Brand.BorderStrong; _bindFrame.Invalidate(); };
            Controls.Add(_bindFrame);

            _bindButton = new FlatButton
            {
                Name = "referralBind",
                Kind = FlatButtonKind.Secondary,
                Text = "Привязать",
                BackColor = Brand.Surface,
                Visible = false
            };
            _bindButton.Click += (a, b) => RaiseBind();
            Controls.Add(_bindButton);

            _tip = new ToolTip { ShowAlways = true };
            _spin = new Timer { Interval = 60 };
            _spin.Tick += (a, b) =>
            {
                // 30° every 60ms is one full turn per 12 ticks, 720ms. Only the refresh cell is
                // invalidated, and nothing repaints when it is off screen.
                _spinAngle = (_spinAngle + 30) % 360;
                // Only the refresh header cell repaints while loading.
                if (_refresh.Width > 0) Invalidate(_refresh);
            };
        }

        public FriendsModel Model { get { return _model; } }
        /// <summary>
        /// null is stored as empty. Setting the text raises TextChanged, which re-evaluates the
        /// button and raises BindInputChanged.
        /// </summary>
        internal string BindInput { get { return _bindBox.Text; } set { _bindBox.Text = value ?? string.Empty; } }
        internal TextBox LinkBox { get { return _linkBox; } }
        internal FlatButton BindButton { get { return _bindButton; } }
        internal Rectangle HeroBounds { get { return _hero; } }
        internal Rectangle CopyLinkBounds { get { return _copyLink; } }
        internal Rectangle CopyCodeBounds { get { return _copyCode; } }
        internal Rectangle FieldBounds { get { return _field; } }
        internal Rectangle RefreshBounds { get { return _refresh; } }
        internal Rectangle StatInvitedBounds { get { return _statInvited; } }
        internal Rectangle StatDaysBounds { get { return _statDays; } }
        internal Rectangle StepsBounds { get { return _steps; } }
        internal Rectangle BindBounds { get { return _bind; } }
        internal Rectangle StatusBounds { get { return _status; } }
        internal Rectangle RetryBounds { get { return _retry; } }
        internal Rectangle RefreshFailedBounds { get { return _refreshFailed; } }

        // Copy-button label from the model: «Копировать»/«Копировать ссылку» until copied,
        // «Скопировано» after; the model owns the flag, the view only renders it.
        internal string CopyLinkLabel
        {
            get
            {
                if (_model.Mode == FriendsMode.Fallback)
                    return _model.LinkCopied ? "Скопировано" : "Копировать ссылку";
                return _model.LinkCopied ? "Скопировано" : "Копировать";
            }
        }

        public void Apply(FriendsModel model)
        {
            // A null model is replaced by a default one, so the rest of the view never sees null.
            _model = model ?? new FriendsModel();
            // The link box stays hidden in Loading even when a link is already known, matching
            // Arrange, which skips the hero in that mode.
            bool linkVisible = !string.IsNullOrEmpty(_model.FieldText) && _model.Mode != FriendsMode.Loading;
            // The text is only rewritten when it differs, so a selection made in the read-only box
            // survives repeated Apply calls with the same link.
            if (!string.Equals(_linkBox.Text, _model.FieldText ?? string.Empty, StringComparison.Ordinal))
                _linkBox.Text = _model.FieldText ?? string.Empty;
            _linkBox.Visible = linkVisible;
            // The bind frame and button are real child controls, so they are shown only in the
            // native Form state; Done, Closed and Hidden hide them, since ArrangeBind does not
            // move them in those states.
            bool bindVisible = _model.Mode == FriendsMode.Native && _model.Bind == FriendsBind.Form;
            _bindFrame.Visible = bindVisible;
            _bindButton.Visible = bindVisible;
            _bindBox.Enabled = !_model.BindBusy;
            UpdateBindButton();
            bool spinning = _model.Mode == FriendsMode.Native && _model.Loading;
            // Apply only syncs child controls and the timer; rectangles and Height change on the
            // next Arrange.
            if (spinning != _spin.Enabled) _spin.Enabled = spinning;
        }

        private void UpdateBindButton()
        {
            _bindButton.Busy = _model.BindBusy;
            // Whitespace-only input counts as empty, so the button stays disabled.
            _bindButton.Enabled = !_model.BindBusy && _bindBox.Text.Trim().Length > 0;
        }

        internal void PressBind()
        {
            RaiseBind();
        }

        private void RaiseBind()
        {
            // The same guard as UpdateBindButton, so Enter and PressBind obey the rules the
            // disabled button does: nothing is raised while busy or when the text is empty or
            // whitespace only.
            if (_model.BindBusy || _bindBox.Text.Trim().Length == 0) return;
            var handler = BindRequested;
            // Subscribers receive the raw field text, including any surrounding spaces; only the
            // emptiness check uses Trim.
            if (handler != null) handler(_bindBox.Text);
        }

        // Arrange: builds every rectangle for the current content, sizes the control, returns
        // its height.
        //
        // Layout metrics are design-space values and run through the owner's DPI scale at
        // every arrangement.
        private int S(int value)
        {
            // Before the owner has a handle, values pass through unscaled, so a layout done that
            // early is at 1×.
            if (_owner == null || !_owner.IsHandleCreated) return value;
            return Dpi.Scale(_owner, value);
        }

        // Wrapped text height at the given width, measured against the owner.
        private int TextHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0) return 0;
            return ContentView.MeasureTextFor(_owner, text, font, width);
        }

        // True single-line pixel width of text — TextRenderer measures at 96 DPI, so the
        // screen result is converted to design space the same way TextHeight converts its own.
        private int TextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var measured = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Dpi.ToLayout(_owner, measured.Width);
        }

        // Single-line height of a font, converted to layout space.
        private int LineHeight(Font font)
        {
            return Dpi.ToLayout(_owner, font.Height);
        }

        public int Arrange(int width)
        {
            ResetRects();
            FriendsModel m = _model;
            int y = 0;

            // Header strip: the text column takes the width to the refresh cell's left edge.
            bool hasRefresh = m.Mode == FriendsMode.Native;
            // The header text column leaves room for the 40dp refresh cell plus an 8dp gap, and
            // never drops below 120dp. Example at 1× with width 554: 554 − 48 = 506.
            int textWidth = Math.Max(S(120), width - (hasRefresh ? S(FriendsView.IconButton) + S(8) : 0));
            int headerH = 0;
            if (!string.IsNullOrEmpty(m.Subtitle))
            {
                int h = TextHeight(m.Subtitle, Brand.FontHeading, textWidth);
                _subtitle = new Rectangle(0, y, textWidth, h);
                headerH = h;
            }
            if (!string.IsNullOrEmpty(m.Lead))
            {
                // 4dp between the title and the lead line.
                int leadTop = headerH > 0 ? headerH + S(4) : 0;
                int h = TextHeight(m.Lead, Brand.FontBody, textWidth);
                _lead = new Rectangle(0, y + leadTop, textWidth, h);
                headerH = leadTop + h;
            }
            if (hasRefresh)
                _refresh = new Rectangle(width - S(FriendsView.IconButton), y, S(FriendsView.IconButton), S(FriendsView.IconButton));
            // The header is at least as tall as the refresh cell, so a short title never lets the
            // hero ride up under the button.
            int headerBlock = Math.Max(headerH, hasRefresh ? S(FriendsView.IconButton) : 0);
            // Header bottom → hero 24dp.
            if (headerBlock > 0) y += headerBlock + S(FriendsView.Pad);

            if (m.Mode == FriendsMode.Loading)
            {
                // No card until the link arrives: just the spinning refresh.
                return Finish(y, width);
            }

            // The hero and its trailing 16dp gap exist only when there is link text; without it
            // the next block starts right under the header.
            if (!string.IsNullOrEmpty(m.FieldText))
            {
                y = ArrangeHero(width, y);
                // Hero bottom → activated/status block 16dp.
                y += S(FriendsView.Gap);
            }

            if (m.Mode == FriendsMode.Fallback)
            {
                // No numbers, no steps, no bind: the warm note and the retry row only.
                y = ArrangeStatus(width, y);
                return Finish(y, width);
            }

            y = ArrangeStats(width, y);
            // Activated figures bottom → step chips 16dp.
            y += S(FriendsView.Gap);
            y = ArrangeSteps(width, y);

            if (m.Bind != FriendsBind.Hidden)
            {
                // Steps bottom → bind card 16dp.
                y += S(FriendsView.Gap);
                y = ArrangeBind(width, y);
            }

            // The refresh-failed line is suppressed while a refresh is in flight.
            if (m.RefreshFailed && !m.Loading)
            {
                y += S(12);
                int h = TextHeight("Не удалось обновить — попробуйте позже", Brand.FontSmall, width);
                _refreshFailed = new Rectangle(0, y, width, h);
                y += h;
            }

            return Finish(y, width);
        }

        private int Finish(int y, int width)
        {
            // Height and the returned value never go below 1, even for an empty model in Loading
            // with no header.
            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        private void ResetRects()
        {
            // Every rectangle is cleared first; painting and hit tests treat Width 0 as "not on
            // screen", so blocks not laid out this pass stay inert.
            _subtitle = _lead = _refresh = _hero = _heroBadge = _heroLabel = _field = _copyLink =
                _copyErrorIcon = _copyError = _codeTitle = _code = _copyCode = _statInvited =
                _statDays = _steps = _stepsLabelBadge = _stepsLabel = _bind = _bindBadge =
                _bindTitle = _bindHint = _bindError = _status = _statusBadge = _statusText =
                _retry = _refreshFailed = Rectangle.Empty;
            // -1 means no code band; PaintHero draws the perforation and code row only when this
            // is 0 or above.
            _perforationY = -1;
            for (int i = 0; i < 3; i++) { _stepBadges[i] = Rectangle.Empty; _stepTexts[i] = Rectangle.Empty; }
        }

        // The fixed copy-button width: icon 18dp + 8dp + the longer of the two labels, 16dp
        // insets, measured to the pixel.
        private int CopyButtonWidth()
        {
            // "Скопировано" is always measured too, so the button keeps one width before and after
            // a copy. Fallback uses the longer «Копировать ссылку».
            string longest = _model.Mode == FriendsMode.Fallback ? "Копировать ссылку" : "Копировать";
            int labelWidth = Math.Max(TextWidth(longest, Brand.FontBodyBold), TextWidth("Скопировано", Brand.FontBodyBold));
            // Example at 1×: 16 × 2 + 18 + 8 = 58dp plus the widest label.
            return S(FriendsView.ButtonPad) * 2 + S(18) + S(8) + labelWidth;
        }

        // Hero card (ACTIVATION): a 36dp badge + label, the bound field / button, copy error
        // line, code perforation and code row. Returns the block bottom (top = content top).
        private int ArrangeHero(int width, int top)
        {
            FriendsModel m = _model;
            int p = S(FriendsView.Pad);
            int inner = Math.Max(0, width - p * 2);
            int y = top + p;
            _heroBadge = new Rectangle(p, y, S(FriendsView.Badge), S(FriendsView.Badge));
            _heroLabel = new Rectangle(p + S(FriendsView.Badge) + S(12), y, Math.Max(0, inner - S(FriendsView.Badge) - S(12)), S(FriendsView.Badge));
            y += S(FriendsView.Badge) + S(FriendsView.Gap);
            // Field + button row (space-between), the 44dp height shared. The button reserves
            // its widest label so its size never depends on state ("Copied" must not jump);
            // the field takes the rest.
            int buttonWidth = Math.Min(CopyButtonWidth(), inner / 2);
            // The copy button is capped at half the inner width; the field gets the rest minus an
            // 8dp gap and never goes negative.
            _field = new Rectangle(p, y, Math.Max(0, inner - buttonWidth - S(8)), S(FriendsView.FieldHeight));
            _copyLink = new Rectangle(_field.Right + S(8), y, buttonWidth, S(FriendsView.FieldHeight));
            y += S(FriendsView.FieldHeight);
            if (!string.IsNullOrEmpty(m.CopyError))
            {
                // Copy row 8dp.
                y += S(8);
                int iconSize = S(16);
                int textLeft = p + iconSize + S(8);
                // The error row is at least as tall as its 16dp icon, even for one short line.
                int h = Math.Max(iconSize, TextHeight(m.CopyError, Brand.FontSmall, inner - iconSize - S(8)));
                _copyErrorIcon = new Rectangle(p, y, iconSize, iconSize);
                _copyError = new Rectangle(textLeft, y, inner - iconSize - S(8), h);
                y += h;
            }
            // The code band appears only in native mode with a code, so fallback heroes end after
            // the field or error row.
            if (!string.IsNullOrEmpty(m.Code) && m.Mode == FriendsMode.Native)
            {
                // 16dp spacer → perforation strip.
                y += S(16);
                // The dashed line runs through the middle of the 24dp perforation strip, 12dp
                // below the spacer.
                _perforationY = y + S(FriendsView.Perforation) / 2;
                y += S(FriendsView.Perforation);
                // Code band padding 8dp, grown when the 40dp copy button is taller than text.
                y += S(8);
                int labelHeight = LineHeight(Brand.FontBody);
                int figureHeight = LineHeight(Brand.FontFigureSmall);
                // The band is as tall as the label, 4dp and the figure stacked, but never shorter
                // than the 40dp copy button.
                int naturalBand = Math.Max(labelHeight + S(4) + figureHeight, S(FriendsView.IconButton));
                // The copy-code button sits 12dp in from the hero's right edge, not the 24dp pad.
                // The button, the code and the title above it all align to the band's bottom.
                int right = width - S(12);
                _copyCode = new Rectangle(right - S(FriendsView.IconButton), y + naturalBand - S(FriendsView.IconButton), S(FriendsView.IconButton), S(FriendsView.IconButton));
                int textWidth = Math.Max(0, _copyCode.X - S(8) - p);
                _codeTitle = new Rectangle(p, y + naturalBand - figureHeight - S(4) - labelHeight, textWidth, labelHeight);
                _code = new Rectangle(p, y + naturalBand - figureHeight, textWidth, figureHeight);
                // The 24dp bottom inset follows the band.
                y += naturalBand + p;
            }
            else
            {
                // Bottom inset; the code band carries its own.
                y += p;
            }
            // _hero must be assigned before the FieldFill call below, because FieldFill reads
            // _hero through GradientT; with an empty hero GradientT returns 0 and the box would
            // get the plain start colour.
            _hero = new Rectangle(0, top, width, y - top);
            // The link field mirrors the absolutely placed native TextBox: identical rect, the
            // field fill under both, text 12dp in from the field edges (12dp padding).
            int boxHeight = _linkBox.PreferredHeight;
            // The native box is placed in view coordinates, inset 12dp on each side of the field,
            // vertically centred at its preferred height, and never narrower than 1px.
            _linkBox.SetBounds(_field.X + S(12), _field.Y + (_field.Height - boxHeight) / 2,
                Math.Max(1, _field.Width - S(12) * 2), boxHeight);
            // The box is field fill because the native control's backing is its own control
            // colour, not a bitmap we can draw — derived, never a designer hex.
            _linkBox.BackColor = FieldFill();
            return y;
        }

        // Activated figures (ACTIVATED): two equal tiles side by side with 16dp between,
        // neutral badge + figure + label each. Returns the block bottom.
        private int ArrangeStats(int width, int top)
        {
            int gap = S(FriendsView.Gap);
            // The left tile takes the floor of the half, and the right tile takes the remainder.
            // Example: width 555, gap 16 gives 269 and 270.
            int half = Math.Max(0, (width - gap) / 2);
            // The label width left in a tile after 20dp padding each side, the badge, its 12dp
            // gap, the measured figure and the 10dp label gap; a wider figure leaves a narrower
            // label.
            Func<int?, int> widthFor = value =>
                Math.Max(0, half - S(FriendsView.StatPad) * 2 - S(FriendsView.Badge) - S(FriendsView.StatBadgeGap) - FigureWidth(value) - S(FriendsView.StatLabelGap));
            // Both tiles use the taller of the two labels, capped at two body lines, so the tiles
            // share one height.
            int labelHeight = Math.Min(LineHeight(Brand.FontBody) * 2, Math.Max(TextHeight("Пришли по ссылке", Brand.FontBody, widthFor(_model.Invited)),
                TextHeight("Начислено дней", Brand.FontBody, widthFor(_model.DaysEarned))));
            int contentHeight = Math.Max(S(FriendsView.Badge), Math.Max(LineHeight(Brand.FontFigure), labelHeight));
            // Vertical padding is 16dp above and below, while horizontal padding inside the tile
            // is 20dp.
            int blockHeight = S(FriendsView.Gap) * 2 + contentHeight;
            _statInvited = new Rectangle(0, top, half, blockHeight);
            _statDays = new Rectangle(half + gap, top, width - half - gap, blockHeight);
            return top + blockHeight;
        }

        internal static string FigureText(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "—";
        }

        // The stat figure is measured to its pixel so the tile label can start right of it.
        private int FigureWidth(int? value)
        {
            return TextWidth(FigureText(value), Brand.FontFigure);
        }

        // "Как это работает": one card, the step badges and texts — 24dp insets, 16dp between.
        private int ArrangeSteps(int width, int top)
        {
            int p = S(FriendsView.Pad);
            int inner = Math.Max(0, width - p * 2);
            int y = top + p;
            _stepsLabelBadge = new Rectangle(p, y, S(FriendsView.Badge), S(FriendsView.Badge));
            _stepsLabel = new Rectangle(p + S(FriendsView.Badge) + S(12), y, Math.Max(0, inner - S(FriendsView.Badge) - S(12)), S(FriendsView.Badge));
            y += S(FriendsView.Badge) + S(FriendsView.Gap);
            // These three strings are repeated in PaintSteps and must stay identical there; the
            // rectangles are measured from this copy and the other copy is drawn into them.
            string[] steps =
            {
                "Отправьте ссылку или код другу — в чат, соцсеть, куда угодно",
                "Друг устанавливает Cydatra по вашей ссылке",
                "Дни начисляются автоматически — присылать ничего не нужно"
            };
            int bodyLeft = p + S(FriendsView.Badge) + S(12);
            int bodyWidth = Math.Max(0, inner - S(FriendsView.Badge) - S(12));
            for (int i = 0; i < steps.Length; i++)
            {
                // 12dp between step rows.
                if (i > 0) y += S(12);
                // Text no taller than one body line plus 2dp counts as single-line. The slack
                // keeps rounding of one measured line from being treated as wrapped.
                int textHeight = TextHeight(steps[i], Brand.FontBody, bodyWidth);
                // Single-line copy centers against the badge; wrapped copy starts at the badge
                // top edge (design alignItems).
                int textTop = textHeight <= LineHeight(Brand.FontBody) + S(2) ? y + (S(FriendsView.Badge) - textHeight) / 2 : y + S(4);
                _stepBadges[i] = new Rectangle(p, y, S(FriendsView.Badge), S(FriendsView.Badge));
                _stepTexts[i] = new Rectangle(bodyLeft, textTop, bodyWidth, textHeight);
                // Each row ends at whichever is lower, the 36dp badge or the text.
                y = Math.Max(y + S(FriendsView.Badge), textTop + textHeight);
            }
            y += p;
            _steps = new Rectangle(0, top, width, y - top);
            return y;
        }

        // «Есть код от друга?» — the result/closed card, or the manual-activation form
        // (shaped field + filled Привязать button).
        private int ArrangeBind(int width, int top)
        {
            FriendsModel m = _model;
            int p = S(FriendsView.Pad);
            int inner = Math.Max(0, width - p * 2);
            int textLeft = p + S(FriendsView.Badge) + S(12);
            int textWidth = Math.Max(0, inner - S(FriendsView.Badge) - S(12));
            int y = top + p;
            if (m.Bind == FriendsBind.Done || m.Bind == FriendsBind.Closed)
            {
                // Badge and text both center on the taller of the two.
                string resultText = m.Bind == FriendsBind.Done ? "Готово — приглашение засчитано" : (m.BindClosed ?? string.Empty);
                Font resultFont = m.Bind == FriendsBind.Done ? Brand.FontBodyBold : Brand.FontBody;
                // In Closed with no BindClosed text the height is 0, so the row falls back to the
                // badge height.
                int textHeight = TextHeight(resultText, resultFont, textWidth);
                int rowHeight = Math.Max(S(FriendsView.Badge), textHeight);
                _bindBadge = new Rectangle(p, y + (rowHeight - S(FriendsView.Badge)) / 2, S(FriendsView.Badge), S(FriendsView.Badge));
                _bindTitle = new Rectangle(textLeft, y + (rowHeight - textHeight) / 2, textWidth, textHeight);
                y = y + rowHeight + p;
                _bind = new Rectangle(0, top, width, y - top);
                return y;
            }
            // Badge, then the title with the hint below it.
            int wrappedTitle = TextHeight("Есть код от друга?", Brand.FontHeading, textWidth);
            int hintHeight = TextHeight("Вставьте код из приглашения друга или всю ссылку", Brand.FontBody, textWidth);
            _bindBadge = new Rectangle(p, y, S(FriendsView.Badge), S(FriendsView.Badge));
            _bindTitle = new Rectangle(textLeft, y, textWidth, wrappedTitle);
            _bindHint = new Rectangle(textLeft, y + wrappedTitle + S(4), textWidth, hintHeight);
            // The header row is the badge or the title, 4dp and hint, whichever is taller,
            // followed by 16dp before the field row.
            y += Math.Max(S(FriendsView.Badge), wrappedTitle + S(4) + hintHeight) + S(FriendsView.Gap);
            // Field + «Привязать» row; the button width is fixed by its own label.
            int buttonWidth = Math.Min(inner / 2, TextWidth("Привязать", Brand.FontBodyBold) + S(FriendsView.ButtonPad) * 2);
            // The «Привязать» width is its label plus 16dp each side, capped at half the inner
            // width; the field takes the rest minus 8dp.
            int fieldWidth = Math.Max(0, inner - buttonWidth - S(8));
            _bindFrame.SetBounds(p, y, fieldWidth, S(FriendsView.FieldHeight));
            // The box sits inside the frame at a 12dp inset, vertically centered.
            int boxHeight = _bindBox.PreferredHeight;
            // These bounds are relative to _bindFrame, which parents the box, unlike the link box,
            // which is placed in view coordinates.
            _bindBox.SetBounds(S(12), (S(FriendsView.FieldHeight) - boxHeight) / 2,
                Math.Max(1, fieldWidth - S(12) * 2), boxHeight);
            _bindButton.SetBounds(p + fieldWidth + S(8), y, buttonWidth, S(FriendsView.FieldHeight));
            y += S(FriendsView.FieldHeight);
            if (!string.IsNullOrEmpty(m.BindError))
            {
                // Error gap 8dp; the line fills the card width.
                y += S(8);
                int errorHeight = TextHeight(m.BindError, Brand.FontSmall, inner);
                _bindError = new Rectangle(p, y, inner, errorHeight);
                y += errorHeight;
            }
            // The section's bottom edge sits the 24dp content pad below its last element.
            y += p;
            _bind = new Rectangle(0, top, width, y - top);
            return y;
        }

        // The without-the-native-API block: one card, the warm notice centered against the
        // status badge, the word-only Повторить link right.
        private int ArrangeStatus(int width, int top)
        {
            int p = S(FriendsView.Pad);
            int y = top + S(FriendsView.Gap);
            // The retry target is its label plus 12dp each side.
            int retryWidth = TextWidth("Повторить", Brand.FontBodySemibold) + S(12) * 2;
            int textLeft = p + S(FriendsView.Badge) + S(12);
            // The notice column is whatever is left between the badge and the retry link, but
            // never below 80dp.
            int textWidth = Math.Max(S(80), width - textLeft - S(8) - retryWidth - p);
            int textHeight = TextHeight("Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами", Brand.FontBody, textWidth);
            int rowHeight = Math.Max(S(FriendsView.Badge), Math.Max(textHeight, S(FriendsView.Badge)));
            _statusBadge = new Rectangle(p, y + (rowHeight - S(FriendsView.Badge)) / 2, S(FriendsView.Badge), S(FriendsView.Badge));
            _statusText = new Rectangle(textLeft, y + (rowHeight - textHeight) / 2, textWidth, textHeight);
            // The retry target is 36dp tall and centred on the same line as the badge.
            _retry = new Rectangle(width - p - retryWidth, y + (rowHeight - S(FriendsView.Badge)) / 2, retryWidth, S(FriendsView.Badge));
            y += rowHeight + S(FriendsView.Gap);
            _status = new Rectangle(0, top, width, y - top);
            return y;
        }

        // The link field's fill: what the gradient is at the field's centre, mixed with
        // white (the native TextBox cannot be painted, so the backing colour is derived from
        // the same gradient math).
        private Color FieldFill()
        {
            double t = GradientT(_hero, _field.X + _field.Width / 2f, _field.Y + _field.Height / 2f);
            // The gradient colour at the field centre, pushed 16% toward white, is used both to
            // paint the field and as the native link box's BackColor, so the box blends into the
            // field.
            return Brand.Mix(Brand.Mix(Brand.Accent, Brand.HeroGradientTo, t), Color.White, 0.16);
        }

        // The hero gradient parameter at a point, along the HeroAngle direction over the hero
        // rectangle, clamped to 0..1.
        internal static double GradientT(Rectangle r, float x, float y)
        {
            // A zero-sized rectangle returns 0 (the Accent end) instead of dividing by a zero
            // extent; at 25° both cos and sin are positive, so any non-empty rectangle gives a
            // positive extent.
            if (r.Width <= 0 || r.Height <= 0) return 0;
            double angle = FriendsView.HeroAngle * Math.PI / 180.0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            // extent is the hero diagonal projected onto the gradient direction, so t runs 0 at
            // the top-left corner to 1 at the bottom-right. Example at 25° (cos ≈ 0.906, sin ≈
            // 0.423) on a 500×200 hero at the origin: extent ≈ 453.2 + 84.5 = 537.7, and the
            // centre (250, 100) gives (226.6 + 42.3) / 537.7 ≈ 0.5.
            double extent = r.Width * cos + r.Height * sin;
            double t = ((x - r.X) * cos + (y - r.Y) * sin) / extent;
            return Math.Max(0, Math.Min(1, t));
        }

        private Hit HitTest(Point p)
        {
            if (_copyLink.Width > 0 && _copyLink.Contains(p)) return Hit.CopyLink;
            if (_copyCode.Width > 0 && _copyCode.Contains(p)) return Hit.CopyCode;
            // While loading, the refresh cell shows the spinner and is not a target, so it gets no
            // hand cursor, no tooltip and no press.
            if (_refresh.Width > 0 && _refresh.Contains(p) && !_model.Loading) return Hit.Refresh;
            if (_retry.Width > 0 && _retry.Contains(p)) return Hit.Retry;
            return Hit.None;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Hit hit = HitTest(e.Location);
            Cursor cursor = hit != Hit.None ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor) Cursor = cursor;
            if (hit != _hover)
            {
                _hover = hit;
                // The tooltip text is chosen only when the hovered target changes, so the
                // copy-code tip reflects CodeCopied as it was when the pointer entered the button.
                _tip.SetToolTip(this, TipFor(hit));
                Invalidate();
            }
        }

        private string TipFor(Hit hit)
        {
            switch (hit)
            {
                case Hit.CopyCode: return _model.CodeCopied ? "Скопировано" : "Скопировать код";
                case Hit.Refresh: return "Обновить";
                // null removes the tooltip for copy-link, retry and empty space.
                default: return null;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            if (_hover != Hit.None || _pressed != Hit.None)
            {
                _hover = Hit.None;
                _pressed = Hit.None;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = HitTest(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // _pressed is cleared before the handler runs. A click fires only when the left button
            // is released over the same target it went down on; releasing elsewhere cancels.
            Hit pressed = _pressed;
            _pressed = Hit.None;
            Invalidate();
            if (e.Button == MouseButtons.Left && pressed != Hit.None && HitTest(e.Location) == pressed)
                Press(pressed);
        }

        internal void Press(Hit hit)
        {
            EventHandler handler = null;
            switch (hit)
            {
                case Hit.CopyLink: handler = _copyLink.Width > 0 ? CopyLinkClicked : null; break;
                case Hit.CopyCode: handler = _copyCode.Width > 0 ? CopyCodeClicked : null; break;
                // Press is internal and callable without a mouse, so it repeats the on-screen and
                // not-loading checks rather than trusting HitTest.
                case Hit.Refresh: handler = _refresh.Width > 0 && !_model.Loading ? RefreshClicked : null; break;
                case Hit.Retry: handler = _retry.Width > 0 ? RetryClicked : null; break;
            }
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // AllPaintingInWmPaint skips background erase, so every paint clears to BackColor
            // first.
            g.Clear(BackColor);
            FriendsModel m = _model;
            if (_subtitle.Width > 0) DrawWrapped(g, m.Subtitle, Brand.FontHeading, _subtitle, Brand.Text);
            if (_lead.Width > 0) DrawWrapped(g, m.Lead, Brand.FontBody, _lead, Brand.TextMuted);
            if (_refresh.Width > 0) PaintRefresh(g);
            if (_hero.Width > 0) PaintHero(g);
            if (_statInvited.Width > 0)
            {
                PaintStat(g, _statInvited, LineIcons.Glyph.UserPlus, m.Invited, "Пришли по ссылке");
                PaintStat(g, _statDays, LineIcons.Glyph.CalendarPlus, m.DaysEarned, "Начислено дней");
            }
            if (_steps.Width > 0) PaintSteps(g);
            if (_bind.Width > 0) PaintBind(g);
            if (_status.Width > 0) PaintStatus(g);
            if (_refreshFailed.Width > 0) DrawWrapped(g, "Не удалось обновить — попробуйте позже", Brand.FontSmall, _refreshFailed, Brand.Danger);
        }

        private static void DrawWrapped(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
            TextRenderer.DrawText(g, text, font, r, color, ContentView.FlagsFor(text, font, r.Width) | TextFormatFlags.Default);
        }

        private static void DrawLine(Graphics g, string text, Font font, Rectangle r, Color color)
        {
            TextRenderer.DrawText(g, text ?? string.Empty, font, r, color,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // Corner radius in design space, run through the owner's DPI scale.
        private float Radius(int design)
        {
            return S(design);
        }

        // Card tile: surface fill, 1dp border, corner 14.
        private void PaintTile(Graphics g, Rectangle r)
        {
            var rect = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f);
            Brand.FillRounded(g, rect, Radius(14), Brand.Surface);
            Brand.StrokeRounded(g, rect, Radius(14), Brand.Border, 1f);
        }

        // Rounded badge cell (corner 12) with a glyph at 20/36 of the cell's side — the
        // shared icon chip.
        private void PaintBadge(Graphics g, Rectangle r, LineIcons.Glyph glyph, Color fill, Color ink)
        {
            if (r.Width <= 0) return;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Radius(12), fill);
            // The glyph is 20/36 of the cell side: 20dp in a 36dp cell, and 30px in a 54px cell at
            // 150%.
            float icon = r.Width * 20f / 36f;
            LineIcons.Draw(g, glyph, new RectangleF(r.X + (r.Width - icon) / 2f, r.Y + (r.Height - icon) / 2f, icon, icon), ink);
        }

        private void PaintRefresh(Graphics g)
        {
            Rectangle r = _refresh;
            if (_model.Loading)
            {
                // Accent arc on a 270° sweep at 16×16, 60ms / 30°, centered.
                int size = S(16);
                RectangleF arc = new RectangleF(r.X + (r.Width - size) / 2f, r.Y + (r.Height - size) / 2f, size, size);
                // The pen is at least 1.5px wide so the arc stays visible at 1×.
                using (var pen = new Pen(Brand.Accent, Math.Max(1.5f, S(2))))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // The arc sweeps 270° starting at the current angle, leaving a 90° gap that
                    // rotates with each tick.
                    g.DrawArc(pen, arc, _spinAngle, 270);
                }
                return;
            }
            // Hover/press fill.
            if (_hover == Hit.Refresh || _pressed == Hit.Refresh)
            {
                // The hover tint is 8% accent and the pressed tint is 14%, over the page
                // background.
                using (var fill = new SolidBrush(Brand.Mix(Brand.Bg, Brand.Accent, _pressed == Hit.Refresh ? 0.14 : 0.08)))
                    g.FillEllipse(fill, r);
            }
            int icon = S(20);
            LineIcons.Draw(g, LineIcons.Glyph.Refresh, new RectangleF(r.X + (r.Width - icon) / 2f, r.Y + (r.Height - icon) / 2f, icon, icon), Brand.TextMuted);
        }

        // Gradient hero card: a linear gradient at HeroAngle over the bounds, badge + field +
        // white copy button; the perforation and code band when a code is present (native
        // only).
        // The hero card's gradient angle, degrees.
        internal const float HeroAngle = 25f;

        /// <summary>
        /// HeroAngle feeds both the LinearGradientBrush here and GradientT, so the link box's
        /// derived backing colour follows the painted gradient when the angle changes.
        /// </summary>
        private void PaintHero(Graphics g)
        {
            FriendsModel m = _model;
            Rectangle h = _hero;
            // The 0.5px inset keeps the rounded edge on pixel centres; the brush spans the full
            // hero rectangle.
            using (GraphicsPath path = Brand.RoundedRect(new RectangleF(h.X + 0.5f, h.Y + 0.5f, h.Width - 1f, h.Height - 1f), Radius(14)))
            using (var brush = new LinearGradientBrush(h, Brand.Accent, Brand.HeroGradientTo, FriendsView.HeroAngle))
                g.FillPath(brush, path);
            PaintBadge(g, _heroBadge, LineIcons.Glyph.Link, Color.FromArgb(41, Color.White), Color.White);
            DrawLine(g, "Ваша ссылка", Brand.FontBodySemibold, _heroLabel, Brand.OnHeroMuted);

            // The link field: fill per the geometry, 1dp translucent white border.
            RectangleF field = new RectangleF(_field.X + 0.5f, _field.Y + 0.5f, _field.Width - 1f, _field.Height - 1f);
            Brand.FillRounded(g, field, Radius(12), FieldFill());
            Brand.StrokeRounded(g, field, Radius(12), Color.FromArgb(61, Color.White), 1f);

            // The copy button: white, half-tinted on hover, accent-soft when pressed.
            Color buttonFill = _pressed == Hit.CopyLink ? Brand.AccentSoft : (_hover == Hit.CopyLink ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White);
            RectangleF button = new RectangleF(_copyLink.X + 0.5f, _copyLink.Y + 0.5f, _copyLink.Width - 1f, _copyLink.Height - 1f);
            Brand.FillRounded(g, button, Radius(10), buttonFill);
            // The icon turns to a check once the link is copied.
            string label = CopyLinkLabel;
            LineIcons.Glyph icon = m.LinkCopied ? LineIcons.Glyph.Check : LineIcons.Glyph.Copy;
            int labelWidth = TextRenderer.MeasureText(g, label, Brand.FontBodyBold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int iconSize = S(18);
            int contentWidth = iconSize + S(8) + labelWidth;
            // The icon and label are centred as one group; when the group is wider than the button
            // it starts at the left edge and the label ends in an ellipsis.
            int left = _copyLink.X + Math.Max(0, (_copyLink.Width - contentWidth) / 2);
            LineIcons.Draw(g, icon, new RectangleF(left, _copyLink.Y + (_copyLink.Height - iconSize) / 2f, iconSize, iconSize), Brand.Accent);
            TextRenderer.DrawText(g, label, Brand.FontBodyBold, new Rectangle(left + iconSize + S(8), _copyLink.Y, Math.Max(0, _copyLink.Right - left - iconSize - S(8)), _copyLink.Height), Brand.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The link-copy error, white on the hero: 16dp alert icon + text.
            if (_copyError.Width > 0)
            {
                LineIcons.Draw(g, LineIcons.Glyph.CircleAlert, _copyErrorIcon, Color.White);
                DrawWrapped(g, m.CopyError, Brand.FontSmall, _copyError, Color.White);
            }

            if (_perforationY >= 0)
            {
                PaintPerforation(g, h, _perforationY);
                // Code label and digits stack in the left column.
                DrawLine(g, "Код приглашения", Brand.FontBody, _codeTitle, Brand.OnHeroMuted);
                DrawSpaced(g, m.Code, Brand.FontFigureSmall, _code, Color.White, S(2));
                // The round copy-code button: 40dp, 31/56/72 white alpha for idle/hover/press.
                using (var fill = new SolidBrush(Color.FromArgb(_pressed == Hit.CopyCode ? 72 : (_hover == Hit.CopyCode ? 56 : 31), Color.White)))
                    g.FillEllipse(fill, _copyCode);
                int icon2 = S(FriendsView.BadgeIcon);
                LineIcons.Draw(g, m.CodeCopied ? LineIcons.Glyph.Check : LineIcons.Glyph.Copy, new RectangleF(_copyCode.X + (_copyCode.Width - icon2) / 2f, _copyCode.Y + (_copyCode.Height - icon2) / 2f, icon2, icon2), Color.White);
            }
        }

        // Perforation strip: 10dp notches at the card edges, a dashed white line between
        // (the notch is drawn in the page background colour).
        private void PaintPerforation(Graphics g, Rectangle hero, int y)
        {
            using (var pen = new Pen(Color.FromArgb(90, Color.White), Math.Max(1f, S(2) * 0.75f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                int dash = S(6), gap = S(6);
                // Dashes start and stop one notch radius plus a gap inside each edge; the last
                // dash is shortened to that limit.
                for (int x = hero.X + S(FriendsView.NotchRadius) + gap; x < hero.Right - S(FriendsView.NotchRadius) - gap; x += dash + gap)
                {
                    g.DrawLine(pen, x, y, Math.Min(x + dash, hero.Right - S(FriendsView.NotchRadius) - gap), y);
                }
            }
            // The notches are filled with BackColor after the gradient and dashes, so they read as
            // half-circles cut out of the card edges.
            using (var fill = new SolidBrush(BackColor))
            {
                g.FillEllipse(fill, hero.X - S(FriendsView.NotchRadius), y - S(FriendsView.NotchRadius), S(FriendsView.NotchRadius) * 2, S(FriendsView.NotchRadius) * 2);
                g.FillEllipse(fill, hero.Right - S(FriendsView.NotchRadius), y - S(FriendsView.NotchRadius), S(FriendsView.NotchRadius) * 2, S(FriendsView.NotchRadius) * 2);
            }
        }

        // Code with letter-spacing between characters.
        private static void DrawSpaced(Graphics g, string text, Font font, Rectangle r, Color color, int spacing)
        {
            if (string.IsNullOrEmpty(text)) return;
            int x = r.X;
            foreach (char ch in text)
            {
                string one = ch.ToString();
                int w = TextRenderer.MeasureText(g, one, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // Characters are drawn until one would cross the right edge, then drawing stops
                // with no ellipsis.
                if (x + w > r.Right) break;
                TextRenderer.DrawText(g, one, font, new Rectangle(x, r.Y, w + 2, r.Height), color, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += w + spacing;
            }
        }

        // Activated stat tile: 1dp border, corner 14, 20dp padding — a 36 neutral badge, the
        // figure at its measured width, the label right of it at body size.
        private void PaintStat(Graphics g, Rectangle r, LineIcons.Glyph glyph, int? value, string label)
        {
            PaintTile(g, r);
            int pad = S(FriendsView.StatPad);
            Rectangle badge = new Rectangle(r.X + pad, r.Y + (r.Height - S(FriendsView.Badge)) / 2, S(FriendsView.Badge), S(FriendsView.Badge));
            PaintBadge(g, badge, glyph, Brand.Neutral, Brand.Text);
            int figureWidth = FigureWidth(value); // the label starts right of the number
            Rectangle figureRect = new Rectangle(badge.Right + S(FriendsView.StatBadgeGap), r.Y, figureWidth, r.Height);
            TextRenderer.DrawText(g, FigureText(value), Brand.FontFigure, figureRect,
                _model.Loading ? Brand.TextFaint : Brand.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            int labelLeft = figureRect.Right + S(FriendsView.StatLabelGap);
            int labelWidth = Math.Max(0, r.Right - pad - labelLeft);
            // Centered in the tile; at most two lines (design 2-line clamp).
            int labelHeight = Math.Min(Brand.FontBody.Height * 2, TextRenderer.MeasureText(g, label, Brand.FontBody, new Size(Math.Max(1, labelWidth), int.MaxValue), TextFormatFlags.WordBreak).Height);
            TextRenderer.DrawText(g, label, Brand.FontBody, new Rectangle(labelLeft, r.Y + (r.Height - labelHeight) / 2, labelWidth, labelHeight),
                Brand.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
        }

        // "Как это работает" card: badge + title head, then three step rows.
        private void PaintSteps(Graphics g)
        {
            PaintTile(g, _steps);
            PaintBadge(g, _stepsLabelBadge, LineIcons.Glyph.Route, Brand.Neutral, Brand.Text);
            DrawLine(g, "Как это работает", Brand.FontBodySemibold, _stepsLabel, Brand.TextMuted);
            LineIcons.Glyph[] icons = { LineIcons.Glyph.Send, LineIcons.Glyph.Download, LineIcons.Glyph.Gift };
            // Must match the step texts in ArrangeSteps, whose measurements sized _stepTexts; the
            // icons pair with the steps by index.
            string[] steps =
            {
                "Отправьте ссылку или код другу — в чат, соцсеть, куда угодно",
                "Друг устанавливает Cydatra по вашей ссылке",
                "Дни начисляются автоматически — присылать ничего не нужно"
            };
            for (int i = 0; i < 3; i++)
            {
                PaintBadge(g, _stepBadges[i], icons[i], Brand.Neutral, Brand.Text);
                DrawWrapped(g, steps[i], Brand.FontBody, _stepTexts[i], Brand.Text);
            }
        }

        // "Есть код от друга?": the result lines with a badge-anchored status cell, or the
        // manual-activation form with a badge + header/hint above the field row.
        private void PaintBind(Graphics g)
        {
            FriendsModel m = _model;
            PaintTile(g, _bind);
            switch (m.Bind)
            {
                case FriendsBind.Done:
                {
                    PaintBadge(g, _bindBadge, LineIcons.Glyph.CircleCheck, Brand.AccentSoft, Brand.Accent);
                    DrawWrapped(g, "Готово — приглашение засчитано", Brand.FontBodyBold, _bindTitle, Brand.Text);
                    break;
                }
                case FriendsBind.Closed:
                {
                    PaintBadge(g, _bindBadge, LineIcons.Glyph.Info, Brand.Neutral, Brand.TextMuted);
                    DrawWrapped(g, m.BindClosed, Brand.FontBody, _bindTitle, Brand.TextMuted);
                    break;
                }
                default:
                {
                    PaintBadge(g, _bindBadge, LineIcons.Glyph.Ticket, Brand.Neutral, Brand.Text);
                    DrawWrapped(g, "Есть код от друга?", Brand.FontHeading, _bindTitle, Brand.Text);
                    DrawWrapped(g, "Вставьте код из приглашения друга или всю ссылку", Brand.FontBody, _bindHint, Brand.TextMuted);
                    // The field and the «Привязать» button are child controls — positioned by
                    // Arrange; the error line follows at full width.
                    if (_bindError.Width > 0) DrawWrapped(g, m.BindError, Brand.FontSmall, _bindError, Brand.Danger);
                    break;
                }
            }
        }

        // "Without the native API": the static warm block — status badge, the notice, the
        // retry link.
        private void PaintStatus(Graphics g)
        {
            PaintTile(g, _status);
            PaintBadge(g, _statusBadge, LineIcons.Glyph.CloudOff, Brand.Neutral, Brand.TextMuted);
            DrawWrapped(g, "Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами", Brand.FontBody, _statusText, Brand.TextMuted);
            if (_hover == Hit.Retry || _pressed == Hit.Retry)
                Brand.FillRounded(g, new RectangleF(_retry.X, _retry.Y, _retry.Width, _retry.Height), Radius(10), Brand.Mix(Color.White, Brand.Accent, _pressed == Hit.Retry ? 0.12 : 0.06));
            TextRenderer.DrawText(g, "Повторить", Brand.FontBodySemibold, _retry, Brand.Accent,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Hiding always stops the timer; showing restarts it only if the model is still native
            // and loading.
            if (!Visible) _spin.Enabled = false; else
            {
                // Model refresh flips the mode while the view is hidden; re-derive the
                // spinner on show so it never spins behind another tab.
                if (_model.Mode == FriendsMode.Native && _model.Loading) _spin.Enabled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and tooltip are not child controls, so they are disposed here; the
                // child text boxes, frame and button go with Controls in the base call.
                _spin.Dispose();
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Win32 edit-control message that sets the grey placeholder (cue banner) text.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private static void SetCueBanner(TextBox box, string text)
        {
            // wParam 1 asks the edit control to keep the cue visible while focused. Any failure is
            // swallowed, leaving the field without a cue text.
            try { SendMessage(box.Handle, EmSetCueBanner, new IntPtr(1), text); }
            catch (Exception) { }
        }

        internal enum Hit { None, CopyLink, CopyCode, Refresh, Retry }
    }
}
