using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Last look before a connect is declared done: the processes of this attempt are still
    /// alive, and the tunnel component really talks to the core — the kernel's TCP table shows
    /// its connections to the core's local SOCKS port. Only a process that is gone fails the
    /// attempt (its exit handler explains why); a handshake the table cannot show is logged,
    /// since the connect check has already carried traffic.
    /// </summary>
    public static class TunnelNativeHandshake
    {
        /// <summary>
        /// With 100 ms polls this allows about 15 reads of the TCP table before the wait gives up.
        /// </summary>
        public const int ConfirmWaitMs = 1500;
        private const int PollMs = 100;

        /// <param name="tun">Tunnel process of the session; null when the attempt has none.</param>
        /// <param name="core">The core process of the attempt.</param>
        /// <param name="epoch">Connect epoch of the attempt.</param>
        public static bool TryConfirm(TunProcess tun, XrayProcess core, int epoch)
        {
            string epochText = epoch.ToString(CultureInfo.InvariantCulture);
            // The core is checked before the tunnel, so a dead core fails the attempt even when it
            // has no tunnel.
            if (core == null || !core.IsRunning)
            {
                CoreLog.Write("tun_handshake epoch=" + epochText + " core=gone");
                return false;
            }
            if (tun == null) return true;
            if (!tun.IsRunning)
            {
                if (tun.OwnerEpoch != epoch) return true; // This attempt runs without a tunnel.
                CoreLog.Write("tun_handshake epoch=" + epochText + " tun=gone");
                return false;
            }

            int? pid = tun.Pid;
            int port = tun.SocksPort;
            // Without a pid or port the table rows cannot be matched, so the result is logged as
            // unknown and is not a failure.
            if (!pid.HasValue || port <= 0)
            {
                CoreLog.Write("tun_handshake epoch=" + epochText + " confirmed=unknown");
                return true;
            }

            // TickCount wraps around; the unchecked subtraction still gives the right elapsed time
            // across the wrap.
            int started = Environment.TickCount;
            int connections = -1;
            while (true)
            {
                connections = CountConnections(pid.Value, port);
                // Both a positive count and -1 (table unreadable) end the wait; only zero keeps
                // polling.
                if (connections != 0) break;
                if (unchecked(Environment.TickCount - started) >= ConfirmWaitMs) break;
                if (!tun.IsRunning || !core.IsRunning) break;
                Thread.Sleep(PollMs);
            }

            // Checked again after the loop: a process that died during the wait fails the attempt
            // even if connections were counted.
            if (!core.IsRunning || !tun.IsRunning)
            {
                // When both are gone the core is reported, matching the order of the checks above.
                CoreLog.Write("tun_handshake epoch=" + epochText + (core.IsRunning ? " tun=gone" : " core=gone"));
                return false;
            }
            // Reaching this point always returns true; "confirmed=no" after the full wait is only
            // logged.
            CoreLog.Write("tun_handshake epoch=" + epochText +
                " confirmed=" + (connections < 0 ? "unknown" : (connections > 0 ? "yes" : "no")) +
                (connections > 0 ? " conns=" + connections.ToString(CultureInfo.InvariantCulture) : string.Empty) +
                " wait_ms=" + unchecked(Environment.TickCount - started).ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>Established connections of <paramref name="pid"/> to the loopback port;
        /// -1 when the table cannot be read.</summary>
        private static int CountConnections(int pid, int port)
        {
            IList<TcpConnectionRow> rows = TcpTable.Established();
            if (rows == null) return -1;
            int count = 0;
            foreach (TcpConnectionRow row in rows)
            {
                if (row == null || row.OwnerPid != pid || row.RemotePort != port) continue;
                // Only remote addresses written in the dotted "127." form count, so any 127.x.x.x
                // address matches and an IPv6 loopback does not.
                if (row.RemoteAddress != null && row.RemoteAddress.StartsWith("127.", StringComparison.Ordinal)) count++;
            }
            return count;
        }
    }
}
