using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Проверка отчёта акции до отправки и тексты ошибок полей. Коды те же, что у сервера
    /// в ответе «validation» (поле «fields»): ключ поля → код ошибки.
    /// </summary>
    internal static class QuestReport
    {
        private const string Required = "required";
        private const string TooLong = "too_long";
        private const string InvalidUrl = "invalid_url";

        private const int MaxServerTextChars = 200;

        /// <summary>
        /// Ошибки полей по ключам; пустой словарь — отчёт можно отправлять.
        /// Обязательное поле не может быть пустым, длина не больше предела поля,
        /// поле-ссылка — адрес https целиком.
        /// </summary>
        public static Dictionary<string, string> Check(IList<QuestField> fields, IDictionary<string, string> values)
        {
            // Ordinal keys, so each error lands under exactly the key the field declares, letter
            // case included.
            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            if (fields == null)
            {
                return errors;
            }
            foreach (QuestField field in fields)
            {
                // A field without a key has nowhere to report an error, so it is not validated at
                // all.
                if (field == null || string.IsNullOrEmpty(field.Key))
                {
                    continue;
                }
                string value;
                // A null values map, a missing entry and a null value all count as empty, so an
                // omitted required field still gets "required".
                if (values == null || !values.TryGetValue(field.Key, out value) || value == null)
                {
                    value = string.Empty;
                }
                // All later checks see the trimmed text: "  " is empty, and " abc " is 3
                // characters long.
                value = value.Trim();
                if (value.Length == 0)
                {
                    if (field.Required)
                    {
                        errors[field.Key] = Required;
                    }
                    // An empty optional field skips the length and URL checks.
                    continue;
                }
                // MaxLen of zero or less means no length limit.
                if (field.MaxLen > 0 && value.Length > field.MaxLen)
                {
                    errors[field.Key] = TooLong;
                    // A field gets at most one code, and too_long takes precedence over
                    // invalid_url.
                    continue;
                }
                if (field.Kind == QuestFieldKind.Url && !IsHttpsUrl(value))
                {
                    errors[field.Key] = InvalidUrl;
                }
            }
            return errors;
        }

        /// <summary>
        /// Текст под полем по коду ошибки — никогда не пустой. Незнакомый код наружу не идёт;
        /// если сервер прислал вместо кода готовую фразу, показывается она.
        /// </summary>
        public static string ErrorText(string code)
        {
            // Null or blank input is not a phrase, so it ends in the generic text.
            string value = (code ?? string.Empty).Trim();
            switch (value)
            {
                case Required:
                    return "Заполните это поле.";
                case TooLong:
                    return "Слишком длинно — сократите текст.";
                case InvalidUrl:
                    return "Нужна ссылка целиком, начиная с https://";
            }
            if (LooksLikePhrase(value))
            {
                // Long server phrases are cut, e.g. 250 characters show the first 200 with
                // trailing spaces trimmed.
                return value.Length <= MaxServerTextChars ? value : value.Substring(0, MaxServerTextChars).TrimEnd();
            }
            return "Проверьте это поле.";
        }

        /// <summary>Абсолютный адрес https с хостом, в котором есть точка, без пробелов.</summary>
        private static bool IsHttpsUrl(string value)
        {
            // Checked separately because Uri.TryCreate can accept a space in the path by escaping
            // it.
            foreach (char c in value)
            {
                if (char.IsWhiteSpace(c))
                {
                    return false;
                }
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string host = uri.Host;
            // "a.b" passes; "localhost", ".com" and "site." fail.
            return host.Length > 2 && host.IndexOf('.') > 0 && !host.EndsWith(".", StringComparison.Ordinal);
        }

        /// <summary>Код — слово из латиницы, цифр и «_»; всё прочее считается фразой для человека.</summary>
        private static bool LooksLikePhrase(string value)
        {
            if (value.Length == 0)
            {
                return false;
            }
            foreach (char c in value)
            {
                // '-' and '.' also count as code characters, so "too-long" is an unknown code,
                // while any space or Cyrillic letter makes a phrase.
                bool codeChar = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'
                    || c == '_' || c == '-' || c == '.';
                if (!codeChar)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
