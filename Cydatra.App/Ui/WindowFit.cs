using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Окна на ноутбуках с масштабированием: довести показанную форму до её рабочей области.
    /// </summary>
    internal static class WindowFit
    {
        /// <summary>Зазор между формой и краем рабочей области.</summary>
        public const int DialogMargin = 40;

        /// <summary>Запас под главную форму сверх её масштабированной высоты.</summary>
        public const int MainReserve = 8;

        /// <summary>Запас ужатия главной формы.</summary>
        public const int MainShrinkTight = 40;

        /// <summary>Максимум, сверх которого ужатие не применяется.</summary>
        public const int MainShrinkMax = 80;

        /// <summary>
        /// Размер, не больше желаемого и не больше доступного за вычетом зазора (минимум 1).
        /// </summary>
        public static Size Fit(Size desired, Size available, int margin)
        {
            // For example, desired 900×700, available 1366×728 and margin 40 give 900×688. The
            // floor of 1 keeps the size positive when the margin exceeds the area.
            return new Size(Math.Min(desired.Width, Math.Max(1, available.Width - margin)),
                            Math.Min(desired.Height, Math.Max(1, available.Height - margin)));
        }

        public static Size Fit(Size desired, Rectangle work, int margin)
        {
            return Fit(desired, work.Size, margin);
        }

        /// <summary>
        /// Рабочая область в единицах дизайна: деление на масштаб с отбрасыванием дробной части.
        /// </summary>
        public static Size DesignerWorkArea(Rectangle work, float factor)
        {
            if (factor <= 0) factor = 1;
            // For example, 1920×1040 at factor 1.5 gives 1280×693. Truncation never overstates the
            // room. A factor of 0 or below is treated as 1.
            return new Size((int)(work.Width / factor), (int)(work.Height / factor));
        }

        /// <summary>Подогнать место так, чтобы форма целиком влезла в рабочую область.</summary>
        public static Point ClampLocation(Point location, Size size, Rectangle work)
        {
            // Max is applied last, so a form larger than the area is pinned to the left and top
            // edges.
            return new Point(Math.Max(work.Left, Math.Min(location.X, work.Right - size.Width)),
                             Math.Max(work.Top, Math.Min(location.Y, work.Bottom - size.Height)));
        }

        /// <summary>Лезет ли форма в рабочую область целиком.</summary>
        public static bool FitsInside(Rectangle bounds, Rectangle work)
        {
            return bounds.Left >= work.Left
                && bounds.Top >= work.Top
                && bounds.Right <= work.Right
                && bounds.Bottom <= work.Bottom;
        }

        /// <summary>
        /// Размер секции совпал с размером панели — это отклик на собственную перекройку,
        /// повторять её не нужно.
        /// </summary>
        public static bool IsDockEcho(Size sectionSize, Size panelSize)
        {
            return sectionSize == panelSize;
        }

        /// <summary>
        /// Сколько дизайнерской высоты отнять, чтобы масштабированная форма с запасом
        /// влезла в рабочую область.
        /// </summary>
        public static int MainShrink(int designerHeight, int workHeight, float factor)
        {
            return MainShrink(designerHeight, workHeight, factor, MainShrinkMax);
        }

        /// <summary>То же с явным потолком ужатия.</summary>
        public static int MainShrink(int designerHeight, int workHeight, float factor, int ceiling)
        {
            // This is the overflow in screen pixels, including the reserve. At zero or below,
            // nothing is shrunk.
            int lacking = Dpi.Scale(designerHeight, factor) + MainReserve - workHeight;
            if (lacking <= 0) return 0;
            // Converts back to design units, rounding up so the shrink is never short: 30 px at
            // 1.25 gives 24, and 31 px gives 25. The result is capped at ceiling.
            int px = (int)Math.Ceiling(lacking / (factor <= 0 ? 1 : factor));
            return Math.Min(ceiling, Math.Max(0, px));
        }

        /// <summary>Рабочая область монитора, на котором живёт форма.</summary>
        public static Rectangle WorkArea(Control control)
        {
            // Before a handle exists the form has no monitor, so the one under the cursor is used.
            if (control == null || !control.IsHandleCreated)
                return Screen.FromPoint(Cursor.Position).WorkingArea;
            return Screen.FromControl(control).WorkingArea;
        }

        /// <summary>
        /// Масштаб системы по DPI экрана.
        /// </summary>
        public static float SystemFactor()
        {
            try
            {
                // A null hwnd gives a desktop Graphics whose DpiY is the system DPI. Any failure
                // falls back to 1.
                using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
                    return Dpi.Factor((int)Math.Round(screen.DpiY));
            }
            catch (Exception) { return 1f; }
        }

        /// <summary>
        /// Ужать форму до рабочей области с зазором и сдвинуть её внутрь области.
        /// </summary>
        public static void FitToWorkArea(Form form, int margin)
        {
            // Child, disposed or null forms are left alone.
            if (form == null || form.IsDisposed || !form.TopLevel) return;
            Rectangle work = WorkArea(form);
            Size target = Fit(form.Size, work, margin);
            // The form is resized first so the location clamp uses the new size. Each property is
            // assigned only when it changes.
            if (target != form.Size) form.Size = target;
            Point location = ClampLocation(form.Location, form.Size, work);
            if (location != form.Location) form.Location = location;
        }

        public static void FitToWorkArea(Form form)
        {
            FitToWorkArea(form, DialogMargin);
        }
    }
}
