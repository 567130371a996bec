/*
 * Remembers in memory that the network adapter driver failed to install, and holds back further
 * tunnel attempts while that stays true. Note records the failure with its codes and a
 * caller-supplied millisecond tick, ShouldSkipAttempt is asked before an attempt, and Clear lifts
 * the block. All instance state is read and written under one lock. The static Describe and text
 * helpers build the message shown to the person, with the first error code in parentheses.
 */
using System;

namespace Cydatra.Core
{
    public sealed class TunnelSessionBlock
    {
        private readonly object _sync = new object();
        private bool _active;
        private string _codes;
        private int _tick;
        private int _count;

        // After a failed driver install, automatic attempts pause for this long.
        public const int AutoRetryAfterMs = 30 * 60 * 1000;
        /// <summary>
        /// Only DriverInstallFailed starts a block, and Note uses this check as its gate.
        /// </summary>
        public static bool Applies(TunnelBlockReason reason)
        {
            return reason == TunnelBlockReason.DriverInstallFailed;
        }

        // Remembers a failed driver install; other reasons are ignored.
        public bool Note(TunnelBlockReason reason, string codes, int nowTick)
        {
            if (!Applies(reason))
            {
                return false;
            }
            lock (_sync)
            {
                _active = true;
                // Each call replaces the codes and restarts the interval from nowTick; an empty
                // code string is stored as null.
                _codes = string.IsNullOrEmpty(codes) ? null : codes;
                _tick = nowTick;
                // Count grows with each repeated failure until Clear resets it.
                _count++;
            }
            return true;
        }

        public void Clear()
        {
            lock (_sync)
            {
                // The tick is left unchanged because it is ignored while no block is active.
                _active = false;
                _codes = null;
                _count = 0;
            }
        }

        public bool IsActive { get { lock (_sync) { return _active; } } }
        public string Codes { get { lock (_sync) { return _codes; } } }
        public int Count { get { lock (_sync) { return _count; } } }

        // -1 while no block is active.
        public int AgeMs(int nowTick)
        {
            // For example, a block noted at tick 1000 and asked about at tick 6000 has an age of
            // 5000.
            lock (_sync) { return _active ? nowTick - _tick : -1; }
        }

        // While a block is active, manual attempts are always skipped; automatic ones are skipped
        // until the retry interval has passed.
        public bool ShouldSkipAttempt(bool manual, int nowTick)
        {
            lock (_sync)
            {
                if (!_active)
                {
                    return false;
                }
                if (manual)
                {
                    // A manual attempt is refused outright while blocked; only Clear reopens
                    // manual starts.
                    return true;
                }
                int age = nowTick - _tick;
                // A negative age, from a tick earlier than the noted one, lets the attempt
                // through. For example, an automatic attempt 600,000 ms after the note is skipped,
                // and one at 1,800,000 ms goes ahead.
                return age >= 0 && age < AutoRetryAfterMs;
            }
        }

        /// <summary>
        /// The codes are read once under the lock, and the texts are built from that copy.
        /// </summary>
        public TunnelDiagnosis Describe()
        {
            return Describe(Codes);
        }

        // The first non-empty code of a comma-separated list.
        public static string FirstCode(string codes)
        {
            if (string.IsNullOrEmpty(codes))
            {
                return null;
            }
            // For example, " , E1, E2" yields "E1". A list of only commas and spaces yields null,
            // so no code suffix is added.
            foreach (string raw in codes.Split(','))
            {
                string code = raw.Trim();
                if (code.Length > 0)
                {
                    return code;
                }
            }
            return null;
        }

        private static string CodeSuffix(string codes)
        {
            string first = FirstCode(codes);
            return first != null ? " (код " + first + ")" : string.Empty;
        }

        public static string ShortText(string codes)
        {
            return "драйвер сетевого адаптера не установился" + CodeSuffix(codes);
        }

        public static string HonestText(string codes)
        {
            return "Драйвер сетевого адаптера не установился" + CodeSuffix(codes)
                + ". Перезагрузите компьютер и попробуйте снова; пока работает режим «Только браузер».";
        }

        public static TunnelDiagnosis Describe(string codes)
        {
            return new TunnelDiagnosis(TunnelBlockReason.DriverInstallFailed, false,
                "Драйвер сетевого адаптера не установился",
                "Windows не установила драйвер сетевого адаптера Cydatra" + CodeSuffix(codes)
                + ". Так бывает, когда антивирус блокирует установку сетевых компонентов или "
                + "прошлая установка драйвера не завершилась. До перезагрузки программа больше не "
                + "пробует включить «Весь трафик» сама.",
                "Перезагрузите компьютер и попробуйте снова — после перезагрузки нажмите "
                + "«Проверить ещё раз». Пока работает режим «Только браузер»: он защищает браузеры, "
                + "остальные программы идут напрямую. Если после перезагрузки повторится — напишите "
                + "в поддержку прямо отсюда: журнал приложится сам.",
                TunnelFixKind.Reboot, null, ShortText(codes));
        }
    }
}
