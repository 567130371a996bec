/*
 * Holds an immutable record of one network adapter's name, description, interface type, up state,
 * metric and IP addresses; null names, descriptions and address lists become empty values.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Cydatra.Core
{
    public sealed class PingCardAdapter
    {
        public PingCardAdapter(string name, string description, int ifType, bool isUp, int metric,
            IList<IPAddress> addresses)
        {
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            IfType = ifType;
            IsUp = isUp;
            Metric = metric;
            // The addresses are copied into a new list before being wrapped read-only, so later
            // changes to the caller's list never reach this adapter.
            Addresses = new List<IPAddress>(addresses ?? new List<IPAddress>()).AsReadOnly();
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public int IfType { get; private set; }
        public bool IsUp { get; private set; }
        public int Metric { get; private set; }
        public IList<IPAddress> Addresses { get; private set; }
    }
}
