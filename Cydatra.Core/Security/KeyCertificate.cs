/*
 * Turns a signed key-certificate payload into a list of usable release-line keys plus a list of
 * revoked key ids. TryParse checks the document type and epoch, silently drops key entries that
 * are malformed, use another algorithm or fail RsaPublicKey.IsUsable, and fails only when no key
 * survives. Find and IsRevoked are independent linear ordinal lookups. Find ignores both the
 * revoked list and NotAfter, so a caller must check those separately.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Один открытый ключ линии из сертификата ключей.
    /// </summary>
    public sealed class ReleaseKeyEntry
    {
        /// <summary>
        /// Запись ключа с его номером и сроком доверия.
        /// </summary>
        public ReleaseKeyEntry(string keyId, RsaPublicKey key, DateTime notAfter)
        {
            // A null id becomes empty, but TryParse never builds an entry with an empty id.
            KeyId = keyId ?? string.Empty;
            Key = key;
            NotAfter = notAfter;
        }

        /// <summary>
        /// Номер эпохи ключа.
        /// </summary>
        public string KeyId { get; private set; }

        /// <summary>
        /// Ключ линии.
        /// </summary>
        public RsaPublicKey Key { get; private set; }

        /// <summary>
        /// Конец доверия к этой линии, UTC.
        /// </summary>
        public DateTime NotAfter { get; private set; }
    }

    /// <summary>
    /// Подписанная релизом опись ключей линии.
    /// </summary>
    public sealed class KeyCertificate
    {
        /// <summary>
        /// Both lists are filled only inside TryParse and are not changed after it returns.
        /// </summary>
        readonly List<ReleaseKeyEntry> _keys = new List<ReleaseKeyEntry>();
        readonly List<string> _revoked = new List<string>();

        /// <summary>
        /// The private constructor makes TryParse the only way to obtain an instance.
        /// </summary>
        KeyCertificate() { }

        /// <summary>
        /// Порядковый номер эпохи ключей.
        /// </summary>
        public int Epoch { get; private set; }

        /// <summary>
        /// Ключи линии.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ReleaseKeyEntry> Keys
        {
            get
            {
                // Each read wraps the live list in a new read-only view rather than a snapshot.
                return new System.Collections.ObjectModel.ReadOnlyCollection<ReleaseKeyEntry>(_keys);
            }
        }

        /// <summary>
        /// Отозванные ключи.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Revoked
        {
            get
            {
                return new System.Collections.ObjectModel.ReadOnlyCollection<string>(_revoked);
            }
        }

        /// <summary>
        /// Ключ по номеру эпохи.
        /// </summary>
        /// <param name="keyId">Номер эпохи.</param>
        /// <returns>Запись или пусто.</returns>
        public ReleaseKeyEntry Find(string keyId)
        {
            // If ids repeat, the first matching entry in document order wins.
            foreach (var entry in _keys)
            {
                if (string.Equals(entry.KeyId, keyId, StringComparison.Ordinal)) return entry;
            }
            return null;
        }

        /// <summary>
        /// Ключ отозван.
        /// </summary>
        public bool IsRevoked(string keyId)
        {
            foreach (var revoked in _revoked)
            {
                // Matching is ordinal and case-sensitive, so "K1" does not revoke "k1".
                if (string.Equals(revoked, keyId, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Разбор полезной нагрузки сертификата ключей.
        /// </summary>
        /// <param name="document">Полезная нагрузка.</param>
        /// <param name="certificate">Разбор при успехе.</param>
        /// <param name="error">Выход — что мешает.</param>
        public static bool TryParse(byte[] document, out KeyCertificate certificate, out string error)
        {
            certificate = null;
            error = null;
            Dictionary<string, object> object_;
            // On a read failure the error text comes from ReleaseJson and is passed through
            // unchanged.
            if (!ReleaseJson.TryReadObject(document, out object_, out error)) return false;
            if (!string.Equals(Json.GetString(object_, "type"), "cydatra.keycert", StringComparison.Ordinal))
            {
                error = "документ не является сертификатом ключей";
                return false;
            }
            // -1 is the default when "epoch" is missing, so the check below rejects that case; an
            // epoch of 0 passes.
            var cert = new KeyCertificate { Epoch = Json.GetInt(object_, "epoch", -1) };
            if (cert.Epoch < 0)
            {
                error = "в сертификате ключей нет эпохи";
                return false;
            }
            object keysValue;
            if (object_.TryGetValue("keys", out keysValue))
            {
                var list = keysValue as List<object>;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        var inner = item as Dictionary<string, object>;
                        if (inner == null) continue;
                        var keyId = Json.GetString(inner, "keyId");
                        if (string.IsNullOrEmpty(keyId)) continue;
                        // An entry with another "alg" is skipped, not reported, so a certificate
                        // can hold entries this code cannot use.
                        if (!string.Equals(Json.GetString(inner, "alg"), "RSA4096-PKCS1-SHA256", StringComparison.Ordinal)) continue;
                        // "e" defaults to 65537 when absent. A Base64 modulus of 513 bytes with
                        // one leading zero byte trims to 512 bytes and passes IsUsable if its top
                        // bit is set. Any other exponent is rejected.
                        var key = RsaPublicKey.FromBase64(Json.GetString(inner, "n"),
                                                          Json.GetInt(inner, "e", 65537));
                        if (key == null || !key.IsUsable) continue;
                        cert._keys.Add(new ReleaseKeyEntry(keyId, key,
                                                           ReleaseJson.ParseUtc(Json.GetString(inner, "notAfter"))));
                    }
                }
            }
            object revokedValue;
            if (object_.TryGetValue("revoked", out revokedValue))
            {
                var list = revokedValue as List<object>;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        var value = item as string;
                        // Non-string and empty items are dropped. Revoked ids are not checked
                        // against the keys list.
                        if (!string.IsNullOrEmpty(value)) cert._revoked.Add(value);
                    }
                }
            }
            // Revoked entries still count here, so a certificate whose only key is also revoked
            // parses successfully.
            if (cert._keys.Count == 0)
            {
                error = "в сертификате ключей нет ни одного годного ключа";
                return false;
            }
            certificate = cert;
            return true;
        }
    }
}
