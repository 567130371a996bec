/*
 * Named slug strings for screens and actions, plus helpers that build slugs from a slot name. Each
 * constant uses only lowercase letters, digits and underscores within 40 characters, the form
 * PayFunnel accepts as a slug.
 */
namespace Cydatra.Core
{
    public static class UiSlugs
    {
        /// <summary>
        /// Screen constants differ in form: ScreenHome is the bare "home", while ScreenTg is
        /// "screen_tg", the form DocScreen builds.
        /// </summary>
        public const string ScreenHome = "home";
        public const string ScreenSettings = "settings";
        public const string ScreenPhone = "phone";
        public const string HomeBrowserExtOff = "home_browser_ext_off";
        public const string HomeAndroidPromo = "home_android_promo";
        public const string ScreenAddDevice = "add_device";
        public const string WizardPlatformIphone = "wizard_platform_iphone";
        public const string WizardPlatformAndroid = "wizard_platform_android";
        public const string AddDeviceTv = "add_device_tv";
        public const string AddDevicePc = "add_device_pc";
        public const string ScreenTv = "tv";
        public const string ScreenPc = "pc";
        public const string SecondPc = "second_pc";
        public const string ScreenQuest = "quest";
        public const string QuestStart = "quest_start";
        public const string QuestSubmit = "quest_submit";
        public const string QuestSupport = "quest_support";
        public const string QuestCta = "quest_cta";
        public const string QuestLink = "quest_link";
        public const string QuestCopyLink = "quest_copy_link";
        public const string ReferralCopyLink = "referral_copy_link";
        public const string ReferralCopyCode = "referral_copy_code";
        public const string ReferralRefresh = "referral_refresh";
        public const string ReferralBind = "referral_bind";
        public const string QuestEndsSeen = "quest_ends_seen";
        public const string ScreenTg = "screen_tg";
        public const string TgAddClick = "tg_add_click";
        public const string ScreenDevice2 = "screen_device2";
        public const string Device2Click = "device2_click";
        public const string Device2OpenPhone = "device2_open_phone";
        public const string Device2OpenProfile = "device2_open_profile";
        public const string ScreenSite = "screen_site";
        public const string SiteClick = "site_click";
        public const string SiteOpenUrl = "site_open_url";
        public const string LocationOpen = "location_open";
        public const string LocationSelect = "location_select";
        public const string LocationViaAuto = "location_via_auto";
        public const string LocationRequest = "location_request";
        public const string BroadcastAction = "broadcast_action";
        public const string BroadcastOffer = "broadcast_offer";
        public const string ScreenBroadcastModal = "broadcast_modal";
        public const string ScreenNotices = "notices";
        public const string HomeNoticeDetails = "home_notice_details";

        /// <summary>
        /// Null parts become empty, so DocAction(null, "open") gives "_open", and DocAction("tg",
        /// "add") gives "tg_add".
        /// </summary>
        public static string DocAction(string slot, string action) =>
            (slot ?? string.Empty) + "_" + (action ?? string.Empty);
        /// <summary>
        /// DocScreen("device2") gives "screen_device2", equal to ScreenDevice2; a null slot gives
        /// "screen_".
        /// </summary>
        public static string DocScreen(string slot) => "screen_" + (slot ?? string.Empty);
        /// <summary>
        /// DocClick("site") gives "site_click", equal to SiteClick. None of these helpers check
        /// their input, so a slot with uppercase letters, or one longer than 34 characters here,
        /// yields a string that PayFunnel's pattern rejects.
        /// </summary>
        public static string DocClick(string slot) => (slot ?? string.Empty) + "_click";
    }
}
