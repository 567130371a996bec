namespace Cydatra.Core
{
    /// <summary>What one run of a child process left behind when it exited: which run it was,
    /// which connect operation owned it, whether the stop was ours, the exit code and the run's
    /// own output tail.</summary>
    public sealed class ProcessExitSnapshot
    {
        /// <summary>
        /// A zero epoch means no connect operation was given. Nothing here checks runId or the exit
        /// code.
        /// </summary>
        public ProcessExitSnapshot(long runId, int ownerEpoch, bool requested, int? exitCode, string tail)
        {
            RunId = runId;
            OwnerEpoch = ownerEpoch;
            Requested = requested;
            ExitCode = exitCode;
            // Tail is never null: a missing tail is stored as an empty string, so readers can test
            // its length without a null check.
            Tail = tail ?? string.Empty;
        }

        /// <summary>Run counter of the owning wrapper at the moment of the exit.</summary>
        public long RunId { get; private set; }

        /// <summary>Connect epoch the run was started for (0 when none was given).</summary>
        public int OwnerEpoch { get; private set; }

        /// <summary>True when the stop was requested by us (Stop/MarkStopping).</summary>
        public bool Requested { get; private set; }

        /// <summary>null when the exit code could not be read.</summary>
        public int? ExitCode { get; private set; }

        /// <summary>Output of this run only; empty when nothing was captured.</summary>
        public string Tail { get; private set; }
    }
}
