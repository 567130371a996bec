/*
 * Decides whether tray notices about support messages and offers are shown, blinked or flashed,
 * and which screen a balloon click opens. Most support checks come in pairs: the caller asks a
 * Should method, then stores the baseline returned by the matching After method. The same count or
 * id then does not trigger again until it rises past that baseline. Stored baselines below zero
 * are treated as zero throughout.
 */
using System;

namespace Cydatra.Core
{
    public static class TrayNoticePolicy
    {
        /// <summary>
        /// A service balloon counts as on screen for 8000 ms after it is shown. During that time,
        /// clicks go to the main window.
        /// </summary>
        public const int ServiceBalloonClickWindowMs = 8000;

        /// <summary>
        /// Shows only when the newest message id is above the stored id. A known unread count of
        /// zero suppresses it, but an unknown count does not. Example: lastId 7, notifiedId 5,
        /// unread null gives true, while unread 0 gives false.
        /// </summary>
        public static bool ShouldShowSupportById(int? lastId, int? unread, int notifiedId)
        {
            if (!lastId.HasValue || lastId.Value <= Normalize(notifiedId))
            {
                return false;
            }
            return !unread.HasValue || unread.Value > 0;
        }

        /// <summary>
        /// The baseline never moves down. Example: lastId 3 with notifiedId -1 normalizes to 0 and
        /// returns 3, while a null lastId returns 0.
        /// </summary>
        public static int SupportNotifiedIdAfter(int? lastId, int notifiedId)
        {
            int baseline = Normalize(notifiedId);
            if (!lastId.HasValue || lastId.Value <= baseline)
            {
                return baseline;
            }
            return lastId.Value;
        }

        /// <summary>
        /// Count-based variant: shows only when the unread count exceeds the stored count. A null
        /// count never shows.
        /// </summary>
        public static bool ShouldShowSupport(int? unread, int notified)
        {
            return unread.HasValue && unread.Value > Normalize(notified);
        }

        /// <summary>
        /// After showing, the current count becomes the baseline, and a null count resets it to 0.
        /// The blink and taskbar-flash pairs below follow the same rule.
        /// </summary>
        public static int SupportBaselineAfterShow(int? unread)
        {
            return unread.HasValue ? unread.Value : 0;
        }

        public static bool ShouldBlinkSupport(int? unread, int seen)
        {
            return unread.HasValue && unread.Value > Normalize(seen);
        }

        public static int SupportSeenAfterOpen(int? unread)
        {
            return unread.HasValue ? unread.Value : 0;
        }

        public static bool ShouldFlashSupportTaskbar(int? unread, int flashed)
        {
            return unread.HasValue && unread.Value > Normalize(flashed);
        }

        public static int SupportFlashBaselineAfterFlash(int? unread)
        {
            return unread.HasValue ? unread.Value : 0;
        }

        /// <summary>
        /// Without showing anything, the baseline can only fall. Example: unread 2 with notified 5
        /// returns 2, so a later rise to 3 shows again. Unread 6 keeps the baseline at 5.
        /// </summary>
        public static int SupportBaselineWithoutShow(int? unread, int notified)
        {
            int baseline = Normalize(notified);
            if (!unread.HasValue)
            {
                return baseline;
            }
            return unread.Value < baseline ? unread.Value : baseline;
        }

        /// <summary>
        /// Each campaign id is shown once, compared case-sensitively. An empty or null id never
        /// shows.
        /// </summary>
        public static bool ShouldShowOffer(bool pending, string campaignId, string notifiedCampaignId)
        {
            return pending
                && !string.IsNullOrEmpty(campaignId)
                && !string.Equals(campaignId, notifiedCampaignId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A negative elapsed time counts as not on screen.
        /// </summary>
        public static bool ServiceBalloonOnScreen(int msSinceShown)
        {
            return msSinceShown >= 0 && msSinceShown < ServiceBalloonClickWindowMs;
        }

        /// <summary>
        /// While a service balloon may still be visible, the kind is ignored.
        /// </summary>
        public static TrayNoticeTarget ClickTarget(TrayNoticeKind kind, bool serviceBalloonOnScreen)
        {
            if (serviceBalloonOnScreen)
            {
                return TrayNoticeTarget.MainWindow;
            }
            return ClickTarget(kind);
        }

        /// <summary>
        /// Kinds not listed here fall back to the main window.
        /// </summary>
        public static TrayNoticeTarget ClickTarget(TrayNoticeKind kind)
        {
            switch (kind)
            {
                case TrayNoticeKind.Support:
                    return TrayNoticeTarget.Support;
                case TrayNoticeKind.Offer:
                    return TrayNoticeTarget.Offer;
                case TrayNoticeKind.TrialLastDay:
                    return TrayNoticeTarget.Plans;
                case TrayNoticeKind.TrialEnded:
                    return TrayNoticeTarget.TrialPaywall;
                case TrayNoticeKind.SubscriptionExpiring:
                case TrayNoticeKind.SubscriptionEnded:
                    return TrayNoticeTarget.Plans;
                default:
                    return TrayNoticeTarget.MainWindow;
            }
        }

        public static bool IsTrialNotice(TrayNoticeKind kind)
        {
            return kind == TrayNoticeKind.TrialLastDay
                || kind == TrayNoticeKind.TrialEnded;
        }

        public static bool IsServiceNotice(TrayNoticeKind kind)
        {
            return kind == TrayNoticeKind.SubscriptionExpiring
                || kind == TrayNoticeKind.SubscriptionEnded;
        }

        private static int Normalize(int notified)
        {
            return notified < 0 ? 0 : notified;
        }
    }
}
