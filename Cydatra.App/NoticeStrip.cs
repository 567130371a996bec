/*
 * Draws a non-clickable notice strip: a rounded box tinted by tone, a circled exclamation mark,
 * and one line of text. Show stores the tone and text, makes the control visible and asks for a
 * repaint. OnPaint reads that state and redraws everything each time. Danger tone uses the danger
 * colours, and any other tone uses the accent colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Тонкая полоса-сообщение без кликабельных элементов: окрашивается по тону.
    /// </summary>
    internal sealed class NoticeStrip : Control
    {
        /// <summary>
        /// Height of the painted box; the control itself is 44 high, so its bottom 10 pixels stay
        /// plain background.
        /// </summary>
        private const int StripHeight = 34;

        private NoticeTone _tone = NoticeTone.Danger;

        public NoticeStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Turned off so the strip cannot take focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontSmall;
            Height = 44;
        }

        /// <summary>Показать сообщение заданного тона.</summary>
        public void Show(string text, NoticeTone tone)
        {
            _tone = tone;
            Text = text;
            Visible = true;
            Invalidate();
        }

        /// <summary>
        /// Repaints when Text is set directly, not only through Show.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            Color tint = _tone == NoticeTone.Danger ? Brand.DangerSoft : Brand.AccentSoft;
            Color ink = _tone == NoticeTone.Danger ? Brand.Danger : Brand.Accent;

            // The half-pixel inset keeps the 1-pixel outline sharp and inside the control bounds.
            var box = new RectangleF(0.5f, 0.5f, Width - 1f, StripHeight - 1f);
            Brand.FillRounded(g, box, 10, tint);
            Brand.StrokeRounded(g, box, 10, Brand.Alpha(ink, 60), 1f);

            float cy = StripHeight / 2f;
            using (var mark = new Pen(ink, 1.3f))
            {
                // The circle spans x 13 to 27, centred on x 20, where the bar and the dot below
                // are drawn.
                g.DrawEllipse(mark, 13, cy - 7, 14, 14);
                mark.StartCap = LineCap.Round;
                mark.EndCap = LineCap.Round;
                g.DrawLine(mark, 20, cy - 3.5f, 20, cy + 1);
            }
            using (var dot = new SolidBrush(ink))
            {
                g.FillEllipse(dot, 19, cy + 3, 2.4f, 2.4f);
            }

            // Text starts at x 36, clear of the icon. Text too long for the single line is cut off
            // with an ellipsis.
            Rectangle textRect = Rectangle.FromLTRB(36, 0, Width - 12, StripHeight);
            TextRenderer.DrawText(g, Text, Font, textRect, ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }
    }
}
