/*
 * Reduces the default route to a comparable string and tells whether two such strings differ;
 * "none" stands for no route.
 */
using System;

namespace Cydatra.Core {
    /// <summary>
    /// Подпись маршрута по умолчанию и решение, сменился ли он на самом деле.
    /// </summary>
    public static class UplinkChangePolicy {
        public const string NoUplink = "none";

        public static string Signature(DefaultRoute route) {
            if (route == null) {
                return NoUplink;
            }

            // An on-link route gives "onlink|" followed by gateway and interface address joined by
            // '|'; null parts concatenate as empty text.
            return (route.IsOnLink ? "onlink|" : "gw|") + route.Gateway + "|" + route.InterfaceAddress;
        }

        public static bool IsRealChange(string previous, string current) {
            // A missing signature on either side counts as a change.
            if (previous == null || current == null) {
                return true;
            }

            return !string.Equals(previous, current, StringComparison.Ordinal);
        }
    }
}
