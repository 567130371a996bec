namespace Cydatra.Core
{
    public enum BroadcastDisplay { Banner, Modal }
    public enum BroadcastRepeat { Once, EveryLaunch, Daily }
    public enum BroadcastAction { OpenUrl, Offer, Open }
    public enum BroadcastTone { Info, Warn, Danger, Good }
    public enum BroadcastSpanTone { Neutral, Accent, Good, Warn, Danger, Muted }
    public enum BroadcastScreen { Plans, Friends, Tg, Devices, Support }
    public enum BroadcastModalVerdict { None, Show, AfterOfferScreen, AwaitsOffer }
}
