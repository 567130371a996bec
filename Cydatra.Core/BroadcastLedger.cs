/*
 * Records, for each announcement id, when its modal was last shown, and whether it is marked
 * never-again, banner-hidden or banner-reported. From those records it answers whether a modal or
 * banner is due now. NoteModalShown keeps shown ids in _shownOrder from least to most recently
 * shown, with their times in _shownAt. The other three lists go through Add, which rejects empty
 * or duplicate ids and drops the oldest id once a list passes MaxEntries. Restore clears
 * everything and then rebuilds through NoteModalShown and Add, so loaded data keeps the same caps
 * and duplicate rules.
 */
using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    // Памятка о том, что уже показано, — ровно столько, чтобы объявление появилось там,
    // где должно: один раз, а «показывать каждый запуск» — на каждый запуск. Каждый список
    // ограничен MaxEntries записями.
    public sealed class BroadcastLedger
    {
        public const int MaxEntries = 50;

        private readonly List<string> _shownOrder = new List<string>();
        /// <summary>
        /// _shownAt and _shownOrder always hold the same ids, and every removal from one is matched
        /// in the other; ToJson relies on this when it looks up _shownAt for each id in
        /// _shownOrder.
        /// </summary>
        private readonly Dictionary<string, DateTime> _shownAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly List<string> _neverAgain = new List<string>();
        private readonly List<string> _bannerHidden = new List<string>();
        private readonly List<string> _bannerReported = new List<string>();

        public bool IsEmpty
        {
            get
            {
                return _shownOrder.Count == 0 && _neverAgain.Count == 0
                    && _bannerHidden.Count == 0 && _bannerReported.Count == 0;
            }
        }
        public DateTime? ModalShownAt(string id)
        {
            DateTime at;
            return id != null && _shownAt.TryGetValue(id, out at) ? (DateTime?)at : null;
        }
        public bool IsNeverAgain(string id) { return _neverAgain.Contains(id); }
        public bool IsBannerHidden(string id) { return _bannerHidden.Contains(id); }
        public bool IsBannerReported(string id) { return _bannerReported.Contains(id); }
        public int ModalShownCount { get { return _shownOrder.Count; } }

        public void NoteModalShown(string id, DateTime at)
        {
            if (string.IsNullOrEmpty(id)) return;
            _shownOrder.Remove(id); // в конец — самый свежий не уйдёт первым
            _shownAt[id] = BroadcastText.AsUtc(at);
            _shownOrder.Add(id);
            // Eviction takes from the front, the least recently shown id. With 50 ids stored,
            // showing a 51st drops index 0 from both the list and the map.
            while (_shownOrder.Count > MaxEntries)
            {
                _shownAt.Remove(_shownOrder[0]);
                _shownOrder.RemoveAt(0);
            }
        }
        public bool MarkNeverAgain(string id) { return Add(_neverAgain, id); }
        public bool HideBanner(string id) { return Add(_bannerHidden, id); }
        public bool MarkBannerReported(string id) { return Add(_bannerReported, id); }
        // true, если запись изменилась.
        private static bool Add(List<string> set, string id)
        {
            // Returning false for null, empty or already present ids lets callers such as
            // BroadcastDesk.NoteModalClosed tell whether anything changed and needs saving.
            if (string.IsNullOrEmpty(id) || set.Contains(id)) return false;
            set.Add(id);
            while (set.Count > MaxEntries) set.RemoveAt(0); // самый старый
            return true;
        }

        // Должно ли модальное объявление появиться сейчас.
        public bool ModalDue(BroadcastNotice n, DateTime nowUtc)
        {
            // A non-modal, expired or never-again notice is never due, whatever its repeat rule.
            if (n == null || n.Display != BroadcastDisplay.Modal || n.ExpiredAt(nowUtc)
                || IsNeverAgain(n.Id)) return false;
            DateTime? shown = ModalShownAt(n.Id);
            switch (n.Repeat)
            {
                case BroadcastRepeat.EveryLaunch: return true;
                case BroadcastRepeat.Daily:
                    if (!shown.HasValue) return true;
                    // The span is negative when the stored time lies after now, so both directions
                    // are checked against the gap.
                    TimeSpan span = BroadcastText.AsUtc(nowUtc) - shown.Value;
                    // Меньше суток в любую сторону — рано; дальше — не важно насколько.
                    return span >= BroadcastLimits.DailyGap || span <= -BroadcastLimits.DailyGap;
                // Once and any other repeat value are due only while this id has no recorded show
                // time, which can return after the id is evicted by the cap.
                default: return !shown.HasValue;
            }
        }

        // Показывать ли плашку. Модальное объявление, уже показанное окном, плашкой не повторяется.
        public bool BannerDue(BroadcastNotice n, DateTime nowUtc)
        {
            // Checks _shownAt directly, so a modal that has been evicted from the ledger can
            // appear as a banner again.
            return n != null && !n.ExpiredAt(nowUtc) && !IsNeverAgain(n.Id)
                && !IsBannerHidden(n.Id)
                && (n.Display != BroadcastDisplay.Modal || !_shownAt.ContainsKey(n.Id));
        }

        public string ToJson()
        {
            Dictionary<string, object> map =
                new Dictionary<string, object>(StringComparer.Ordinal);
            if (_shownOrder.Count > 0)
            {
                Dictionary<string, object> shown =
                    new Dictionary<string, object>(StringComparer.Ordinal);
                // Only non-empty lists get keys, so an empty ledger serializes as an empty object.
                foreach (string id in _shownOrder) shown[id] = BroadcastText.Iso(_shownAt[id]);
                map["shown"] = shown;
            }
            if (_neverAgain.Count > 0) map["never"] = new List<object>(_neverAgain);
            if (_bannerHidden.Count > 0) map["hidden"] = new List<object>(_bannerHidden);
            if (_bannerReported.Count > 0) map["reported"] = new List<object>(_bannerReported);
            return Json.Serialize(map);
        }

        public void Restore(string raw)
        {
            _shownOrder.Clear();
            _shownAt.Clear();
            _neverAgain.Clear();
            _bannerHidden.Clear();
            _bannerReported.Clear();
            // Clearing first means null, empty or unparseable input leaves an empty ledger rather
            // than the previous state.
            if (string.IsNullOrEmpty(raw)) return;
            Dictionary<string, object> map;
            try { map = Json.Parse(raw) as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (map == null) return;
            object shown;
            Dictionary<string, object> times = map.TryGetValue("shown", out shown)
                ? shown as Dictionary<string, object> : null;
            if (times != null)
                foreach (KeyValuePair<string, object> kv in times)
                {
                    if (string.IsNullOrEmpty(kv.Key)) continue;
                    // Times that fail to parse are skipped; the rest go through NoteModalShown,
                    // which converts to UTC and applies the 50-id cap.
                    DateTime? at = BroadcastText.ParseUtc(kv.Value);
                    if (at.HasValue) NoteModalShown(kv.Key, at.Value);
                }
            Fill(_neverAgain, map, "never");
            Fill(_bannerHidden, map, "hidden");
            Fill(_bannerReported, map, "reported");
        }
        private static void Fill(List<string> set, Dictionary<string, object> map, string key)
        {
            object raw;
            // A missing key or a non-list value leaves the set empty; non-string or empty items
            // are dropped, and Add removes duplicates.
            List<object> list = map.TryGetValue(key, out raw) ? raw as List<object> : null;
            if (list == null) return;
            foreach (object id in list)
            {
                string s = id as string;
                if (!string.IsNullOrEmpty(s)) Add(set, s);
            }
        }
    }
}
