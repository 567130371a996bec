/*
 * Tries to put the machine clock right through an ISystemClockOps, in a fixed order. First it
 * enables and resyncs the time service, then checks the clock with ClockHealth.Check against the
 * build date and an optional last-seen floor. If that fails, it reads the server Date time, checks
 * that time against a window around the build date, sets the system clock to it, and rereads the
 * clock to confirm it moved. Each step appends a line to the result Log. The run returns at the
 * first success or failure. The fields are set once in the constructor, so one instance can be run
 * repeatedly with the same rules.
 */
namespace Cydatra.App.Clock {

    /// <summary>
    /// Result of one Run. Repaired is true for both repair outcomes and false only for Failed.
    /// </summary>
    public sealed class ClockRepairResult {
        public ClockRepairOutcome Outcome;
        /// <summary>
        /// Clock as read from the ops at the moment Run returned, on success and failure alike.
        /// </summary>
        public System.DateTime ClockAfterUtc;
        /// <summary>Что пробовали и чем кончилось.</summary>
        public System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        public bool Repaired {
            get { return Outcome != ClockRepairOutcome.Failed; }
        }
    }

    /// <summary>
    /// Попытка вернуть часам настоящее время: сначала службой времени Windows, затем по
    /// заголовку Date ответа сервера.
    /// Чистая логика без ОС — обращения к системе идут через <see cref="ISystemClockOps"/>.
    /// </summary>
    public sealed class ClockRepair {
        /// <summary>Насколько присланное сервером время может опережать дату сборки, чтобы ему поверили.</summary>
        public static readonly System.TimeSpan NetworkTimeCeiling = System.TimeSpan.FromDays(730);

        private readonly ISystemClockOps _ops;
        private readonly System.DateTime _buildUtc;
        /// <summary>
        /// Largest absolute gap allowed between the clock after SetSystemTime and the network time.
        /// The convenience constructors use five minutes.
        /// </summary>
        private readonly System.TimeSpan _tolerance;
        /// <summary>
        /// DateTime.MinValue means no floor, so ClockHealth.Check skips its went-backwards test.
        /// </summary>
        private readonly System.DateTime _lastSeenUtc;

        /// <summary>
        /// <paramref name="check"/> — уже сделанная сверка часов; если часы ушли назад, её
        /// опорное время учитывается при проверке результата.
        /// </summary>
        public ClockRepair(ISystemClockOps ops, ClockCheck check)
            : this(ops, ClockHealth.BuildStampUtc, System.TimeSpan.FromMinutes(5), CheckedBackwardsFloor(check)) {
        }

        /// <summary>
        /// Последняя виденная метка, если часы ушли назад; иначе — без метки.
        /// </summary>
        private static System.DateTime CheckedBackwardsFloor(ClockCheck check) {
            // Only a WentBackwards verdict carries the last-seen mark in ReferenceUtc. For other
            // verdicts ReferenceUtc holds the build date, which is not a seen mark, so no floor is
            // used.
            return check != null && check.Verdict == ClockVerdict.WentBackwards
                ? check.ReferenceUtc
                : System.DateTime.MinValue;
        }

        public ClockRepair(ISystemClockOps ops)
            : this(ops, ClockHealth.BuildStampUtc, System.TimeSpan.FromMinutes(5)) {
        }

        public ClockRepair(ISystemClockOps ops, System.DateTime buildUtc, System.TimeSpan tolerance)
            : this(ops, buildUtc, tolerance, System.DateTime.MinValue) {
        }

        /// <summary><paramref name="lastSeenUtc"/> — последняя виденная метка <see cref="ClockHealth"/>.</summary>
        public ClockRepair(ISystemClockOps ops, System.DateTime buildUtc, System.TimeSpan tolerance, System.DateTime lastSeenUtc) {
            // Every step of Run calls the ops, so a null ops is rejected up front.
            if (ops == null) throw new System.ArgumentNullException("ops");
            _ops = ops;
            _buildUtc = buildUtc;
            _tolerance = tolerance;
            _lastSeenUtc = lastSeenUtc;
        }

