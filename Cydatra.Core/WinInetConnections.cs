/*
 * Reads and changes the Windows Internet Settings proxy, either for the LAN or for a named
 * connection. It goes through WinINet per-connection options first and, for the LAN only, falls
 * back to reading or patching the binary DefaultConnectionSettings value under HKCU. Read always
 * yields a View. TurnProxyOff works down a chain of attempts (already off, restore a saved View,
 * clear the proxy bit, patch the registry blob) and reports the step that worked in how.
 * TurnProxyOn writes flags, server and bypass, and hands back the prior View for later use as
 * restore. Each WinINet call marshals an OptionList that points at an array of Option structs in
 * unmanaged memory, freed in finally; a missing DLL or entry point counts as failure. A registry
 * blob is patched only when LooksLikeConnectionBlob accepts it and its server passes
 * ProxyRepairPolicy.IsOurProxy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Cydatra.Core {
    internal static class WinInetConnections {
        /// <summary>
        /// One connection's proxy settings. When Known is false, nothing could be read and the
        /// other fields carry no meaning. ProxyOn mirrors the PerConnProxyServer bit of Flags.
        /// Source is "wininet" or "registry", and only the WinINet path fills Bypass.
        /// </summary>
        internal sealed class View {
            public bool Known;
            public int Flags;
            public bool ProxyOn;
            public string Server;
            public string Bypass;
            public string Source;
        }

        internal const string ConnectionsKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections";
        private const string DefaultConnection = "DefaultConnectionSettings";
        private const string LegacyConnection = "SavedLegacySettings";
        private const int InternetOptionPerConnectionOption = 75;
        /// <summary>
        /// Option ids placed in Option.Id. The value 1 of PerConnFlags is also ORed into flag
        /// values, where it equals ProxyTypeDirect.
        /// </summary>
        private const int PerConnFlags = 0x00000001;
        private const int PerConnProxyServer = 0x00000002;
        private const int PerConnProxyBypass = 0x00000003;
        private const int PerConnFlagsUi = 0x0000000A;
        private const int ProxyTypeDirect = 0x00000001;
        private const int ProxyTypeProxy = 0x00000002;
        /// <summary>
        /// ProxyTypeAutoMask keeps the two automatic-configuration bits, 0x4 and 0x8.
        /// ProxyTypeKnownMask covers all four type bits and is used to reject blobs that have any
        /// higher bit set.
        /// </summary>
        private const int ProxyTypeAutoMask = 0x0000000C;
        private const int ProxyTypeKnownMask = 0x0000000F;
        /// <summary>
        /// Byte offsets inside the connection-settings blob: a 32-bit counter at 4, flags at 8, the
        /// server length at 12 and ASCII server text from 16.
        /// </summary>
        private const int BlobFlagsOffset = 8;
        private const int BlobCounterOffset = 4;
        private const int BlobServerLengthOffset = 12;
        private const int BlobServerOffset = 16;

        /// <summary>
        /// Both calls pass a null handle, so they act on the per-user settings rather than on an
        /// open session.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InternetQueryOption(IntPtr hInternet, int option, IntPtr buffer, ref int bufferLength);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int bufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr handle);

        internal static View Read() {
            return Read(null);
        }

        /// <summary>
        /// Tries the UI flags option first and, if that query fails, the plain flags option. Only
        /// the LAN (a null or empty connection) falls back to the registry blob. A named connection
        /// whose queries both fail gets an unknown View, so the result is never null.
        /// </summary>
        internal static View Read(string connection) {
            View viaApi = QueryViaApi(PerConnFlagsUi, connection);
            if (viaApi != null) {
                return viaApi;
            }
            viaApi = QueryViaApi(PerConnFlags, connection);
            if (viaApi != null) {
                return viaApi;
            }
            if (!string.IsNullOrEmpty(connection)) {
                View unknown = new View();
                unknown.Known = false;
                return unknown;
            }
            return ReadRaw();
        }

        internal static bool TurnProxyOff(View before, out string how) {
            return TurnProxyOff(before, null, out how);
        }

        internal static bool TurnProxyOff(View before, string connection, out string how) {
            return TurnProxyOff(before, connection, null, out how);
        }

        /// <summary>
        /// Sets how to the step that worked: "already-off" when a known reading shows no proxy,
        /// "restored" when the saved View was written back and the reread server is not ours or is
        /// unreadable, and "wininet" when clearing the proxy bit sticks. For the LAN only,
        /// "registry" means the blob was patched. Named connections stop at "failed" before that
        /// step. A null before is read first.
        /// </summary>
        internal static bool TurnProxyOff(View before, string connection, View restore, out string how) {
            how = "none";
            if (before == null) {
                before = Read(connection);
            }
            if (before.Known && !before.ProxyOn) {
                how = "already-off";
                return true;
            }
            if (restore != null && restore.Known && TryRestore(connection, restore)) {
                View restored = Read(connection);
                if (!restored.Known || !ProxyRepairPolicy.IsOurProxy(restored.Server)) {
                    how = "restored";
                    return true;
                }
            }
            // Clears PerConnProxyServer and sets bit 0x1 while keeping the automatic bits: 0x3
            // becomes 0x1, and 0x7 becomes 0x5. Skipped when before is unknown, because there are
            // no flags to start from.
            if (before.Known && TrySetFlags((before.Flags & ~PerConnProxyServer) | PerConnFlags, connection)) {
                View after = Read(connection);
                if (!after.Known || !after.ProxyOn) {
                    how = "wininet";
                    return true;
                }
            }
            if (!string.IsNullOrEmpty(connection)) {
                how = "failed";
                return false;
            }
            // Reached only for the LAN. It patches the stored blobs that point at our proxy.
            if (ClearProxyBitRaw()) {
                how = "registry";
                return true;
            }
            how = "failed";
            return false;
        }

        internal static bool TurnProxyOn(string connection, string proxyServer, string bypass) {
            View ignored;
            return TurnProxyOn(connection, proxyServer, bypass, out ignored);
        }

        /// <summary>
        /// Writes flags, server and bypass in one call, keeping the automatic-configuration bits of
        /// the prior reading. That reading comes back in stateBefore only when it was known. An
        /// empty proxyServer returns false without changing anything, and a null bypass is written
        /// as empty.
        /// </summary>
        internal static bool TurnProxyOn(string connection, string proxyServer, string bypass, out View stateBefore) {
            stateBefore = null;
            if (string.IsNullOrEmpty(proxyServer)) {
                return false;
            }
            int preservedMode = 0;
            View prior = Read(connection);
            if (prior != null && prior.Known) {
                preservedMode = prior.Flags & ProxyTypeAutoMask;
                stateBefore = prior;
            }
            int optionSize = Marshal.SizeOf(typeof(Option));
            IntPtr optionsPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;
            IntPtr serverPtr = IntPtr.Zero;
            IntPtr bypassPtr = IntPtr.Zero;
            IntPtr connectionPtr = IntPtr.Zero;
            try {
                serverPtr = Marshal.StringToHGlobalUni(proxyServer);
                bypassPtr = Marshal.StringToHGlobalUni(bypass ?? string.Empty);
                optionsPtr = Marshal.AllocHGlobal(optionSize * 3);
                Option flags = new Option();
                flags.Id = PerConnFlags;
                // The three constants OR to 1 | 2 | 3 = 0x3, and preservedMode is added to that. A
                // prior 0x9 gives 0x8 preserved, so the result is 0xB.
                flags.Value.Number = (PerConnFlags | PerConnProxyServer | PerConnProxyBypass) | preservedMode;
                Option serverOption = new Option();
                serverOption.Id = PerConnProxyServer;
                serverOption.Value.Text = serverPtr;
                Option bypassOption = new Option();
                bypassOption.Id = PerConnProxyBypass;
                bypassOption.Value.Text = bypassPtr;
                // The options sit back to back, one Marshal.SizeOf(Option) stride apart, which is
                // the array the list's Options pointer refers to.
                Marshal.StructureToPtr(flags, optionsPtr, false);
                Marshal.StructureToPtr(serverOption, Shift(optionsPtr, optionSize), false);
                Marshal.StructureToPtr(bypassOption, Shift(optionsPtr, optionSize * 2), false);
                OptionList list = new OptionList();
                list.Size = Marshal.SizeOf(typeof(OptionList));
                // Connection stays IntPtr.Zero for a null or empty name, and that selects the LAN
                // settings.
                if (!string.IsNullOrEmpty(connection)) {
                    connectionPtr = Marshal.StringToHGlobalUni(connection);
                }
                list.Connection = connectionPtr;
                list.OptionCount = 3;
                list.OptionError = 0;
                list.Options = optionsPtr;
                listPtr = Marshal.AllocHGlobal(list.Size);
                Marshal.StructureToPtr(list, listPtr, false);
                if (InternetSetOption(IntPtr.Zero, InternetOptionPerConnectionOption, listPtr, list.Size)) {
                    return true;
                }
                // The last error is read right after the call, before other calls can replace it.
                // The log adds the OptionError value the call wrote back into the list.
                int error = Marshal.GetLastWin32Error();
                OptionList echoed = (OptionList)Marshal.PtrToStructure(listPtr, typeof(OptionList));
                CoreLog.Write("proxy_conn_set_fail err=" + error.ToString(CultureInfo.InvariantCulture) +
                              " opt=" + echoed.OptionError.ToString(CultureInfo.InvariantCulture) +
                              " target=" + (string.IsNullOrEmpty(connection) ? "lan" : "conn"));
                return false;
            } catch (EntryPointNotFoundException) {
                return false;
            } catch (DllNotFoundException) {
                return false;
            } finally {
                if (optionsPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(optionsPtr);
                }
                if (listPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(listPtr);
                }
                if (serverPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(serverPtr);
                }
                if (bypassPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(bypassPtr);
                }
                if (connectionPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(connectionPtr);
                }
            }
        }

        /// <summary>
        /// flagsOption chooses which flags option is queried. WinINet writes its answers into the
        /// unmanaged option array, so they are read back from optionsPtr and not from the managed
        /// copies. Any failure returns null, which lets Read try its next source.
        /// </summary>
        private static View QueryViaApi(int flagsOption, string connection) {
            int optionSize = Marshal.SizeOf(typeof(Option));
            IntPtr optionsPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;
            IntPtr connectionPtr = IntPtr.Zero;
            try {
                optionsPtr = Marshal.AllocHGlobal(optionSize * 3);
                Option flags = new Option();
                flags.Id = flagsOption;
                Option server = new Option();
                server.Id = PerConnProxyServer;
                Option byPass = new Option();
                byPass.Id = PerConnProxyBypass;
                Marshal.StructureToPtr(flags, optionsPtr, false);
                Marshal.StructureToPtr(server, Shift(optionsPtr, optionSize), false);
                Marshal.StructureToPtr(byPass, Shift(optionsPtr, optionSize * 2), false);
                OptionList list = new OptionList();
                list.Size = Marshal.SizeOf(typeof(OptionList));
                if (!string.IsNullOrEmpty(connection)) {
                    connectionPtr = Marshal.StringToHGlobalUni(connection);
                }
                list.Connection = connectionPtr;
                list.OptionCount = 3;
                list.OptionError = 0;
                list.Options = optionsPtr;
                int listSize = list.Size;
                listPtr = Marshal.AllocHGlobal(listSize);
                Marshal.StructureToPtr(list, listPtr, false);
                if (!InternetQueryOption(IntPtr.Zero, InternetOptionPerConnectionOption, listPtr, ref listSize)) {
                    return null;
                }
                Option flagsOut = (Option)Marshal.PtrToStructure(optionsPtr, typeof(Option));
                Option serverOut = (Option)Marshal.PtrToStructure(Shift(optionsPtr, optionSize), typeof(Option));
                View view = new View();
                view.Known = true;
                view.Flags = flagsOut.Value.Number;
                view.ProxyOn = (view.Flags & PerConnProxyServer) != 0;
                // Strings returned by the query are allocated by WinINet and released with
                // GlobalFree after copying. A zero pointer leaves the field null.
                if (serverOut.Value.Text != IntPtr.Zero) {
                    view.Server = Marshal.PtrToStringUni(serverOut.Value.Text);
                    GlobalFree(serverOut.Value.Text);
                }
                Option bypassOut = (Option)Marshal.PtrToStructure(Shift(optionsPtr, optionSize * 2), typeof(Option));
                if (bypassOut.Value.Text != IntPtr.Zero) {
                    view.Bypass = Marshal.PtrToStringUni(bypassOut.Value.Text);
                    GlobalFree(bypassOut.Value.Text);
                }
                view.Source = "wininet";
                return view;
            } catch (EntryPointNotFoundException) {
                return null;
            } catch (DllNotFoundException) {
                return null;
            } finally {
                if (optionsPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(optionsPtr);
                }
                if (listPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(listPtr);
                }
                if (connectionPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(connectionPtr);
                }
            }
        }

        /// <summary>
        /// Clears the proxy bit on the LAN only, with no restore step and no registry fallback. how
        /// is "unknown" when the flags cannot be read, "failed" when the set call fails, and "kept"
        /// when a reread still shows the proxy on. Only "wininet" returns true.
        /// </summary>
        internal static bool ForceLanDirect(out string how) {
            how = "none";
            View before = Read(null);
            if (before == null || !before.Known) {
                how = "unknown";
                return false;
            }
            int flags = (before.Flags & ~PerConnProxyServer) | PerConnFlags;
            if (!TrySetFlags(flags, null)) {
                how = "failed";
                return false;
            }
            View after = Read(null);
            how = after == null || !after.Known || !after.ProxyOn ? "wininet" : "kept";
            return how == "wininet";
        }

        /// <summary>
        /// Writes only the flags option; server and bypass keep their current values.
        /// </summary>
        private static bool TrySetFlags(int flags, string connection) {
            int optionSize = Marshal.SizeOf(typeof(Option));
            IntPtr optionPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;
            IntPtr connectionPtr = IntPtr.Zero;
            try {
                optionPtr = Marshal.AllocHGlobal(optionSize);
                Option option = new Option();
                option.Id = PerConnFlags;
                option.Value.Number = flags;
                Marshal.StructureToPtr(option, optionPtr, false);
                OptionList list = new OptionList();
                list.Size = Marshal.SizeOf(typeof(OptionList));
                if (!string.IsNullOrEmpty(connection)) {
                    connectionPtr = Marshal.StringToHGlobalUni(connection);
                }
                list.Connection = connectionPtr;
                list.OptionCount = 1;
                list.OptionError = 0;
                list.Options = optionPtr;
                listPtr = Marshal.AllocHGlobal(list.Size);
                Marshal.StructureToPtr(list, listPtr, false);
                return InternetSetOption(IntPtr.Zero, InternetOptionPerConnectionOption, listPtr, list.Size);
            } catch (EntryPointNotFoundException) {
                return false;
            } catch (DllNotFoundException) {
                return false;
            } finally {
                if (optionPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(optionPtr);
                }
                if (listPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(listPtr);
                }
                if (connectionPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(connectionPtr);
                }
            }
        }

        /// <summary>
        /// Writes a saved View's flags, server and bypass back as captured, with null strings
        /// written as empty. TurnProxyOff rereads afterwards to judge the result.
        /// </summary>
        private static bool TryRestore(string connection, View state) {
            int optionSize = Marshal.SizeOf(typeof(Option));
            IntPtr optionsPtr = IntPtr.Zero;
            IntPtr listPtr = IntPtr.Zero;
            IntPtr serverPtr = IntPtr.Zero;
            IntPtr bypassPtr = IntPtr.Zero;
            IntPtr connectionPtr = IntPtr.Zero;
            try {
                serverPtr = Marshal.StringToHGlobalUni(state.Server ?? string.Empty);
                bypassPtr = Marshal.StringToHGlobalUni(state.Bypass ?? string.Empty);
                optionsPtr = Marshal.AllocHGlobal(optionSize * 3);
                Option flags = new Option();
                flags.Id = PerConnFlags;
                flags.Value.Number = state.Flags;
                Option server = new Option();
                server.Id = PerConnProxyServer;
                server.Value.Text = serverPtr;
                Option bypass = new Option();
                bypass.Id = PerConnProxyBypass;
                bypass.Value.Text = bypassPtr;
                Marshal.StructureToPtr(flags, optionsPtr, false);
                Marshal.StructureToPtr(server, Shift(optionsPtr, optionSize), false);
                Marshal.StructureToPtr(bypass, Shift(optionsPtr, optionSize * 2), false);
                OptionList list = new OptionList();
                list.Size = Marshal.SizeOf(typeof(OptionList));
                if (!string.IsNullOrEmpty(connection)) {
                    connectionPtr = Marshal.StringToHGlobalUni(connection);
                }
                list.Connection = connectionPtr;
                list.OptionCount = 3;
                list.OptionError = 0;
                list.Options = optionsPtr;
                listPtr = Marshal.AllocHGlobal(list.Size);
                Marshal.StructureToPtr(list, listPtr, false);
                return InternetSetOption(IntPtr.Zero, InternetOptionPerConnectionOption, listPtr, list.Size);
            } catch (EntryPointNotFoundException) {
                return false;
            } catch (DllNotFoundException) {
                return false;
            } finally {
                if (optionsPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(optionsPtr);
                }
                if (listPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(listPtr);
                }
                if (serverPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(serverPtr);
                }
                if (bypassPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(bypassPtr);
                }
                if (connectionPtr != IntPtr.Zero) {
                    Marshal.FreeHGlobal(connectionPtr);
                }
            }
        }

        /// <summary>
        /// Adds through Int64, so the sum is formed the same way for 32-bit and 64-bit pointers.
        /// </summary>
        private static IntPtr Shift(IntPtr basePtr, int offset) {
            return new IntPtr(basePtr.ToInt64() + offset);
        }

        private static View ReadRaw() {
            bool ignored;
            return ReadRawLan(out ignored);
        }

        /// <summary>
        /// A missing key or value gives an unknown View with unreadable false. A value that fails
        /// LooksLikeConnectionBlob, or an access or I/O error, gives an unknown View with
        /// unreadable true. Bypass is never filled here.
        /// </summary>
        internal static View ReadRawLan(out bool unreadable) {
            unreadable = false;
            View view = new View();
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConnectionsKeyPath, false)) {
                    if (key == null) {
                        return view;
                    }
                    object value = key.GetValue(DefaultConnection);
                    if (value == null) {
                        return view;
                    }
                    byte[] blob = value as byte[];
                    if (!LooksLikeConnectionBlob(blob)) {
                        unreadable = true;
                        return view;
                    }
                    view.Known = true;
                    view.Flags = BitConverter.ToInt32(blob, BlobFlagsOffset);
                    view.ProxyOn = (view.Flags & PerConnProxyServer) != 0;
                    view.Server = ReadBlobServer(blob);
                    view.Source = "registry";
                    return view;
                }
            } catch (UnauthorizedAccessException) {
                unreadable = true;
                return view;
            } catch (SecurityException) {
                unreadable = true;
                return view;
            } catch (IOException) {
                unreadable = true;
                return view;
            }
        }

        /// <summary>
        /// Reads the length from offset 12. A length of 0 or less, over 2048, or running past the
        /// end of the blob gives an empty string. Example: a 40-byte blob with length 15 yields
        /// bytes 16 through 30 as ASCII.
        /// </summary>
        private static string ReadBlobServer(byte[] blob) {
            if (blob.Length < BlobServerOffset) {
                return string.Empty;
            }
            int length = BitConverter.ToInt32(blob, BlobServerLengthOffset);
            if (length <= 0 || length > 2048 || BlobServerOffset + length > blob.Length) {
                return string.Empty;
            }
            return System.Text.Encoding.ASCII.GetString(blob, BlobServerOffset, length);
        }

        /// <summary>
        /// Both values are tried even when the first changes, and the result is true if either was
        /// patched.
        /// </summary>
        private static bool ClearProxyBitRaw() {
            bool changed = false;
            if (ClearProxyBitIn(DefaultConnection)) {
                changed = true;
            }
            if (ClearProxyBitIn(LegacyConnection)) {
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Patches only a well-formed blob that has the proxy bit set and names our proxy. The
        /// changes go into a clone, which gets the cleared flags and its offset-4 counter raised by
        /// one before it is written back.
        /// </summary>
        private static bool ClearProxyBitIn(string valueName) {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConnectionsKeyPath, true)) {
                    if (key == null) {
                        return false;
                    }
                    byte[] blob = key.GetValue(valueName) as byte[];
                    if (!LooksLikeConnectionBlob(blob)) {
                        return false;
                    }
                    int flags = BitConverter.ToInt32(blob, BlobFlagsOffset);
                    if ((flags & PerConnProxyServer) == 0) {
                        return false;
                    }
                    if (!ProxyRepairPolicy.IsOurProxy(ReadBlobServer(blob))) {
                        return false;
                    }
                    byte[] cleared = (byte[])blob.Clone();
                    Buffer.BlockCopy(BitConverter.GetBytes((flags & ~PerConnProxyServer) | PerConnFlags), 0, cleared, BlobFlagsOffset, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(BitConverter.ToInt32(blob, BlobCounterOffset) + 1), 0, cleared, BlobCounterOffset, 4);
                    key.SetValue(valueName, cleared, RegistryValueKind.Binary);
                    return true;
                }
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (SecurityException) {
                return false;
            } catch (IOException) {
                return false;
            }
        }

        /// <summary>
        /// Needs at least 12 bytes so the flags at offset 8 can be read. The flags must be nonzero
        /// with no bit above the four type bits: 0x3 passes, while 0x13 and 0 fail.
        /// </summary>
        private static bool LooksLikeConnectionBlob(byte[] blob) {
            if (blob == null || blob.Length < BlobServerLengthOffset) {
                return false;
            }
            int flags = BitConverter.ToInt32(blob, BlobFlagsOffset);
            if (flags == 0 || (flags & ~ProxyTypeKnownMask) != 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Log text such as "on flags=3 (wininet)". A null or unknown View gives "?".
        /// </summary>
        internal static string Describe(View view) {
            if (view == null || !view.Known) {
                return "?";
            }
            return (view.ProxyOn ? "on" : "off") + " flags=" + view.Flags.ToString(CultureInfo.InvariantCulture) + " (" + (view.Source ?? "?") + ")";
        }

        private struct Option {
            public int Id;
            public OptionValue Value;
        }

        /// <summary>
        /// Number, Text and TimeLow all start at offset 0, so writing one of them overwrites the
        /// others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct OptionValue {
            [FieldOffset(0)]
            public int Number;

            [FieldOffset(0)]
            public IntPtr Text;

            [FieldOffset(0)]
            public int TimeLow;

            [FieldOffset(4)]
            public int TimeHigh;
        }

        /// <summary>
        /// Size must be this struct's marshaled size, and a zero Connection means the LAN. On
        /// failure, OptionError holds the index of the failing option.
        /// </summary>
        private struct OptionList {
            public int Size;
            public IntPtr Connection;
            public int OptionCount;
            public int OptionError;
            public IntPtr Options;
        }
    }
}
