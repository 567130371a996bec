/*
 * Represents a failed API call as an exception. It carries a status code and a short error code,
 * plus an optional retry delay, remaining attempt count and suggestion text.
 */
using System;

namespace Cydatra.Core
{
    public sealed class ApiException : Exception
    {
        public string Code { get; private set; }
        public int StatusCode { get; private set; }
        public int RetryAfterSeconds { get; private set; }
        public int AttemptsLeft { get; private set; }
        public string Suggestion { get; private set; }

        public ApiException(int statusCode, string code, string message, int retryAfterSeconds = 0, int attemptsLeft = -1, string suggestion = null)
            : this(statusCode, code, message, null, retryAfterSeconds, attemptsLeft, suggestion)
        {
        }

        /// <summary>
        /// Both constructors end here. A null code is stored as "unknown" and an empty suggestion
        /// as null, so callers need only test Suggestion for null and can read Code without a null
        /// check.
        /// </summary>
        public ApiException(int statusCode, string code, string message, Exception inner, int retryAfterSeconds = 0, int attemptsLeft = -1, string suggestion = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
            Code = code ?? "unknown";
            RetryAfterSeconds = retryAfterSeconds;
            // When the caller passes no count, this is -1.
            AttemptsLeft = attemptsLeft;
            Suggestion = string.IsNullOrEmpty(suggestion) ? null : suggestion;
        }
    }
}
