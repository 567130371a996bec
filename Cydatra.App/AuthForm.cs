/*
 * Runs the account dialog as one borderless window whose card is rebuilt for each step of sign-in,
 * registration, email confirmation and password recovery. BuildMode clears the card and lays it
 * out anew from the current Mode. Submit sends the step's action through Run, which calls AuthApi
 * on a pool thread and posts the outcome back through OnUi. Those callbacks either rebuild into
 * the next step, show a message, or store the returned AccountState and token before reaching
 * Done. A preview flag lets the same layout be shown in any state with all network and storage
 * calls skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Cydatra.Core;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    // Окно аккаунта. Ведёт по сценариям: вход, регистрация, подтверждение
    // почты и восстановление пароля. Экран один, шаги переключаются внутри.
    public sealed class AuthForm : Form
    {
        /// <summary>
        /// Layout constants are in design units at 96 DPI and always pass through S() before use.
        /// </summary>
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int SurfaceInset = 6;
        // Отдельный слот под строку ошибки: иначе при её появлении карточка
        // удлиняется и кнопка сдвигается.
        private const int MessageSlotHeight = 32;

        /// <summary>
        /// Null in preview windows; Run checks for that and skips the network step.
        /// </summary>
        private readonly AuthApi _auth;
        /// <summary>
        /// Used only by RegisterWorker, to get a client token through a trial request when the form
        /// has none.
        /// </summary>
        private readonly TrialApi _api;
        /// <summary>
        /// Persists any client token that differs from the current one, whether it comes from a
        /// trial request or an accepted account state.
        /// </summary>
        private readonly DpapiStore _tokenStore = new DpapiStore(null);
        /// <summary>
        /// When set, Run does nothing beyond clearing the message, SaveEmail and SaveToken return
        /// early, the window is centered on the screen and the email field is prefilled.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// Links of the current step, kept so SetBusy can disable them; cleared on every rebuild.
        /// </summary>
        private readonly List<LinkText> _links = new List<LinkText>();

        /// <summary>
        /// Current step; every text, field set and link set is chosen from it, so it must be
        /// assigned before BuildMode.
        /// </summary>
        private Mode _mode;
        /// <summary>
        /// True while a network step runs; Submit, SwitchTo and Resend return immediately while it
        /// is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// May be replaced on a pool thread by RegisterWorker and on the UI thread by AcceptState.
        /// </summary>
        private string _clientToken;
        /// <summary>
        /// Normalized address shared across steps: it prefills the next step's field, fills the
        /// Code hint, feeds Resend and is saved by AcceptState.
        /// </summary>
        private string _email = string.Empty;
        /// <summary>
        /// Registration password kept only during the Code step so that Resend can repeat the
        /// registration call.
        /// </summary>
        private string _pendingPassword = string.Empty;
        /// <summary>
        /// Title and text of the Done card, set by ShowDone before rebuilding; the defaults are
        /// what the preview "done" state shows.
        /// </summary>
        private string _doneTitle = string.Empty;
        private string _doneText = string.Empty;

        /// <summary>
        /// The controls below belong to the current step and are set to null at the start of every
        /// BuildMode; any that a step does not create stay null.
        /// </summary>
        private ScrollHost _scroll;
        private Panel _content;
        private TextBox _emailBox;
        private TextBox _passwordBox;
        private LinkText _passwordToggle;
        private CodeInput _codeBox;
        private Label _messageLabel;
        private FlatButton _submitButton;
        /// <summary>
        /// First input created for the step; FocusFirstField puts the caret there after a rebuild
        /// and when the form is shown.
        /// </summary>
        private Control _focusTarget;

        /// <summary>
        /// Set only by AcceptState with a non-null state; once set, closing the window reports OK.
        /// </summary>
        public AccountState Result { get; private set; }

        /// <summary>
        /// Prefers the token from the accepted account state and falls back to the token passed in
        /// or obtained through a trial request.
        /// </summary>
        public string ClientToken
        {
            get
            {
                if (Result != null && !string.IsNullOrEmpty(Result.ClientToken))
                {
                    return Result.ClientToken;
                }
                return _clientToken;
            }
        }

        /// <summary>
        /// Normal entry point: live login step with the trial wording for registration.
        /// </summary>
        public AuthForm(AuthApi auth, TrialApi api, string clientToken)
            : this(auth, api, clientToken, false, Mode.Login, null, false, true)
        {
        }

        /// <summary>
        /// Shared by the public and preview paths. The error message and busy state are applied
        /// after Build because the message label and the controls that SetBusy toggles only exist
        /// once a step has been laid out.
        /// </summary>
        private AuthForm(AuthApi auth, TrialApi api, string clientToken, bool preview,
            Mode mode, string message, bool busy, bool trialOffer)
        {
            _auth = auth;
            _api = api;
            _clientToken = clientToken;
            _preview = preview;
            _mode = mode;
            // Assigned before Build because the Register hint reads it.
            _trialOffer = trialOffer;

            Build();

            if (!string.IsNullOrEmpty(message))
            {
                ShowError(message);
            }
            if (busy)
            {
                SetBusy(true);
            }

            // Build ran before a window handle existed, so S() returned unscaled design units;
            // Dpi.ApplyDesignScale is called last so the whole built layout is present when it
            // runs.
            Dpi.ApplyDesignScale(this);
        }

        // Окно в заданном состоянии для визуальной проверки. Состояние:
        //   login|register|register-paid|code|recover|reset|done
        //   с суффиксом -error (показать ошибку) или -busy (состояние busy).
        // Окно не обращается к сети.
        public static AuthForm CreateForPreview(string state)
        {
            // Input is trimmed and lower-cased, so " Code-Busy " picks the busy code step.
            string key = (state ?? string.Empty).Trim().ToLowerInvariant();
            // A key cannot end with both suffixes, so at most one is stripped. For example,
            // "register-paid-error" becomes "register-paid", then "register" with the trial
            // wording off, and the registration error is shown.
            bool isError = key.EndsWith("-error", StringComparison.Ordinal);
            bool isBusy = key.EndsWith("-busy", StringComparison.Ordinal);
            if (isError)
            {
                key = key.Substring(0, key.Length - "-error".Length);
            }
            else if (isBusy)
            {
                key = key.Substring(0, key.Length - "-busy".Length);
            }

            // Any key not matched below falls back to the login step with the login error text.
            Mode mode = Mode.Login;
            string message = "Неверная почта или пароль";
            bool trialOffer = true;
            if (key == "register-paid")
            {
                key = "register";
                trialOffer = false;
            }
            if (key == "register")
            {
                mode = Mode.Register;
                message = "Эта почта уже привязана к другому аккаунту";
            }
            else if (key == "code")
            {
                mode = Mode.Code;
                message = "Код не найден, истёк или уже использован";
            }
            else if (key == "recover")
            {
                mode = Mode.Recover;
                message = "Слишком много попыток. Попробуйте через 2 мин.";
            }
            else if (key == "reset")
            {
                mode = Mode.Reset;
                message = "Пароль должен быть не короче 8 символов";
            }
            else if (key == "done")
            {
                // Done has no message slot, so "done-error" shows no text: ShowError returns when
                // the label is null.
                mode = Mode.Done;
            }

            // Null APIs and the preview flag make every submit and resend stop inside Run.
            return new AuthForm(null, null, null, true, mode,
                isError ? message : null, isBusy, trialOffer);
        }

        #region Построение

        private void Build()
        {
            // A borderless window with one-pixel padding; OnPaint draws the edge into that pixel.
            Text = "Cydatra — аккаунт";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = _preview ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // KeyPreview routes Escape and Enter to OnKeyDown before the focused field gets them.
            KeyPreview = true;

            _email = _preview ? "ivan@example.com" : string.Empty;
            _doneTitle = "Почта подтверждена";
            _doneText = "Теперь вы сможете войти по почте с любого устройства.";

            _scroll = new ScrollHost();
            _scroll.Dock = DockStyle.Fill;
            _scroll.BackColor = Brand.Bg;
            Controls.Add(_scroll);
            // Each step is built into the scroll host's content panel, not into the form itself.
            _content = _scroll.Content;

            // Собственная шапка окна вместо системной рамки.
            TitleBar title = new TitleBar();
            title.Text = "Аккаунт";
            title.ShowMinimize = false;
            // The custom close button goes through the same path as Escape, so an accepted result
            // still closes with OK.
            title.CloseRequested += delegate { CancelAndClose(); };
            Controls.Add(title);

            BuildMode();
        }

        /// <summary>
        /// Rebuilds the whole step: it tears down old controls, stacks new ones from top to bottom
        /// with a running y offset, and then sizes the window to fit. It is called on every step
        /// change and after ShowDone.
        /// </summary>
        private void BuildMode()
        {
            // Layout is suspended so that adding many controls does not trigger a layout pass for
            // each one; it resumes at the end.
            _content.SuspendLayout();

            // Controls are copied out first because Clear empties the collection, and each removed
            // control still has to be disposed.
            List<Control> old = new List<Control>();
            foreach (Control control in _content.Controls)
            {
                old.Add(control);
            }
            _content.Controls.Clear();
            foreach (Control control in old)
            {
                control.Dispose();
            }
            // Clearing references makes SetBusy, ShowMessage and RememberEmail skip controls that
            // are now gone until the new step recreates them.
            _emailBox = null;
            _passwordBox = null;
            _passwordToggle = null;
            _codeBox = null;
            _messageLabel = null;
            _submitButton = null;
            _focusTarget = null;
            _links.Clear();

            // At design scale the card is 600 − 2 − 32 = 566 wide, and its content is 566 − 44 =
            // 522 wide.
            int width = S(WindowWidth) - Padding.Horizontal - S(Pad) * 2;
            int innerWidth = width - S(CardInset) * 2;
            int cy = S(16);

            // Only Login and Register get an explanatory line above the card, drawn on the window
            // background rather than on the card.
            if (_mode == Mode.Login || _mode == Mode.Register)
            {
                string hint = _mode == Mode.Register
                    ? AuthForm.RegisterPurpose(_trialOffer)
                    : "Почта нужна, чтобы вернуть подписку после переустановки "
                        + "Windows или на другом компьютере.";
                // The height is measured so that wrapped text pushes the card down instead of
                // being clipped.
                int hintHeight = MeasureHeight(hint, Brand.FontSmall, innerWidth);
                _content.Controls.Add(Caption(hint,
                    new Rectangle(S(CardInset), cy, innerWidth, hintHeight),
                    Brand.FontSmall, Brand.TextMuted, Brand.Bg,
                    ContentAlignment.TopLeft));
                cy += hintHeight + S(12);
            }

            int cardTop = cy;
            Card card = new Card();
            card.Location = new Point(S(Pad), cardTop);
            card.Width = width;
            _content.Controls.Add(card);

            int cardY = S(CardInset);
            // Done shows a centered mark, title and text, with no input fields and no message
            // slot.
            if (_mode == Mode.Done)
            {
                // At design scale the mark sits at x = 22 + (522 − 56) / 2 = 255.
                int markSize = S(56);
                card.Controls.Add(new PaymentSuccessMark
                {
                    Location = new Point(S(CardInset) + (innerWidth - markSize) / 2, cardY),
                    Size = new Size(markSize, markSize),
                    BackColor = Color.White
                });
                cardY += markSize + S(14);
                card.Controls.Add(Caption(ModeTitle(),
                    new Rectangle(S(CardInset), cardY, innerWidth, S(26)),
                    Brand.FontTitle, Brand.Text, Color.White,
                    ContentAlignment.MiddleCenter));
                cardY += S(30);
                int doneHeight = MeasureHeight(_doneText, Brand.FontBody, innerWidth);
                card.Controls.Add(Caption(_doneText,
                    new Rectangle(S(CardInset), cardY, innerWidth, doneHeight),
                    Brand.FontBody, Brand.TextMuted, Color.White,
                    ContentAlignment.TopCenter));
                cardY += doneHeight + S(16);
            }
            else
            {
                card.Controls.Add(Caption(ModeTitle(),
                    new Rectangle(S(CardInset), cardY, innerWidth, S(24)),
                    Brand.FontTitle, Brand.Text, Color.White,
                    ContentAlignment.MiddleLeft));
                cardY += S(28);

                // Steps with an empty hint (Login and Register) skip the hint label and its
                // spacing.
                string hint = ModeHint();
                if (hint.Length > 0)
                {
                    int hintHeight = MeasureHeight(hint, Brand.FontSmall, innerWidth);
                    card.Controls.Add(Caption(hint,
                        new Rectangle(S(CardInset), cardY, innerWidth, hintHeight),
                        Brand.FontSmall, Brand.TextMuted, Color.White,
                        ContentAlignment.TopLeft));
                    cardY += hintHeight + S(12);
                }

                BuildFields(card, innerWidth, ref cardY);
            }

            // Слот под сообщение держит высоту карточки постоянной: иначе
            // появление ошибки сдвигает кнопку.
            if (_mode != Mode.Done)
            {
                // The label is created empty but keeps its full height, so later errors or notices
                // fill it without moving anything below.
                _messageLabel = Caption(string.Empty,
                    new Rectangle(S(CardInset), cardY, innerWidth, S(MessageSlotHeight)),
                    Brand.FontSmall, Brand.Danger, Color.White,
                    ContentAlignment.TopLeft);
                card.Controls.Add(_messageLabel);
                cardY += S(MessageSlotHeight);
            }

            _submitButton = new FlatButton();
            _submitButton.Kind = FlatButtonKind.Primary;
            _submitButton.Text = SubmitTitle();
            _submitButton.Bounds = new Rectangle(S(CardInset), cardY, innerWidth, S(38));
            _submitButton.BackColor = Color.White;
            // The same button serves every step, and Submit dispatches on _mode when it is
            // clicked.
            _submitButton.Click += delegate { Submit(); };
            card.Controls.Add(_submitButton);
            cardY += S(38);

            // Links sit 12 units below the button, and the card grows by that gap plus one 18-unit
            // link row only when at least one link exists.
            int linksTop = cardY + S(12);
            int linkCount = BuildLinks(card, innerWidth, linksTop);
            cardY += linkCount > 0 ? S(12) + S(18) : 0;

            card.Height = cardY + S(CardInset);

            // The content height is the card's top and height plus bottom padding; ApplyHeight
            // sizes the window from this value.
            int contentBottom = cardTop + card.Height + S(Pad);
            ApplyHeight(contentBottom);
            _scroll.ScrollToTop();
            _content.ResumeLayout();

            // On the first build the handle does not exist yet, so focus is set through
            // ActiveControl; OnShown repeats the call once the window is visible.
            FocusFirstField();
        }

        /// <summary>
        /// Creates the input fields for the current step and advances the shared y offset past
        /// them. Done and any unmatched mode add nothing.
        /// </summary>
        private void BuildFields(Card card, int innerWidth, ref int cy)
        {
            switch (_mode)
            {
                case Mode.Login:
                    _emailBox = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    _passwordBox = AddTextField(card, ref cy, innerWidth, "Пароль", string.Empty, true);
                    break;
                case Mode.Register:
                    _emailBox = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    // The number in the caption matches the error text that SubmitRegister and
                    // SubmitReset show.
                    _passwordBox = AddTextField(card, ref cy, innerWidth, "Пароль — не короче "
                        + 8 + " символов", string.Empty, true);
                    break;
                case Mode.Code:
                    _codeBox = AddCodeField(card, ref cy, innerWidth);
                    break;
                case Mode.Recover:
                    _emailBox = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    break;
                case Mode.Reset:
                    _codeBox = AddCodeField(card, ref cy, innerWidth);
                    _passwordBox = AddTextField(card, ref cy, innerWidth, "Новый пароль", string.Empty, true);
                    break;
            }
        }

        /// <summary>
        /// Adds a caption and a framed borderless TextBox and returns the box. A password field
        /// also gets a show/hide link inside the frame. The y offset moves past the frame plus 10
        /// units of spacing.
        /// </summary>
        private TextBox AddTextField(Card card, ref int cy, int innerWidth,
            string caption, string value, bool password)
        {
            card.Controls.Add(Caption(caption,
                new Rectangle(S(CardInset), cy, innerWidth, S(16)),
                Brand.FontSmall, Brand.TextMuted, Color.White,
                ContentAlignment.MiddleLeft));
            // The caption is 16 units tall and the frame starts 18 units below its top.
            cy += S(18);

            Card frame = new Card();
            frame.Location = new Point(S(CardInset), cy);
            frame.Width = innerWidth;
            frame.ShowShadow = false;
            frame.ShadowSpread = 0;
            frame.CornerRadius = 10;
            frame.BorderColor = Brand.BorderStrong;
            card.Controls.Add(frame);

            // Password fields keep 66 units on the right for the toggle link, so the text box is
            // narrower by that amount.
            int reserveRight = password ? S(66) : 0;
            TextBox box = new TextBox();
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Brand.Surface;
            box.ForeColor = Brand.Text;
            box.Font = Brand.FontBody;
            box.Text = value ?? string.Empty;
            box.UseSystemPasswordChar = password;
            // The box is inset 12 on each side and 10 at the top; frame height = box height + 20
            // gives equal top and bottom margins.
            box.Bounds = new Rectangle(S(12), S(10),
                innerWidth - S(24) - reserveRight, box.PreferredHeight);
            frame.Controls.Add(box);
            frame.Height = box.Height + S(20);

            // Local copies are captured by the handlers so each one keeps its own frame and box.
            Card target = frame;
            // The frame border turns to the accent color while the box has focus and goes back
            // when focus leaves.
            box.Enter += delegate { target.BorderColor = Brand.Accent; target.Invalidate(); };
            box.Leave += delegate { target.BorderColor = Brand.BorderStrong; target.Invalidate(); };

            if (password)
            {
                // The link is right-aligned in the reserved strip and vertically centered in the
                // frame.
                LinkText toggle = MakeLink("Показать",
                    innerWidth - S(12) - reserveRight,
                    (frame.Height - S(16)) / 2,
                    reserveRight, S(18), ContentAlignment.MiddleRight, Brand.Surface);
                TextBox hidden = box;
                // Each click flips masking and relabels the link to name the next action.
                toggle.Click += delegate
                {
                    hidden.UseSystemPasswordChar = !hidden.UseSystemPasswordChar;
                    toggle.Text = hidden.UseSystemPasswordChar ? "Показать" : "Скрыть";
                };
                frame.Controls.Add(toggle);
                // Only the last password field's toggle is tracked for SetBusy, and each step has
                // at most one.
                _passwordToggle = toggle;
            }

            cy += frame.Height + S(10);
            // The first field created in a step becomes the focus target.
            if (_focusTarget == null)
            {
                _focusTarget = box;
            }
            return box;
        }

        /// <summary>
        /// Adds the code input. Completing the code submits the step in Code; in Reset, it moves
        /// focus to the new-password field instead.
        /// </summary>
        private CodeInput AddCodeField(Card card, ref int cy, int innerWidth)
        {
            CodeInput box = new CodeInput();
            box.BackColor = Brand.Surface;
            // A DPI factor is applied only when the form already has a handle, which means on
            // rebuilds after the window is created.
            if (IsHandleCreated)
            {
                box.ApplyDpi(Dpi.Factor(this));
            }
            box.Location = new Point(S(CardInset), cy);
            box.Completed += delegate
            {
                // Reset still needs a password, so an automatic submit there would always fail
                // validation.
                if (_mode == Mode.Reset)
                {
                    if (_passwordBox != null)
                    {
                        _passwordBox.Focus();
                    }
                }
                else
                {
                    Submit();
                }
            };
            card.Controls.Add(box);
            cy += box.Height + S(10);
            if (_focusTarget == null)
            {
                _focusTarget = box;
            }
            return box;
        }

        // Ссылки-переходы располагаются двумя колонками: действие режима
        // слева, вторичный путь справа. Возвращает их число.
        private int BuildLinks(Card card, int innerWidth, int top)
        {
            string left = null;
            string right = null;
            EventHandler leftAction = null;
            EventHandler rightAction = null;

            switch (_mode)
            {
                case Mode.Login:
                    left = "Нет аккаунта? Создать";
                    leftAction = delegate { SwitchTo(Mode.Register); };
                    right = "Забыли пароль?";
                    rightAction = delegate { SwitchTo(Mode.Recover); };
                    break;
                case Mode.Register:
                    left = "Уже есть аккаунт? Войти";
                    leftAction = delegate { SwitchTo(Mode.Login); };
                    break;
                case Mode.Code:
                    left = "Отправить снова";
                    leftAction = delegate { Resend(); };
                    right = "Отмена";
                    rightAction = delegate { SwitchTo(Mode.Login); };
                    break;
                case Mode.Recover:
                    left = "Вернуться ко входу";
                    leftAction = delegate { SwitchTo(Mode.Login); };
                    break;
                case Mode.Reset:
                    left = "Отправить снова";
                    leftAction = delegate { Resend(); };
                    right = "Отмена";
                    rightAction = delegate { SwitchTo(Mode.Login); };
                    break;
            }

            int added = 0;
            int linkHeight = S(18);

            if (left != null)
            {
                LinkText leftLink = MakeLink(left, S(CardInset), top, innerWidth / 2,
                    linkHeight, ContentAlignment.MiddleLeft, Color.White);
                leftLink.Click += leftAction;
                card.Controls.Add(leftLink);
                _links.Add(leftLink);
                added++;
            }
            if (right != null)
            {
                // The right half takes the remainder, so an odd width of 523 splits into 261 and
                // 262.
                LinkText rightLink = MakeLink(right, S(CardInset) + innerWidth / 2, top,
                    innerWidth - innerWidth / 2, linkHeight,
                    ContentAlignment.MiddleRight, Color.White);
                rightLink.Click += rightAction;
                card.Controls.Add(rightLink);
                _links.Add(rightLink);
                added++;
            }
            return added;
        }

        #endregion

        #region Тексты режимов

        /// <summary>
        /// Done reads its title from _doneTitle, which ShowDone sets; Login is the default.
        /// </summary>
        private string ModeTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Регистрация";
                case Mode.Code: return "Код из письма";
                case Mode.Recover: return "Восстановление пароля";
                case Mode.Reset: return "Новый пароль";
                case Mode.Done: return _doneTitle;
                default: return "Вход";
            }
        }

        private string ModeHint()
        {
            switch (_mode)
            {
                case Mode.Code:
                    // Falls back to generic wording when no address is known.
                    return "Код отправлен на " + (_email.Length > 0 ? _email : "вашу почту")
                        + ". Он действует час; письмо может идти пару минут.";
                case Mode.Recover:
                    return "Пришлём на почту код для смены пароля.";
                case Mode.Reset:
                    return "Если почта привязана к аккаунту, код уже отправлен на неё. "
                        + "Он действует 30 минут.";
                default:
                    return string.Empty;
            }
        }

        private string SubmitTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Создать аккаунт";
                case Mode.Code: return "Подтвердить почту";
                case Mode.Recover: return "Отправить код";
                case Mode.Reset: return "Сохранить пароль";
                case Mode.Done: return "Готово";
                default: return "Войти";
            }
        }

        /// <summary>
        /// Done has no busy wording because it starts no network step, so it falls through to the
        /// login text.
        /// </summary>
        private string BusyTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Создаём аккаунт…";
                case Mode.Code: return "Проверяем код…";
                case Mode.Recover: return "Отправляем код…";
                case Mode.Reset: return "Сохраняем пароль…";
                default: return "Входим…";
            }
        }

        #endregion

        #region Переходы и состояние

        /// <summary>
        /// Ignored while a request is running. The typed email is captured before the old controls
        /// are disposed, so the next step's field is prefilled.
        /// </summary>
        private void SwitchTo(Mode mode)
        {
            if (_busy)
            {
                return;
            }
            RememberEmail();
            // Пароль первой регистрации держим только пока он нужен для
            // повторной отправки кода; в любом другом переходе он обнуляется.
            if (mode != Mode.Code)
            {
                _pendingPassword = string.Empty;
            }
            _mode = mode;
            BuildMode();
        }

        private void RememberEmail()
        {
            // Skipped on steps without an email field, such as Code or Reset, so the earlier
            // address stays.
            if (_emailBox != null && !_emailBox.IsDisposed)
            {
                _email = AuthApi.NormalizeEmail(_emailBox.Text);
            }
        }

        private void ShowError(string message)
        {
            ShowMessage(message, Brand.Danger);
        }

        private void ShowNotice(string message)
        {
            ShowMessage(message, Brand.TextMuted);
        }

        // Сообщение остаётся, пока не начнётся отправка или не сменится шаг.
        public void ShowSignInNotice(string message)
        {
            ShowNotice(message);
        }

        /// <summary>
        /// Does nothing when the current step has no message slot (Done) or before a step is built.
        /// </summary>
        private void ShowMessage(string message, Color color)
        {
            if (_messageLabel == null || _messageLabel.IsDisposed)
            {
                return;
            }
            _messageLabel.ForeColor = color;
            _messageLabel.Text = message ?? string.Empty;
        }

        private void ClearMessage()
        {
            ShowMessage(string.Empty, Brand.Danger);
        }

        /// <summary>
        /// Toggles every input of the current step together. The button text swaps between the busy
        /// and idle wording, and the cursor shows background work.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (_submitButton != null && !_submitButton.IsDisposed)
            {
                _submitButton.Enabled = !busy;
                _submitButton.Text = busy ? BusyTitle() : SubmitTitle();
            }
            if (_emailBox != null && !_emailBox.IsDisposed) _emailBox.Enabled = !busy;
            if (_passwordBox != null && !_passwordBox.IsDisposed) _passwordBox.Enabled = !busy;
            if (_passwordToggle != null && !_passwordToggle.IsDisposed) _passwordToggle.Enabled = !busy;
            if (_codeBox != null && !_codeBox.IsDisposed) _codeBox.Enabled = !busy;
            foreach (LinkText link in _links)
            {
                if (!link.IsDisposed)
                {
                    link.Enabled = !busy;
                }
            }
            Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        /// <summary>
        /// Rebuilds into the Done step with the given wording and clears the pending registration
        /// password.
        /// </summary>
        private void ShowDone(string title, string text)
        {
            _doneTitle = title;
            _doneText = text;
            _pendingPassword = string.Empty;
            _mode = Mode.Done;
            BuildMode();
        }

        #endregion

        #region Действия

        /// <summary>
        /// Entered by the button, Enter and an automatic code completion. It does nothing while
        /// busy, and on Done it closes the window with OK.
        /// </summary>
        private void Submit()
        {
            if (_busy)
            {
                return;
            }
            switch (_mode)
            {
                case Mode.Login: SubmitLogin(); break;
                case Mode.Register: SubmitRegister(); break;
                case Mode.Code: SubmitVerify(); break;
                case Mode.Recover: SubmitRecover(); break;
                case Mode.Reset: SubmitReset(); break;
                case Mode.Done:
                    DialogResult = DialogResult.OK;
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Validation failures are shown inline and stop before any network call. The address is
        /// stored in _email before sending so that AcceptState saves the one used.
        /// </summary>
        private void SubmitLogin()
        {
            AuthApi.EmailProblem emailProblem = AuthApi.CheckEmail(_emailBox.Text);
            if (emailProblem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(emailProblem));
                return;
            }
            string email = AuthApi.NormalizeEmail(_emailBox.Text);
            string password = _passwordBox.Text;
            if (password.Length == 0)
            {
                ShowError("Введите пароль");
                return;
            }
            _email = email;
            // The UI callback queued here runs before Run's own SetBusy(false), because both use
            // BeginInvoke in order. The Done step is therefore built first, and then its new
            // button gets the idle title.
            Run(delegate
            {
                AccountState state = _auth.Login(email, password,
                    Environment.MachineName, AppSettings.OsDescription,
                    "1.4.119");
                OnUi(delegate
                {
                    AcceptState(state);
                    ShowDone("Вход выполнен", "Доступ к подписке перенесён на этот компьютер.");
                });
            });
        }

        /// <summary>
        /// On success the password is kept for Resend and the form moves to the Code step.
        /// </summary>
        private void SubmitRegister()
        {
            AuthApi.EmailProblem emailProblem = AuthApi.CheckEmail(_emailBox.Text);
            if (emailProblem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(emailProblem));
                return;
            }
            string email = AuthApi.NormalizeEmail(_emailBox.Text);
            string password = _passwordBox.Text;
            if (!AuthApi.IsValidPassword(password))
            {
                ShowError("Пароль должен быть не короче " + 8 + " символов");
                return;
            }
            _email = email;
            Run(delegate
            {
                RegisterWorker(email, password);
                // _mode and BuildMode are set directly because SwitchTo would return early while
                // _busy is still true.
                OnUi(delegate
                {
                    _pendingPassword = password;
                    _mode = Mode.Code;
                    BuildMode();
                });
            });
        }

        /// <summary>
        /// Runs on a pool thread. Without a client token it first asks the trial API for one and
        /// saves it. If there is still no token, it throws an ApiException, which Run turns into an
        /// inline error.
        /// </summary>
        private void RegisterWorker(string email, string password)
        {
            if (string.IsNullOrEmpty(_clientToken) && _api != null)
            {
                AccountState trial = _api.RequestTrial(Environment.MachineName,
                    AppSettings.OsDescription, "1.4.119");
                if (trial != null && !string.IsNullOrEmpty(trial.ClientToken))
                {
                    _clientToken = trial.ClientToken;
                    SaveToken(trial.ClientToken);
                }
            }
            if (string.IsNullOrEmpty(_clientToken))
            {
                throw new ApiException(401, "invalid_token", "no client token", 0, -1, null);
            }
            _auth.Register(_clientToken, email, password);
        }

        /// <summary>
        /// The code must pass AuthApi.IsValidCode and be at least 6 characters long before it is
        /// sent.
        /// </summary>
        private void SubmitVerify()
        {
            string code = _codeBox.Value;
            if (!AuthApi.IsValidCode(code) || code.Length < 6)
            {
                ShowError("Введите шесть цифр из письма");
                return;
            }
            Run(delegate
            {
                AccountState state = _auth.VerifyEmail(code);
                OnUi(delegate
                {
                    AcceptState(state);
                    // A null state counts as zero days left, which leaves out the subscription
                    // sentence.
                    int daysLeft = state == null ? 0 : state.DaysLeft;
                    ShowDone("Почта подтверждена", daysLeft > 0
                        ? "Теперь вы сможете войти по почте с любого устройства. "
                            + "До конца подписки " + MainForm.DaysText(daysLeft) + "."
                        : "Теперь вы сможете войти по почте с любого устройства.");
                });
            });
        }

        /// <summary>
        /// The address is validated and stored for a later Resend. On success the form moves to
        /// Reset the same way registration moves to Code.
        /// </summary>
        private void SubmitRecover()
        {
            AuthApi.EmailProblem emailProblem = AuthApi.CheckEmail(_emailBox.Text);
            if (emailProblem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(emailProblem));
                return;
            }
            string email = AuthApi.NormalizeEmail(_emailBox.Text);
            _email = email;
            Run(delegate
            {
                _auth.Recover(email);
                OnUi(delegate
                {
                    _mode = Mode.Reset;
                    BuildMode();
                });
            });
        }

        /// <summary>
        /// The code is checked before the password, so only the first problem is shown.
        /// </summary>
        private void SubmitReset()
        {
            string code = _codeBox.Value;
            string password = _passwordBox.Text;
            if (!AuthApi.IsValidCode(code) || code.Length < 6)
            {
                ShowError("Введите шесть цифр из письма");
                return;
            }
            if (!AuthApi.IsValidPassword(password))
            {
                ShowError("Пароль должен быть не короче " + 8 + " символов");
                return;
            }
            Run(delegate
            {
                AccountState state = _auth.ResetPassword(code, password);
                OnUi(delegate
                {
                    AcceptState(state);
                    ShowDone("Пароль изменён", "Старые сессии отключены, на этом компьютере вы уже вошли.");
                });
            });
        }

        /// <summary>
        /// In Code it repeats the registration with the stored email and password. In any other
        /// step it repeats the recovery request for _email. Either way, missing data produces an
        /// error instead of a request.
        /// </summary>
        private void Resend()
        {
            if (_busy)
            {
                return;
            }
            string email = _email;
            if (_mode == Mode.Code)
            {
                // Повтор первой регистрации идёт под тем же паролем.
                string password = _pendingPassword;
                if (email.Length == 0 || password.Length == 0)
                {
                    ShowError("Не удалось повторить отправку — начните регистрацию заново");
                    return;
                }
                // A repeated registration may also request a trial token, exactly like the first
                // attempt.
                Run(delegate
                {
                    RegisterWorker(email, password);
                    OnUi(delegate { ShowNotice("Отправили код ещё раз."); });
                });
                return;
            }
            if (email.Length == 0)
            {
                ShowError("Не удалось повторить отправку — начните восстановление заново");
                return;
            }
            Run(delegate
            {
                _auth.Recover(email);
                // Ответ одинаков для существующей и чужой почты: это сделано специально.
                OnUi(delegate { ShowNotice("Если почта привязана к аккаунту, код отправлен ещё раз."); });
            });
        }

        // Сетевой шаг в фоновом потоке.
        private void Run(ThreadStart work)
        {
            ClearMessage();
            // Preview windows and forms without an API stop here without entering the busy state.
            if (_preview || _auth == null)
            {
                return;
            }
            SetBusy(true);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    work();
                    OnUi(delegate { SetBusy(false); });
                }
                catch (Exception ex)
                {
                    string message = AuthApi.ErrorMessage(ex);
                    ApiException api = ex as ApiException;
                    AppLog.Write("auth_error " + (api == null
                        ? ex.GetType().Name
                        : api.StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "/" + api.Code));
                    OnUi(delegate
                    {
                        SetBusy(false);
                        ShowError(message);
                    });
                }
            });
        }

        /// <summary>
        /// Ignores a null state and keeps the previous result. Otherwise it records the result,
        /// saves the address, and saves the client token only if it is non-empty and differs from
        /// the current one.
        /// </summary>
        private void AcceptState(AccountState state)
        {
            if (state == null)
            {
                return;
            }
            Result = state;
            SaveEmail(_email);
            if (string.IsNullOrEmpty(state.ClientToken) || state.ClientToken == _clientToken)
            {
                return;
            }
            _clientToken = state.ClientToken;
            SaveToken(state.ClientToken);
        }

        /// <summary>
        /// Storage failures are logged and never stop the flow that called this.
        /// </summary>
        private void SaveEmail(string email)
        {
            if (_preview || string.IsNullOrEmpty(email))
            {
                return;
            }
            try
            {
                AppSettings.AccountEmail = email;
            }
            catch (Exception ex)
            {
                AppLog.Write("auth: email save failed: " + ex.Message);
            }
        }

        private void SaveToken(string token)
        {
            if (_preview)
            {
                return;
            }
            try
            {
                _tokenStore.Save(token);
                AppLog.Write("auth: client token updated");
            }
            catch (Exception ex)
            {
                AppLog.Write("auth: token save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts work to the UI thread. Nothing is posted once the form is disposed or before its
        /// handle exists, so results that arrive late are dropped.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }
            // Окно могло закрыться между проверкой и BeginInvoke.
            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion

        #region Утилиты

        /// <summary>
        /// Returns the value unchanged until a handle exists and scales it afterwards. This keeps
        /// the first build in design units and later rebuilds in device units.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        // Высоту окна задаёт содержимое; видимое окно при смене высоты
        // сдвигается так, чтобы остаться на месте по центру.
        private void ApplyHeight(int contentBottom)
        {
            // The client height is an extra 44 units plus the content bottom plus the one-pixel
            // padding at the top and bottom.
            _scroll.SetContentHeight(contentBottom);
            Size logicalClient = new Size(S(WindowWidth), S(44) + contentBottom + Padding.Vertical);
            if (ClientSize == logicalClient)
            {
                return;
            }
            // A visible window moves up by half of its growth, so growing from 400 to 500 shifts
            // Top by 50 and keeps the centre in place.
            if (IsHandleCreated && Visible)
            {
                int heightDelta = logicalClient.Height - ClientSize.Height;
                Top = Top - heightDelta / 2;
            }
            ClientSize = logicalClient;
        }

        private void FocusFirstField()
        {
            if (_focusTarget == null || _focusTarget.IsDisposed)
            {
                return;
            }
            // До создания дескриптора фокус ставится через ActiveControl.
            if (IsHandleCreated)
            {
                _focusTarget.Focus();
            }
            else
            {
                ActiveControl = _focusTarget;
            }
            TextBox box = _focusTarget as TextBox;
            if (box != null)
            {
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
            }
        }

        // MeasureText работает в единицах устройства; результат переводится
        // обратно в единицы вёрстки формы.
        private int MeasureHeight(string text, Font font, int width)
        {
            float factor = Dpi.Factor(this);
            int physicalWidth = IsHandleCreated ? width : Dpi.Scale(width, factor);
            Size size = TextRenderer.MeasureText(text, font, new Size(physicalWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            return Dpi.ToLayout(this, size.Height + 2);
        }

        private static LinkText MakeLink(string text, int x, int y, int width,
            int height, ContentAlignment align, Color back)
        {
            LinkText link = new LinkText();
            link.Text = text;
            link.Bounds = new Rectangle(x, y, width, height);
            link.TextAlign = align;
            link.BackColor = back;
            return link;
        }

        private static Label Caption(string text, Rectangle bounds, Font font,
            Color fore, Color back, ContentAlignment align)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = false;
            label.Bounds = bounds;
            label.Font = font;
            label.ForeColor = fore;
            label.BackColor = back;
            label.TextAlign = align;
            label.UseMnemonic = false;
            return label;
        }

        #endregion

        #region События формы

        /// <summary>
        /// Content height is measured and the window is fitted to the work area once the form is
        /// loading.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _scroll.MeasureContentHeight(S(Pad));
            WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FocusFirstField();
        }

        /// <summary>
        /// The scroll host takes the wheel only when the cursor is over it and it actually
        /// scrolled; otherwise the form's default handling runs.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll != null && _scroll.ContainsCursor()
                && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                CancelAndClose();
                return;
            }
            // Enter submits from any field, with the same busy guard as the button.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                Submit();
            }
        }

        // Если результат уже получен, окно закрывается с OK.
        private void CancelAndClose()
        {
            // A result accepted earlier (login, verify or reset) still counts as success when the
            // user closes the window.
            DialogResult = Result != null ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Тонкая обводка вместо системной рамки.
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Открытый пароль обнуляется до освобождения окна.
            _pendingPassword = string.Empty;
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Moves to registration only from the login step, and SwitchTo still ignores the call
        /// while busy.
        /// </summary>
        internal void StartOnRegister()
        {
            if (_mode == Mode.Login)
            {
                SwitchTo(Mode.Register);
            }
        }

        /// <summary>
        /// Read only when the Register step is built, so a change shows after the next rebuild.
        /// </summary>
        private bool _trialOffer = true;
        public bool TrialOffer
        {
            get { return _trialOffer; }
            set { _trialOffer = value; }
        }

        /// <summary>
        /// Текст согласия на регистрацию. Для триальной выдачи говорит о
        /// продлении пробного периода; иначе — только о возврате подписки.
        /// </summary>
        internal static string RegisterPurpose(bool trialOffer)
        {
            return trialOffer
                ? "Подтвердите почту — продлим пробный период. По ней же вернёте подписку после переустановки Windows."
                : "Подтвердите почту — по ней вернёте подписку после переустановки Windows или на другом компьютере.";
        }

        /// <summary>
        /// Steps of the dialog; BuildMode, BuildFields, BuildLinks and the text methods each switch
        /// on this value.
        /// </summary>
        private enum Mode
        {
            Login,
            Register,
            Code,
            Recover,
            Reset,
            Done
        }
    }
}
