/*
 * Makes random version-4 UUID strings, checks that a string has that form, and shortens
 * identifiers for log lines. NewUuidV4 takes 16 bytes from one shared cryptographic generator,
 * sets the version and variant bits, and writes them as lowercase hex with dashes. IsUuidV4
 * accepts exactly that layout, in either letter case.
 */
using System;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    /// <summary>
    /// Форматы идентификаторов атрибуции: uuid v4 событий и установки, короткая форма для журнала.
    /// </summary>
    public static class AttributionFormat
    {
        private const int ShortLength = 8;

        private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
        private static readonly object RandomSync = new object();

        /// <summary>Новый uuid v4 из криптостойкого источника, нижний регистр, с дефисами.</summary>
        public static string NewUuidV4()
        {
            var bytes = new byte[16];
            // All callers share the one static generator, so their GetBytes calls are serialized
            // on RandomSync.
            lock (RandomSync)
            {
                Random.GetBytes(bytes);
            }
            // Keeps the low nibble and forces the high nibble to 4, so 0xA7 becomes 0x47. Byte 6
            // lands at text index 14, the '4' that IsUuidV4 checks.
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
            // Forces the top two bits to 10, so 0x00 becomes 0x80 and 0xFF becomes 0xBF. The digit
            // at index 19 is therefore always 8, 9, a or b.
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            char[] text = new char[36];
            int position = 0;
            for (int i = 0; i < 16; i++)
            {
                // A dash goes before bytes 4, 6, 8 and 10, which gives 8-4-4-4-12 groups: 32 hex
                // digits plus 4 dashes fill all 36 chars.
                if (i == 4 || i == 6 || i == 8 || i == 10) text[position++] = '-';
                text[position++] = Hex(bytes[i] >> 4);
                text[position++] = Hex(bytes[i] & 0x0F);
            }
            return new string(text);
        }

        /// <summary>Каноничный uuid v4 (8-4-4-4-12, версия 4, вариант RFC 4122); регистр любой.</summary>
        public static bool IsUuidV4(string candidate)
        {
            if (candidate == null || candidate.Length != 36) return false;
            for (int i = 0; i < 36; i++)
            {
                char c = candidate[i];
                // These are the dash positions NewUuidV4 writes. Every other position must be a
                // hex digit in either case.
                if (i == 8 || i == 13 || i == 18 || i == 23)
                {
                    if (c != '-') return false;
                    continue;
                }
                if (!IsHex(c)) return false;
            }
            if (candidate[14] != '4') return false;
            // The variant digit is lowercased because uppercase input is accepted. The '4' at
            // index 14 has no case, so it needs no lowering.
            char variant = char.ToLowerInvariant(candidate[19]);
            return variant == '8' || variant == '9' || variant == 'a' || variant == 'b';
        }

        /// <summary>Первые восемь знаков идентификатора для журнала; «-», если его нет.</summary>
        public static string Short(string id)
        {
            // A whitespace-only id is not empty here, so it trims to "" and returns "" rather than
            // "-".
            if (string.IsNullOrEmpty(id)) return "-";
            string value = id.Trim();
            return value.Length <= ShortLength ? value : value.Substring(0, ShortLength);
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static char Hex(int value)
        {
            // Takes a nibble from 0 to 15, for example 11 gives 'b'.
            return (char)(value < 10 ? '0' + value : 'a' + value - 10);
        }
    }
}
