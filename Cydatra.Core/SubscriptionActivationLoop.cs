using System;
using System.Globalization;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Cydatra.Core
{
    /// <summary>
    /// Цикл ожидания активации подписки. Делает запрос. Пока сервер отвечает «подписка
    /// формируется», цикл ждёт паузу и повторяет запрос. Он останавливается, когда закроется
    /// окно активации, кончатся попытки, найдётся запасной путь или пользователь отменит
    /// ожидание.
    ///
    /// Время и паузы подставляются тестам (Ticks/Sleep): ни один тест не ждёт в реальном времени.
    /// </summary>
    public sealed class SubscriptionActivationLoop
    {
        /// <summary>
        /// The constructor sets both defaults. Tests replace them so no pause is real.
        /// </summary>
        public Func<int> Ticks;
        public Action<int> Sleep;
        public Func<bool> Cancelled;
        /// <summary>
        /// Есть ли запасной путь, например рабочий кэш ссылок. Без функции считается, что
        /// запасного пути нет.
        /// </summary>
        public Func<bool> HasFallback;

        public Action<string> Log;
        /// <summary>
        /// Зовётся перед каждой паузой ожидания.
        /// </summary>
        public Action Activating;

        public SubscriptionActivationLoop(SubscriptionActivationWindow window)
        {
            if (window == null) throw new ArgumentNullException("window");
            Window = window;
            Ticks = delegate { return Environment.TickCount; };
            Sleep = Thread.Sleep;
        }

        /// <summary>
        /// Окно активации.
        /// </summary>
        public SubscriptionActivationWindow Window { get; private set; }

        /// <summary>
        /// Запрашивает подписку и ждёт её активации. Возвращает последний завершившийся
        /// запрос. Если ожидание отменено, возвращает null. Отмена проверяется после
        /// каждой паузы.
        /// </summary>
        public SubscriptionResult Run(Func<SubscriptionResult> fetch)
        {
            return RunCore(fetch, false);
        }

        /// <summary>
        /// Повторный запрос, когда первый ответ уже получен. Если повтор не удался,
        /// возвращается первый ответ.
        /// </summary>
        public SubscriptionResult Refetch(Func<SubscriptionResult> fetch, SubscriptionResult first)
        {
            if (first == null) throw new ArgumentNullException("first");
            try
            {
                // bodyInHand makes a connection failure, or the third retry, stop with "fallback".
                // The exception that follows is caught below and the first body is returned. Other
                // exception types propagate.
                return RunCore(fetch, true);
            }
            catch (SubscriptionActivatingException indefinite)
            {
                Write("subscription_refetch_fail after=" + SubscriptionActivation.OutcomeWord(indefinite.HttpStatus)
                    + " attempts=" + indefinite.Attempts.ToString(CultureInfo.InvariantCulture)
                    + " stop=" + indefinite.Stop + " — подключаюсь по первому телу");
                return first;
            }
            catch (WebException exception)
            {
                Write("subscription_refetch_fail after=" + SubscriptionActivation.OutcomeWord(ApiRetry.HttpStatusOf(exception))
                    + " — подключаюсь по первому телу");
                // This exception is not rethrown, so its response is closed here.
                CloseQuietly(exception);
                return first;
            }
        }

        private SubscriptionResult RunCore(Func<SubscriptionResult> fetch, bool bodyInHand)
        {
            if (fetch == null) throw new ArgumentNullException("fetch");

            int attempt = 0;
            // Used only for waited_ms in the log. The deadline comes from Window.LeftMs.
            int started = Ticks();
            do
            {
                int httpStatus;
                int? retryAfter;
                WebException failure = null;
                try
                {
                    SubscriptionResult result = fetch();
                    // A null result also ends the wait and is returned as is.
                    if (result == null || !result.Activating)
                    {
                        // Активация завершена: ждать больше незачем.
                        if (attempt > 0)
                        {
                            Write("subscription_activation ready reason=" + ReasonWord()
                                + " waited_ms=" + ElapsedMs(started).ToString(CultureInfo.InvariantCulture)
                                + " attempts=" + attempt.ToString(CultureInfo.InvariantCulture));
                        }
                        // Окно закрывается только по свежему ответу с профилями.
                        if (result != null && result.Profiles.Count > 0 && !result.Stale)
                        {
                            Window.Close();
                        }
                        return result;
                    }
                    httpStatus = result.HttpStatus;
                    retryAfter = result.RetryAfterS;
                }
                catch (WebException exception)
                {
                    failure = exception;
                    httpStatus = ApiRetry.HttpStatusOf(exception);
                    retryAfter = SubscriptionActivation.RetryAfterOf(exception);
                }

                // Measured after the fetch, so time spent inside the request uses up the window.
                int leftMs = Window.LeftMs(Ticks());
                bool activating = SubscriptionActivation.IsActivatingStatus(httpStatus);
                string stop = null;
                if (leftMs <= 0)
                {
                    // "expired" needs at least one retry inside a window that has a reason.
                    // Otherwise the stop is "no_window".
                    stop = Window.Reason.Length == 0 || attempt == 0 ? "no_window" : "expired";
                }
                else if (!SubscriptionActivation.WaitsActivation(httpStatus))
                {
                    stop = "answer";
                }
                else if (httpStatus == 0 || attempt >= 3)
                {
                    // Сбой соединения или исчерпанные попытки: дальше не ждём, если есть запасной путь.
                    if (bodyInHand || FallbackAvailable()) stop = "fallback";
                }
                if (stop != null)
                {
                    if (stop == "expired")
                    {
                        Write("subscription_activation expired reason=" + ReasonWord()
                            + " attempts=" + attempt.ToString(CultureInfo.InvariantCulture)
                            + " — окно " + 360.ToString(CultureInfo.InvariantCulture)
                            + " с кончилось, подписки нет");
                    }
                    else if (stop == "fallback")
                    {
                        Write("subscription_activation fallback attempts=" + attempt.ToString(CultureInfo.InvariantCulture)
                            + " after=" + SubscriptionActivation.OutcomeWord(httpStatus)
                            + (bodyInHand ? " — есть первое тело" : " — есть рабочий кэш ссылок"));
                    }
                    // Пока подписка формируется, наружу уходит исключение ожидания, иначе исходная ошибка.
                    if (activating || failure == null)
                    {
                        CloseQuietly(failure);
                        // The response is closed first because the new exception does not carry
                        // it.
                        throw new SubscriptionActivatingException(httpStatus, attempt, stop);
                    }
                    // Rethrows the original exception with its stack trace, and leaves its
                    // response open for the caller.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }

                // Пауза по схеме подписки. Она не длиннее остатка окна, но не короче 2 с.
                int waitMs = SubscriptionActivation.PauseMs(attempt, retryAfter);
                // With 1500 ms left and a 5000 ms pause, the wait is 2000 ms. The next pass then
                // sees leftMs <= 0 and stops.
                if (waitMs > leftMs) waitMs = Math.Max(2000, leftMs);
                // Incremented after PauseMs, so the first pause is computed for attempt 0.
                attempt++;
                CloseQuietly(failure);

                Write("subscription_activation retry=" + attempt.ToString(CultureInfo.InvariantCulture)
                    + " in_ms=" + waitMs.ToString(CultureInfo.InvariantCulture)
                    + " after=" + SubscriptionActivation.OutcomeWord(httpStatus)
                    + " left_s=" + (leftMs / 1000).ToString(CultureInfo.InvariantCulture));
                // The field is copied into a local so that it is read only once for both the check
                // and the call.
                Action notify = Activating;
                if (notify != null) notify();
                Sleep(waitMs);
            }
            while (!IsCancelled());
            return null;
        }

        private bool FallbackAvailable()
        {
            Func<bool> check = HasFallback;
            if (check == null) return false;
            try
            {
                return check();
            }
            catch (Exception)
            {
                // A throwing check counts as no fallback, so the loop keeps waiting.
                return false;
            }
        }

        private bool IsCancelled()
        {
            Func<bool> check = Cancelled;
            return check != null && check();
        }

        private string ReasonWord()
        {
            string reason = Window.Reason;
            return reason.Length == 0 ? "-" : reason;
        }

        private int ElapsedMs(int startedTick)
        {
            int elapsed = Ticks() - startedTick;
            return elapsed < 0 ? 0 : elapsed;
        }

        private void Write(string line)
        {
            Action<string> log = Log;
            if (log != null) log(line);
        }

        private static void CloseQuietly(WebException failure)
        {
            WebResponse response = failure == null ? null : failure.Response;
            if (response == null) return;
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // Закрытие уже прочитанного тела — не место для шумной ошибки.
            }
        }
    }
}
