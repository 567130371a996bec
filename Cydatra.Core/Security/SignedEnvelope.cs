using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Подписанный документ в том виде, в каком его отдают по сети.
    /// </summary>
    public sealed class SignedEnvelope
    {
        SignedEnvelope() { }

        /// <summary>
        /// Буквальные байты подписанного документа.
        /// </summary>
        public byte[] Document { get; private set; }

        /// <summary>
        /// Идентификатор ключа, названного в конверте.
        /// </summary>
        public string KeyId { get; private set; }

        /// <summary>
        /// Подпись документа.
        /// </summary>
        public byte[] Signature { get; private set; }

        /// <summary>
        /// Дополнительная подпись из поля <c>sigA</c>, если есть.
        /// </summary>
        public byte[] SignatureA { get; private set; }

        /// <summary>
        /// Дополнительная подпись из поля <c>sigB</c>, если есть.
        /// </summary>
        public byte[] SignatureB { get; private set; }

        /// <summary>
        /// Разбирает конверт <c>{alg, keyId, doc, sig, sigA?, sigB?}</c>.
        /// </summary>
        /// <param name="json">Тело ответа сервера.</param>
        /// <param name="envelope">Разбор при успехе.</param>
        /// <param name="error">Выход — что мешает.</param>
        /// <returns>Годится ли конверту ответ.</returns>
        public static bool TryParse(string json, out SignedEnvelope envelope, out string error)
        {
            // Outputs are reset first, so a false return always leaves envelope null.
            envelope = null;
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                error = "пустой ответ сервера";
                return false;
            }
            Dictionary<string, object> object_;
            try
            {
                // Only a FormatException is turned into an error. Any other exception propagates
                // to the caller.
                object_ = Json.ParseObject(json);
            }
            catch (FormatException exception)
            {
                error = "конверт не разобрался: " + exception.Message;
                return false;
            }
            var alg = Json.GetString(object_, "alg");
            // The algorithm is checked before anything is decoded. The match is exact and
            // case-sensitive.
            if (!string.Equals(alg, "RSA4096-PKCS1-SHA256", StringComparison.Ordinal))
            {
                error = "неизвестный алгоритм подписи: " + (alg ?? "нет");
                return false;
            }
            // The bytes are kept exactly as received, so a signature is checked against what was
            // signed rather than a re-serialisation.
            var document = FromBase64(Json.GetString(object_, "doc"));
            // The document is the only required field. Malformed Base64 counts as missing.
            if (document == null || document.Length == 0)
            {
                error = "в конверте нет документа";
                return false;
            }
            // KeyId and all three signatures may be null, and an absent field looks the same as
            // malformed Base64. Callers must check them before verifying.
            envelope = new SignedEnvelope
            {
                Document = document,
                KeyId = Json.GetString(object_, "keyId"),
                Signature = FromBase64(Json.GetString(object_, "sig")),
                SignatureA = FromBase64(Json.GetString(object_, "sigA")),
                SignatureB = FromBase64(Json.GetString(object_, "sigB")),
            };
            return true;
        }

        static byte[] FromBase64(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
