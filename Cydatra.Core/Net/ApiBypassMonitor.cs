using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Cydatra.Core
{
    /// <summary>
    /// Следит, работает ли прямой путь к хостам API. Пульс и загрузка подписки сообщают
    /// сюда успех и сбой своего адреса. Три сбоя канала подряд в пределах пяти минут
    /// при живом канале наружу значат, что прямой путь к хосту режут: обход тоннеля для
    /// него откатывается (ApiBypassGuard), а подписчики RolledBack снимают маршруты.
    /// Сбой DNS, HTTP-ответ и отменённый запрос в счёт не идут: маршрут тут ни при чём.
    /// </summary>
    public static class ApiBypassMonitor
    {
        /// <summary>Сколько сбоев подряд откатывают обход хоста.</summary>
        private const int FailuresToRollBack = 3;
        /// <summary>Окно, в котором сбои считаются подряд.</summary>
        private const int WindowMs = 300000;

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Streak> Streaks =
            new Dictionary<string, Streak>(StringComparer.Ordinal);

        /// <summary>Обход хоста откатан; аргумент — имя хоста.</summary>
        public static event Action<string> RolledBack;

        /// <summary>Запрос к адресу получил ответ: серия сбоев хоста обнуляется.</summary>
        public static void NoteSuccess(string url)
        {
            string host = ApiBypassGuard.HostOf(url);
            if (host.Length == 0) return;
            lock (Sync) Streaks.Remove(host);
        }

        /// <summary>Запрос к адресу сорвался.</summary>
        public static void NoteFailure(string url, Exception error)
        {
            string host = ApiBypassGuard.HostOf(url);
            if (host.Length == 0 || !CountsAgainstRoute(error)) return;
            ApiBypassGuard guard = ApiBypassGuard.Session;
            if (guard.IsRolledBack(host)) return;
            // Без канала наружу сбой ничего не говорит о маршруте.
            if (guard.LinkUp() == false) return;

            int failures;
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                Streak streak;
                if (!Streaks.TryGetValue(host, out streak)
                    || (now - streak.FirstUtc).TotalMilliseconds > WindowMs || now < streak.FirstUtc)
                {
                    streak = new Streak { FirstUtc = now };
                    Streaks[host] = streak;
                }
                streak.Count++;
                failures = streak.Count;
                if (failures < FailuresToRollBack) return;
                Streaks.Remove(host);
            }

            if (!guard.RollBack(host)) return;
            SafeLog("api_bypass_monitor rollback host=" + BackendEndpoints.RedactHosts(host)
                + " failures=" + failures.ToString(CultureInfo.InvariantCulture)
                + " last=" + Reason(error));
            Action<string> handlers = RolledBack;
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action<string>)handler)(host);
                }
                catch (Exception ex)
                {
                    SafeLog("api_bypass_monitor handler_fail " + ex.GetType().Name);
                }
            }
        }

        // Только сбой канала без ответа, который могла вызвать дорога к хосту.
        private static bool CountsAgainstRoute(Exception error)
        {
            if (error == null || ApiRetry.HttpStatusOf(error) != 0) return false;
            if (!ApiRetry.IsTransient(error) || ApiRetry.IsNameResolutionFailure(error)) return false;
            return ApiRetry.WebStatusOf(error) != WebExceptionStatus.RequestCanceled;
        }

        private static string Reason(Exception error)
        {
            WebExceptionStatus? status = ApiRetry.WebStatusOf(error);
            return status.HasValue ? status.Value.ToString() : error.GetType().Name;
        }

        private static void SafeLog(string line)
        {
            try
            {
                CoreLog.Write(line);
            }
            catch (Exception)
            {
                // Журнал не должен ломать наблюдение.
            }
        }

        private sealed class Streak
        {
            public DateTime FirstUtc;
            public int Count;
        }
    }
}
