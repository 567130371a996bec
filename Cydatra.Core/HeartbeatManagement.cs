/*
 * Holds six lower-case string constants grouped as heartbeat wait reasons; callers match them by
 * their exact text.
 */
namespace Cydatra.Core
{
    public static class HeartbeatWaitReasons
    {
        public const string Screen = "screen", Payment = "payment", Expired = "expired";
        public const string Expiring = "expiring", Support = "support", Server = "server";
    }
}
