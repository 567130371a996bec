namespace Cydatra.Core
{
    /// <summary>Kinds of report the user can send on request.</summary>
    public static class ReportKinds
    {
        /// <summary>The application logs.</summary>
        public const string Logs = "logs";
    }

    /// <summary>How a report sent on request went.</summary>
    public sealed class ReportResult
    {
        public ReportResult(bool ok, string retryText)
        {
            Ok = ok;
            RetryText = ok ? null : retryText;
        }

        /// <summary>True when the report was delivered.</summary>
        public bool Ok { get; private set; }

        /// <summary>For a failed report: when or how to try again, in words for the user; may be empty.</summary>
        public string RetryText { get; private set; }
    }
}
