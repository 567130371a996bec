/*
 * Checks a two-step signed update chain: VerifyKeyCertificate accepts a key certificate signed by
 * a built-in root key, and the certificate it returns is then passed to VerifyRelease, which
 * accepts a release document signed by a line key from that certificate. Both methods parse a
 * signed envelope, check its signatures through SignedByAny and Verifies, and only then parse the
 * document inside it. The optional UpdateState carries anti-rollback limits between calls: the
 * certificate step raises the key epoch, while the release step only reads MinSeq. Each failure
 * returns null and puts a reason in error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace Cydatra.Core
{
    /// <summary>
    /// Проверка цепочки обновлений: корневые ключи подписывают сертификат ключей линии, ключ
    /// линии подписывает документ релиза. Откат эпохи ключей и номера релиза не принимается.
    /// </summary>
    public static class ReleaseVerifier
    {
        /// <summary>
        /// Сертификат ключей, подписанный одним из корневых ключей; его эпоха не ниже уже
        /// виденной и запоминается в <paramref name="state"/>.
        /// </summary>
        /// <returns>Сертификат или пусто; тогда <paramref name="error"/> называет причину.</returns>
        public static KeyCertificate VerifyKeyCertificate(string json, ReleaseTrust trust, UpdateState state, out string error)
        {
            // error stays null on success; every failure path sets it before returning null.
            error = null;
            if (trust == null || !trust.IsConfigured)
            {
                error = "корневые ключи не вшиты";
                return null;
            }

            SignedEnvelope envelope;
            // On failure the envelope parser fills error itself, so its reason is passed through
            // unchanged.
            if (!SignedEnvelope.TryParse(json, out envelope, out error)) return null;
            // The signature is checked before KeyCertificate.TryParse runs, so an unsigned
            // document is never parsed here.
            if (!SignedByAny(envelope, trust.RootKeys))
            {
                error = "подпись сертификата ключей не сходится";
                return null;
            }

            KeyCertificate certificate;
            if (!KeyCertificate.TryParse(envelope.Document, out certificate, out error)) return null;

            if (state != null)
            {
                // An equal epoch is accepted and only a strictly lower one is refused: with a
                // stored epoch of 3, a certificate with epoch 2 fails and one with epoch 3 passes.
                if (certificate.Epoch < state.KeyEpoch)
                {
                    error = "эпоха ключей откатилась: " + Num(certificate.Epoch) + " < " + Num(state.KeyEpoch);
                    return null;
                }
                // The epoch is raised only after the signature and parse checks pass, so a
                // rejected certificate cannot move it.
                state.RaiseKeyEpoch(certificate.Epoch);
            }
            return certificate;
        }

        /// <summary>
        /// Документ релиза, подписанный неотозванным ключом линии из <paramref name="keys"/>,
        /// для этой сборки, архитектуры и канала и с номером не ниже уже виденного. Просроченный
        /// документ (по часам, которым можно верить) возвращается с пометкой
        /// <see cref="ReleaseDocument.Expired"/>.
        /// </summary>
        /// <returns>Документ или пусто; тогда <paramref name="error"/> называет причину.</returns>
        public static ReleaseDocument VerifyRelease(string json, KeyCertificate keys, ReleaseContext context,
            UpdateState state, out string error)
        {
            error = null;
            if (keys == null)
            {
                error = "нет сертификата ключей";
                return null;
            }
            if (context == null)
            {
                error = "нет сведений о сборке";
                return null;
            }

            SignedEnvelope envelope;
            if (!SignedEnvelope.TryParse(json, out envelope, out error)) return null;

            string keyId = envelope.KeyId;
            if (string.IsNullOrEmpty(keyId))
            {
                error = "в конверте релиза не назван ключ";
                return null;
            }
            // Revocation is checked before the lookup, so a revoked key is refused even if the
            // certificate still lists it.
            if (keys.IsRevoked(keyId))
            {
                error = "ключ релиза отозван: " + keyId;
                return null;
            }
            ReleaseKeyEntry entry = keys.Find(keyId);
            if (entry == null)
            {
                error = "ключа релиза нет в сертификате: " + keyId;
                return null;
            }
            // Key expiry is enforced only when the clock is trusted; a NotAfter of
            // DateTime.MinValue means the key has no expiry.
            if (context.ClockTrusted && entry.NotAfter != DateTime.MinValue && context.UtcNow > entry.NotAfter)
            {
                error = "срок доверия к ключу релиза истёк: " + keyId;
                return null;
            }
            // Only the key named in the envelope is tried, not every key in the certificate.
            if (!SignedByAny(envelope, new RsaPublicKey[] { entry.Key }))
            {
                error = "подпись релиза не сходится";
                return null;
            }

            ReleaseDocument release;
            if (!ReleaseDocument.TryParse(envelope.Document, out release, out error)) return null;

            // Build, architecture and channel are compared case-insensitively, and any field this
            // build leaves empty is skipped.
            if (!SameField(release.Build, context.Build))
            {
                error = "релиз для другой сборки: " + release.Build;
                return null;
            }
            if (!SameField(release.Arch, context.Arch))
            {
                error = "релиз для другой архитектуры: " + release.Arch;
                return null;
            }
            if (!SameField(release.Channel, context.Channel))
            {
                error = "релиз для другого канала: " + release.Channel;
                return null;
            }
            // A release number equal to MinSeq passes; only a lower one counts as a rollback.
            if (state != null && release.Seq < state.MinSeq)
            {
                error = "номер релиза откатился: " + release.Seq.ToString(CultureInfo.InvariantCulture)
                    + " < " + state.MinSeq.ToString(CultureInfo.InvariantCulture);
                return null;
            }

            // An expired release is still returned with Expired set, so the caller decides what to
            // do; without a trusted clock it is never marked expired.
            release.Expired = context.ClockTrusted
                && release.NotAfter != DateTime.MinValue
                && context.UtcNow > release.NotAfter;
            return release;
        }

        // Пустое значение в сведениях о себе не сравнивается; иначе документ должен совпасть.
        private static bool SameField(string documentValue, string ownValue)
        {
            if (string.IsNullOrEmpty(ownValue)) return true;
            // A null document value is compared as empty, so it fails against any non-empty own
            // value; for example, an own value of "x64" matches a document value of "X64".
            return string.Equals(documentValue ?? string.Empty, ownValue, StringComparison.OrdinalIgnoreCase);
        }

        // sig, sigA и sigB равноправны: хватает одной сошедшейся (вторая подпись позволяет
        // документу пережить смену ключа).
        private static bool SignedByAny(SignedEnvelope envelope, IEnumerable<RsaPublicKey> keys)
        {
            if (envelope == null || keys == null) return false;
            // Any of the three signatures is enough; null ones are turned down inside Verifies.
            byte[][] signatures = new byte[][] { envelope.Signature, envelope.SignatureA, envelope.SignatureB };
            foreach (RsaPublicKey key in keys)
            {
                foreach (byte[] signature in signatures)
                {
                    if (Verifies(key, envelope.Document, signature)) return true;
                }
            }
            return false;
        }

        // RSA PKCS#1 v1.5 над SHA-256; годится только ключ на 4096 бит с экспонентой 65537.
        private static bool Verifies(RsaPublicKey key, byte[] document, byte[] signature)
        {
            if (key == null || !key.IsUsable || document == null || signature == null) return false;
            // An RSA signature is exactly as long as the modulus, so a signature of any other
            // length is rejected without a crypto call.
            if (signature.Length != key.Modulus.Length) return false;
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = key.Modulus,
                        Exponent = ExponentBytes(key.Exponent),
                    });
                    return rsa.VerifyData(document, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                // Crypto and unsupported-key errors become false, so a bad key or signature counts
                // as a mismatch rather than throwing.
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the minimal big-endian bytes of the exponent: 65537 (0x010001) gives {0x01, 0x00,
        /// 0x01}, and zero gives an empty array.
        /// </summary>
        private static byte[] ExponentBytes(int exponent)
        {
            var bytes = new List<byte>();
            uint value = (uint)exponent;
            while (value != 0)
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Invariant culture keeps the numbers in error texts independent of the user's locale.
        /// </summary>
        private static string Num(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
