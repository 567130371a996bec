namespace Cydatra.App
{
    /// <summary>
    /// A window during which the program itself is changing the network (starting the core,
    /// the tunnel adapter, routes and proxy, moving to another server), so network changes and
    /// failures seen meanwhile are most likely its own doing.
    /// </summary>
    internal static class NetworkTransition
    {
        private static readonly object Sync = new object();
        private static bool _marked;
        /// <summary>
        /// Environment.TickCount wraps after about 24.9 days. Deadlines are compared by the sign of
        /// an unchecked difference, which holds while a window is shorter than that.
        /// </summary>
        private static int _untilTick;

        /// <summary>Opens the window for the next <paramref name="ms"/>; an open window is only ever extended.</summary>
        public static void Mark(int ms)
        {
            if (ms <= 0)
            {
                return;
            }
            int until = unchecked(System.Environment.TickCount + ms);
            lock (Sync)
            {
                // A deadline earlier than the open one is ignored, so a 500 ms mark never cuts a
                // 10 s window short.
                if (!_marked || unchecked(until - _untilTick) > 0)
                {
                    _untilTick = until;
                    _marked = true;
                }
            }
        }

        /// <summary>True while a marked window is open.</summary>
        public static bool Active
        {
            get
            {
                lock (Sync)
                {
                    // _marked keeps the default zero tick from reading as an open window when
                    // TickCount is negative.
                    return _marked && unchecked(_untilTick - System.Environment.TickCount) > 0;
                }
            }
        }
    }
}
