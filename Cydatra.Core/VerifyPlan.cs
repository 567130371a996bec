using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cydatra.Core
{
    /// <summary>
    /// What one connect verification probes: P1 is a TCP connect to the node, P2 an HTTP 204
    /// through the tunnel (or through the local HTTP proxy of the core), P3 the direct
    /// baseline that tells "no internet" from "dead node". Built by <see cref="VerifyPolicy"/>.
    /// </summary>
    public sealed class VerifyPlan
    {
        private readonly ReadOnlyCollection<ProbeTarget> _p3Targets;

        /// <summary>
        /// Targets that are null, have an empty host or a port of 0 or less are dropped, so
        /// P3Targets holds only dialable entries. A null sequence gives an empty list.
        /// </summary>
        public VerifyPlan(string p1Host, int p1Port, bool p2ViaLocalProxy, int localHttpPort,
            bool ownedProbeAllowed, IEnumerable<ProbeTarget> p3Targets)
        {
            // A null host is stored as empty, so P1Host is never null.
            P1Host = p1Host ?? string.Empty;
            P1Port = p1Port;
            P2ViaLocalProxy = p2ViaLocalProxy;
            LocalHttpPort = localHttpPort;
            OwnedProbeAllowed = ownedProbeAllowed;
            var targets = new List<ProbeTarget>();
            if (p3Targets != null)
            {
                foreach (ProbeTarget target in p3Targets)
                {
                    if (target != null && target.Host.Length > 0 && target.Port > 0) targets.Add(target);
                }
            }
            // The list is a private copy, so later changes to the caller's sequence do not reach
            // P3Targets.
            _p3Targets = new ReadOnlyCollection<ProbeTarget>(targets);
        }

        /// <summary>Node address for the TCP probe (the pinned IP in full-tunnel mode).</summary>
        public string P1Host { get; private set; }

        public int P1Port { get; private set; }

        /// <summary>True: P2 goes through the core's local HTTP proxy; false: straight into the tunnel.</summary>
        public bool P2ViaLocalProxy { get; private set; }

        /// <summary>Port of the core's local HTTP inbound; 0 when P2 does not use it.</summary>
        public int LocalHttpPort { get; private set; }

        /// <summary>Whether the own probe host may be asked at all (its path must cross the tunnel).</summary>
        public bool OwnedProbeAllowed { get; private set; }

        /// <summary>Direct baseline targets, reached outside the tunnel; empty when there are none.</summary>
        public ReadOnlyCollection<ProbeTarget> P3Targets
        {
            get { return _p3Targets; }
        }
    }
}
