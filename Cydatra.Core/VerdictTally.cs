using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Counts the verdicts (or causes) of one failover circle: how many of each kind, in the
    /// order they first showed up, and which came last.
    /// </summary>
    public sealed class VerdictTally
    {
        private readonly List<string> _kinds = new List<string>();
        /// <summary>
        /// Ordinal keys: "Dns" and "dns" are counted as different kinds.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);
        private string _last = string.Empty;

        public void Add(string kind)
        {
            // Null or empty kinds are counted under CauseUnknown, so they still appear in Kinds
            // and Summary.
            string key = string.IsNullOrEmpty(kind) ? ConnectivityEvents.CauseUnknown : kind;
            int count;
            if (_counts.TryGetValue(key, out count))
            {
                _counts[key] = count + 1;
            }
            else
            {
                _counts[key] = 1;
                // The list gets a key only on first sight; this keeps the first-appearance order,
                // which the dictionary does not promise.
                _kinds.Add(key);
            }
            _last = key;
            Total++;
        }

        /// <summary>Number of verdicts added.</summary>
        public int Total { get; private set; }

        /// <summary>The verdict added last; empty before the first one.</summary>
        public string Last
        {
            get { return _last; }
        }

        /// <summary>Each kind once, in the order of first appearance.</summary>
        public IEnumerable<string> Kinds
        {
            // AsReadOnly wraps the live list, so later Add calls show through to earlier callers.
            get { return _kinds.AsReadOnly(); }
        }

        /// <summary>"kind:count,kind:count" in the order of first appearance; "-" when empty.</summary>
        public string Summary
        {
            get
            {
                if (_kinds.Count == 0) return "-";
                var sb = new StringBuilder();
                foreach (string kind in _kinds)
                {
                    if (sb.Length > 0) sb.Append(',');
                    // Example: Add("a"), Add("b"), Add("a") gives "a:2,b:1", with Last "a" and
                    // Total 3.
                    sb.Append(kind).Append(':').Append(_counts[kind].ToString(CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }
}
