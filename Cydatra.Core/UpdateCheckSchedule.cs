namespace Cydatra.Core {
    /// <summary>
    /// Расписание проверки обновлений: регулярный опрос, тихие ретраи старта
    /// и повторная проверка при смене маршрута.
    /// </summary>
    public static class UpdateCheckSchedule {
        /// <summary>Регулярный интервал опроса: 6 часов.</summary>
        public const int RegularIntervalMs = 6 * 60 * 60 * 1000;

        /// <summary>Пауза между тихими ретраями старта.</summary>
        public const int StartupRetryIntervalMs = 300 * 1000;

        /// <summary>Тихих ретраев старта сверх первой попытки.</summary>
        public const int StartupRetryLimit = 6;

        /// <summary>Задержка проверки после смены маршрута.</summary>
        public const int UplinkNudgeDelayMs = 4000;

        /// <summary>Минимальный промежуток между проверками по смене маршрута.</summary>
        public const int UplinkNudgeFloorMs = 60 * 1000;

        /// <summary>Источник проверки: «manifest», если стартовая проверка дошла до сервера, иначе «startup».</summary>
        public static string SourceFor(bool startupCheckReachedServer) {
            // This does not look at the requested source, unlike EffectiveSource.
            return startupCheckReachedServer ? "manifest" : "startup";
        }

        /// <summary>
        /// Источник, который уходит с проверкой: запрошенный (или «manifest»), если проверку
        /// просил пользователь либо стартовая проверка дошла до сервера; иначе «startup».
        /// </summary>
        public static string EffectiveSource(string requested, bool startupCheckReachedServer, bool userAsked) {
            if (userAsked || startupCheckReachedServer) {
                return string.IsNullOrEmpty(requested) ? "manifest" : requested;
            }

            return "startup";
        }

        /// <summary>Повторить ли стартовую проверку вскоре.</summary>
        public static bool ShouldRetrySoon(bool startupCheckReachedServer, int retriesDone) {
            // This overload assumes the request left the machine, so the retry limit always
            // applies.
            return ShouldRetrySoon(startupCheckReachedServer, retriesDone, true);
        }

        /// <summary>
        /// Повторить ли стартовую проверку вскоре: если запрос не покинул машину, повтор
        /// без ограничения, иначе пока не исчерпан <see cref="StartupRetryLimit"/>.
        /// </summary>
        public static bool ShouldRetrySoon(bool startupCheckReachedServer, int retriesDone, bool requestLeftMachine) {
            if (startupCheckReachedServer) {
                return false;
            }

            // When the request never left the machine, for example on a DNS failure, retries are
            // not capped.
            return !requestLeftMachine || retriesDone < StartupRetryLimit;
        }

        /// <summary>Писать ли повтор проверки в лог.</summary>
        public static bool ShouldLogRetry(int retriesDone) {
            // With unlimited retries on DNS failure, only the first seven retries (0 through 6)
            // are logged.
            return retriesDone <= StartupRetryLimit;
        }

        /// <summary>Бюджет стартовых ретраев исчерпан, если повтора больше нет.</summary>
        public static bool StartupBudgetSpent(int retriesDone, bool requestLeftMachine) {
            // Never spent while requests fail before leaving the machine, because those retries
            // are unlimited.
            return !ShouldRetrySoon(false, retriesDone, requestLeftMachine);
        }

        /// <summary>
        /// Проверить ли обновления по смене маршрута: только пока стартовая проверка не дошла
        /// до сервера, проверка не запланирована, бюджет не исчерпан и с прошлой проверки
        /// прошло не меньше <see cref="UplinkNudgeFloorMs"/>.
        /// </summary>
        public static bool ShouldNudgeOnUplink(
                bool startupCheckReachedServer
                , bool nudgeArmed
                , bool budgetSpent
                , int msSinceLastNudge) {
            if (startupCheckReachedServer || nudgeArmed || budgetSpent) {
                return false;
            }

            // A negative value is taken to mean no previous nudge and allows one.
            return msSinceLastNudge < 0 || msSinceLastNudge >= UpdateCheckSchedule.UplinkNudgeFloorMs;
        }
    }
}
