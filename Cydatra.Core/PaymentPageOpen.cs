/*
 * Validates a URL and turns it into launch attempts for opening a payment page or a link from
 * content. PlanFor is the payment entry point: an unsafe URL gives a NoUrl plan, a default other
 * than Internet Explorer gets the generic three-step attempt list, and an Internet Explorer
 * default makes it search PaymentBrowserPreference through the caller's executablePath lookup for
 * one browser to launch directly as the user. The content path uses a different character check
 * but builds the same attempt list.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core {
    /// <summary>
    /// Как открыть страницу оплаты или ссылку из содержимого в браузере.
    /// </summary>
    public static class PaymentPageOpen {
        /// <summary>
        /// Search order for PlanFor; the first name whose path lookup returns a non-empty string
        /// wins.
        /// </summary>
        public static readonly string[] PaymentBrowserPreference = new string[] {
            "chrome", "yandex", "firefox", "edge", "opera", "brave", "vivaldi", "operagx"
        };

        /// <summary>Только http/https без кавычек, ^, &amp;, | и управляющих символов.</summary>
        public static bool IsSafeUrl(string url) {
            if (string.IsNullOrEmpty(url)) {
                return false;
            }

            foreach (char ch in url) {
                // A space passes this check, unlike in IsSafeContentUrl.
                if (ch < ' ' || ch == '"' || ch == '\'' || ch == '^' || ch == '&' || ch == '|') {
                    return false;
                }
            }

            Uri parsed;
            // Characters are checked on the raw string, before Uri parsing could escape or
            // normalize them.
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed)) {
                return false;
            }
            // Other schemes such as file or mailto are refused even when well-formed.
            return parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps;
        }

        public static IList<BrowserLaunch> AttemptsFor(string url) {
            List<BrowserLaunch> attempts = new List<BrowserLaunch>();
            // An unsafe URL gives an empty list rather than null.
            if (!IsSafeUrl(url)) {
                return attempts;
            }

            // Ordered fallbacks: shell-open the URL itself, then explorer.exe with the URL quoted,
            // then rundll32 with url.dll's FileProtocolHandler and the URL appended.
            attempts.Add(new BrowserLaunch(url, null, true));
            attempts.Add(new BrowserLaunch("explorer.exe", "\"" + url + "\"", false));
            attempts.Add(new BrowserLaunch("rundll32.exe", "url.dll,FileProtocolHandler " + url, false));
            return attempts;
        }

        /// <summary>
        /// Если браузер по умолчанию - Internet Explorer, ищет первый установленный браузер
        /// из <see cref="PaymentBrowserPreference"/> и запускает его от имени пользователя.
        /// </summary>
        public static PaymentOpenPlan PlanFor(string url, string defaultBrowserKind, Func<string, string> executablePath) {
            if (!IsSafeUrl(url)) {
                return new PaymentOpenPlan(PaymentOpenPlanKind.NoUrl, null, defaultBrowserKind, null);
            }

            if (!DefaultBrowser.IsInternetExplorer(defaultBrowserKind)) {
                return new PaymentOpenPlan(PaymentOpenPlanKind.Attempts, AttemptsFor(url), defaultBrowserKind, null);
            }

            // With no lookup delegate the plan falls straight through to NoUsableBrowser.
            if (executablePath != null) {
                foreach (string browser in PaymentBrowserPreference) {
                    string path;
                    try {
                        path = executablePath(browser);
                    } catch (Exception) {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(path)) {
                        List<BrowserLaunch> attempts = new List<BrowserLaunch>();
                        // The browser executable gets the URL as its argument with RunAsUser set,
                        // and ChosenBrowser records which preference name matched.
                        attempts.Add(new BrowserLaunch(path, url, false, true));
                        return new PaymentOpenPlan(PaymentOpenPlanKind.Attempts, attempts, defaultBrowserKind, browser);
                    }
                }
            }

            return new PaymentOpenPlan(PaymentOpenPlanKind.NoUsableBrowser, null, defaultBrowserKind, null);
        }

        /// <summary>Только http/https без кавычек, ^, |, пробелов и управляющих символов.</summary>
        public static bool IsSafeContentUrl(string url) {
            if (string.IsNullOrEmpty(url)) {
                return false;
            }

            foreach (char ch in url) {
                // Unlike IsSafeUrl, this rejects spaces (anything up to and including ' ') but
                // allows '&', so a link with a query such as ?a=1&b=2 passes.
                if (ch <= ' ' || ch == '"' || ch == '\'' || ch == '^' || ch == '|') {
                    return false;
                }
            }

            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed)) {
                return false;
            }
            return parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps;
        }

        public static IList<BrowserLaunch> AttemptsForContentLink(string url) {
            List<BrowserLaunch> attempts = new List<BrowserLaunch>();
            if (!IsSafeContentUrl(url)) {
                return attempts;
            }

            // Same three fallbacks, in the same order, as AttemptsFor.
            attempts.Add(new BrowserLaunch(url, null, true));
            attempts.Add(new BrowserLaunch("explorer.exe", "\"" + url + "\"", false));
            attempts.Add(new BrowserLaunch("rundll32.exe", "url.dll,FileProtocolHandler " + url, false));
            return attempts;
        }
    }
}
