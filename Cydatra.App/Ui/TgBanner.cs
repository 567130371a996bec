using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Admin promo (T-340 / ADR-053): the Telegram mark · italic headline ·
    /// lead · optional image · sub-heading · indented list ·
    /// accent line · indented second list · closing paragraphs, then the
    /// Add-to-Telegram action, the busy status and the Added panel — one
    /// borderless padded inset on the page surface. A promo paragraph may
    /// carry inline tokens (a t.me link or an accent-tinted selectable
    /// phrase) so the content blocks are embedded as a <see cref="ContentView"/>
    /// child — one display engine (ADR-048). The banner owns that child,
    /// paints its bounds itself and positions it in its parent once
    /// measured; it is borderless and background-free and its child blocks
    /// declare White so none of them paints a surface of its own. One paint
    /// pass — no flicker.
    /// </summary>
    internal sealed class TgBanner : Control
    {
        // Design-pixel constants the dialog composes by (not hit-testable):
        // a fixed inset, the Telegram mark, its gap from the text, and the
        // single accented frame that comes with a Telegram-coloured rounded
        // surface.
        internal const int Pad = 24;
        internal const int Mark = 56;

        // Centred variant (no content blocks): a larger mark with more breathing room
        // above the "В будущем..." outcome panel — it leads the empty-state.
        internal const int MarkCentered = 64;
        internal const int MarkGap = 16;
        internal const int Frame = 2;

        // The Add-button cap and the fixed breathing space from the text.
        internal const int ButtonMaxWidth = 280;
        internal const int TextToButton = 16;

        // The busy/status act just below the button — small and muted, not a
        // popup — and the Added panel below everything.
        internal const int BusyGap = 8;
        internal const int OutcomeGap = 12;
        internal const int OutcomePad = 12;
        private const int OutcomeRadius = 10;
        internal const int OutcomeIcon = 20;
        internal const int OutcomeIconGap = 8;

        // Centred-mode geometry. The "В будущем..." outcome panel is capped and centred so it doesn't stretch the full window width.
        internal const int CenteredMarkGap = 24;
        internal const int CenteredOutcomeMax = 504;

        private readonly Control _owner;
        private readonly ContentView _text;
        private readonly FlatButton _button;
        private string _busyText = string.Empty;
        private string _outcomeText = string.Empty;
        private TgOutcomeTone _outcomeTone;
        private string _manualText = string.Empty;
        private bool _hasText;
        private bool _centered;

        private Rectangle _mark;
        private Rectangle _textBounds;
        private Rectangle _buttonBounds;
        private Rectangle _busy;
        private Rectangle _outcome;
        private Rectangle _outcomeIcon;
        private Rectangle _outcomeTextRect;
        private Rectangle _manual;

        /// <summary>Raised when the primary action (Add to Telegram) is clicked.</summary>
        public event EventHandler AddClicked;

        public TgBanner(Control owner)
        {
            this._owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            this.Name = "tgBanner";
            this.BackColor = Brand.Bg;
            this.Font = Brand.FontBody;
            this.Size = new Size(552, 160);

            // Hidden until SetText supplies non-empty blocks.
            this._text = new ContentView
            {
                Name = "tgBannerText",
                BackColor = Color.White,
                Visible = false
            };
            this.Controls.Add(this._text);

            this._button = new FlatButton
            {
                Name = "tgAdd",
                Kind = FlatButtonKind.Primary,
                BackColor = Color.White
            };
            // Clicks are re-raised as AddClicked with the banner as sender. The handler is copied
            // first, so an unsubscribe between the check and the call cannot null it.
            this._button.Click += (s, e) =>
            {
                EventHandler handler = this.AddClicked;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
            this.Controls.Add(this._button);
        }

        /// <summary>Add-button label.</summary>
        public string ButtonLabel
        {
            get
            {
                return this._button.Text;
            }

            set
            {
                // A null label is stored as empty.
                this._button.Text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// While add-to-telegram runs: the action turns into a branded
        /// spinner beside "Подключение...", and the button disables.
        /// </summary>
        public bool Busy
        {
            get
            {
                return this._button.Busy;
            }

            set
            {
                this._button.Busy = value;
                // Disabled while busy, so the action cannot be clicked again while it runs.
                this._button.Enabled = !value;
            }
        }

        /// <summary>
        /// The busy/status act shown prominently just below the button —
        /// e.g. "Подключение..." while busy, "В будущем..." when
        /// the connection didn't land yet. Small and muted, so the act reads
        /// as status, not as a popup. The empty string (the default) hides it.
        /// </summary>
        public string BusyText
        {
            get
            {
                return this._busyText;
            }

            set
            {
                this._busyText = value ?? string.Empty;
                this.Invalidate();
            }
        }

        /// <summary>Added-panel sentence; the empty string (the default) hides it.</summary>
        public string OutcomeText
        {
            get
            {
                return this._outcomeText;
            }

            set
            {
                this._outcomeText = value ?? string.Empty;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Theme of the Added panel (T-368): the neutral default shows no
        /// icon; <see cref="TgOutcomeTone.Warn"/> marks "В будущем ...",
        /// a plan not done; <see cref="TgOutcomeTone.Success"/>
        /// marks a confirmed act.
        /// </summary>
        public TgOutcomeTone OutcomeTone
        {
            get
            {
                return this._outcomeTone;
            }

            set
            {
                this._outcomeTone = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// The manual-deeplink block of the Added panel: the exact
        /// tg://proxy address as selectable, readable text
        /// plus the open-manually hint. The empty string (the default) hides
        /// the line.
        /// </summary>
        public string ManualText
        {
            get
            {
                return this._manualText;
            }

            set
            {
                this._manualText = value ?? string.Empty;
                this.Invalidate();
            }
        }

        /// <summary>Child primitives' bounds — tests resolve centres, like Hero.</summary>
        internal FlatButton Button
        {
            get
            {
                return this._button;
            }
        }

        /// <summary>Whether any Added-panel content is set (T-368 smoke).</summary>
        internal bool HasOutcome
        {
            get
            {
                // Either sentence alone is enough to show the panel.
                return this._outcomeText.Length > 0 || this._manualText.Length > 0;
            }
        }

        internal Rectangle MarkBounds
        {
            get
            {
                return this._mark;
            }
        }

        internal Rectangle TextBounds
        {
            get
            {
                return this._textBounds;
            }
        }

        internal Rectangle ButtonBounds
        {
            get
            {
                return this._buttonBounds;
            }
        }

        internal Rectangle BusyBounds
        {
            get
            {
                return this._busy;
            }
        }

        internal Rectangle OutcomeBounds
        {
            get
            {
                return this._outcome;
            }
        }

        /// <summary>
        /// Whether the last <see cref="Arrange"/> ran in centred mode (no
        /// content blocks): the mark sits above the button, which stretches
        /// to most of the width, and every status line is horizontally
        /// centred. Test observation, mirroring <see cref="StepTiles.LaidInRow"/>.
        /// </summary>
        internal bool Centered
        {
            get
            {
                return this._centered;
            }
        }

        /// <summary>
        /// Set the promo content (admin <c>ad: {...}</c>) rendered through
        /// the shared <see cref="ContentView"/> — inline tokens compose the
        /// phrases joined by soft Clips into each line (ADR-053 T-340). The
        /// empty sequence hides the text string. Re-layout is the dialog's
        /// job — the dialog arranges once per lifecycle, not the banner.
        /// </summary>
        public void SetText(IEnumerable<ContentBlock> blocks)
        {
            this._text.SetBlocks(blocks);
            // This only records whether content exists; the centred or side-by-side shape changes
            // at the next Arrange.
            this._hasText = !this._text.IsEmpty;
            this._text.Visible = this._hasText;
            this.Invalidate();
        }

        private int S(int value)
        {
            // Before the owner has a handle, design values are returned unscaled.
            if (this._owner == null || !this._owner.IsHandleCreated)
            {
                return value;
            }

            return Dpi.Scale(this._owner, value);
        }

        private int TextHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0)
            {
                return 0;
            }

            return ContentView.MeasureTextFor(this._owner, text, font, width);
        }

        /// <summary>
        /// Arrange for a client width and return the banner height. Two
        /// shapes:
        /// <list type="bullet">
        /// <item><description><b>With content</b> — mark at the left, content beside it, the
        /// button left-aligned under the content.</description></item>
        /// <item><description><b>Without content</b> (the no-list setup step) — the mark
        /// sits above the button, which stretches to most of the
        /// width, and every status line is horizontally centred.</description></item>
        /// </list>
        /// </summary>
        public int Arrange(int width)
        {
            int pad = this.S(Pad);
            // Centred mode is chosen whenever there are no content blocks.
            this._centered = !this._hasText;
            int y;
            int buttonLeft;
            int buttonWidth;
            if (this._centered)
            {
                int centeredMark = this.S(MarkCentered);
                // The mark is centred horizontally: width 552 and a 64 mark give x = 244.
                this._mark = new Rectangle((width - centeredMark) / 2, pad, centeredMark, centeredMark);
                this._textBounds = Rectangle.Empty;
                y = pad + centeredMark + this.S(CenteredMarkGap);
                // The column is capped at 504, kept inside the pads and never under 40: width 552
                // with pad 24 gives min(504, 504) = 504.
                buttonWidth = Math.Max(this.S(40), Math.Min(this.S(CenteredOutcomeMax), width - (pad * 2)));
                buttonLeft = (width - buttonWidth) / 2;
            }
            else
            {
                int mark = this.S(Mark);
                this._mark = new Rectangle(pad, pad, mark, mark);
                buttonLeft = pad + mark + this.S(MarkGap);
                buttonWidth = Math.Max(this.S(40), width - buttonLeft - pad);
                // Measure at the column width returns the height used for the text bounds.
                int textContentWidth = this._text.Measure(buttonWidth);
                this._textBounds = new Rectangle(buttonLeft, pad, buttonWidth, textContentWidth);
                y = pad + textContentWidth + this.S(TextToButton);
            }

            // The button is capped at 280 within the column. When centred it is centred in the
            // full width: (552 − 280) / 2 = 136.
            int actionWidth = Math.Min(this.S(ButtonMaxWidth), buttonWidth);
            int actionLeft = this._centered ? (width - actionWidth) / 2 : buttonLeft;
            // Fixed height of 38 design pixels, which also advances y.
            this._buttonBounds = new Rectangle(actionLeft, y, actionWidth, this.S(38));
            y += this.S(38);

            // The busy line, outcome rectangles and bounds are rebuilt only here. The property
            // setters just repaint, so new text appears after the next Arrange.
            this._busy = Rectangle.Empty;
            if (this._busyText.Length > 0)
            {
                y += this.S(BusyGap);
                // The busy line spans the whole column, not just the button, so the centring flag
                // at paint time centres it under the button.
                int busyHeight = this.TextHeight(this._busyText, Brand.FontSmall, buttonWidth);
                this._busy = new Rectangle(buttonLeft, y, buttonWidth, busyHeight);
                y += busyHeight;
            }

            // Reset, so cleared sentences leave no stale panel, icon or lines.
            this._outcome = Rectangle.Empty;
            this._outcomeIcon = Rectangle.Empty;
            this._outcomeTextRect = Rectangle.Empty;
            this._manual = Rectangle.Empty;
            if (this.HasOutcome)
            {
                y += this.S(OutcomeGap);
                y = this.ArrangeOutcome(buttonLeft, buttonWidth, y);
            }

            int height = y + pad;
            // In centred mode the mark already lies above y, so no minimum is needed.
            if (!this._centered)
            {
                // A line taller than the mark grows the banner; never shorter
                // than the mark itself.
                height = Math.Max(height, this._mark.Bottom + pad);
            }

            // Visibility is re-applied here, and the text child never receives a zero height.
            this._text.Visible = this._hasText;
            if (this._hasText)
            {
                this._text.SetBounds(this._textBounds.X, this._textBounds.Y, this._textBounds.Width, Math.Max(1, this._textBounds.Height));
            }

            this._button.SetBounds(this._buttonBounds.X, this._buttonBounds.Y, this._buttonBounds.Width, this._buttonBounds.Height);
            this.Invalidate();
            return height;
        }

        private int ArrangeOutcome(int left, int width, int top)
        {
            int inner = this.S(OutcomePad);
            // The icon needs outcome text and a non-neutral tone; a panel holding only the manual
            // line has none.
            bool hasIcon = this._outcomeText.Length > 0 && this._outcomeTone != TgOutcomeTone.Neutral;
            int commitLeft = left + inner + (hasIcon ? this.S(OutcomeIcon) + this.S(OutcomeIconGap) : 0);
            // The text column starts after the icon and gap when there is one and ends one inner
            // pad before the right edge. It is never under 40.
            int commitWidth = Math.Max(this.S(40), left + width - inner - commitLeft);
            int y = top + inner;
            if (this._outcomeText.Length > 0)
            {
                int commitHeight = this.TextHeight(this._outcomeText, Brand.FontBody, commitWidth);
                this._outcomeTextRect = new Rectangle(commitLeft, y, commitWidth, commitHeight);
                if (hasIcon)
                {
                    // The icon is optically centred with the FIRST line of
                    // the commit copy (the pane glyphs do the same against
                    // the center status line) and never grows the panel.
                    int firstLineHeight = Dpi.ToLayout(this._owner, Brand.FontBody.Height);
                    int iconSize = this.S(OutcomeIcon);
                    // Worked example: a 24px first line and a 20px icon put the icon 2px below the
                    // text top.
                    this._outcomeIcon = new Rectangle(left + inner, y + ((firstLineHeight - iconSize) / 2), iconSize, iconSize);
                }

                y += commitHeight;
            }

            if (this._manualText.Length > 0)
            {
                if (this._outcomeText.Length > 0)
                {
                    // The 4px gap appears only when both sentences are present.
                    y += this.S(4);
                }

                int metaHeight = this.TextHeight(this._manualText, Brand.FontSmall, commitWidth);
                this._manual = new Rectangle(commitLeft, y, commitWidth, metaHeight);
                y += metaHeight;
            }

            y += inner;
            // The panel height includes the inner pad above and below its lines.
            this._outcome = new Rectangle(left, top, width, y - top);
            return y;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(this.BackColor);
            // Too small to hold the frame, so only the background is cleared.
            if (this.Width <= Frame || this.Height <= Frame)
            {
                return;
            }

            // The frame is at least 1px at any DPI.
            int border = Math.Max(1, this.S(Frame));

            // The Telegram surface: the accent-gradient fill carries the hue
            // that drew the outward band, with one accent-solid inset frame.
            using (GraphicsPath outer = Brand.RoundedRect(new RectangleF(0f, 0f, this.Width, this.Height), this.S(14)))
            using (LinearGradientBrush gradient = new LinearGradientBrush(new Rectangle(0, 0, this.Width, this.Height), Brand.Accent, Brand.HeroGradientTo, 25f))
            {
                g.FillPath(gradient, outer);
            }

            // The surface is inset by the frame width, so the gradient shows only as a ring. The
            // radius shrinks by the same amount to keep the corners concentric: 14 − 2 = 12.
            RectangleF inner = new RectangleF(border, border, this.Width - (border * 2), this.Height - (border * 2));
            Brand.FillRounded(g, inner, Math.Max(0, this.S(14) - border), Brand.Surface);
            // Until the first Arrange the mark rectangle is empty.
            TelegramMark.Draw(g, this._mark);
            if (this._busy.Width > 0)
            {
                // Only the busy line follows centred mode; the outcome lines are always
                // left-aligned.
                DrawWrapped(g, this._busyText, Brand.FontSmall, this._busy, Brand.TextMuted, this._centered);
            }

            if (this._outcome.Width > 0)
            {
                this.PaintOutcome(g);
            }
        }

        private void PaintOutcome(Graphics g)
        {
            Brand.FillRounded(g, new RectangleF(this._outcome.X, this._outcome.Y, this._outcome.Width, this._outcome.Height), this.S(OutcomeRadius), Brand.Neutral);
            if (this._outcomeIcon.Width > 0)
            {
                // Theme glyph (T-368): arched arrow for the waiting plan
                // (the Pending picture, warn-toned), a confirmed check for
                // the post-commit outcomes (P-37). The neutral tone never
                // shows it.
                bool confirmed = this._outcomeTone == TgOutcomeTone.Success;
                LineIcons.Draw(
                    g,
                    confirmed ? LineIcons.Glyph.Confirmed : LineIcons.Glyph.Pending,
                    new RectangleF(this._outcomeIcon.X, this._outcomeIcon.Y, this._outcomeIcon.Width, this._outcomeIcon.Height),
                    confirmed ? Brand.Success : Brand.Warn);
            }

            if (this._outcomeTextRect.Width > 0)
            {
                DrawWrapped(g, this._outcomeText, Brand.FontBody, this._outcomeTextRect, Brand.Text, false);
            }

            if (this._manual.Width > 0)
            {
                DrawWrapped(g, this._manualText, Brand.FontSmall, this._manual, Brand.TextMuted, false);
            }
        }

        /// <summary>
        /// Clipped single-pane text for an already-composed sentence — the
        /// busy line and the plan outcome. SingleLineInClips wrapping (no
        /// word hyphenation — T-358); <paramref name="center"/> CenterInClips
        /// matches the centred empty-state's status lines (P-39).
        /// </summary>
        private static void DrawWrapped(Graphics g, string text, Font font, Rectangle r, Color color, bool center)
        {
            if (string.IsNullOrEmpty(text) || r.Width <= 0)
            {
                return;
            }

            // ContentView supplies the wrapping flags for this text and width; centring is added
            // only when asked.
            TextRenderer.DrawText(g, text, font, r, color, ContentView.FlagsFor(text, font, r.Width) | (center ? TextFormatFlags.HorizontalCenter : 0));
        }
    }
}
