/*
 * Shows a modal confirmation when the amount has changed before the payment page opens, and
 * reports whether the person still wants to pay. Ask builds the message and the pay button label
 * from both amounts through PaymentForm, runs the dialog and reads Confirmed, which only the pay
 * button sets. Closing by the titlebar, the cancel button or Escape leaves it false. Build creates
 * the controls at design size and LayoutContent stacks them, then Dpi.ApplyDesignScale scales the
 * finished window.
 */
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// "Цена изменилась" — asks whether to pay the new amount before the payment page opens.
    /// Frameless card with the app's titlebar.
    /// </summary>
    internal sealed class PriceChangedForm : Form
    {
        private const int WindowWidth = 500;
        private const int Pad = 16;
        private const int CardInset = 22;

        public const string Title = "Цена изменилась";

        private const string CancelLabel = "Отмена";

        private Card _card;
        private TitleBar _bar;
        private Label _body;
        private FlatButton _payButton;
        private FlatButton _cancelButton;
        private readonly string _bodyText;
        private readonly string _payLabel;

        public bool Confirmed { get; private set; }

        private PriceChangedForm(string bodyText, string payLabel)
        {
            // Nulls become empty strings so text measuring and the button label never see null.
            _bodyText = bodyText ?? string.Empty;
            _payLabel = payLabel ?? string.Empty;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>True when the person still wants to pay the new amount.</summary>
        public static bool Ask(IWin32Window owner, int shownRub, int serverRub)
        {
            using (var form = new PriceChangedForm(PaymentForm.PriceChangedText(shownRub, serverRub),
                PaymentForm.PayLabel(serverRub)))
            {
                // ShowDialog blocks until Close, so Confirmed is final when it is read; the using
                // block disposes the form right after.
                form.ShowDialog(owner);
                return form.Confirmed;
            }
        }

        private void Build()
        {
            Text = "Cydatra — " + Title;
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
            // The one-pixel padding keeps the docked children off the edge, where OnPaint draws
            // the border.
            Padding = new Padding(1);
            // Needed so Escape reaches OnKeyDown even while a button holds focus.
            KeyPreview = true;

            _bar = new TitleBar { Text = Title, ShowMinimize = false };
            _bar.CloseRequested += (s, ev) => Close();

            var desktop = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(desktop);
            Controls.Add(_bar);

            int contentWidth = WindowWidth - Pad * 2;
            int bodyWidth = contentWidth - CardInset * 2;
            _card = new Card { Location = new Point(Pad, Pad), Width = contentWidth };
            desktop.Controls.Add(_card);

            // UseMnemonic is off so an ampersand in the message is shown literally instead of
            // becoming an underline.
            _body = new Label
            {
                Text = _bodyText,
                Bounds = new Rectangle(CardInset, CardInset, bodyWidth, 20),
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false,
            };
            _card.Controls.Add(_body);

            _payButton = new FlatButton { Kind = FlatButtonKind.Primary, Text = _payLabel,
                Width = 200, Height = 38, BackColor = Color.White };
            // Only this path sets Confirmed; every other way of closing makes Ask return false.
            _payButton.Click += (s, ev) => { Confirmed = true; Close(); };
            _card.Controls.Add(_payButton);
            _cancelButton = new FlatButton { Kind = FlatButtonKind.Secondary, Text = CancelLabel,
                Width = 110, Height = 38, BackColor = Color.White };
            _cancelButton.Click += (s, ev) => Close();
            _card.Controls.Add(_cancelButton);

            LayoutContent();
        }

        private int S(int value)
        {
            // Before the handle exists, the call from Build works in design pixels, which
            // ApplyDesignScale scales afterwards; later calls scale directly.
            return IsHandleCreated ? Ui.Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            int bodyWidth = _card.Width - S(CardInset) * 2;
            // The label grows to the measured text height, never below 20 design pixels, so a long
            // message pushes the buttons down.
            _body.Height = System.Math.Max(S(20),
                ContentView.MeasureTextFor(this, _bodyText, Brand.FontBody, bodyWidth));
            int y = S(CardInset) + _body.Height + S(16);
            _payButton.Location = new Point(S(CardInset), y);
            _cancelButton.Location = new Point(S(CardInset) + _payButton.Width + S(10), y);
            y += _payButton.Height;
            _card.Height = y + S(CardInset);

            // The height adds the 44-pixel titlebar allowance, 16 above and below the card, the
            // card itself and the two padding pixels.
            ClientSize = new Size(S(WindowWidth),
                S(44) + S(16) + _card.Height + S(16) + Padding.Vertical);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the border inside the window, since DrawRectangle
            // covers one pixel beyond the given size.
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
