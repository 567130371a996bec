/*
 * A service status record and a four-way answer about SHA-2 support.
 */
namespace Cydatra.Core
{
    /// <summary>
    /// The seven uint fields follow the Win32 SERVICE_STATUS order, so reordering them changes the
    /// layout.
    /// </summary>
    internal struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    public enum Sha2Support
    {
        NotApplicable = 0,
        Present = 1,
        Missing = 2,
        Unknown = 3,
    }
}
