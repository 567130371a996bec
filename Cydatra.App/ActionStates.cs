/*
 * Declares the chat action states, a connect-failure verdict pairing an event type with an
 * API-reachability flag, and the dial-click actions.
 */
namespace Cydatra.App {

    internal enum ChatActionState {
        Ready = 0,
        Disabled = 1,
        Busy = 2,
        Done = 3,
        Unavailable = 4,
        Failed = 5
    }

    internal struct ConnectFailureVerdict {
        public string EventType;
        public bool ApiUnreachable;
    }

    internal enum DialClickAction {
        Connect = 0,
        OpenRenew = 1,
        OpenAuth = 2,
        None = 3
    }
}
