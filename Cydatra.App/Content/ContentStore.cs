using System;
using System.Collections.Generic;
using System.Threading;

namespace Cydatra.App.Content
{
    // Memory-first store for content documents.
    //
    // One background fetch per TTL window covers every slot the UI can show, so
    // banners, texts and the notification feed read as one cached envelope with
    // zero network dependency on the user's path. An error only extends the TTL;
    // it never drops what is already on screen.
    public sealed class ContentStore
    {
        /// <summary>
        /// The same string builds the cache bucket for both save and load, and it is the slot list
        /// sent on every fetch.
        /// </summary>
        public const string Slots = "phone,bell,legal_offer,legal_privacy,tg,device2,site,paywall";

        // Floor for the between-fetch interval, whatever the server asks for.
        public const int MinIntervalS = 300;

        private readonly object _sync = new object();
        private readonly ContentApi _api;
        private readonly bool _persist;
        // Locally issued notices, newest first. They travel faster than the
        // content schedule.
        private readonly List<ContentDoc> _local = new List<ContentDoc>();
        private ContentEnvelope _envelope;
        private string _etag;
        /// <summary>
        /// 21600 s is 6 hours. It is used only until an envelope or the cache supplies its own TTL.
        /// </summary>
        private int _ttlS = 21600;
        private int _rev;
        private long _fetchedAtMs;
        private int _failures;
        private bool _busy;

        public event EventHandler Changed;

        // persist=false keeps the warm copy in memory only: the first paint
        // after a launch waits for the network instead of reading the previous
        // session's documents back from disk.
        public ContentStore(ContentApi api) : this(api, true) { }

        public ContentStore(ContentApi api, bool persist)
        {
            _api = api;
            _persist = persist;
            if (_persist) LoadFromCache();
        }

        /// <summary>
        /// The envelope is replaced whole under the lock, never edited, so a caller keeps a
        /// consistent copy after the lock is released.
        /// </summary>
        public ContentEnvelope Envelope { get { lock (_sync) { return _envelope; } } }

        public ContentDoc Doc(string slot)
        {
            ContentEnvelope env = Envelope;
            return env == null ? null : env.Doc(slot);
        }

        // Local notices first, then the server feed: nothing sent from this
        // device can sit below older news in the list.
        public List<ContentDoc> Feed
        {
            get
            {
                ContentEnvelope env = Envelope;
                var all = new List<ContentDoc>();
                // Local notices are copied under the lock and the envelope is read separately.
                // Every call returns a new list that callers may change.
                lock (_sync) all.AddRange(_local);
                if (env != null && env.Feed != null) all.AddRange(env.Feed);
                return all;
            }
        }

        // A notice handled this session, shown before the server cadence
        // catches up. Same id replaces the earlier copy. Returns false for a
        // document without a usable id, which would otherwise pile up copies.
        public bool PutLocal(ContentDoc doc)
        {
            // Ids are compared ordinally. A replaced notice keeps its place in the list and is not
            // moved to the top.
            if (doc == null || string.IsNullOrEmpty(doc.Id)) return false;
            lock (_sync)
            {
                for (int i = 0; i < _local.Count; i++)
                {
                    if (string.Equals(_local[i].Id, doc.Id, StringComparison.Ordinal))
                    {
                        _local[i] = doc;
                        return true;
                    }
                }
                // Inserting at the front keeps local notices newest first.
                _local.Insert(0, doc);
                return true;
            }
        }