        public ClockRepairResult Run() {
            ClockRepairResult result = new ClockRepairResult();

            // If the service cannot be started, resync is skipped and the run goes straight to the
            // network path.
            bool serviceRunning = _ops.EnableTimeService();
            result.Log.Add("w32time service: " + (serviceRunning ? "running" : "unavailable"));
            if (serviceRunning) {
                bool resynced = _ops.ResyncWithTimeService();
                result.Log.Add("w32tm /resync: " + (resynced ? "ok" : "failed"));
                // A successful resync alone is not trusted; the clock must also pass the health
                // check. For example, with a floor at seen time T, a clock that reads T minus one
                // hour after resync is WentBackwards (more than 30 minutes behind), so the run
                // falls through to the network path.
                if (resynced && ClockHealthy(_ops.NowUtc())) {
                    result.Outcome = ClockRepairOutcome.RepairedByTimeService;
                    result.ClockAfterUtc = _ops.NowUtc();
                    return result;
                }
                result.Log.Add("clock still implausible after resync: " + _ops.NowUtc().ToString("o"));
            }

            // DateTime.MinValue is the ops' signal that no source gave a usable Date.
            System.DateTime networkUtc = _ops.FetchNetworkTimeUtc();
            if (networkUtc == System.DateTime.MinValue) {
                result.Log.Add("plain-http Date: unavailable");
                result.Outcome = ClockRepairOutcome.Failed;
                result.ClockAfterUtc = _ops.NowUtc();
                return result;
            }
            result.Log.Add("plain-http Date: " + networkUtc.ToString("o"));

            // Checked before touching the clock. For example, with the build date B, times from B
            // minus 24 hours up to B plus 730 days are accepted, and anything outside is refused.
            if (!TrustworthyNetworkTime(networkUtc)) {
                result.Log.Add("plain-http Date rejected: outside sanity window");
                result.Outcome = ClockRepairOutcome.Failed;
                result.ClockAfterUtc = _ops.NowUtc();
                return result;
            }

            // A false return from the ops ends the run as Failed, with the current clock reported.
            if (!_ops.SetSystemTimeUtc(networkUtc)) {
                result.Log.Add("SetSystemTime: failed");
                result.Outcome = ClockRepairOutcome.Failed;
                result.ClockAfterUtc = _ops.NowUtc();
                return result;
            }

            result.Log.Add("SetSystemTime: ok");
            System.DateTime nowUtc = _ops.NowUtc();
            // A success report from SetSystemTime is not enough: the reread clock must pass the
            // build-date test and lie within _tolerance of networkUtc.
            if (!Plausible(nowUtc, networkUtc)) {
                result.Log.Add("clock unchanged after SetSystemTime: " + nowUtc.ToString("o"));
                result.Outcome = ClockRepairOutcome.Failed;
                result.ClockAfterUtc = nowUtc;
                return result;
            }

            result.Outcome = ClockRepairOutcome.RepairedByNetworkDate;
            result.ClockAfterUtc = nowUtc;
            return result;
        }

        /// <summary>
        /// Same rules as the startup check, but using this instance's build date and last-seen
        /// floor.
        /// </summary>
        private bool ClockHealthy(System.DateTime nowUtc) {
            return ClockHealth.Check(nowUtc, _buildUtc, _lastSeenUtc).Verdict == ClockVerdict.Ok;
        }

        /// <summary>
        /// Принимается только время не раньше даты сборки (с допуском
        /// <see cref="ClockHealth.BeforeBuildTolerance"/>) и не позже неё больше чем на
        /// <see cref="NetworkTimeCeiling"/>.
        /// </summary>
        public bool TrustworthyNetworkTime(System.DateTime networkUtc) {
            // MinValue is tested before any conversion, so the no-time signal is rejected
            // directly.
            if (networkUtc == System.DateTime.MinValue) return false;
            System.DateTime network = networkUtc.ToUniversalTime();
            System.DateTime build = _buildUtc.ToUniversalTime();
            return network >= build - ClockHealth.BeforeBuildTolerance
                && network <= build + NetworkTimeCeiling;
        }

        /// <summary>
        /// Unlike ClockHealthy, this check ignores the last-seen floor. The clock only has to pass
        /// the build-date test and then match the network time.
        /// </summary>
        private bool Plausible(System.DateTime nowUtc, System.DateTime networkUtc) {
            System.DateTime now = nowUtc.ToUniversalTime();
            if (now < _buildUtc.ToUniversalTime() - ClockHealth.BeforeBuildTolerance)
                return false;
            // With no network time, only the build-date test applies. Run never reaches this case
            // because it returns earlier on MinValue.
            if (networkUtc == System.DateTime.MinValue)
                return true;
            // The gap is taken in absolute terms. For example, network 12:00:00 with the clock
            // reading 11:57:00 gives 3 minutes, which passes against five.
            System.TimeSpan diff = now - networkUtc.ToUniversalTime();
            if (diff < System.TimeSpan.Zero) diff = diff.Negate();
            return diff <= _tolerance;
        }
    }
}
