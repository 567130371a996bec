// The profile form names the page layout ProfileLayoutKind; it is the one ProfileLayout enum
// (SignedIn / Guest, with the signed-in layout also known as DevicesList and SingleColumn),
// so ProfileTileTexts.LayoutFor answers both.
global using ProfileLayoutKind = Cydatra.App.ProfileLayout;
