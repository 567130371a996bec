namespace Cydatra.Core
{
    /// <summary>
    /// One listening endpoint from the kernel's TCP/UDP table (see <see cref="TcpTable"/>).
    /// </summary>
    public sealed class ListeningPortRow
    {
        /// <summary>
        /// Values are stored as given, with no range check, so callers pass 0 or less themselves
        /// when the owner is unknown.
        /// </summary>
        public ListeningPortRow(int ownerPid, int port, bool loopback)
        {
            OwnerPid = ownerPid;
            Port = port;
            Loopback = loopback;
        }

        /// <summary>Process that owns the socket; 0 or less when unknown.</summary>
        public int OwnerPid { get; private set; }

        public int Port { get; private set; }

        /// <summary>True when the socket is bound to 127.x.x.x only.</summary>
        public bool Loopback { get; private set; }
    }
}
