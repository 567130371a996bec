/*
 * Tray notice kinds and the screen that a notice targets; the later names in each enum are aliases
 * of earlier values.
 */
namespace Cydatra.Core
{
    public enum TrayNoticeKind
    {
        None = 0,
        Support = 1,
        Offer = 2,
        TrialLastDay = 3,
        TrialEnded = 4,
        SubscriptionExpiring = 5,
        SubscriptionEnded = 6,
        ServiceExpiring = SubscriptionExpiring,
        ServiceExpired = SubscriptionEnded,
    }

    public enum TrayNoticeTarget
    {
        /// <summary>
        /// MainWindow is zero, so a target left unset reads as MainWindow.
        /// </summary>
        MainWindow = 0,
        Support = 1,
        Offer = 2,
        Plans = 3,
        TrialPaywall = 4,
        ToChat = Support,
        ToOffer = Offer,
        ToPlans = Plans,
        ToPaywall = TrialPaywall,
    }
}
