/*
 * Builds the device headers that go with outgoing requests: a fixed OS name, the OS version number
 * and, once it is known, the computer model read from WMI. Both Apply overloads go through
 * Collect, which starts the one-time background model lookup on its first call and then uses
 * whatever model has been cached so far. Because the lookup runs on a pool thread, the very first
 * requests normally leave without the model header. The model field is written by that pool thread
 * and read without a lock, which is why it is volatile.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Заголовки сведений об устройстве, по которым панель подписок ведёт список устройств
    /// аккаунта: x-device-os, x-ver-os и x-device-model. Идентификатор (x-hwid) ставит сам
    /// вызывающий. Модель компьютера читается через WMI один раз в фоне: пока её нет,
    /// заголовок модели не отправляется, а запрос не ждёт WMI.
    /// </summary>
    public static class DeviceInfoHeaders
    {
        private const string OsHeader = "x-device-os";
        private const string OsVersionHeader = "x-ver-os";
        private const string ModelHeader = "x-device-model";
        private const string OsName = "Windows";
        private const int MaxModelLength = 64;

        /// <summary>
        /// Set from 0 to 1 by the first Collect call and never reset, so the WMI query runs at most
        /// once per process, even when it produced nothing.
        /// </summary>
        private static int _modelLookupStarted;
        /// <summary>
        /// Null until the lookup finishes, and it stays null when WMI fails or reports nothing
        /// usable.
        /// </summary>
        private static volatile string _model;

        /// <summary>Ставит заголовки устройства в запрос.</summary>
        public static void Apply(HttpWebRequest request)
        {
            if (request == null) return;
            foreach (KeyValuePair<string, string> pair in Collect())
            {
                // Assigning through the indexer replaces any header of the same name instead of
                // adding a second one.
                request.Headers[pair.Key] = pair.Value;
            }
        }

        /// <summary>Добавляет заголовки устройства в набор заголовков.</summary>
        public static void Apply(IDictionary<string, string> headers)
        {
            if (headers == null) return;
            foreach (KeyValuePair<string, string> pair in Collect())
            {
                // Existing keys are overwritten, so calling Apply twice on the same dictionary
                // leaves one value per header.
                headers[pair.Key] = pair.Value;
            }
        }

        private static List<KeyValuePair<string, string>> Collect()
        {
            StartModelLookup();
            var values = new List<KeyValuePair<string, string>>(3);
            values.Add(new KeyValuePair<string, string>(OsHeader, OsName));
            string version = VersionNumber();
            // A version that comes out empty is left out rather than sent as a blank header.
            if (version.Length > 0) values.Add(new KeyValuePair<string, string>(OsVersionHeader, version));
            string model = _model;
            if (!string.IsNullOrEmpty(model)) values.Add(new KeyValuePair<string, string>(ModelHeader, model));
            return values;
        }

        // Из «10.0.22631.4317 Windows 11 Pro» — номер версии.
        private static string VersionNumber()
        {
            string header = OsVersion.Header() ?? string.Empty;
            int space = header.IndexOf(' ');
            // Worked example: "10.0.22631.4317 Windows 11 Pro" has its first space at index 15,
            // which gives "10.0.22631.4317". A header with no space, or with a space at index 0,
            // is returned whole.
            return space > 0 ? header.Substring(0, space) : header;
        }

        private static void StartModelLookup()
        {
            if (Interlocked.CompareExchange(ref _modelLookupStarted, 1, 0) != 0) return;
            try
            {
                // If queuing fails, the flag stays at 1, so the lookup is not retried and the
                // model header is never sent.
                ThreadPool.QueueUserWorkItem(delegate { _model = ReadModel(); });
            }
            catch (Exception)
            {
                // Без пула модель не читается; заголовок просто не уходит.
            }
        }

        private static string ReadModel()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    // Limits how long the WMI query may run on the pool thread.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        using (item)
                        {
                            string maker = Clean(item["Manufacturer"] as string);
                            string model = Clean(item["Model"] as string);
                            // Only the first returned object is used. An empty model falls back to
                            // the maker alone, or to null when both are empty. A model that
                            // already begins with the maker is kept as is; for example, maker
                            // "Acme" and model "Acme X1" give "Acme X1", while model "X1" gives
                            // "Acme X1".
                            if (model.Length == 0) return maker.Length == 0 ? null : Clip(maker);
                            if (maker.Length == 0 || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return Clip(model);
                            return Clip(maker + " " + model);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // WMI недоступен (служба остановлена, нет System.Management в среде).
            }
            return null;
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var text = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Only printable ASCII from space to tilde is kept, so control characters and
                // non-ASCII letters never reach the header value.
                if (c >= 0x20 && c < 0x7f) text.Append(c);
            }
            string result = text.ToString().Trim();
            // Заглушки производителя вместо модели ничего не сообщают.
            return string.Equals(result, "System Product Name", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result, "To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result, "System manufacturer", StringComparison.OrdinalIgnoreCase)
                ? string.Empty : result;
        }

        private static string Clip(string value)
        {
            // The value is cut to 64 characters and then trimmed, so a cut that ends on a space
            // comes out shorter than 64.
            return value.Length > MaxModelLength ? value.Substring(0, MaxModelLength).Trim() : value;
        }
    }
}
