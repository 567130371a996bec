using System;

namespace Cydatra.Core
{
    /// <summary>
    /// Проверка ключа подписки (ссылки), введённого пользователем или полученного от сервера.
    /// </summary>
    public static class SubscriptionKey
    {
        public const string NotAKeyText = "Это не похоже на ключ — проверьте, что скопировали его целиком";
        public const string LogEvent = "sub_url_bad";
        public const string SourceManual = "manual";
        public const string SourceServer = "server";

        public static SubUrlProblem Inspect(string raw, out string normalized)
        {
            normalized = null;
            if (raw == null) return SubUrlProblem.Empty;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return SubUrlProblem.Empty;

            Uri uri;
            // An absolute URI with another scheme, such as ftp, is reported as BadScheme and not
            // retried with https.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri))
            {
                if (!IsHttp(uri)) return SubUrlProblem.BadScheme;
                if (uri.Host.Length == 0) return SubUrlProblem.NoHost;
                normalized = trimmed;
                return SubUrlProblem.None;
            }

            if (!LooksLikeHostWithoutScheme(trimmed)) return SubUrlProblem.NotAUrl;
            string withScheme = "https://" + trimmed;
            if (!Uri.TryCreate(withScheme, UriKind.Absolute, out uri) || !IsHttp(uri) || uri.Host.Length == 0)
            {
                return SubUrlProblem.NotAUrl;
            }
            normalized = withScheme;
            return SubUrlProblem.None;
        }

        public static string Wire(SubUrlProblem problem)
        {
            switch (problem)
            {
                case SubUrlProblem.Empty: return "empty";
                case SubUrlProblem.NotAUrl: return "not_a_url";
                case SubUrlProblem.BadScheme: return "bad_scheme";
                case SubUrlProblem.NoHost: return "no_host";
                // None, and any value not listed above, maps to "none".
                default: return "none";
            }
        }

        public static string LogLine(bool manual, SubUrlProblem problem)
        {
            return LogEvent + " source=" + (manual ? SourceManual : SourceServer) + " reason=" + Wire(problem);
        }

        public static string Message(SubUrlProblem problem)
        {
            switch (problem)
            {
                case SubUrlProblem.NotAUrl:
                case SubUrlProblem.BadScheme:
                case SubUrlProblem.NoHost:
                    return NotAKeyText;
                // Empty and None return null instead of the not-a-key text.
                default:
                    return null;
            }
        }

        private static bool IsHttp(Uri uri)
        {
            return String.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeHostWithoutScheme(string trimmed)
        {
            for (int i = 0; i < trimmed.Length; i++)
            {
                // Any whitespace inside the text, such as two pasted fragments, makes it NotAUrl.
                if (Char.IsWhiteSpace(trimmed[i])) return false;
            }
            int slash = trimmed.IndexOf('/');
            string host = slash >= 0 ? trimmed.Substring(0, slash) : trimmed;
            // The part before the first slash must contain a dot and no colon, so "localhost/x"
            // fails for lack of a dot.
            return host.IndexOf('.') >= 0 && host.IndexOf(':') < 0;
        }
    }
}
