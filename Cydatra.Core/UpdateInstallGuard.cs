/*
 * Thread-safe single-slot record of the update install in progress, guarded by one lock. TryBegin
 * claims the slot, MarkWorking notes that installation has actually started, Touch refreshes the
 * timestamp during long work, and End releases it; the timestamp decides when a claim counts as
 * stale.
 */
using System;

namespace Cydatra.Core {
    /// <summary>
    /// Не даёт запустить вторую установку обновления, пока идёт первая.
    /// </summary>
    public sealed class UpdateInstallGuard {
        /// <summary>
        /// 600000 ms plus 2 minutes, i.e. 12 minutes since the last TryBegin, MarkWorking or Touch.
        /// </summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMilliseconds(600000) + TimeSpan.FromMinutes(2);

        private readonly object _sync = new object();
        private string _version;
        private DateTime _startedUtc;
        private bool _working;

        public string InFlightVersion {
            get {
                lock (_sync) {
                    return _version;
                }
            }
        }

        public bool InFlight {
            // Reads under the lock through InFlightVersion; a null version means no install is
            // claimed.
            get { return InFlightVersion != null; }
        }

        public DateTime StartedUtc {
            get {
                lock (_sync) {
                    return _startedUtc;
                }
            }
        }

        public bool Working {
            get {
                lock (_sync) {
                    return _version != null && _working;
                }
            }
        }

        public bool TryBegin(string version) {
            return TryBegin(version, DateTime.UtcNow);
        }

        /// <summary>
        /// Начать установку можно, если другой нет, она зависла дольше <see cref="StaleAfter"/>
        /// или ещё не начала работу, а новая версия старше.
        /// </summary>
        public bool TryBegin(string version, DateTime nowUtc) {
            lock (_sync) {
                if (_version != null) {
                    bool stale = nowUtc - _startedUtc >= StaleAfter;
                    // Only a claim not yet marked working can be replaced by a newer version;
                    // IsNewerSafe returns false for empty or unparseable versions, so those never
                    // supersede.
                    bool superseded = !_working && UpdateNoticePolicy.IsNewerSafe(_version, version);
                    if (!stale && !superseded) {
                        return false;
                    }
                }

                // A null version is stored as empty so the slot still reads as in flight.
                _version = version ?? string.Empty;
                _startedUtc = nowUtc;
                _working = false;
                return true;
            }
        }

        public void MarkWorking() {
            MarkWorking(DateTime.UtcNow);
        }

        public void MarkWorking(DateTime nowUtc) {
            lock (_sync) {
                if (_version != null) {
                    _working = true;
                    // Restarts the stale clock from the moment work begins.
                    _startedUtc = nowUtc;
                }
            }
        }

        public void Touch() {
            Touch(DateTime.UtcNow);
        }

        public void Touch(DateTime nowUtc) {
            lock (_sync) {
                if (_version != null) {
                    // Calling this regularly during a long install keeps the claim from going
                    // stale.
                    _startedUtc = nowUtc;
                }
            }
        }

        public void End() {
            lock (_sync) {
                _version = null;
                _working = false;
            }
        }

        public void End(string version) {
            lock (_sync) {
                if (_version == null) {
                    return;
                }

                // Releases only on a matching version, so End from a superseded install does not
                // clear the newer claim.
                if (string.Equals(_version, version ?? string.Empty, StringComparison.Ordinal)) {
                    _version = null;
                    _working = false;
                }
            }
        }
    }
}
