/*
 * Decides how a client waits while a subscription is still being activated, and tracks how long
 * that wait may last. PauseMs picks the delay before the next attempt: a server Retry-After hint
 * wins, otherwise a fixed schedule is used. WaitsActivation and IsActivatingStatus sort HTTP
 * statuses into ones worth waiting on. SubscriptionActivationWindow holds a lock-guarded open
 * flag, start tick and reason that Open, Close and LeftMs share. SubscriptionActivatingException
 * carries the final status, attempt count and stop reason once waiting ends.
 */
using System;
using System.Globalization;
using System.Net;

namespace Cydatra.Core
{
    public static class SubscriptionActivation
    {
        /// <summary>
        /// Backoff schedule indexed by attempt number; attempts past the end reuse the last entry.
        /// </summary>
        public static readonly int[] PausesMs = { 2000, 4000, 8000, 15000 };

        /// <summary>
        /// Length of an activation window in milliseconds (360 seconds), counted from the tick
        /// passed to Open.
        /// </summary>
        public const int WindowMs = 360000;

        public const int RetryAfterMinMs = 2000;

        public const int RetryAfterMaxMs = 30000;

        public const int RetriesWithFallback = 3;

        public const string ReasonTrial = "trial";

        public const string ReasonPayment = "payment";

        public const string RetryAfterHeader = "Retry-After";

        /// <summary>
        /// Example: hint 1 s gives 1000 ms, raised to 2000; hint 10 gives 10000; hint 60 gives
        /// 60000, capped to 30000. Without a hint, attempt 1 gives 4000 and attempt 7 gives 15000.
        /// </summary>
        public static int PauseMs(int attempt, int? retryAfterS)
        {
            if (retryAfterS.HasValue)
            {
                // Zero or negative hints become 0 and then take the minimum; the long multiply
                // keeps hints near int.MaxValue from overflowing before the cap.
                long hintMs = retryAfterS.Value <= 0 ? 0 : (long)retryAfterS.Value * 1000;
                if (hintMs < RetryAfterMinMs)
                {
                    return RetryAfterMinMs;
                }

                return hintMs <= RetryAfterMaxMs ? (int)hintMs : RetryAfterMaxMs;
            }

            // Negative attempts are treated as the first attempt.
            int index = attempt < 0 ? 0 : attempt;
            return index < PausesMs.Length ? PausesMs[index] : PausesMs[PausesMs.Length - 1];
        }

        public static bool IsActivatingStatus(int httpStatus)
        {
            return httpStatus == 503 || httpStatus == 202;
        }

        /// <summary>
        /// Status 0 stands for a transport failure with no HTTP answer, so waiting covers it, 202,
        /// and every 5xx.
        /// </summary>
        public static bool WaitsActivation(int httpStatus)
        {
            return httpStatus == 0 || IsActivatingStatus(httpStatus)
                || (httpStatus >= 500 && httpStatus <= 599);
        }

        /// <summary>
        /// NumberStyles.None accepts only plain digits, so the HTTP-date form, signs and values
        /// past int range all give null.
        /// </summary>
        public static int? ParseRetryAfter(string header)
        {
            string value = (header ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return null;
            }

            int seconds;

            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) ? seconds : (int?)null;
        }

        /// <summary>
        /// Returns null when the error carries no HTTP response; any failure while reading the
        /// header also yields null rather than escaping.
        /// </summary>
        public static int? RetryAfterOf(WebException error)
        {
            HttpWebResponse response = error == null ? null : error.Response as HttpWebResponse;
            if (response == null)
            {
                return null;
            }

            try
            {
                return ParseRetryAfter(response.Headers[RetryAfterHeader]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps status 0 to a transport outcome; any other status becomes "http_" plus its digits.
        /// </summary>
        public static string OutcomeWord(int httpStatus)
        {
            return httpStatus == 0 ? "fetch_transport" : "http_" + httpStatus.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class SubscriptionActivationWindow
    {
        private readonly object _sync = new object();

        private bool _open;

        private int _openedTick;

        private string _reason = string.Empty;

        /// <summary>
        /// Reopening restarts the clock at nowTick and replaces the reason; the returned text is a
        /// log line, not state.
        /// </summary>
        public string Open(int nowTick, string reason)
        {
            lock (_sync)
            {
                _open = true;
                _openedTick = nowTick;
                _reason = reason ?? string.Empty;
            }

            return "subscription_activation open reason=" + (reason ?? "-") +
                " window_s=" + (SubscriptionActivation.WindowMs / 1000).ToString(CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            lock (_sync)
            {
                _open = false;
            }
        }

        public string Reason
        {
            get { lock (_sync) { return _reason; } }
        }

        /// <summary>
        /// Example: opened at tick 1000, queried at 61000, elapsed is 60000 and 300000 ms remain. A
        /// closed window or a tick earlier than the opening tick gives 0.
        /// </summary>
        public int LeftMs(int nowTick)
        {
            lock (_sync)
            {
                if (!_open)
                {
                    return 0;
                }

                // In the default unchecked context this subtraction still gives the true
                // difference when the tick counter has wrapped past int.MaxValue.
                int elapsed = nowTick - _openedTick;
                if (elapsed < 0)
                {
                    return 0;
                }

                int left = SubscriptionActivation.WindowMs - elapsed;

                return left <= 0 ? 0 : left;
            }
        }

        public bool IsOpen(int nowTick)
        {
            return LeftMs(nowTick) > 0;
        }
    }

    /// <summary>
    /// Thrown once activation waiting gives up; the message repeats status, attempts and stop
    /// reason, and a null stop is stored as empty.
    /// </summary>
    public sealed class SubscriptionActivatingException : Exception
    {
        public SubscriptionActivatingException(int httpStatus, int attempts, string stop)
            : base("activating: HTTP " + httpStatus.ToString(CultureInfo.InvariantCulture) +
                " attempts=" + attempts.ToString(CultureInfo.InvariantCulture) + " stop=" + stop)
        {
            HttpStatus = httpStatus;
            Attempts = attempts;
            Stop = stop ?? string.Empty;
        }

        public int HttpStatus { get; private set; }

        public int Attempts { get; private set; }

        public string Stop { get; private set; }
    }
}
