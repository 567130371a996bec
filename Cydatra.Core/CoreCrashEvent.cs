using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// The wire-record fields for a core or tunnel process lost mid-session.
    /// </summary>
    /// <remarks>
    /// Shares the fault name with <see cref="CoreFailureDiagnosis"/> through
    /// <see cref="CoreFailureClassifier.Name(CoreFailKind)"/>; <c>unknown</c> has no user rendering
    /// but is still recorded.
    /// </remarks>
    public static class CoreCrashEvent
    {
        /// <summary>
        /// Always present: the failure name from CoreFailureClassifier.Name, or TunKind for a
        /// tunnel loss.
        /// </summary>
        public const string KeyKind = "kind";

        /// <summary>
        /// Present exactly when the exit code is known.
        /// </summary>
        public const string KeyCode = "code";

        /// <summary>
        /// Always present, as "1" or "0".
        /// </summary>
        public const string KeyDuringConnect = "during_connect";

        /// <summary>
        /// The code location the core's log blamed, when there is one.
        /// </summary>
        public const string KeyCrashAt = "crash_at";

        /// <summary>
        /// The causal chain of the lost run, present only when it is well-formed — see
        /// <see cref="CrashSignature"/>.
        /// </summary>
        public const string KeyCrashSig = "crash_sig";

        /// <summary>
        /// Whether a foreign tunnel or virtual adapter was present, as <c>1</c> or <c>0</c>.
        /// </summary>
        public const string KeyOtherVpn = "other_vpn_present";

        /// <summary>
        /// The kind of a tunnel loss with no core fault to blame.
        /// </summary>
        public const string TunKind = "tun_crash";

        /// <summary>
        /// The most path frames the <c>crash_at</c> value keeps, counted from the end.
        /// </summary>
        public const int CrashAtMaxSegments = 3;

        /// <summary>
        /// The per-frame cap, applied on the same pass.
        /// </summary>
        public const int CrashAtSegmentLength = 24;

        /// <summary>The cap on the whole <c>crash_at</c> value.</summary>
        public const int CrashAtLength = 32;

        /// <summary>Core-loss record fields.</summary>
        /// <remarks>
        /// <para><paramref name="crashSite"/> is omitted rather than invented when it is null or empty;
        /// a present value is bounded by <see cref="CrashAtWire"/>.
        /// <paramref name="crashSig"/> is emitted only for a value that
        /// <see cref="CrashSignature.IsWellFormed"/> accepts.</para>
        /// </remarks>
        public static Dictionary<string, string> CoreData(
            CoreFailKind kind,
            int? exitCode,
            bool duringConnect,
            string crashSite,
            string crashSig,
            bool otherVpnPresent)
        {
            // The shared fields go in first; the two optional crash keys are added after, each
            // only when it has a value.
            Dictionary<string, string> data = Common(
                CoreFailureClassifier.Name(kind),
                exitCode,
                duringConnect,
                otherVpnPresent);

            string crashAt = CrashAtWire(crashSite);
            if (crashAt != null)
            {
                data[KeyCrashAt] = crashAt;
            }

            // Re-validated at the emitter too, not only trusted from the builder.
            if (!string.IsNullOrEmpty(crashSig) && CrashSignature.IsWellFormed(crashSig))
            {
                data[KeyCrashSig] = crashSig;
            }

            return data;
        }

        /// <summary>The same record for a tunnel that died without any core fault to blame.</summary>
        public static Dictionary<string, string> TunData(
            int? exitCode,
            bool duringConnect,
            bool otherVpnPresent)
        {
            return Common(TunKind, exitCode, duringConnect, otherVpnPresent);
        }

        /// <summary>
        /// Builds the fields both record kinds share. A null exit code leaves the code key out
        /// rather than sending zero or an empty string.
        /// </summary>
        private static Dictionary<string, string> Common(
            string kind,
            int? exitCode,
            bool duringConnect,
            bool otherVpnPresent)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();

            data[KeyKind] = kind;

            if (exitCode.HasValue)
            {
                // Invariant culture keeps a negative code such as -1073741510 printed with a plain
                // minus sign whatever the machine's locale.
                data[KeyCode] = exitCode.Value.ToString(CultureInfo.InvariantCulture);
            }

            data[KeyDuringConnect] = duringConnect ? "1" : "0";

            data[KeyOtherVpn] = ForeignVpnPresence.Wire(otherVpnPresent);

            return data;
        }

        /// <summary>
        /// Bounds a site to the wire shape, discarding frames from the left until the cap holds.
        /// </summary>
        /// <param name="site">The slash-separated crash site.</param>
        /// <returns>
        /// The bounded tail, or <c>null</c> when there is nothing to place.
        /// </returns>
        /// <remarks>
        /// <para>The surviving frames stay joined by slashes so a shortened value still reads as the
        /// site it was cut from.</para>
        /// <para>Frames are discarded from the left whole, rather than characters from the right, so
        /// the innermost frame survives.</para>
        /// </remarks>
        public static string CrashAtWire(string site)
        {
            if (string.IsNullOrEmpty(site))
            {
                return null;
            }

            // Example: "a//bb/c/d/" splits to a, "", bb, c, d, ""; the empties go, then only the
            // last three frames remain, giving "bb/c/d".
            List<string> frames = new List<string>(site.Split('/'));

            // Trim before counting: a stray slash must not consume a place in the budget.
            for (int i = frames.Count - 1; i >= 0; i--)
            {
                if (frames[i].Length == 0)
                {
                    frames.RemoveAt(i);
                    continue;
                }

                if (frames[i].Length > CrashAtSegmentLength)
                {
                    frames[i] = frames[i].Substring(0, CrashAtSegmentLength);
                }
            }

            // After this at most three frames of at most 24 chars each remain, so the joined value
            // can still reach 3 × 24 + 2 = 74 chars.
            while (frames.Count > CrashAtMaxSegments)
            {
                frames.RemoveAt(0);
            }

            // Example: three 24-char frames join to 74 chars; dropping the leftmost gives 49,
            // dropping another gives 24, which fits under 32.
            string value = string.Join("/", frames.ToArray());

            // The per-frame cap bounds symbols, not the whole value: drop further frames while it is
            // still too long.
            while (value.Length > CrashAtLength && frames.Count > 1)
            {
                frames.RemoveAt(0);
                value = string.Join("/", frames.ToArray());
            }

            // Last resort: one frame that is itself longer than the ceiling.
            if (value.Length > CrashAtLength)
            {
                value = value.Substring(0, CrashAtLength);
            }

            // A site made only of slashes leaves no frames and an empty join, so the key is
            // omitted.
            return value.Length == 0 ? null : value;
        }
    }
}
