using System.Globalization;

namespace Cydatra.Core
{
    // Учёт повторных попыток обращения к адресам. Попытка без зависших вызовов считается
    // отвеченной; время зависших вызовов не расходует мягкий бюджет, но жёсткий потолок
    // ограничивает всё ожидание.
    public sealed class AddressRetryPolicy
    {
        public const int MinAnsweredAttempts = 3;
        public const int SoftBudgetMs = 8000;
        public const int HardCeilingMs = 30000;
        // Вызов не короче этого считается зависшим.
        public const int HangThresholdMs = 2000;

        private int _attempts;
        private int _answered;
        private int _hung;
        private int _hungMs;

        public int Attempts { get { return _attempts; } }
        public int Answered { get { return _answered; } }
        public int Hung { get { return _hung; } }
        public int HungMs { get { return _hungMs; } }

        /// <summary>
        /// The threshold is inclusive, so a call of exactly 2000 ms already counts as a hang.
        /// </summary>
        public static bool IsHang(int callMs) { return callMs >= HangThresholdMs; }

        // Одна попытка может состоять из нескольких вызовов. Попытка хотя бы с одним зависшим
        // вызовом считается зависшей, и время её зависших вызовов складывается.
        public void RecordAttempt(params int[] callDurationsMs)
        {
            _attempts++;
            int hungThisAttempt = 0;
            // A null or empty duration list counts as an answered attempt.
            if (callDurationsMs != null)
                foreach (int ms in callDurationsMs)
                    if (IsHang(ms)) hungThisAttempt += ms;
            // Only the time of hung calls is summed, so fast calls in the same attempt are not
            // charged to HungMs.
            if (hungThisAttempt > 0)
            {
                _hung++;
                _hungMs += hungThisAttempt;
            }
            else
            {
                _answered++;
            }
        }

        public bool ShouldContinue(int totalElapsedMs)
        {
            // This is checked first, so the ceiling stops retrying even before three answered
            // attempts.
            if (totalElapsedMs >= HardCeilingMs) return false;
            // Пока отвеченных попыток меньше MinAnsweredAttempts, повторять до жёсткого потолка.
            if (_answered < MinAnsweredAttempts) return true;
            // Hung time is excluded from the soft budget. With 12000 ms elapsed and 5000 ms hung,
            // 7000 ms counts, which is under 8000, so retrying continues.
            return (totalElapsedMs - _hungMs) < SoftBudgetMs;
        }

        public string Summary()
        {
            string s = "попыток " + _attempts.ToString(CultureInfo.InvariantCulture);
            if (_hung > 0) s += ", зависаний " + _hung.ToString(CultureInfo.InvariantCulture);
            return s;
        }
    }
}
