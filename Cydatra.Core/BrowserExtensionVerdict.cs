/*
 * Holds the result of one browser proxy check: the kind of holder, the culprit extension if any,
 * counts, timing and the profiles that could not be read.
 */
using System.Collections.Generic;

namespace Cydatra.Core
{
    public sealed class BrowserExtensionVerdict
    {
        public BrowserProxyHolder Holder;
        public BrowserCheckWhy Why;
        public BrowserCheckSource Source;
        public int Browsers;
        public BrowserExtensionFinding Culprit;
        public string Benign;
        public int Candidates;
        public int Holders;
        public int ProfilesSeen;
        public int ProfilesFailed;
        public int ElapsedMs;
        public readonly List<BrowserUnreadProfile> Unread = new List<BrowserUnreadProfile>();

        /// <summary>
        /// Only an extension or a policy counts; any other Holder value leaves Any false.
        /// </summary>
        public bool Any { get { return Holder == BrowserProxyHolder.Extension || Holder == BrowserProxyHolder.Policy; } }

        /// <summary>
        /// Matches entries through their Same method, skipping null entries in the list.
        /// </summary>
        public bool IsUnread(string browser, string profile)
        {
            foreach (BrowserUnreadProfile item in Unread)
            {
                if (item != null && item.Same(browser, profile))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
