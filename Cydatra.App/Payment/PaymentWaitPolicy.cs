using System;

namespace Cydatra.App
{
    /// <summary>
    /// The payment screen's waiting stage: which caption it shows, when the server is taken
    /// not to have seen the payment page open, and when the copy link and its note show.
    /// </summary>
    internal static class PaymentWaitPolicy
    {
        /// <summary>
        /// Status answers (one per poll) the server gets to count the page opening before its
        /// silence means the page did not open.
        /// </summary>
        public const int OpenSeenAnswers = 6;

        /// <summary>How long the copy feedback replaces the caption.</summary>
        public static readonly TimeSpan CopyNoteTime = TimeSpan.FromSeconds(6);

        /// <summary>
        /// The page was opened in a browser through the server's counting link, the server has
        /// answered <see cref="OpenSeenAnswers"/> times, and it reports the page never opened.
        /// An answer without the counters says nothing.
        /// </summary>
        public static bool ServerMissedOpen(int pollAnswers, bool openUrlIsGo, bool openedInBrowser,
            int? confirmationOpenCount, DateTime? confirmationOpenedAtUtc)
        {
            // Only the counting link reports openings. Before six answers, the server's silence
            // proves nothing.
            if (!openUrlIsGo || !openedInBrowser || pollAnswers < OpenSeenAnswers)
            {
                return false;
            }
            // An answer carrying neither counter can neither confirm nor deny the opening.
            if (!confirmationOpenCount.HasValue && !confirmationOpenedAtUtc.HasValue)
            {
                return false;
            }
            // Any opening time, or a count above zero, means the page was seen. A count of 0 or
            // less with no time means it was missed.
            return !confirmationOpenedAtUtc.HasValue
                && (!confirmationOpenCount.HasValue || confirmationOpenCount.Value <= 0);
        }

        /// <summary>
        /// The caption of the waiting stage, the most telling state first: back from the page
        /// and checking; no browser that can pay; the browser did not open; the server did not
        /// see the page; opened only through the shell; opened; not opened yet.
        /// </summary>
        public static PaymentWaitCaption CaptionFor(bool checking, bool openedInBrowser, bool openedByShellOnly,
            bool openFailed, bool serverUnseen, bool noUsableBrowser)
        {
            // Order decides the caption. Checking beats everything, and serverUnseen or shell-only
            // matter only once the page was opened in a browser.
            if (checking)
            {
                return PaymentWaitCaption.Checking;
            }
            if (noUsableBrowser)
            {
                return PaymentWaitCaption.NoUsableBrowser;
            }
            if (openFailed)
            {
                return PaymentWaitCaption.OpenFailed;
            }
            if (openedInBrowser && serverUnseen)
            {
                return PaymentWaitCaption.NotSeen;
            }
            if (openedInBrowser && openedByShellOnly)
            {
                return PaymentWaitCaption.ShellOnly;
            }
            return openedInBrowser ? PaymentWaitCaption.Opened : PaymentWaitCaption.NotOpened;
        }

        /// <summary>The copy feedback is shown for <see cref="CopyNoteTime"/> after the copy.</summary>
        public static bool ShowsCopyNote(bool hasNote, TimeSpan sinceNote)
        {
            // A negative interval (clock set back) hides the note rather than showing it.
            return hasNote && sinceNote >= TimeSpan.Zero && sinceNote < CopyNoteTime;
        }

        /// <summary>
        /// The copy-link button: only for a safe payment link, once the page was tried (opened,
        /// failed to open, or checked after a return); before that the open button is enough.
        /// </summary>
        public static bool ShowsCopyLink(bool safeUrl, bool checking, bool openedInBrowser, bool openFailed)
        {
            // An unsafe link never gets the button, whatever stage the screen is in.
            return safeUrl && (checking || openedInBrowser || openFailed);
        }
    }
}
