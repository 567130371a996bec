using System;
using System.Collections.Generic;
using System.Globalization;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// One connect circle over the servers of the list: each server is tried once, in list
    /// order from where the circle started; when all have failed, the list may be fetched
    /// once more and the servers it brings that were not tried yet get their turn.
    /// </summary>
    public sealed class FailoverPolicy
    {
        /// <summary>
        /// Keys come from NodeKey. The comparison is ordinal, so the user part must match exactly.
        /// The host part is already lower-cased there.
        /// </summary>
        private readonly HashSet<string> _tried = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _probeFailReported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Servers tried in this circle.</summary>
        public int TriedCount
        {
            get { return _tried.Count; }
        }

        /// <summary>True once the circle has spent its one list refresh.</summary>
        public bool RefreshUsed { get; private set; }

        /// <summary>
        /// Identity of a server within a circle: protocol, address, transport variant and the
        /// user it is entered with. A refreshed list with new keys counts as new servers.
        /// </summary>
        public static string NodeKey(VlessLink link)
        {
            if (link == null)
            {
                // A null link gets the empty key, which MarkTried never records.
                return string.Empty;
            }
            // The host is trimmed and lower-cased, so a list entry " Example.COM " on port 443
            // gives "…|example.com:443|…" and matches a server already tried.
            return link.Protocol + "|" + (link.Host ?? string.Empty).Trim().ToLowerInvariant()
                + ":" + link.Port.ToString(CultureInfo.InvariantCulture)
                + "|" + ClientCaps.VariantLabel(link) + "|" + link.NodeIdentity;
        }

        /// <summary>
        /// Where the circle starts: the server the last session was on, so a reconnect comes
        /// back to where it was; another server first when <paramref name="preferDifferent"/>
        /// (a reconnect loop or a crash on that server); otherwise the top of the list.
        /// </summary>
        public static VlessLink ChooseStart(IList<VlessLink> profiles, string heldKey, bool preferDifferent)
        {
            if (profiles == null || profiles.Count == 0)
            {
                return null;
            }
            if (string.IsNullOrEmpty(heldKey))
            {
                return profiles[0];
            }
            int held = IndexOf(profiles, heldKey);
            if (held < 0)
            {
                return profiles[0];
            }
            if (!preferDifferent)
            {
                return profiles[held];
            }
            // This walks forward from the held server and wraps round. Entries with the held key
            // are skipped, so with [A, A, B] and A held, B is chosen.
            for (int step = 1; step < profiles.Count; step++)
            {
                VlessLink other = profiles[(held + step) % profiles.Count];
                if (other != null && !string.Equals(NodeKey(other), heldKey, StringComparison.Ordinal))
                {
                    return other;
                }
            }
            // Every other entry is null or the same server, so the circle stays on it rather than
            // returning nothing.
            return profiles[held];
        }

        /// <summary>
        /// Empty keys are not recorded, so they never make a server count as tried.
        /// </summary>
        public void MarkTried(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                _tried.Add(key);
            }
        }

        public bool HasUntried(IList<VlessLink> profiles)
        {
            if (profiles == null)
            {
                return false;
            }
            foreach (VlessLink link in profiles)
            {
                if (link != null && !_tried.Contains(NodeKey(link)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The next server not tried yet, going down the list from <paramref name="afterKey"/>
        /// and wrapping round; from the top when that server is not in the list. Null when
        /// every server has been tried.
        /// </summary>
        public VlessLink NextUntried(IList<VlessLink> profiles, string afterKey)
        {
            if (profiles == null || profiles.Count == 0)
            {
                return null;
            }
            // This is -1 when afterKey is empty or not listed, so step 1 lands on index 0 and the
            // walk starts at the top.
            int from = string.IsNullOrEmpty(afterKey) ? -1 : IndexOf(profiles, afterKey);
            // Steps run up to Count, so the afterKey server itself is checked last, after the
            // wrap. With from = -1 and Count = 3 the indices are 0, 1, 2.
            for (int step = 1; step <= profiles.Count; step++)
            {
                VlessLink candidate = profiles[(from + step + profiles.Count) % profiles.Count];
                if (candidate != null && !_tried.Contains(NodeKey(candidate)))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>The list is fetched again once per circle, and only after every server failed.</summary>
        public bool ShouldRefreshSubscription(IList<VlessLink> profiles)
        {
            return !RefreshUsed && !HasUntried(profiles);
        }

        /// <summary>
        /// Spends the refresh; true when the fetched list (null when the fetch failed) brings a
        /// usable server that was not tried yet.
        /// </summary>
        public bool RegisterRefresh(IList<VlessLink> refreshed)
        {
            // The refresh is spent even when the fetch failed, so a failing fetch is not repeated
            // within the circle.
            RefreshUsed = true;
            if (refreshed == null)
            {
                return false;
            }
            // Only links kept by SelectBuildable count. A refreshed list whose new servers cannot
            // be built does not reopen the circle.
            return HasUntried(XrayTransport.SelectBuildable(refreshed).Links);
        }

        /// <summary>A server's probe failure is reported once per circle.</summary>
        public bool ShouldEmitProbeFail(string key)
        {
            // HashSet.Add returns false for a key already present. A null key maps to the empty
            // key, so all null keys share one report.
            return _probeFailReported.Add(key ?? string.Empty);
        }

        private static int IndexOf(IList<VlessLink> profiles, string key)
        {
            for (int i = 0; i < profiles.Count; i++)
            {
                if (profiles[i] != null && string.Equals(NodeKey(profiles[i]), key, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>Why a connect circle stopped without a working server.</summary>
    public static class FailoverStopReasons
    {
        /// <summary>Every server was tried.</summary>
        public const string Circle = "circle";

        /// <summary>The time ceiling ran out with servers left untried.</summary>
        public const string Budget = "budget";

        /// <summary>
        /// The stop reason follows from whether servers remain untried.
        /// </summary>
        public static string Of(bool hasUntried)
        {
            return hasUntried ? Budget : Circle;
        }
    }
}
