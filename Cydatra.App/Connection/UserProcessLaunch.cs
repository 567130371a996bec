/*
 * Starts a program as the desktop user. When this process is not in the Administrators role, it
 * starts the program directly. Otherwise it finds the process behind the shell window, opens that
 * process's token, and duplicates it as a primary token. It then hands the copy to
 * CreateProcessWithTokenW. Each step that fails returns false with a short code naming the step,
 * plus the Win32 error number where one exists. The handles opened on the way are closed in a
 * finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Cydatra.App
{
    /// <summary>
    /// Starts a program (a browser with a page) as the person at the desktop. The program runs
    /// with administrator rights for the tunnel; a browser started straight from it would run
    /// elevated too, with a separate profile and none of the person's logins. So the program is
    /// started with the token of the desktop shell instead.
    /// </summary>
    internal static class UserProcessLaunch
    {
        /// <summary>
        /// Access rights requested below for the shell process, its token and the duplicated token.
        /// </summary>
        private const uint ProcessQueryInformation = 0x0400;
        private const uint TokenAssignPrimary = 0x0001;
        private const uint TokenDuplicate = 0x0002;
        private const uint TokenQuery = 0x0008;
        private const uint TokenAdjustDefault = 0x0080;
        private const uint TokenAdjustSessionId = 0x0100;
        /// <summary>
        /// Impersonation level and token type passed to DuplicateTokenEx; the copy is a primary
        /// token because CreateProcessWithTokenW takes one.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// True when the program was started; otherwise <paramref name="error"/> says which step
        /// failed, and the caller tries its next way of opening the page.
        /// </summary>
        public static bool StartAsDesktopUser(string fileName, string arguments, out string error)
        {
            // error stays null on every path that returns true.
            error = null;
            if (string.IsNullOrEmpty(fileName))
            {
                error = "no_file";
                return false;
            }
            try
            {
                // Under UAC a filtered token is not in the Administrators role, so only a process
                // started elevated takes the token path below. With UseShellExecute off, fileName
                // must name an executable. The Process object is disposed at once; the child keeps
                // running.
                if (!IsElevated())
                {
                    // Not elevated: this process already runs as the desktop user.
                    using (Process.Start(new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments ?? string.Empty,
                        UseShellExecute = false,
                    }))
                    {
                    }
                    return true;
                }
                // On this path error is set by StartWithShellToken whenever it returns false.
                return StartWithShellToken(fileName, arguments, out error);
            }
            catch (DllNotFoundException)
            {
                // A missing DLL or entry point means the API is not there on this Windows; it is
                // reported as a code, not thrown.
                error = "unsupported";
            }
            catch (EntryPointNotFoundException)
            {
                error = "unsupported";
            }
            catch (Win32Exception ex)
            {
                // Win32Exception comes from Process.Start on the non-elevated path; its native
                // error number is kept.
                error = "start " + ex.NativeErrorCode.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Any other failure is reported by the exception's type name only.
                error = ex.GetType().Name;
            }
            return false;
        }

        /// <summary>
        /// Checks role membership of the current token, not whether the user could elevate.
        /// </summary>
        private static bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static bool StartWithShellToken(string fileName, string arguments, out string error)
        {
            error = null;
            // Zero when no shell window exists, for example when no desktop shell is running.
            IntPtr shell = GetShellWindow();
            if (shell == IntPtr.Zero)
            {
                error = "no_shell";
                return false;
            }
            uint shellPid;
            // The returned thread id is ignored; a zero process id is what signals failure.
            GetWindowThreadProcessId(shell, out shellPid);
            if (shellPid == 0)
            {
                error = "no_shell_pid " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
                return false;
            }
            IntPtr process = IntPtr.Zero;
            IntPtr shellToken = IntPtr.Zero;
            IntPtr userToken = IntPtr.Zero;
            try
            {
                // Only query rights are asked for on the shell process, which is enough to open
                // its token.
                process = OpenProcess(ProcessQueryInformation, false, shellPid);
                if (process == IntPtr.Zero)
                {
                    error = "open_process " + LastError();
                    return false;
                }
                // Duplicate rights alone suffice here: the shell token is only copied, never used
                // directly.
                if (!OpenProcessToken(process, TokenDuplicate, out shellToken))
                {
                    error = "open_token " + LastError();
                    return false;
                }
                // The copy gets the rights CreateProcessWithTokenW needs on a primary token.
                uint access = TokenQuery | TokenAssignPrimary | TokenDuplicate | TokenAdjustDefault | TokenAdjustSessionId;
                // Null attributes give the copy a default security descriptor and a
                // non-inheritable handle.
                if (!DuplicateTokenEx(shellToken, access, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    error = "duplicate_token " + LastError();
                    return false;
                }
                StartupInfo startup = new StartupInfo();
                // cb must hold the structure's size; the API reads it before anything else.
                startup.cb = Marshal.SizeOf(typeof(StartupInfo));
                ProcessInformation info;
                // A StringBuilder is passed because CreateProcessWithTokenW may write into the
                // command-line buffer.
                StringBuilder commandLine = new StringBuilder(CommandLine(fileName, arguments));
                // fileName is passed both as the application name and, quoted, as the first part
                // of the command line, so the child sees its own path first.
                if (!CreateProcessWithTokenW(userToken, 0, fileName, commandLine, 0, IntPtr.Zero, null, ref startup, out info))
                {
                    error = "create_process " + LastError();
                    return false;
                }
                // Nothing waits on the child, so both returned handles are closed right away; this
                // does not end the process.
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
                return true;
            }
            finally
            {
                // Runs on every return, including the early failures, and closes only the handles
                // that were opened.
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (process != IntPtr.Zero) CloseHandle(process);
            }
        }

        // The program's own path comes first, quoted; the arguments follow as given, the same
        // way ProcessStartInfo passes them.
        private static string CommandLine(string fileName, string arguments)
        {
            // Outer quotes are trimmed first so a quoted path is not quoted twice; C:\Program
            // Files\b.exe with arguments x gives "C:\Program Files\b.exe" x.
            string head = "\"" + fileName.Trim('"') + "\"";
            return string.IsNullOrEmpty(arguments) ? head : head + " " + arguments;
        }

        /// <summary>
        /// Must be called right after the failing P/Invoke; a later call declared with SetLastError
        /// replaces the stored code.
        /// </summary>
        private static string LastError()
        {
            return Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mirrors STARTUPINFOW field for field, so its order and types must not change. Only cb is
        /// set; with dwFlags at zero, the position, size, show-window and standard-handle fields
        /// are not used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Receives the child's handles and ids; only the two handles are used, to close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Declared without SetLastError, so a zero result carries no error code; only the constant
        /// no_shell is reported.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string applicationName,
            StringBuilder commandLine, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
