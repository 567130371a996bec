/*
 * Builds the display strings for payment history tiles and their details. TitleFor falls back to
 * KindLabel when there is no server title, AmountText shows only a positive charged amount, and
 * DetailsLine joins the payment date with the marks from NoteLine using " · ". A null entry gives
 * an empty string everywhere.
 */
using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    // Тексты плиток и деталей истории платежей в Профиле.
    internal static class PaymentHistoryTexts
    {
        // Заголовок плитки: собранный сервером planTitle, а у записей без него --
        // подпись по виду платежа.
        public static string TitleFor(PaymentHistoryEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(entry.PlanTitle))
            {
                return entry.PlanTitle;
            }
            return KindLabel(entry.Kind);
        }

        public static string KindLabel(string kind)
        {
            // A null or unknown kind falls to the generic "Платёж".
            switch (kind)
            {
                case "subscription":
                    return "Подписка";
                case "auto_renewal":
                    return "Автопродление";
                case "manual_renewal":
                    return "Продление";
                case "traffic_topup":
                    return "Пакет трафика";
                default:
                    return "Платёж";
            }
        }

        // Сумма плитки: только реально списанное. Без суммы (бесплатная подписка,
        // старая запись без цены) -- пусто.
        public static string AmountText(PaymentHistoryEntry entry)
        {
            // Zero or negative amounts also give an empty string, not "0".
            if (entry == null || !entry.AmountRub.HasValue || entry.AmountRub.Value <= 0)
            {
                return string.Empty;
            }
            return PaymentForm.FormatRub(entry.AmountRub.Value);
        }

        // Вторая строка деталей: дата и -- через разделитель -- то, что должно
        // читаться без раскрытия записи: не завершён, отменён, возврат, скидка.
        public static string DetailsLine(PaymentHistoryEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            var parts = new List<string>(3);
            // PaidAtUtc is preferred and CreatedAtUtc is the fallback; with neither, the line has
            // no date part.
            DateTime? when = entry.PaidAtUtc;
            if (when == null)
            {
                when = entry.CreatedAtUtc;
            }
            if (when != null)
            {
                parts.Add(PaymentForm.FormatDate(when.Value.ToLocalTime()));
            }
            string note = NoteLine(entry);
            // An empty note is not added, so no dangling separator appears; with no date and no
            // note the result is "".
            if (note.Length > 0)
            {
                parts.Add(note);
            }
            return string.Join(" · ", parts.ToArray());
        }

        // Пометки записи без даты: не завершён, отменён, возврат, скидка.
        public static string NoteLine(PaymentHistoryEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            var parts = new List<string>(3);
            // Only "pending" and "canceled" produce a mark; any other status adds nothing.
            if (string.Equals(entry.Status, "pending", StringComparison.Ordinal))
            {
                parts.Add("В обработке");
            }
            else if (string.Equals(entry.Status, "canceled", StringComparison.Ordinal))
            {
                parts.Add("Отменён");
            }
            // A positive refunded amount takes precedence over the pending-refund flag, so at most
            // one refund mark appears. Example: canceled, refund and discount give "Отменён ·
            // Возврат: … · Скидка: …".
            if (entry.RefundedAmountRub.HasValue && entry.RefundedAmountRub.Value > 0)
            {
                parts.Add("Возврат: " + PaymentForm.FormatRub(entry.RefundedAmountRub.Value));
            }
            else if (entry.RefundPending)
            {
                parts.Add("Оформляется возврат");
            }
            if (entry.DiscountRub.HasValue && entry.DiscountRub.Value > 0)
            {
                parts.Add("Скидка: " + PaymentForm.FormatRub(entry.DiscountRub.Value));
            }
            return string.Join(" · ", parts.ToArray());
        }
    }
}
