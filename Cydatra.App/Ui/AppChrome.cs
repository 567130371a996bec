using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// Pending shares Info's value and Broken shares Warn's, so code that switches on this enum
    /// cannot tell either pair apart.
    /// </summary>
    internal enum HeroNoticeTone { Info, Done, Warn, Pending = Info, Broken = Warn }

    internal struct NoticeLayout {
        public Rectangle Badge, Title;
        public Rectangle[] Lines; public Rectangle Action;
    }

    internal enum SideNavItem { Home, Telegram, Plans, AddDevice, Support, Quest, Site, Settings, Account, SignIn }
    internal enum SideNavAccountMode { Email, Profile, ProfileAndSignIn }

    /// Fixed Russian labels for the side-nav chip: they say what the button does and
    /// carry no number.
    internal static class SideNavChipTexts
    {
        internal const string Renew = "Продлить";
        internal const string Buy = "Купить";
        internal const string Topup = "Докупить";
    }
}
