namespace Cydatra.App.Native
{
    /// <summary>
    /// Anchor of the App's Win32 interop namespace. Views import <c>Cydatra.App.Native</c>
    /// (the profile view does) but currently call nothing in it: their measuring and painting
    /// go through WinForms/GDI+ only. A namespace exists only through a type, so this one
    /// carries it until interop code lands here.
    /// </summary>
    internal static class NativeNamespace
    {
    }
}
