/*
 * Converts between 96-DPI layout units and device pixels using one process-wide DPI, read once
 * from the screen and cached, or a simulated DPI set through a disposable scope. Factor turns a
 * DPI into a ratio to 96; Scale multiplies and rounds, and ToDesign divides and rounds up.
 * ApplyDesignScale turns off a form's automatic scaling and scales it by the factor once its
 * handle exists.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui;

internal static class Dpi
{
    /// <summary>
    /// Read on first SystemDpi access and kept for the life of the process; 0 means not read yet.
    /// </summary>
    private static int _systemDpi;
    /// <summary>
    /// A nonzero value overrides SystemDpi and sends MeasureTextFor and ToLayout down their
    /// simulated paths.
    /// </summary>
    private static int _simulatedDpi;

    internal static bool Simulating => _simulatedDpi > 0;

    internal static IDisposable SimulateDpi(int dpi)
    {
        // Disposing the returned scope sets the simulated DPI back to 0.
        _simulatedDpi = dpi;
        return new SimulationScope();
    }

    public static int SystemDpi
    {
        get
        {
            if (_simulatedDpi > 0) return _simulatedDpi;
            if (_systemDpi <= 0)
            {
                try
                {
                    // A Graphics for the zero window handle reports the desktop DPI; a failure or
                    // a non-positive reading falls back to 96.
                    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        _systemDpi = (int)System.Math.Round(graphics.DpiX);
                    }
                }
                catch (Exception)
                {
                    _systemDpi = 96;
                }

                if (_systemDpi <= 0) _systemDpi = 96;
            }

            return _systemDpi;
        }
    }

    /// <summary>
    /// The control argument is not consulted; every control shares the system or simulated factor.
    /// </summary>
    public static float Factor(Control control)
    {
        return Factor(SystemDpi);
    }

    public static float Factor(int deviceDpi)
    {
        // For example, 144 DPI gives 1.5; a non-positive DPI gives 1.
        return deviceDpi > 0 ? deviceDpi / 96f : 1f;
    }

    public static int Scale(Control control, int value)
    {
        return Scale(value, Factor(control));
    }

    public static int Scale(int value, float factor)
    {
        // Math.Round sends midpoints to even: 13 × 1.5 = 19.5 becomes 20, while 11 × 1.5 = 16.5
        // becomes 16.
        return (int)System.Math.Round(value * factor);
    }

    public static int ToDesign(Control control, int value)
    {
        return ToDesign(value, Factor(control));
    }

    public static int ToDesign(int value, float factor)
    {
        // Rounds up, so 16 pixels at a factor of 1.5 become 11 layout units.
        return factor > 0f ? (int)System.Math.Ceiling(value / (double)factor) : value;
    }

    /// <summary>
    /// Converts a size measured in physical pixels to layout units: unchanged while a DPI is
    /// simulated or once the owner's handle exists, otherwise divided by the system factor.
    /// </summary>
    public static int ToLayout(Control owner, int measured)
    {
        if (Simulating) return measured;
        if (owner != null && owner.IsHandleCreated) return measured;
        float factor = Factor(owner);
        return factor > 1.0001f || factor < 0.9999f ? ToDesign(measured, factor) : measured;
    }

    public static void ApplyDesignScale(Form form)
    {
        ApplyDesignScale(form, Factor(form));
    }

    internal static void ApplyDesignScale(Form form, float factor)
    {
        if (form == null) return;
        // Keep WinForms off its automatic DPI path; the form is scaled explicitly below.
        form.AutoScaleMode = AutoScaleMode.None;
        if (factor > 1.0001f || factor < 0.9999f)
        {
            if (form.IsHandleCreated)
            {
                ScaleNow(form, factor);
                return;
            }

            // Assigning first lets the delegate refer to itself and unsubscribe on its first run,
            // so the form is scaled only once.
            EventHandler onHandle = null!;
            onHandle = delegate(object? sender, EventArgs e)
            {
                Form? self = sender as Form;
                if (self == null) return;
                self.HandleCreated -= onHandle;
                ScaleNow(self, factor);
            };
            form.HandleCreated += onHandle;
        }
    }

    /// <summary>Scales the control tree by the given factor.</summary>
    internal static void ScaleNow(Control root, float factor)
    {
        if (root == null || factor <= 0f) return;
        // Control.Scale scales the control's bounds and its children by the same factor in both
        // directions.
        root.Scale(new SizeF(factor, factor));
    }

    private sealed class SimulationScope : IDisposable
    {
        public void Dispose()
        {
            _simulatedDpi = 0;
        }
    }
}
