using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Cydatra.Core
{
	/// <summary>
	/// One established TCP connection from the kernel's table.
	/// </summary>
	public sealed class TcpConnectionRow
	{
		public int OwnerPid;
		public string RemoteAddress;
		public int RemotePort;
		public bool Established;

		public TcpConnectionRow()
		{
		}

		public TcpConnectionRow(int ownerPid, string remoteAddress, int remotePort, bool established)
		{
			OwnerPid = ownerPid;
			RemoteAddress = remoteAddress;
			RemotePort = remotePort;
			Established = established;
		}
	}

	/// <summary>
	/// One window's census of browser connections.
	/// </summary>
	public sealed class BrowserProxySample
	{
		public int Browsers;
		public int Outside;
		public int ToProxy;
	}

	/// <summary>
	/// Is the browser actually going through the tunnel proxy?
	///
	/// Measured from where the browser's own outgoing TCP connections point,
	/// read from the kernel's table via GetExtendedTcpTable.
	///
	/// The alarm needs <see cref="WindowsBeforeAlarm"/> consecutive windows
	/// with outside traffic and none to the proxy, and any proxy-port sample
	/// clears it for the rest of the run. The caller owns the cadence and
	/// must reset the instance whenever the watched tunnel stops.
	/// </summary>
	public sealed class BrowserProxyWatch
	{
		/// <summary>
		/// A single silent window must never raise the alarm.
		/// </summary>
		public const int WindowsBeforeAlarm = 3;

		static readonly string[] BrowserNames =
		{
			"chrome", "msedge", "firefox", "browser", "opera", "opera_gx", "vivaldi",
			"brave", "yandex", "iexplore", "chromium", "waterfox", "palemoon", "librewolf",
		};

		bool _everSawProxy;
		int _streak;
		bool _raised;

		public bool EverSawProxy { get { return _everSawProxy; } }
		public int Streak { get { return _streak; } }
		public bool Raised { get { return _raised; } }

		public void Reset()
		{
			_everSawProxy = false;
			_streak = 0;
			_raised = false;
		}

		public BrowserProxyVerdict Observe(BrowserProxySample sample)
		{
			if (sample == null) return BrowserProxyVerdict.Unknown;

			// Checked first, so a window with both proxy and outside connections counts as fine.
			// It also clears a raised alarm.
			if (sample.ToProxy > 0)
			{
				_everSawProxy = true;
				_streak = 0;
				_raised = false;
				return BrowserProxyVerdict.Fine;
			}

			if (_everSawProxy)
			{
				// Definitive for the whole run.
				return BrowserProxyVerdict.Fine;
			}

			if (sample.Outside <= 0)
			{
				// No evidence either way. Leaves the streak untouched.
				return BrowserProxyVerdict.Unknown;
			}

			// Saturates instead of wrapping negative, which would drop the streak back under the
			// threshold. Silent windows don't break the streak: outside, silent, outside, outside
			// raises the alarm on the fourth window.
			if (_streak < int.MaxValue) _streak++;
			// With WindowsBeforeAlarm at 3, outside windows one and two return Unknown. The third
			// and every later one return Bypassing until a proxy sample or Reset.
			if (_streak < WindowsBeforeAlarm) return BrowserProxyVerdict.Unknown;

			_raised = true;
			return BrowserProxyVerdict.Bypassing;
		}

		/// <summary>
		/// One window's census of browser connections: those to
		/// <paramref name="proxyPort"/> on loopback count as proxy traffic,
		/// those to public addresses count as outside.
		/// </summary>
		public static BrowserProxySample Summarize(IList<TcpConnectionRow> rows,
			Func<int, string> nameOf, int proxyPort)
		{
			// Observe maps a null sample to Unknown without touching its state.
			if (rows == null || nameOf == null) return null;

			var sample = new BrowserProxySample();
			// One name lookup per distinct PID per window.
			var names = new Dictionary<int, string>();
			var browser = new Dictionary<int, bool>();

			for (var index = 0; index < rows.Count; index++)
			{
				var row = rows[index];
				if (row == null || !row.Established) continue;

				// A proxyPort of zero or less disables proxy matching, so every public connection
				// counts as outside. Loopback on other ports and private addresses match neither
				// and are dropped.
				var toProxy = proxyPort > 0 && row.RemotePort == proxyPort && IsLoopback(row.RemoteAddress);
				var outside = !toProxy && IsExternalAddress(row.RemoteAddress);
				// Dropped before the name lookup, so a process with only local or private
				// connections is never counted in Browsers.
				if (!toProxy && !outside) continue;

				bool isBrowser;
				if (!browser.TryGetValue(row.OwnerPid, out isBrowser))
				{
					string name;
					if (!names.TryGetValue(row.OwnerPid, out name))
					{
						name = nameOf(row.OwnerPid);
						names[row.OwnerPid] = name;
					}
					isBrowser = IsBrowser(name);
					browser[row.OwnerPid] = isBrowser;
					// Counts distinct PIDs, not connections: one browser process with ten outside
					// connections adds 1 here and 10 to Outside.
					if (isBrowser) sample.Browsers++;
				}
				if (!isBrowser) continue;

				if (toProxy) sample.ToProxy++;
				else sample.Outside++;
			}
			return sample;
		}

		public static bool IsBrowser(string processName)
		{
			if (string.IsNullOrEmpty(processName)) return false;

			var name = processName.Trim();
			// Accepts both "firefox" and "firefox.exe". Otherwise the match is exact, so a name
			// with any extra suffix doesn't count.
			if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(0, name.Length - 4);
			}

			for (var index = 0; index < BrowserNames.Length; index++)
			{
				if (string.Equals(name, BrowserNames[index], StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		/// <summary>
		/// Public IPv4 internet only. RFC1918, link-local, loopback, CGNAT and
		/// multicast are excluded. IPv6 is not counted.
		/// </summary>
		public static bool IsExternalAddress(string address)
		{
			int first, second;
			if (!TryFirstTwoOctets(address, out first, out second)) return false;

			if (first == 0 || first == 127) return false;
			if (first == 10) return false;
			// 172.16 through 172.31 is private; 172.15.x and 172.32.x count as external.
			if (first == 172 && second >= 16 && second <= 31) return false;
			if (first == 192 && second == 168) return false;
			if (first == 169 && second == 254) return false;
			if (first == 100 && second >= 64 && second <= 127) return false;
			if (first >= 224) return false;   // multicast + class E + broadcast
			return true;
		}

		public static bool IsLoopback(string address)
		{
			int first, second;
			if (!TryFirstTwoOctets(address, out first, out second)) return false;
			return first == 127;
		}

		static bool TryFirstTwoOctets(string address, out int first, out int second)
		{
			first = -1;
			second = -1;
			if (string.IsNullOrEmpty(address)) return false;

			var parts = address.Split('.');
			// IPv6 text, and anything not in four dotted parts, is neither external nor loopback.
			// All four parts must parse as 0–255 even though only two are returned.
			// NumberStyles.None rejects signs and spaces.
			if (parts.Length != 4) return false;

			for (var index = 0; index < parts.Length; index++)
			{
				int value;
				if (!int.TryParse(parts[index], NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value)
					|| value < 0 || value > 255)
				{
					return false;
				}

				if (index == 0) first = value;
				else if (index == 1) second = value;
			}
			return true;
		}

		/// <summary>For the one status-change log line.</summary>
		public static string Describe(BrowserProxySample sample, int streak)
		{
			if (sample == null)
			{
				return "browsers=? outside=? proxy=? streak=" + streak.ToString(CultureInfo.InvariantCulture);
			}
			return "browsers=" + sample.Browsers.ToString(CultureInfo.InvariantCulture) +
				" outside=" + sample.Outside.ToString(CultureInfo.InvariantCulture) +
				" proxy=" + sample.ToProxy.ToString(CultureInfo.InvariantCulture) +
				" streak=" + streak.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Read access to the kernel's IPv4 TCP and UDP endpoint tables.
	/// </summary>
	public static class TcpTable
	{
		const int AfInet = 2;
		const int TcpTableOwnerPidAll = 5;
		const int TcpTableOwnerPidListener = 3;
		const int UdpTableOwnerPid = 1;

		const int TcpStateEstablished = 5;
		const int NoError = 0;
		const int ErrorInsufficientBuffer = 122;
		const int MaxRows = 20000;

		delegate int TableQuery(IntPtr table, ref int size);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern int GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort,
			int ipVersion, int tblClass, int reserved);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern int GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort,
			int ipVersion, int tblClass, int reserved);

		/// <summary>
		/// IPv4 endpoints in ESTABLISHED state, or null when the table can't
		/// be read. Callers must treat null as "unknown", never as "no
		/// connections".
		/// </summary>
		public static IList<TcpConnectionRow> Established()
		{
			return ReadTable(delegate(IntPtr table, ref int size)
			{
				return GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
			}, Parse);
		}

		/// <summary>
		/// IPv4 TCP listeners, or null when the table can't be read. Null
		/// reads as "unknown", never as "nothing listens".
		/// </summary>
		public static IList<ListeningPortRow> ListeningTcp()
		{
			return ReadTable(delegate(IntPtr table, ref int size)
			{
				return GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
			}, ParseTcpListeners);
		}

		/// <summary>
		/// IPv4 UDP endpoints, or null when the table can't be read.
		/// </summary>
		public static IList<ListeningPortRow> ListeningUdp()
		{
			return ReadTable(delegate(IntPtr table, ref int size)
			{
				return GetExtendedUdpTable(table, ref size, false, AfInet, UdpTableOwnerPid, 0);
			}, ParseUdpRows);
		}

		static IList<T> ReadTable<T>(TableQuery query, Func<IntPtr, IList<T>> parse)
		{
			IntPtr buffer = IntPtr.Zero;
			try
			{
				var size = 0;
				// A first call with no buffer only reports the size needed, normally as
				// ErrorInsufficientBuffer.
				var result = query(IntPtr.Zero, ref size);

				// The count can grow between the size query and the fill call.
				for (var attempt = 0; attempt < 4; attempt++)
				{
					if (result != ErrorInsufficientBuffer && result != NoError) return null;
					if (size <= 0) return null;

					if (buffer != IntPtr.Zero)
					{
						var stale = buffer;
						// Cleared before the free, so the finally block can't free the same buffer
						// a second time.
						buffer = IntPtr.Zero;
						Marshal.FreeHGlobal(stale);
					}

					buffer = Marshal.AllocHGlobal(size);
					result = query(buffer, ref size);
					// Parse copies out everything it needs before finally frees the buffer. After
					// four undersized fills the table reads as unknown.
					if (result == NoError) return parse(buffer);
				}
				return null;
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
			}
		}

		static IList<TcpConnectionRow> Parse(IntPtr buffer)
		{
			var count = Marshal.ReadInt32(buffer);
			// A count outside 0–20000 makes the whole table unknown (null), never a truncated
			// list.
			if (count < 0 || count > MaxRows) return null;

			var rows = new List<TcpConnectionRow>(count);
			var rowSize = Marshal.SizeOf(typeof(TcpRowOwnerPid));
			// Rows start after the 4-byte entry count; each TCP row is six uints, 24 bytes.
			var cursor = new IntPtr(buffer.ToInt64() + 4);
			for (var index = 0; index < count; index++)
			{
				var row = (TcpRowOwnerPid)Marshal.PtrToStructure(cursor, typeof(TcpRowOwnerPid));
				cursor = new IntPtr(cursor.ToInt64() + rowSize);

				// The all-states table is requested, so every row that isn't ESTABLISHED is
				// dropped here and every returned row has Established set.
				if (row.State != TcpStateEstablished) continue;
				rows.Add(new TcpConnectionRow(
					(int)row.OwningPid, FormatAddress(row.RemoteAddr), ToPort(row.RemotePort), true));
			}
			return rows;
		}

		static IList<ListeningPortRow> ParseTcpListeners(IntPtr buffer)
		{
			var count = Marshal.ReadInt32(buffer);
			if (count < 0 || count > MaxRows) return null;

			var rows = new List<ListeningPortRow>(count);
			var rowSize = Marshal.SizeOf(typeof(TcpRowOwnerPid));
			var cursor = new IntPtr(buffer.ToInt64() + 4);
			for (var index = 0; index < count; index++)
			{
				var row = (TcpRowOwnerPid)Marshal.PtrToStructure(cursor, typeof(TcpRowOwnerPid));
				cursor = new IntPtr(cursor.ToInt64() + rowSize);

				rows.Add(new ListeningPortRow((int)row.OwningPid, ToPort(row.LocalPort), IsLoopback(row.LocalAddr)));
			}
			return rows;
		}

		static IList<ListeningPortRow> ParseUdpRows(IntPtr buffer)
		{
			var count = Marshal.ReadInt32(buffer);
			if (count < 0 || count > MaxRows) return null;

			var rows = new List<ListeningPortRow>(count);
			var rowSize = Marshal.SizeOf(typeof(UdpRowOwnerPid));
			var cursor = new IntPtr(buffer.ToInt64() + 4);
			for (var index = 0; index < count; index++)
			{
				var row = (UdpRowOwnerPid)Marshal.PtrToStructure(cursor, typeof(UdpRowOwnerPid));
				cursor = new IntPtr(cursor.ToInt64() + rowSize);

				rows.Add(new ListeningPortRow((int)row.OwningPid, ToPort(row.LocalPort), IsLoopback(row.LocalAddr)));
			}
			return rows;
		}

		/// <summary>
		/// The IP-Helper address is packed with the FIRST octet in the LOW
		/// byte — "127.0.0.1" is 0x0100007F.
		/// </summary>
		static bool IsLoopback(uint localAddr)
		{
			return (localAddr & 0xFF) == 0x7F;
		}

		/// <summary>
		/// The port is stored in network byte order in the low 16 bits.
		/// </summary>
		static int ToPort(uint value)
		{
			// Worked example: port 443 is the bytes 01 BB, read as 0xBB01. The low byte 0x01
			// shifted up, plus 0xBB, gives 0x01BB = 443.
			return (((int)value & 0xFF) << 8) | (((int)(value >> 8)) & 0xFF);
		}

		static string FormatAddress(uint value)
		{
			return (value & 0xFF) + "." + ((value >> 8) & 0xFF) + "."
				+ ((value >> 16) & 0xFF) + "." + ((value >> 24) & 0xFF);
		}

		/// <summary>
		/// Pid → process name, or null for a process that was not in the
		/// snapshot.
		/// </summary>
		public static Func<int, string> ProcessNames()
		{
			var map = new Dictionary<int, string>();
			try
			{
				// The snapshot is taken once per call. A PID started later maps to null, which
				// IsBrowser rejects. If the snapshot fails, the map is empty, every window has no
				// outside traffic, and Observe never raises the alarm from it.
				var processes = System.Diagnostics.Process.GetProcesses();
				foreach (var process in processes)
				{
					try
					{
						map[process.Id] = process.ProcessName;
					}
					catch (Exception)
					{
						// A process that exited or refused access is skipped.
					}
					finally
					{
						process.Dispose();
					}
				}
			}
			catch (Exception)
			{
			}

			return delegate(int pid)
			{
				string name;
				return map.TryGetValue(pid, out name) ? name : null;
			};
		}

		/// <summary>
		/// Field order and size must match the native MIB_TCPROW_OWNER_PID row. Each port fills a
		/// whole uint, with only the low 16 bits used.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct TcpRowOwnerPid
		{
			public uint State;
			public uint LocalAddr;
			public uint LocalPort;
			public uint RemoteAddr;
			public uint RemotePort;
			public uint OwningPid;
		}

		/// <summary>
		/// MIB_UDPROW_OWNER_PID: local address, local port, owner pid.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct UdpRowOwnerPid
		{
			public uint LocalAddr;
			public uint LocalPort;
			public uint OwningPid;
		}
	}
}
