/*
 * Decides whether a server certificate is trusted for process-wide web requests, and turns chain
 * failures into readable Russian text. Ensure installs Validate as the global validation callback.
 * For the listed backend hosts, Validate lets a chain that Windows rejects only for an unknown
 * root pass if it can be rebuilt to one of the embedded roots. Each rejection records a
 * timestamped diagnosis in shared static state guarded by one lock, which DescribeNetworkFailure
 * hands out while it is fresh. Probe runs the same checks against one host on its own TLS
 * connection and returns the outcome as a TrustProbe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Защита соединения с бэкендом.
    ///
    /// Зачем это нужно. Сертификат Let's Encrypt считается действительным только
    /// до тех пор, пока в хранилище Windows есть их корневые сертификаты. На
    /// компьютере это не всегда так, и тогда обращение к нашему серверу
    /// обрывается со стандартной ошибкой .NET
    /// «Не удаётся создать защищённый канал SSL/TLS». Пользователь видит одно
    /// слово «ошибка SSL», и обратиться в поддержку не с чем.
    ///
    /// Что делает этот класс.
    ///  1. Вшивает корневые сертификаты ISRG прямо в программу и добавляет их
    ///     в цепочку проверки как дополнительные якоря доверия. Тем самым защита
    ///     соединения не зависит от того, есть ли эти корни в Windows.
    ///  2. Переводит диагностику X509Chain в понятный русский текст,
    ///     чтобы в отчёт пользователя попадала причина, а не код.
    ///
    /// Если проверку провалил сам Windows (сертификат подменён, отозван,
    /// устройство выдаёт чужой сертификат), соединение отвергается как прежде:
    /// принимать недоверенный сертификат нельзя.
    /// </summary>
    public static class SecureTransport
    {
        /// <summary>
        /// Built once when the type initialises. IsTrustedHost accepts a host equal to an entry or
        /// ending in a dot plus an entry.
        /// </summary>
        public static readonly IList<string> TrustedHostSuffixes = BuildTrustedHostSuffixes();

        /// <summary>
        /// Starts with one fixed name, then appends each BackendEndpoints.BuiltInHosts entry not
        /// already present. Order is kept and exact duplicates are dropped; the Contains test is
        /// case-sensitive, but IsTrustedHost lowercases both sides anyway.
        /// </summary>
        private static IList<string> BuildTrustedHostSuffixes()
        {
            var suffixes = new List<string> { "backend-service.example" };
            foreach (string host in BackendEndpoints.BuiltInHosts)
            {
                if (!suffixes.Contains(host))
                {
                    suffixes.Add(host);
                }
            }
            return suffixes;
        }

        // ISRG Root X1, RSA 4096, до 2035 года. Публичный корень Let's Encrypt.
        private const string IsrgRootX1Base64 = "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygch77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWnOlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTnjh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkqhkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZLubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbMiogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5iItreGCc=";

        // ISRG Root X2, ECDSA P-384, до 2040 года.
        private const string IsrgRootX2Base64 =
            "MIICGzCCAaGgAwIBAgIQQdKd0XLq7qeAwSxs6S+HUjAKBggqhkjOPQQDAzBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMjAeFw0yMDA5MDQwMDAwMDBaFw00MDA5MTcxNjAwMDBaME8xCzAJBgNVBAYTAlVTMSkwJwYDVQQKEyBJbnRlcm5ldCBTZWN1cml0eSBSZXNlYXJjaCBHcm91cDEVMBMGA1UEAxMMSVNSRyBSb290IFgyMHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEzZvVn4CDCuwJSvMWSj5cz3es3mcFDR0HttwW+1qLFNvicWDEukWVEYmO6gbf9yoWHKS5xcUy4APgHoIYOIvXRdgKam7mAHf7AlF9ItgKbppbd9/w+kHsOdx1ymgHDB/qo0IwQDAOBgNVHQ8BAf8EBAMCAQYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUfEKWrt5LSDv6kviejM9ti6lyN5UwCgYIKoZIzj0EAwMDaAAwZQIwe3lORlCEwkSHRhtFcP9Ymd70/aTSVaYgLXTWNLxBo1BfASdWtL4ndQavEi51mI38AjEAi/V3bNTIZargCyzuFJ0nN6T5U6VR5CmD1/iQMVtCnwr1/q4AaOeMSQ+2b1tbFfLn";

        // Корни серии Y (ECDSA и RSA), до 2045 года. Поставлены заранее, чтобы
        // смена цепочки сертификата сервера не оборвала соединение.
        private const string IsrgRootYeBase64 = "MIIB2TCCAWCgAwIBAgIRAKQCa6LvbHwg1AR+XmWmk4AwCgYIKoZIzj0EAwMwLjELMAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWUUwHhcNMjUwOTAzMDAwMDAwWhcNNDUwOTAyMjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChMESVNSRzEQMA4GA1UEAxMHUm9vdCBZRTB2MBAGByqGSM49AgEGBSuBBAAiA2IABDwS/6vhrcVqcbBo+wgdI3fwn9x7DNJJOY/lTOti0vkwuRN87RhEhTH17E7XyFjWsPYhIPt/wzOqxTd2b+4ZJNy9ID04YywF9U5zasDVyGSNErVNtz8uSGh5izW87j77GaNCMEAwDgYDVR0PAQH/BAQDAgEGMA8GA1UdEwEB/wQFMAMBAf8wHQYDVR0OBBYEFKPIJlqOoUzQNWP8myPIOq5W809WMAoGCCqGSM49BAMDA2cAMGQCMHhMr8N9LdL1VQKs9BdV81r76eXRB6mtjuNjzk6/lBsPNToWLTDzGYgtQKO1jl63uAIwGV7monyF377c+MM1oqVNs17sgu7F9YKZwgLmVbeOMDbKAXHtKMDLbiGllCcs8f47";

        private const string IsrgRootYrBase64 = "MIIFKTCCAxGgAwIBAgIRAOxGNJNgz0sP+KmC2Tqpyj0wDQYJKoZIhvcNAQELBQAwLjELMAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWVIwHhcNMjUwOTAzMDAwMDAwWhcNNDUwOTAyMjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChMESVNSRzEQMA4GA1UEAxMHUm9vdCBZUjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBANvGJnN78CTJdWL3+eGfsLN5TrNBJs+VH9hRXqRbwxu9sGNiB0BD1fcOxbSUQCJIM1xE13Db+5Cw1w0s0EBYsvuIP/6joF0w8cuImbgR1OGgYbSQ4OpzI+DG8SGuTlcE873OCS+kh3srlo6vl43M5OJg4Aeo1sfHp6kTJDoIiFBNJAY+OKfX/FUvYKuhjT+no49lmqmupSBI5PkBQiqrEGtWU5uxU/cQWHGu8jSjFBznZqvbNPLMXMLFxCb3WTfrJBXXjqvWG+v4bjzxjjeAtOlU7qarRDvNOyAuQYLln904M+faKx8hnLCpJ15ZqaEgcNlY+9MMWcC5yvL2A2j3l9+2buggZX+dOE91zYmIdawTvSZuVvlbRrAlLxIB6pwMBjneXCjYQ8+3BCCjssbSNpZU3hTcBDdhfAlEDlYr6pEatnMdmDT5BqnKC92bd0EhM1fbLHioLccLCuievT8ZkPhZrq7Mii7gNXAcUEAR8+lzYal+9zTg7C5DALyVOeG/CqfRAMn1KSHCR0NSA6P8tn/mGRlnCct5rtVCLnVySVpU6H1qGg3DgTOuskf8eahTMiYbI5ezPJmO5ertalskQ1utp74+eDy92PI4ftHKTbq9IWhH4YZKh3WnJEIt+oQvlYZbY8tpEroKrFB6PFGzrJIDRyts4HqvuH52RFj2zv/BAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBTe51tg0CJtQCh9Pw0B/qS1UrRRlDANBgkqhkiG9w0BAQsFAAOCAgEAWHnf713Bdkq7t5yN2dNIgQakUb94X9WuyhMEHHkgx4oDpSUlnG0w4g94MoqaEUE31ZjRLU7L5LD1g9ujFHTQu8AD215AHMVQFbm6j8hQxdXHAzDajFNQnOlDJrLjzIx176oyAjvUtejZx2NNmdb5fd0WGVGsCdoAJ3N8ozo7ajE8t6vfxStZb4BQ9WYJGHUDrv2Ni5tJF6CNiPnlzs3BUfECRbE4JSk+jvy8+VoGiFE8qsH/j78x2fjgQhAQFV7P7ZxydBTZ1wEkNpZNW2qnaK1SKBLa+xf6E06YRIq5uaI+HWH8SY1y5VbRgzq40EKg3yxP06fz+uYAUIFJoLNfhwRCc3Q6pQVuMX3yAjHAes4gk4moGcLQ5p7HAh39yeylZc1J41sx/jKwLIkPE6Rr1Nf4pxdsxf9SA4yOEiAkDgq04DVxn8hgYFdUtBCuiuVC2heAEiqVEa+8QZjuw8Gj0EbHXcRd1nInvGqRS1o9Is7YBdQN57X1AYveGBNNqjICSb7cawuw1EawTDrs13VUlJVEsbQ0/O/1aaV73mCdOQ8azqL2KTv1Ewu1xbquE2S+kdQUTo9TUwat3wUA6cwXh1EfpS/3fJ0aGah5hdpRyoCLDlsSn8tkrjMfFFX0viC+GxHcsI1ANRYvqSFC2X1VRZfDg+wD6E21BccmifG4yWc=";

        /// <summary>
        /// IsPinnedAnchor matches a root by these strings, compared without regard to case, and not
        /// by the embedded certificate bytes.
        /// </summary>
        public const string IsrgRootX1Thumbprint = "CABD2A79A1076A31F21D253635CB039D4329A5E8";
        public const string IsrgRootX2Thumbprint = "BDB1B93CD5978D45C6261455F8DB95C75AD153AF";
        public const string IsrgRootYeThumbprint = "A9571557A77DB78FFAC2E97B57B898569039C340";
        public const string IsrgRootYrThumbprint = "C5F111DA84F7DEF8E6F3F99F8F5F36FF85BAB1B1";

        public static readonly IList<string> PinnedThumbprints = new List<string>
        {
            IsrgRootX1Thumbprint,
            IsrgRootX2Thumbprint,
            IsrgRootYeThumbprint,
            IsrgRootYrThumbprint
        };

        // Диагностика валидации гаснет через пару минут: иначе ошибка сертификата,
        // случившаяся на каком-то постороннем обращении, приклеилась бы к следующей
        // операции, которая никакого отношения к ней не имела.
        private static readonly TimeSpan DiagnosisFreshness = TimeSpan.FromMinutes(2);

        /// <summary>
        /// One lock guards every mutable static below, so the diagnosis text and its time always
        /// change together.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set once by Ensure, so Validate is registered only on the first call.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// The callback that was registered before Validate, if there was one. Validate hands hosts
        /// outside the trusted list to it.
        /// </summary>
        private static RemoteCertificateValidationCallback _previous;
        /// <summary>
        /// Parsed lazily on the first PinnedAnchors read and cached for the life of the process.
        /// </summary>
        private static X509Certificate2[] _anchors;
        private static string _lastDiagnosis;
        /// <summary>
        /// DateTime.MinValue together with a null diagnosis means nothing has been recorded.
        /// </summary>
        private static DateTime _lastDiagnosisAtUtc;

        /// <summary>
        /// Корневые разбираются один раз; наружу отдаётся копия списка.
        /// </summary>
        public static IList<X509Certificate2> PinnedAnchors
        {
            get
            {
                lock (Sync)
                {
                    // The first reader parses the four roots inside the lock, so concurrent first
                    // calls cannot build two sets.
                    if (_anchors == null)
                    {
                        _anchors = new[]
                        {
                            new X509Certificate2(Convert.FromBase64String(IsrgRootX1Base64)),
                            new X509Certificate2(Convert.FromBase64String(IsrgRootX2Base64)),
                            new X509Certificate2(Convert.FromBase64String(IsrgRootYeBase64)),
                            new X509Certificate2(Convert.FromBase64String(IsrgRootYrBase64))
                        };
                    }
                    // The list is new, but it holds the same cached certificate objects. Callers
                    // should not dispose them, because later chain builds reuse them.
                    var copy = new List<X509Certificate2>(_anchors.Length);
                    copy.AddRange(_anchors);
                    return copy;
                }
            }
        }

        public static string LastDiagnosis
        {
            get
            {
                // Each getter locks on its own. A caller reading both properties may get a text
                // and a time from different Remember calls; DescribeNetworkFailure reads the pair
                // under one lock.
                lock (Sync)
                {
                    return _lastDiagnosis;
                }
            }
        }

        public static DateTime LastDiagnosisAtUtc
        {
            get
            {
                lock (Sync)
                {
                    return _lastDiagnosisAtUtc;
                }
            }
        }

        /// <summary>
        /// Текст для сообщения о сбое сети: свежая причина от проверки сертификата,
        /// если она есть, иначе переданный запасной текст.
        /// </summary>
        public static string DescribeNetworkFailure(string fallback)
        {
            lock (Sync)
            {
                // Both fields are read under the same lock, so the text and its timestamp come
                // from the same Remember call.
                return PickDiagnosis(_lastDiagnosis, _lastDiagnosisAtUtc, DateTime.UtcNow, fallback);
            }
        }

        /// <summary>
        /// A pure function; the current time is passed in, so it can be tested. Example: recorded
        /// at 10:00:00 and checked at 10:01:30 is 90 s old, within 2 minutes, so the diagnosis is
        /// returned. Checked at 10:02:01 it is 121 s old and the fallback is returned. At exactly 2
        /// minutes the diagnosis still counts, because the test is strictly greater than. A
        /// timestamp later than now gives a negative age and also counts as fresh.
        /// </summary>
        public static string PickDiagnosis(string diagnosis, DateTime atUtc, DateTime nowUtc, string fallback)
        {
            if (string.IsNullOrEmpty(diagnosis) || atUtc == DateTime.MinValue)
            {
                return fallback;
            }
            if (nowUtc - atUtc > DiagnosisFreshness)
            {
                return fallback;
            }
            return diagnosis;
        }

        /// <summary>
        /// Регистрирует проверку сертификатов для всех запросов процесса и включает
        /// TLS 1.2. Повторный вызов проверку заново не регистрирует: иначе
        /// собственная проверка запомнилась бы как «прежняя» и вызывала бы сама себя.
        /// </summary>
        public static void Ensure()
        {
            lock (Sync)
            {
                // Runs on every call, even once the callback is installed. It replaces the whole
                // protocol set with TLS 1.2 alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                if (_installed)
                {
                    return;
                }
                RemoteCertificateValidationCallback prior = ServicePointManager.ServerCertificateValidationCallback;
                // A null prior is not stored, so _previous stays null when nothing was registered
                // before.
                if (prior != null)
                {
                    _previous = prior;
                }
                // From here on Validate runs for every ServicePointManager-based request in the
                // process, not only for backend traffic.
                ServicePointManager.ServerCertificateValidationCallback = Validate;
                _installed = true;
            }
        }

        /// <summary>
        /// The checks run in order: a clean result, a missing certificate, a name mismatch, a host
        /// outside the list, then the embedded-root rebuild. Because of this order, a missing
        /// certificate or a wrong name is rejected for every host, and the earlier callback never
        /// sees those cases. Only a chain error on a trusted host can be rescued by the embedded
        /// roots.
        /// </summary>
        internal static bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                // Проверка прошла сама по себе, диагностика от прошлого раза больше
                // не имеет отношения ни к одному соединению.
                Forget();
                return true;
            }

            // Null when the sender is not an HttpWebRequest. IsTrustedHost then returns false and
            // the request goes to the earlier callback.
            string host = HostOf(sender);

            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                // Сертификата нет совсем: доверять нечему.
                Remember(Describe(errors, chain));
                return false;
            }

            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                /*
                 * Сертификат предъявлен, но выдан на другое имя. Обычно это
                 * перехватчик TLS (антивирус или сетевой фильтр), он подменяет
                 * сертификат, чтобы прочитать защищённый трафик. Свои якоря
                 * тут не помогут: имя чужое.
                 */
                Remember(Describe(errors, chain));
                return false;
            }

            if (!IsTrustedHost(host))
            {
                // Чужие хосты проверяет прежний обработчик, если он был;
                // иначе соединение отклоняется.
                RemoteCertificateValidationCallback prior = PreviousCallback();
                // Nothing is recorded here. Failures on other hosts leave the backend diagnosis as
                // it was.
                return prior != null && prior(sender, certificate, chain, errors);
            }

            // Only chain-trust errors reach this point; the other two SslPolicyErrors flags were
            // handled above.
            if (TryPinnedAnchors(certificate, chain))
            {
                return true;
            }

            // The text comes from the flags of the chain Windows built, not from the rebuilt
            // chain.
            Remember(Describe(errors, chain));
            return false;
        }

        private static RemoteCertificateValidationCallback PreviousCallback()
        {
            lock (Sync)
            {
                return _previous;
            }
        }

        private static void Remember(string diagnosis)
        {
            lock (Sync)
            {
                _lastDiagnosis = diagnosis;
                _lastDiagnosisAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Сбрасывает запомненную диагностику, чтобы старая ошибка проверки
        /// сертификата не прилепилась к чужой неудавшейся операции.
        /// </summary>
        public static void Forget()
        {
            lock (Sync)
            {
                _lastDiagnosis = null;
                _lastDiagnosisAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Rebuilds the chain with the embedded roots as extra anchors. It succeeds only if the
        /// sole remaining problems are an untrusted or partial root, and the root it ends at has a
        /// pinned thumbprint. Revocation is judged once, from the chain Windows built, because the
        /// rebuilt chain skips revocation checks.
        /// </summary>
        private static bool TryPinnedAnchors(X509Certificate certificate, X509Chain systemChain)
        {
            if (certificate == null)
            {
                return false;
            }

            // A revoked flag anywhere in the system chain wins over any anchor.
            if ((CollectStatus(systemChain) & X509ChainStatusFlags.Revoked) != 0)
            {
                return false;
            }

            X509Chain chain = null;
            try
            {
                // Build needs an X509Certificate2; the copy is disposed when the block ends.
                using (var listed = new X509Certificate2(certificate))
                {
                    chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                    // Свои корни не лежат в системном хранилище, поэтому неизвестный
                    // центр выдачи разрешён; что корень именно свой, проверяется ниже
                    // по отпечатку.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                    // Сначала промежуточные из той цепочки, которую Windows уже
                    // построил сам.
                    if (systemChain != null)
                    {
                        foreach (X509ChainElement element in systemChain.ChainElements)
                        {
                            chain.ChainPolicy.ExtraStore.Add(element.Certificate);
                        }
                    }

                    // Потом свои корни.
                    foreach (X509Certificate2 anchor in PinnedAnchors)
                    {
                        chain.ChainPolicy.ExtraStore.Add(anchor);
                    }

                    // With AllowUnknownCertificateAuthority set, an unknown root alone does not
                    // make Build fail. A false result therefore means some other problem.
                    if (!chain.Build(listed))
                    {
                        return false;
                    }

                    // Если часть ошибок цепочки не связана с неизвестным центром выдачи,
                    // продолжать нельзя: свой корень не отменяет истечения сроков
                    // и прочих ошибок сертификатов.
                    if (!OnlyUnknownAuthority(chain))
                    {
                        return false;
                    }

                    // Guards the index below; the last element is the root the chain ended at.
                    if (chain.ChainElements.Count == 0)
                    {
                        return false;
                    }
                    X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                    return IsPinnedAnchor(root);
                }
            }
            catch (CryptographicException)
            {
                // Parsing an embedded root or building the chain can throw; that counts as not
                // trusted.
                return false;
            }
            finally
            {
                if (chain != null)
                {
                    // Clears the chain's built state whichever return path was taken.
                    chain.Reset();
                }
            }
        }

        /// <summary>
        /// Просроченный или повреждённый сертификат в цепочке не даёт пройти,
        /// даже когда корень достроен своим якорем.
        /// </summary>
        private static bool OnlyUnknownAuthority(X509Chain chain)
        {
            // Compares each status entry as a whole. An entry whose value combines UntrustedRoot
            // with another flag is therefore rejected. Only element statuses are read, not
            // chain.ChainStatus.
            foreach (X509ChainElement element in chain.ChainElements)
            {
                foreach (X509ChainStatus status in element.ChainElementStatus)
                {
                    if (status.Status == X509ChainStatusFlags.NoError)
                    {
                        continue;
                    }
                    if (status.Status == X509ChainStatusFlags.UntrustedRoot
                        || status.Status == X509ChainStatusFlags.PartialChain)
                    {
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }

        public static bool IsPinnedAnchor(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return false;
            }
            // Also used by StoreHasIsrgRoot to look for these roots in the Windows stores.
            foreach (string thumbprint in PinnedThumbprints)
            {
                if (SameThumbprint(certificate.Thumbprint, thumbprint))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool SameThumbprint(string a, string b)
        {
            // An empty or null thumbprint on the certificate never matches.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTrustedHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            // Normalises spaces, one or more trailing dots and case, so " API.Name. " becomes
            // "api.name" before matching.
            string value = host.Trim().TrimEnd('.').ToLowerInvariant();
            foreach (string suffix in TrustedHostSuffixes)
            {
                if (string.IsNullOrEmpty(suffix))
                {
                    continue;
                }
                string s = suffix.ToLowerInvariant();
                // The leading dot is required. A subdomain of a suffix matches, but a name that
                // merely ends with the same letters without a dot before them does not.
                if (value == s || value.EndsWith("." + s, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static string HostOf(object sender)
        {
            HttpWebRequest req = sender as HttpWebRequest;
            // Only HttpWebRequest senders yield a host; any other sender, such as an SslStream,
            // gives null.
            return req != null ? req.RequestUri.Host : null;
        }

        /// <summary>
        /// Перевод состояния X509Chain на русский.
        /// </summary>
        public static string Describe(SslPolicyErrors errors, X509Chain chain)
        {
            // Merges the status flags of the whole chain and of each element into one value.
            return Describe(errors, CollectStatus(chain));
        }

        /// <summary>
        /// The first matching case wins. Because the clock check comes before the name check, a
        /// wrong name on a certificate that also looks expired is reported as a clock problem.
        /// </summary>
        public static string Describe(SslPolicyErrors errors, X509ChainStatusFlags flags)
        {
            if (errors == SslPolicyErrors.None)
            {
                return "Сертификат сервера в порядке.";
            }

            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                return "Сервер не предъявил сертификат. Обычно так ведёт себя "
                    + "постороннее устройство в сети — например, страница входа в Wi-Fi.";
            }

            if ((flags & (X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.CtlNotTimeValid)) != 0)
            {
                // Shows the machine's local date in dd.MM.yyyy form so the user can see the wrong
                // date.
                return "На компьютере неверно установлены дата и время ("
                    + DateTime.Now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    + "). Из-за этого сертификаты выглядят просроченными. Поставьте "
                    + "правильную дату — если она сбивается после каждого выключения, "
                    + "села батарейка на плате компьютера.";
            }

            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                return "Сертификат выдан на чужое имя. Обычно так выглядит проверка "
                    + "защищённых соединений антивирусом или сетевым фильтром: добавьте "
                    + "программу в его исключения.";
            }

            if ((flags & X509ChainStatusFlags.UntrustedRoot) != 0
                || (flags & X509ChainStatusFlags.PartialChain) != 0)
            {
                return "В Windows не хватает корневых сертификатов Let's Encrypt. "
                    + "Программа обходит это сама, но остальные программы и браузер "
                    + "на этом компьютере будут так же терять доступ к сайтам: помогает "
                    + "установка обновлений Windows.";
            }

            if ((flags & X509ChainStatusFlags.NotSignatureValid) != 0
                || (flags & X509ChainStatusFlags.InvalidBasicConstraints) != 0
                || (flags & X509ChainStatusFlags.InvalidNameConstraints) != 0)
            {
                return "Сертификат сервера повреждён или подменён. Соединение отклонено.";
            }

            if ((flags & X509ChainStatusFlags.Revoked) != 0)
            {
                return "Сертификат сервера отозван. Соединение отклонено.";
            }

            if ((flags & X509ChainStatusFlags.RevocationStatusUnknown) != 0
                || (flags & X509ChainStatusFlags.OfflineRevocation) != 0)
            {
                return "Не удалось проверить, не отозван ли сертификат сервера: "
                    + "нет связи со службой проверки.";
            }

            // The enum's ToString names the flags that are set, for example
            // "RemoteCertificateChainErrors".
            return "Не удалось проверить сертификат сервера (" + errors + ").";
        }

        private static X509ChainStatusFlags CollectStatus(X509Chain chain)
        {
            X509ChainStatusFlags all = X509ChainStatusFlags.NoError;
            // A null chain gives NoError, so only the SslPolicyErrors branches of Describe can
            // match.
            if (chain == null)
            {
                return all;
            }
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                all |= status.Status;
            }
            foreach (X509ChainElement element in chain.ChainElements)
            {
                foreach (X509ChainStatus status in element.ChainElementStatus)
                {
                    all |= status.Status;
                }
            }
            return all;
        }

        /// <summary>
        /// Есть ли корень ISRG среди системных корневых сертификатов этого компьютера.
        /// Отличает «в Windows не хватает корня, поставьте обновления» от «в Windows
        /// корень есть, но защищённый канал всё равно не строится».
        /// </summary>
        public static bool SystemHasIsrgRoot()
        {
            // Checks the machine store first; the user store is read only when the machine store
            // has none of the roots.
            return StoreHasIsrgRoot(StoreLocation.LocalMachine) || StoreHasIsrgRoot(StoreLocation.CurrentUser);
        }

        private static bool StoreHasIsrgRoot(StoreLocation location)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.Root, location);
                // Read-only access; any certificate whose thumbprint is pinned counts.
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (IsPinnedAnchor(certificate))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                // Чтение корневого хранилища запрещено политикой компьютера:
                // считаем, что корня нет.
                return false;
            }
            finally
            {
                if (store != null)
                {
                    // Closes the store on every path, including the early return.
                    store.Close();
                }
            }
        }

        /// <summary>
        /// Собирает полную картину защиты соединения с указанным сервером.
        /// </summary>
        public static TrustProbe Probe(string host, int port = 443, int timeoutMs = 10000)
        {
            // An empty string also throws ArgumentNullException.
            if (string.IsNullOrEmpty(host))
            {
                throw new ArgumentNullException("host");
            }

            // Installs the global callback as a side effect, although this connection uses its own
            // callback below.
            Ensure();
            bool systemOk = false;
            bool pinnedOk = false;
            string diagnosis = null;
            var detail = new StringBuilder();

            try
            {
                using (var socket = new TcpClient())
                {
                    // These limits apply to reads and writes on the socket; the Connect call below
                    // is not bounded by them.
                    socket.SendTimeout = timeoutMs;
                    socket.ReceiveTimeout = timeoutMs;
                    // Connect(hostname) сам перебирает все адреса хоста.
                    socket.Connect(host, port);

                    // The callback runs during AuthenticateAsClient and writes into the locals
                    // above, which the code after the handshake reads. It never calls Remember, so
                    // a probe leaves the stored diagnosis untouched. The chain subjects are
                    // collected only when Windows rejected the chain for reasons other than a
                    // wrong name or a missing certificate.
                    using (var stream = new SslStream(socket.GetStream(), false,
                        delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                        {
                            systemOk = errors == SslPolicyErrors.None;
                            if (systemOk)
                            {
                                return true;
                            }
                            diagnosis = Describe(errors, chain);
                            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
                                || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                            {
                                return false;
                            }
                            pinnedOk = TryPinnedAnchors(certificate, chain);
                            if (chain != null)
                            {
                                foreach (X509ChainElement element in chain.ChainElements)
                                {
                                    detail.Append(element.Certificate.Subject).Append(" | ");
                                }
                            }
                            return pinnedOk;
                        }))
                    {
                        // No client certificate, TLS 1.2 only, and no revocation check during the
                        // handshake.
                        stream.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
                    }
                }
    } catch (System.Net.Sockets.SocketException ex) {
        // Exceptions of other types thrown by this block are not caught and reach the caller.
        return new TrustProbe(false, false, SystemHasIsrgRoot(),
            "Нет связи с сервером: " + ex.Message, detail.ToString());
    } catch (System.Security.Authentication.AuthenticationException ex) {
        // A false result from the callback surfaces here, so the text the callback wrote in
        // diagnosis is preferred over the exception message.
        return new TrustProbe(false, false, SystemHasIsrgRoot(),
            diagnosis ?? ex.Message, detail.ToString());
    } catch (System.IO.IOException ex) {
        return new TrustProbe(false, false, SystemHasIsrgRoot(),
            diagnosis ?? "Соединение оборвалось: " + ex.Message, detail.ToString());
    }

    string summary;
    // The summary is chosen from the two flags: Windows trusted the chain, an embedded root
    // rescued it with the reason attached, or neither.
    if (!systemOk) {
        if (!pinnedOk) {
            summary = diagnosis ?? "Не удалось проверить сертификат сервера.";
        } else {
            summary = "Соединение защищено. " + (diagnosis ?? string.Empty);
        }
    } else {
        summary = "Соединение защищено, Windows доверяет сертификату сама.";
    }

    // Getting here means the handshake succeeded, so at least one of systemOk and pinnedOk is
    // true.
    return new TrustProbe(systemOk || pinnedOk, pinnedOk, SystemHasIsrgRoot(), summary, detail.ToString());
        }
    }

    /// <summary>
    /// Результат проверки защиты соединения, см. <see cref="SecureTransport.Probe"/>.
    /// </summary>
    public sealed class TrustProbe
    {
        public TrustProbe(bool ok, bool usedPinnedAnchor, bool systemHasIsrgRoot, string summary, string detail)
        {
            Ok = ok;
            UsedPinnedAnchor = usedPinnedAnchor;
            SystemHasIsrgRoot = systemHasIsrgRoot;
            // Null text becomes empty, so callers can print Summary and Detail without checks.
            Summary = summary ?? string.Empty;
            Detail = detail ?? string.Empty;
        }

        /// <summary>Соединению доверяет сам Windows или оно прошло по вшитому якорю.</summary>
        public bool Ok { get; private set; }

        /// <summary>Вшитый якорь подтвердил сертификат, которому Windows сам не доверил.</summary>
        public bool UsedPinnedAnchor { get; private set; }

        /// <summary>В хранилище корневых сертификатов этого компьютера есть корень ISRG.</summary>
        public bool SystemHasIsrgRoot { get; private set; }

        /// <summary>
        /// Human-readable outcome: the diagnosis text or a success sentence.
        /// </summary>
        public string Summary { get; private set; }

        /// <summary>
        /// Certificate subjects of the system chain, each followed by " | ". Empty when Windows
        /// trusted the chain or rejected it for a name or missing certificate.
        /// </summary>
        public string Detail { get; private set; }
    }
}
