/*
 * Declares the small choice enums the payment flow switches on, from offer checks to return
 * handling and plan preselection.
 */
namespace Cydatra.App
{
    internal enum FreshOfferVerdict { Pay, Gone, NotPayable, PriceMoved }
    internal enum PaymentReturnAction { PollActive, CheckLast, RefreshOnly }
    internal enum PaymentWaitCaption { Checking, Opened, ShellOnly, NotSeen, OpenFailed, NoUsableBrowser, NotOpened }
    /// <summary>
    /// ResyncShowcase has the same value as FullPrice.
    /// </summary>
    internal enum ShowcasePayAction { FullPrice, WithOffer, NeedsClaim, ResyncShowcase = FullPrice }
    internal enum PreselectRule { BestValue, Shortest }
}
