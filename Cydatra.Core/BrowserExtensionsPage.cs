using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// Where a browser shows an extension, and how to start that browser on it. The own page
    /// of a Chromium extension (chrome-extension://id/popup) opens from the command line; the
    /// browsers' internal extension pages (chrome://extensions and the like) do not, so for
    /// those the browser is started and the address is handed to the customer to paste.
    /// </summary>
    public static class BrowserExtensionsPage
    {
        private const string ExtensionScheme = "chrome-extension://";
        private const string FirefoxAddons = "about:addons";
        /// <summary>
        /// Longest profile folder name passed to the browser; a longer one is refused, not cut.
        /// </summary>
        private const int MaxProfileChars = 64;

        // Browser word, internal page scheme, App Paths name (null: none of its own), install
        // paths: the first segment names the root (local, pf, pf86, pfw) and the rest is below it.
        private static readonly Install[] Installs = new Install[]
        {
            new Install("chrome", "chrome", "chrome.exe", true,
                @"pf\Google\Chrome\Application\chrome.exe", @"pf86\Google\Chrome\Application\chrome.exe",
                @"pfw\Google\Chrome\Application\chrome.exe", @"local\Google\Chrome\Application\chrome.exe"),
            new Install("edge", "edge", "msedge.exe", true,
                @"pf86\Microsoft\Edge\Application\msedge.exe", @"pf\Microsoft\Edge\Application\msedge.exe",
                @"pfw\Microsoft\Edge\Application\msedge.exe"),
            new Install("yandex", "browser", null, true,
                @"local\Yandex\YandexBrowser\Application\browser.exe", @"pf\Yandex\YandexBrowser\Application\browser.exe",
                @"pf86\Yandex\YandexBrowser\Application\browser.exe"),
            new Install("opera", "opera", null, true,
                @"local\Programs\Opera\launcher.exe", @"local\Programs\Opera\opera.exe",
                @"pf\Opera\launcher.exe", @"pf86\Opera\launcher.exe"),
            new Install("operagx", "opera", null, true,
                @"local\Programs\Opera GX\launcher.exe", @"local\Programs\Opera GX\opera.exe"),
            new Install("brave", "brave", "brave.exe", true,
                @"pf\BraveSoftware\Brave-Browser\Application\brave.exe", @"pf86\BraveSoftware\Brave-Browser\Application\brave.exe",
                @"pfw\BraveSoftware\Brave-Browser\Application\brave.exe", @"local\BraveSoftware\Brave-Browser\Application\brave.exe"),
            new Install("vivaldi", "vivaldi", "vivaldi.exe", true,
                @"local\Vivaldi\Application\vivaldi.exe", @"pf\Vivaldi\Application\vivaldi.exe",
                @"pf86\Vivaldi\Application\vivaldi.exe"),
            new Install("firefox", null, "firefox.exe", false,
                @"pf\Mozilla Firefox\firefox.exe", @"pf86\Mozilla Firefox\firefox.exe",
                @"pfw\Mozilla Firefox\firefox.exe", @"local\Mozilla Firefox\firefox.exe"),
        };

        /// <summary>
        /// The extension's own page (its popup or options page), where its switch is; null
        /// when the browser or the page is unknown. Only Chromium browsers have one to open.
        /// </summary>
        public static string OwnPageFor(string browser, string extensionId, string popup)
        {
            Install install = Find(browser);
            // A Chromium extension id is exactly 32 letters from a to p, in either case. Firefox
            // has no own page to open, so it always gets null here.
            if (install == null || !install.Chromium || !IsChromiumId(extensionId)) return null;
            string page = SafePage(popup);
            if (page == null) return null;
            // The id is lowercased, so any casing of a valid id gives the same address.
            return ExtensionScheme + extensionId.ToLowerInvariant() + "/" + page;
        }

        /// <summary>The browser's extensions page, opened on this extension where the browser can.</summary>
        public static string AddressFor(string browser, string extensionId)
        {
            Install install = Find(browser);
            if (install == null) return null;
            // Firefox has no per-extension address, so it always gets the general add-ons page,
            // even for an unknown id.
            if (!install.Chromium) return FirefoxAddons;
            string address = install.Scheme + "://extensions/";
            return IsChromiumId(extensionId) ? address + "?id=" + extensionId.ToLowerInvariant() : address;
        }

        /// <summary>The browser an address belongs to, from its scheme; null when it cannot be told.</summary>
        public static string SlugFromAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            string text = address.Trim();
            // moz-extension and about:addons belong only to Firefox, so these addresses can be
            // told apart without the table.
            if (text.StartsWith(FirefoxAddons, StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase))
                return "firefox";
            // chrome-extension:// is shared by every Chromium browser.
            if (text.StartsWith(ExtensionScheme, StringComparison.OrdinalIgnoreCase)) return null;
            foreach (Install install in Installs)
            {
                if (install.Scheme == null || string.Equals(install.Slug, "operagx", StringComparison.Ordinal)) continue;
                if (text.StartsWith(install.Scheme + "://", StringComparison.OrdinalIgnoreCase)) return install.Slug;
            }
            return null;
        }

        /// <summary>True when the browser opens the address itself if given it on the command line.</summary>
        public static bool OpensDirectly(string slug, string address)
        {
            Install install = Find(slug);
            return install != null && install.Chromium && IsOwnPage(address);
        }

        /// <summary>
        /// Ways to start the browser, in order: its executable, then its name for the shell to
        /// find. The address goes along when it is one of the pages above; a Chromium profile
        /// is passed by its folder name.
        /// </summary>
        public static IList<BrowserLaunch> AttemptsFor(string slug, string address, string profile)
        {
            var attempts = new List<BrowserLaunch>();
            Install install = Find(slug);
            // An unknown slug gives an empty list, not null.
            if (install == null) return attempts;

            string arguments = Arguments(install, address, profile);
            // The arguments may be null when neither the profile nor the address passes its check.
            // Both attempts then start the browser bare.
            string path = ExecutablePath(slug);
            if (!string.IsNullOrEmpty(path)) attempts.Add(new BrowserLaunch(path, arguments, false));
            // The bare name goes last, for the shell to resolve. Browsers with no App Paths name
            // get only the path attempt, or none when no executable is found.
            if (install.AppPathsName != null) attempts.Add(new BrowserLaunch(install.AppPathsName, arguments, true));
            return attempts;
        }

        /// <summary>Full path of the installed browser's executable, or null when it is not found.</summary>
        public static string ExecutablePath(string slug)
        {
            Install install = Find(slug);
            if (install == null) return null;
            if (install.AppPathsName != null)
            {
                // A registered App Paths entry wins over the fixed install locations. It is used
                // only when its file exists.
                string registered = ReadAppPath(install.AppPathsName);
                if (registered != null) return registered;
            }
            foreach (string candidate in install.Paths)
            {
                string path = Resolve(candidate);
                if (path != null && SafeExists(path)) return path;
            }
            return null;
        }

        private static string Arguments(Install install, string address, string profile)
        {
            var parts = new List<string>();
            // The profile goes inside quotes. SafeProfile has already refused quotes, slashes and
            // cmd characters, so it stays one argument and names only a folder. Firefox never gets
            // a profile.
            if (install.Chromium && SafeProfile(profile))
                parts.Add("--profile-directory=\"" + profile + "\"");
            // SafeAddress refuses spaces, quotes and shell characters, so the quoted address stays
            // one token.
            if (SafeAddress(address))
                parts.Add("\"" + address.Trim() + "\"");
            return parts.Count == 0 ? null : string.Join(" ", parts.ToArray());
        }

        private static Install Find(string slug)
        {
            if (string.IsNullOrEmpty(slug)) return null;
            foreach (Install install in Installs)
            {
                // Slugs match case-insensitively, and the first table row with that slug wins.
                if (string.Equals(install.Slug, slug, StringComparison.OrdinalIgnoreCase)) return install;
            }
            return null;
        }

        private static bool IsOwnPage(string address)
        {
            return SafeAddress(address) && address.Trim().StartsWith(ExtensionScheme, StringComparison.OrdinalIgnoreCase);
        }

        // Only the shapes this class hands out: a known scheme, no spaces, quotes or shell characters.
        private static bool SafeAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return false;
            string text = address.Trim();
            // Addresses over 200 characters are refused.
            if (text.Length == 0 || text.Length > 200) return false;
            foreach (char c in text)
            {
                // Anything at or below space, or from DEL up, is refused: controls, whitespace and
                // all non-ASCII.
                if (c <= ' ' || c >= 0x7F || c == '"' || c == '\'' || c == '^' || c == '&' || c == '|' || c == '<' || c == '>' || c == '%')
                    return false;
            }
            // about:addons has no "://", so it is checked apart from the table schemes.
            if (text.StartsWith(ExtensionScheme, StringComparison.OrdinalIgnoreCase)
                || text.StartsWith(FirefoxAddons, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (Install install in Installs)
            {
                if (install.Scheme != null && text.StartsWith(install.Scheme + "://", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool SafeProfile(string profile)
        {
            if (string.IsNullOrEmpty(profile) || profile.Length > MaxProfileChars) return false;
            foreach (char c in profile)
            {
                if (char.IsControl(c) || c == '"' || c == '\\' || c == '/' || c == '%' || c == '^' || c == '&' || c == '|')
                    return false;
            }
            // A profile of only whitespace is refused. Otherwise it is passed as given, untrimmed.
            return profile.Trim().Length > 0;
        }

        private static string SafePage(string popup)
        {
            if (string.IsNullOrEmpty(popup)) return null;
            // Leading slashes are dropped so the address has one slash after the id: "/popup.html"
            // gives "popup.html".
            string page = popup.Trim().TrimStart('/');
            // ".." anywhere is refused, so "a/../b" gives null and the path cannot climb out of
            // the extension.
            if (page.Length == 0 || page.Length > 120 || page.Contains("..")) return null;
            foreach (char c in page)
            {
                bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '/' || c == '.' || c == '_' || c == '-';
                if (!allowed) return null;
            }
            return page;
        }

        private static bool IsChromiumId(string id)
        {
            if (id == null || id.Length != 32) return false;
            foreach (char c in id)
            {
                if (!((c >= 'a' && c <= 'p') || (c >= 'A' && c <= 'P'))) return false;
            }
            return true;
        }

        private static string ReadAppPath(string exeName)
        {
            string subKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName;
            // The per-user entry is read first, so a per-user install wins over a machine-wide
            // one. Then the 64-bit view, then the 32-bit view.
            string path = ReadDefault(Registry.CurrentUser, subKey);
            if (path != null) return path;
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        path = ReadDefault(machine, subKey);
                        if (path != null) return path;
                    }
                }
                catch (Exception)
                {
                    // A view that is not there (or no registry at all): try the next one.
                }
            }
            return null;
        }

        private static string ReadDefault(RegistryKey root, string subKey)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    string value = key == null ? null : key.GetValue(string.Empty) as string;
                    if (string.IsNullOrEmpty(value)) return null;
                    // Surrounding quotes are stripped and environment variables expanded. A value
                    // pointing at no existing file counts as not registered.
                    string path = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
                    return SafeExists(path) ? path : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Resolve(string candidate)
        {
            int slash = candidate.IndexOf('\\');
            // The root word runs up to the first backslash. A path with no root word resolves to
            // nothing.
            if (slash <= 0) return null;
            string root;
            switch (candidate.Substring(0, slash))
            {
                case "local": root = Folder(Environment.SpecialFolder.LocalApplicationData); break;
                case "pf": root = Folder(Environment.SpecialFolder.ProgramFiles); break;
                case "pf86": root = Folder(Environment.SpecialFolder.ProgramFilesX86); break;
                // ProgramW6432 names the 64-bit Program Files even for a 32-bit process, where
                // ProgramFiles maps to the x86 folder.
                case "pfw": root = Environment.GetEnvironmentVariable("ProgramW6432"); break;
                default: root = null; break;
            }
            // An unset root, such as ProgramW6432 on a 32-bit system, skips that candidate.
            if (string.IsNullOrEmpty(root)) return null;
            // Path.Combine can throw ArgumentException on bad path characters; that candidate is
            // then skipped.
            try { return Path.Combine(root, candidate.Substring(slash + 1)); }
            catch (ArgumentException) { return null; }
        }

        private static string Folder(Environment.SpecialFolder folder)
        {
            try { return Environment.GetFolderPath(folder); }
            catch (Exception) { return null; }
        }

        private static bool SafeExists(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch (Exception) { return false; }
        }

        private sealed class Install
        {
            public Install(string slug, string scheme, string appPathsName, bool chromium, params string[] paths)
            {
                Slug = slug;
                Scheme = scheme;
                AppPathsName = appPathsName;
                Chromium = chromium;
                Paths = paths;
            }

            public string Slug { get; private set; }
            public string Scheme { get; private set; }
            public string AppPathsName { get; private set; }
            public bool Chromium { get; private set; }
            public string[] Paths { get; private set; }
        }
    }
}
