/*
 * Shows the newest lines of the application log in a borderless dialog, with the most recent line
 * at the bottom, and can copy them with a short header for support. BeginLoad runs the read on a
 * thread-pool worker. The worker flushes the log, then ReadTail reads the current file and, if
 * that file is short, prepends the end of the rotated ".1" file. OnUi hands the result back to
 * ShowTail, which stores it in _tail; the view and CopyForSupport both read it there. The _loading
 * flag lets only one read run at a time. LayoutContent recomputes every height by hand, so it must
 * run after any change of text, message or lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Журнал программы: последние строки <see cref="AppPaths.AppLogPath"/> (вместе с концом
    /// предыдущего файла, если журнал только что переехал в «.1»), самые свежие внизу.
    /// Журнал можно скопировать для поддержки — в копии ключи, ссылки, адреса и почта скрыты
    /// тем же фильтром, что и у отправки в телеметрию.
    /// </summary>
    public sealed class LogsForm : Form
    {
        /// <summary>
        /// Layout sizes are in 96-DPI design units. Build uses them raw because S only scales once
        /// a window handle exists; LayoutContent passes them through S.
        /// </summary>
        private const int WindowWidth = 600;
        private const int WindowHeight = 620;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int LogInset = 14;
        private const int ButtonHeight = 34;
        private const int ButtonGap = 8;

        /// <summary>Сколько последних строк показывается и уходит в копию.</summary>
        private const int TailLines = 300;
        /// <summary>Сколько байт с конца файла читается, чтобы набрать строки.</summary>
        private const int TailBytes = 262144;
        /// <summary>Длинная строка на экране обрезается; в копию она идёт целиком.</summary>
        private const int MaxShownLineChars = 2000;

        /// <summary>
        /// Wrapped help text in the header card; LayoutContent measures its height for the current
        /// width.
        /// </summary>
        private const string AboutText =
            "Что программа делала по шагам и на чём споткнулась. Поддержке журнал нужен, чтобы разобраться в поломке.";
        private const string LoadingText = "Читаем журнал…";
        private const string EmptyText = "Журнал пока пуст.";
        private const string UnreadableText = "Журнал не прочитался — попробуйте «Обновить» через минуту.";

        /// <summary>
        /// Only _scroll holds the log card. The header with its buttons is a separate top-docked
        /// panel, so it stays in place while the lines scroll.
        /// </summary>
        private ScrollHost _scroll;
        private Panel _header;
        private Card _headerCard;
        private Label _about;
        private FlatButton _copyButton;
        private FlatButton _refreshButton;
        private Label _result;
        private Card _logCard;
        private LogLinesView _lines;

        /// <summary>
        /// Last read result. It is null before the first read finishes or after a failed read. Only
        /// ShowTail replaces it, on the UI thread; SetButtonsEnabled and CopyForSupport read it.
        /// </summary>
        private List<string> _tail;
        /// <summary>
        /// Set in BeginLoad and cleared in the UI callback, so the Refresh button and F5 cannot
        /// start overlapping reads.
        /// </summary>
        private bool _loading;

        public LogsForm()
        {
            Build();
            Dpi.ApplyDesignScale(this);
        }

        private void Build()
        {
            Text = "Cydatra — журнал";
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
            KeyPreview = true;
            ClientSize = new Size(WindowWidth, WindowHeight);

            // With Padding(1) on each side: cardWidth = 600 - 2 - 32 = 566 and inner = 566 - 44 =
            // 522.
            int cardWidth = WindowWidth - Padding.Horizontal - Pad * 2;
            int inner = cardWidth - CardInset * 2;

            // Order of Controls.Add matters: WinForms docks the last-added control first. The
            // title bar takes the top edge, the header sits under it, and the scroll host fills
            // the rest.
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            // Height 200 is only a starting value; LayoutContent sets the real header height from
            // the measured card.
            _header = new Panel { Dock = DockStyle.Top, Height = 200, BackColor = Brand.Bg };
            Controls.Add(_header);

            TitleBar titleBar = new TitleBar { Text = "Журнал", ShowMinimize = false };
            titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(titleBar);

            _headerCard = new Card { Location = new Point(Pad, Pad), Width = cardWidth, Height = 160 };
            _header.Controls.Add(_headerCard);

            _about = Caption(AboutText, new Rectangle(CardInset, CardInset, inner, 36), Brand.FontSmall, Brand.TextMuted);
            _headerCard.Controls.Add(_about);

            _copyButton = MakeButton("Скопировать", FlatButtonKind.Primary);
            _copyButton.Click += delegate { CopyForSupport(); };
            _headerCard.Controls.Add(_copyButton);

            _refreshButton = MakeButton("Обновить", FlatButtonKind.Secondary);
            _refreshButton.Click += delegate { BeginLoad(); };
            _headerCard.Controls.Add(_refreshButton);

            // Starts empty and hidden. Its top of 0 is replaced in LayoutContent once ShowResult
            // gives it text.
            _result = Caption(string.Empty, new Rectangle(CardInset, 0, inner, 18), Brand.FontSmall, Brand.TextMuted);
            _result.Visible = false;
            _headerCard.Controls.Add(_result);

            // Top and height are set by LayoutContent from LogLinesView.Arrange.
            _logCard = new Card { Location = new Point(Pad, 0), Width = cardWidth, Height = 120 };
            _scroll.Content.Controls.Add(_logCard);

            _lines = new LogLinesView { Location = new Point(LogInset, LogInset), Width = cardWidth - LogInset * 2 };
            // The loading message is set before the first layout, so Arrange measures the message
            // rather than an empty list of lines.
            _lines.SetMessage(LoadingText);
            _logCard.Controls.Add(_lines);

            LayoutContent();
        }

        /// <summary>
        /// Width 140 and position are replaced in LayoutContent by ButtonWidthFor. Buttons start
        /// disabled and stay so until the first read reaches ShowTail.
        /// </summary>
        private static FlatButton MakeButton(string text, FlatButtonKind kind)
        {
            return new FlatButton
            {
                Kind = kind,
                Text = text,
                Height = ButtonHeight,
                Width = 140,
                BackColor = Color.White,
                Enabled = false,
            };
        }

        /// <summary>
        /// Before the handle exists this returns its input unchanged, which is why Build can place
        /// controls with raw constants.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Width is the measured text width plus 32, never below 100. Where S returns its input,
        /// text 80 wide gives 112 and text 50 wide gives 100.
        /// </summary>
        private int ButtonWidthFor(FlatButton button)
        {
            int textWidth = Dpi.ToLayout(this, TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font ?? Font).Width);
            return Math.Max(S(100), textWidth + S(32));
        }

        /// <summary>
        /// Works top-down: wrapped about text, button rows, optional result line, header card
        /// height, then the log card from Arrange, and finally the scroll content height. Each
        /// height depends on the one before it.
        /// </summary>
        private void LayoutContent()
        {
            int cardWidth = _headerCard.Width;
            int inner = cardWidth - S(CardInset) * 2;

            _about.Width = inner;
            // The about text is measured for the current width, with a minimum of 18 so that a
            // single line still fits.
            _about.Height = Math.Max(S(18), ContentView.MeasureTextFor(this, _about.Text, Brand.FontSmall, inner));
            int y = S(CardInset) + _about.Height + S(12);

            int x = S(CardInset);
            // Buttons flow left to right and wrap to a new row when the next one would pass the
            // right edge. Example with inner 522: Copy 150 wide sits at x=22, the next x is 180;
            // Refresh 120 wide ends at 300 ≤ 544, so it stays on the same row.
            foreach (FlatButton button in new[] { _copyButton, _refreshButton })
            {
                int width = Math.Min(ButtonWidthFor(button), inner);
                // The x > inset test stops the first button of a row from wrapping, which would
                // leave an empty row; that button's width is already clamped to inner.
                if (x > S(CardInset) && x + width > S(CardInset) + inner)
                {
                    x = S(CardInset);
                    y += S(ButtonHeight) + S(ButtonGap);
                }
                button.SetBounds(x, y, width, S(ButtonHeight));
                x += width + S(ButtonGap);
            }
            y += S(ButtonHeight);

            // The result line and its 10-pixel gap count only when ShowResult has set non-empty
            // text.
            bool hasResult = _result.Text.Length > 0;
            _result.Visible = hasResult;
            if (hasResult)
            {
                int height = Math.Max(S(18), ContentView.MeasureTextFor(this, _result.Text, Brand.FontSmall, inner));
                _result.SetBounds(S(CardInset), y + S(10), inner, height);
                y += S(10) + height;
            }

            // The card grows to the last element plus the bottom inset. The header panel adds the
            // top Pad, so the card sits inset below the title bar.
            _headerCard.Height = y + S(CardInset);
            _header.Height = S(Pad) + _headerCard.Height;

            int logWidth = _logCard.Width - S(LogInset) * 2;
            _lines.Width = logWidth;
            // Arrange returns its cached height when the width is unchanged, so calling this often
            // is cheap.
            int linesHeight = _lines.Arrange(logWidth);
            _lines.Height = linesHeight;
            _logCard.Top = S(Pad) / 2;
            _logCard.Height = S(LogInset) * 2 + linesHeight;
            // Leaves a Pad-sized margin under the log card inside the scroll area.
            _scroll.SetContentHeight(_logCard.Bottom + S(Pad));
        }

        /// <summary>
        /// Layout runs again here because the handle now exists and S starts scaling the values
        /// Build used unscaled. The first read starts only after that.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            WindowFit.FitToWorkArea(this, 8);
            LayoutContent();
            BeginLoad();
        }

        // ---------- чтение ----------

        private void BeginLoad()
        {
            // A second Refresh or F5 while a read is running is ignored.
            if (_loading)
            {
                return;
            }
            _loading = true;
            SetButtonsEnabled(false);
            // The loading message replaces the view only on the first load. On refresh the
            // previous lines stay visible until the new ones arrive.
            if (_tail == null)
            {
                _lines.SetMessage(LoadingText);
                LayoutContent();
            }

            // The read runs off the UI thread; every control is touched only inside the OnUi
            // callback.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> tail = null;
                try
                {
                    // Строки из очереди — на диск, чтобы последние действия попали в хвост.
                    AppLog.Flush(1500);
                    // ReadTail returns null for I/O, access and security errors. Any other
                    // exception is caught below and also leaves tail null, which ShowTail shows as
                    // unreadable.
                    tail = ReadTail(AppPaths.AppLogPath, TailLines);
                }
                catch (Exception ex)
                {
                    AppLog.Write("logs_view_read_fail " + ex.GetType().Name + ": " + ex.Message);
                }
                List<string> captured = tail;
                // If the form was disposed before the read ended, OnUi drops this callback.
                OnUi(delegate
                {
                    _loading = false;
                    ShowTail(captured);
                });
            });
        }

        /// <summary>
        /// A null list shows the unreadable text, an empty list shows the empty text, and otherwise
        /// lines are shown shortened to MaxShownLineChars. _tail keeps the full lines for copying.
        /// </summary>
        private void ShowTail(List<string> tail)
        {
            _tail = tail;
            if (tail == null)
            {
                _lines.SetMessage(UnreadableText);
            }
            else if (tail.Count == 0)
            {
                _lines.SetMessage(EmptyText);
            }
            else
            {
                _lines.SetLines(tail, MaxShownLineChars);
            }
            // Runs after _tail is assigned, so Copy becomes enabled only when there is at least
            // one line.
            SetButtonsEnabled(true);
            LayoutContent();
            // Scrolls to the bottom so the newest line, which is last, is visible. It uses Bottom
            // after LayoutContent so the new height is included.
            int bottom = _logCard.Bottom;
            _scroll.ScrollIntoView(bottom, bottom);
        }

        private void SetButtonsEnabled(bool enabled)
        {
            // Refresh follows the flag alone; Copy also needs lines.
            bool hasLines = _tail != null && _tail.Count > 0;
            _copyButton.Enabled = enabled && hasLines;
            _refreshButton.Enabled = enabled;
        }

        /// <summary>
        /// Последние <paramref name="maxLines"/> строк журнала; если в текущем файле их меньше
        /// (он только что начат заново), спереди добавляется конец «.1». Null — файл не прочитался.
        /// </summary>
        private static List<string> ReadTail(string path, int maxLines)
        {
            // Example with maxLines 300: the current file gives 120 lines, so up to 180 more are
            // read from ".1". If the current file cannot be read the result is null. If ".1" fails
            // or is empty, the current lines are returned alone.
            List<string> current = ReadFileTail(path, maxLines);
            if (current == null)
            {
                return null;
            }
            if (current.Count >= maxLines)
            {
                return current;
            }
            List<string> previous = ReadFileTail(path + ".1", maxLines - current.Count);
            if (previous == null || previous.Count == 0)
            {
                return current;
            }
            // Lines from ".1" are older, so they go in front and the result stays in time order
            // with the newest line last.
            previous.AddRange(current);
            return previous;
        }

        /// <summary>
        /// Хвост одного файла; файла нет — пустой список, ошибка чтения — null. Файл читается,
        /// не мешая писателю журнала (общий доступ на запись и удаление).
        /// </summary>
        private static List<string> ReadFileTail(string path, int maxLines)
        {
            var lines = new List<string>();
            // A non-positive count or an empty path gives an empty list, not null, so the caller
            // treats it as "nothing there" rather than as a read error.
            if (maxLines <= 0 || string.IsNullOrEmpty(path))
            {
                return lines;
            }
            try
            {
                // A missing file is not an error; the rotated ".1" file may not exist yet.
                if (!File.Exists(path))
                {
                    return lines;
                }
                string text;
                bool cut;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long length = stream.Length;
                    // Only the last TailBytes bytes are read. A 1,000,000-byte file is read from
                    // offset 737,856. Since 262144 / 300 ≈ 873, lines averaging more than about
                    // 873 bytes leave fewer than TailLines lines.
                    long start = Math.Max(0L, length - TailBytes);
                    cut = start > 0;
                    stream.Seek(start, SeekOrigin.Begin);
                    // The buffer is sized from the length at open time. The loop handles short
                    // reads, and if the file shrinks the loop stops early so that only read bytes
                    // are decoded.
                    byte[] buffer = new byte[length - start];
                    int read = 0;
                    while (read < buffer.Length)
                    {
                        int n = stream.Read(buffer, read, buffer.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }
                    // This encoder does not throw on invalid bytes; they become replacement
                    // characters. That matters when the start offset splits a multi-byte
                    // character, which then lands in the dropped first line.
                    text = new UTF8Encoding(false, false).GetString(buffer, 0, read);
                }

                // Splitting on '\n' and trimming '\r' handles both LF and CRLF endings. Blank
                // lines are skipped and not counted.
                string[] split = text.Split('\n');
                int first = cut ? 1 : 0; // первая строка при чтении с середины файла неполная
                for (int i = first; i < split.Length; i++)
                {
                    string line = split[i].TrimEnd('\r');
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    lines.Add(line);
                }
                // Keeps the newest maxLines lines; for example, 1200 parsed lines leave the last
                // 300.
                if (lines.Count > maxLines)
                {
                    lines.RemoveRange(0, lines.Count - maxLines);
                }
                return lines;
            }
            catch (IOException)
            {
                // These errors return null, which means "unreadable" to ReadTail and ShowTail.
                // Other exception types propagate to the catch in BeginLoad.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
        }

        // ---------- копия для поддержки ----------

        /// <summary>
        /// Текст для поддержки: шапка с версией программы и системы, затем строки журнала,
        /// каждая пропущенная через <see cref="AppLogStream.SanitizeForWire"/>.
        /// </summary>
        private static string SupportText(List<string> tail)
        {
            // The capacity is only an initial guess: 300 lines give 300 * 96 + 256 = 29,056
            // characters.
            var text = new StringBuilder(tail.Count * 96 + 256);
            text.Append("Cydatra ").Append(AppSettings.AppVersion).Append("\r\n");
            text.Append("Windows ").Append(OsVersion()).Append("\r\n");
            // Local time with its offset, formatted with the invariant culture so the header does
            // not depend on the user's locale.
            text.Append("Журнал на ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture))
                .Append(", строк: ").Append(tail.Count.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");
            foreach (string line in tail)
            {
                // Each log line passes through SanitizeForWire on its own; the three header lines
                // are written as they are.
                text.Append(AppLogStream.SanitizeForWire(line)).Append("\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns "?" instead of failing the copy if reading the OS version throws.
        /// </summary>
        private static string OsVersion()
        {
            try
            {
                return Environment.OSVersion.Version.ToString() + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Copies the full, unshortened lines from _tail and does nothing when there are none. Only
        /// the exception type is logged on failure.
        /// </summary>
        private void CopyForSupport()
        {
            if (_tail == null || _tail.Count == 0)
            {
                return;
            }
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened;
                // the catch below turns that into the red message.
                Clipboard.SetText(SupportText(_tail));
                AppLog.Write("logs_view_copied lines=" + _tail.Count.ToString(CultureInfo.InvariantCulture));
                ShowResult("Скопировано строк: " + _tail.Count.ToString(CultureInfo.InvariantCulture)
                    + ". Ключи, ссылки, адреса и почта в копии скрыты — вставьте её в письмо поддержке.", Brand.Success);
            }
            catch (Exception ex)
            {
                AppLog.Write("logs_view_copy_fail " + ex.GetType().Name);
                ShowResult("Не удалось скопировать — буфер обмена занят другой программой. Попробуйте ещё раз.", Brand.Danger);
            }
        }

        /// <summary>
        /// The result line changes the header height, so the layout is redone.
        /// </summary>
        private void ShowResult(string text, Color color)
        {
            _result.ForeColor = color;
            _result.Text = text ?? string.Empty;
            LayoutContent();
        }

        // ---------- служебное ----------

        private void OnUi(MethodInvoker action)
        {
            // Skips the call when the form is disposed or has no handle. The catches cover the
            // race where the window closes between that check and BeginInvoke, so a late worker
            // does not throw.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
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

        /// <summary>
        /// The wheel goes to the scroll host when the cursor is over it and it used the delta;
        /// otherwise default handling runs.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// KeyPreview set in Build makes these keys reach the form even when a child control has
        /// focus. Escape closes the form and F5 rereads the log.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
            else if (e.KeyCode == Keys.F5)
            {
                e.SuppressKeyPress = true;
                BeginLoad();
            }
        }

        /// <summary>
        /// Draws a 1-pixel frame inside the Padding(1) border, because the form has no system
        /// border. Nothing is drawn when the form is hosted as a child.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// AutoSize is off because LayoutContent sets the sizes. UseMnemonic false shows '&amp;'
        /// literally instead of as an access key.
        /// </summary>
        private static Label Caption(string text, Rectangle bounds, Font font, Color fore)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false,
            };
        }

        /// <summary>
        /// Строки журнала моноширинным шрифтом, с переносом длинных строк.
        /// Вместо строк может стоять одна серая фраза (чтение, пусто, ошибка).
        /// </summary>
        private sealed class LogLinesView : Control
        {
            private const int LineGap = 2;
            /// <summary>
            /// The same flags are used for measuring in Arrange and for drawing in OnPaint, so
            /// measured heights match drawn text. NoPrefix keeps '&amp;' literal.
            /// </summary>
            private const TextFormatFlags Flags =
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

            /// <summary>
            /// One static font is shared by every instance of the view.
            /// </summary>
            private static readonly Font MonoFont = MakeMono();

            /// <summary>
            /// _lines, _tops and _heights are parallel: _tops[i] and _heights[i] describe
            /// _lines[i]. Arrange fills the last two.
            /// </summary>
            private readonly List<string> _lines = new List<string>();
            private readonly List<int> _tops = new List<int>();
            private readonly List<int> _heights = new List<int>();
            /// <summary>
            /// When non-null the view is in message mode and _lines is empty.
            /// </summary>
            private string _message;
            /// <summary>
            /// -1 forces Arrange to measure again. SetMessage and SetLines reset it.
            /// </summary>
            private int _arrangedWidth = -1;
            private int _height;

            public LogLinesView()
            {
                // The control paints itself entirely in OnPaint. Not being selectable keeps it out
                // of the focus order.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Color.White;
            }

            /// <summary>
            /// If "Consolas" is missing, the FontFamily constructor throws ArgumentException and
            /// the generic monospace family is used instead.
            /// </summary>
            private static Font MakeMono()
            {
                try
                {
                    using (FontFamily family = new FontFamily("Consolas"))
                    {
                        return new Font(family, 8.25f, FontStyle.Regular, GraphicsUnit.Point);
                    }
                }
                catch (ArgumentException)
                {
                    return new Font(FontFamily.GenericMonospace, 8.25f, FontStyle.Regular, GraphicsUnit.Point);
                }
            }

            public void SetMessage(string message)
            {
                _lines.Clear();
                _message = message;
                _arrangedWidth = -1;
                Invalidate();
            }

            /// <summary>
            /// Copies into its own list, so the caller's list is unchanged. A 2500-character line
            /// becomes its first 2000 characters plus " …". Tabs become single spaces.
            /// </summary>
            public void SetLines(List<string> lines, int maxChars)
            {
                _lines.Clear();
                _message = null;
                foreach (string line in lines)
                {
                    string shown = line ?? string.Empty;
                    if (shown.Length > maxChars)
                    {
                        shown = shown.Substring(0, maxChars) + " …";
                    }
                    _lines.Add(shown.Replace('\t', ' '));
                }
                _arrangedWidth = -1;
                Invalidate();
            }

            /// <summary>Раскладка по ширине; возвращает нужную высоту.</summary>
            public int Arrange(int width)
            {
                if (width <= 0)
                {
                    return 0;
                }
                if (width == _arrangedWidth)
                {
                    return _height;
                }
                _tops.Clear();
                _heights.Clear();
                if (_message != null)
                {
                    _height = ContentView.MeasureText(_message, Brand.FontSmall, width);
                }
                else
                {
                    int y = 0;
                    int single = MonoFont.Height;
                    foreach (string line in _lines)
                    {
                        int h = line.Length == 0
                            ? single
                            : Math.Max(single, TextRenderer.MeasureText(line, MonoFont, new Size(width, int.MaxValue), Flags).Height);
                        _tops.Add(y);
                        _heights.Add(h);
                        y += h + LineGap;
                    }
                    _height = Math.Max(0, y - LineGap);
                }
                _arrangedWidth = width;
                return _height;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                // Arranges again when the control's width differs from the last arranged width,
                // for example after a resize (ResizeRedraw repaints then).
                if (_arrangedWidth != Width)
                {
                    Arrange(Width);
                }
                if (_message != null)
                {
                    // The message fills the taller of the control and its measured height.
                    TextRenderer.DrawText(g, _message, Brand.FontSmall, new Rectangle(0, 0, Width, Math.Max(Height, _height)),
                        Brand.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
                    return;
                }
                // Only lines that meet the clip rectangle are drawn. Tops increase, so the loop
                // stops at the first line below it.
                Rectangle clip = e.ClipRectangle;
                for (int i = 0; i < _lines.Count && i < _tops.Count; i++)
                {
                    int top = _tops[i];
                    int height = _heights[i];
                    if (top > clip.Bottom)
                    {
                        break;
                    }
                    if (top + height < clip.Top)
                    {
                        continue;
                    }
                    // Высота с запасом на межстрочный зазор: иначе нижний ряд пикселей (подчёркивания) обрезается.
                    TextRenderer.DrawText(g, _lines[i], MonoFont, new Rectangle(0, top, Width, height + LineGap), Brand.Text, Flags);
                }
            }
        }
    }
}
