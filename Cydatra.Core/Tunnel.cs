namespace Cydatra.Core
{
    /// <summary>
    /// Recreate is 0, so a default-initialised decision means recreate.
    /// </summary>
    public enum TunReuseDecision
    {
        Recreate = 0,
        Reuse = 1,
    }

    public enum TunSessionState
    {
        None = 0,
        Starting = 1,
        IdleProven = 2,
        Attached = 3,
        // The session is tearing its tunnel down.
        Disconnecting = 4,
        // The capture is distrusted and is checked again before any reuse.
        Suspected = 5,
        /// <summary>
        /// These aliases share a value with another member, so a switch cannot list both names, and
        /// printing or parsing the value may give either name.
        /// </summary>
        NotRunning = None,
        Idle = None,
        Connected = Attached,
    }

    public enum TunSuspectSource
    {
        ReuseAttachFailed = 0,
        PowerResume = 1,
        HealthCheckTcp = 2,
        HealthCheckTunnel = 3,
        NetworkChanged = 4,
        ReconnectLoop = 5,
        DetachLeftover = 6,
        DetachUnverified = 7,
        /// <summary>
        /// Reconnect and ReconnectLoop are one value and cannot be told apart once stored.
        /// </summary>
        Reconnect = ReconnectLoop,
        // Raised on wake from sleep.
        Core = PowerResume,
    }

    public enum TunnelBlockReason
    {
        None = 0,
        NoAdminRights = 1,
        MissingFiles = 2,
        OutdatedClient = 3,
        NoSha2Update = 4,
        DriverInstallFailed = 5,
        AdapterBusy = 6,
        Unknown = 7,
        NoDllSearchUpdate = 8,
        RoutesFailed = 9,
        OtherVpnActive = 10,
        WrongBuildForThisWindows = 11,
        AdapterTimeout = 12,
        TunnelUnavailableOnThisWindows = 13,
        // Asked for by the proxy-refusal preview; no check produces it.
        Assigned = 14,

        // Other names of the same reasons.
        NotElevated = NoAdminRights,
        /// <summary>
        /// Several names fold onto one reason, e.g. WintunMissing and VersionSignatureMissing both
        /// read back as MissingFiles.
        /// </summary>
        VersionSignatureMissing = MissingFiles,
        WintunMissing = MissingFiles,
        VersionOutdated = OutdatedClient,
        NoSha2Support = NoSha2Update,
        DriverMissing = DriverInstallFailed,
        TunSessionBlocked = DriverInstallFailed,
        /// <summary>
        /// A crashed core is reported as Unknown.
        /// </summary>
        CoreCrashed = Unknown,
        ComponentNotRegistered = NoDllSearchUpdate,
        RoutesRejected = RoutesFailed,
        TrafficRoutingFailed = RoutesFailed,
        OtherProxyInControl = OtherVpnActive,
        VersionWrongBuild = WrongBuildForThisWindows,
        HandshakeTimedOut = AdapterTimeout,
        AdapterNeverUp = AdapterTimeout,
        OsBelowWin10 = TunnelUnavailableOnThisWindows,
    }

    public enum TunnelFixKind
    {
        Retry = 0,
        Elevate = 1,
        Download = 2,
        WindowsUpdate = 3,
        Reboot = 4,
        SwitchMode = 5,
        MainBuild = 6,
        WindowsUpdatePanel = 7,
        Recheck = 8,
        OpenExtensions = 9,
        // A proxy held by a browser policy: the fix is to lift the rule in the browser.
        FixBrowserPolicy = 10,

        // Other names of the same fixes.
        None = Retry,
        RestartElevated = Elevate,
        DownloadInstaller = Download,
        InstallUpdate = WindowsUpdate,
        RebootNeeded = Reboot,
        SwitchToFullTunnel = SwitchMode,
        OpenDownload = MainBuild,
        OpenSystemUpdate = WindowsUpdatePanel,
        FixBrowserExtensions = OpenExtensions,
    }
}
