namespace Cydatra.Core
{
    /// <summary>Виды отчёта, который пользователь отправляет сам (TelemetryClient.SendReportNow).</summary>
    public static class ReportKinds
    {
        /// <summary>Журнал программы по просьбе поддержки.</summary>
        public const string Logs = "logs";
    }

    /// <summary>Итог немедленной отправки отчёта.</summary>
    public sealed class ReportResult
    {
        /// <summary>
        /// A null retryText becomes an empty string, so RetryText is never null. Sent passes null
        /// and therefore always ends with an empty RetryText.
        /// </summary>
        private ReportResult(bool ok, string retryText)
        {
            Ok = ok;
            RetryText = retryText ?? string.Empty;
        }

        /// <summary>Сервер принял отчёт.</summary>
        public bool Ok { get; private set; }

        /// <summary>Что сказать пользователю, если отчёт не ушёл; пусто при успехе.</summary>
        public string RetryText { get; private set; }

        internal static ReportResult Sent()
        {
            return new ReportResult(true, null);
        }

        internal static ReportResult Failed(string retryText)
        {
            return new ReportResult(false, retryText);
        }
    }
}
