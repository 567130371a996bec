namespace Cydatra.Core
{
    // The whole of what Pulse knows about the client's state at one instant: state, elapsed
    // time, counters and the key kept together in one value that every consumer reads.
    public sealed class PulseSnapshot
    {
        public PulseState State;
        public int SinceSeconds;
        public int UptimeSeconds;
        public int LaunchSeq;
        public string Node;
        public long SessionUpBytes;
        public long SessionDownBytes;
        public KeySource KeySource;
        /// <summary>
        /// Starts as an empty string rather than null, so readers can use it without a null check
        /// until something assigns it.
        /// </summary>
        public string KeyFingerprint = string.Empty;
    }
}
