/*
 * Paints a rounded status label whose colours come from a tone. Set stores the text and tone, fits
 * the width and repaints. Colours turns the tone into a soft fill and a strong ink, and OnPaint
 * hands both to Brand.DrawPill over the whole client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// A small rounded status label: a dot and a short text in the colours of its tone.
    /// <see cref="Set"/> gives the text and tone and fits the width to them.
    /// </summary>
    internal sealed class StatusPill : Control
    {
        private const int DesignHeight = 24;
        private const int PadX = 10;

        private PillTone _tone = PillTone.Neutral;

        public StatusPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontSmallSemibold;
            Size = new Size(DesignHeight * 3, DesignHeight);
        }

        /// <summary>Shows the text in the tone's colours and fits the width to it.</summary>
        public void Set(string text, PillTone tone)
        {
            _tone = tone;
            Text = text ?? string.Empty;
            FitWidth();
            Invalidate();
        }

        private void FitWidth()
        {
            int height = Math.Max(1, Height);
            // The horizontal padding scales with the height: 10 px at 24 px tall, and round(10 *
            // 36 / 24) = 15 px at 36 px. The height used here is at least 1.
            int pad = (int)Math.Round(PadX * height / (double)DesignHeight);
            // Only Set and a font change refit the width; assigning Text directly repaints and
            // updates the accessible name but keeps the old width.
            Width = Brand.PillSize(Text, Font, height, pad, true).Width;
        }

        private void Colours(out Color fill, out Color ink)
        {
            switch (_tone)
            {
                case PillTone.Accent: fill = Brand.AccentSoft; ink = Brand.Accent; break;
                case PillTone.Success: fill = Brand.SuccessSoft; ink = Brand.Success; break;
                case PillTone.Warn: fill = Brand.WarnSoft; ink = Brand.Warn; break;
                case PillTone.Danger: fill = Brand.DangerSoft; ink = Brand.Danger; break;
                // Neutral, and any tone not listed, falls to the grey fill with muted text.
                default: fill = Brand.Neutral; ink = Brand.TextMuted; break;
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Screen readers get the shown text as the control's name.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitWidth();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            Color fill;
            Color ink;
            Colours(out fill, out ink);
            Brand.DrawPill(g, ClientRectangle, Text, Font, fill, ink, true);
        }
    }
}
