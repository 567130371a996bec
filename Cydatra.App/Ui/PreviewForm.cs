/*
 * Shows a borderless window of static samples in the app palette: five connect dials, one per
 * connection state, three rows of flat buttons across four visual states, status pills, a note on
 * the card surface, and footer captions listing preview switches. The constructor builds every
 * control once and only then applies design DPI scaling, so all coordinates below are 96-DPI
 * design pixels inside a Fill panel. Every text label goes through the Caption overload chain,
 * which defaults to the page background and a 20-pixel height. Esc or the title bar closes the
 * window, and the form draws its own one-pixel rim.
 */
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;

namespace Cydatra.App.Ui
{
    // Витрина состояний в палитре приложения: кнопка подключения, кнопки,
    // пилюли статуса и поверхность карточки. Esc закрывает окно.
    internal sealed class PreviewForm : Form
    {
        public PreviewForm(string mode)
        {
            Build();
            // Runs after Build, so it receives the finished control tree laid out in design
            // pixels.
            Dpi.ApplyDesignScale(this);
        }

        private void Build()
        {
            Text = "Cydatra — предпросмотр интерфейса";
            AutoScaleMode = AutoScaleMode.Dpi;
            // Declares the design baseline that the hard-coded coordinates below assume.
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            // With no system frame, TitleBar supplies minimize and close, and OnPaint draws the
            // edge.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 760);
            BackColor = Brand.Bg;
            // Keeps a one-pixel strip free of docked children so the rim drawn in OnPaint stays
            // visible.
            Padding = new Padding(1);
            // Lets the form see Esc even when a child control has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
            };

            // All sample sections go into this panel at absolute positions rather than onto the
            // form itself.
            var content = new BufferedPanel();
            content.Dock = DockStyle.Fill;
            content.BackColor = Brand.Bg;
            Controls.Add(content);

            var bar = new TitleBar();
            bar.MinimizeRequested += delegate { WindowState = FormWindowState.Minimized; };
            bar.CloseRequested += delegate { Close(); };
            Controls.Add(bar);

            BuildDials(content);
            BuildButtonsCard(content);
            BuildPillsCard(content);
            BuildFooter(content);
        }

        private void BuildDials(Control host)
        {
            host.Controls.Add(SectionTitle("Кнопка подключения", 24, 14, 500));
            host.Controls.Add(Caption(
                "состояние читается формой кольца, а не только цветом",
                24, 36, 700, Brand.TextMuted, Brand.FontSmall,
                ContentAlignment.MiddleLeft));

            // states and captions are parallel: entry i of one labels entry i of the other, so the
            // two arrays must stay the same length.
            UiConnectionState[] states = new UiConnectionState[]
            {
                UiConnectionState.Disconnected, UiConnectionState.Connecting,
                UiConnectionState.Connected, UiConnectionState.Disconnecting,
                UiConnectionState.Error
            };
            string[] captions = new string[]
            {
                "Отключено", "Подключение…", "Подключено", "Отключение…", "Ошибка"
            };
            int dialSize = 150;
            int gap = 18;
            // Worked numbers: 5 × 150 + 4 × 18 = 822. With client width 880 and padding 2, startX
            // = (878 − 822) / 2 = 28, which puts the dials at 28, 196, 364, 532 and 700. Because
            // Build runs before DPI scaling, this centring uses design sizes.
            int groupWidth = states.Length * dialSize + (states.Length - 1) * gap;
            int startX = (ClientSize.Width - Padding.Horizontal - groupWidth) / 2;
            for (int i = 0; i < states.Length; i++)
            {
                var dial = new ConnectDial();
                dial.Bounds = new Rectangle(startX + i * (dialSize + gap), 60, dialSize, dialSize);
                dial.State = states[i];
                dial.BackColor = Brand.Bg;
                host.Controls.Add(dial);
                // The caption shares the dial's x and width and starts at 216, six pixels below
                // the dial's bottom edge at 210.
                host.Controls.Add(Caption(captions[i],
                    startX + i * (dialSize + gap), 216, dialSize, Brand.TextMuted,
                    Brand.FontSmallBold, ContentAlignment.MiddleCenter));
            }
        }

