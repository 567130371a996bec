using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
	/// <summary>
	/// One extension that holds a proxy permission, found in one profile of
	/// one browser. Several records can share an Id: one extension installed
	/// into two profiles is two separate findings.
	/// </summary>
	public sealed class BrowserExtensionFinding
	{
		public string Browser;

		public string Profile;

		public bool Active;

		public string Id;
		public string Name;
		public bool Enabled;

		/// <summary>
		/// The manifest asks for <c>proxy</c>.
		/// </summary>
		public bool DeclaresProxy;

		/// <summary>
		/// False alone never means safe — the caller must check
		/// <see cref="BrowserExtensionReport.Scanned"/> first.
		/// </summary>
		public bool HoldsProxy;

		public long UpdatedAt;

		public string Popup;
	}

	/// <summary>
	/// One profile that exists on disk but whose settings file did not load.
	/// Identity is the browser and profile pair; the profile compares
	/// case-insensitively.
	/// </summary>
	public sealed class BrowserUnreadProfile
	{
		public readonly string Browser;
		public readonly string Profile;

		public BrowserUnreadProfile(string browser, string profile)
		{
			Browser = browser;
			Profile = profile;
		}

		/// <summary>
		/// The browser must match exactly, case included; only the profile name is case-folded. A
		/// null profile on either side counts as empty, so (b, null) and (b, "") name the same
		/// profile.
		/// </summary>
		public bool Same(string browser, string profile)
		{
			return string.Equals(Browser, browser, StringComparison.Ordinal)
				&& string.Equals(
					Profile ?? string.Empty, profile ?? string.Empty,
					StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// The full picture of what is installed, so a caller can never mistake
	/// "nothing holds a proxy right now" for "never checked".
	/// </summary>
	public sealed class BrowserExtensionReport
	{
		/// <summary>
		/// Scanned is derived from this count alone. If it stays at zero, callers treat even a
		/// non-empty Findings list as unchecked, and an empty one can't be told apart from a
		/// profile that holds nothing.
		/// </summary>
		public int ProfilesSeen;
		public int ProfilesFailed;
		public int BrowsersSeen;
		public int ElapsedMs;

		/// <summary>
		/// True once at least one profile was read — the only condition
		/// under which <see cref="Findings"/> may be believed.
		/// </summary>
		public bool Scanned { get { return ProfilesSeen > 0; } }

		public readonly List<BrowserExtensionFinding> Findings =
			new List<BrowserExtensionFinding>();

		/// <summary>
		/// Every profile that failed to load, by browser and profile name.
		/// </summary>
		public readonly List<BrowserUnreadProfile> Unread =
			new List<BrowserUnreadProfile>();
	}
}
