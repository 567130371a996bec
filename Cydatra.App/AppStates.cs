/*
 * Holds the app's screen and command state enums and the Russian side-navigation labels as
 * constants; none of them carries logic, and callers switch on the values.
 */
namespace Cydatra.App
{
    public enum LegalKind { Offer, Privacy }
    /// <summary>
    /// None is an alias of Ignore, so the two are one value.
    /// </summary>
    internal enum MainModeSwitchAction { Ignore, SaveOnly, SaveAndReconnect, None = Ignore }
    internal enum NoticeTone { Accent, Danger }
    internal enum ProfileDevicesState { Loading, Failed, Empty, List }
    /// <summary>
    /// SingleColumn and DevicesList both alias SignedIn; only Guest has its own value.
    /// </summary>
    internal enum ProfileLayout { SignedIn, Guest, SingleColumn = SignedIn, DevicesList = SignedIn }
    internal enum UriCommand { None, Show, PayReturn, Connect, Disconnect, Unknown }

    internal enum SubscriptionDeniedCard
    {
        /// <summary>
        /// None is 0, the default of an unset field.
        /// </summary>
        None,
        TrialEnded,
        SubscriptionEnded,
        Suspended,
        DeviceLimit,
        Inactive,
        UnsupportedClient,
        TrialDisabled,
    }

    internal static class SideNavTexts
    {
        internal const string Home = "Главная";
        internal const string Plans = "Тарифы";
        internal const string AddDevice = "Добавить устройство";
        internal const string Support = "Поддержка";
        internal const string Settings = "Настройки";
        internal const string Profile = "Профиль";
    }
}
