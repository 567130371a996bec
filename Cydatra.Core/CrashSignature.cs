using System;
using System.Collections.Generic;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// <para>
    /// The causal chain of a core that panicked mid-session: the panic header followed by the frames
    /// of the panicking goroutine, distinct from the enumerated <c>code</c>
    /// (<see cref="CoreCrashEvent"/>) and from the <c>crash_at</c> site
    /// (<see cref="CoreCrashEvent.CrashAtWire"/>).
    /// </para>
    /// <para>
    /// Function identities and runtime panic titles only: argument values, addresses and paths are
    /// kept out by the link alphabet.
    /// </para>
    /// </summary>
    public static class CrashSignature
    {
        /// <summary>
        /// The most links a signature carries, header included.
        /// </summary>
        public const int MaxLinks = 10;

        /// <summary>A cap on a single link so one long name cannot dominate the value.</summary>
        public const int MaxLinkLength = 120;

        /// <summary>The ceiling for the whole value.</summary>
        public const int MaxLength = 700;

        /// <summary>Separates links. Pipe, not slash: module paths contain slashes.</summary>
        public const string Separator = " | ";

        private const string FatalMarker = "fatal_error";
        private const string PanicMarker = "panic";

        /// <summary>
        /// The causal chain for the run this client started, or <c>null</c> when it shows none.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Pure: no I/O. Takes the same tail <see cref="CoreFailureClassifier.Classify"/> takes,
        /// bounded by the same fresh-run segmentation and passed through
        /// <see cref="CoreLogTailRedactor.Anonymize"/> first.
        /// </para>
        /// <para>
        /// Returns <c>null</c> rather than a partial value when the result is not well-formed.
        /// </para>
        /// </remarks>
        /// <param name="coreLogTail">The log+error tail for the run.</param>
        /// <returns>
        /// <c>panic:runtime.boundsError[…] | (*Type).Method</c>, or <c>null</c>.
        /// </returns>
        public static string Build(string coreLogTail)
        {
            if (string.IsNullOrEmpty(coreLogTail))
            {
                return null;
            }

            // Only the current run's segment is searched; an empty segment gives null just as an
            // empty tail does.
            string fresh = CoreFailureClassifier.FreshSegment(coreLogTail);
            if (fresh.Length == 0)
            {
                return null;
            }

            // Anonymize runs before any parsing, so headers and frames are read from redacted
            // text. Splitting on '\n' alone leaves a trailing '\r', which the Trim calls below
            // remove.
            string[] lines = CoreLogTailRedactor.Anonymize(fresh).Split('\n');

            // Anchored on the panic header.
            int header = -1;
            // Reassigned on every line; after the break it holds the matched header link, and when
            // nothing matches, header stays -1 and the result is null.
            string head = null;
            for (int i = 0; i < lines.Length; i++)
            {
                head = HeaderLink(lines[i]);
                if (head != null)
                {
                    header = i;
                    break;
                }
            }

            if (header < 0)
            {
                return null;
            }

            List<string> links = new List<string> { head };

            // Go names the goroutine whose stack this is on the "goroutine N [state]:" line after the
            // title; only frames below it are taken. The next goroutine's stack ends the chain.
            bool bodyStarted = false;
            // The header counts toward MaxLinks, so at most nine frames follow it.
            for (int i = header + 1; i < lines.Length && links.Count < MaxLinks; i++)
            {
                string raw = lines[i].Trim();

                // The first "goroutine " line only opens the body; a second one belongs to another
                // goroutine and ends the chain.
                if (raw.StartsWith("goroutine ", StringComparison.Ordinal))
                {
                    if (bodyStarted)
                    {
                        break;
                    }

                    bodyStarted = true;
                    continue;
                }

                string frame = FrameLink(raw);
                // Adjacent repeats, such as a recursing function, collapse to one link so they do
                // not use up the slots. Repeats that are not adjacent are kept.
                if (frame == null || frame == links[links.Count - 1])
                {
                    continue;
                }

                links.Add(frame);
            }

            // Join may drop trailing links to stay within MaxLength, so the chain can end short of
            // what was collected.
            string signature = Join(links);

            // Re-validated through the same predicate a reader would apply; a value that fails it is
            // absent, never emitted.
            return IsWellFormed(signature) ? signature : null;
        }

        /// <summary>
        /// Whether a value satisfies the crash-identity contract — the bounded, allow-listed,
        /// path-free form.
        /// </summary>
        public static bool IsWellFormed(string signature)
        {
            if (string.IsNullOrEmpty(signature) || signature.Length > MaxLength)
            {
                return false;
            }

            string[] links = signature.Split(new[] { Separator }, StringSplitOptions.None);
            if (links.Length < 1 || links.Length > MaxLinks)
            {
                return false;
            }

            foreach (string link in links)
            {
                // An empty link fails, so a leading, trailing or doubled separator makes the whole
                // value ill-formed.
                if (link.Length == 0 || link.Length > MaxLinkLength)
                {
                    return false;
                }

                foreach (char ch in link)
                {
                    if (!IsAllowed(ch))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The header line as a link: the marker the wire will carry, plus the runtime's own panic
        /// title with its volatile tail removed.
        /// </summary>
        private static string HeaderLink(string line)
        {
            string marker = CoreFailureClassifier.PanicHeaderPrefix(line);
            if (marker == null)
            {
                return null;
            }

            // Any marker that starts with "panic" goes on the wire as "panic"; every other marker
            // becomes "fatal_error".
            string wire = marker.StartsWith(PanicMarker, StringComparison.Ordinal) ? PanicMarker : FatalMarker;

            // The title is what follows the matched prefix on the same line, cut at the first colon
            // so `nil pointer dereference` stays while `nil pointer dereference: 0xc000…` does not.
            string trimmed = line.Trim();
            string rest = trimmed.Length > marker.Length ? trimmed.Substring(marker.Length).Trim() : string.Empty;

            int cut = rest.IndexOf(':');
            // A colon right after the marker means there is no title, and the bare marker is the
            // link.
            if (cut == 0)
            {
                return wire;
            }

            string title = Sanitize(cut < 0 ? rest : rest.Substring(0, cut));
            // A title that Sanitize strips down to nothing also leaves the bare marker.
            return title.Length == 0 ? wire : wire + ":" + title;
        }

        /// <summary>
        /// A frame as a link: the vendor-trimmed function identity with the package boundary
        /// rendered as a dot rather than a slash.
        /// </summary>
        private static string FrameLink(string line)
        {
            string frame = CoreFailureClassifier.FrameOf(line);
            if (frame == null)
            {
                return null;
            }

            // Slashes become dots before Sanitize. Sanitize drops '/', which would otherwise fuse
            // adjacent package segments into one name.
            string name = Sanitize(CoreFailureClassifier.TrimVendor(frame).Replace('/', '.'));
            return name.Length == 0 ? null : name;
        }

        /// <summary>Keeps the allowed characters and drops the rest.</summary>
        /// <remarks>
        /// Spaces become single underscores rather than being dropped, so
        /// <c>invalid memory address or nil pointer dereference</c> stays readable as
        /// <c>invalid_memory_address_or_nil_pointer_dereference</c>.
        /// </remarks>
        private static string Sanitize(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return string.Empty;
            }

            StringBuilder clean = new StringBuilder(token.Length);
            bool separated = false;

            foreach (char c in token)
            {
                // Spaces and tabs map to '_'. Runs of them, including literal underscores,
                // collapse to one, and leading ones are dropped: "a  b" gives "a_b".
                char mapped = c == ' ' || c == '\t' ? '_' : c;
                if (!IsAllowed(mapped))
                {
                    continue;
                }

                if (mapped == '_')
                {
                    if (separated || clean.Length == 0)
                    {
                        continue;
                    }

                    separated = true;
                }
                else
                {
                    separated = false;
                }

                clean.Append(mapped);
                // Stopping at MaxLinkLength caps the output; the TrimEnd below can only shorten it
                // further.
                if (clean.Length >= MaxLinkLength)
                {
                    break;
                }
            }

            // Trailing punctuation is removed, so "foo." gives "foo". The result can be empty, and
            // callers treat empty as no link or no title.
            return clean.ToString().TrimEnd('_', '.', ':', '-');
        }

        /// <summary>
        /// The link alphabet: ASCII letters and digits, and <c>_ . $ &lt; &gt; : -</c>.
        /// </summary>
        /// <remarks>No slash, no space, no backslash — so no path can enter by construction.</remarks>
        private static bool IsAllowed(char ch)
        {
            // Neither '|' nor space is allowed, so no link can contain Separator, and
            // IsWellFormed's split recovers the links exactly.
            return (ch >= 'a' && ch <= 'z')
                || (ch >= 'A' && ch <= 'Z')
                || (ch >= '0' && ch <= '9')
                || ch == '_'
                || ch == '.'
                || ch == '$'
                || ch == '<'
                || ch == '>'
                || ch == ':'
                || ch == '-';
        }

        /// <summary>
        /// Joins links in order, stopping before the ceiling rather than through it.
        /// </summary>
        private static string Join(IList<string> links)
        {
            StringBuilder value = new StringBuilder();

            foreach (string link in links)
            {
                // Only links after the first pay for the separator. Ten 120-char links would need
                // 1227 chars; five take 5*120+4*3=612, and a sixth would add 123, reaching 735 >
                // 700, so Join stops at five. Later links are dropped even if they are shorter, so
                // the value is always a prefix of the chain.
                int added = value.Length == 0 ? link.Length : Separator.Length + link.Length;
                if (value.Length + added > MaxLength)
                {
                    break;
                }

                if (value.Length > 0)
                {
                    value.Append(Separator);
                }

                value.Append(link);
            }

            return value.ToString();
        }
    }
}
