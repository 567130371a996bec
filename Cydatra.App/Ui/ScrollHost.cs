using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // Область экрана со своей тонкой полосой прокрутки: содержимое выше/ниже
    // окна доступно колесом и полосой. Хосты создаются и заполняются
    // вызывающим кодом — этот класс ни о каких конкретных экранах не знает.
    internal sealed class ScrollHost : Panel
    {
        // Ширина полосы прокрутки.
        public const int BarWidth = 14;
        /// <summary>
        /// Pixels scrolled per wheel notch.
        /// </summary>
        private const int WheelStep = 48;

        private readonly BufferedPanel _content;
        private readonly ThinScrollBar _bar;
        // Поле у края окна при ScrollIntoView — чтобы цель попала не впритык
        // к видимому краю.
        internal const int IntoViewMargin = 8;
        private int _contentHeight;
        private bool _scrollable;

        public ScrollHost()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);

            _content = new BufferedPanel();
            _content.Location = new Point(0, 0);
            _content.BackColor = BackColor;
            // The content stays zero-sized until the first Relayout with a non-empty host.
            _content.SetBounds(0, 0, 0, 0);
            Controls.Add(_content);

            _bar = new ThinScrollBar();
            _bar.Visible = false;
            _bar.SmallChange = 24;
            // The content moves opposite to the bar, so bar value 100 puts the content's top at
            // -100.
            _bar.ValueChanged += delegate { _content.Top = -_bar.Value; };
            Controls.Add(_bar);
        }

        // Куда вешать контролы экрана. Полоса живёт рядом в хосте, а не в
        // содержимом — иначе прокручивалась бы вместе с ним.
        public Panel Content
        {
            get { return _content; }
        }

        // Ширина содержимого: всё, за вычетом полосы прокрутки, даже когда она
        // ещё не показана, — иначе текст сдвинулся бы по горизонтали ровно в
        // тот момент, когда появилась вертикальная полоса.
        public int ViewportWidth
        {
            get { return Math.Max(1, Width - BarWidth); }
        }

        public void SetContentHeight(int height)
        {
            // Negative heights clamp to 0.
            _contentHeight = Math.Max(0, height);
            Relayout();
        }

        // Высота по факту раскладки самого содержимого плюс отступ снизу —
        // для экранов, где контент вытекает из высоты текста, а не задан заранее.
        public void MeasureContentHeight(int bottomPadding)
        {
            int bottom = 0;
            foreach (Control child in _content.Controls)
                if (child.Bottom > bottom) bottom = child.Bottom;
            SetContentHeight(bottom + bottomPadding);
        }

        public void ScrollToTop()
        {
            _bar.Value = 0;
            _content.Top = 0;
        }

        // Прокручивает так, чтобы область [top, bottom] с полем попала в окно;
        // если область выше окна — к её началу. Без прокрутки ничего не меняется.
        public void ScrollIntoView(int top, int bottom)
        {
            if (!_scrollable) return;
            if (bottom < top)
            {
                int swap = top;
                top = bottom;
                bottom = swap;
            }
            // The margin is DPI-scaled only once a handle exists. Before that, the unscaled 8 is
            // used.
            int margin = IsHandleCreated ? Dpi.Scale(this, IntoViewMargin) : IntoViewMargin;
            int viewTop = _bar.Value;
            int viewBottom = viewTop + Height;
            int value = viewTop;
            // Worked example: Height 300, offset 0, area [400, 450], margin 8. Since 458 > 300,
            // value = min(158, 392) = 158. For an area taller than the window, the min picks top -
            // margin so its start stays visible.
            if (top - margin < viewTop)
                value = top - margin;
            else if (bottom + margin > viewBottom)
                value = Math.Min(bottom + margin - Height, top - margin);
            if (value != viewTop) _bar.Value = value;
        }

        // Текущее смещение прокрутки — чтобы вызывающий мог его сохранить.
        public int ScrollOffset
        {
            get { return _bar.Value; }
        }

        // Колёсико: WheelStep на щелчок. Возвращает false, если прокручивать
        // нечего.
        public bool ScrollByWheel(int delta)
        {
            if (!_bar.Visible) return false;
            // 120 is one standard wheel notch. A delta of 240 scrolls 2 * 48 = 96 px. A
            // high-resolution delta below 120 still moves one full step in its direction.
            int clicks = delta / 120;
            if (clicks == 0) clicks = delta > 0 ? 1 : -1;
            // Колёсико от себя (delta > 0) — к началу содержимого.
            _bar.Value -= clicks * WheelStep;
            return true;
        }

        // Ближайший хост среди control и его предков.
        public static ScrollHost FindHostOf(Control control)
        {
            for (Control current = control; current != null; current = current.Parent)
            {
                ScrollHost host = current as ScrollHost;
                if (host != null) return host;
            }
            return null;
        }

        // Хост, внешний по отношению к host.
        public static ScrollHost NextHostAbove(ScrollHost host)
        {
            // The search starts at the parent so that host itself is never returned.
            return host == null ? null : FindHostOf(host.Parent);
        }

        // Самый глубокий видимый контрол под clientPoint-ом, в системе
        // координат root.
        public static Control ControlAt(Control root, Point clientPoint)
        {
            Control current = root;
            while (current != null)
            {
                Control next = null;
                foreach (Control child in current.Controls)
                {
                    if (!child.Visible) continue;
                    // The first visible child containing the point wins, in collection order,
                    // where index 0 is the topmost control.
                    if (child.Bounds.Contains(clientPoint)) { next = child; break; }
                }
                if (next == null) return current;
                clientPoint = new Point(clientPoint.X - next.Left, clientPoint.Y - next.Top);
                current = next;
            }
            return null;
        }

        // Хост контрола под точкой.
        public static ScrollHost HostAt(Control root, Point clientPoint)
        {
            return FindHostOf(ControlAt(root, clientPoint));
        }

        // Курсор над видимым хостом.
        public bool ContainsCursor()
        {
            if (!Visible || IsDisposed || !IsHandleCreated) return false;
            return ClientRectangle.Contains(PointToClient(Cursor.Position));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        // Содержимое и полоса берут фон хоста.
        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            _content.BackColor = BackColor;
            _bar.BackColor = BackColor;
        }

        private void Relayout()
        {
            // A zero-sized host, for example before first layout, leaves bar and content
            // untouched.
            if (Width <= 0 || Height <= 0) return;
            // The content is kept at least as tall as the host so its background fills the window.
            // Its current Top, the scroll offset, is preserved.
            _content.SetBounds(0, _content.Top, ViewportWidth, Math.Max(_contentHeight, Height));
            bool scrollable = _contentHeight > Height;
            _scrollable = scrollable;
            _bar.Bounds = new Rectangle(Width - BarWidth, 0, BarWidth, Height);
            if (scrollable)
            {
                // Example: content 1000, Height 300 gives Maximum 999 with a 300 px page. By the
                // ScrollBar convention, the last offset is then 700.
                _bar.LargeChange = Math.Max(1, Height);
                _bar.Maximum = Math.Max(0, _contentHeight - 1);
            }
            else
            {
                // Once the content fits, the offset is reset so the content is not left shifted up
                // after the window grows.
                _bar.Value = 0;
                _content.Top = 0;
            }
            _bar.Visible = scrollable;
        }
    }
}
