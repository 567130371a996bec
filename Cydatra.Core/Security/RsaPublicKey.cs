using System;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    /// <summary>
    /// Публичный ключ подписи продукта: модуль и экспонента.
    /// </summary>
    public sealed class RsaPublicKey
    {
        /// <summary>
        /// Ключ из модуля и экспоненты; ведущие нули модуля отбрасываются.
        /// </summary>
        /// <param name="modulus">Модуль, big-endian.</param>
        /// <param name="exponent">Открытая экспонента.</param>
        public RsaPublicKey(byte[] modulus, int exponent)
        {
            // Trimming lets an encoding with a leading zero sign byte pass: 513 bytes starting
            // with 0x00 become 512.
            Modulus = Trim(modulus);
            Exponent = exponent;
        }

        /// <summary>
        /// Модуль без ведущих нулей.
        /// </summary>
        public byte[] Modulus { get; private set; }

        /// <summary>
        /// Открытая экспонента.
        /// </summary>
        public int Exponent { get; private set; }

        /// <summary>
        /// Годится ли ключ: модуль ровно 4096 бит и экспонента 65537.
        /// </summary>
        public bool IsUsable
        {
            get
            {
                // 512 bytes with the top bit set means exactly 4096 bits. A 512-byte modulus
                // starting with 0x7F has only 4095 bits and fails.
                return Modulus != null && Modulus.Length == 512 && Modulus[0] >= 128 && Exponent == 65537;
            }
        }

        /// <summary>
        /// Ключ из модуля в Base64.
        /// </summary>
        /// <param name="modulusBase64">Модуль в Base64.</param>
        /// <param name="exponent">Открытая экспонента.</param>
        /// <returns>Ключ или пусто, если строка не разобралась.</returns>
        public static RsaPublicKey FromBase64(string modulusBase64, int exponent)
        {
            // Only malformed Base64 is caught. A decoded key may still be unusable, so callers
            // must check IsUsable.
            if (string.IsNullOrEmpty(modulusBase64)) return null;
            try
            {
                return new RsaPublicKey(Convert.FromBase64String(modulusBase64), exponent);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        static byte[] Trim(byte[] value)
        {
            // Null stays null, and an all-zero input trims to an empty array. IsUsable rejects
            // both.
            if (value == null) return null;
            int start = 0;
            while (start < value.Length && value[start] == 0) start++;
            var trimmed = new byte[value.Length - start];
            Buffer.BlockCopy(value, start, trimmed, 0, trimmed.Length);
            return trimmed;
        }
    }

    /// <summary>
    /// Корневые ключи, которым верят при проверке релизов.
    /// </summary>
    public sealed class ReleaseTrust
    {
        /// <summary>
        /// Корневые ключи подписи, которым верят.
        /// </summary>
        /// <param name="rootKeys">Корневые ключи.</param>
        public ReleaseTrust(System.Collections.Generic.IEnumerable<RsaPublicKey> rootKeys)
        {
            // Null and unusable keys are dropped silently. A null or fully rejected sequence
            // leaves no keys, so IsConfigured is false.
            var keys = new System.Collections.Generic.List<RsaPublicKey>();
            if (rootKeys != null)
            {
                foreach (var key in rootKeys)
                {
                    if (key != null && key.IsUsable) keys.Add(key);
                }
            }
            RootKeys = new System.Collections.ObjectModel.ReadOnlyCollection<RsaPublicKey>(keys);
        }

        /// <summary>
        /// Признаётся ли цепочка подписи в принципе: есть ли хоть один
        /// годный корневой ключ.
        /// </summary>
        public bool IsConfigured => RootKeys.Count > 0;

        /// <summary>
        /// Корневые ключи.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<RsaPublicKey> RootKeys
        {
            get;
            private set;
        }

        /// <summary>
        /// Модули корневых ключей рабочей сборки в Base64.
        /// </summary>
        static readonly string[] ProductionRootModulusBase64 = new string[0];

        /// <summary>
        /// Built once when the type is initialised. Every read of Production returns this same
        /// instance.
        /// </summary>
        static readonly ReleaseTrust ProductionTrust = Build();

        /// <summary>
        /// Доверие к подписи релиза, с которой поставляется этот модуль.
        /// </summary>
        public static ReleaseTrust Production => ProductionTrust;

        static ReleaseTrust Build()
        {
            var keys = new System.Collections.Generic.List<RsaPublicKey>();
            foreach (var modulus in ProductionRootModulusBase64)
            {
                // Strings that fail to decode are skipped here. Decoded but unusable keys are
                // dropped later by the constructor.
                var key = RsaPublicKey.FromBase64(modulus, 65537);
                if (key != null) keys.Add(key);
            }
            return new ReleaseTrust(keys);
        }
    }
}
