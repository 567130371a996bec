namespace Cydatra.Core
{
    public enum PaymentOpenPlanKind { NoUrl, Attempts, NoUsableBrowser }
}
