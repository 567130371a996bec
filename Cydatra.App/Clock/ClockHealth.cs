namespace Cydatra.App.Clock {

    /// <summary>
    /// Итог сверки часов с тем, что о времени знает сама установка.
    ///
    /// Опорой служат дата сборки программы и последняя метка времени, до которой
    /// приложение уже доходило на этой машине.
    /// </summary>
    public sealed class ClockCheck {
        /// <summary>
        /// Ok unless Check found BeforeBuild or WentBackwards; each failing verdict sets its own
        /// reference.
        /// </summary>
        public ClockVerdict Verdict;
        /// <summary>Что показывают часы машины на момент сверки, UTC.</summary>
        public System.DateTime LocalNowUtc;
        /// <summary>
        /// С чем сверялись: для <c>WentBackwards</c> — последняя виденная метка,
        /// в остальных случаях — дата сборки.
        /// </summary>
        public System.DateTime ReferenceUtc;

        /// <summary>Показывают ли часы время, которому нельзя верить.</summary>
        public bool Broken {
            get { return Verdict != ClockVerdict.Ok; }
        }

        /// <summary>Насколько часы машины отстают от опорного времени; ноль, если часы в порядке.</summary>
        public System.TimeSpan BehindBy {
            // Positive whenever Broken, since each failing verdict needs now earlier than the
            // reference minus a tolerance. Example: reference 12:00, now 11:00 gives one hour.
            get { return Broken ? (ReferenceUtc - LocalNowUtc) : System.TimeSpan.Zero; }
        }
    }

    /// <summary>
    /// Сверка часов машины с датой сборки и историей самого приложения.
    /// Чистая логика без ОС: что показывают часы и когда их видели в последний раз — на
    /// вход, сама сверка — <see cref="ClockCheck"/>.
    /// </summary>
    public static class ClockHealth {

        /// <summary>Дата сборки: раньше неё часы машины показывать не могут.</summary>
        public static readonly System.DateTime BuildStampUtc = new System.DateTime(2026, 8, 1, 0, 0, 0, System.DateTimeKind.Utc);

        /// <summary>
        /// Насколько часы могут уйти назад от последней виденной метки, прежде чем это
        /// считается сбоем.
        /// </summary>
        public static readonly System.TimeSpan BackwardsTolerance = System.TimeSpan.FromMinutes(30);

        /// <summary>Насколько часы машины вправе отставать от даты сборки.</summary>
        public static readonly System.TimeSpan BeforeBuildTolerance = System.TimeSpan.FromHours(24);

        /// <summary>
        /// Метка, опережающая дату сборки больше чем на этот срок, считается недостоверной
        /// и не учитывается.
        /// </summary>
        public static readonly System.TimeSpan SeenSanityWindow = System.TimeSpan.FromDays(730);

        /// <summary>
        /// Сверка без обращения к часам и файлам: всё нужное приходит аргументами.
        /// </summary>
        public static ClockCheck Check(System.DateTime localNowUtc, System.DateTime buildUtc, System.DateTime lastSeenUtc) {
            System.DateTime now = localNowUtc.ToUniversalTime();
            System.DateTime build = buildUtc.ToUniversalTime();
            // Checked first, before the stored mark is looked at. With build 2026-08-01 00:00 UTC,
            // anything before 2026-07-31 00:00 fails.
            if (now < build - BeforeBuildTolerance) {
                return new ClockCheck { Verdict = ClockVerdict.BeforeBuild, LocalNowUtc = now, ReferenceUtc = build };
            }
            // MinValue stands for no stored mark; then only the build date is checked.
            if (lastSeenUtc != System.DateTime.MinValue) {
                System.DateTime seen = lastSeenUtc.ToUniversalTime();
                // Недостоверная метка не учитывается.
                if (seen > build + SeenSanityWindow) {
                    // Returns at once, so an implausible mark can never produce WentBackwards.
                    return new ClockCheck { Verdict = ClockVerdict.Ok, LocalNowUtc = now, ReferenceUtc = build };
                }
                // Example: mark 12:00 allows the clock down to 11:30; 11:29 fails, 11:31 passes.
                if (now < seen - BackwardsTolerance) {
                    return new ClockCheck { Verdict = ClockVerdict.WentBackwards, LocalNowUtc = now, ReferenceUtc = seen };
                }
            }
            return new ClockCheck { Verdict = ClockVerdict.Ok, LocalNowUtc = now, ReferenceUtc = build };
        }

        /// <summary>Новая метка: никогда не идёт назад.</summary>
        public static System.DateTime Advance(System.DateTime localNowUtc, System.DateTime previous) {
            System.DateTime now = localNowUtc.ToUniversalTime();
            // No previous mark: take now as it is.
            if (previous == System.DateTime.MinValue) return now;
            System.DateTime prev = previous.ToUniversalTime();
            // The later of the two, so the mark only moves forward.
            return now > prev ? now : prev;
        }

        /// <summary>Файл метки — в каталоге данных приложения.</summary>
        public const string SeenFileName = "clock.seen";

        public static string SeenPath() {
            try {
                return System.IO.Path.Combine(AppPaths.DataDir, SeenFileName);
            } catch (System.Exception) {
                // Null means no usable path; reading then gives no mark and writing is skipped.
                return null;
            }
        }

        public static System.DateTime ReadLastSeen() {
            try {
                string path = SeenPath();
                if (path == null || !System.IO.File.Exists(path))
                    return System.DateTime.MinValue;
                // A missing, unreadable or unparseable file gives MinValue, the same as a first
                // run.
                return ParseIso(System.IO.File.ReadAllText(path));
            } catch (System.Exception) {
                return System.DateTime.MinValue;
            }
        }

        /// <summary>Разбор метки времени; без указания пояса она считается UTC.</summary>
        public static System.DateTime ParseIso(string raw) {
            System.DateTime value;
            if (!string.IsNullOrEmpty(raw)) {
                if (System.DateTime.TryParse(
                        raw.Trim(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out value)) {
                    // The "o" format written by WriteLastSeen parses back here.
                    return System.DateTime.SpecifyKind(value, System.DateTimeKind.Utc);
                }
            }
            return System.DateTime.MinValue;
        }

        public static void WriteLastSeen(System.DateTime nowUtc) {
            WriteLastSeen(nowUtc, false);
        }

        /// <summary><paramref name="force"/> — записать метку как есть, даже если она раньше прежней.</summary>
        public static void WriteLastSeen(System.DateTime nowUtc, bool force) {
            System.DateTime previous = ReadLastSeen();
            System.DateTime value = force ? nowUtc.ToUniversalTime() : Advance(nowUtc, previous);
            // Without force, a clock behind the stored mark leaves the mark untouched, so later
            // runs keep reporting WentBackwards until the clock passes it.
            if (!force && previous != System.DateTime.MinValue && value <= previous)
                return;
            try {
                string path = SeenPath();
                if (path != null)
                    System.IO.File.WriteAllText(path, value.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            } catch (System.Exception) {
                // метка не записалась — хуже уже не будет
            }
        }

        /// <summary>Снимок о часах «здесь и сейчас» + накатывание метки.</summary>
        public static ClockCheck Inspect() {
            System.DateTime now = System.DateTime.UtcNow;
            // Check must see the mark left by earlier runs, before this run advances it.
            ClockCheck verdict = Check(now, BuildStampUtc, ReadLastSeen());
            WriteLastSeen(now);
            return verdict;
        }
    }
}
