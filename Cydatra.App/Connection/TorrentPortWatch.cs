using System.Collections.Generic;
using System.Globalization;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Watches the ports torrent clients listen on during a full-traffic session. The ports
    /// seen on the first pass are the ones the session was set up with; a port that shows up
    /// later is not covered until the next connect. Announced once per run.
    /// </summary>
    public sealed class TorrentPortWatch
    {
        /// <summary>
        /// Every port ever seen. A port that disappears stays known, so its return is not counted
        /// as fresh.
        /// </summary>
        private readonly HashSet<int> _known = new HashSet<int>();
        private bool _baseline;

        /// <summary>True once the uncovered ports were reported; later passes are not needed.</summary>
        public bool Announced { get; private set; }

        /// <summary>Distinct ports seen so far.</summary>
        public int KnownCount
        {
            get { return _known.Count; }
        }

        /// <summary>
        /// Takes one pass; returns how many ports appeared that were not seen before. The first
        /// readable pass only sets the baseline. A pass that could not read the tables (null)
        /// changes nothing.
        /// </summary>
        public int Observe(IList<int> ports)
        {
            if (ports == null)
            {
                return 0;
            }
            int fresh = 0;
            foreach (int port in ports)
            {
                // Out-of-range values are skipped. A port repeated within one pass counts once,
                // because HashSet.Add returns false.
                if (port > 0 && port <= 65535 && _known.Add(port))
                {
                    fresh++;
                }
            }
            // The ports are added before the baseline check, so the first pass fills _known and
            // reports nothing. An empty first pass still sets the baseline, making every later
            // port fresh.
            if (!_baseline)
            {
                _baseline = true;
                return 0;
            }
            return fresh;
        }

        /// <summary>True the first time only: the finding is reported once.</summary>
        public bool TakeReport()
        {
            if (Announced)
            {
                return false;
            }
            // Set whether or not the caller actually sends the event.
            Announced = true;
            return true;
        }

        /// <summary>
        /// known is whatever the caller passes, such as KnownCount.
        /// </summary>
        public static TelemetryEvent UncoveredEvent(int fresh, int known)
        {
            return new TelemetryEvent
            {
                Type = TelemetryEventTypes.TorrentPortsUncovered,
                Level = "warning",
                Message = "fresh=" + fresh.ToString(CultureInfo.InvariantCulture),
                Data = new Dictionary<string, string>
                {
                    { "fresh", fresh.ToString(CultureInfo.InvariantCulture) },
                    { "known", known.ToString(CultureInfo.InvariantCulture) },
                },
            };
        }
    }
}
