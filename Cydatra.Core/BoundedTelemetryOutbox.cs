/*
 * Keeps a size-capped, crash-tolerant on-disk queue of telemetry events in one directory.
 * state.json holds the owner, generation tokens, pause time and drop counters, and up to 32
 * segment-NN.jsonl files hold one encoded event per line. Configure must succeed first: it takes
 * an exclusive writer.lock lease, reconciles persisted state with the requested consent and debug
 * settings, and reloads segments into the in-memory list. Append, Load, Acknowledge and Discard
 * then work against that list, appending to or rewriting segment files and evicting whole segments
 * by class when limits are hit. Public operations serialize on one lock, and lost events are
 * tallied into counters that are persisted back to state.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Cydatra.Core {
    public sealed class BoundedTelemetryOutbox : ITelemetryOutbox, IDisposable {
        /// <summary>
        /// Whole-directory budget checked through Measure before every write, covering state, temp
        /// and segment files alike.
        /// </summary>
        public const int MaxBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Cap on the summed Bytes of all held records; the per-class caps used in Append and
        /// Reload (2 MiB critical, 4 MiB standard) add up to this.
        /// </summary>
        public const int MaxPayloadBytes = 6 * 1024 * 1024;
        /// <summary>
        /// A segment file never grows past this: Append moves on to another segment, and Rewrite
        /// refuses to produce a larger file.
        /// </summary>
        public const int MaxSegmentBytes = 256 * 1024;
        /// <summary>
        /// Cap on one encoded line including its newline; Decode also rejects lines whose character
        /// count exceeds it.
        /// </summary>
        public const int MaxRecordBytes = 32 * 1024;
        public const int MaxSegments = 32;
        /// <summary>
        /// Total held records; the per-class limits are 1000 critical and 4000 standard.
        /// </summary>
        public const int MaxRecords = 5000;
        private const int MaxMetadataBytes = 4 * 1024;
        /// <summary>
        /// No BOM is written, and throwOnInvalidBytes is set, so invalid UTF-8 in a file surfaces
        /// as DecoderFallbackException, which Configure and Reload treat as corruption.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly string _directory;
        private readonly Func<DateTime> _now;
        private readonly object _gate = new object();
        /// <summary>
        /// In-memory mirror of the segment contents; each entry's Segment says which file holds its
        /// line.
        /// </summary>
        private readonly List<TelemetryStoredEvent> _records = new List<TelemetryStoredEvent>();
        private readonly TelemetryDropCounters _dropCounts = new TelemetryDropCounters();
        /// <summary>
        /// Held open with FileShare.None for the life of the instance, so a second writer cannot
        /// open the same lock file.
        /// </summary>
        private FileStream _lease;
        private string _owner;
        private string _generation;
        private string _debugGeneration;
        private string _debugEpoch;
        private string _consentEpoch;
        private bool _enabled;
        private bool _debugAllowed;
        private bool _configured;
        /// <summary>
        /// Set when a segment could not be read or rewritten; Load and Append run a full Reload
        /// when they see it.
        /// </summary>
        private bool _reload;
        private DateTime _pause;
        /// <summary>
        /// Saturating total of lost events, kept apart from the per-reason counters because it
        /// survives their clearing in Configure.
        /// </summary>
        private long _dropped;

        public BoundedTelemetryOutbox(string directory)
            : this(directory, () => DateTime.UtcNow) {}

        internal BoundedTelemetryOutbox(string directory, Func<DateTime> now) {
            _directory = Path.GetFullPath(directory ?? throw new ArgumentNullException(nameof(directory)));
            _now = now ?? throw new ArgumentNullException(nameof(now));
        }

        public DateTime PauseUntilUtc { get { lock (_gate) return _pause; } }
        public long Dropped { get { lock (_gate) return _dropped; } }
        public TelemetryDropCounters DropCounts { get { lock (_gate) return _dropCounts.Copy(); } }
        /// <summary>
        /// Any failure while measuring reports the full budget, the same value Measure uses for
        /// suspicious directory contents.
        /// </summary>
        public long OccupiedBytes { get { lock (_gate) { try { return Measure(); } catch { return MaxBytes; } } } }

        /// <summary>
        /// Refuses the directory if it or any ancestor is a reparse point, then opens the lock file
        /// once; later calls only repeat the checks.
        /// </summary>
        private void EnsureLease() {
            for (var d = new DirectoryInfo(_directory); d != null; d = d.Parent) {
                if (!IsSafeFile(d.FullName)) throw new IOException("diagnostic path is a reparse point");
            }
            Directory.CreateDirectory(_directory);
            if (!IsSafeFile(Path.Combine(_directory, "writer.lock"))) throw new IOException("diagnostic lease is a reparse point");
            if (_lease == null)
                _lease = new FileStream(Path.Combine(_directory, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Indexes 0 to 31 map to segment-00.jsonl through segment-31.jsonl; D2 keeps the names
        /// fixed-width.
        /// </summary>
        private string SegmentPath(int index) { return Path.Combine(_directory, "segment-" + index.ToString("D2", CultureInfo.InvariantCulture) + ".jsonl"); }

        /// <summary>
        /// The buffer has one spare byte past the limit, so a file that grew after the length check
        /// fills it and is rejected instead of being cut short.
        /// </summary>
        private static string ReadUtf8(string path, int limit) {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (fs.Length > limit) throw new IOException("diagnostic file too large");
                var bytes = new byte[limit + 1];
                int total = 0, count;
                while (total < bytes.Length && (count = fs.Read(bytes, total, bytes.Length - total)) > 0) total += count;
                if (total > limit) throw new IOException("diagnostic file grew beyond limit");
                return Utf8.GetString(bytes, 0, total);
            }
        }

        /// <summary>
        /// A path that does not exist counts as safe, so callers can check before creating a file;
        /// other attribute errors propagate to the caller.
        /// </summary>
        private static bool IsSafeFile(string path) {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
        }

        /// <summary>
        /// Sums the file sizes in the directory. More than 100 entries, or any subdirectory or
        /// reparse point, reports MaxBytes, which makes every later budget check with a non-empty
        /// write fail.
        /// </summary>
        private long Measure() {
            long total = 0; int count = 0;
            foreach (var item in new DirectoryInfo(_directory).EnumerateFileSystemInfos()) {
                if (++count > 100 || (item.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return MaxBytes;
                total += ((FileInfo)item).Length;
            }
            return total;
        }

        /// <summary>
        /// Returns true only after state.json has been written and the segments reloaded; a thrown
        /// failure leaves the outbox unconfigured, so Append and Load refuse work.
        /// </summary>
        public bool Configure(string ownerScope, bool enabled, bool debugAllowed, bool invalidate,
            string debugEpoch = null, string consentEpoch = null) {
            lock (_gate) {
                try {
                    EnsureLease();
                    var statePath = Path.Combine(_directory, "state.json");
                    Dictionary<string, object> state = null;
                    if (File.Exists(statePath)) {
                        // An unsafe or oversized state file blocks configuration, whereas
                        // unreadable contents only force fresh generations.
                        if (!IsSafeFile(statePath) || new FileInfo(statePath).Length > MaxMetadataBytes) return false;
                        try {
                            var text = ReadUtf8(statePath, MaxMetadataBytes);
                            if (TelemetryClient.BoundedJson(text)) state = Json.ParseObject(text);
                            else invalidate = true;
                        } catch (FormatException) { invalidate = true; }
                        catch (DecoderFallbackException) { invalidate = true; }
                    }
                    long previousDropped;
                    // Drop totals only ratchet upward: the larger of the persisted and in-memory
                    // values wins, so a restart does not lose earlier counts.
                    if (state != null && long.TryParse(Json.GetString(state, "dropped"), NumberStyles.None, CultureInfo.InvariantCulture, out previousDropped) && previousDropped > _dropped)
                        _dropped = previousDropped;
                    _dropCounts.LoadMax(state);
                    _dropped = Math.Max(_dropped, _dropCounts.Total);
                    var owner = TelemetryStoredEvent.Scope(ownerScope);
                    // Stored state carries over only for the same owner scope and consent epoch,
                    // with telemetry enabled both before and now; a null epoch matches an empty
                    // one.
                    bool same = state != null && Json.GetInt(state, "schema", 0) == 1 && Json.GetString(state, "owner") == owner && Json.GetBool(state, "enabled", false) && enabled && (Json.GetString(state, "consent_epoch") ?? "") == (consentEpoch ?? "");
                    _consentEpoch = consentEpoch;
                    // A new generation makes every existing record fail AllowedByPolicy, so the
                    // Reload below drops them without counting them as loss.
                    var generation = same && !invalidate ? Json.GetString(state, "generation") : Guid.NewGuid().ToString("N");
                    // The debug generation is reused only when the debug flag and debug epoch also
                    // match; a state without a debug key reads as true. Rotating it retires stored
                    // non-manual app_log records.
                    var debugGeneration = same && !invalidate && Json.GetBool(state, "debug", true) == debugAllowed && (Json.GetString(state, "debug_epoch") ?? "") == (debugEpoch ?? "") ? Json.GetString(state, "debug_generation") : Guid.NewGuid().ToString("N");
                    // True exactly when the stored debug generation was kept; otherwise the
                    // per-reason counters restart and Reload does not tally losses, though
                    // _dropped keeps its value.
                    bool preserveLoss = same && !invalidate && Json.GetString(state, "debug_generation") == debugGeneration;
                    if (!preserveLoss) _dropCounts.Clear();
                    // Both epochs are stored in fields before WriteState, which serializes them
                    // from there.
                    _debugEpoch = debugEpoch;
                    if (string.IsNullOrEmpty(generation) || string.IsNullOrEmpty(debugGeneration)) { _configured = false; return false; }
                    DateTime pause = DateTime.MinValue;
                    // A pause survives only for the same owner and consent, even when generations
                    // were rotated; a failed parse leaves DateTime.MinValue, meaning not paused.
                    if (same) DateTime.TryParse(Json.GetString(state, "pause"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out pause);
                    // Example: a stored pause a week ahead is cut to one day after now.
                    if (pause > _now().AddDays(1)) pause = _now().AddDays(1);
                    // Fields are assigned only after the state file was written, so memory never
                    // runs ahead of disk.
                    if (!WriteState(owner, generation, debugGeneration, enabled, debugAllowed, pause)) { _configured = false; return false; }
                    _owner = owner; _generation = generation; _debugGeneration = debugGeneration;
                    _enabled = enabled; _debugAllowed = debugAllowed; _pause = pause; _configured = true;
                    // Reload runs after the fields are set because AllowedByPolicy reads them.
                    Reload(preserveLoss);
                    return true;
                } catch (Exception) { _configured = false; return false; }
            }
        }

        /// <summary>
        /// Serializes all persisted settings and counters as one JSON object; a result over 4 KiB
        /// or a failed write returns false and leaves the old file in place.
        /// </summary>
        private bool WriteState(string owner, string generation, string debugGeneration, bool enabled, bool debugAllowed, DateTime pause) {
            var json = "{\"schema\":1,\"owner\":" + Json.Quote(owner) + ",\"generation\":" + Json.Quote(generation) +
                ",\"debug_generation\":" + Json.Quote(debugGeneration) + ",\"enabled\":" + (enabled ? "true" : "false") +
                ",\"debug\":" + (debugAllowed ? "true" : "false") + ",\"pause\":" + Json.Quote(pause.ToString("O")) + ",\"dropped\":" + Json.Quote(_dropped.ToString(CultureInfo.InvariantCulture)) +
                ",\"drop_counts\":" + _dropCounts.ToJson() + ",\"debug_epoch\":" + Json.Quote(_debugEpoch) + ",\"consent_epoch\":" + Json.Quote(_consentEpoch) + "}";
            var bytes = Utf8.GetBytes(json);
            return bytes.Length <= MaxMetadataBytes && AtomicWrite(Path.Combine(_directory, "state.json"), bytes);
        }

        /// <summary>
        /// The in-memory pause changes only if the state file write succeeds; the deadline is
        /// clamped to one day ahead, as in Configure.
        /// </summary>
        public bool SavePause(DateTime untilUtc) {
            lock (_gate) {
                try {
                    if (!_configured) return false;
                    var clamped = untilUtc > _now().AddDays(1) ? _now().AddDays(1) : untilUtc;
                    if (!WriteState(_owner, _generation, _debugGeneration, _enabled, _debugAllowed, clamped)) return false;
                    _pause = clamped; return true;
                } catch { return false; }
            }
        }

        /// <summary>
        /// Writes a .tmp sibling, flushes it to disk, then swaps it in, so a crash leaves either
        /// the old or the new file whole. The budget check counts current files including the one
        /// being replaced, so a replace needs room for both copies.
        /// </summary>
        private bool AtomicWrite(string path, byte[] bytes) {
            var temp = path + ".tmp";
            if (!IsSafeFile(path) || !IsSafeFile(temp)) return false;
            // A leftover temp file from an interrupted write is removed first, because CreateNew
            // below fails if it exists.
            if (File.Exists(temp)) File.Delete(temp);
            if (Measure() + bytes.Length > MaxBytes) return false;
            using (var tempStream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                tempStream.Write(bytes, 0, bytes.Length); tempStream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            return true;
        }

        /// <summary>
        /// Enabled, owner and generation must match; app_log events also need either the manual
        /// flag or debug permission with the current debug generation.
        /// </summary>
        private bool AllowedByPolicy(TelemetryStoredEvent record) {
            return _enabled && record.Owner == _owner && record.Generation == _generation &&
                (record.Event.Type != "app_log" ||
                 record.Event.Manual ||
                 (_debugAllowed && record.DebugGeneration == _debugGeneration));
        }

        /// <summary>
        /// Adds the age window of 7 days old up to 1 day ahead; Load uses this to spot records that
        /// aged out since the last Reload.
        /// </summary>
        private bool Valid(TelemetryStoredEvent record) { var now = _now(); return AllowedByPolicy(record) && record.CreatedUtc >= now.AddDays(-7) && record.CreatedUtc <= now.AddDays(1); }

        private void AddDrops(TelemetryDropCounters counts) {
            _dropped = TelemetryDropCounters.SaturatingAdd(_dropped, counts.Total);
            _dropCounts.Merge(counts);
        }

        /// <summary>
        /// Counts a rejected record at most once, guarded by its RejectionCounted flag, never
        /// counts drop summaries, persists the counters, and always returns false so Append can
        /// return its result directly.
        /// </summary>
        private bool Reject(TelemetryStoredEvent record, TelemetryDropReason reason, TelemetryDropClass eventClass) {
            if (!record.RejectionCounted) {
                record.RejectionCounted = true;
                if (record.IsDropSummary) return false;
                var counts = new TelemetryDropCounters();
                counts.Add(reason, eventClass);
                AddDrops(counts);
                WriteState(_owner, _generation, _debugGeneration, _enabled, _debugAllowed, _pause);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds _records from every segment file, dropping lines that are corrupt, outside
        /// policy, expired, dated too far ahead, duplicated or over the per-class caps, and
        /// rewriting any segment that lost lines. Losses reach the counters only when countLoss is
        /// set and that rewrite succeeded.
        /// </summary>
        private void Reload(bool countLoss = true) {
            _records.Clear(); var ids = new HashSet<string>(StringComparer.Ordinal); int standardBytes = 0, criticalBytes = 0, standardCount = 0, criticalCount = 0;
            for (int index = 0; index < MaxSegments; index++) {
                string path = SegmentPath(index);
                if (!File.Exists(path)) continue;
                try {
                    // Unsafe or oversized segments are skipped: neither loaded, deleted nor
                    // counted.
                    if (!IsSafeFile(path) || new FileInfo(path).Length > MaxSegmentBytes) continue;
                    string text = ReadUtf8(path, MaxSegmentBytes); var kept = new List<TelemetryStoredEvent>(); bool rewrite = false;
                    var lost = new TelemetryDropCounters();
                    // A missing final newline marks a torn last write; that partial line counts as
                    // one corrupt event and is dropped by the rewrite.
                    if (text.Length > 0 && text[text.Length - 1] != '\n') { rewrite = true; lost.Add(TelemetryDropReason.Corrupt, TelemetryDropClass.Unknown); }
                    var lines = text.Split('\n');
                    // The last split element is whatever follows the final newline, so it is never
                    // decoded. Example: "a\nb\n" splits into a, b and an empty string, and only a
                    // and b are read.
                    for (int i = 0; i < lines.Length - 1; i++) {
                        try {
                            var item = Decode(lines[i], index);
                            if (item == null) { rewrite = true; lost.Add(TelemetryDropReason.Corrupt, TelemetryDropClass.Unknown); continue; }
                            // Records from another owner or generation are removed without being
                            // counted as loss.
                            if (!AllowedByPolicy(item)) { rewrite = true; continue; }
                            var eventClass = item.Critical ? TelemetryDropClass.Critical : TelemetryDropClass.Standard;
                            TelemetryDropReason? remove = null;
                            // Checks run in order, so an expired duplicate counts as Expired.
                            // Duplicate ids are matched across all segments read so far, keeping
                            // the copy in the lower-numbered segment.
                            if (item.CreatedUtc < _now().AddDays(-7)) remove = TelemetryDropReason.Expired;
                            else if (item.CreatedUtc > _now().AddDays(1)) remove = TelemetryDropReason.Invalid;
                            else if (!ids.Add(item.Id)) remove = TelemetryDropReason.Corrupt;
                            else if (item.Critical ? (criticalCount >= 1000 || criticalBytes + item.Bytes > 2 * 1024 * 1024)
                                : (standardCount >= 4000 || standardBytes + item.Bytes > 4 * 1024 * 1024)) remove = TelemetryDropReason.Capacity;
                            if (remove == null) {
                                kept.Add(item);
                                if (item.Critical) { criticalBytes += item.Bytes; criticalCount++; }
                                else { standardBytes += item.Bytes; standardCount++; }
                            }
                            else { rewrite = true; if (!item.IsDropSummary) lost.Add(remove.Value, eventClass); }
                        } catch (Exception) { rewrite = true; lost.Add(TelemetryDropReason.Corrupt, TelemetryDropClass.Unknown); }
                    }
                    if (rewrite) {
                        // If the rewrite fails, the kept records still load, but _reload makes the
                        // next Load or Append try again, and the losses stay uncounted until then.
                        if (Rewrite(index, kept)) { if (countLoss) AddDrops(lost); }
                        else _reload = true;
                    }
                    _records.AddRange(kept);
                } catch (IOException) {
                    _reload = true;
                } catch (UnauthorizedAccessException) {
                    _reload = true;
                } catch (DecoderFallbackException) {
                    try {
                        if (Rewrite(index, new List<TelemetryStoredEvent>())) {
                            if (countLoss) {
                                var invalidEncoding = new TelemetryDropCounters();
                                invalidEncoding.Add(TelemetryDropReason.Corrupt, TelemetryDropClass.Unknown);
                                AddDrops(invalidEncoding);
                            }
                        } else {
                            _reload = true;
                        }
                    } catch (IOException) {
                        _reload = true;
                    } catch (UnauthorizedAccessException) {
                        _reload = true;
                    }
                }
            }
            // Ordering by creation time lets Append treat the first record of a class as the
            // oldest one to evict.
            _records.Sort((a, b) => a.CreatedUtc.CompareTo(b.CreatedUtc));
            // Persists counters updated during the scan; the write result is not checked.
            WriteState(_owner, _generation, _debugGeneration, _enabled, _debugAllowed, _pause);
        }

        /// <summary>
        /// Returns a copy of the held records, or an empty list when unconfigured or disabled. A
        /// full Reload runs first if a retry is pending or any record has drifted out of policy or
        /// the age window.
        /// </summary>
        public IList<TelemetryStoredEvent> Load() { lock (_gate) { if (!_configured || !_enabled) return new List<TelemetryStoredEvent>(); if (_reload || _records.Any(record => !Valid(record))) { _reload = false; Reload(true); } return new List<TelemetryStoredEvent>(_records); } }

        /// <summary>
        /// Returns true also when a record with the same id is already held, so retries are
        /// idempotent. New events are sanitized, header-filtered and stamped with the current
        /// generations, then older same-class segments are evicted until every limit leaves room.
        /// </summary>
        public bool Append(TelemetryStoredEvent record) { lock (_gate) { try {
            if (!_configured || !_enabled || record == null || record.Owner != _owner) return false;
            if (record.RejectionCounted) return false;
            // The drop class is taken from the event before sanitizing, so a rejection is counted
            // under the original class.
            var eventClass = TelemetryClient.DropClass(record.Event);
            record.Event = TelemetryClient.Sanitize(record.Event);
            if (record.Event == null) return Reject(record, TelemetryDropReason.Invalid, eventClass);
            record.Headers = TelemetryClient.SafeHeaders(record.Headers ?? new Dictionary<string, string>());
            // App_log events without debug permission or the manual flag are refused quietly, with
            // no drop count, matching AllowedByPolicy.
            if (record.Event.Type == "app_log" && !_debugAllowed && !record.Event.Manual) return false; if (_reload) { _reload = false; Reload(true); }
            if (_records.Any(item => item.Id == record.Id)) return true;
            record.Generation = _generation;
            record.DebugGeneration = _debugGeneration;
            var data = Utf8.GetBytes(Encode(record) + "\n"); if (data.Length > MaxRecordBytes) return Reject(record, TelemetryDropReason.Capacity, eventClass);
            // Bytes includes the newline, the same size Decode computes on reload.
            record.Bytes = data.Length;
            int eventLimit = record.Critical ? 1000 : 4000;
            int byteLimit = record.Critical ? 2 * 1024 * 1024 : 4 * 1024 * 1024;
            // Eviction repeats until the total count, total bytes, class count and class bytes all
            // leave room. Each step removes every record of the new event's class from the segment
            // holding the oldest such record; with no same-class record to evict, the event is
            // refused.
            while (_records.Count >= MaxRecords || _records.Sum(item => item.Bytes) + data.Length > MaxPayloadBytes || _records.Count(item => item.Critical == record.Critical) >= eventLimit || _records.Where(item => item.Critical == record.Critical).Sum(item => item.Bytes) + data.Length > byteLimit) {
                var victim = _records.FirstOrDefault(item => item.Critical == record.Critical);
                if (victim == null || !EvictSegment(victim.Segment, record.Critical)) return false;
            }
            // Takes the first segment holding no record of the other class and with room, so
            // appended segments stay single-class and evicting a segment takes out one class.
            for (int index = 0; index < MaxSegments; index++) {
                string path = SegmentPath(index);
                if (!IsSafeFile(path) || _records.Any(item => item.Segment == index && item.Critical != record.Critical)) continue;
                if ((File.Exists(path) ? new FileInfo(path).Length : 0) + data.Length > MaxSegmentBytes) continue;
                // A full directory budget here refuses the event rather than evicting.
                if (Measure() + data.Length > MaxBytes) return false;
                // The record joins the list only after its bytes are written and flushed to disk.
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
                record.Segment = index; _records.Add(record); return true;
            }
            // Every segment is full or holds the other class, so one is freed and the append
            // retried. A critical event may evict either class but prefers standard, oldest first;
            // a standard event may only evict standard records. Example: with all 32 segments
            // holding critical records, a standard event finds nothing to evict and is refused.
            var evict = _records.Where(item => record.Critical || !item.Critical).OrderBy(item => item.Critical).ThenBy(item => item.CreatedUtc).FirstOrDefault();
            // The recursive call re-enters the lock already held, which Monitor allows.
            return evict != null && EvictSegment(evict.Segment, evict.Critical) && Append(record);
        } catch (Exception) { _reload = true; return false; } } }
        /// <summary>
        /// Removes one class's records from a segment, keeping the other class's lines, and counts
        /// the removed ones, drop summaries excluded, as capacity losses. Memory changes only after
        /// the file rewrite succeeds.
        /// </summary>
        private bool EvictSegment(int index, bool critical) {
            var keep = _records.Where(record => record.Segment == index && record.Critical != critical).ToList();
            if (!Rewrite(index, keep)) return false;
            var counts = new TelemetryDropCounters();
            counts.Add(TelemetryDropReason.Capacity, critical ? TelemetryDropClass.Critical : TelemetryDropClass.Standard,
                _records.Count(record => record.Segment == index && record.Critical == critical && !record.IsDropSummary));
            AddDrops(counts);
            _records.RemoveAll(record => record.Segment == index && record.Critical == critical); WriteState(_owner, _generation, _debugGeneration, _enabled, _debugAllowed, _pause); return true;
        }
        /// <summary>
        /// Acknowledge removes delivered events with no loss counted; Discard counts them under the
        /// given reason.
        /// </summary>
        public bool Acknowledge(IList<string> ids) { return Remove(ids, null); }
        public bool Discard(IList<string> ids, TelemetryDropReason reason) { return Remove(ids, reason); }
        /// <summary>
        /// Rewrites each segment holding any requested id, once per segment; ids not held are
        /// ignored. A segment whose rewrite fails keeps its records in memory and on disk and makes
        /// the result false, while the other segments are still processed.
        /// </summary>
        private bool Remove(IList<string> ids, TelemetryDropReason? reason) { lock (_gate) {
            var wanted = new HashSet<string>(ids, StringComparer.Ordinal); bool ok = true;
            foreach (int segment in _records.Where(record => wanted.Contains(record.Id)).Select(record => record.Segment).Distinct().ToList()) {
                var keep = _records.Where(record => record.Segment == segment && !wanted.Contains(record.Id)).ToList();
                try {
                    if (!Rewrite(segment, keep)) { ok = false; continue; }
                    if (reason != null) {
                        var counts = new TelemetryDropCounters();
                        foreach (var item in _records.Where(record => record.Segment == segment && wanted.Contains(record.Id) && !record.IsDropSummary))
                            counts.Add(reason.Value, item.Critical ? TelemetryDropClass.Critical : TelemetryDropClass.Standard);
                        AddDrops(counts);
                    }
                    _records.RemoveAll(record => record.Segment == segment && wanted.Contains(record.Id));
                    // The state file is rewritten only when counters changed.
                    if (reason != null) WriteState(_owner, _generation, _debugGeneration, _enabled, _debugAllowed, _pause);
                } catch (Exception) { ok = false; }
            }
            return ok;
        } }
        /// <summary>
        /// Writes one record per line with a trailing newline, the form Reload expects; an empty
        /// list deletes the file instead.
        /// </summary>
        private bool Rewrite(int index, IList<TelemetryStoredEvent> records) {
            string path = SegmentPath(index); if (!IsSafeFile(path)) return false;
            if (records.Count == 0) { if (File.Exists(path)) File.Delete(path); return true; }
            var bytes = Utf8.GetBytes(string.Join("\n", records.Select(Encode)) + "\n");
            return bytes.Length <= MaxSegmentBytes && AtomicWrite(path, bytes);
        }
        /// <summary>
        /// Produces a single-line JSON object; manual appears only when true, and Decode reads its
        /// absence as false.
        /// </summary>
        private static string Encode(TelemetryStoredEvent record) {
            string headers = string.Join(",", record.Headers.Select(pair => Json.Quote(pair.Key) + ":" + Json.Quote(pair.Value)));
            return "{\"schema\":1,\"id\":" + Json.Quote(record.Id) + ",\"owner\":" + Json.Quote(record.Owner) + ",\"generation\":" + Json.Quote(record.Generation) +
                ",\"debug_generation\":" + Json.Quote(record.DebugGeneration) + ",\"created\":" +
                Json.Quote(record.CreatedUtc.ToString("O")) + ",\"drop_summary\":" + (record.IsDropSummary ? "true" : "false") + ((record.Event != null && record.Event.Manual) ? ",\"manual\":true" : string.Empty) + ",\"headers\":{" + headers + "},\"event\":" + TelemetryClient.SerializeEvent(record.Event) + "}";
        }
        /// <summary>
        /// Returns null for a wrong schema, an id not in 32-digit GUID N form, an unparsable
        /// creation time, missing event or headers, or more than 8 headers. Headers that fail
        /// SafeHeader are dropped instead of rejecting the line.
        /// </summary>
        private static TelemetryStoredEvent Decode(string line, int index) {
            if (line.Length == 0 || line.Length > MaxRecordBytes || !TelemetryClient.BoundedJson(line)) return null; var root = Json.ParseObject(line);
            if (Json.GetInt(root, "schema", 0) != 1) return null;
            Guid id; DateTime created;
            if (!Guid.TryParseExact(Json.GetString(root, "id"), "N", out id) || !DateTime.TryParse(Json.GetString(root, "created"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created)) return null;
            if (!root.TryGetValue("event", out object eventValue) || !root.TryGetValue("headers", out object headerValue)) return null;
            var telemetry = TelemetryClient.ParseStoredEvent(eventValue as Dictionary<string, object>);
            var persistedHeaders = headerValue as Dictionary<string, object>;
            if (telemetry == null || persistedHeaders == null || persistedHeaders.Count > 8) return null;
            telemetry.Manual = Json.GetBool(root, "manual", false);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in persistedHeaders) if (TelemetryClient.SafeHeader(pair.Key, pair.Value as string)) headers[pair.Key] = (string)pair.Value;
            // Bytes adds one for the stripped newline so sizes match Append; the id is reformatted
            // in N form and the time converted to UTC.
            return new TelemetryStoredEvent { Id = id.ToString("N"), Owner = Json.GetString(root, "owner"), Generation = Json.GetString(root, "generation"), DebugGeneration = Json.GetString(root, "debug_generation"), CreatedUtc = created.ToUniversalTime(), Event = telemetry, Headers = headers, Segment = index, Bytes = Utf8.GetByteCount(line) + 1, IsDropSummary = Json.GetBool(root, "drop_summary", false) };
        }
        /// <summary>
        /// Releases the writer lease and forgets held records; Append and Load refuse work until
        /// Configure runs again and reacquires the lease.
        /// </summary>
        public void Dispose() { lock (_gate) { if (_lease != null) _lease.Dispose(); _lease = null; _configured = false; _records.Clear(); } }
    }
}
