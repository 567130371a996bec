using System;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Окошко «Добавить сайты» списка обхода: поле для одного или нескольких адресов.
    /// Разбор и запись делает владелец: функция получает введённый текст и возвращает null,
    /// когда сайты добавлены (окно закрывается), или текст, почему нет (окно остаётся,
    /// введённое не стирается).
    /// </summary>
    public sealed class AddSitesDialog : Form
    {
        private const int WindowWidth = 440;
        private const int TitleHeight = 44;
        private const int Pad = 22;
        private const int InputHeight = 92;
        private const int InputInset = 10;
        private const int ButtonHeight = 36;
        /// <summary>
        /// Typing and pasting stop at this length.
        /// </summary>
        private const int MaxInputChars = 20000;
        private const string LeadText = "Адрес сайта — или несколько сразу: через запятую, пробел или с новой строки.";
        private const string ExampleText = "Например: gosuslugi.ru, sberbank.ru";

        private readonly Func<string, string> _add;

        private Panel _body;
        private Card _inputFrame;
        private TextBox _input;
        private Label _errorLabel;
        private FlatButton _addButton;
        private FlatButton _cancelButton;

        public AddSitesDialog(Func<string, string> add)
        {
            if (add == null) throw new ArgumentNullException("add");
            _add = add;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        private void Build()
        {
            Text = "Cydatra — добавить сайты";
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
            Padding = new Padding(1);
            // KeyPreview lets Escape close the dialog even while the text box has focus.
            KeyPreview = true;

            _body = new Panel { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_body);

            var bar = new TitleBar { Text = "Добавить сайты", ShowMinimize = false };
            bar.CloseRequested += delegate { Close(); };
            Controls.Add(bar);

            // Padding is the 1px frame on each side, so the rail is 440 - 2 - 44 = 394 px wide.
            int inner = WindowWidth - Padding.Horizontal;
            int railWidth = inner - 2 * Pad;
            int y = 16;

            Label lead = Caption(LeadText, new Rectangle(Pad, y, railWidth, 36),
                Brand.FontSmall, Brand.TextMuted, ContentAlignment.TopLeft);
            _body.Controls.Add(lead);
            y += lead.Height + 8;

            // Placed inside _inputFrame with a 10px inset top and bottom and 12px at the sides:
            // 394 - 20 - 4 = 370 wide, 92 - 20 = 72 tall.
            _input = new TextBox
            {
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                BorderStyle = BorderStyle.None,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.None,
                WordWrap = true,
                MaxLength = MaxInputChars,
                Bounds = new Rectangle(InputInset + 2, InputInset, railWidth - 2 * InputInset - 4, InputHeight - 2 * InputInset),
            };
            // Any edit clears a shown error and restores the frame colour.
            _input.TextChanged += delegate { ShowError(null); };
            _input.KeyDown += OnInputKeyDown;

            _inputFrame = new Card
            {
                Bounds = new Rectangle(Pad, y, railWidth, InputHeight),
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                SurfaceColor = Brand.Surface,
                BorderColor = Brand.BorderStrong,
                Cursor = Cursors.IBeam,
            };
            _inputFrame.Controls.Add(_input);
            // A click on the frame's margin moves focus into the field.
            _inputFrame.Click += delegate { _input.Focus(); };
            _input.Enter += delegate { _inputFrame.BorderColor = Brand.Accent; _inputFrame.Invalidate(); };
            _input.Leave += delegate { _inputFrame.BorderColor = Brand.BorderStrong; _inputFrame.Invalidate(); };
            _body.Controls.Add(_inputFrame);
            y += InputHeight + 6;

            Label example = Caption(ExampleText, new Rectangle(Pad, y, railWidth, 16),
                Brand.FontCaption, Brand.TextSubtle, ContentAlignment.MiddleLeft);
            _body.Controls.Add(example);
            y += example.Height + 6;

            // The label keeps its 34px slot even when empty, so the buttons never move when an
            // error appears.
            _errorLabel = Caption(string.Empty, new Rectangle(Pad, y, railWidth, 34),
                Brand.FontSmall, Brand.Danger, ContentAlignment.TopLeft);
            _body.Controls.Add(_errorLabel);
            y += _errorLabel.Height + 8;

            _addButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Text = "Добавить",
                Size = new Size(122, ButtonHeight),
                Location = new Point(Pad + railWidth - 122, y),
                BackColor = Brand.Bg,
            };
            _addButton.Click += delegate { Submit(); };
            _body.Controls.Add(_addButton);

            // Placed 10px to the left of the Add button.
            _cancelButton = new FlatButton
            {
                Kind = FlatButtonKind.Secondary,
                Text = "Отмена",
                Size = new Size(110, ButtonHeight),
                Location = new Point(_addButton.Left - 10 - 110, y),
                BackColor = Brand.Bg,
            };
            _cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            _body.Controls.Add(_cancelButton);
            y += ButtonHeight + Pad;

            // Title bar plus the stacked rows plus the 1px frame top and bottom.
            ClientSize = new Size(WindowWidth, TitleHeight + y + Padding.Vertical);
        }

        /// <summary>Отдать текст владельцу: null — добавлено, окно закрывается; иначе показать причину.</summary>
        private void Submit()
        {
            string message;
            try
            {
                // The owner may throw. Only the exception type name is logged, and the user sees a
                // generic retry message. The dialog stays open with the text kept.
                message = _add(_input.Text);
            }
            catch (Exception ex)
            {
                AppLog.Write("bypass_add_failed " + ex.GetType().Name);
                message = "Не удалось добавить — попробуйте ещё раз";
            }
            if (message == null)
            {
                // OK tells a ShowDialog caller the sites were added. Every other exit sets Cancel
                // or leaves the default.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            ShowError(message);
            _input.Focus();
        }

        private void ShowError(string message)
        {
            string text = message ?? string.Empty;
            // Runs on every keystroke through TextChanged, so an unchanged text skips the repaint.
            if (string.Equals(_errorLabel.Text, text, StringComparison.Ordinal)) return;
            _errorLabel.Text = text;
            // An error colour takes priority. Once cleared, the frame shows the accent when the
            // field has focus and the normal border otherwise.
            _inputFrame.BorderColor = text.Length > 0 ? Brand.Danger
                : (_input.Focused ? Brand.Accent : Brand.BorderStrong);
            _inputFrame.Invalidate();
        }

        // Enter — добавить; Shift+Enter — новая строка в поле.
        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Enter falls through so the multiline box inserts a newline.
            if (e.KeyCode != Keys.Enter || e.Shift) return;
            // Stops Enter from also adding a line break to the field.
            e.SuppressKeyPress = true;
            e.Handled = true;
            Submit();
        }

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Brand.Bg,
                TextAlign = align,
                UseMnemonic = false,
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set only once the window is shown, because a control cannot take focus
            // before it is visible.
            _input.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                // Escape reports Cancel, the same as the Отмена button.
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
