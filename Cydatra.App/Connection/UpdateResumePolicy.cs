using System;

namespace Cydatra.App
{
    /// <summary>
    /// After an update the installer leaves a mark so the new copy reconnects on its own.
    /// </summary>
    public static class UpdateResumePolicy
    {
        /// <summary>The install and restart happen within this; an older mark is a leftover.</summary>
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

        /// <summary>Clock jitter allowed for a mark that looks slightly ahead.</summary>
        public static readonly TimeSpan FutureSlack = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Resume only for a recent mark: a failed update found days later, or a mark dated
        /// well in the future (the clock moved), does not connect by itself.
        /// </summary>
        public static bool ShouldResume(DateTime markUtc, DateTime nowUtc)
        {
            // MinValue is treated as no mark.
            if (markUtc == DateTime.MinValue)
            {
                return false;
            }
            TimeSpan age = nowUtc - markUtc;
            if (age < TimeSpan.Zero)
            {
                // Example: a mark 1 minute ahead resumes; a mark 3 minutes ahead does not.
                return -age <= FutureSlack;
            }
            // Exactly 15 minutes old still resumes; 15 minutes and 1 second does not.
            return age <= Window;
        }
    }
}
