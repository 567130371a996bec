namespace Cydatra.App
{
    /// <summary>
    /// Ceiling on one connect circle: after it, no further node is started and the attempt ends with
    /// the «Повторить» card; the next press goes on from the nodes left untried.
    /// </summary>
    internal static class AttemptBudget
    {
        /// <summary>How long a circle may run, from the moment the node list was ready.</summary>
        public const int CircleCeilingMs = 120000;

        /// <summary>True while the circle started <paramref name="elapsedMs"/> ago may still dial another node.</summary>
        public static bool MayStartNextNode(int elapsedMs)
        {
            // The comparison is strict, so at exactly 120000 ms no new node starts. A node that is
            // already being dialed is not cut off here.
            return elapsedMs < CircleCeilingMs;
        }
    }
}
