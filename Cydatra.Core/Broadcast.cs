/*
 * Declares the display, repeat, action, tone, span-tone, screen and modal-verdict values for
 * broadcasts. Many members are aliases that share another member's value, for example Always and
 * Session with EveryLaunch. A switch over these enums therefore cannot list an alias and its
 * target as separate cases.
 */
namespace Cydatra.Core
{
    public enum BroadcastDisplay { Banner, Modal }
    public enum BroadcastRepeat { Once, EveryLaunch, Daily, Always = EveryLaunch, Session = EveryLaunch }
    public enum BroadcastAction { OpenUrl, Offer, Open, OpenOffer = Offer, WebOffer = Offer, OpenScreen = Open }
    public enum BroadcastTone { Info, Warn, Danger, Good, Success = Good }
    public enum BroadcastSpanTone { Neutral, Accent, Good, Warn, Danger, Muted, Success = Good }
    public enum BroadcastScreen { Plans, Friends, Tg, Devices, Support, Quest = Friends, Telegram = Tg, AddDevice = Devices }
    public enum BroadcastModalVerdict { None, Show, AfterOfferScreen, AwaitsOffer, HeldByOffer = AfterOfferScreen, AwaitOffer = AwaitsOffer }
}
