using System;
using System.Collections.Generic;

namespace Cydatra.Core
{
    /// <summary>
    /// Ответ <c>/app/v1/offer/retention</c>: показать ли при удалении программы
    /// предложение остаться. Решает сервер; без акции с ценой экран не показывается.
    /// </summary>
    public sealed class RetentionOffer
    {
        private const string DefaultAcceptLabel = "Забрать скидку";
        private const string DefaultDeclineLabel = "Всё равно удалить";

        private const int MaxLabelChars = 40;
        private const int MaxReasonChars = 64;

        /// <summary>Показывать экран: сервер согласен и акция с ценой разобрана.</summary>
        public bool Available;

        /// <summary>Акция (с offerToken); null, когда экрана нет.</summary>
        public OfferInfo Offer;

        /// <summary>
        /// Declined offers keep these default labels too; Parse replaces them only with non-blank
        /// server labels.
        /// </summary>
        public string AcceptLabel = DefaultAcceptLabel;
        public string DeclineLabel = DefaultDeclineLabel;

        /// <summary>Включать ли автопродление при оплате по этой акции.</summary>
        public bool AutoRenew;

        /// <summary>Почему экрана нет (код для журнала и телеметрии); у показанного — null.</summary>
        public string Reason;

        /// <summary>Отказ без экрана с причиной.</summary>
        public static RetentionOffer Declined(string reason)
        {
            return new RetentionOffer
            {
                Available = false,
                Reason = string.IsNullOrEmpty(reason) ? "declined" : reason,
            };
        }

        /// <summary>Тело запроса: сборка и версия программы.</summary>
        public static string BuildBody(string build, string version)
        {
            return "{\"build\":" + Json.Quote(build ?? string.Empty)
                + ",\"version\":" + Json.Quote(version ?? string.Empty) + "}";
        }

        /// <summary>
        /// Разбор ответа. Исключения наружу не выходят: битый ответ — отказ «bad_response»,
        /// «available» без годной акции — отказ «no_offer».
        /// </summary>
        public static RetentionOffer Parse(string body)
        {
            Dictionary<string, object> root;
            try
            {
                // A null body is parsed as an empty string. Both a parse exception and a null
                // result end in bad_response.
                root = Json.ParseObject(body ?? string.Empty);
            }
            catch (Exception)
            {
                return Declined("bad_response");
            }
            if (root == null)
            {
                return Declined("bad_response");
            }

            // The reason is read before the available flag, so a server reason passes through to
            // the decline. Blank or missing reasons become not_eligible, and long ones are cut to
            // 64 chars.
            string reason = Clip(Json.GetString(root, "reason"), MaxReasonChars);
            if (!Json.GetBool(root, "available", false))
            {
                return Declined(reason ?? "not_eligible");
            }

            OfferInfo offer;
            try
            {
                // The same body is parsed a second time as a personal offer. That path needs
                // offerToken, and a claimToken is not enough.
                offer = BillingApi.ParseOffer(body);
            }
            catch (Exception)
            {
                offer = null;
            }
            // The offer must be payable and have at least one period in the chosen plan family.
            // Otherwise the screen is not shown.
            if (offer == null || !offer.CanPay || offer.Periods.Count == 0)
            {
                return Declined("no_offer");
            }

            // Reason stays null on a shown offer.
            return new RetentionOffer
            {
                Available = true,
                Offer = offer,
                AcceptLabel = Clip(Json.GetString(root, "acceptLabel"), MaxLabelChars) ?? DefaultAcceptLabel,
                DeclineLabel = Clip(Json.GetString(root, "declineLabel"), MaxLabelChars) ?? DefaultDeclineLabel,
                AutoRenew = Json.GetBool(root, "autoRenew", false),
            };
        }

        private static string Clip(string value, int max)
        {
            if (value == null)
            {
                return null;
            }
            string t = value.Trim();
            if (t.Length == 0)
            {
                return null;
            }
            // Example: a 50-char label is cut to 40 and then loses trailing spaces, so the result
            // can be shorter than 40.
            return t.Length <= max ? t : t.Substring(0, max).TrimEnd();
        }
    }
}
