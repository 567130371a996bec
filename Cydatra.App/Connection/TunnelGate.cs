using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Whether the full-traffic tunnel can start on this computer: the last environment report,
    /// the finding remembered from an earlier failure (TunnelCapabilityCache, kept in the
    /// settings and believed only for the same support files and a limited number of days),
    /// and the session block after a failed driver install.
    /// </summary>
    internal static class TunnelGate
    {
        // An unforced refresh reuses a complete report this young: a connect circle asks at
        // every node, and reading the environment takes seconds on an old Windows.
        private const int EnvironmentReuseMs = 60000;

        /// <summary>
        /// These names feed Stamp. Replacing either file changes its length or write time and voids
        /// a saved finding.
        /// </summary>
        private const string TunFileName = "cydatra-tun.exe";
        private const string DriverFileName = "wintun.dll";

        private static readonly object Sync = new object();
        /// <summary>
        /// A single block for the process lifetime, shared by all callers.
        /// </summary>
        private static readonly TunnelSessionBlock Block = new TunnelSessionBlock();
        private static EnvironmentReport _environment;
        /// <summary>
        /// TickCount at collection time, compared unchecked in ReusableEnvironment.
        /// </summary>
        private static int _environmentTick;
        private static TunnelDiagnosis _current;

        /// <summary>The last diagnosis; null until the first refresh.</summary>
        public static TunnelDiagnosis Current
        {
            get { lock (Sync) { return _current; } }
        }

        /// <summary>The last environment report; null until one was read.</summary>
        public static EnvironmentReport Environment
        {
            get { lock (Sync) { return _environment; } }
        }

        /// <summary>The block that holds further attempts after a failed driver install.</summary>
        public static TunnelSessionBlock SessionBlock
        {
            get { return Block; }
        }

        /// <summary>
        /// Evaluates the environment with the remembered finding. A forced refresh reads the
        /// environment anew and forgets the remembered finding: the user asked to check again.
        /// </summary>
        public static TunnelDiagnosis Refresh(bool force)
        {
            // force skips reuse, even of a complete report that is still young.
            EnvironmentReport env = force ? null : ReusableEnvironment();
            if (env == null)
            {
                // Collect returns null on failure (already logged), and Evaluate then receives a
                // null report.
                env = Collect();
            }
            // Forget returns None, so a forced refresh evaluates with no remembered finding and
            // clears the stored one.
            TunnelBlockReason remembered = force ? Forget() : Remembered();
            TunnelDiagnosis diagnosis = TunnelCapability.Evaluate(env, remembered);
            // Only the assignment is locked, so a slow read never blocks Current. Of two
            // concurrent refreshes, the last to finish wins.
            lock (Sync)
            {
                _current = diagnosis;
            }
            return diagnosis;
        }

        /// <summary>What the tail of the tunnel log says about a failed start.</summary>
        public static TunnelBlockReason Explain(string tunLogTail)
        {
            // Uses the last report, which may be null or older than the failure.
            return TunnelFailure.Classify(tunLogTail, Environment);
        }

        /// <summary>
        /// Keeps a finding for later starts when it is worth remembering and the environment it
        /// was made in was read completely; transient findings are not kept.
        /// </summary>
        public static void Remember(TunnelBlockReason reason)
        {
            // The report is read once, so the check and the evaluation below work on the same one.
            EnvironmentReport basis = Environment;
            if (!TunnelCapability.CanRemember(reason, basis))
            {
                return;
            }
            try
            {
                // The stamp and UTC time are saved with the reason so Remembered can reject the
                // finding after a file change or once its days run out.
                AppSettings.TunnelVerdict = TunnelCapabilityCache.Serialize(reason, Stamp(), DateTime.UtcNow);
                AppLog.Write("tunnel_verdict_saved reason=" + reason.ToString()
                    + " ttl_days=" + TunnelCapability.TtlDaysFor(reason).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_verdict_save_fail " + ex.GetType().Name);
            }
            TunnelDiagnosis diagnosis = TunnelCapability.Evaluate(basis, reason);
            lock (Sync)
            {
                _current = diagnosis;
            }
        }

        /// <summary>A failed driver install holds further attempts for this session.</summary>
        public static void NoteSessionFailure(TunnelBlockReason reason, string code)
        {
            // Note returns false when nothing new is held, and only then is logging skipped.
            if (!Block.Note(reason, code, System.Environment.TickCount))
            {
                return;
            }
            AppLog.Write("tun_session_block set reason=" + reason.ToString()
                + " code=" + (string.IsNullOrEmpty(code) ? "none" : code)
                + " count=" + Block.Count.ToString(CultureInfo.InvariantCulture));
        }

        private static EnvironmentReport ReusableEnvironment()
        {
            lock (Sync)
            {
                if (_environment == null || !_environment.Complete)
                {
                    return null;
                }
                // The unchecked difference survives the TickCount wrap. A negative age is treated
                // as too old to reuse.
                int age = unchecked(System.Environment.TickCount - _environmentTick);
                return age >= 0 && age < EnvironmentReuseMs ? _environment : null;
            }
        }

        private static EnvironmentReport Collect()
        {
            EnvironmentReport env = null;
            try
            {
                env = EnvironmentReport.Collect(AppDirectory());
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_env_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            // A failed collection keeps the previous report and its tick.
            if (env != null)
            {
                lock (Sync)
                {
                    _environment = env;
                    _environmentTick = System.Environment.TickCount;
                }
            }
            return env;
        }

        // The remembered finding, if it was made for these support files and has not run out.
        private static TunnelBlockReason Remembered()
        {
            string raw;
            try
            {
                raw = AppSettings.TunnelVerdict;
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_verdict_read_fail " + ex.GetType().Name);
                return TunnelBlockReason.None;
            }
            if (string.IsNullOrEmpty(raw))
            {
                return TunnelBlockReason.None;
            }
            // Parse gives null for text it cannot read.
            TunnelCapabilityCache cache = TunnelCapabilityCache.Parse(raw);
            if (cache != null && cache.IsFresh(Stamp(), DateTime.UtcNow, TunnelCapability.TtlDaysFor(cache.Reason)))
            {
                return cache.Reason;
            }
            AppLog.Write("tunnel_verdict_dropped " + (cache == null ? "unreadable" : "stale reason=" + cache.Reason.ToString()));
            // A stale or unreadable entry is cleared, so it is not parsed and logged again on
            // every refresh.
            Forget();
            return TunnelBlockReason.None;
        }

        private static TunnelBlockReason Forget()
        {
            try
            {
                AppSettings.TunnelVerdict = null;
            }
            catch (Exception ex)
            {
                AppLog.Write("tunnel_verdict_clear_fail " + ex.GetType().Name);
            }
            return TunnelBlockReason.None;
        }

        // The version and the tunnel files a finding was made for: a reinstall or an update
        // that replaces them makes the old finding void.
        private static string Stamp()
        {
            string dir = AppDirectory();
            // Example: "<version>|1024@<ticks>|-" when the driver file is absent.
            return AppSettings.AppVersion + "|" + FileStamp(Path.Combine(dir, TunFileName))
                + "|" + FileStamp(Path.Combine(dir, DriverFileName));
        }

        private static string FileStamp(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                if (!file.Exists)
                {
                    // A missing file ("-") and an unreadable one ("?") give different stamps.
                    return "-";
                }
                return file.Length.ToString(CultureInfo.InvariantCulture) + "@"
                    + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private static string AppDirectory()
        {
            try
            {
                // GetDirectoryName gives null for a root path; the empty string stands in.
                return Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
            }
            catch (Exception)
            {
                // Used only when ExecutablePath throws.
                return AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            }
        }
    }
}
