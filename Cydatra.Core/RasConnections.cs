/*
 * Lists the system's RAS connections and phonebook entries through rasapi32 and sums up the active
 * connections by device type. Inspect calls RasEnumConnectionsW with a one-slot buffer and grows
 * it once if told it is too small. It reads each RASCONN's device type, and Classify turns that
 * list into None, Provider, Vpn or Other, wrapped in a RasSnapshot with the count or error code.
 * PhonebookEntryNames follows the same two-call pattern with RasEnumEntriesW. Both public entry
 * points catch exceptions, so callers get an Unknown snapshot or an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Cydatra.Core
{
    /// <summary>
    /// An immutable result of one inspection; Inspect produces a nonzero ErrorCode only together
    /// with Kind Unknown.
    /// </summary>
    public sealed class RasSnapshot
    {
        public RasSnapshot(RasLinkKind kind, int total, int errorCode)
        {
            Kind = kind;
            Total = total;
            ErrorCode = errorCode;
        }

        public RasLinkKind Kind { get; private set; }
        public int Total { get; private set; }
        public int ErrorCode { get; private set; }

        public string KindWord { get { return Word(Kind); } }

        /// <summary>
        /// A known kind adds the connection count and an unknown kind adds the error code when
        /// there is one. Examples: ras=vpn rasN=1, ras=? rasErr=632, or just ras=? when no code was
        /// recorded.
        /// </summary>
        public string Describe()
        {
            string keys = "ras=" + Word(Kind);
            if (Kind != RasLinkKind.Unknown) keys += " rasN=" + Total.ToString(CultureInfo.InvariantCulture);
            else if (ErrorCode != 0) keys += " rasErr=" + ErrorCode.ToString(CultureInfo.InvariantCulture);
            return keys;
        }

        /// <summary>
        /// Unknown and any unlisted value print as ?.
        /// </summary>
        static string Word(RasLinkKind kind)
        {
            switch (kind)
            {
                case RasLinkKind.None: return "none";
                case RasLinkKind.Provider: return "provider";
                case RasLinkKind.Vpn: return "vpn";
                case RasLinkKind.Other: return "other";
                default: return "?";
            }
        }
    }

    public static class RasConnections
    {
        /// <summary>
        /// Field widths of the native structures; the +1 on string fields leaves room for the
        /// terminating null.
        /// </summary>
        const int RasMaxEntryName = 256;
        const int RasMaxDeviceType = 16;
        const int RasMaxDeviceName = 128;
        const int MaxPath = 260;
        /// <summary>
        /// RAS return codes: 603 means the buffer was too small and the required size has been
        /// written back; 632 means the dwSize in the buffer did not match.
        /// </summary>
        const int ErrorBufferTooSmall = 603;
        const int ErrorInvalidSize = 632;
        /// <summary>
        /// Upper bounds on counts accepted from the API; larger values are treated as a failure and
        /// never allocated.
        /// </summary>
        const int SaneConnectionLimit = 64;
        const int SaneEntryLimit = 128;
        const string VpnDeviceType = "vpn";

        /// <summary>
        /// Device types counted as a provider's dial-up link, compared trimmed and
        /// case-insensitively.
        /// </summary>
        static readonly string[] ProviderDeviceTypes = new string[]
        {
            "PPPoE", "modem", "isdn", "SERIAL", "PARALLEL", "IRDA", "ATM",
            "SW56", "SONET", "FRAMERELAY", "x25", "pad",
        };

        /// <summary>
        /// Managed mirror of RASCONN. Pack = 4 and the field sizes fix Marshal.SizeOf, which is
        /// written into dwSize and used as the stride between records, so this layout must match
        /// what rasapi32 expects or the call fails with 632.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        struct RasConn
        {
            public int dwSize;
            public IntPtr hrasconn;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RasMaxEntryName + 1)]
            public string szEntryName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RasMaxDeviceType + 1)]
            public string szDeviceType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RasMaxDeviceName + 1)]
            public string szDeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
            public string szPhonebook;
            public int dwSubEntry;
            public Guid guidEntry;
        }

        /// <summary>
        /// Managed mirror of RASENTRYNAME, read the same way, with its own size as the stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RasEntryName
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RasMaxEntryName + 1)]
            public string szEntryName;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath + 1)]
            public string szPhonebookPath;
        }

        /// <summary>
        /// Returns a RAS error code; lpcb carries the buffer size in bytes in and the required size
        /// out, and lpcConnections the number of records written.
        /// </summary>
        [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW", CharSet = CharSet.Unicode)]
        static extern int RasEnumConnections(IntPtr lprasconn, ref int lpcb, ref int lpcConnections);

        /// <summary>
        /// PhonebookEntryNamesCore passes a zero phonebook pointer, which asks for entries from all
        /// phonebooks.
        /// </summary>
        [DllImport("rasapi32.dll", EntryPoint = "RasEnumEntriesW", CharSet = CharSet.Unicode)]
        static extern int RasEnumEntries(IntPtr reserved, IntPtr lpszPhonebook, IntPtr lprasentryname, ref int lpcb, ref int lpcEntries);

        // Имена всех подключений из телефонных книг. При неудаче — пустой список,
        // без исключения.
        public static IList<string> PhonebookEntryNames()
        {
            bool failed;
            return PhonebookEntryNames(out failed);
        }

        // То же, но с признаком того, что перечисление не удалось.
        public static IList<string> PhonebookEntryNames(out bool failed)
        {
            failed = false;
            try
            {
                bool oneEntry;
                // The core's failed flag covers API errors and implausible sizes or counts;
                // exceptions are handled below.
                IList<string> names = PhonebookEntryNamesCore(out oneEntry);
                failed = oneEntry;
                return names;
            }
            catch (DllNotFoundException)
            {
                // No RAS on this system: there are no phonebook entries.
                return new string[0];
            }
            catch (Exception)
            {
                // Any other exception is reported as a failed enumeration, still with an empty
                // list.
                failed = true;
                return new string[0];
            }
        }

        /// <summary>
        /// Tries a one-entry buffer first; on 603 the API has written the required byte size, so
        /// the buffer is replaced with one of that size and the call repeated once. Example: three
        /// entries of size E report 3E bytes, fit is 3, and each of the three slots gets its dwSize
        /// before the second call.
        /// </summary>
        static IList<string> PhonebookEntryNamesCore(out bool failed)
        {
            failed = false;
            int entrySize = Marshal.SizeOf(typeof(RasEntryName));
            IntPtr buffer = Marshal.AllocHGlobal(entrySize);
            try
            {
                int bufferSize = entrySize;
                int count = 0;
                Marshal.WriteInt32(buffer, entrySize);

                int result = RasEnumEntries(IntPtr.Zero, IntPtr.Zero, buffer, ref bufferSize, ref count);
                if (result == ErrorBufferTooSmall)
                {
                    // Freed and zeroed before any early return, so the finally block does not free
                    // it a second time.
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    int fit = bufferSize / entrySize;
                    // A reported size that is zero, smaller than one record, or beyond 128 records
                    // is treated as failed.
                    if (bufferSize <= 0 || fit <= 0 || fit > SaneEntryLimit)
                    {
                        failed = true;
                        return new string[0];
                    }

                    buffer = Marshal.AllocHGlobal(bufferSize);
                    for (int i = 0; i < fit; i++)
                        Marshal.WriteInt32(buffer, i * entrySize, entrySize);

                    count = 0;
                    result = RasEnumEntries(IntPtr.Zero, IntPtr.Zero, buffer, ref bufferSize, ref count);
                }

                // A nonzero code from either call, or a count above the limit, is a failure; zero
                // entries is a valid empty result.
                if (result != 0 || count > SaneEntryLimit)
                {
                    failed = true;
                    return new string[0];
                }
                if (count <= 0) return new string[0];

                List<string> names = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    // The record address is computed in 64 bits, stepping by the managed struct
                    // size.
                    IntPtr entry = new IntPtr(buffer.ToInt64() + (long)i * entrySize);
                    RasEntryName record = (RasEntryName)Marshal.PtrToStructure(entry, typeof(RasEntryName));
                    string name = record.szEntryName ?? string.Empty;
                    // Пустые имена и имена с точкой в начале пропускаются.
                    if (name.Length > 0 && name[0] != '.') names.Add(name);
                }
                return names;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Every exception, a missing DLL or entry point included, yields an Unknown snapshot with
        /// error code 0 instead of propagating.
        /// </summary>
        public static RasSnapshot Inspect()
        {
            try
            {
                return InspectCore();
            }
            catch (DllNotFoundException)
            {
                return new RasSnapshot(RasLinkKind.Unknown, 0, 0);
            }
            catch (EntryPointNotFoundException)
            {
                return new RasSnapshot(RasLinkKind.Unknown, 0, 0);
            }
            catch (Exception)
            {
                return new RasSnapshot(RasLinkKind.Unknown, 0, 0);
            }
        }

        /// <summary>
        /// The same two-call pattern as PhonebookEntryNamesCore: a one-record buffer, then one
        /// retry sized from the reported byte count when the API answers 603.
        /// </summary>
        static RasSnapshot InspectCore()
        {
            int entrySize = Marshal.SizeOf(typeof(RasConn));
            IntPtr buffer = Marshal.AllocHGlobal(entrySize);
            try
            {
                int bufferSize = entrySize;
                int count = 0;
                Marshal.WriteInt32(buffer, entrySize);

                int result = RasEnumConnections(buffer, ref bufferSize, ref count);
                if (result == ErrorBufferTooSmall)
                {
                    Marshal.FreeHGlobal(buffer);
                    buffer = IntPtr.Zero;
                    int fit = bufferSize / entrySize;
                    // An unusable reported size ends with Unknown and error code 603 in the
                    // snapshot.
                    if (bufferSize <= 0 || entrySize <= 0 || fit <= 0 || fit > SaneConnectionLimit)
                        return new RasSnapshot(RasLinkKind.Unknown, 0, result);

                    buffer = Marshal.AllocHGlobal(bufferSize);
                    for (int i = 0; i < fit; i++)
                        Marshal.WriteInt32(buffer, i * entrySize, entrySize);

                    count = 0;
                    result = RasEnumConnections(buffer, ref bufferSize, ref count);
                }

                // Both 632 and any other nonzero code are kept in the snapshot's ErrorCode.
                if (result == ErrorInvalidSize)
                    return new RasSnapshot(RasLinkKind.Unknown, 0, result);

                if (result != 0)
                    return new RasSnapshot(RasLinkKind.Unknown, 0, result);

                // No active connections is a definite None, not Unknown.
                if (count <= 0)
                    return new RasSnapshot(RasLinkKind.None, 0, 0);

                // An implausible count is Unknown with error code 0, so it logs as ras=? without
                // rasErr.
                if (count > SaneConnectionLimit)
                    return new RasSnapshot(RasLinkKind.Unknown, 0, 0);

                List<string> types = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    IntPtr entry = new IntPtr(buffer.ToInt64() + (long)i * entrySize);
                    RasConn record = (RasConn)Marshal.PtrToStructure(entry, typeof(RasConn));
                    // Only the device type is kept; a null string becomes empty, which Classify
                    // counts as Other.
                    types.Add(record.szDeviceType ?? string.Empty);
                }

                return new RasSnapshot(Classify(types), count, 0);
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// A vpn device anywhere returns Vpn at once, ahead of any other type. Otherwise a single
        /// unlisted type makes the result Other, and only a list made entirely of provider types
        /// gives Provider. Examples: PPPoE and modem give Provider; PPPoE and VPN with surrounding
        /// spaces give Vpn after trimming; PPPoE and an unlisted type give Other. A null or empty
        /// list gives None.
        /// </summary>
        public static RasLinkKind Classify(IList<string> deviceTypes)
        {
            if (deviceTypes == null || deviceTypes.Count == 0)
                return RasLinkKind.None;

            bool sawProvider = false;
            bool sawOther = false;
            foreach (string raw in deviceTypes)
            {
                string type = (raw ?? string.Empty).Trim();
                if (String.Equals(type, VpnDeviceType, StringComparison.OrdinalIgnoreCase))
                    return RasLinkKind.Vpn;
                if (IsProviderType(type)) sawProvider = true;
                else sawOther = true;
            }

            if (sawOther) return RasLinkKind.Other;
            if (!sawProvider) return RasLinkKind.Other;
            return RasLinkKind.Provider;
        }

        static bool IsProviderType(string type)
        {
            foreach (string candidate in ProviderDeviceTypes)
                if (String.Equals(type, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
