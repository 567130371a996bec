/*
 * Declares the connection state, pill tone and flat button kind enums used by the UI.
 */
namespace Cydatra.App.Ui
{
    internal enum UiConnectionState { Disconnected, Connecting, Connected, Disconnecting, Error }
    internal enum PillTone { Neutral, Accent, Success, Warn, Danger }
    internal enum FlatButtonKind { Primary, Secondary, Tonal, Quiet, Neutral }
}
