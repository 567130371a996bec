using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Cydatra.Core
{
    /// <summary>
    /// Запоминание уже показанных служебных карточек: записи хранятся одной строкой,
    /// здесь живёт лишь её формат и правила, сколько и как долго помнить.
    /// </summary>
    public static class ServiceNoticeMemory
    {
        /// <summary>«Сколько помню». При добавлении сверх предела срезаются самые старые записи.</summary>
        public const int Capacity = 50;

        /// <summary>Сколько после конца доступа помню оконченную карточку подписки.</summary>
        public static readonly TimeSpan EndedCardLifetime = TimeSpan.FromDays(7);

        /// <summary>Одна записанная карточка.</summary>
        public sealed class Record
        {
            /// <summary>
            /// Format writes these six fields in this order, separated by '|': id, kind, trial,
            /// autorenew, access end, creation.
            /// </summary>
            public string Id;
            public ServiceNoticeKind Kind;
            public bool Trial;
            public bool Autorenew;
            public DateTime? AccessUntilUtc;
            public DateTime? CreatedAtUtc;

            /// <summary>Карточка такой, какой была при записи.</summary>
            public ServiceNotice ToNotice()
            {
                // Category is always "service", because a record does not store it.
                return new ServiceNotice
                {
                    Id = Id, Kind = Kind, Category = "service",
                    Trial = Trial, Autorenew = Autorenew,
                    AccessUntilUtc = AccessUntilUtc, CreatedAtUtc = CreatedAtUtc,
                };
            }
        }

        /// <summary>Запись из показанной карточки.</summary>
        public static Record FromNotice(ServiceNotice notice)
        {
            return new Record
            {
                Id = notice.Id, Kind = notice.Kind,
                Trial = notice.Trial, Autorenew = notice.Autorenew,
                AccessUntilUtc = notice.AccessUntilUtc, CreatedAtUtc = notice.CreatedAtUtc,
            };
        }

        /// <summary>Разбирает сохранённое значение. Битая запись пропускается, лишняя топит хвост.</summary>
        public static List<Record> Parse(string raw)
        {
            var list = new List<Record>();
            if (string.IsNullOrEmpty(raw)) return list;

            var parts = raw.Split(';');
            foreach (string part in parts)
            {
                var f = part.Split('|');
                ServiceNoticeKind kind;
                // A part is skipped if it has fewer than six fields, an invalid id or an unknown
                // kind. Fields after the sixth are ignored.
                if (f.Length < 6
                    || !ServiceNotices.IsValidId(f[0])
                    || !ServiceNotices.TryParseKind(f[1], out kind))
                    continue;
                // Only "1" reads as true. Any other flag text is false.
                list.Add(new Record
                {
                    Id = f[0].Trim(),
                    Kind = kind,
                    Trial = f[2] == "1",
                    Autorenew = f[3] == "1",
                    AccessUntilUtc = ParseTicks(f[4]),
                    CreatedAtUtc = ParseTicks(f[5]),
                });
                // Reading stops once Capacity records are kept, so later parts are never read,
                // even valid ones.
                if (list.Count >= Capacity) break;
            }
            return list;
        }

        /// <summary>То же значение обратно. Формат = разбор.</summary>
        public static string Format(IList<Record> records)
        {
            // An empty list gives null rather than "". Parse turns both back into an empty list.
            if (records == null || records.Count == 0) return null;

            var sb = new StringBuilder();
            foreach (Record record in records)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(record.Id).Append('|')
                  .Append(ServiceNotices.KindSlug(record.Kind)).Append('|')
                  .Append(record.Trial ? '1' : '0').Append('|')
                  .Append(record.Autorenew ? '1' : '0').Append('|')
                  .Append(FormatTicks(record.AccessUntilUtc)).Append('|')
                  .Append(FormatTicks(record.CreatedAtUtc));
            }
            return sb.ToString();
        }

        public static bool Contains(IList<Record> records, string id)
        {
            if (records == null || string.IsNullOrEmpty(id)) return false;
            foreach (Record record in records)
                if (string.Equals(record.Id, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Новый список: добавляет запись, повтор id игнорирует, предел срезает старые.</summary>
        public static List<Record> Add(IList<Record> records, Record record)
        {
            var list = records == null ? new List<Record>() : new List<Record>(records);
            // A repeated id leaves the list unchanged and does not move the earlier record to the
            // end.
            if (record == null || Contains(list, record.Id)) return list;
            list.Add(record);
            while (list.Count > Capacity) list.RemoveAt(0);
            return list;
        }

        /// <summary>Можно ли ещё показывать эту запись — не трогая сеть, по часам самого телефона.
        /// Истекающая подписка → карточка жива, пока не кончился доступ.
        /// Иначе карточка живёт неделю после конца доступа (или после создания, если срока нет);
        /// без обоих сроков запись мертва.</summary>
        public static bool StillRelevant(Record record, DateTime nowUtc)
        {
            if (record == null) return false;
            if (record.Kind == ServiceNoticeKind.SubscriptionExpiring)
            {
                // Shown only strictly before the access end. At that exact moment the card is no
                // longer relevant.
                return record.AccessUntilUtc.HasValue && record.AccessUntilUtc.Value > nowUtc;
            }
            DateTime? basis = record.AccessUntilUtc ?? record.CreatedAtUtc;
            if (!basis.HasValue) return false;
            // The bound is inclusive: an end exactly 7 days ago still counts, and 7 days plus one
            // tick does not. A basis in the future gives a negative gap and counts as relevant.
            return nowUtc - basis.Value <= EndedCardLifetime;
        }

        /// <summary>Сроки — целые тики числом. Нечитаемое значение даёт запись без срока.</summary>
        private static DateTime? ParseTicks(string raw)
        {
            long ticks;
            if (string.IsNullOrEmpty(raw)
                || !long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                || ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return null;
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        private static string FormatTicks(DateTime? value)
        {
            if (!value.HasValue) return "0";
            // An Unspecified value is converted as if it were local time.
            return value.Value.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        }
    }
}
