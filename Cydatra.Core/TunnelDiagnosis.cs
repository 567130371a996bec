/*
 * Carries one read-only diagnosis: the reason, whether full traffic is available, the texts shown
 * to the person, one fix kind with an optional link, and a short reason line. Instances are built
 * inside the assembly, for example by TunnelCapability.Describe and TunnelSessionBlock.Describe.
 * The constructor turns null texts into empty strings, so Headline, Why, Action, Link and Short
 * are never null.
 */
using System;

namespace Cydatra.Core
{
    // What a failed full-traffic start means to the person, and which single remedy the button offers.
    public sealed class TunnelDiagnosis
    {
        internal TunnelDiagnosis(TunnelBlockReason reason, bool available, string headline,
            string why, string action, TunnelFixKind fix, string link, string shortReason,
            string successNote = null, string code = null,
            string browserSlug = null, string browserProfile = null)
        {
            // Browser slug and profile are stored as given and may be null, unlike the text
            // fields.
            BrowserSlug = browserSlug;
            BrowserProfile = browserProfile;
            Reason = reason;
            // An empty code counts as absent and falls back to the enum name; for example,
            // NoSha2Update gives "NoSha2Update".
            Code = string.IsNullOrEmpty(code) ? reason.ToString() : code;
            Available = available;
            Headline = headline ?? string.Empty;
            Why = why ?? string.Empty;
            Action = action ?? string.Empty;
            Fix = fix;
            Link = link ?? string.Empty;
            Short = shortReason ?? string.Empty;
            // A null or empty success note is replaced by the shared note saying that full traffic
            // is ready.
            SuccessNote = string.IsNullOrEmpty(successNote) ? TunnelFixedNote : successNote;
        }

        public TunnelBlockReason Reason { get; private set; }

        // Stable identity for diagnostics; defaults to the reason's name.
        public string Code { get; private set; }

        // True when the full-traffic tunnel is ready.
        public bool Available { get; private set; }

        public string Headline { get; private set; }
        public string Why { get; private set; }
        public string Action { get; private set; }
        public TunnelFixKind Fix { get; private set; }

        // Link for the fix, if it has one (a download, Windows Update, the site); otherwise
        // the button runs the action in place.
        public string Link { get; private set; }

        public string BrowserSlug { get; private set; }
        public string BrowserProfile { get; private set; }

        /// <summary>
        /// Reboot and Recheck share one label. Any fix kind not listed, including Retry, gets the
        /// retry label.
        /// </summary>
        public string FixLabel
        {
            get
            {
                switch (Fix)
                {
                    case TunnelFixKind.Elevate: return "Перезапустить с правами";
                    case TunnelFixKind.Download: return "Скачать и восстановить";
                    case TunnelFixKind.WindowsUpdate: return "Скачать обновление Windows";
                    case TunnelFixKind.WindowsUpdatePanel: return "Открыть Центр обновления";
                    case TunnelFixKind.MainBuild: return "Открыть страницу загрузки";
                    case TunnelFixKind.Reboot:
                    case TunnelFixKind.Recheck: return "Проверить ещё раз";
                    case TunnelFixKind.SwitchMode: return "Включить «Весь трафик»";
                    case TunnelFixKind.OpenExtensions: return "Где выключить";
                    default: return "Повторить";
                }
            }
        }

        public string Short { get; private set; }
        public string SuccessNote { get; private set; }

        private const string TunnelFixedNote =
            "Готово: режим «Весь трафик» на этом компьютере доступен.";
    }
}
