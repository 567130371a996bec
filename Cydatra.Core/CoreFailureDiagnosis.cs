/*
 * Turns a fault kind read from the core's log into a user-facing TunnelDiagnosis with Russian
 * wording, a fix kind and a code built on CodePrefix. Describe covers four kinds and returns null
 * for the rest, so the caller shows nothing from here when the cause is unknown. Cleared builds
 * the message for when the core is back. IsMine recognises any diagnosis whose code starts with
 * the prefix, including the one from Cleared.
 */
using System;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// The user's words for the faults the core's own log named.
    /// </summary>
    public static class CoreFailureDiagnosis
    {
        /// <summary>
        /// The code family every diagnosis built here carries.
        /// </summary>
        public const string CodePrefix = "CoreFail";

        /// <summary>The resolution every cause here shares.</summary>
        private const string RetryNote = "Пробуем подключиться заново.";

        /// <summary>
        /// Names a core fault the client could classify. <c>null</c> for anything else.
        /// </summary>
        /// <remarks>
        /// <paramref name="restoring"/> changes the crash wording to say the client reconnects by
        /// itself.
        /// </remarks>
        public static TunnelDiagnosis Describe(CoreFailKind kind, int port, string holderName,
                                               bool restoring = false)
        {
            // Only PortBusy, ConfigRejected, NotElevated and Crashed produce a diagnosis; Unknown
            // and any other value reach the default branch.
            switch (kind)
            {
                case CoreFailKind.PortBusy:
                {
                    // A port of zero or below counts as unknown and is shown as 10808. For
                    // example, port 1080 renders as "1080" and port 0 renders as "10808".
                    string where = (port > 0 ? port : 10808)
                        .ToString(CultureInfo.InvariantCulture);

                    // A holder name of "?" is treated like a null or empty one, and the sentence
                    // naming the holder is left out entirely.
                    bool named = !string.IsNullOrEmpty(holderName) && holderName != "?";
                    string holder = named
                        ? " Похоже, это " + holderName + "."
                        : string.Empty;

                    string action = "Закройте её и нажмите «Повторить».";

                    string why =
                        "На этом компьютере уже запущена программа, которая держит порт " + where +
                        " — обычно другой VPN-клиент или прокси." + holder;

                    // The trailing period is trimmed from the action, so the combined reason ends
                    // with the action's last word rather than a dot.
                    string reason = why + " " + action.TrimEnd('.');
                    // The code here is "CoreFailPortBusy"; the Retry fix kind matches the action
                    // wording asking the user to press retry.
                    return new TunnelDiagnosis(
                        TunnelBlockReason.None,
                        false,
                        "Порт занят другой программой",
                        why,
                        action,
                        TunnelFixKind.Retry,
                        null,
                        reason,
                        RetryNote,
                        CodePrefix + "PortBusy",
                        null,
                        null);
                }

                case CoreFailKind.ConfigRejected:
                    // This is the only kind that gets Recheck instead of Retry, since its advice
                    // is to try again later.
                    return new TunnelDiagnosis(
                        TunnelBlockReason.None,
                        false,
                        "Не удалось запустить защиту",
                        "Фоновая часть Cydatra не смогла запуститься с полученными настройками подключения. "
                            + "Это не про ваш компьютер: настройки приходят с сервера, и разбираться с ними — наша работа.",
                        "Попробуйте позже — нажмите «Проверить ещё раз». Если повторится — напишите в поддержку прямо отсюда: журнал приложится сам.",
                        TunnelFixKind.Recheck,
                        null,
                        "фоновая часть не приняла настройки подключения",
                        RetryNote,
                        CodePrefix + "ConfigRejected",
                        null,
                        null);

                // The wording blames access being refused to the application's own files, and the
                // advice names antivirus exclusions.
                case CoreFailKind.NotElevated:
                    return new TunnelDiagnosis(
                        TunnelBlockReason.None,
                        false,
                        "Windows не дала запустить защиту",
                        "Windows отказала фоновой части Cydatra в доступе к её же файлам. "
                            + "Обычно так делает антивирус или ограничения учётной записи.",
                        "Нажмите «Повторить». Если повторяется — добавьте папку Cydatra в исключения антивируса или напишите в поддержку.",
                        TunnelFixKind.Retry,
                        null,
                        "Windows отказала фоновой части в доступе — обычно это антивирус. Нажмите «Повторить»; "
                            + "если повторяется — добавьте папку Cydatra в исключения антивируса или напишите в поддержку",
                        RetryNote,
                        CodePrefix + "NotElevated",
                        null,
                        null);

                case CoreFailKind.Crashed:
                {
                    // The restoring flag switches both advice and body together, so the two never
                    // disagree about whether the user must act.
                    string advice = restoring
                        ? "Ничего делать не нужно — подключаемся заново. Если это повторяется часто, напишите в поддержку: журнал приложится сам."
                        : "Нажмите «Повторить». Если это повторяется часто, напишите в поддержку: журнал приложится сам.";

                    string body = restoring
                        ? "фоновая часть Cydatra закрылась сама — подключаемся заново"
                        : "фоновая часть Cydatra закрылась сама — нажмите «Повторить»";

                    // The code suffix is "Panic" and not the "core_panic" name that
                    // CoreFailureClassifier.Name gives this kind.
                    return new TunnelDiagnosis(
                        TunnelBlockReason.None,
                        false,
                        "Фоновая часть Cydatra закрылась сама",
                        "Она аварийно завершилась посреди работы. "
                            + "Это наш дефект, а не беда вашего компьютера: настройки, подписка и сервер в порядке.",
                        advice,
                        TunnelFixKind.Retry,
                        null,
                        body,
                        RetryNote,
                        CodePrefix + "Panic",
                        null,
                        null);
                }

                default:
                    return null;
            }
        }

        /// <summary>
        /// What the rail says when the core is back and nothing is in the way.
        /// </summary>
        public static TunnelDiagnosis Cleared()
        {
            // The code "CoreFailCleared" carries the prefix, so IsMine also claims this message,
            // letting it replace an earlier diagnosis from this builder.
            return new TunnelDiagnosis(
                TunnelBlockReason.None,
                true,
                "Пробуем снова",
                "Пробуем подключиться заново.",
                "Ничего делать не нужно.",
                TunnelFixKind.Retry,
                null,
                "помех нет",
                "Пробуем подключиться заново.",
                CodePrefix + "Cleared",
                null,
                null);
        }

        /// <summary>
        /// <c>true</c> when the diagnosis is one this builder owns.
        /// </summary>
        public static bool IsMine(TunnelDiagnosis diagnosis)
        {
            // A null diagnosis or a null code gives false. The match is an ordinal, case-sensitive
            // prefix test.
            return diagnosis != null
                   && diagnosis.Code != null
                   && diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
        }
    }
}
