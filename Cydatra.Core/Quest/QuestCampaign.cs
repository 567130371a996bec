using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Акция с сервера (<c>/app/v1/quest</c>, поле «quest»), уже подрезанная по пределам
    /// <see cref="QuestApi"/>. Время — в UTC.
    /// </summary>
    public sealed class QuestCampaign
    {
        public QuestCampaign()
        {
            // -1 means unlimited, so a campaign built without slot data never counts as SlotsGone.
            SlotsLeft = -1;
            Links = new List<QuestLink>();
            Fields = new List<QuestField>();
            Style = new QuestStyle();
            Cta = new QuestCta();
            Texts = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string Id { get; set; }
        public int Rev { get; set; }
        public QuestStatus Status { get; set; }

        /// <summary>Показывать ли вкладку акции в боковом меню.</summary>
        public bool Tab { get; set; }
        public string TabTitle { get; set; }
        public QuestBadgeKind Badge { get; set; }

        public string Title { get; set; }
        public string Reward { get; set; }
        public string Intro { get; set; }
        public string Task { get; set; }

        /// <summary>Те же тексты с выделениями (<c>**…**</c>, <c>==…==</c>); null — выделений нет.</summary>
        public string IntroRich { get; set; }
        public string TaskRich { get; set; }

        public string ReviewNote { get; set; }
        public List<QuestLink> Links { get; set; }
        public List<QuestField> Fields { get; set; }
        public QuestStyle Style { get; set; }
        public QuestCta Cta { get; set; }

        /// <summary>Конец акции; null — без срока.</summary>
        public DateTime? EndsAtUtc { get; set; }

        /// <summary>Сколько мест осталось; -1 — число мест не ограничено (или не сообщено).</summary>
        public int SlotsLeft { get; set; }

        /// <summary>Тексты состояний заявки от сервера по ключу (queued, approved, rejected, formEmpty, paused).</summary>
        public Dictionary<string, string> Texts { get; set; }

        /// <summary>Срок акции по часам уже вышел, даже если сервер ещё не перевёл её в «ended».</summary>
        public bool EndedByClock
        {
            // This reads the clock on every call, so the result can flip between two reads. The
            // end moment itself (<=) already counts as ended.
            get { return EndsAtUtc.HasValue && EndsAtUtc.Value <= DateTime.UtcNow; }
        }

        /// <summary>Места ограничены и кончились.</summary>
        public bool SlotsGone
        {
            // Only an exact 0 means sold out. -1 and any other negative value mean unlimited or
            // not reported.
            get { return SlotsLeft == 0; }
        }

        /// <summary>Заявки принимаются прямо сейчас: акция идёт, срок не вышел, места есть.</summary>
        public bool AcceptsNow
        {
            // Paused or Ended status never accepts reports, even with time and slots left.
            get { return Status == QuestStatus.Active && !EndedByClock && !SlotsGone; }
        }

        /// <summary>У акции нет ни одного поля отчёта: отправлять нечего.</summary>
        public bool FormIsEmpty
        {
            // A null list counts the same as an empty form.
            get { return Fields == null || Fields.Count == 0; }
        }

        /// <summary>Вступление для показа: с выделениями, если сервер их прислал, иначе простое.</summary>
        public string IntroForDisplay
        {
            // Only null falls back to Intro. The parser turns blank strings into null, so a parsed
            // IntroRich is either null or has text.
            get { return IntroRich ?? Intro; }
        }

        /// <summary>Задание для показа: с выделениями, если сервер их прислал, иначе простое.</summary>
        public string TaskForDisplay
        {
            get { return TaskRich ?? Task; }
        }

        /// <summary>Текст состояния от сервера по ключу; null — сервер его не прислал.</summary>
        public string TextFor(string key)
        {
            string value;
            // A missing key, a null Texts or an empty key all mean the server sent no text.
            if (string.IsNullOrEmpty(key) || Texts == null || !Texts.TryGetValue(key, out value))
            {
                return null;
            }
            // An empty stored value is reported as not sent, so callers fall back to their own
            // wording.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>Ссылка акции (только https).</summary>
    public sealed class QuestLink
    {
        public string Label { get; set; }
        public string Url { get; set; }
    }

    /// <summary>Поле формы отчёта.</summary>
    public sealed class QuestField
    {
        public QuestField()
        {
            Kind = QuestFieldKind.Text;
            // 500 is the same default that ClampMaxLen uses when the server omits maxLen.
            MaxLen = QuestApi.DefaultFieldMaxLen;
        }

        /// <summary>Ключ в отчёте: <c>[a-z0-9_]{1,32}</c>.</summary>
        public string Key { get; set; }
        public QuestFieldKind Kind { get; set; }
        public string Label { get; set; }
        public bool Required { get; set; }
        public string Placeholder { get; set; }
        public int MaxLen { get; set; }
    }
}
