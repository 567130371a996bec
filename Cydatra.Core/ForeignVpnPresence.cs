using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Cydatra.Core
{
    /// <summary>
    /// Whether a foreign VPN or virtual adapter sits beside ours, for the core-loss record.
    /// </summary>
    public static class ForeignVpnPresence
    {
        /// <summary>
        /// The wire form: <c>1</c> when foreign, <c>0</c> otherwise.
        /// </summary>
        public static string Wire(bool present)
        {
            // Same "1"/"0" encoding as during_connect.
            return present ? "1" : "0";
        }

        /// <summary>
        /// Whether an adapter candidate is a foreign VPN or virtual adapter.
        /// </summary>
        public static bool IsForeign(TunProcess.AdapterCandidate candidate)
        {
            // Loopback is never a foreign path, whatever its description.
            if (candidate.Type == NetworkInterfaceType.Loopback)
            {
                return false;
            }

            // Our own adapter must not count as foreign.
            if (TunProcess.LooksLikeOurAdapter(candidate.Name, candidate.Description, "Cydatra"))
            {
                return false;
            }

            // The candidate's own type is not passed on, so this step judges by name and
            // description alone.
            return NetworkRoutes.IsLikelyVpnOrVirtualAdapter(
                candidate.Name, candidate.Description, NetworkInterfaceType.Unknown);
        }

        /// <summary>
        /// Whether any foreign adapter is present in an adapter inventory.
        /// </summary>
        /// <param name="inventory">May be <c>null</c>.</param>
        public static bool Any(IList<TunProcess.AdapterCandidate> inventory)
        {
            // Null and an empty list both read as absent.
            if (inventory == null)
            {
                return false;
            }

            foreach (TunProcess.AdapterCandidate candidate in inventory)
            {
                if (IsForeign(candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Live probe on a fresh inventory; a failed probe reads as absent.
        /// </summary>
        public static bool Detect()
        {
            try
            {
                // Any exception while collecting reads as absent, so a "0" on the wire can also
                // mean the probe failed.
                return Any(TunProcess.CollectCandidates());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
