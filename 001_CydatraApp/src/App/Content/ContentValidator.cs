using System;
using System.Collections.Generic;
using System.Text;
using Cydatra.Core;

namespace Cydatra.App.Content
{
    /// <summary>
    /// Whether a stored or fetched content body is a usable v1 envelope for this build:
    /// within the response cap, a JSON object, parseable by <see cref="ContentModel"/>, and not
    /// written for another client build. The server echoes the <c>build</c>/<c>ver</c> it was
    /// asked for (see <see cref="ContentApi"/>); a body that names another build is refused with
    /// <see cref="BuildMismatchReason"/>, which callers treat as foreign, not corrupt.
    /// </summary>
    internal static class ContentValidator
    {
        public const string BuildMismatchReason = "build_mismatch";

        private const string EmptyReason = "empty";
        private const string TooLargeReason = "too_large";
        private const string NotJsonReason = "not_json";
        private const string NotEnvelopeReason = "not_envelope";

        /// <summary>Valid for the running build.</summary>
        public static bool Validate(string body)
        {
            string keep;
            return Validate(body, out keep, null);
        }

        /// <summary>
        /// Valid for <paramref name="build"/> (<c>build/ver</c>, e.g. <c>legacy/1.4.119</c>;
        /// null — the running build). <paramref name="keep"/> gets the slot names the envelope
        /// keeps after parsing, comma-joined in ordinal order, or null when the body is refused.
        /// </summary>
        public static bool Validate(string body, out string keep, string build)
        {
            ContentEnvelope envelope;
            string reason = Check(body, build, out envelope);
            if (reason != null)
            {
                keep = null;
                return false;
            }
            var slots = new List<string>(envelope.Docs.Keys);
            slots.Sort(StringComparer.Ordinal);
            keep = string.Join(",", slots.ToArray());
            return true;
        }

        /// <summary>Why the body is refused for the running build; null when it is valid.</summary>
        public static string ReasonCode(string body)
        {
            ContentEnvelope envelope;
            return Check(body, null, out envelope);
        }

        private static string Check(string body, string build, out ContentEnvelope envelope)
        {
            envelope = null;
            if (string.IsNullOrEmpty(body)) return EmptyReason;
            if (Encoding.UTF8.GetByteCount(body) > ContentModel.MaxResponseBytes) return TooLargeReason;

            Dictionary<string, object> root;
            try
            {
                root = Json.ParseObject(body);
            }
            catch (Exception)
            {
                return NotJsonReason;
            }
            if (root == null) return NotJsonReason;

            if (!SameBuild(Json.GetString(root, "build"), Json.GetString(root, "ver"), build ?? AppSettings.AppTag))
                return BuildMismatchReason;

            envelope = ContentModel.ParseEnvelope(root);
            return envelope == null ? NotEnvelopeReason : null;
        }

        /// <summary>
        /// A body without build fields fits any build; otherwise each field it names must match
        /// the expected <c>build/ver</c> exactly.
        /// </summary>
        private static bool SameBuild(string bodyBuild, string bodyVer, string expected)
        {
            string expectedBuild = expected;
            string expectedVer = null;
            int slash = expected.IndexOf('/');
            if (slash >= 0)
            {
                expectedBuild = expected.Substring(0, slash);
                expectedVer = expected.Substring(slash + 1);
            }
            if (!string.IsNullOrEmpty(bodyBuild)
                && !string.Equals(bodyBuild, expectedBuild, StringComparison.Ordinal)) return false;
            if (!string.IsNullOrEmpty(bodyVer) && expectedVer != null
                && !string.Equals(bodyVer, expectedVer, StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
