using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pelbeza.Sys.Net
{
	/// <summary>
	/// IPv4 facts of this machine's first working network adapter (loopback left out).
	/// </summary>
	public class IPHelper
	{
		/// <summary>
		/// Traffic counters and speed of an adapter, named after the Windows IP Helper row.
		/// </summary>
		public struct MIB_IFROW
		{
			public uint dwInOctets;
			public uint dwOutOctets;
			public uint dwSpeed;
		}

		/// <summary>
		/// This machine's IPv4 address, or null when there is no network.
		/// </summary>
		public IPAddress LocalIP
		{
			get
			{
				UnicastIPAddressInformation address;
				return LocalAdapter(out address) == null ? null : address.Address;
			}
		}

		/// <summary>
		/// The broadcast address of the local IPv4 network, or null when there is none.
		/// </summary>
		public IPAddress BroadcastAddress
		{
			get
			{
				UnicastIPAddressInformation address;
				if (LocalAdapter(out address) == null || address.IPv4Mask == null)
					return null;
				byte[] bytes = address.Address.GetAddressBytes();
				byte[] mask = address.IPv4Mask.GetAddressBytes();
				for (int i = 0; i < bytes.Length; i++)
					bytes[i] |= (byte)~mask[i];
				return new IPAddress(bytes);
			}
		}

		/// <summary>
		/// Counters of the local adapter; all zero when there is no network.
		/// </summary>
		public MIB_IFROW GetAdapterEntry
		{
			get
			{
				MIB_IFROW row = new MIB_IFROW();
				UnicastIPAddressInformation address;
				NetworkInterface adapter = LocalAdapter(out address);
				if (adapter != null)
				{
					IPv4InterfaceStatistics stats = adapter.GetIPv4Statistics();
					row.dwInOctets = unchecked((uint)stats.BytesReceived);
					row.dwOutOctets = unchecked((uint)stats.BytesSent);
					row.dwSpeed = (uint)Math.Min(adapter.Speed, uint.MaxValue);
				}
				return row;
			}
		}

		/// <summary>
		/// True unless the local adapter is a wireless one.
		/// </summary>
		public static bool IsWiredAdapter
		{
			get
			{
				UnicastIPAddressInformation address;
				NetworkInterface adapter = LocalAdapter(out address);
				return adapter == null || adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211;
			}
		}

		private static NetworkInterface LocalAdapter(out UnicastIPAddressInformation address)
		{
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (adapter.OperationalStatus != OperationalStatus.Up
					|| adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (UnicastIPAddressInformation info in adapter.GetIPProperties().UnicastAddresses)
				{
					if (info.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(info.Address))
					{
						address = info;
						return adapter;
					}
				}
			}
			address = null;
			return null;
		}
	}
}
