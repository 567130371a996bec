/*
 * Declares the kinds of payment-open plan; None and Skip are both aliases of NoUsableBrowser.
 */
namespace Cydatra.Core
{
    public enum PaymentOpenPlanKind { NoUrl, Attempts, NoUsableBrowser, None = NoUsableBrowser, Skip = NoUsableBrowser }
}
