using System;

namespace Cydatra.App
{
    /// <summary>Итог проверки файла перед отправкой: годится или текст причины.</summary>
    public sealed class AttachmentCheck
    {
        public bool Ok;
        /// <summary>Причина отказа для пользователя; null при Ok.</summary>
        public string Error;
    }

    /// <summary>
    /// Что можно приложить к сообщению в поддержку: до трёх фото PNG, JPEG или WebP,
    /// каждое не больше 8 МБ. Тип определяется по сигнатуре в первых байтах файла,
    /// а не по расширению.
    /// </summary>
    public static class AttachmentPolicy
    {
        /// <summary>Фото к одному сообщению.</summary>
        private const int MaxFiles = 3;

        /// <summary>Размер одного фото.</summary>
        internal const long MaxBytes = 8L * 1024 * 1024;

        /// <summary>Сколько первых байтов нужно для распознавания типа.</summary>
        private const int SignatureBytes = 12;

        public static bool CanAddMore(int attachedCount)
        {
            // Negative counts refuse. Counts 0, 1 and 2 allow one more photo; 3 stops.
            return attachedCount >= 0 && attachedCount < MaxFiles;
        }

        /// <summary>Проверка целого файла.</summary>
        public static AttachmentCheck Check(byte[] bytes)
        {
            // The whole array serves as both the head and the full length.
            return Check(bytes, bytes == null ? 0 : bytes.LongLength);
        }

        /// <summary>Проверка по началу файла (head) и его полной длине.</summary>
        public static AttachmentCheck Check(byte[] head, long length)
        {
            // head may be only the first bytes of the file, while length is the real size. The
            // empty check comes first, so an empty file gets its own message.
            if (head == null || length <= 0 || head.Length == 0)
            {
                return Refuse("Файл пустой — выберите другое фото");
            }
            // Exactly 8 MB (8,388,608 bytes) still passes.
            if (length > MaxBytes)
            {
                return Refuse("Фото больше 8 МБ — уменьшите его или выберите другое");
            }
            if (MimeOf(head) == null)
            {
                return Refuse("Можно приложить только фото PNG, JPEG или WebP");
            }
            return new AttachmentCheck { Ok = true };
        }

        /// <summary>MIME по сигнатуре: image/png, image/jpeg, image/webp; иначе null.</summary>
        internal static string MimeOf(byte[] head)
        {
            if (head == null)
            {
                return null;
            }
            // PNG needs 8 bytes and JPEG 3, so a head shorter than SignatureBytes can still match
            // them. WebP alone needs all 12: RIFF at 0–3, WEBP at 8–11, with the size bytes
            // between them ignored.
            if (StartsWith(head, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
            {
                return "image/png";
            }
            if (StartsWith(head, 0, 0xFF, 0xD8, 0xFF))
            {
                return "image/jpeg";
            }
            // RIFF <размер> WEBP
            if (head.Length >= SignatureBytes
                && StartsWith(head, 0, 0x52, 0x49, 0x46, 0x46)
                && StartsWith(head, 8, 0x57, 0x45, 0x42, 0x50))
            {
                return "image/webp";
            }
            return null;
        }

        private static bool StartsWith(byte[] data, int offset, params byte[] signature)
        {
            // Data that is too short fails the match instead of being read past its end.
            if (data.Length < offset + signature.Length)
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (data[offset + i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static AttachmentCheck Refuse(string error)
        {
            return new AttachmentCheck { Ok = false, Error = error };
        }
    }
}
