/*
 * Holds fixed Russian texts for the paywall lead, body and strip title as constants.
 */
namespace Cydatra.App
{
    internal static class PaywallTexts
    {
        public const string Lead = "Пробный период сейчас не выдаётся";
        public const string Text = "Выберите тариф — доступ откроется сразу после оплаты.";
        public const string StripTitle = "Пробный период не выдаётся";
    }
}
