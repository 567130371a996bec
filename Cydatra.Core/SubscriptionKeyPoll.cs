using System;

namespace Cydatra.Core
{
    /// <summary>
    /// Правила ожидания ключа подписки: шаг опроса, паузы после ошибок и общий потолок.
    /// Чистые решения: тесты проходят варианты с подставными часами и не ждут в реальном времени.
    /// </summary>
    public static class SubscriptionKeyPoll
    {
        /// <summary>
        /// Шаг опроса без ошибок.
        /// </summary>
        public const int StepMs = 3000;

        /// <summary>
        /// Общий потолок опроса по времени. Если он пройден без ответа, опрос
        /// останавливается, а не повторяется бесконечно.
        /// </summary>
        public const int MaxMs = 360000;

        /// <summary>Общий потолок числа запросов.</summary>
        public const int MaxAttempts = 120;

        /// <summary>Наибольшая пауза серии ошибок.</summary>
        public const int FailurePauseMaxMs = 30000;

        /// <summary>Пауза после 429 без Retry-After.</summary>
        public const int RateLimitedPauseMs = 30000;

        /// <summary>Причины ожиданий ключа.</summary>
        public const string ReasonCard = "card";
        public const string ReasonTrial = "trial";
        public const string ReasonPayment = "payment";
        public const string ReasonSubRevZero = "subrev0";

        /// <summary>Итоги опроса.</summary>
        public const string ResultReady = "ready";
        public const string ResultCeiling = "ceiling";
        public const string ResultRateLimited = "rate_limited";
        public const string ResultNoRev = "no_rev";
        public const string ResultSession = "session";
        public const string ResultStopped = "stopped";
        public const string ResultError = "error";

        public static bool KeyReady(int? subRev)
        {
            // Both null and 0 mean the key is not issued yet.
            return subRev.HasValue && subRev.Value != 0;
        }

        /// <summary>
        /// Пауза серии ошибок: шаг, удвоенный за каждую ошибку подряд, не больше
        /// <see cref="FailurePauseMaxMs"/>.
        /// </summary>
        public static int FailurePauseMs(int failuresInRow)
        {
            if (failuresInRow < 1) return StepMs;
            long pause = StepMs;
            // The loop stops once the cap is reached, so a long series costs few iterations and
            // cannot overflow. 3000→6000→12000→24000→48000, which is cut to 30000.
            for (int i = 0; i < failuresInRow && pause < FailurePauseMaxMs; i++)
            {
                pause *= 2;
            }
            return pause > FailurePauseMaxMs ? FailurePauseMaxMs : (int)pause;
        }

        /// <summary>
        /// Ошибки клиента (4xx), кроме 408 и 429, повтором не лечатся.
        /// </summary>
        public static bool EndsPoll(int httpStatus)
        {
            // 408 and 429 stay retryable. 5xx and 0 also keep the poll going.
            return httpStatus >= 400 && httpStatus <= 499 && httpStatus != 408 && httpStatus != 429;
        }

        /// <summary>
        /// Пауза после ошибки. Для 429 опрос ждёт столько, сколько просит сервер
        /// (не меньше шага). Если сервер срок не назвал, пауза —
        /// <see cref="RateLimitedPauseMs"/>. Для остальных ошибок берётся пауза серии
        /// или Retry-After сервера, смотря что больше.
        /// </summary>
        public static long PauseAfterFailureMs(int httpStatus, int? retryAfterS, int failuresInRow)
        {
            // Retry-After is in seconds. Zero or negative values are ignored, and the long
            // multiplication keeps large values from overflowing.
            long serverMs = retryAfterS.HasValue && retryAfterS.Value > 0 ? retryAfterS.Value * 1000L : 0L;
            if (httpStatus == 429)
            {
                if (!retryAfterS.HasValue) return RateLimitedPauseMs;
                // With Retry-After 0 the pause is StepMs, 3000 ms, not RateLimitedPauseMs.
                return Math.Max(StepMs, serverMs);
            }
            // Two failures in a row (12000 ms) with Retry-After 20 give 20000 ms.
            return Math.Max(FailurePauseMs(failuresInRow), serverMs);
        }
    }
}
