/*
 * Draws a support chat as a scrollable list of rows and turns clicks on it into events. SetItems
 * turns the message list into Row objects: day separators, centered notes, message bubbles and at
 * most one trailing unsent bubble. Relayout then calls Measure, which writes each row's rectangles
 * in whole-feed coordinates. OnPaint and the hit tests reuse those rectangles, each shifted up by
 * _scrollY. SetScroll and the scroll bar's ValueChanged handler keep _scrollY and the bar in step.
 * Mouse handlers map a point to a retry button, action button or photo and raise the matching
 * event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    // Лента диалога в стиле Telegram:
    // сообщения сгруппированы (подряд от одного автора в пределах 10 минут),
    // разделители дней, скруглённые пузыри, аватар оператора.
    internal sealed class ChatFeed : Control
    {
        /// <summary>
        /// One layout entry. IsDay marks a day separator, IsNote a centered note, and neither marks
        /// a message bubble. Measure and OnPaint branch on these flags in that order. All
        /// rectangles are in feed coordinates measured from the top of the whole content, so every
        /// paint and hit test subtracts _scrollY first.
        /// </summary>
        private sealed class Row
        {
            public bool IsDay;
            public DateTime DayValue;
            public bool IsNote;
            public bool Mine;
            public bool Failed;
            public bool First;      // первый пузырь в группе
            public bool Last;       // последний пузырь в группе
            public string Text;
            public string Time;
            public ChatAttachment[] Attachments;
            public ChatAction[] Actions;
            public ChatActionState[] ActionStates;
            /// <summary>
            /// Parallel to Actions and ActionStates: index k of each array describes the same
            /// button.
            /// </summary>
            public Rectangle[] ActionRects;
            /// <summary>
            /// Top of the row in feed coordinates, including the gap above the bubble. OnPaint uses
            /// Y and Height to skip rows outside the clip area.
            /// </summary>
            public int Y;
            /// <summary>
            /// Full vertical space of the row: the gap above, the operator caption, the bubble and
            /// any lines of action buttons.
            /// </summary>
            public int Height;
            public int NameHeight;  // подпись над первым пузырём оператора
            public Rectangle Bubble;
            public Rectangle TextRect;
            public Rectangle MetaRect; // время / подпись неотправленного
            public Rectangle Retry;    // кнопка повтора при ошибке отправки
            /// <summary>
            /// Parallel to Attachments; null when the row has no photos.
            /// </summary>
            public Rectangle[] AttachmentRects;

            public static Row Day(DateTime day)
            {
                // Day rows get empty Text and Time rather than null, matching the non-null string
                // convention of the other rows.
                return new Row { IsDay = true, DayValue = day, Text = string.Empty, Time = string.Empty };
            }

            public static Row Note(string text)
            {
                // A null note text becomes an empty string.
                return new Row { IsNote = true, Text = text ?? string.Empty, Time = string.Empty, First = true, Last = true };
            }
        }

        // Геометрия пустого приглашения: считается отдельно от отрисовки,
        // высоты текстов приходят снаружи.
        internal struct EmptyInviteLayout
        {
            /// <summary>
            /// DPI factor carried from layout to painting so the icon is drawn at the same scale.
            /// </summary>
            public float Factor;
            /// <summary>
            /// Horizontal center of the area left of the scroll bar.
            /// </summary>
            public int CenterX;
            /// <summary>
            /// Top edge of the accent circle.
            /// </summary>
            public int Top;
            /// <summary>
            /// Diameter of the accent circle.
            /// </summary>
            public int Circle;
            public Rectangle Title;
            public Rectangle Sub;
        }

        /// <summary>
        /// Gap between the feed edge and the bubbles.
        /// </summary>
        private const int SidePad = 6;              // боковой отступ ленты
        private const int TopPad = 2;
        private const int BottomPad = 10;
        /// <summary>
        /// Upper limit on bubble width before the padding is subtracted; narrow feeds use less.
        /// </summary>
        private const int MaxBubbleWidth = 460;
        private const int AvatarSize = 30;
        private const int AvatarGutter = 10;
        private const int BubblePadX = 14;
        private const int BubblePadTop = 10;
        private const int BubblePadBottom = 8;
        private const int RadiusOuter = 16;
        private const int RadiusInner = 6;
        /// <summary>
        /// Gap above the first bubble of a group; TightGap is used between bubbles inside a group.
        /// </summary>
        private const int GroupGap = 14;
        private const int TightGap = 3;
        private const int NameGap = 4;
        /// <summary>
        /// Besides the day pill height, this serves as the horizontal padding total in ActionWidth
        /// and as the height threshold in Bar.
        /// </summary>
        private const int DayPillHeight = 24;
        private const int DayGapTop = 16;
        private const int DayGapBottom = 6;
        /// <summary>
        /// Pixels scrolled per wheel notch of 120 units.
        /// </summary>
        private const int WheelStep = 54;
        private const int ImageGap = 6;
        private const int MaxImageHeight = 320;
        private const int ImageRadius = 10;
        private const int MinImageSide = 48;
        /// <summary>
        /// How close, in pixels, the view must be to the bottom to count as following the latest
        /// message.
        /// </summary>
        private const int NearBottomSlack = 48;
        /// <summary>
        /// Also used as the scroll bar's SmallChange, as the meta line height of an unsent bubble
        /// and as the amount MetaRect is narrowed by.
        /// </summary>
        private const int ActionHeight = 28;
        /// <summary>
        /// Also used as the feed's right margin in Measure, as the pill padding for day labels and
        /// as a skeleton bar height.
        /// </summary>
        private const int ActionPadX = 12;
        private const int ActionGap = 8;
        private const int ActionGapTop = 6;
        /// <summary>
        /// Extra width reserved on the left of an action button for its check or cross mark.
        /// </summary>
        private const int ActionBadgeSpace = 16;
        private const int NotePad = 10;
        /// <summary>
        /// Also gives half of the horizontal padding of the retry button.
        /// </summary>
        private const int NoteGap = 10;
        private const int NoteMaxWidth = 420;
        private const int RetryButtonHeight = 22;

        /// <summary>
        /// Used for both measuring and drawing wrapped text, so the measured heights match what is
        /// drawn.
        /// </summary>
        private const TextFormatFlags WrapFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        /// <summary>
        /// No WordBreak here: this measures the single-line width a text would take if nothing
        /// wrapped it.
        /// </summary>
        private const TextFormatFlags NaturalFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        /// <summary>
        /// Rebuilt by each SetItems call. The hover indices and hit tests refer to positions in
        /// this list.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly ThinScrollBar _bar;
        /// <summary>
        /// Total feed height from the last Measure, including TopPad and BottomPad.
        /// </summary>
        private int _contentHeight;
        /// <summary>
        /// Current scroll offset. SetScroll keeps it within 0 to _contentHeight minus the client
        /// height.
        /// </summary>
        private int _scrollY;
        /// <summary>
        /// When there are no rows, selects the loading skeleton instead of the empty invite.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Row index of the action button under the mouse; -1 when none. It is reset in SetItems
        /// because row indices change.
        /// </summary>
        private int _hoverActionRow = -1;
        private int _hoverActionIndex = -1;

        /// <summary>
        /// Called with the attachment Id each time a photo is painted. A null provider or a null
        /// result paints the grey placeholder glyph instead.
        /// </summary>
        public Func<string, Image> ImageProvider;

        /// <summary>
        /// Raised when the left mouse button is released over the retry button of the unsent
        /// bubble.
        /// </summary>
        public event EventHandler RetryRequested;
        /// <summary>
        /// Raised with the attachment Id when a photo is clicked and no retry or action button is
        /// under the pointer.
        /// </summary>
        public event Action<string> AttachmentClicked;
        /// <summary>
        /// Raised only for buttons whose state is Ready. Clicks on buttons in any other state are
        /// swallowed.
        /// </summary>
        public event Action<ChatAction> ActionClicked;

        public ChatFeed()
        {
            // Full user painting with double buffering, so scrolling repaints without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The bar stays hidden until Relayout finds the content taller than the control.
            _bar = new ThinScrollBar { Visible = false, SmallChange = ActionHeight, BackColor = Brand.Bg };
            // Dragging the bar scrolls the feed. When SetScroll itself moves the bar, this handler
            // writes back the same value, and SetScroll only assigns the bar when its value
            // differs, so the loop ends there.
            _bar.ValueChanged += delegate
            {
                _scrollY = _bar.Value;
                Invalidate();
            };
            Controls.Add(_bar);
        }

        public bool IsNearBottom
        {
            // Distance from the current offset to the maximum offset. Example: content 1000,
            // client 600, so max 400; at _scrollY 360 the distance is 40, which is at most 48, so
            // this is true.
            get { return Math.Max(0, _contentHeight - ClientSize.Height) - _scrollY <= NearBottomSlack; }
        }

        public void SetItems(IList<ChatMessage> messages, string failedText, int failedPhotos, bool loading)
        {
            // Without a state callback every action button is shown as Ready.
            SetItems(messages, failedText, failedPhotos, loading, null);
        }

        public void SetItems(IList<ChatMessage> messages, string failedText, int failedPhotos,
            bool loading, Func<ChatAction, ChatActionState> actionState)
        {
            _loading = loading;
            _rows.Clear();
            _hoverActionRow = -1;
            _hoverActionIndex = -1;
            // MinValue marks that no day has been seen yet, so the first message always gets a
            // separator.
            DateTime lastDay = DateTime.MinValue;
            int count = messages == null ? 0 : messages.Count;
            for (int i = 0; i < count; i++)
            {
                ChatMessage m = messages[i];
                // A message without a timestamp is placed at the current time, so it falls under
                // today's separator.
                DateTime local = ToLocal(m.TsUtc);
                DateTime d = local.Date;
                if (lastDay == DateTime.MinValue || d != lastDay)
                {
                    _rows.Add(Row.Day(d));
                    lastDay = d;
                }
                // Notes get no grouping, time or buttons. Because SameGroupRow rejects notes, a
                // note also breaks the group of the messages around it.
                if (m.LocalNote)
                {
                    _rows.Add(Row.Note(m.Text ?? string.Empty));
                    continue;
                }
                // First and Last come from the neighbouring messages. Example: three messages from
                // the operator at 10:00, 10:04 and 10:20 give First/Last of true/false, false/true
                // and true/true.
                ChatMessage prev = i == 0 ? null : messages[i - 1];
                ChatMessage next = i == count - 1 ? null : messages[i + 1];
                var row = new Row
                {
                    Mine = m.FromUser,
                    Text = m.Text ?? string.Empty,
                    Attachments = m.HasAttachments ? m.Attachments.ToArray() : null,
                    Time = HasTimestamp(m.TsUtc)
                        ? local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                        : string.Empty,
                    First = prev == null || !SameGroupRow(prev, m),
                    Last = next == null || !SameGroupRow(m, next),
                };
                // Кнопки вешаются только входящему сообщению. Состояние
                // даёт actionState, без него кнопка готова к нажатию.
                if (!m.FromUser && m.HasActions)
                {
                    // The states are read once, here. A later state change shows only after
                    // another SetItems call.
                    row.Actions = m.Actions.ToArray();
                    row.ActionStates = new ChatActionState[row.Actions.Length];
                    for (int k = 0; k < row.Actions.Length; k++)
                        row.ActionStates[k] = actionState == null ? ChatActionState.Ready : actionState(row.Actions[k]);
                }
                _rows.Add(row);
            }
            // The unsent bubble is always placed after every message, on the user's side, as a
            // one-bubble group with no time. Example: failedText "hi" and failedPhotos 2 give the
            // text "hi" followed by a photo count line of 2.
            if (failedPhotos > 0 || !string.IsNullOrEmpty(failedText))
            {
                string text = failedText ?? string.Empty;
                if (failedPhotos > 0)
                {
                    string photos = "Фото: " + failedPhotos.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    text = text.Length > 0 ? text + "\n" + photos : photos;
                }
                _rows.Add(new Row { Mine = true, Failed = true, First = true, Last = true, Text = text, Time = string.Empty });
            }
            // Geometry has to be recomputed because every row object is new.
            Relayout();
        }

        public void ScrollToBottom()
        {
            // The largest valid offset puts the last row at the bottom edge; SetScroll also clamps
            // it.
            SetScroll(Math.Max(0, _contentHeight - ClientSize.Height));
        }

        // Прокрутка колесом: false, если лента целиком помещается
        // и прокручивать нечего.
        public bool ScrollByWheel(int delta)
        {
            if (_contentHeight <= ClientSize.Height)
                return false;
            int lines = delta / 120;
            if (lines == 0)
                lines = delta > 0 ? 1 : -1;
            SetScroll(_scrollY - lines * WheelStep);
            return true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Checked before Relayout, because the new width changes the content height and so the
            // bottom position.
            bool near = IsNearBottom;
            Relayout();
            if (near)
                ScrollToBottom();
        }

        /// <summary>
        /// Measures in two passes. First at the full width; if the content is taller than the
        /// control, it measures again with the bar's width taken off, but never below 120 px, so
        /// the bubbles do not sit under the bar.
        /// </summary>
        private void Relayout()
        {
            // With a zero-size control nothing is measured, and the rows keep their previous
            // geometry.
            if (Width <= 0 || Height <= 0) return;
            int width = Width;
            int contentHeight = Measure(width);
            bool needBar = contentHeight > Height;
            if (needBar)
            {
                width = Math.Max(120, Width - _bar.Width);
                contentHeight = Measure(width);
            }
            _contentHeight = contentHeight;
            _bar.Bounds = new Rectangle(Width - _bar.Width, 0, _bar.Width, Height);
            _bar.Visible = needBar;
            if (needBar)
            {
                _bar.LargeChange = Math.Max(1, Height);
                _bar.Maximum = Math.Max(0, _contentHeight - 1);
            }
            // Clamps the old offset to the new content height, for example after the feed got
            // shorter.
            SetScroll(_scrollY);
            Invalidate();
        }

        private void SetScroll(int value)
        {
            // Clamps to 0..max, where max is 0 when everything fits.
            int max = Math.Max(0, _contentHeight - ClientSize.Height);
            if (value < 0) value = 0;
            if (value > max) value = max;
            _scrollY = value;
            // The bar is only updated while it is shown.
            if (_bar.Visible && _bar.Value != value)
                _bar.Value = value;
            Invalidate();
        }

        /// <summary>
        /// Walks the rows in order, adding each row's height to y from TopPad, and writes the final
        /// rectangles into every row. Returns the total content height plus BottomPad. A day row
        /// always takes 16 + 24 + 6 = 46 px.
        /// </summary>
        private int Measure(int width)
        {
            int y = TopPad;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.IsDay)
                {
                    row.Y = y;
                    row.Height = DayGapTop + DayPillHeight + DayGapBottom;
                    y += row.Height;
                    continue;
                }
                if (row.IsNote)
                {
                    // Note width is min(420, max(120, width - 12)). Example: width 300 gives a 288
                    // px note with a 268 px text area, centered horizontally.
                    int noteWidth = Math.Min(NoteMaxWidth, Math.Max(120, width - ActionPadX));
                    int innerWidth = Math.Max(40, noteWidth - NotePad * 2);
                    int noteTextHeight = TextRenderer.MeasureText(
                        row.Text, Brand.FontSmall, new Size(innerWidth, 4000),
                        WrapFlags).Height;
                    int noteHeight = noteTextHeight + NotePad * 2;
                    row.Y = y;
                    row.Bubble = new Rectangle((width - noteWidth) / 2, y + NoteGap, noteWidth, noteHeight);
                    row.TextRect = new Rectangle(row.Bubble.X + NotePad, row.Bubble.Y + NotePad, innerWidth, noteTextHeight);
                    row.Height = NoteGap + noteHeight;
                    y += row.Height;
                    continue;
                }
                int top = row.First ? GroupGap : TightGap;
                // Only the first bubble of an incoming group gets room above it for the operator
                // caption: the caption height plus 4.
                int nameHeight = !row.Mine && row.First
                    ? TextRenderer.MeasureText("Поддержка Cydatra", Brand.FontSmallBold).Height + NameGap
                    : 0;
                // Incoming bubbles leave 30 + 10 px on the left for the avatar.
                int leftGutter = row.Mine ? 0 : AvatarSize + AvatarGutter;
                // Example: width 600, incoming message: 600 - 12 - 40 = 548 usable, bubble at most
                // 460, text at most 432.
                int usableWidth = Math.Max(120, width - ActionPadX - leftGutter);
                int maxBubble = Math.Min(MaxBubbleWidth, usableWidth);
                int innerMax = Math.Max(60, maxBubble - BubblePadX * 2);
                // The single-line width lets short texts shrink the bubble to fit. The height is
                // then measured again, wrapped at the chosen width.
                Size naturalText = TextRenderer.MeasureText(
                    row.Text, Brand.FontBody,
                    new Size(4000, 4000), NaturalFlags);
                int textWidth = Math.Min(naturalText.Width, innerMax);
                // Keeps the wrapped measurement box at least 1 px wide, for example for empty
                // text.
                if (textWidth < 1)
                    textWidth = 1;
                int textHeight = TextRenderer.MeasureText(
                    row.Text, Brand.FontBody, new Size(textWidth, 4000),
                    WrapFlags).Height;
                bool photoBubble = row.Attachments != null && row.Attachments.Length > 0;
                // A photo-only message takes no text space, so the bubble holds just the photos
                // and the meta line.
                if (photoBubble && row.Text.Length == 0)
                {
                    textWidth = 0;
                    textHeight = 0;
                }
                int photosHeight = 0;
                int photoMaxWidth = 0;
                if (photoBubble)
                {
                    row.AttachmentRects = new Rectangle[row.Attachments.Length];
                    for (int k = 0; k < row.Attachments.Length; k++)
                    {
                        // Each photo is sized against the text width limit. It is stored at origin
                        // 0,0 and moved into place once the bubble's left edge is known.
                        Size box = ImageBoxSize(row.Attachments[k], innerMax);
                        row.AttachmentRects[k] = new Rectangle(0, 0, box.Width, box.Height);
                        photoMaxWidth = Math.Max(photoMaxWidth, box.Width);
                        if (k > 0)
                            photosHeight += ImageGap;
                        photosHeight += box.Height;
                    }
                    // Puts one extra gap between the last photo and the text below it.
                    if (textHeight > 0)
                        photosHeight += ImageGap;
                }
                else
                    row.AttachmentRects = null;
                int metaWidth = 0;
                int metaRowHeight = 0;
                // An unsent bubble reserves a 28 px line for the unsent label, an 8 px gap and the
                // retry button. Other bubbles show the time only as the last bubble of a group;
                // otherwise there is no meta line.
                if (row.Failed)
                {
                    metaWidth = TextWidth("Не отправлено", Brand.FontCaption) + 8 + RetryButtonWidth();
                    metaRowHeight = ActionHeight;
                }
                else if (row.Last && row.Time.Length > 0)
                {
                    metaWidth = TextWidth(row.Time, Brand.FontCaption);
                    metaRowHeight = TextRenderer.MeasureText(row.Time, Brand.FontCaption).Height + 4;
                }
                // The widest of text, meta line and photos, plus 14 px padding on each side.
                int bubbleWidth = BubblePadX * 2 + Math.Max(Math.Max(textWidth, metaWidth), photoMaxWidth);
                int bubbleHeight = BubblePadTop + photosHeight + textHeight + metaRowHeight + BubblePadBottom;
                // The user's bubbles hug the right edge and incoming ones follow the avatar
                // gutter. A bubble wider than the space is pinned at SidePad.
                int bubbleLeft = row.Mine ? width - SidePad - bubbleWidth : SidePad + leftGutter;
                if (bubbleLeft < SidePad)
                    bubbleLeft = SidePad;
                int top2 = y + top + nameHeight;
                row.Y = y;
                row.NameHeight = nameHeight;
                row.Bubble = new Rectangle(bubbleLeft, top2, bubbleWidth, bubbleHeight);
                // Stacks the photos from the top of the bubble, each followed by ImageGap.
                if (row.AttachmentRects != null)
                {
                    int photoY = top2 + BubblePadTop;
                    for (int k = 0; k < row.AttachmentRects.Length; k++)
                    {
                        Rectangle box = row.AttachmentRects[k];
                        row.AttachmentRects[k] = new Rectangle(bubbleLeft + BubblePadX, photoY, box.Width, box.Height);
                        photoY += box.Height + ImageGap;
                    }
                }
                row.TextRect = new Rectangle(bubbleLeft + BubblePadX,
                    top2 + BubblePadTop + photosHeight, textWidth, textHeight);
                // The meta line starts 4 px below the text. When a bubble has no meta line its
                // height is 0, and PaintMessage stops before drawing meta content.
                row.MetaRect = new Rectangle(bubbleLeft + BubblePadX, row.TextRect.Bottom + 4,
                    bubbleWidth - ActionHeight, Math.Max(0, metaRowHeight - 4));
                // The retry button sits at the right end of the meta line.
                row.Retry = row.Failed
                    ? new Rectangle(row.MetaRect.Right - RetryButtonWidth(), row.MetaRect.Y,
                        RetryButtonWidth(), RetryButtonHeight)
                    : Rectangle.Empty;
                row.Height = top + nameHeight + bubbleHeight;
                // Кнопки действий — строками под пузырём, с переносом
                // по рабочей ширине ленты; их высота входит в высоту строки.
                if (row.Actions != null && row.Actions.Length > 0)
                {
                    // Buttons flow left to right from the bubble's left edge. A button starts a
                    // new line when it would pass the right edge of the usable width. The first
                    // button on a line never wraps, even if it is too wide.
                    row.ActionRects = new Rectangle[row.Actions.Length];
                    int bubbleLeft2 = row.Bubble.X;
                    int textRight = SidePad + leftGutter + usableWidth;
                    int actionX = bubbleLeft2;
                    int rowTop = row.Bubble.Bottom + ActionGapTop;
                    for (int k = 0; k < row.Actions.Length; k++)
                    {
                        int apply = ActionWidth(row.Actions[k], row.ActionStates[k]);
                        if (actionX > bubbleLeft2 && actionX + apply > textRight)
                        {
                            actionX = bubbleLeft2;
                            rowTop += ActionHeight + ActionGap;
                        }
                        row.ActionRects[k] = new Rectangle(actionX, rowTop, apply, ActionHeight);
                        actionX += apply + ActionGap;
                    }
                    // Adds everything below the bubble. Example: one line of buttons starts 6 px
                    // below the bubble, so the row grows by 6 + 28 = 34 px.
                    row.Height += (rowTop + ActionHeight) - row.Bubble.Bottom;
                }
                else
                    row.ActionRects = null;
                y += row.Height;
            }
            return y + BottomPad;
        }

        // Ширина кнопки действия: подпись + рамка (+ значок состояния).
        private static int ActionWidth(ChatAction action, ChatActionState state)
        {
            string label = ActionLabel(action, state);
            int badge = state == ChatActionState.Done || state == ChatActionState.Unavailable || state == ChatActionState.Failed
                ? ActionBadgeSpace : 0;
            return TextWidth(label, Brand.FontSmallBold) + DayPillHeight + badge;
        }

        // Подпись кнопки: своя или код по умолчанию.
        private static string ActionLabel(ChatAction action, ChatActionState state)
        {
            string label = action == null || string.IsNullOrEmpty(action.Label)
                ? ChatActions.DefaultLabel(action == null ? ChatActionKind.GetCustomPrice : action.Kind) : action.Label;
            return state == ChatActionState.Busy ? label + "…" : label;
        }

        // Кнопка «Повторить» в строке неотправленного сообщения: подпись + отступы.
        private static int RetryButtonWidth()
        {
            // Label width plus 10 px on each side.
            return TextWidth("Повторить", Brand.FontSmallBold) + NoteGap * 2;
        }

        // Размер фото-блока пузыря: пропорции ограничены 0.3..4
        private static Size ImageBoxSize(ChatAttachment attachment, int maxWidth)
        {
            double ratio = attachment != null && attachment.Width > 0 && attachment.Height > 0
                ? (double)attachment.Width / attachment.Height : 4.0 / 3.0;
            if (ratio < 0.3) ratio = 0.3;
            if (ratio > 4.0) ratio = 4.0;
            int width = Math.Max(MinImageSide, maxWidth);
            int height = (int)Math.Round(width / ratio);
            if (height > MaxImageHeight)
            {
                height = MaxImageHeight;
                width = (int)Math.Round(height * ratio);
                if (width > maxWidth)
                    width = maxWidth;
            }
            return new Size(Math.Max(MinImageSide, width), Math.Max(MinImageSide, height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // With no rows, the placeholder depends on whether loading is under way.
            if (_rows.Count == 0)
            {
                if (_loading)
                    PaintSkeleton(g);
                else
                    PaintEmpty(g);
                return;
            }
            // Converts the clip area to feed coordinates. Example: clip 0..200 at _scrollY 500
            // paints only rows that touch 500..700.
            int lo = e.ClipRectangle.Top + _scrollY;
            int hi = e.ClipRectangle.Bottom + _scrollY;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                if (row.Y + row.Height < lo || row.Y > hi)
                    continue;
                if (row.IsDay)
                    PaintDay(g, row);
                else if (row.IsNote)
                    PaintNote(g, row);
                else
                {
                    PaintMessage(g, row);
                    if (row.ActionRects != null)
                        PaintActions(g, row, i);
                }
            }
        }

        // Системная заметка по центру ленты.
        private void PaintNote(Graphics g, Row row)
        {
            Rectangle b = row.Bubble;
            b.Offset(0, -_scrollY);
            RectangleF rr = new RectangleF(b.X + 0.5f, b.Y + 0.5f, b.Width - 1, b.Height - 1);
            Brand.FillRounded(g, rr, 10f, Brand.Neutral);
            Brand.StrokeRounded(g, rr, 10f, Brand.Border, 1);
            Rectangle t = row.TextRect;
            t.Offset(0, -_scrollY);
            TextRenderer.DrawText(g, row.Text, Brand.FontSmall, t, Brand.TextMuted,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Colours each button by its state. The hover fill applies only to Ready buttons, which
        /// use the default branch. In the Done, Failed and Unavailable states, a check or cross
        /// mark is drawn on the left and the label is shifted right by ActionBadgeSpace.
        /// </summary>
        private void PaintActions(Graphics g, Row row, int rowIndex)
        {
            for (int k = 0; k < row.ActionRects.Length; k++)
            {
                Rectangle r = row.ActionRects[k];
                r.Offset(0, -_scrollY);
                ChatActionState state = row.ActionStates[k];
                bool hover = rowIndex == _hoverActionRow && k == _hoverActionIndex;
                Color fill, stroke, textColor;
                switch (state)
                {
                    case ChatActionState.Done:
                        fill = Brand.SuccessSoft;
                        stroke = Brand.Alpha(Brand.Success, 90);
                        textColor = Brand.Success;
                        break;
                    case ChatActionState.Failed:
                        fill = Brand.DangerSoft;
                        stroke = Brand.Alpha(Brand.Danger, 90);
                        textColor = Brand.Danger;
                        break;
                    case ChatActionState.Unavailable:
                        fill = Brand.Neutral;
                        stroke = Brand.Border;
                        textColor = Brand.TextMuted;
                        break;
                    case ChatActionState.Busy:
                        fill = Brand.AccentSoft;
                        stroke = Brand.Alpha(Brand.Accent, 80);
                        textColor = Brand.Accent;
                        break;
                    case ChatActionState.Disabled:
                        fill = Brand.Neutral;
                        stroke = Brand.Border;
                        textColor = Brand.TextFaint;
                        break;
                    default:
                        fill = hover ? Brand.AccentSoft : Brand.Surface;
                        stroke = Brand.Alpha(Brand.Accent, 140);
                        textColor = Brand.Accent;
                        break;
                }
                RectangleF rr = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
                Brand.FillRounded(g, rr, 10f, fill);
                Brand.StrokeRounded(g, rr, 10f, stroke, 1);
                Rectangle textRect = r;
                if (state == ChatActionState.Done || state == ChatActionState.Unavailable || state == ChatActionState.Failed)
                {
                    Rectangle badge = new Rectangle(r.X + ActionPadX - 2,
                        r.Y + (r.Height - 14) / 2, 14, 14);
                    using (Pen pen = new Pen(textColor, 1.6f))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        if (state == ChatActionState.Done)
                        {
                            g.DrawLines(pen, new PointF[] {
                                new PointF(badge.X + 2.5f, badge.Y + 7.5f),
                                new PointF(badge.X + 5.5f, badge.Y + 10.5f),
                                new PointF(badge.X + 11.5f, badge.Y + 3.5f) });
                        }
                        else
                        {
                            g.DrawLine(pen, badge.X + 3.5f, badge.Y + 3.5f, badge.Right - 3.5f, badge.Bottom - 3.5f);
                            g.DrawLine(pen, badge.Right - 3.5f, badge.Y + 3.5f, badge.X + 3.5f, badge.Bottom - 3.5f);
                        }
                    }
                    textRect = new Rectangle(r.X + ActionBadgeSpace, r.Y, r.Width - ActionBadgeSpace, r.Height);
                }
                TextRenderer.DrawText(g, ActionLabel(row.Actions[k], state), Brand.FontSmallBold, textRect, textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// The pill is centered in the width left of the scroll bar, below the DayGapTop gap.
        /// </summary>
        private void PaintDay(Graphics g, Row row)
        {
            string label = DayLabel(row.DayValue);
            Size pill = Brand.PillSize(label, Brand.FontSmallBold, DayPillHeight, ActionPadX, false);
            Rectangle r = new Rectangle((Width - ReservedRight() - pill.Width) / 2, row.Y + DayGapTop - _scrollY, pill.Width, DayPillHeight);
            Brand.DrawPill(g, r, label, Brand.FontSmallBold,
                Brand.Neutral, Brand.TextMuted, false);
        }

        // Полоса прокрутки занимает правый край; пилюля дат и пустое
        // состояние центруются по оставшейся ширине.
        private int ReservedRight()
        {
            return _bar.Visible ? _bar.Width : 0;
        }

        /// <summary>
        /// Failed bubbles are drawn soft red, the user's bubbles in solid accent with white text,
        /// and incoming bubbles on the surface colour with a border.
        /// </summary>
        private void PaintMessage(Graphics g, Row row)
        {
            Rectangle r = row.Bubble;
            r.Offset(0, -_scrollY);
            Color fill, stroke, textColor, metaColor;
            if (row.Failed)
            {
                fill = Brand.DangerSoft;
                stroke = Brand.Alpha(Brand.Danger, 90);
                textColor = Brand.Text;
                metaColor = Brand.Danger;
            }
            else if (row.Mine)
            {
                fill = Brand.Accent;
                stroke = Color.Empty;
                textColor = Color.White;
                metaColor = Color.FromArgb(200, 255, 255, 255);
            }
            else
            {
                fill = Brand.Surface;
                stroke = Brand.Border;
                textColor = Brand.Text;
                metaColor = Brand.TextSubtle;
            }
            // Углы со стороны автора внутри группы сомкнуты,
            // у крайних пузырей группы — полной величины.
            int tl = row.Mine || row.First ? RadiusOuter : RadiusInner;
            int tr = !row.Mine || row.First ? RadiusOuter : RadiusInner;
            int br = !row.Mine || row.Last ? RadiusOuter : RadiusInner;
            int bl = row.Mine || row.Last ? RadiusOuter : RadiusInner;
            using (GraphicsPath path = BubblePath(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), tl, tr, br, bl))
            {
                using (SolidBrush sb = new SolidBrush(fill))
                    g.FillPath(sb, path);
                // The user's bubbles have Color.Empty as stroke, so they are drawn without an
                // outline.
                if (stroke != Color.Empty)
                    using (Pen pen = new Pen(stroke, 1f))
                        g.DrawPath(pen, path);
            }
            // The avatar is aligned with the top of the bubble. The caption fills the NameHeight
            // band above the bubble, minus the 4 px gap, and is at least 80 px wide.
            if (!row.Mine && row.First)
            {
                Rectangle ar = new Rectangle(SidePad, r.Y, AvatarSize, AvatarSize);
                PaintAvatar(g, ar);
                Rectangle rr = new Rectangle(r.X + 2, r.Y - row.NameHeight, Math.Max(80, r.Width), row.NameHeight - 4);
                TextRenderer.DrawText(g, "Поддержка Cydatra", Brand.FontSmallBold, rr,
                    Brand.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (row.AttachmentRects != null)
                for (int i = 0; i < row.AttachmentRects.Length; i++)
                {
                    Rectangle box = row.AttachmentRects[i];
                    box.Offset(0, -_scrollY);
                    PaintAttachment(g, row.Attachments[i], box);
                }
            Rectangle t = row.TextRect;
            t.Offset(0, -_scrollY);
            if (row.Text.Length > 0)
                TextRenderer.DrawText(g, row.Text, Brand.FontBody, t, textColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // No meta line was reserved, so there is no time or retry control to draw.
            if (row.MetaRect.Height <= 0) return;
            Rectangle m = row.MetaRect;
            m.Offset(0, -_scrollY);
            if (row.Failed)
            {
                TextRenderer.DrawText(g, "Не отправлено", Brand.FontCaption, m, metaColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                Rectangle rb = row.Retry;
                rb.Offset(0, -_scrollY);
                RectangleF rr = new RectangleF(rb.X + 0.5f, rb.Y + 0.5f, rb.Width - 1, rb.Height - 1);
                Brand.FillRounded(g, rr, 8f, Brand.Surface);
                Brand.StrokeRounded(g, rr, 8f, Brand.Alpha(Brand.Danger, 120), 1);
                TextRenderer.DrawText(g, "Повторить", Brand.FontSmallBold, rb, Brand.Danger,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                TextRenderer.DrawText(g, row.Time, Brand.FontCaption, m, metaColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Clips to a rounded rectangle while drawing the image and restores the Graphics state
        /// afterwards, so the clip and interpolation mode do not affect later drawing. The image is
        /// not disposed here.
        /// </summary>
        private void PaintAttachment(Graphics g, ChatAttachment attachment, Rectangle box)
        {
            RectangleF rr = new RectangleF(box.X, box.Y, box.Width, box.Height);
            Func<string, Image> provider = ImageProvider;
            Image image = provider != null && attachment != null ? provider(attachment.Id) : null;
            using (GraphicsPath path = BubblePath(rr, ImageRadius, ImageRadius, ImageRadius, ImageRadius))
            {
                if (image != null)
                {
                    GraphicsState state = g.Save();
                    g.SetClip(path);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, box);
                    g.Restore(state);
                    using (Pen pen = new Pen(Brand.Alpha(Brand.BorderStrong, 110), 1f))
                        g.DrawPath(pen, path);
                }
                else
                {
                    using (SolidBrush fill = new SolidBrush(Brand.Track))
                        g.FillPath(fill, path);
                    PaintPhotoGlyph(g, box);
                }
            }
        }

        // Обобщённый глиф «фото» серым по центру блока
        private static void PaintPhotoGlyph(Graphics g, Rectangle box)
        {
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;
            float x = cx - 15;
            float y = cy - 12;
            using (Pen pen = new Pen(Brand.TextFaint, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawRectangle(pen, x, y, 30, 24);
                g.DrawEllipse(pen, x + 5, y + 4, 5, 5);
                g.DrawLines(pen, new PointF[] {
                    new PointF(x + 3, y + 24 - 4), new PointF(x + 11, y + 10), new PointF(x + 17, y + 24 - 7),
                    new PointF(x + 22, y + 13), new PointF(x + 30 - 3, y + 24 - 4) });
            }
        }

        /// <summary>
        /// Draws a soft accent circle holding an arc and two small bars.
        /// </summary>
        private static void PaintAvatar(Graphics g, Rectangle r)
        {
            using (SolidBrush bg = new SolidBrush(Brand.AccentSoft))
                g.FillEllipse(bg, r);
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            using (Pen pen = new Pen(Brand.Accent, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawArc(pen, cx - 7, cy - 7, 14, 13, 180, 180);
            }
            using (SolidBrush fill = new SolidBrush(Brand.Accent))
            {
                g.FillRectangle(fill, cx - 8.6f, cy - 1.5f, 3.2f, 6.5f);
                g.FillRectangle(fill, cx + 5.4f, cy - 1.5f, 3.2f, 6.5f);
            }
        }

        // Скелет ленты на время загрузки: аватар, входящие заготовки и одна исходящая.
        private void PaintSkeleton(Graphics g)
        {
            Color track = Brand.Track;
            using (SolidBrush fill = new SolidBrush(track))
                g.FillEllipse(fill, SidePad, 18, AvatarSize, AvatarSize);
            int text = SidePad + AvatarSize + AvatarGutter;
            Bar(g, track, text, 18, 130, ActionPadX);
            Bar(g, track, text, 38, Math.Min(280, Width - text - 40), 52);
            Bar(g, track, text, 94, Math.Min(200, Width - text - 40), 36);
            int out1 = Math.Min(220, Width - ActionPadX);
            Bar(g, track, Width - ReservedRight() - SidePad - out1, 148, out1, 42);
        }

        private static void Bar(Graphics g, Color color, int x, int y, int w, int h)
        {
            if (w <= 0) return;
            // Bars at least 24 px tall get the outer bubble radius; thinner ones get the inner
            // radius.
            Brand.FillRounded(g, new RectangleF(x, y, w, h), h >= DayPillHeight ? RadiusOuter : RadiusInner, color);
        }

        // Геометрия пустого приглашения — общая для
        // раскладки элементов и для отрисовки.
        internal static EmptyInviteLayout LayoutEmpty(int width, int height, int reservedRight, float factor, int titleHeight, Func<int, int> subHeightFor)
        {
            Func<int, int> Px = value => Dpi.Scale(value, factor);
            // The text column is at most Px(340) wide, keeps Px(6) clear on each side and is never
            // narrower than 1.
            int workWidth = Math.Max(1, Math.Min(Px(340), width - reservedRight - 2 * Px(6)));
            var layout = new EmptyInviteLayout
            {
                Factor = factor,
                CenterX = (width - reservedRight) / 2,
                Top = height / 2 - Px(60),
                Circle = Px(52),
            };
            int titleTop = layout.Top + layout.Circle + Px(16);
            layout.Title = new Rectangle(layout.CenterX - workWidth / 2, titleTop, workWidth, titleHeight);
            int titleBottom = layout.Title.Bottom + Px(4);
            int subHeight = subHeightFor(workWidth);
            layout.Sub = new Rectangle(layout.CenterX - workWidth / 2, titleBottom, workWidth, Math.Max(0, subHeight));
            return layout;
        }

        // Пустое состояние ленты: приглашение без фоновой карточки. Мягкий акцентный
        // круг, пиктограмма чата и два коротких текста.
        internal const string EmptyTitle = "Чем помочь?";
        internal const string EmptyText = "Опишите проблему своими словами — оператор ответит прямо здесь";

        /// <summary>
        /// Measures the title on one line and the subtitle wrapped, gets the shared geometry, then
        /// draws the circle, an outlined bubble with a tail, and both texts. The icon sizes are
        /// multiplied by the DPI factor.
        /// </summary>
        private void PaintEmpty(Graphics g)
        {
            TextFormatFlags centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            float factor = Dpi.Factor(this);
            int rightReserve = ReservedRight();
            EmptyInviteLayout layout = LayoutEmpty(Width, Height, rightReserve, factor,
                TextRenderer.MeasureText(g, EmptyTitle, Brand.FontTitle,
                            new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height,
                        width => TextRenderer.MeasureText(g, EmptyText, Brand.FontBody, new Size(width, int.MaxValue),
                        WrapFlags).Height);
            float factorF = layout.Factor;
            float cx = layout.CenterX;
            float top = layout.Top;
            using (SolidBrush fill = new SolidBrush(Brand.AccentSoft))
                g.FillEllipse(fill, cx - layout.Circle / 2f, top, layout.Circle, layout.Circle);
            using (Pen pen = new Pen(Brand.Accent, 1.8f * factorF))
                using (GraphicsPath bubble = BubblePath(
                    new RectangleF(cx - 11 * factorF, top + 17 * factorF, 22 * factorF, 16 * factorF),
                    RadiusInner * factorF, RadiusInner * factorF, RadiusInner * factorF, RadiusInner * factorF))
                    g.DrawPath(pen, bubble);
            using (SolidBrush fill = new SolidBrush(Brand.Accent))
                g.FillPolygon(fill, new PointF[] {
                    new PointF(cx - 4 * factorF, top + 31 * factorF),
                    new PointF(cx - 4 * factorF, top + 38 * factorF),
                    new PointF(cx + 4 * factorF, top + 31 * factorF) });
            TextRenderer.DrawText(g, EmptyTitle, Brand.FontTitle, layout.Title, Brand.Text, centered);
            TextRenderer.DrawText(g, EmptyText, Brand.FontBody, layout.Sub, Brand.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hoverRow;
            int hoverAction;
            ChatAction hit = HitAction(e.Location, out hoverRow, out hoverAction);
            // Repaints only when the hovered button changes, not on every mouse move.
            if (hoverRow != _hoverActionRow || hoverAction != _hoverActionIndex)
            {
                _hoverActionRow = hoverRow;
                _hoverActionIndex = hoverAction;
                Invalidate();
            }
            // The hand cursor shows over the retry button, a photo or a Ready action button.
            Cursor = HitRetry(e.Location) || HitAttachment(e.Location) != null
                || (hit != null && _rows[hoverRow].ActionStates[hoverAction] == ChatActionState.Ready)
                ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            // Leaving the control drops any hover highlight.
            if (_hoverActionRow >= 0)
            {
                _hoverActionRow = -1;
                _hoverActionIndex = -1;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The order of checks decides clicks on overlapping areas: retry first, then action
            // buttons, then photos. A click on a button that is not Ready ends here without
            // raising any event.
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (HitRetry(e.Location))
            {
                RetryRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            int row;
            int action;
            ChatAction hit = HitAction(e.Location, out row, out action);
            if (hit != null)
            {
                if (_rows[row].ActionStates[action] == ChatActionState.Ready)
                    ActionClicked?.Invoke(hit);
                return;
            }
            string id = HitAttachment(e.Location);
            if (id != null)
                AttachmentClicked?.Invoke(id);
        }

        /// <summary>
        /// Searches from the end for the last unsent row and tests only that one. SetItems adds at
        /// most one such row, placed last.
        /// </summary>
        private bool HitRetry(Point p)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (!row.Failed) continue;
                Rectangle r = row.Retry;
                r.Offset(0, -_scrollY);
                return r.Contains(p);
            }
            return false;
        }

        /// <summary>
        /// Searches rows from the last one up. On a miss both indices come back as -1 and the
        /// result is null.
        /// </summary>
        private ChatAction HitAction(Point p, out int rowIndex, out int actionIndex)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.ActionRects == null) continue;
                for (int k = 0; k < row.ActionRects.Length; k++)
                {
                    Rectangle r = row.ActionRects[k];
                    r.Offset(0, -_scrollY);
                    if (r.Contains(p))
                    {
                        rowIndex = i;
                        actionIndex = k;
                        return row.Actions[k];
                    }
                }
            }
            rowIndex = -1;
            actionIndex = -1;
            return null;
        }

        /// <summary>
        /// Returns the Id of the photo under the point, or null.
        /// </summary>
        private string HitAttachment(Point p)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.AttachmentRects == null) continue;
                for (int k = 0; k < row.AttachmentRects.Length; k++)
                {
                    Rectangle r = row.AttachmentRects[k];
                    r.Offset(0, -_scrollY);
                    if (r.Contains(p))
                        return row.Attachments[k].Id;
                }
            }
            return null;
        }

        private static bool SameGroupRow(ChatMessage a, ChatMessage b)
        {
            // Notes never join a group, so a bubble next to a note starts or ends its group.
            return !a.LocalNote && !b.LocalNote && SameGroup(a, b);
        }

        /// <summary>
        /// Same author, same local day and no more than 10 minutes apart in either direction.
        /// Example: 10:00 and 10:10 group together, but 23:58 and 00:03 do not, because the date
        /// differs.
        /// </summary>
        private static bool SameGroup(ChatMessage a, ChatMessage b)
        {
            if (a.FromUser != b.FromUser) return false;
            DateTime la = ToLocal(a.TsUtc);
            DateTime lb = ToLocal(b.TsUtc);
            if (la.Date != lb.Date) return false;
            return (lb - la).Duration() <= TimeSpan.FromMinutes(10);
        }

        // Время сообщения в местном поясе; без метки времени — текущее.
        private static DateTime ToLocal(DateTime tsUtc)
        {
            if (!HasTimestamp(tsUtc)) return DateTime.Now;
            // Unspecified-kind values are treated as UTC by ToLocalTime; Local-kind values come
            // back unchanged.
            return tsUtc.ToLocalTime();
        }

        private static bool HasTimestamp(DateTime tsUtc)
        {
            // A default DateTime (year 1) counts as having no timestamp.
            return tsUtc.Year > 2000;
        }

        /// <summary>
        /// Month names in the form used after a day number in DayLabel.
        /// </summary>
        private static readonly string[] MonthsGenitive = {
            "января","февраля","марта","апреля","мая","июня","июля","августа","сентября","октября","ноября","декабря" };

        private static string DayLabel(DateTime day)
        {
            // Returns today or yesterday labels, a full dd.MM.yyyy date for other years, and day
            // plus month name otherwise. Example: 5 March of the current year gives "5 марта". A
            // future date gives a negative difference and uses the last two forms.
            DateTime today = DateTime.Today;
            int diff = (int)(today - day.Date).TotalDays;
            if (diff == 0) return "Сегодня";
            if (diff == 1) return "Вчера";
            if (day.Year != today.Year)
                return day.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return day.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + MonthsGenitive[day.Month - 1];
        }

        private static int TextWidth(string text, Font font)
        {
            // Single-line width with no size limit, as used for captions, time and button labels.
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        // Контур пузыря со своим радиусом на каждом углу.
        private static GraphicsPath BubblePath(RectangleF r, float tl, float tr, float br, float bl)
        {
            // Each radius is capped at half the shorter side, so the corner arcs cannot overlap.
            // Example: a 20 px tall bubble turns a 16 px corner into 10 px. The arcs run clockwise
            // from the top-left corner.
            GraphicsPath path = new GraphicsPath();
            float maxRadius = Math.Min(r.Width, r.Height) / 2f;
            tl = Math.Min(tl, maxRadius);
            tr = Math.Min(tr, maxRadius);
            br = Math.Min(br, maxRadius);
            bl = Math.Min(bl, maxRadius);
            path.AddArc(r.X, r.Y, tl * 2, tl * 2, 180, 90);
            path.AddArc(r.Right - tr * 2, r.Y, tr * 2, tr * 2, 270, 90);
            path.AddArc(r.Right - br * 2, r.Bottom - br * 2, br * 2, br * 2, 0, 90);
            path.AddArc(r.X, r.Bottom - bl * 2, bl * 2, bl * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

    }
}
