using System;

namespace Cydatra.App.Content {
    /// <summary>
    /// The only URLs server content may open. The check is an exact domain
    /// allow-list: userinfo, explicit ports, non-DNS hosts, hosts with
    /// characters outside [a-z0-9.-] and starts-with lookalikes are rejected.
    /// </summary>
    public static class ContentUrl {
        /// <summary>Exact public domains, including subdomains.</summary>
        public static readonly string[] AllowedHosts = {
            "cydatra.example", "account.example", "account-mirror.example", "t.me",
            "apps.apple.com", "play.google.com",
        };

        /// <summary>
        /// Https with a non-empty host, no userinfo/port, length ≤ 2048, and a
        /// host that is exactly an allow-listed domain or a subdomain under one.
        /// </summary>
        public static bool IsAllowed(string url) {
            if (string.IsNullOrEmpty(url) || url.Length > 2048) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)) return false;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
            // Any explicit port other than 443 fails. An explicit ":443" still counts as the
            // default.
            if (!uri.IsDefaultPort) return false;
            // IP literals and other non-DNS hosts are refused, even when they reach an allowed
            // server.
            if (uri.HostNameType != UriHostNameType.Dns) return false;
            string host = uri.Host;
            // A trailing-dot host is refused outright rather than compared against the list.
            if (string.IsNullOrEmpty(host) || host.EndsWith(".", StringComparison.Ordinal)) return false;
            foreach (char c in host) {
                // Anything outside lowercase ASCII letters, digits, dot and hyphen fails,
                // including non-ASCII hosts as Host reports them.
                bool ok = c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '-';
                if (!ok) return false;
            }
            foreach (var allowed in AllowedHosts) {
                // The leading "." means "evilt.me" does not match "t.me", while "x.t.me" does.
                if (string.Equals(host, allowed, StringComparison.Ordinal)
                        || host.EndsWith("." + allowed, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Host of an allow-listed URL for the confirmation dialog.</summary>
        public static string HostOf(string url) {
            Uri uri;
            // The allow-list is not checked here. An unparsable URL gives an empty string.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return string.Empty;
            return uri.Host;
        }
    }
}
