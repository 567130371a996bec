using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cydatra.App
{
    /// <summary>
    /// The <c>cydatra://</c> link scheme: what a link asks for, its registration for the
    /// current user, and the hand-over of a command to the instance that already runs
    /// (a second launch only forwards and exits).
    /// </summary>
    /// <remarks>
    /// The running window takes Connect and Disconnect as the registered window message
    /// <see cref="IpcMessage"/> (wParam = the command); Show and PayReturn bring that window
    /// to the front, and its activation checks an outstanding payment.
    /// </remarks>
    internal static class UriScheme
    {
        /// <summary>
        /// The scheme also names the registry key and is the prefix ParseCommand matches.
        /// </summary>
        public const string Scheme = "cydatra";

        private const string ClassesKeyPath = @"Software\Classes\" + Scheme;
        /// <summary>
        /// Both processes must register the same name to get the same message ID. Renaming it stops
        /// forwarding between an old and a new build running together.
        /// </summary>
        private const string IpcMessageName = "Cydatra.UriCommand.v1";
        /// <summary>
        /// FindRunningWindow needs this exact title, so the main form's caption must stay equal to
        /// it.
        /// </summary>
        private const string MainWindowTitle = "Cydatra";
        private const string FormsWindowClassPrefix = "WindowsForms";

        /// <summary>
        /// These are the Win32 ShowWindow codes SW_SHOW and SW_RESTORE.
        /// </summary>
        private const int SwShow = 5;
        private const int SwRestore = 9;

        /// <summary>
        /// The registered window message that carries a command to the running window;
        /// 0 when Windows did not register it (then nothing is sent or received).
        /// </summary>
        public static readonly int IpcMessage = RegisterIpcMessage();

        /// <summary>Raised when a payment-return link reached this instance.</summary>
        public static event EventHandler PaymentReturned;

        /// <summary>
        /// The command of the first <c>cydatra:</c> argument: None without one, Unknown for
        /// a link this version does not know.
        /// </summary>
        public static UriCommand ParseCommand(string[] args)
        {
            if (args == null)
            {
                return UriCommand.None;
            }
            foreach (string argument in args)
            {
                string link = (argument ?? string.Empty).Trim().Trim('"');
                if (!link.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only the first cydatra: argument counts; later ones are ignored.
                return CommandOf(link.Substring(Scheme.Length + 1));
            }
            return UriCommand.None;
        }

        // "//connect", "//pay/return?x=1", "connect/" -> the first path word.
        private static UriCommand CommandOf(string rest)
        {
            string body = rest.TrimStart('/');
            int end = body.IndexOfAny(new[] { '/', '?', '#' });
            string word = (end < 0 ? body : body.Substring(0, end)).Trim().ToLowerInvariant();
            switch (word)
            {
                case "":
                case "open":
                case "show":
                    return UriCommand.Show;
                case "connect":
                    return UriCommand.Connect;
                case "disconnect":
                    return UriCommand.Disconnect;
                case "pay":
                case "paid":
                case "payment":
                case "pay-return":
                case "payreturn":
                case "return":
                    return UriCommand.PayReturn;
                default:
                    return UriCommand.Unknown;
            }
        }

        /// <summary>
        /// Hands <paramref name="command"/> to the running instance of this user session:
        /// Connect and Disconnect as <see cref="IpcMessage"/>, anything else by bringing its
        /// window forward. False when no such window was found (the instance may belong to
        /// another Windows user) or Windows refused.
        /// </summary>
        public static bool ForwardToRunningInstance(UriCommand command)
        {
            try
            {
                int processId;
                IntPtr window = FindRunningWindow(out processId);
                if (window == IntPtr.Zero)
                {
                    AppLog.Write("uri_forward: no running window in this session");
                    return false;
                }
                // The running instance may take the foreground from us.
                NativeMethods.AllowSetForegroundWindow(processId);
                if (command == UriCommand.Connect || command == UriCommand.Disconnect)
                {
                    if (IpcMessage == 0)
                    {
                        return false;
                    }
                    // wParam carries the numeric UriCommand value, so those enum numbers must stay
                    // the same in every build that can receive the message.
                    bool posted = NativeMethods.PostMessage(window, IpcMessage, new IntPtr((int)command), IntPtr.Zero);
                    AppLog.Write("uri_forward " + command + (posted ? " posted" : " post_failed"));
                    return posted;
                }
                // A hidden window (for example one kept in the tray) is shown first, then restored
                // if minimized, so it ends up visible at normal size.
                if (!NativeMethods.IsWindowVisible(window))
                {
                    NativeMethods.ShowWindow(window, SwShow);
                }
                if (NativeMethods.IsIconic(window))
                {
                    NativeMethods.ShowWindow(window, SwRestore);
                }
                // A refused SetForegroundWindow still counts as delivered, because the window was
                // found and shown.
                NativeMethods.SetForegroundWindow(window);
                AppLog.Write("uri_forward " + command + " window_shown");
                return true;
            }
            catch (Exception ex)
            {
                // No user32 (not Windows) or a refused call: the caller reports the busy instance.
                AppLog.Write("uri_forward_fail " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Registers <c>cydatra://</c> for the current user (HKCU\Software\Classes) to open
        /// this executable; rewrites only what differs. Never throws.
        /// </summary>
        public static void EnsureRegistered()
        {
            try
            {
                string exePath = Application.ExecutablePath;
                if (string.IsNullOrEmpty(exePath))
                {
                    return;
                }
                // The quotes keep a path with spaces in one piece; Windows puts the link in place
                // of %1.
                string command = "\"" + exePath + "\" \"%1\"";
                string icon = "\"" + exePath + "\",0";
                using (RegistryKey root = Registry.CurrentUser.CreateSubKey(ClassesKeyPath))
                {
                    if (root == null)
                    {
                        return;
                    }
                    SetIfDifferent(root, string.Empty, "URL:Cydatra Protocol");
                    // An empty "URL Protocol" value is what marks this key as a URL scheme for
                    // Windows.
                    SetIfDifferent(root, "URL Protocol", string.Empty);
                    using (RegistryKey iconKey = root.CreateSubKey("DefaultIcon"))
                    {
                        if (iconKey != null)
                        {
                            SetIfDifferent(iconKey, string.Empty, icon);
                        }
                    }
                    using (RegistryKey commandKey = root.CreateSubKey(@"shell\open\command"))
                    {
                        // This is logged only when the command actually changed, for example on
                        // first run or after the executable moved.
                        if (commandKey != null && SetIfDifferent(commandKey, string.Empty, command))
                        {
                            AppLog.Write("uri_scheme registered " + Scheme + "://");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry refused or not on Windows: links just will not open the app.
                AppLog.Write("uri_scheme_register_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Shows <paramref name="form"/> restored and in front. Windows keeps a background
        /// process out of the foreground, so the window is also raised by a topmost flip.
        /// </summary>
        public static void BringToFront(Form form)
        {
            if (form == null || form.IsDisposed)
            {
                return;
            }
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            form.BringToFront();
            // Turning TopMost on and back off raises the window above others even when activation
            // is refused; the form's own TopMost value is restored.
            bool topMost = form.TopMost;
            form.TopMost = true;
            form.TopMost = topMost;
            form.Activate();
            try
            {
                NativeMethods.SetForegroundWindow(form.Handle);
            }
            catch (Exception)
            {
                // Activate() above already did what the platform allows.
            }
        }

        /// <summary>Tells the subscribers that a payment-return link arrived.</summary>
        public static void RaisePaymentReturned()
        {
            // The handler is copied first, so an unsubscribe between the check and the call cannot
            // leave it null.
            EventHandler handler = PaymentReturned;
            if (handler == null)
            {
                return;
            }
            try
            {
                // The sender is null because the event is static. A failing handler is only
                // logged, so link handling goes on.
                handler(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                AppLog.Write("uri_payment_returned_handler_fail " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static int RegisterIpcMessage()
        {
            try
            {
                // IDs returned by RegisterWindowMessage lie in 0xC000–0xFFFF, so the cast to int
                // keeps them positive.
                return (int)NativeMethods.RegisterWindowMessage(IpcMessageName);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static bool SetIfDifferent(RegistryKey key, string name, string value)
        {
            // A missing or non-string value counts as different and is rewritten as a string.
            string current = key.GetValue(name) as string;
            if (string.Equals(current, value, StringComparison.Ordinal))
            {
                return false;
            }
            key.SetValue(name, value, RegistryValueKind.String);
            return true;
        }

        // The main window of another process of this executable. EnumWindows sees only this
        // desktop, so an instance of another Windows user is not found.
        private static IntPtr FindRunningWindow(out int processId)
        {
            processId = 0;
            Process self = Process.GetCurrentProcess();
            int selfId = self.Id;
            // Only other processes with the same process name are candidates; this process is
            // excluded.
            var candidates = new System.Collections.Generic.HashSet<int>();
            foreach (Process process in Process.GetProcessesByName(self.ProcessName))
            {
                using (process)
                {
                    if (process.Id != selfId)
                    {
                        candidates.Add(process.Id);
                    }
                }
            }
            if (candidates.Count == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr found = IntPtr.Zero;
            int foundProcess = 0;
            // GetWindowText truncates to the capacity, so any title longer than 63 characters can
            // never equal the expected one.
            var title = new StringBuilder(64);
            var className = new StringBuilder(256);
            NativeMethods.EnumWindows(delegate(IntPtr hwnd, IntPtr unused)
            {
                uint owner;
                NativeMethods.GetWindowThreadProcessId(hwnd, out owner);
                if (!candidates.Contains((int)owner))
                {
                    return true;
                }
                title.Length = 0;
                NativeMethods.GetWindowText(hwnd, title, title.Capacity);
                if (!string.Equals(title.ToString(), MainWindowTitle, StringComparison.Ordinal))
                {
                    return true;
                }
                className.Length = 0;
                NativeMethods.GetClassName(hwnd, className, className.Capacity);
                if (!className.ToString().StartsWith(FormsWindowClassPrefix, StringComparison.Ordinal))
                {
                    return true; // a message box titled "Cydatra", not the main window
                }
                found = hwnd;
                foundProcess = (int)owner;
                // Returning false stops EnumWindows at the first match.
                return false;
            }, IntPtr.Zero);
            processId = foundProcess;
            return found;
        }

        private static class NativeMethods
        {
            internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern uint RegisterWindowMessage(string name);

            [DllImport("user32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

            [DllImport("user32.dll")]
            internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsWindowVisible(IntPtr hwnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool IsIconic(IntPtr hwnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool ShowWindow(IntPtr hwnd, int command);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool SetForegroundWindow(IntPtr hwnd);

            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            internal static extern bool AllowSetForegroundWindow(int processId);
        }
    }
}
