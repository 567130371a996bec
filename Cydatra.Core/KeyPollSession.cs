using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Состояние быстрого опроса ключа: попытки, серия ошибок и остаток общего потолка.
    ///
    /// Решения (<see cref="BeforeBeat"/>, <see cref="AfterDelivered"/>,
    /// <see cref="AfterFailed"/>) чистые по (статус, Retry-After, попытки, серия ошибок): тесты
    /// проходят опрос с подставными часами и не ждут в реальном времени.
    /// </summary>
    public sealed class KeyPollSession
    {
        public KeyPollSession(string reason, int startedTick)
        {
            // An empty reason becomes "-" so the start and stop log lines always carry a value.
            Reason = string.IsNullOrEmpty(reason) ? "-" : reason;
            StartedTick = startedTick;
        }

        public string Reason { get; private set; }
        public int StartedTick { get; private set; }
        public int Attempts { get; private set; }
        public int FailuresInRow { get; private set; }

        public int ElapsedMs(int nowTick)
        {
            // The result is clamped at 0, so a negative difference never shrinks or extends the
            // ceiling.
            int elapsed = nowTick - StartedTick;
            return elapsed < 0 ? 0 : elapsed;
        }

        /// <summary>
        /// Причина остановки ДО отправки запроса: ключ уже не <c>0</c> (доставлен внешним
        /// потоком) либо исчерпан потолок попыток или времени. null — запрос послать можно.
        /// </summary>
        public string BeforeBeat(int nowTick, int? subRev)
        {
            // Readiness is checked before the ceilings, so a key that arrives late is still
            // reported as ready rather than as ceiling.
            if (SubscriptionKeyPoll.KeyReady(subRev)) return SubscriptionKeyPoll.ResultReady;
            if (Attempts >= SubscriptionKeyPoll.MaxAttempts || ElapsedMs(nowTick) >= SubscriptionKeyPoll.MaxMs)
            {
                return SubscriptionKeyPoll.ResultCeiling;
            }
            return null;
        }

        public void NoteSent()
        {
            // Call this only once a request has actually gone out. Attempts feeds both the
            // MaxAttempts ceiling and the stop line.
            Attempts++;
        }

        /// <summary>
        /// Ответ получен. Ключ готов — стоп. Сервер ответил без sub_rev — стоп
        /// (<see cref="SubscriptionKeyPoll.ResultNoRev"/>). Иначе — пауза в
        /// <see cref="SubscriptionKeyPoll.StepMs"/> и новый опрос.
        /// </summary>
        public int AfterDelivered(int nowTick, int? subRev, bool answered, out string stop)
        {
            // Any delivered answer ends the error series, so the next failure backs off from 6000
            // ms again.
            FailuresInRow = 0;
            if (SubscriptionKeyPoll.KeyReady(subRev))
            {
                stop = SubscriptionKeyPoll.ResultReady;
                return -1;
            }
            // Only an answer that lacks sub_rev stops the poll here. An unanswered request with a
            // null subRev keeps polling.
            if (answered && !subRev.HasValue)
            {
                stop = SubscriptionKeyPoll.ResultNoRev;
                return -1;
            }
            return Next(nowTick, SubscriptionKeyPoll.StepMs, SubscriptionKeyPoll.ResultCeiling, out stop);
        }

        /// <summary>
        /// Запрос не прошёл. Ошибки 4xx, кроме 408 и 429, останавливают опрос
        /// (<see cref="SubscriptionKeyPoll.EndsPoll"/>). После остальных ошибок опрос
        /// делает паузу и повторяет запрос (<see cref="SubscriptionKeyPoll.PauseAfterFailureMs"/>).
        /// Если потолок пройден после 429, опрос останавливается с отдельной причиной.
        /// </summary>
        public int AfterFailed(int nowTick, int httpStatus, int? retryAfterS, out string stop)
        {
            // These statuses stop the poll before FailuresInRow grows, so they never add to the
            // backoff.
            if (SubscriptionKeyPoll.EndsPoll(httpStatus))
            {
                stop = "http_" + httpStatus.ToString(CultureInfo.InvariantCulture);
                return -1;
            }
            // The series is counted before the pause: the 1st failure waits 6000 ms, the 2nd
            // 12000, the 3rd 24000, and from the 4th on 30000.
            FailuresInRow++;
            long pauseMs = SubscriptionKeyPoll.PauseAfterFailureMs(httpStatus, retryAfterS, FailuresInRow);
            return Next(nowTick, pauseMs,
                httpStatus == 429 ? SubscriptionKeyPoll.ResultRateLimited : SubscriptionKeyPoll.ResultCeiling,
                out stop);
        }

        /// <summary>
        /// Пауза без запроса. Не меньше 1 мс. Если пауза упирается в потолок, опрос
        /// останавливается.
        /// </summary>
        public int Idle(int nowTick, int pauseMs, out string stop)
        {
            return Next(nowTick, pauseMs < 1 ? 1 : pauseMs, SubscriptionKeyPoll.ResultCeiling, out stop);
        }

        /// <summary>Строка для отладочного журнала в точке «начали».</summary>
        public string StartLine()
        {
            return "key_poll start reason=" + Reason
                + " step_ms=" + SubscriptionKeyPoll.StepMs.ToString(CultureInfo.InvariantCulture)
                + " max_s=" + (SubscriptionKeyPoll.MaxMs / 1000).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Строка для отладочного журнала в точке «закончили».</summary>
        public string StopLine(string result, int nowTick)
        {
            return "key_poll stop reason=" + Reason + " result=" + (result ?? "-")
                + " attempts=" + Attempts.ToString(CultureInfo.InvariantCulture)
                + " waited_ms=" + ElapsedMs(nowTick).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The attempt ceiling is checked before the time ceiling. Time counts the planned pause:
        /// at 355000 ms elapsed, a 6000 ms pause stops now instead of sleeping past MaxMs. Returns
        /// -1 with stop set, or the pause with stop null.
        /// </summary>
        private int Next(int nowTick, long pauseMs, string overflowResult, out string stop)
        {
            if (Attempts >= SubscriptionKeyPoll.MaxAttempts)
            {
                stop = SubscriptionKeyPoll.ResultCeiling;
                return -1;
            }
            if (ElapsedMs(nowTick) + pauseMs >= SubscriptionKeyPoll.MaxMs)
            {
                stop = overflowResult;
                return -1;
            }
            stop = null;
            // Reaching here means pauseMs < MaxMs, so the cast cannot overflow.
            return (int)pauseMs;
        }
    }
}
