namespace Cydatra.Core
{
    /// <summary>
    /// Строка витрины из <c>/app/v1/plans</c>: тариф на срок или пакет трафика
    /// (код с префиксом <see cref="BillingApi.TopupPlanPrefix"/>).
    /// </summary>
    public sealed class BillingPlan
    {
        /// <summary>Код для оплаты (<c>personal_12m</c>).</summary>
        public string Code;
        public string Title;
        /// <summary>Семейство тарифа без срока (<c>personal</c>).</summary>
        public string PlanCode;
        /// <summary>Срок (<c>12m</c>).</summary>
        public string PeriodCode;
        public string Subtitle;
        /// <summary>Сколько устройств; 0 — не сообщено.</summary>
        public int DeviceLimit;
        /// <summary>Трафик в месяц, ГБ; null — без ограничения.</summary>
        public int? TrafficGb;
        /// <summary>
        /// 0 when the server omits months; ParsePlans still keeps such rows.
        /// </summary>
        public int Months;
        /// <summary>
        /// Always positive for plans from ParsePlans, which drops rows with a zero or negative
        /// price.
        /// </summary>
        public int PriceRub;
        /// <summary>Можно ли включить автопродление при оплате.</summary>
        public bool AutoRenewAvailable;
    }
}
