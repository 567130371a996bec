/*
 * Finds browser extensions that hold or request the proxy setting, across the Chromium-family
 * browsers in a fixed table and the Firefox family, and gathers them into one
 * BrowserExtensionReport. Read resolves the two application-data folders and walks each Chromium
 * User Data root: it discovers profiles, then parses Secure Preferences with Preferences as the
 * fallback. It then walks Firefox: profiles.ini or the Profiles folder, then
 * extension-settings.json for holders and extensions.json for add-ons. Each parse step appends
 * findings to the shared report and returns a ParseOutcome, which its caller turns into
 * ProfilesSeen, or into ProfilesFailed plus an Unread entry. Every file read goes through
 * ReadSettingsFile's size cap, and each step catches its own exceptions, so one bad profile does
 * not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Cydatra.Core
{
    /// <summary>
    /// Answers whether a browser's own network stack is being steered by an extension.
    ///
    /// Chromium keeps the answer in plain JSON under each profile's Secure Preferences
    /// (extensions.settings.&lt;id&gt;.preferences.proxy), with Preferences as the fallback.
    /// Firefox keeps it in extension-settings.json
    /// (prefs["proxy.settings"].precedenceList), and the installed add-ons in extensions.json.
    ///
    /// Every failure mode (missing file, unreadable bytes, unknown profile, unfamiliar
    /// schema) ends as "no finding" or an unread profile, never as a broken check.
    /// </summary>
    public static class BrowserExtensionScan
    {
        // A browser never legitimately writes anything near this; the cap is a budget,
        // not a format limit. Bounds the whole-file read as well.
        private const long MaxSettingsBytes = 32L * 1024 * 1024;
        /// <summary>
        /// Caps the profiles taken per browser at every discovery step (info_cache names, folder
        /// listing, profiles.ini sections) and again as a final trim. A data folder with hundreds
        /// of directories therefore costs at most 16 profiles of two file reads each.
        /// </summary>
        private const int MaxProfilesPerBrowser = 16;

        // "System Profile" and "Guest Profile" ship with Chromium browsers and are not
        // user profiles.
        private static readonly string[] NotUserProfiles = new string[] { "System Profile", "Guest Profile" };

        // browser id, whether its folder lives under %LOCALAPPDATA% or %APPDATA%, and
        // the User Data folder below it.
        private static readonly string[][] ChromiumRoots = new string[][]
        {
            new string[] { "chrome", "local", "Google\\Chrome\\User Data" },
            new string[] { "edge", "local", "Microsoft\\Edge\\User Data" },
            new string[] { "yandex", "local", "Yandex\\YandexBrowser\\User Data" },
            new string[] { "opera", "roaming", "Opera Software\\Opera Stable" },
            new string[] { "operagx", "roaming", "Opera Software\\Opera GX Stable" },
            new string[] { "brave", "local", "BraveSoftware\\Brave-Browser\\User Data" },
            new string[] { "vivaldi", "local", "Vivaldi\\User Data" },
        };

        /// <summary>
        /// Returns a report in every case. If the outer try catches an exception midway, the report
        /// holds whatever was gathered before it. Chromium roots are read in table order before
        /// Firefox, so findings appear in that order.
        /// </summary>
        public static BrowserExtensionReport Read()
        {
            BrowserExtensionReport report = new BrowserExtensionReport();
            // Environment.TickCount is a millisecond counter, and its difference from the value
            // read after the scan becomes ElapsedMs.
            int start = Environment.TickCount;
            try
            {
                string localAppData = SafeFolder(Environment.SpecialFolder.LocalApplicationData);
                string roaming = SafeFolder(Environment.SpecialFolder.ApplicationData);
                foreach (string[] root in ChromiumRoots)
                {
                    // The second column picks the base folder: "local" maps to
                    // LocalApplicationData, anything else to the roaming ApplicationData folder.
                    string folder = string.Equals(root[1], "local", StringComparison.Ordinal) ? localAppData : roaming;
                    // A base folder that could not be resolved (SafeFolder gave null, or the
                    // platform gave an empty path) skips only the browsers that live under it.
                    if (string.IsNullOrEmpty(folder))
                    {
                        continue;
                    }
                    ReadChromiumRoot(report, root[0], Path.Combine(folder, root[2]));
                }
                // Firefox gets the roaming folder directly, and ReadFirefoxFamily makes its own
                // null or empty check on it.
                ReadFirefoxFamily(report, roaming);
            }
            catch (Exception)
            {
            }
            report.ElapsedMs = Environment.TickCount - start;
            // Clamped so a negative difference from the integer counter never reaches the report.
            if (report.ElapsedMs < 0)
            {
                report.ElapsedMs = 0;
            }
            return report;
        }

        // Special-folder lookup can throw under constrained sessions. Guard every one.
        private static string SafeFolder(Environment.SpecialFolder folder)
        {
            try
            {
                return Environment.GetFolderPath(folder);
            }
            catch (Exception)
            {
                // Null is what Read checks for to skip the browsers under this folder.
                return null;
            }
        }

        // ---- Chromium ---------------------------------------------------------

        /// <summary>
        /// Every user profile under one Chromium User Data root, not just "Default":
        /// a browser that stopped listing a profile as active keeps it on disk with its
        /// own Secure Preferences, so reading only Default leaves it invisible to its user.
        /// </summary>
        internal static void ReadChromiumRoot(BrowserExtensionReport report, string browser, string userData)
        {
            try
            {
                // A browser that is not installed adds nothing, not even to BrowsersSeen.
                if (!Directory.Exists(userData))
                {
                    return;
                }
                report.BrowsersSeen++;
                // Local State is read once and shared by active-profile detection and profile
                // discovery. Null (missing, empty or over the size cap) leaves both to their
                // fallbacks.
                string localState = ReadSettingsFile(Path.Combine(userData, "Local State"));
                List<string> active = ActiveProfileNames(localState);
                foreach (string dir in ChromiumProfiles(userData, localState))
                {
                    // When discovery fell back to the User Data root itself, the profile has no
                    // name: it is reported with a null profile and is never counted active.
                    bool root = string.Equals(dir, userData, StringComparison.OrdinalIgnoreCase);
                    string profile = root ? null : Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
                    // A profile is active when its folder name appears in last_used or
                    // last_active_profiles, compared without case.
                    bool isActive = profile != null && ContainsName(active, profile);
                    // Secure Preferences is read first; when it yields nothing, ordinary
                    // Preferences is the only place left to look.
                    ParseOutcome verdict = ReadChromiumProfile(
                        report, browser, Path.Combine(dir, "Secure Preferences"), profile, isActive);
                    // Preferences is read only when Secure Preferences did not return Found. A
                    // profile whose Secure Preferences has the extensions.settings branch never
                    // has its Preferences parsed.
                    if (verdict != ParseOutcome.Found)
                    {
                        ParseOutcome fallback = ReadChromiumProfile(
                            report, browser, Path.Combine(dir, "Preferences"), profile, isActive);
                        // The fallback's outcome replaces the first only when its ParseOutcome
                        // value ranks higher, so the declared order of that enum decides which
                        // result the profile ends with.
                        if (fallback > verdict)
                        {
                            verdict = fallback;
                        }
                    }
                    // Only an Unreadable verdict marks the profile failed. NoBranch counts as
                    // seen, because the file parsed but had no extensions branch.
                    if (verdict == ParseOutcome.Unreadable)
                    {
                        report.ProfilesFailed++;
                        report.Unread.Add(new BrowserUnreadProfile(browser, profile));
                    }
                    else
                    {
                        report.ProfilesSeen++;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Profile discovery must not depend on Local State being parseable: Chromium and
        // its forks change that file's schema between releases.
        // Order of authority: Local State info_cache, then the "Profile *" family,
        // then the root itself (a data dir that keeps Preferences directly in it).
        internal static List<string> ChromiumProfiles(string userData, string localState)
        {
            List<string> dirs = new List<string>();
            try
            {
                // Names from info_cache arrive already filtered by IsSafeProfileName and capped. A
                // name is kept only if its folder exists and holds one of the two preference
                // files.
                foreach (string name in ProfileNamesFrom(localState))
                {
                    string dir = Path.Combine(userData, name);
                    if (IsUserProfileDir(dir))
                    {
                        dirs.Add(dir);
                    }
                }
                // The folder listing runs only when Local State gave no usable profile. It accepts
                // only "Default" and "Profile "-prefixed names, so any other folder under User
                // Data is ignored.
                if (dirs.Count == 0)
                {
                    foreach (string child in Directory.GetDirectories(userData))
                    {
                        if (!IsUserProfileName(Path.GetFileName(child)) || !IsUserProfileDir(child))
                        {
                            continue;
                        }
                        dirs.Add(child);
                        if (dirs.Count >= MaxProfilesPerBrowser)
                        {
                            break;
                        }
                    }
                }
                // Reached only when both earlier steps found nothing. ReadChromiumRoot recognises
                // this entry by comparing it to userData and reports it with a null profile name.
                if (dirs.Count == 0 && IsUserProfileDir(userData))
                {
                    dirs.Add(userData);
                }
            }
            catch (Exception)
            {
            }
            // Keeps the first 16 entries whichever step produced them.
            if (dirs.Count > MaxProfilesPerBrowser)
            {
                dirs.RemoveRange(MaxProfilesPerBrowser, dirs.Count - MaxProfilesPerBrowser);
            }
            return dirs;
        }

        /// <summary>
        /// The safety check runs first. Example: "Profile 3" and "profile 3" pass (case is
        /// ignored), while a bare "Profile" fails because the prefix needs the trailing space.
        /// </summary>
        internal static bool IsUserProfileName(string name)
        {
            if (!IsSafeProfileName(name))
            {
                return false;
            }
            // "Default" plus the "Profile *" family, which is the set Chromium itself creates.
            return string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gate for any name that will be joined onto a path. It rejects null, blank, names over 64
        /// characters, the two non-user profiles, and anything containing a backslash, slash or
        /// colon, or equal to "..". Example: "Profile 1" passes; "..\x" fails on the backslash.
        /// </summary>
        internal static bool IsSafeProfileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Trim().Length == 0 || name.Length > 64)
            {
                return false;
            }
            foreach (string excluded in NotUserProfiles)
            {
                if (string.Equals(name, excluded, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return name.IndexOf('\\') < 0 && name.IndexOf('/') < 0 && name.IndexOf(':') < 0 && name != "..";
        }

        /// <summary>
        /// A directory counts only when it holds Secure Preferences or Preferences, the two files
        /// ReadChromiumRoot will try. Any I/O exception means no.
        /// </summary>
        private static bool IsUserProfileDir(string dir)
        {
            try
            {
                return Directory.Exists(dir)
                    && (File.Exists(Path.Combine(dir, "Secure Preferences"))
                        || File.Exists(Path.Combine(dir, "Preferences")));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns info_cache keys in the order the parsed dictionary enumerates them, skipping
        /// unsafe ones and stopping at 16. A parse failure or missing branch yields an empty list,
        /// which sends ChromiumProfiles to its folder listing.
        /// </summary>
        internal static List<string> ProfileNamesFrom(string localState)
        {
            List<string> names = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(localState))
                {
                    return names;
                }
                // A Local State whose top level is not a JSON object becomes null here. Obj passes
                // null through, so the cache check below covers that case too.
                Dictionary<string, object> root = Json.Parse(localState) as Dictionary<string, object>;
                Dictionary<string, object> cache = Obj(Obj(root, "profile"), "info_cache");
                if (cache == null)
                {
                    return names;
                }
                foreach (KeyValuePair<string, object> pair in cache)
                {
                    if (IsSafeProfileName(pair.Key))
                    {
                        names.Add(pair.Key);
                        if (names.Count >= MaxProfilesPerBrowser)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return names;
        }

        // "last_used" names the profile the browser actually opens; it is what
        // separates a browser's real profile from a leftover one it stopped listing.
        internal static List<string> ActiveProfileNames(string localState)
        {
            List<string> names = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(localState))
                {
                    return names;
                }
                Dictionary<string, object> root = Json.Parse(localState) as Dictionary<string, object>;
                Dictionary<string, object> profile = Obj(root, "profile");
                if (profile == null)
                {
                    return names;
                }
                // last_used goes in first. A null result is rejected by the safety check inside
                // AddActiveName.
                AddActiveName(names, Json.GetString(profile, "last_used"));
                object raw;
                // last_active_profiles is used only when it parsed as a list. Items that are not
                // strings become null and are dropped by AddActiveName.
                List<object> last = profile.TryGetValue("last_active_profiles", out raw)
                    ? raw as List<object>
                    : null;
                if (last != null)
                {
                    foreach (object item in last)
                    {
                        // The cap is checked before each item, so last_used plus the list entries
                        // never exceed 16 names.
                        if (names.Count >= MaxProfilesPerBrowser)
                        {
                            break;
                        }
                        AddActiveName(names, item as string);
                    }
                }
            }
            catch (Exception)
            {
            }
            return names;
        }

        /// <summary>
        /// Adds a name once, compared without case. "Default" given both as last_used and in
        /// last_active_profiles appears once.
        /// </summary>
        private static void AddActiveName(List<string> names, string name)
        {
            if (!IsSafeProfileName(name) || ContainsName(names, name))
            {
                return;
            }
            names.Add(name);
        }

        /// <summary>
        /// Linear, ordinal case-insensitive membership test, used both for profile names and for
        /// comparing Firefox profile directory paths.
        /// </summary>
        private static bool ContainsName(List<string> names, string name)
        {
            foreach (string held in names)
            {
                if (string.Equals(held, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static ParseOutcome ReadChromiumProfile(
            BrowserExtensionReport report, string browser, string path, string profile, bool active)
        {
            // A missing, empty or oversized file reaches the parser as null and comes back
            // Unreadable.
            return ParseChromiumSettings(report, browser, ReadSettingsFile(path), profile, active);
        }

        // Parsing is separated from the disk read so the schema walk can be run
        // against text without a profile on the machine.
        internal static ParseOutcome ParseChromiumSettings(
            BrowserExtensionReport report, string browser, string text, string profile = null, bool active = false)
        {
            try
            {
                // A null report or empty text gives Unreadable, the same outcome as text that
                // fails to parse.
                if (report == null || string.IsNullOrEmpty(text))
                {
                    return ParseOutcome.Unreadable;
                }
                Dictionary<string, object> root = Json.Parse(text) as Dictionary<string, object>;
                if (root == null)
                {
                    return ParseOutcome.Unreadable;
                }
                // Chromium keys extensions.settings by extension id. Without it the file parsed
                // but holds no extensions to judge.
                Dictionary<string, object> settings = Obj(Obj(root, "extensions"), "settings");
                if (settings == null)
                {
                    return ParseOutcome.NoBranch;
                }
                foreach (KeyValuePair<string, object> pair in settings)
                {
                    // Entries that are not JSON objects are skipped rather than failing the whole
                    // profile.
                    Dictionary<string, object> entry = pair.Value as Dictionary<string, object>;
                    if (entry == null)
                    {
                        continue;
                    }
                    BrowserExtensionFinding finding = ChromiumFinding(browser, pair.Key, entry, profile, active);
                    if (finding != null)
                    {
                        report.Findings.Add(finding);
                    }
                }
                // Found means the branch was walked, even when no extension produced a finding.
                return ParseOutcome.Found;
            }
            catch (Exception)
            {
                return ParseOutcome.Unreadable;
            }
        }

        // "proxy" in preferences means this extension holds the network stack;
        // the manifest declaring the permission is supporting context, and the two
        // are reported separately on purpose.
        private static BrowserExtensionFinding ChromiumFinding(
            string browser, string id, Dictionary<string, object> entry, string profile, bool active)
        {
            // A non-null proxy value in any of the three preference scopes counts, so an extension
            // that controls only incognito traffic is still reported as holding.
            bool holds = HoldsProxyPref(entry, "preferences")
                      || HoldsProxyPref(entry, "regular_only_preferences")
                      || HoldsProxyPref(entry, "incognito_preferences");
            Dictionary<string, object> manifest = Obj(entry, "manifest");
            bool declares = ManifestDeclaresProxy(manifest);
            // An extension that neither holds nor declares proxy gives no row. One that only
            // declares it is still reported, with HoldsProxy false.
            if (!holds && !declares)
            {
                return null;
            }
            // The profile name passes through the fixed alphabet here, so a name with other
            // characters is reported as null.
            return new BrowserExtensionFinding
            {
                Browser = browser,
                Profile = SafeProfileName(profile),
                Active = active,
                Id = id,
                Name = Json.GetString(manifest, "name"),
                Enabled = IsEnabled(entry),
                DeclaresProxy = declares,
                HoldsProxy = holds,
                UpdatedAt = UpdatedAt(entry),
                Popup = PopupPage(manifest)
            };
        }

        /// <summary>
        /// True only when the scope object exists and its proxy key is present with a non-null
        /// parsed value.
        /// </summary>
        private static bool HoldsProxyPref(Dictionary<string, object> entry, string scope)
        {
            Dictionary<string, object> prefs = Obj(entry, scope);
            if (prefs == null)
            {
                return false;
            }
            object proxy;
            return prefs.TryGetValue("proxy", out proxy) && proxy != null;
        }

        // The page a row links to. It is checked for shape and relativity rather
        // than trusted as a URL.
        internal static string PopupPage(Dictionary<string, object> manifest)
        {
            if (manifest == null)
            {
                return null;
            }
            // The first non-null candidate wins: the action popup, then the browser_action popup,
            // then options_ui.page, then options_page. SafePage then vets only that value; if it
            // is rejected, the later candidates are not tried.
            string page = Json.GetString(Obj(manifest, "action"), "default_popup")
                       ?? Json.GetString(Obj(manifest, "browser_action"), "default_popup")
                       ?? Json.GetString(Obj(manifest, "options_ui"), "page")
                       ?? Json.GetString(manifest, "options_page");
            return SafePage(page);
        }

        internal static string SafePage(string page)
        {
            if (string.IsNullOrEmpty(page) || page.Length > 120)
            {
                return null;
            }
            // No scheme, no separators upward, nothing a shell or a URL parser could
            // recognise as something other than a file path.
            foreach (char character in page)
            {
                bool word = (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z')
                         || (character >= '0' && character <= '9') || character == '/' || character == '.'
                         || character == '_' || character == '-';
                if (!word)
                {
                    return null;
                }
            }
            // Only one leading slash is removed.
            return page.StartsWith("/", StringComparison.Ordinal) ? page.Substring(1) : page;
        }

        // The profile name is checked against a fixed alphabet rather than against
        // path characters alone.
        internal static string SafeProfileName(string profile)
        {
            // Example: "Profile 2" and "default-release" pass unchanged. "Work/Home" or a name
            // with non-ASCII letters comes back null, as do "." and "..", which the alphabet alone
            // would allow.
            if (string.IsNullOrEmpty(profile) || profile.Length > 64)
            {
                return null;
            }
            foreach (char character in profile)
            {
                bool ok = (character >= 'a' && character <= 'z')
                       || (character >= 'A' && character <= 'Z')
                       || (character >= '0' && character <= '9')
                       || character == ' ' || character == '.' || character == '_' || character == '-';
                if (!ok)
                {
                    return null;
                }
            }
            return profile == "." || profile == ".." ? null : profile;
        }

        /// <summary>
        /// True only if the manifest's permissions array holds the exact, case-sensitive string
        /// "proxy". Non-list values and any other manifest key are not consulted.
        /// </summary>
        internal static bool ManifestDeclaresProxy(Dictionary<string, object> manifest)
        {
            if (manifest == null)
            {
                return false;
            }
            object permissions;
            if (!manifest.TryGetValue("permissions", out permissions))
            {
                return false;
            }
            List<object> list = permissions as List<object>;
            if (list == null)
            {
                return false;
            }
            foreach (object item in list)
            {
                if (string.Equals(item as string, "proxy", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // disable_reasons as a list: empty list means enabled, non-empty means disabled.
        // Written as a number instead, zero means enabled; both are handled.
        internal static bool IsEnabled(Dictionary<string, object> entry)
        {
            object reasons;
            if (entry != null && entry.TryGetValue("disable_reasons", out reasons))
            {
                List<object> list = reasons as List<object>;
                if (list != null)
                {
                    return list.Count == 0;
                }
                // A numeric disable_reasons arrives as a double here. A value of 0 means enabled
                // and any other number means disabled. A value of any other type falls through to
                // the state check.
                if (reasons is double)
                {
                    return (long)(double)reasons == 0;
                }
            }
            // Fall back to the state field (1 = enabled) when disable_reasons is absent.
            object state;
            // Reads as "enabled unless state is a number other than 1". Example: state 0 gives
            // false, while a null entry, a missing state or a non-number state all give true.
            return entry == null || !entry.TryGetValue("state", out state)
                || !(state is double) || (long)(double)state == 1;
        }

        /// <summary>
        /// Returns 0 when neither field is present or its text is not a plain base-10 long, so 0
        /// stands for unknown. Example: "13350000000000000" parses to that value unchanged.
        /// </summary>
        internal static long UpdatedAt(Dictionary<string, object> entry)
        {
            // WebKit microseconds, written as a decimal string; last_update_time first,
            // install_time when it is absent.
            string raw = Json.GetScalarString(entry, "last_update_time");
            if (string.IsNullOrEmpty(raw))
            {
                raw = Json.GetScalarString(entry, "install_time");
            }
            long value;
            return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // ---- Firefox family -------------------------------------------------------

        /// <summary>
        /// Every Firefox profile under %APPDATA%\Mozilla\Firefox, with the add-ons that
        /// declare or hold the proxy setting.
        /// </summary>
        internal static void ReadFirefoxFamily(BrowserExtensionReport report, string roamingApp)
        {
            try
            {
                if (string.IsNullOrEmpty(roamingApp))
                {
                    return;
                }
                // Only Mozilla\Firefox under the roaming folder is read, and BrowsersSeen counts
                // it once however many profiles follow.
                string home = Path.Combine(Path.Combine(roamingApp, "Mozilla"), "Firefox");
                if (!Directory.Exists(home))
                {
                    return;
                }
                report.BrowsersSeen++;
                foreach (FirefoxProfile profile in FirefoxProfiles(home))
                {
                    // Holders are read first because the add-on parse marks HoldsProxy by looking
                    // each installed add-on id up in this list. Ids in the list with no installed
                    // add-on produce nothing.
                    List<string> holders = FirefoxProxyHolders(Path.Combine(profile.Dir, "extension-settings.json"));
                    ParseOutcome verdict = ReadFirefoxAddons(
                        report, Path.Combine(profile.Dir, "extensions.json"),
                        holders, profile.Name, profile.Active);
                    // Only an Unreadable extensions.json marks a failure. A missing or unparseable
                    // extension-settings.json just means no holders.
                    if (verdict == ParseOutcome.Unreadable)
                    {
                        report.ProfilesFailed++;
                        // The unread entry uses the label, which falls back to the folder suffix
                        // when profiles.ini gave no usable Name.
                        report.Unread.Add(new BrowserUnreadProfile("firefox", FirefoxProfileLabel(profile)));
                    }
                    else
                    {
                        report.ProfilesSeen++;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Profiles.ini's Name, falling back to the folder's own suffix (which is how
        // Firefox names the dir): the same profile can read cleanly from one source
        // and as nothing at all from the other, and a finding must not vanish on that.
        internal static string FirefoxProfileLabel(FirefoxProfile profile)
        {
            if (profile == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(profile.Name))
            {
                return profile.Name;
            }
            // The directory is "<random>.<Name>", so the suffix is the profile's own label.
            try
            {
                // A null Dir becomes an empty folder name, which SafeProfileName turns into null.
                string folder = Path.GetFileName((profile.Dir ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar));
                int split = folder.IndexOf('.');
                // Example: "a1b2c3.default-release" gives "default-release". With no dot, or a dot
                // as the last character, the whole folder name is used. SafeProfileName still
                // decides whether it is reported or becomes null.
                return SafeProfileName(split >= 0 && split < folder.Length - 1 ? folder.Substring(split + 1) : folder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Every profile profiles.ini lists that exists on disk, falling back to the
        /// Profiles folder when it lists none.
        /// </summary>
        internal static List<FirefoxProfile> FirefoxProfiles(string home)
        {
            List<FirefoxProfile> dirs = new List<FirefoxProfile>();
            try
            {
                // The profiles.ini text goes through the size-capped reader, and the parser
                // resolves each section's Dir. A listed profile is kept only if its folder exists
                // with extensions.json or prefs.js.
                foreach (FirefoxProfile profile in FirefoxProfilesFrom(ReadSettingsFile(Path.Combine(home, "profiles.ini")), home))
                {
                    if (IsFirefoxProfileDir(profile.Dir))
                    {
                        dirs.Add(profile);
                    }
                }
                if (dirs.Count == 0)
                {
                    // Profiles.ini is missing, unreadable or names nothing on disk:
                    // list the Profiles folder instead.
                    string shelf = Path.Combine(home, "Profiles");
                    if (Directory.Exists(shelf))
                    {
                        foreach (string child in Directory.GetDirectories(shelf))
                        {
                            if (!IsFirefoxProfileDir(child))
                            {
                                continue;
                            }
                            // Profiles found by folder listing carry no Name and are never marked
                            // active.
                            dirs.Add(new FirefoxProfile { Dir = child });
                            if (dirs.Count >= MaxProfilesPerBrowser)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Keeps the first 16 entries whichever source produced them.
            if (dirs.Count > MaxProfilesPerBrowser)
            {
                dirs.RemoveRange(MaxProfilesPerBrowser, dirs.Count - MaxProfilesPerBrowser);
            }
            return dirs;
        }

        /// <summary>
        /// Dir, Name and Active are what the scan uses afterwards. RawPath, IsDefault and Relative
        /// are filled while reading profiles.ini and folded into Dir and Active once parsing ends.
        /// Relative starts true, so a section without IsRelative is resolved against the Firefox
        /// folder.
        /// </summary>
        internal sealed class FirefoxProfile
        {
            public string Dir;
            public string Name;
            public bool Active;
            internal string RawPath;
            internal bool IsDefault;
            internal bool Relative = true;
        }

        /// <summary>
        /// Requires extensions.json or prefs.js. The add-on parse needs extensions.json, so a
        /// folder holding only prefs.js is scanned but ends Unreadable.
        /// </summary>
        private static bool IsFirefoxProfileDir(string dir)
        {
            try
            {
                return !string.IsNullOrEmpty(dir) && Directory.Exists(dir)
                    && (File.Exists(Path.Combine(dir, "extensions.json")) || File.Exists(Path.Combine(dir, "prefs.js")));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Works in two passes. A line scan collects Profile sections and the Default paths from
        /// Install sections. Each section with a Path is then resolved to a directory, marked
        /// default if an Install section named it, de-duplicated and capped at 16.
        /// </summary>
        internal static List<FirefoxProfile> FirefoxProfilesFrom(string iniText, string home)
        {
            List<FirefoxProfile> all = new List<FirefoxProfile>();
            try
            {
                if (string.IsNullOrEmpty(iniText))
                {
                    return all;
                }
                List<FirefoxProfile> sections = new List<FirefoxProfile>();
                List<string> defaults = new List<string>();
                FirefoxProfile current = null;
                bool install = false;
                // Splitting on newline and trimming each line also strips a trailing carriage
                // return, so CRLF files parse the same.
                foreach (string raw in iniText.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        // Any header resets the state. Sections other than Profile* and Install*
                        // leave both off, so their keys are ignored.
                        current = null;
                        install = false;
                        if (line.StartsWith("[Profile", StringComparison.OrdinalIgnoreCase))
                        {
                            current = new FirefoxProfile();
                            sections.Add(current);
                        }
                        else if (line.StartsWith("[Install", StringComparison.OrdinalIgnoreCase))
                        {
                            install = true;
                        }
                        continue;
                    }
                    int split = line.IndexOf('=');
                    // Lines without '=' or starting with it are skipped.
                    if (split <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    if (install)
                    {
                        // Install<hash> Default is the profile Firefox marked active,
                        // even when no Profile section names it as such any more.
                        if (string.Equals(key, "Default", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
                        {
                            // Install Default values go through FirefoxDir as relative, so they
                            // resolve against the Firefox folder unless they are already absolute.
                            defaults.Add(FirefoxDir(value, true, home));
                        }
                    }
                    else if (current != null)
                    {
                        // IsRelative is false only for exactly "0", and Default sets the flag only
                        // for exactly "1".
                        if (string.Equals(key, "Name", StringComparison.OrdinalIgnoreCase)) current.Name = value;
                        else if (string.Equals(key, "IsRelative", StringComparison.OrdinalIgnoreCase)) current.Relative = value != "0";
                        else if (string.Equals(key, "Path", StringComparison.OrdinalIgnoreCase)) current.RawPath = value;
                        else if (string.Equals(key, "Default", StringComparison.OrdinalIgnoreCase)) current.IsDefault = value == "1";
                    }
                }
                foreach (FirefoxProfile profile in sections)
                {
                    // A section without Path cannot be located on disk and is dropped.
                    if (string.IsNullOrEmpty(profile.RawPath))
                    {
                        continue;
                    }
                    profile.Dir = FirefoxDir(profile.RawPath, profile.Relative, home);
                    // Paths are compared without case, and both sides were normalised to
                    // backslashes by FirefoxDir, so forward-slash spellings still match.
                    if (ContainsName(defaults, profile.Dir))
                    {
                        profile.IsDefault = true;
                    }
                    // The same directory may be listed more than once; each is kept once.
                    bool seen = false;
                    // The first section listing a directory wins. Later duplicates are dropped
                    // along with their own Name and Default values.
                    foreach (FirefoxProfile held in all)
                    {
                        if (string.Equals(held.Dir, profile.Dir, StringComparison.OrdinalIgnoreCase))
                        {
                            seen = true;
                            break;
                        }
                    }
                    if (seen)
                    {
                        continue;
                    }
                    // Active is exactly the default flag, set either by the section's Default=1 or
                    // by an Install section naming the directory.
                    profile.Active = profile.IsDefault;
                    // An unsafe Name becomes null here, which later sends the label to the folder
                    // suffix.
                    profile.Name = SafeProfileName(profile.Name);
                    all.Add(profile);
                    if (all.Count >= MaxProfilesPerBrowser)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return all;
        }

        // profiles.ini may hold an absolute path or one relative to the profiles root.
        private static string FirefoxDir(string value, bool relative, string home)
        {
            // Example: "Profiles/ab12.default" with relative true becomes
            // home\Profiles\ab12.default. "D:/Fx/p" becomes "D:\Fx\p" and is returned as is even
            // when relative is true, as is a path starting with two backslashes.
            string normalized = value.Replace('/', '\\');
            bool absolute = normalized.StartsWith("\\\\", StringComparison.Ordinal)
                         || (normalized.Length >= 3 && normalized[1] == ':' && normalized[2] == '\\');
            return relative && !absolute ? Path.Combine(home, normalized) : normalized;
        }

        /// <summary>
        /// Extension ids holding the proxy scope in this profile, precedence-first.
        /// Firefox writes this one as a list rather than a map, and keeps entries for
        /// extensions no longer installed, so the caller must intersect it with the
        /// installed set before trusting any single entry.
        /// </summary>
        internal static List<string> FirefoxProxyHolders(string path)
        {
            return FirefoxHoldersFrom(ReadSettingsFile(path));
        }

        /// <summary>
        /// Keeps the id of each precedenceList entry that is not marked disabled, with true passed
        /// to Json.GetBool as the fallback. Any missing branch or parse failure gives an empty
        /// list, never null.
        /// </summary>
        internal static List<string> FirefoxHoldersFrom(string text)
        {
            List<string> holders = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    return holders;
                }
                Dictionary<string, object> root = Json.Parse(text) as Dictionary<string, object>;
                Dictionary<string, object> prefs = Obj(root, "prefs");
                Dictionary<string, object> scope = Obj(prefs, "proxy.settings");
                if (scope == null)
                {
                    return holders;
                }
                object raw;
                if (!scope.TryGetValue("precedenceList", out raw))
                {
                    return holders;
                }
                List<object> list = raw as List<object>;
                if (list == null)
                {
                    return holders;
                }
                foreach (object item in list)
                {
                    // Items that are not objects are cast to null before the id lookup.
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    string id = Json.GetString(entry, "id");
                    if (!string.IsNullOrEmpty(id) && Json.GetBool(entry, "enabled", true))
                    {
                        holders.Add(id);
                    }
                }
            }
            catch (Exception)
            {
            }
            return holders;
        }

        private static ParseOutcome ReadFirefoxAddons(
            BrowserExtensionReport report, string path, List<string> holders, string profile, bool active)
        {
            return ParseFirefoxAddons(report, ReadSettingsFile(path), holders, profile, active);
        }

        internal static ParseOutcome ParseFirefoxAddons(
            BrowserExtensionReport report, string text, List<string> holders, string profile = null, bool active = false)
        {
            try
            {
                if (report == null || string.IsNullOrEmpty(text))
                {
                    return ParseOutcome.Unreadable;
                }
                // A branch with no holders still yields declarations worth showing.
                if (holders == null)
                {
                    holders = new List<string>();
                }
                Dictionary<string, object> root = Json.Parse(text) as Dictionary<string, object>;
                if (root == null)
                {
                    return ParseOutcome.Unreadable;
                }
                object raw;
                // Only a top-level addons array is accepted. A parsed object without it is
                // NoBranch, not Unreadable.
                List<object> addons = root.TryGetValue("addons", out raw) ? raw as List<object> : null;
                if (addons == null)
                {
                    return ParseOutcome.NoBranch;
                }
                foreach (object item in addons)
                {
                    Dictionary<string, object> addon = item as Dictionary<string, object>;
                    if (addon == null)
                    {
                        continue;
                    }
                    string id = Json.GetString(addon, "id");
                    // Add-ons without an id cannot be matched against holders and are skipped.
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }
                    bool declares = FirefoxDeclaresProxy(addon);
                    // List.Contains compares ordinally and with case, so holder ids must match
                    // extensions.json ids exactly.
                    bool holds = holders.Contains(id);
                    if (!declares && !holds)
                    {
                        continue;
                    }
                    // Enabled needs active true, with false passed as the fallback, and neither
                    // userDisabled nor appDisabled set. UpdatedAt example: the first holder gets
                    // int.MaxValue and the third gets int.MaxValue - 2. An add-on that only
                    // declares gets 0, so a larger value means earlier in precedence.
                    report.Findings.Add(new BrowserExtensionFinding
                    {
                        Browser = "firefox",
                        Profile = SafeProfileName(profile),
                        Active = active,
                        Id = id,
                        Name = FirefoxName(addon),
                        Enabled = Json.GetBool(addon, "active", false)
                            && !Json.GetBool(addon, "userDisabled", false)
                            && !Json.GetBool(addon, "appDisabled", false),
                        DeclaresProxy = declares,
                        HoldsProxy = holds,
                        // precedenceList order stands in for the recency signal
                        // Chromium keeps as a timestamp.
                        UpdatedAt = holds ? int.MaxValue - holders.IndexOf(id) : 0
                    });
                }
                return ParseOutcome.Found;
            }
            catch (Exception)
            {
                return ParseOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Looks for the exact string "proxy" in userPermissions.permissions. Any missing level or
        /// wrong type answers false.
        /// </summary>
        private static bool FirefoxDeclaresProxy(Dictionary<string, object> addon)
        {
            // The requested set is what the user reviewed.
            object scope;
            if (addon == null || !addon.TryGetValue("userPermissions", out scope))
            {
                return false;
            }
            Dictionary<string, object> granted = scope as Dictionary<string, object>;
            if (granted == null || !granted.TryGetValue("permissions", out scope))
            {
                return false;
            }
            List<object> list = scope as List<object>;
            if (list == null)
            {
                return false;
            }
            foreach (object item in list)
            {
                if (string.Equals(item as string, "proxy", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty name is turned into null, so both browser branches leave Name null when it is
        /// unknown.
        /// </summary>
        private static string FirefoxName(Dictionary<string, object> addon)
        {
            string name = Json.GetString(Obj(addon, "defaultLocale"), "name");
            return string.IsNullOrEmpty(name) ? null : name;
        }

        // ---- shared helpers ---------------------------------------------------------

        private static Dictionary<string, object> Obj(Dictionary<string, object> parent, string key)
        {
            object value;
            if (parent == null || !parent.TryGetValue(key, out value))
            {
                return null;
            }
            return value as Dictionary<string, object>;
        }

        // Browsers keep these files open while they run, so they are opened with full
        // sharing; anything that still cannot be read comes back as null.
        private static string ReadSettingsFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Zero-length files also come back null, so every caller can treat null and empty
                // alike.
                if (!info.Exists || info.Length <= 0 || info.Length > MaxSettingsBytes)
                {
                    return null;
                }
                // FileShare.ReadWrite | FileShare.Delete lets the open succeed while the browser
                // holds the file for writing or replaces it.
                using (FileStream stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // StreamReader detects a byte-order mark and otherwise decodes as UTF-8.
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
