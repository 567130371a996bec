using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Обход тоннеля для API на время сессии программы.
    ///
    /// В режиме «весь трафик» хосты API и проб получают маршруты мимо тоннеля, чтобы
    /// аккаунт, подписка и пульс не зависели от узла. Если прямой путь к хосту не
    /// работает при живом канале (его режет провайдер), ApiBypassMonitor откатывает
    /// обход этого хоста: он отмечается здесь, и до конца сессии Filter не отдаёт его
    /// в список обходов — запросы к нему идут через тоннель.
    /// </summary>
    public sealed class ApiBypassGuard
    {
        /// <summary>
        /// One instance per process. The constructor is internal, so other instances come only from
        /// within the assembly.
        /// </summary>
        private static readonly ApiBypassGuard _session = new ApiBypassGuard();

        private readonly object _sync = new object();
        private readonly List<string> _rolledBack = new List<string>();
        private Func<bool> _linkAvailable;

        internal ApiBypassGuard()
        {
        }

        /// <summary>Состояние текущего запуска программы.</summary>
        public static ApiBypassGuard Session { get { return _session; } }

        /// <summary>Есть ли сейчас настоящий канал наружу. Без функции состояние канала
        /// неизвестно, и сбои считаются как есть.</summary>
        public Func<bool> LinkAvailable
        {
            get { lock (_sync) return _linkAvailable; }
            set { lock (_sync) _linkAvailable = value; }
        }

        /// <summary>Обход хотя бы одного хоста откатан в этой сессии.</summary>
        public bool AnyRolledBack
        {
            get { lock (_sync) return _rolledBack.Count > 0; }
        }

        /// <summary>Список хостов (или адресов) без тех, чей обход откатан; порядок сохраняется.</summary>
        public string[] Filter(IEnumerable<string> hosts)
        {
            var kept = new List<string>();
            // A null list gives an empty array.
            if (hosts == null) return kept.ToArray();
            lock (_sync)
            {
                foreach (string entry in hosts)
                {
                    if (string.IsNullOrEmpty(entry)) continue;
                    // Entries are compared by host, so a URL, a «host:port» and a bare name of a
                    // rolled-back host are all dropped. Kept entries are returned as given.
                    if (_rolledBack.Contains(HostOf(entry))) continue;
                    kept.Add(entry);
                }
            }
            return kept.ToArray();
        }

        /// <summary>Отмечает откат обхода хоста; true — впервые в этой сессии.</summary>
        internal bool RollBack(string host)
        {
            string normalized = HostOf(host);
            // An entry with no host is never recorded.
            if (normalized.Length == 0) return false;
            lock (_sync)
            {
                if (_rolledBack.Contains(normalized)) return false;
                _rolledBack.Add(normalized);
                return true;
            }
        }

        internal bool IsRolledBack(string host)
        {
            string normalized = HostOf(host);
            lock (_sync) return _rolledBack.Contains(normalized);
        }

        /// <summary>Канал есть (true), его нет (false) или неизвестно (null).</summary>
        internal bool? LinkUp()
        {
            // The function is read under the lock but called outside it. A throwing check counts
            // as unknown.
            Func<bool> check = LinkAvailable;
            if (check == null) return null;
            try
            {
                return check();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Хост из записи: адрес («https://host/path»), «host:port» или имя.</summary>
        internal static string HostOf(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return string.Empty;
            string text = entry.Trim();
            Uri uri;
            // A scheme must come before «://», so a string that starts with it is not read as an
            // address.
            if (text.IndexOf("://", StringComparison.Ordinal) > 0 && Uri.TryCreate(text, UriKind.Absolute, out uri))
            {
                return BackendEndpoints.NormalizeHost(uri.Host);
            }
            int colon = text.LastIndexOf(':');
            // A port is stripped only when there is a single colon, so an IPv6 address stays
            // whole. «host:443» becomes «host», while «fe80::1» is kept.
            if (colon > 0 && text.IndexOf(':') == colon) text = text.Substring(0, colon);
            return BackendEndpoints.NormalizeHost(text.Trim('[', ']'));
        }
    }
}
