using System;

namespace Cydatra.Core
{
    /// <summary>
    /// One self-heal episode of a connected session: from the first failed health check (or
    /// the core's exit) through the decision to reconnect to the session coming back. Feeds
    /// the self_heal event.
    /// </summary>
    public sealed class SelfHealTrack
    {
        /// <summary>
        /// Environment.TickCount wraps about every 24.9 days, so elapsed time is taken with
        /// unchecked subtraction.
        /// </summary>
        private readonly int _startedTick;

        /// <param name="startedTick">Environment.TickCount when the path was first seen failing.</param>
        /// <param name="stage">Where it failed: the health-check stage or core_exit.</param>
        /// <param name="node">Host of the node the session was on.</param>
        /// <param name="variant">Transport variant of that node, or null.</param>
        /// <param name="uptimeS">How long the session had been up before the failure.</param>
        public SelfHealTrack(int startedTick, string stage, string node, string variant, int uptimeS)
        {
            _startedTick = startedTick;
            Stage = stage ?? string.Empty;
            Node = node ?? string.Empty;
            Variant = variant;
            // A negative uptime is clamped to 0.
            UptimeS = uptimeS < 0 ? 0 : uptimeS;
        }

        public string Stage { get; private set; }
        public string Node { get; private set; }
        public string Variant { get; private set; }
        public int UptimeS { get; private set; }

        /// <summary>Failed health checks seen in this episode.</summary>
        public int Checks { get; private set; }

        /// <summary>Connect attempts made in this episode.</summary>
        public int Attempts { get; private set; }

        /// <summary>True once the app decided to reconnect; before that the episode may still be dropped.</summary>
        public bool Decided { get; private set; }

        /// <summary>One more failed check; until the decision its stage is the episode's stage.</summary>
        public void NoteFailedCheck(string stage)
        {
            Checks++;
            // After Decide, failed checks are still counted but no longer overwrite Stage. Only
            // SetStage can change it then.
            if (!Decided && !string.IsNullOrEmpty(stage)) Stage = stage;
        }

        public void SetStage(string stage)
        {
            // This ignores Decided; an empty stage is ignored.
            if (!string.IsNullOrEmpty(stage)) Stage = stage;
        }

        public void Decide()
        {
            Decided = true;
        }

        public void NoteAttempt()
        {
            Attempts++;
        }

        /// <summary>Milliseconds from the first failure to <paramref name="nowTick"/>.</summary>
        public int OfflineMs(int nowTick)
        {
            // This survives the tick wrap: a start of int.MaxValue-10 and a now of int.MinValue+5
            // give 16. A now before the start gives 0.
            int elapsed = unchecked(nowTick - _startedTick);
            return elapsed < 0 ? 0 : elapsed;
        }

        /// <summary>The session is back: on the same node it recovered, on another it switched.</summary>
        public string OutcomeFor(string healedToNode)
        {
            // If either host is unknown, the episode counts as recovered rather than switched.
            // Hosts compare case-insensitively.
            if (string.IsNullOrEmpty(healedToNode) || string.IsNullOrEmpty(Node)
                || string.Equals(healedToNode, Node, StringComparison.OrdinalIgnoreCase))
                return SelfHealOutcome.Recovered;
            return SelfHealOutcome.Switched;
        }
    }

    /// <summary>
    /// Outcomes of a self-heal episode. Besides these the app closes an episode as "cancelled"
    /// when the user ends the session, which is not a bad outcome.
    /// </summary>
    public static class SelfHealOutcome
    {
        public const string Recovered = "recovered";
        public const string Switched = "switched";
        public const string Failed = "failed";

        /// <summary>Bad outcomes go out as warnings and are flushed at once.</summary>
        public static bool IsBad(string outcome)
        {
            // Ordinal comparison: only the exact "failed" is bad; "cancelled" and any other text
            // is not.
            return string.Equals(outcome, Failed, StringComparison.Ordinal);
        }
    }
}
