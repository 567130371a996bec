using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>Outcome of one sweep over leftover processes with our image name
    /// (<see cref="OwnedProcessSweep"/>). Counts only; the caller decides what to log.</summary>
    public class OwnedProcessStopResult
    {
        /// <summary>Processes with our image name and our executable path (or any path when
        /// no path was expected) in the swept session scope.</summary>
        public int OwnedCount;

        /// <summary>Owned processes that left on the polite request.</summary>
        public int StoppedGracefully;

        /// <summary>Owned processes that had to be terminated.</summary>
        public int Killed;

        /// <summary>Owned processes still alive after the wait (or that refused termination).</summary>
        public int Failed;

        /// <summary>Same image name, another executable path: not ours, left alone.</summary>
        public int Foreign;

        /// <summary>Same image name, but the executable path could not be read: left alone.</summary>
        public int Unverified;

        /// <summary>Same image name in another logon session than the requested scope.</summary>
        public int OtherSession;

        /// <summary>The process list itself could not be read; nothing is known.</summary>
        public bool InventoryFailed;

        /// <summary>Set by callers that fell back to killing by image name after a failed inventory.</summary>
        public bool NameFallbackKilled;

        /// <summary>True when anything was actually stopped.</summary>
        public virtual bool Changed
        {
            // Failed does not count as a change. A name-based kill counts even though nothing was
            // counted per process.
            get { return StoppedGracefully > 0 || Killed > 0 || NameFallbackKilled; }
        }

        /// <summary>One console line.</summary>
        public virtual string Summary()
        {
            // Invariant culture keeps the digits independent of locale. NameFallbackKilled is not
            // part of the line.
            return "owned=" + OwnedCount.ToString(CultureInfo.InvariantCulture) +
                " graceful=" + StoppedGracefully.ToString(CultureInfo.InvariantCulture) +
                " killed=" + Killed.ToString(CultureInfo.InvariantCulture) +
                " failed=" + Failed.ToString(CultureInfo.InvariantCulture) +
                " foreign=" + Foreign.ToString(CultureInfo.InvariantCulture) +
                " unverified=" + Unverified.ToString(CultureInfo.InvariantCulture) +
                " other_session=" + OtherSession.ToString(CultureInfo.InvariantCulture) +
                " inventory=" + (InventoryFailed ? "failed" : "ok");
        }
    }
}
