/*
 * Trial grant answers, notice kinds, notice marks, paywall targets and paywall verdicts.
 */
using System;

namespace Cydatra.Core
{
    public enum TrialGrantAnswer
    {
        /// <summary>
        /// NotStated is zero, so an answer that has no grant state set reads as NotStated.
        /// </summary>
        NotStated = 0,
        Granted = 1,
        Disabled = 2,
        AlreadyUsed = 3,
    }

    public enum TrialNoticeKind
    {
        LastDay = 0,
        Ended = 1,
    }

    /// <summary>
    /// The marks are bits that combine, for example LastDay | Paywall = 5; test a mark with a mask
    /// or HasFlag, not with ==.
    /// </summary>
    [Flags]
    public enum TrialNoticeMarks
    {
        None = 0,
        LastDay = 1,
        Ended = 2,
        Paywall = 4,
    }

    public enum TrialPaywallTarget
    {
        Plans = 0,
        Offer = 1,
    }

    public enum TrialPaywallVerdict
    {
        None = 0,
        Open = 1,
        Counted = 2,
        Deferred = 3,
        Unavailable = 4,
        Covered = Counted,
        Hold = Deferred,
    }
}
