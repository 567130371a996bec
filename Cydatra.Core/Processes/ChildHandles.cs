using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Cydatra.Core
{
    /// <summary>
    /// Keeps our sockets out of child processes. Windows hands every inheritable handle to a
    /// process started with handle inheritance (the core and the tunnel process are started
    /// with redirected output, which turns inheritance on), so a listening socket of ours would
    /// stay open in the child and keep the port busy after we closed it.
    /// </summary>
    public static class ChildHandles
    {
        /// <summary>
        /// HANDLE_FLAG_INHERIT, used both as the mask and, absent from flags, to clear the bit.
        /// </summary>
        private const uint HandleFlagInherit = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

        /// <summary>Clears the inherit flag of the socket's handle. False when the flag could
        /// not be cleared (closed socket, no such call on this system); the socket still works.</summary>
        public static bool DenyInheritance(Socket socket)
        {
            if (socket == null) return false;
            try
            {
                IntPtr handle = socket.Handle;
                // A zero or INVALID_HANDLE_VALUE handle is refused without calling Windows.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1)) return false;
                // Only the inherit bit is changed. Children started before this call may already
                // hold a copy of the handle.
                return SetHandleInformation(handle, HandleFlagInherit, 0);
            }
            catch (ObjectDisposedException) { return false; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (SocketException) { return false; }
        }
    }
}
