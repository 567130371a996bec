using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>Ответ <c>/app/v1/quest</c>: акция (или null — акции нет) и участие в ней.</summary>
    public sealed class QuestSnapshot
    {
        public QuestCampaign Campaign { get; set; }
        public QuestParticipation Participation { get; set; }

        /// <summary>Вкладка акции в меню: есть акция, и сервер просит её показать.</summary>
        public bool TabVisible
        {
            // Without a campaign the tab stays hidden whatever else the server sent.
            get { return Campaign != null && Campaign.Tab; }
        }
    }

    /// <summary>Участие в акции. Нет данных об участии — состояние «available», попытка по умолчанию.</summary>
    public sealed class QuestParticipation
    {
        public QuestState State { get; set; }
        /// <summary>
        /// A participation built without a server node keeps Attempt at 0. A parsed one always has
        /// at least 1, and BuildSubmitBody sends anything below 1 as 1.
        /// </summary>
        public int Attempt { get; set; }
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? SubmittedAtUtc { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }

        /// <summary>Отправленный отчёт по ключам полей; null — отчёта нет.</summary>
        public Dictionary<string, string> Report { get; set; }

        /// <summary>Сообщение проверяющего.</summary>
        public string Message { get; set; }

        /// <summary>Начислено дней; 0 — награды ещё нет.</summary>
        public int RewardDays { get; set; }
        /// <summary>
        /// This is set only when the server sent a reward object. Otherwise it stays null.
        /// </summary>
        public DateTime? RewardUntilUtc { get; set; }
    }
}
