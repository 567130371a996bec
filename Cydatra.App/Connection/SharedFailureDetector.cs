using System;

namespace Cydatra.App
{
    /// <summary>
    /// Within one connect circle: the same failure on different servers in a row points at a
    /// cause they share (this network, a filter on the way) rather than at the servers, so the
    /// rest of the circle is checked in a hurry.
    /// </summary>
    public sealed class SharedFailureDetector
    {
        /// <summary>Identical failures in a row that make the cause look shared.</summary>
        public const int SuspectStreak = 2;

        /// <summary>
        /// This holds only the previous failure's host. A, B, A with the same signature still
        /// counts a streak of 3.
        /// </summary>
        private string _lastHost;

        /// <summary>Failures in a row with the same signature, each on another server.</summary>
        public int Streak { get; private set; }

        /// <summary>The signature of the current streak: verdict/cause/error.</summary>
        public string Signature { get; private set; }

        public bool Suspected
        {
            get { return Streak >= SuspectStreak; }
        }

        public void Add(string verdict, string cause, string error, string host)
        {
            string signature = Part(verdict) + "/" + Part(cause) + "/" + Part(error);
            // The host is trimmed and lower-cased so the same server spelled differently does not
            // count as another one.
            string server = (host ?? string.Empty).Trim().ToLowerInvariant();
            // Streak > 0 guards the first Add, while Signature is still null.
            if (Streak > 0 && string.Equals(signature, Signature, StringComparison.Ordinal))
            {
                // The same server failing again says nothing about the others.
                if (!string.Equals(server, _lastHost, StringComparison.Ordinal))
                {
                    Streak++;
                }
            }
            else
            {
                Signature = signature;
                Streak = 1;
            }
            // This is updated even when the signature changes, so a new streak starts from the
            // server that broke the old one.
            _lastHost = server;
        }

        private static string Part(string value)
        {
            // "-" keeps the field positions: verdict "x", no cause and error "e" give "x/-/e".
            return string.IsNullOrEmpty(value) ? "-" : value;
        }
    }
}