        private void BuildButtonsCard(Control host)
        {
            host.Controls.Add(SectionTitle("Кнопки, пилюли, поверхность", 24, 246, 500));
            var card = new Card();
            // The width fits four button columns: 22 + 3 × 120 + 106 = 488, which leaves 28 pixels
            // on the right.
            card.Bounds = new Rectangle(24, 272, 516, 294);
            host.Controls.Add(card);

            // Labels inside cards pass a white background to match the card's white surface
            // instead of the page-background default.
            card.Controls.Add(Caption("Основная", 22, 16, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            // Rows start at 38, 126 and 214, each just below its 20-pixel caption.
            AddButtonRow(card, FlatButtonKind.Primary, 38);

            card.Controls.Add(Caption("Второстепенная", 22, 104, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            AddButtonRow(card, FlatButtonKind.Secondary, 126);

            card.Controls.Add(Caption("Тональная", 22, 192, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            AddButtonRow(card, FlatButtonKind.Tonal, 214);
        }

        private void AddButtonRow(Control host, FlatButtonKind kind, int y)
        {
            // The column index drives the state: 1 is hover, 2 is pressed, 3 is disabled, and 0 is
            // left as is.
            string[] names = new string[] { "обычная", "наведение", "нажатие", "выключена" };
            int width = 106;
            int step = 120;
            for (int i = 0; i < names.Length; i++)
            {
                FlatButton b = new FlatButton();
                b.Kind = kind;
                b.Text = kind == FlatButtonKind.Primary ? "Продлить"
                    : kind == FlatButtonKind.Tonal ? "Выбрать тариф" : "Подробнее";
                // Tonal buttons are 32 high and the others 38, and columns step 120 from x 22.
                b.Bounds = new Rectangle(22 + i * step, y, width, kind == FlatButtonKind.Tonal ? 32 : 38);
                b.BackColor = Color.White;
                b.Enabled = i != 3;
                host.Controls.Add(b);
                // The forced state is applied after the button joins its host. Column 1 gets the
                // first flag and column 2 the second.
                b.ForceVisualState(i == 1, i == 2);
                // Caption y assumes the 38-pixel height, so under a 32-high tonal button (214 to
                // 246) the caption starts at 256, ten pixels below the button rather than four.
                host.Controls.Add(Caption(names[i], 22 + i * step, y + 38 + 4,
                    width, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleCenter,
                    Color.White));
            }
        }

        /// <summary>
        /// texts and tones are parallel, and tones must be at least as long as texts. Each pill's
        /// Width is read after Set, so x advances by the size the pill has with its text, plus a
        /// 10-pixel gap.
        /// </summary>
        private static void AddPillRow(Control host, int y, string[] texts, PillTone[] tones)
        {
            int x = 22;
            for (int i = 0; i < texts.Length; i++)
            {
                StatusPill p = new StatusPill();
                p.Location = new Point(x, y);
                p.BackColor = Color.White;
                host.Controls.Add(p);
                p.Set(texts[i], tones[i]);
                x += p.Width + 10;
            }
        }

        private void BuildPillsCard(Control host)
        {
            Card card = new Card();
            // Placed to the right of the buttons card: 24 + 516 + 16 = 556, and 556 + 298 ends at
            // 854 inside the 880-wide client.
            card.Bounds = new Rectangle(556, 272, 298, 294);
            host.Controls.Add(card);
            card.Controls.Add(Caption("Пилюли статуса", 22, 16, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            AddPillRow(card, 44, new string[] { "Пробный период", "Подключено" },
                new PillTone[] { PillTone.Accent, PillTone.Success });
            AddPillRow(card, 78, new string[] { "Ошибка", "Только браузер" },
                new PillTone[] { PillTone.Danger, PillTone.Neutral });

            card.Controls.Add(Caption("Поверхность", 22, 116, 240, Brand.Text, Brand.FontSmallBold,
                ContentAlignment.MiddleLeft, Color.White));
            // The explicit height of 36 and TopLeft alignment leave room for the two lines split
            // by the newline.
            card.Controls.Add(Caption(
                "белая карточка со скруглением 14 px,\n" +
                    "границей в пиксель и мягкой тенью",
                22, 138, 250, Brand.TextMuted, Brand.FontSmall, ContentAlignment.TopLeft,
                Color.White, 36));
        }

        private void BuildFooter(Control host)
        {
            // These labels are reference text only: they list preview switch values and attach no
            // behavior. Rows sit 18 pixels apart from 574 to 700.
            host.Controls.Add(Caption(
                "Segoe UI · палитра основного клиента · GDI+ со сглаживанием и двойной буферизацией",
                24, 574, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "экраны: --ui-preview=main[:none|anon|trial-email|lastday|active|active-autorenew|" +
                    "active-ending|expired|traffic-out|devices|signedout|connecting|connected|" +
                    "error|proxy|fallback|leak|ext|update]",
                24, 592, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=payment[:waiting|waiting-shell|waiting-unseen|checking|paid|offline|cached|pricechanged|offer]"
                    + " · =chat[:offline|loading|empty]",
                24, 610, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=auth[:register|code|recover|reset|done][-error|-busy] · =profile[:expired|noemail|nokey]"
                    + " · =settings · =logs · =bypass[:empty|warn]",
                24, 628, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=phone[:server] · =adddevice · =quest[:friends] · =notices[:empty] · =clock[:failed|fixed]" +
                " · =main:notice-expiring|notice-autorenew · =profile:active|active-autorenew|autorenew",
                24, 646, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=tunnel[:причина] · =proxy[:причина] · =browser[:вид] · =extensions[:firefox|many|policy|unknown|ok]" +
                " · =section:раздел · =devices[:empty] · =payments[:empty] · =offer · =legal[:privacy]",
                24, 664, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "=main:family|devices-over|trial-traffic-out|suspended|paywall|trial-ended" +
                " · =payment:active|active-family|active-over|active-notopups|upgrade|renew",
                24, 682, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
            host.Controls.Add(Caption(
                "--ui-preview-area=ШxВ[@96|120|144|168|192] (только с --ui-preview: раскладка как на том экране) · =main:состояние+quest · =main:состояние@NN",
                24, 700, 820, Brand.TextFaint, Brand.FontCaption, ContentAlignment.MiddleLeft));
        }

        private static Label SectionTitle(string text, int x, int y, int width)
        {
            return Caption(text, x, y, width, Brand.Text, Brand.FontHeading,
                ContentAlignment.MiddleLeft);
        }

        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align)
        {
            return Caption(text, x, y, width, color, font, align, Brand.Bg, 20);
        }

        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align, Color back)
        {
            return Caption(text, x, y, width, color, font, align, back, 20);
        }

        /// <summary>
        /// AutoSize is off, so the given Bounds fix the label's size regardless of text length.
        /// </summary>
        private static Label Caption(string text, int x, int y, int width, Color color, Font font,
            ContentAlignment align, Color back, int height)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = false;
            label.Bounds = new Rectangle(x, y, width, height);
            label.Font = font;
            label.ForeColor = color;
            label.BackColor = back;
            label.TextAlign = align;
            return label;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen rim = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                // Width − 1 and Height − 1 keep the outline inside the client area, because a GDI+
                // rectangle outline covers one pixel beyond the given width and height.
                e.Graphics.DrawRectangle(rim, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