        public bool RemoveLocal(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_sync)
            {
                for (int i = 0; i < _local.Count; i++)
                {
                    if (string.Equals(_local[i].Id, id, StringComparison.Ordinal))
                    {
                        _local.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }
        }

        public int LocalCount { get { lock (_sync) return _local.Count; } }

        // Every mark key the current state could collide with, for pruning the
        // persisted hidden set.
        public List<string> LiveMarkKeys()
        {
            var keys = new List<string>();
            ContentEnvelope env;
            lock (_sync)
            {
                foreach (ContentDoc doc in _local)
                {
                    // Two keys are added per document. The list can hold duplicates when the same
                    // mark key appears in several places.
                    keys.Add(ContentMarks.ReadKey(doc.MarkKey));
                    keys.Add(ContentMarks.HiddenKey(doc.MarkKey));
                }
            }
            env = Envelope;
            if (env == null) return keys;
            if (env.Docs != null) foreach (KeyValuePair<string, ContentDoc> kv in env.Docs)
            {
                keys.Add(ContentMarks.ReadKey(kv.Value.MarkKey));
                keys.Add(ContentMarks.HiddenKey(kv.Value.MarkKey));
            }
            if (env.Feed != null) foreach (ContentDoc doc in env.Feed)
            {
                keys.Add(ContentMarks.ReadKey(doc.MarkKey));
                keys.Add(ContentMarks.HiddenKey(doc.MarkKey));
            }
            return keys;
        }

        // A broadcast carries its own marketing flag. Any other document counts
        // as promotional unless tone says it is a critical or high-severity
        // warning.
        public static bool IsPromotional(ContentDoc doc)
        {
            // A null document is never promotional. A broadcast's flag wins over its tone.
            if (doc != null && doc.Broadcast != null) return doc.Broadcast.Marketing;
            return doc != null
                && !string.Equals(doc.Tone, "critical", StringComparison.Ordinal)
                && !string.Equals(doc.Tone, "high", StringComparison.Ordinal);
        }

        public List<ContentDoc> VisibleFeed(ICollection<string> marks)
        {
            return VisibleFeed(marks, AppSettings.PromoNoticesEnabled);
        }

        // Feed as shown to the user: a dismissed notice stays gone, and
        // marketing falls away when its previews are switched off. Both are
        // display filters only; the stored document comes back with the switch.
        public List<ContentDoc> VisibleFeed(ICollection<string> marks, bool promoEnabled)
        {
            var visible = new List<ContentDoc>();
            foreach (ContentDoc doc in Feed)
            {
                // A hidden mark applies only to dismissible documents. A non-dismissible one stays
                // visible even if its hidden key is present.
                if (doc.Dismissible && marks != null && marks.Contains(ContentMarks.HiddenKey(doc.MarkKey))) continue;
                if (!promoEnabled && IsPromotional(doc)) continue;
                visible.Add(doc);
            }
            return visible;
        }

        public int UnreadCount(ICollection<string> marks)
        {
            int n = 0;
            // Only documents that pass the visibility filters are counted, so hidden or
            // switched-off promotional notices never add to the badge.
            foreach (ContentDoc doc in VisibleFeed(marks))
            {
                // Low-tone documents are still shown but never count as unread.
                if (string.Equals(doc.Tone, "low", StringComparison.Ordinal)) continue;
                if (marks == null || !marks.Contains(ContentMarks.ReadKey(doc.MarkKey))) n++;
            }
            return n;
        }

        public bool HasCriticalUnread(ICollection<string> marks)
        {
            foreach (ContentDoc doc in VisibleFeed(marks))
            {
                if (!string.Equals(doc.Tone, "critical", StringComparison.Ordinal)) continue;
                if (marks == null || !marks.Contains(ContentMarks.ReadKey(doc.MarkKey))) return true;
            }
            return false;
        }

        public bool IsStale()
        {
            lock (_sync)
            {
                return ContentCache.IsStale(_fetchedAtMs, ContentCache.NowMs(), EffectiveTtlLocked());
            }
        }

        // A revision other than the one held forces a refetch, whatever the TTL.
        public bool OnServerRevision(int rev, string bearerToken)
        {
            lock (_sync)
            {
                // The same revision returns false without a fetch. A different one forces past the
                // TTL, but not past a fetch already running.
                if (rev == _rev) return false;
            }
            return RefreshAsync(bearerToken, true);
        }

        public bool RefreshAsync(string bearerToken = null, bool force = false)
        {
            if (_api == null) return false;
            lock (_sync)
            {
                // Only one fetch at a time. A concurrent caller gets false and is not queued.
                if (_busy) return false;
                if (!force && !ContentCache.IsStale(_fetchedAtMs, ContentCache.NowMs(), EffectiveTtlLocked())) return false;
                // Set under the same lock as the checks, so two callers can never both start a
                // worker.
                _busy = true;
            }
            // The network call runs on a pool thread, so the caller never waits on it.
            ThreadPool.QueueUserWorkItem(delegate { Worker(bearerToken); });
            return true;
        }

        private void Worker(string bearerToken)
        {
            bool changed = false;
            try
            {
                string etag;
                // The ETag is read under the lock and the fetch runs outside it, so _sync is never
                // held across the network.
                lock (_sync) etag = _etag;
                ContentFetchResult result = _api.Fetch(Slots, etag, bearerToken);
                switch (result.Status)
                {
                    case ContentFetchStatus.Ok:
                        changed = Apply(result.Body, result.ETag);
                        break;
                    // A 304 keeps the current envelope, resets the backoff and restarts the TTL
                    // clock. The ETag is replaced only when the server sends one.
                    case ContentFetchStatus.NotModified:
                        lock (_sync)
                        {
                            _failures = 0;
                            _fetchedAtMs = ContentCache.NowMs();
                            if (!string.IsNullOrEmpty(result.ETag)) _etag = result.ETag;
                        }
                        TouchCache();
                        break;
                    default:
                        // Failures are capped at 8. EffectiveTtlLocked uses at most 6 doublings.
                        lock (_sync) _failures = _failures >= 8 ? 8 : _failures + 1;
                        AppLog.Write("content_fetch_fail " + (result.Error ?? "unknown"));
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("content_fetch_fail " + ex.GetType().Name + ": " + ex.Message);
                lock (_sync) _failures = _failures >= 8 ? 8 : _failures + 1;
            }
            finally
            {
                // Cleared in finally. If a worker threw past it, _busy would stay true and every
                // later refresh would return false.
                lock (_sync) _busy = false;
            }
            // Changed is raised on the pool thread, outside the lock. Handlers must marshal to the
            // UI themselves.
            if (changed)
            {
                EventHandler handler = Changed;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        // A malformed envelope keeps the last good copy and stays on the
        // earlier cadence, so one bad server build cannot reset the fetch loop
        // into a every-few-seconds retry.
        public bool Apply(string body, string etag)
        {
            ContentEnvelope env = ContentModel.ParseEnvelope(body);
            // A parse failure counts toward the backoff just like a network failure.
            if (env == null)
            {
                AppLog.Write("content_parse_fail");
                lock (_sync) _failures = _failures >= 8 ? 8 : _failures + 1;
                return false;
            }
            long now = ContentCache.NowMs();
            lock (_sync)
            {
                _failures = 0;
                _envelope = env;
                _etag = etag;
                _rev = env.Rev;
                // The server TTL is stored raw. ClampTtl and MinIntervalS apply only when it is
                // read.
                _ttlS = env.TtlS;
                _fetchedAtMs = now;
            }
            if (_persist)
            {
                // An envelope with neither docs nor feed deletes the cache instead of storing it,
                // so the next launch loads nothing.
                bool empty = (env.Docs == null || env.Docs.Count == 0)
                    && (env.Feed == null || env.Feed.Count == 0);
                if (empty) ContentCache.Delete();
                else ContentCache.Save(new ContentSnapshot
                {
                    Body = body,
                    ETag = etag,
                    Rev = env.Rev,
                    FetchedAtMs = now,
                    Bucket = ContentCache.BuildBucket(Slots)
                });
            }
            AppLog.Write("content_applied rev=" + env.Rev + " docs=" + (env.Docs == null ? 0 : env.Docs.Count)
                + " feed=" + (env.Feed == null ? 0 : env.Feed.Count));
            return true;
        }

        private void LoadFromCache()
        {
            ContentSnapshot snap;
            try
            {
                // Any load error is treated as having no cache.
                snap = ContentCache.Load(ContentCache.BuildBucket(Slots));
            }
            catch (Exception)
            {
                snap = null;
            }
            if (snap == null) return;
            ContentEnvelope env = ContentModel.ParseEnvelope(snap.Body);
            if (env == null)
            {
                // An unreadable snapshot is deleted so it is not parsed again on every launch.
                ContentCache.Delete();
                return;
            }
            lock (_sync)
            {
                _envelope = env;
                _etag = snap.ETag;
                // The revision comes from the snapshot field, not the parsed envelope.
                _rev = snap.Rev;
                _ttlS = env.TtlS;
                // The snapshot's own fetch time is kept, so an old cache starts stale and the
                // first RefreshAsync fetches.
                _fetchedAtMs = snap.FetchedAtMs;
            }
        }

        // A 304 only moves the clock; refresh the persisted timestamp so a
        // restarted client does not treat revalidated content as stale.
        // Non-persistent stores hold nothing on disk and have nothing to move.
        private void TouchCache()
        {
            if (!_persist) return;
            ContentSnapshot snap;
            try
            {
                snap = ContentCache.Load(ContentCache.BuildBucket(Slots));
            }
            catch (Exception)
            {
                return;
            }
            // With nothing on disk, for example after an empty envelope deleted it, there is
            // nothing to touch.
            if (snap == null) return;
            lock (_sync)
            {
                // The clock and ETag are copied under the lock and saved outside it.
                snap.FetchedAtMs = _fetchedAtMs;
                snap.ETag = _etag;
            }
            ContentCache.Save(snap);
        }

        /// <summary>
        /// Example: a clamped base of 600 s with 3 failures gives 600 × 8 = 4800 s. With 8 failures
        /// the shift stops at 6, giving 600 × 64 = 38400 s. A base of 21600 s with 3 failures gives
        /// 172800 s, which is capped at 86400 s.
        /// </summary>
        private int EffectiveTtlLocked()
        {
            int baseTtl = ContentModel.ClampTtl(_ttlS);
            if (_failures <= 0) return baseTtl < MinIntervalS ? MinIntervalS : baseTtl;
            // Computed in long so base × 64 cannot overflow int before the cap.
            long scaled = (long)baseTtl * (1L << (_failures > 6 ? 6 : _failures));
            if (scaled > 86400L) scaled = 86400L;
            return scaled < MinIntervalS ? MinIntervalS : (int)scaled;
        }
    }
}
