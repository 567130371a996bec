using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Отказ API акций. <see cref="Status"/> 0 — до сервера не дошли (<c>network_error</c>).
    /// Показывать пользователю — через <see cref="QuestApi.FailureText"/>, не сырой код.
    /// </summary>
    public sealed class QuestApiException : Exception
    {
        public QuestApiException(int status, string code, string serverMessage,
            Dictionary<string, string> fields, string state, Exception innerException)
            : base(Describe(status, code, state), innerException)
        {
            Status = status;
            // A missing or empty server code becomes "http_" plus the status. For example, 404
            // gives "http_404", so Code is never empty.
            Code = string.IsNullOrEmpty(code)
                ? "http_" + status.ToString(CultureInfo.InvariantCulture)
                : code;
            ServerMessage = serverMessage;
            // Fields keeps the dictionary as passed. Null means no per-field errors.
            Fields = fields;
        }

        /// <summary>HTTP-статус; 0 — ответа не было.</summary>
        public int Status { get; private set; }

        /// <summary>Код ошибки сервера или <c>http_NNN</c>.</summary>
        public string Code { get; private set; }

        /// <summary>Готовый текст для показа от сервера; null — не прислан.</summary>
        public string ServerMessage { get; private set; }

        /// <summary>Ошибки по полям отчёта (ключ поля → код ошибки); null — их нет.</summary>
        public Dictionary<string, string> Fields { get; private set; }

        private static string Describe(int status, string code, string state)
        {
            // The message uses the raw code, so an empty code reads "error" here while Code holds
            // http_NNN.
            string text = "quest api: " + (string.IsNullOrEmpty(code) ? "error" : code)
                + " (status " + status.ToString(CultureInfo.InvariantCulture) + ")";
            // The state is only written into the message text. No property keeps it.
            return string.IsNullOrEmpty(state) ? text : text + ", state=" + state;
        }
    }
}
