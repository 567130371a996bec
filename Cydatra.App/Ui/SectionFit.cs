using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    // Подгонка раздела под область хоста.
    internal static class SectionFit
    {
        // Высота окна: высота дома, если она известна, иначе желаемая.
        internal static int WindowHeight(int wanted, int home)
        {
            // Any home value of 0 or below falls back to wanted.
            return home > 0 ? home : wanted;
        }

        // Ставит раздел на всю отображаемую область хоста и перекладывает его.
        //
        // Возвращает, менялись ли границы или клиентский размер раздела.
        internal static bool Apply(Control host, Control section)
        {
            if (host == null || section == null || section.IsDisposed) return false;
            Rectangle rect = host.DisplayRectangle;
            // A host with no display area leaves the section as it is and reports no change.
            if (rect.Width <= 0 || rect.Height <= 0) return false;
            var location = new Rectangle(rect.Location, rect.Size);
            bool changed = section.Bounds != location;
            if (changed) section.Bounds = location;
            // ClientSize is checked separately. With a border, the client area is smaller than
            // Bounds, and setting it resizes the section until its client area equals the display
            // size.
            if (section.ClientSize != location.Size)
            {
                section.ClientSize = location.Size;
                changed = true;
            }
            // Layout runs every time, even when nothing changed. The return value only reports the
            // resize.
            section.PerformLayout();
            return changed;
        }
    }
}
