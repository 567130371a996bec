using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    // Сохранённое объявление — вместе с тем, когда оно получено и чьё оно.
    public sealed class StoredBroadcast
    {
        public StoredBroadcast(BroadcastNotice notice, DateTime receivedAtUtc, string owner)
        {
            Notice = notice;
            // Normalised here, so every stored receipt time compares as UTC.
            ReceivedAtUtc = BroadcastText.AsUtc(receivedAtUtc);
            Owner = owner;
        }

        public BroadcastNotice Notice { get; private set; }
        public DateTime ReceivedAtUtc { get; private set; }
        public string Owner { get; private set; }

        // Срок объявления, а без него — KeepWithoutUntil от получения.
        public DateTime KeepUntilUtc
        {
            get
            {
                if (Notice.UntilUtc.HasValue) return Notice.UntilUtc.Value;
                // Adding to a time near DateTime.MaxValue would throw, so the keep time saturates
                // at MaxValue.
                return ReceivedAtUtc > DateTime.MaxValue - BroadcastLimits.KeepWithoutUntil
                    ? DateTime.MaxValue : ReceivedAtUtc + BroadcastLimits.KeepWithoutUntil;
            }
        }
        public bool GoneAt(DateTime nowUtc)
        {
            return BroadcastText.AsUtc(nowUtc) >= KeepUntilUtc;
        }
        // Дата создания, а без неё — дата получения.
        internal DateTime Age
        {
            // Trim removes the entry with the smallest Age first.
            get { return Notice.CreatedAtUtc ?? ReceivedAtUtc; }
        }
        internal StoredBroadcast OwnedBy(string who)
        {
            // Properties are private-set, so the owner changes through a new copy.
            return new StoredBroadcast(Notice, ReceivedAtUtc, who);
        }
    }

    // Объявления, прочитанные из снимка, — вместе с тем, когда и чьи они.
    //
    // У объявлений бывает срок; запись без срока пропадает через KeepWithoutUntil после получения.
    //
    // Объявление может принадлежать аккаунту (Owner). Seal убирает записи без владельца и, если
    // остались чужие, запечатывает хранилище: пока оно запечатано, записи с владельцем не видны.
    // Adopt отдаёт хранилище владельцу: чужие записи удаляются, записи без владельца переходят
    // ему, и печать снимается.
    public sealed class BroadcastStore
    {
        public const int MaxEntries = 50;
        private bool _sealed;

        private readonly List<StoredBroadcast> _entries = new List<StoredBroadcast>();

        /// <summary>
        /// A read-only view over the live list: it reflects later changes and cannot be modified
        /// through it.
        /// </summary>
        public IList<StoredBroadcast> Entries { get { return _entries.AsReadOnly(); } }
        public bool IsEmpty { get { return _entries.Count == 0; } }
        public int Count { get { return _entries.Count; } }
        public bool Sealed { get { return _sealed; } }
        public StoredBroadcast this[string id]
        {
            get
            {
                int i = IndexOf(id);
                return i >= 0 ? _entries[i] : null;
            }
        }
        private int IndexOf(string id)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (string.Equals(_entries[i].Notice.Id, id, StringComparison.Ordinal)) return i;
            return -1;
        }
        // Можно ли показывать запись: пока хранилище запечатано, записи с владельцем скрыты.
        public bool Visible(StoredBroadcast e)
        {
            return e != null && (!_sealed || e.Owner == null);
        }

        // owner — владелец записи; если он не передан, остаётся прежний, пока хранилище не
        // запечатано. true, если запись изменилась.
        public bool Put(BroadcastNotice n, DateTime nowUtc, string owner)
        {
            if (n == null || string.IsNullOrEmpty(n.Id)) return false;
            int i = IndexOf(n.Id);
            StoredBroadcast old = i < 0 ? null : _entries[i];
            // In a sealed store an unowned Put stays unowned, so the entry remains visible.
            // Otherwise the previous owner is kept.
            string o = owner ?? (_sealed || old == null ? null : old.Owner);
            bool changed = old == null || !string.Equals(old.Owner, o, StringComparison.Ordinal)
                || !old.Notice.SameAs(n);
            // The receipt time is reset to now even when nothing else changed, which extends
            // KeepUntilUtc for a notice without its own term.
            StoredBroadcast fresh = new StoredBroadcast(n, nowUtc, o);
            if (i < 0) _entries.Add(fresh);
            else _entries[i] = fresh;
            // Trim may remove the entry just put if its Age is the oldest.
            Trim();
            return changed;
        }
        public bool Prune(DateTime nowUtc)
        {
            return RemoveWhere(delegate (StoredBroadcast e) { return e.GoneAt(nowUtc); });
        }
        public bool RemoveWhere(Predicate<StoredBroadcast> test)
        {
            return _entries.RemoveAll(test) > 0;
        }
        // Убирает записи без владельца; если остались записи с владельцем, хранилище запечатано.
        public bool Seal()
        {
            bool removed = RemoveWhere(delegate (StoredBroadcast e) { return e.Owner == null; });
            // The store is sealed only while owned entries remain; an empty store stays unsealed.
            bool sealed_ = _entries.Count > 0;
            // Also true when only the flag flipped, such as a store that emptied and became
            // unsealed.
            bool changed = removed || sealed_ != _sealed;
            _sealed = sealed_;
            return changed;
        }
        // Чужие записи удаляются, записи без владельца переходят owner, печать снимается.
        public bool Adopt(string owner)
        {
            // An empty owner changes nothing, and a sealed store stays sealed.
            if (string.IsNullOrEmpty(owner)) return false;
            bool removed = RemoveWhere(delegate (StoredBroadcast e)
                { return e.Owner != null && !string.Equals(e.Owner, owner, StringComparison.Ordinal); });
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Owner == null)
                {
                    _entries[i] = _entries[i].OwnedBy(owner);
                    // Despite the name, removed records any change, including re-owned entries and
                    // unsealing.
                    removed = true;
                }
            if (_sealed)
            {
                _sealed = false;
                removed = true;
            }
            return removed;
        }
        public void Clear()
        {
            _entries.Clear();
            _sealed = false;
        }
        private void Trim()
        {
            while (_entries.Count > MaxEntries)
            {
                int oldest = 0;
                for (int i = 1; i < _entries.Count; i++)
                    if (_entries[i].Age < _entries[oldest].Age) oldest = i;
                _entries.RemoveAt(oldest);
            }
        }

        public string ToJson()
        {
            List<object> list = new List<object>();
            foreach (StoredBroadcast e in _entries)
            {
                Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.Ordinal);
                row["at"] = BroadcastText.Iso(e.ReceivedAtUtc);
                if (e.Owner != null) row["o"] = e.Owner;
                row["n"] = e.Notice.ToWire();
                list.Add(row);
            }
            return Json.Serialize(list);
        }
        // urlAllowed проверяет адреса объявлений при разборе: снимок хранится на устройстве, и
        // подменённый адрес не должен попасть в память.
        public void Restore(string raw, Func<string, bool> urlAllowed, DateTime nowUtc,
            bool sealedOnDisk)
        {
            _entries.Clear();
            _sealed = false;
            if (string.IsNullOrEmpty(raw)) return;
            List<object> list;
            try { list = Json.Parse(raw) as List<object>; }
            catch (Exception) { return; }
            if (list == null) return;
            DateTime now = BroadcastText.AsUtc(nowUtc);
            foreach (object item in list)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null) continue;
                object atRaw;
                DateTime? at = row.TryGetValue("at", out atRaw) ? BroadcastText.ParseUtc(atRaw) : null;
                // Receipt times more than a day ahead of now are rejected; a smaller clock skew is
                // tolerated.
                if (!at.HasValue || at.Value > now.AddDays(1)) continue; // время не на месте — не запись
                object nRaw;
                row.TryGetValue("n", out nRaw);
                BroadcastNotice n = BroadcastNotice.ParseElement(nRaw, urlAllowed);
                if (n == null) continue;
                object ownerRaw;
                row.TryGetValue("o", out ownerRaw);
                string owner = ownerRaw as string;
                StoredBroadcast e = new StoredBroadcast(n, at.Value, string.IsNullOrEmpty(owner) ? null : owner);
                int i = IndexOf(n.Id);
                if (i < 0) _entries.Add(e);
                else _entries[i] = e; // дублей быть не должно; но последний считается верным
            }
            // Prune runs before Trim, so expired entries do not take space from live ones.
            Prune(now);
            Trim();
            // Sealing after the restore drops unowned entries and hides owned ones again.
            if (sealedOnDisk) Seal();
        }
    }
}
