/*
 * Declares pulse states, where Disconnected has the same value as Idle.
 */
namespace Cydatra.Core
{
    public enum PulseState { Idle, Connecting, Connected, Disconnected = Idle }
}
