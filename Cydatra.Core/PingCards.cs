/*
 * Lists the local IPv4 addresses of physical network cards, ordered by interface metric. An
 * adapter is skipped if it is down, loopback, a tunnel or the app's own adapter. Read runs at most
 * one background read at a time; it walks the native GetAdaptersAddresses list and falls back to
 * NetworkInterface when that fails. Callers wait no longer than the deadline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Cydatra.Core
{
	public static class PingCards
	{
		public const int DeadlineMs = 1000;

		public const int IfTypePpp = 23;
		public const int IfTypeLoopback = 24;
		public const int IfTypePropVirtual = 53;
		public const int IfTypeTunnel = 131;

		/// <summary>
		/// Proprietary-virtual and tunnel interface types match at once. PPP links are exempt only
		/// from the looser " vpn" and "tun " checks.
		/// </summary>
		public static bool IsTunnelAdapter(string name, string description, int ifType)
		{
			if (ifType == IfTypePropVirtual || ifType == IfTypeTunnel)
				return true;

			// The joining space lets " vpn" match a description that starts with "VPN".
			string lower = ((name ?? string.Empty) + " " + (description ?? string.Empty)).ToLowerInvariant();
			if (lower.Contains("wintun") || lower.Contains("wireguard") || lower.Contains("tap-"))
				return true;

			if (ifType != IfTypePpp && (lower.Contains(" vpn") || lower.Contains("tun ")))
				return true;

			return NetworkRoutes.IsLikelyVpnOrVirtualAdapter(name, description,
				NetworkInterfaceType.Unknown);
		}

		public static bool IsOwnAdapter(string name, string description)
		{
			string n = (name ?? string.Empty).Trim();
			string d = (description ?? string.Empty).Trim();
			return n.StartsWith("Cydatra", StringComparison.OrdinalIgnoreCase)
				|| d.StartsWith("Cydatra", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsCardAdapter(PingCardAdapter adapter)
		{
			return adapter != null && adapter.IsUp && adapter.IfType != IfTypeLoopback
				&& !IsOwnAdapter(adapter.Name, adapter.Description)
				&& !IsTunnelAdapter(adapter.Name, adapter.Description, adapter.IfType);
		}

		/// <summary>
		/// Link-local 169.254.x.x, all-zero and loopback addresses are dropped. The rest are sorted
		/// by ascending metric and deduplicated by text, so the lowest-metric copy is kept. OrderBy
		/// is stable, so equal metrics keep adapter order; this includes the all-zero metrics from
		/// ReadManaged.
		/// </summary>
		public static IList<IPAddress> Order(IEnumerable<PingCardAdapter> adapters)
		{
			var pairs = new List<KeyValuePair<int, IPAddress>>();
			foreach (PingCardAdapter adapter in adapters ?? Enumerable.Empty<PingCardAdapter>())
				if (IsCardAdapter(adapter))
					foreach (IPAddress address in adapter.Addresses)
						if (address != null && address.AddressFamily == AddressFamily.InterNetwork
							&& !IPAddress.IsLoopback(address))
						{
							byte[] b = address.GetAddressBytes();
							if (b[0] == 169 && b[1] == 254) continue;
							if (b.All(x => x == 0)) continue;
							pairs.Add(new KeyValuePair<int, IPAddress>(adapter.Metric, address));
						}

			var cards = new List<IPAddress>();
			var seen = new HashSet<string>(StringComparer.Ordinal);
			foreach (KeyValuePair<int, IPAddress> pair in pairs.OrderBy(p => p.Key))
				if (seen.Add(pair.Value.ToString()))
					cards.Add(pair.Value);
			return cards;
		}

		private static readonly object _gate = new object();
		private static Task<IList<IPAddress>> _reading;

		public static IList<IPAddress> Read()
		{
			return ReadWith(ReadAdapters, DeadlineMs);
		}

		/// <summary>
		/// Concurrent callers share the read already in flight, and a new read starts only once it
		/// has completed. A caller that times out gets an empty list while the read keeps running,
		/// so a later caller may reuse its result. An exception also yields an empty list.
		/// </summary>
		internal static IList<IPAddress> ReadWith(Func<IList<PingCardAdapter>> source, int deadlineMs)
		{
			Task<IList<IPAddress>> read;
			lock (_gate)
			{
				if (_reading == null || _reading.IsCompleted)
					_reading = Task.Factory.StartNew(() => Order(source()), TaskCreationOptions.LongRunning);
				read = _reading;
			}

			try
			{
				if (!read.Wait(deadlineMs))
					return new List<IPAddress>();

				return read.Result;
			}
			catch (Exception)
			{
				return new List<IPAddress>();
			}
		}

		private static IList<PingCardAdapter> ReadAdapters()
		{
			try
			{
				IList<PingCardAdapter> cards = ReadNative();
				if (cards != null)
					return cards;
			}
			catch (Exception) { }
			return ReadManaged();
		}

		private static IList<PingCardAdapter> ReadManaged()
		{
			var cards = new List<PingCardAdapter>();
			foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
			{
				var addresses = new List<IPAddress>();
				foreach (UnicastIPAddressInformation unicast in iface.GetIPProperties().UnicastAddresses)
					addresses.Add(unicast.Address);
				// The metric is passed as 0 for every adapter.
				cards.Add(new PingCardAdapter(iface.Name, iface.Description,
					(int)iface.NetworkInterfaceType, iface.OperationalStatus == OperationalStatus.Up, 0,
					addresses));
			}
			return cards;
		}

		private const uint AfInet = 2;
		private const uint GaaSkipAnycast = 0x0002;
		private const uint GaaSkipMulticast = 0x0004;
		private const uint GaaSkipDnsServer = 0x0008;
		private const uint ErrorBufferOverflow = 111;
		private const int IfOperStatusUp = 1;

		[DllImport("iphlpapi.dll", ExactSpelling = true)]
		private static extern uint GetAdaptersAddresses(uint family, uint flags, IntPtr reserved,
			IntPtr addresses, ref uint size);

		/// <summary>
		/// Returns null if the call still fails, so ReadAdapters falls back. The buffer starts at
		/// 16 KB, and on overflow the call writes the size it needs, so the buffer is reallocated
		/// up to three times. The finally block frees the last buffer on every path.
		/// </summary>
		private static IList<PingCardAdapter> ReadNative()
		{
			uint size = 16 * 1024;
			IntPtr buffer = IntPtr.Zero;
			try
			{
				uint result = ErrorBufferOverflow;
				for (int attempt = 0; attempt < 3 && result == ErrorBufferOverflow; attempt++)
				{
					if (buffer != IntPtr.Zero)
						Marshal.FreeHGlobal(buffer);
					buffer = Marshal.AllocHGlobal((int)size);
					result = GetAdaptersAddresses(AfInet,
						GaaSkipAnycast | GaaSkipMulticast | GaaSkipDnsServer,
						IntPtr.Zero, buffer, ref size);
				}
				if (result != 0)
					return null;

				// This is the byte just past Ipv4Metric; a row whose Length falls short of it gets
				// metric 0.
				int metricOffset = (int)Marshal.OffsetOf(typeof(IpAdapterAddresses), "Ipv4Metric") + 4;
				var cards = new List<PingCardAdapter>();
				IntPtr current = buffer;
				// The guard counters cap the walks at 4096 adapters and 256 addresses per adapter,
				// so a bad list cannot loop forever.
				for (int guard = 0; current != IntPtr.Zero && guard < 4096; guard++)
				{
					var row = (IpAdapterAddresses)Marshal.PtrToStructure(current,
						typeof(IpAdapterAddresses));
					current = row.Next;

					var addresses = new List<IPAddress>();
					IntPtr unicast = row.FirstUnicastAddress;
					for (int u = 0; unicast != IntPtr.Zero && u < 256; u++)
					{
						var entry = (IpAdapterUnicastAddress)Marshal.PtrToStructure(unicast,
							typeof(IpAdapterUnicastAddress));
						unicast = entry.Next;

						IntPtr sockaddr = entry.Sockaddr;
						// In sockaddr_in the family takes the first two bytes and the port the
						// next two, so the IPv4 address sits at offset 4.
						if (sockaddr == IntPtr.Zero || entry.SockaddrLength < 8)
							continue;
						if (Marshal.ReadInt16(sockaddr) != AfInet)
							continue;
						byte[] ip = new byte[4];
						Marshal.Copy(sockaddr + 4, ip, 0, 4);
						addresses.Add(new IPAddress(ip));
					}

					// A null name pointer becomes an empty string, and a metric above int.MaxValue
					// is clamped to it.
					cards.Add(new PingCardAdapter(
						row.FriendlyName == IntPtr.Zero
							? string.Empty : Marshal.PtrToStringUni(row.FriendlyName),
						row.Description == IntPtr.Zero
							? string.Empty : Marshal.PtrToStringUni(row.Description),
						(int)row.IfType, row.OperStatus == IfOperStatusUp,
						row.Length >= metricOffset
							? (int)Math.Min((uint)int.MaxValue, row.Ipv4Metric) : 0,
						addresses));
				}
				return cards;
			}
			finally
			{
				if (buffer != IntPtr.Zero)
					Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Mirrors the native IP_ADAPTER_ADDRESSES layout up to Ipv6Metric; field order and sizes
		/// must match it for PtrToStructure and the Ipv4Metric offset.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct IpAdapterAddresses
		{
			public uint Length;
			public uint IfIndex;
			public IntPtr Next;
			public IntPtr AdapterName;
			public IntPtr FirstUnicastAddress;
			public IntPtr FirstAnycastAddress;
			public IntPtr FirstMulticastAddress;
			public IntPtr FirstDnsServerAddress;
			public IntPtr DnsSuffix;
			public IntPtr Description;
			public IntPtr FriendlyName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] PhysicalAddress;
			public uint PhysicalAddressLength;
			public uint Flags;
			public uint Mtu;
			public uint IfType;
			public int OperStatus;
			public uint Ipv6IfIndex;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] ZoneIndices;
			public IntPtr FirstPrefix;
			public ulong TransmitLinkSpeed;
			public ulong ReceiveLinkSpeed;
			public IntPtr FirstWinsServerAddress;
			public IntPtr FirstGatewayAddress;
			public uint Ipv4Metric;
			public uint Ipv6Metric;
		}

		/// <summary>
		/// Only the leading fields are declared, which is enough to follow Next and read the socket
		/// address.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct IpAdapterUnicastAddress
		{
			public uint Length;
			public uint Flags;
			public IntPtr Next;
			public IntPtr Sockaddr;
			public int SockaddrLength;
		}
	}
}
