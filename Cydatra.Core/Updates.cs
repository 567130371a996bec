/*
 * Release kinds, update check outcomes, outcomes of waiting for update files, and update menu
 * states.
 */
namespace Cydatra.Core
{
    public enum ReleaseKind
    {
        Installer = 0,
        Blobs = 1,
    }

    public enum UpdateCheckOutcome
    {
        NoManifest = 0,
        UpToDate = 1,
        Available = 2,
        UpdateAvailable = Available,
    }

    public enum UpdateFilesWaitOutcome
    {
        NotNeeded = 0,
        NoInstaller = 1,
        Pending = 2,
        Ready = 3,
        Timeout = 4,
        InstallerGone = 5,
        Cancelled = 6,
        // The wait ended because an update installer was started: the connect attempt stops.
        InstallStarted = 7,
        /// <summary>
        /// InstallerRunning aliases Pending (2), so the two names compare equal.
        /// </summary>
        InstallerRunning = Pending,
    }

    public enum UpdateMenuAction
    {
        Check = 0,
        Checking = 1,
        Update = 2,
        Downloading = 3,
        /// <summary>
        /// Install aliases Update (2), so the menu cannot tell those two states apart by value.
        /// </summary>
        Install = Update,
    }
}
