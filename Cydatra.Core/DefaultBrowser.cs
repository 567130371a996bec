/*
 * Tells which browser Windows opens web links with. Kind first reads the per-user UserChoice
 * ProgId for https, then for http, and classifies it by prefix. Only when neither exists does it
 * read the http open command, first from the per-user classes and then from HKCR, and classify it
 * by substrings of the command. Every registry failure becomes null, so an unreadable registry
 * ends in Unknown, while a value that is readable but not recognized gives Other.
 */
using System;
using Microsoft.Win32;

namespace Cydatra.Core
{
    /// <summary>
    /// Which browser Windows opens web links with, in the browser words used elsewhere
    /// (chrome, edge, yandex, firefox, opera, operagx, brave, vivaldi), or ie, other, unknown.
    /// </summary>
    public static class DefaultBrowser
    {
        public const string InternetExplorer = "ie";
        public const string Other = "other";
        public const string Unknown = "unknown";

        /// <summary>
        /// {0} is filled with the scheme by string.Format.
        /// </summary>
        private const string UserChoiceKey =
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\{0}\UserChoice";

        /// <summary>
        /// The user's choice for https (then http); without one, the browser in the http open
        /// command. Unknown when the registry cannot be read.
        /// </summary>
        public static string Kind()
        {
            // Falls back to http only when https has no key or no string ProgId.
            string progId = ReadUserChoice("https") ?? ReadUserChoice("http");
            // Any ProgId that is present decides the result, even one that maps to Other; the open
            // command is then not read.
            if (!string.IsNullOrEmpty(progId)) return KindOfProgId(progId);
            string command = ReadOpenCommand();
            return string.IsNullOrEmpty(command) ? Unknown : KindOfCommand(command);
        }

        public static bool IsInternetExplorer(string kind)
        {
            // A null kind gives false.
            return string.Equals(kind, InternetExplorer, StringComparison.OrdinalIgnoreCase);
        }

        private static string KindOfProgId(string progId)
        {
            string id = progId.Trim();
            if (StartsWith(id, "IE.")) return InternetExplorer;
            // Either prefix maps to edge.
            if (StartsWith(id, "MSEdge") || StartsWith(id, "AppXq0fevzme2pys62n3e0fbqa7peapykr8v")) return "edge";
            if (StartsWith(id, "Chrome")) return "chrome";
            if (StartsWith(id, "Firefox")) return "firefox";
            if (StartsWith(id, "Yandex")) return "yandex";
            // Tested before "Opera" because "OperaGX…" also starts with "Opera"; so
            // "OperaGXStable" gives operagx.
            if (StartsWith(id, "Opera GX") || StartsWith(id, "OperaGX")) return "operagx";
            if (StartsWith(id, "Opera")) return "opera";
            if (StartsWith(id, "Brave")) return "brave";
            if (StartsWith(id, "Vivaldi")) return "vivaldi";
            return Other;
        }

        private static string KindOfCommand(string command)
        {
            string text = command.ToLowerInvariant();
            // The first match wins, so the order matters: "opera gx" is tested before "opera".
            // Yandex is matched by the word anywhere in the command, not by an executable name.
            if (text.Contains("iexplore.exe")) return InternetExplorer;
            if (text.Contains("msedge.exe")) return "edge";
            if (text.Contains("chrome.exe")) return "chrome";
            if (text.Contains("firefox.exe")) return "firefox";
            if (text.Contains("yandex")) return "yandex";
            if (text.Contains("opera gx")) return "operagx";
            if (text.Contains("opera")) return "opera";
            if (text.Contains("brave.exe")) return "brave";
            if (text.Contains("vivaldi.exe")) return "vivaldi";
            return Other;
        }

        private static bool StartsWith(string value, string prefix)
        {
            // The comparison ignores case, so a ProgId such as "chromehtml" still matches
            // "Chrome".
            return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadUserChoice(string scheme)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(string.Format(UserChoiceKey, scheme)))
                {
                    // The as-cast gives null when ProgId is missing or is not a string value.
                    return key == null ? null : key.GetValue("ProgId") as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadOpenCommand()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\http\shell\open\command"))
                {
                    string value = key == null ? null : key.GetValue(string.Empty) as string;
                    // A missing or empty per-user value falls through to the machine-wide class.
                    if (!string.IsNullOrEmpty(value)) return value;
                }
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command"))
                {
                    return key == null ? null : key.GetValue(string.Empty) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
