/*
 * Gates a connection attempt on the network being usable. WaitForNetworkReady loops within a
 * policy-given budget: it checks whether its epoch is stale, resolves the backend host with a
 * timeout from the remaining budget, and sleeps between attempts. SleepUntilNetworkChange
 * publishes a fresh event in _networkWake under _networkWakeSync, so whoever sets that event can
 * end the sleep early. WaitForStartupNetworkReady blocks up to 25 seconds on _startupNetworkReady.
 * Both return false on a stale epoch or a timeout, and report failures through FailUnlessStale.
 */
using System;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;

namespace Cydatra.App
{
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Ждёт базовую готовность сетевого стека: повторяет <see cref="Core.NetProbes.ResolveName"/>
        /// для активного хоста бэкенда, пока имя не разрешится или не кончится бюджет ожидания.
        /// </summary>
        private bool WaitForNetworkReady(int epoch, string source, long msSinceBoot)
        {
            // С точки зрения датчика «сети нет» и «на адаптере только link-local» неотличимы.
            bool? adapterReady = SafeHasAnyUplink();
            // Only an explicit false counts as no adapter, so an unknown (null) result lets the
            // policy decide. If the policy does not apply, the gate passes at once without
            // probing.
            if (!Core.NetworkReadyPolicy.AppliesTo(source, msSinceBoot, adapterReady != false))
                return true;
            int budget = Core.NetworkReadyPolicy.BudgetMs(source, msSinceBoot);
            int started = Environment.TickCount;
            int attempts = 0;
            // The start line and status hint are written once, after the first failed or skipped
            // probe. The done line is logged only if they were, so a first-try success logs
            // nothing.
            bool announced = false;
            while (true)
            {
                // A newer epoch means this attempt was superseded. It returns false without
                // reporting a failure.
                if (IsStale(epoch))
                {
                    if (announced)
                        AppLog.Write(Core.NetworkReadyPolicy.DoneLine(
                            "cancel", Environment.TickCount - started, attempts));
                    return false;
                }
                int elapsed = Environment.TickCount - started;
                int next = Core.NetworkReadyPolicy.ResolveTimeoutFor(
                    Core.NetworkReadyPolicy.RemainingMs(elapsed, budget));
                // A non-positive timeout means too little budget is left to resolve, so the probe
                // is skipped.
                if (next > 0)
                {
                    attempts++;
                    // An API base override takes precedence, and only its host part is resolved.
                    string host = Core.ApiHttp.BaseOverride != null
                        ? new Uri(Core.ApiHttp.BaseOverride).Host : Core.BackendEndpoints.Instance.ActiveHost;
                    if (Core.NetProbes.ResolveName(host, next).Ok)
                    {
                        if (announced)
                            AppLog.Write(Core.NetworkReadyPolicy.DoneLine(
                                "ok", Environment.TickCount - started, attempts));
                        return true;
                    }
                    NoteGateResolveFailure(host, adapterReady, Environment.TickCount - started);
                }
                if (!announced)
                {
                    announced = true;
                    AppLog.Write(Core.NetworkReadyPolicy.StartLine(
                        source, budget, msSinceBoot, adapterReady));
                    // Пользователь должен понимать, что это не зависание.
                    SetStatusHint("Ждём сеть…");
                }
                // Elapsed time is measured again because the resolve itself used up part of the
                // budget.
                elapsed = Environment.TickCount - started;
                int delay = Core.NetworkReadyPolicy.NextDelayMs(
                    attempts, Core.NetworkReadyPolicy.RemainingMs(elapsed, budget));
                // A non-positive delay means the budget is exhausted. The UI switches to the
                // no-internet wait on its thread, then the attempt fails.
                if (delay <= 0)
                {
                    AppLog.Write(Core.NetworkReadyPolicy.DoneLine("timeout", elapsed, attempts));
                    OnUi(() => StartNoInternetWait());
                    FailUnlessStale(epoch,
                        VerifyFailureText(Core.VerifyVerdict.InternetUnavailable));
                    return false;
                }
                SleepUntilNetworkChange(delay);
            }
        }

        /// <summary>
        /// Спит до таймаута или до пробуждения через текущее событие ожидания сети.
        /// </summary>
        private void SleepUntilNetworkChange(int delayMs)
        {
            // A new event is made for every sleep, so a wake meant for an earlier sleep cannot
            // carry over.
            var wake = new ManualResetEventSlim(false);
            lock (_networkWakeSync) _networkWake = wake;
            try { wake.Wait(delayMs); }
            finally
            {
                lock (_networkWakeSync)
                {
                    // The field is cleared only if it still holds this event, so one published by
                    // another sleeper is not lost. Disposal happens inside the same lock.
                    if (ReferenceEquals(_networkWake, wake)) _networkWake = null;
                    wake.Dispose();
                }
            }
        }

        /// <summary>
        /// Ждёт, пока завершится возврат сетевых настроек прошлого сеанса, прежде чем начинать новое подключение.
        /// </summary>
        private bool WaitForStartupNetworkReady(int epoch)
        {
            if (_startupNetworkReady.IsSet) return true;
            SetStatusHint("Возвращаем сетевые настройки");
            int started = Environment.TickCount;
            // Waits at most 25000 ms for the previous session's settings to be restored.
            bool ok = _startupNetworkReady.Wait(25000);
            int waited = Environment.TickCount - started;
            AppLog.Write($"connect_wait_restore status={(ok ? "ok" : "timeout")} waited_ms={waited.ToString(CultureInfo.InvariantCulture)}",
                $"connect_wait_restore status={(ok ? "ok" : "timeout")} waited_ms={waited.ToString(CultureInfo.InvariantCulture)}");
            if (ok) return true;
            // The failure is shown only if the epoch is still current.
            FailUnlessStale(epoch,
                "Cydatra ещё возвращает сетевые настройки прошлого сеанса. Подождите немного и нажмите «Подключить» ещё раз.");
            return false;
        }
    }
}
