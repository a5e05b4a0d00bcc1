/*
 * Fills Windows Forms combo boxes with addresses a sample can send to or bind to, and checks
 * whether a local UDP endpoint is already in use. The broadcast combo starts with a fixed default
 * entry. It then adds IPv4 broadcast addresses derived from each up interface's address and mask,
 * followed by the multicast groups those interfaces report. The local combo lists wildcard, host
 * and loopback addresses, IPv4 first. The collision checks compare an endpoint with the system's
 * active UDP listeners by address text and port.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace Briderix.Snmp.Samples
{
	internal class AddressHelper
	{
		public const string IPv6MulticastAddress = "ff02::1";
		/// <summary>
		/// The IPv4 broadcast and IPv6 all-nodes addresses form one item, which becomes the first
		/// and default choice in the broadcast combo.
		/// </summary>
		public static string DefaultAddressString { get { return IPAddress.Broadcast.ToString() + " / " + IPv6MulticastAddress; } }

		#region Public Static Methods

		public static void FillBroadcastAddressCombo(ComboBox cbo)
		{
			cbo.Items.Clear();
            cbo.Items.Add(DefaultAddressString);
			cbo.Items.Add("192.168.0.255");

			string address;
			foreach (IPAddress ipAddress in GetBroadcastAddresses())
			{
				address = ipAddress.ToString();
                // Items.Contains drops duplicates from interfaces sharing a subnet, and the string
                // test skips text already inside the default entry, such as 255.255.255.255.
                if (!cbo.Items.Contains(address) && !DefaultAddressString.Contains(address))
                    cbo.Items.Add(address);
            }

            foreach (IPAddress ipAddress in GetMulticastAddresses())
            {
                address = ipAddress.ToString();
                if (!cbo.Items.Contains(address) && !DefaultAddressString.Contains(address))
					cbo.Items.Add(address);
            }

			cbo.SelectedIndex = 0;

			#region Auto size Width of DropDown
			using (Graphics g = cbo.CreateGraphics())
			{
				int width = cbo.DropDownWidth;
				foreach (string s in cbo.Items)
				{
					// Width is the measured text plus a scroll bar width and a fixed offset, and
					// the drop-down only grows.
					width = Math.Max((int)g.MeasureString(s.ToString(), cbo.Font).Width +
						SystemInformation.VerticalScrollBarWidth - 7, width);
				}
				if (width > cbo.DropDownWidth) cbo.DropDownWidth = width;
			}
			#endregion
		}

		public static void FillLocalAddressCombo(ComboBox cbo)
		{
			cbo.Items.Clear();

			#region GetIPAddresses()

			// Dns.GetHostEntry with an empty name resolves the local host, giving the machine's
			// own addresses.
			IPAddress[] addresses = Dns.GetHostEntry("").AddressList;
			// Order is IPv4 Any, host IPv4 addresses, IPv4 loopback, then the same three for IPv6,
			// and index 0 (IPv4 Any) is selected.
			cbo.Items.Add(IPAddress.Any);
			foreach (IPAddress ipAddress in addresses)
				if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
					cbo.Items.Add(ipAddress);
			cbo.Items.Add(IPAddress.Loopback);

			cbo.Items.Add(IPAddress.IPv6Any);
			foreach (IPAddress ipAddress in addresses)
				if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
					cbo.Items.Add(ipAddress);
			cbo.Items.Add(IPAddress.IPv6Loopback);

			cbo.SelectedIndex = 0;

			#region Auto size Width of DropDown
			using (Graphics g = cbo.CreateGraphics())
			{
				int width = cbo.DropDownWidth;
				foreach (IPAddress a in cbo.Items)
				{
					width = Math.Max((int)g.MeasureString(a.ToString(), cbo.Font).Width +
						SystemInformation.VerticalScrollBarWidth - 7, width);
				}
				if (width > cbo.DropDownWidth) cbo.DropDownWidth = width;
			}
			#endregion
			#endregion
		}

		#endregion

		#region Private Static Methods

		/// <summary>
		/// Gets the all multicast addresses on all Network Interfaces installed on the local machine.
		/// </summary>
		/// <returns>A list of IPAddress containing multicast addresses.</returns>
		private static List<IPAddress> GetMulticastAddresses()
		{
			List<IPAddress> v4 = new List<IPAddress>();
			List<IPAddress> v6 = new List<IPAddress>();
			// Interfaces without multicast support, or not up, are skipped. Every non-IPv4 group
			// goes to the second list, so IPv4 groups come first.
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (!networkInterface.SupportsMulticast) continue;
				if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
				foreach (IPAddressInformation multicastInfo in networkInterface.GetIPProperties().MulticastAddresses)
				{
					if (multicastInfo.Address.AddressFamily == AddressFamily.InterNetwork)
						v4.Add(multicastInfo.Address);
					else v6.Add(multicastInfo.Address);
				}
			}

			v4.AddRange(v6);
			return v4;
		}

		/// <summary>
		/// Gets the all broadcast addresses on all Network Interfaces installed on the local machine.
		/// </summary>
		/// <returns>A list of IPAddress containing broadcast addresses.</returns>
		private static List<IPAddress> GetBroadcastAddresses()
		{
			List<IPAddress> addresses = new List<IPAddress>();
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
				foreach (UnicastIPAddressInformation ipInfo in networkInterface.GetIPProperties().UnicastAddresses)
				{
					if (ipInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					// Only IPv4 addresses with a known mask yield a broadcast address. A failure
					// for one entry is swallowed so the rest still load.
					if (ipInfo.IPv4Mask == null) continue;

					try
					{
						IPAddress broadcast = GenerateBroadcastAddress(ipInfo.Address, ipInfo.IPv4Mask);
						if (broadcast.ToString() != ipInfo.Address.ToString())
							addresses.Add(broadcast);
					}
					catch { }
				}
			}

			return addresses;
		}

		private static IPAddress GenerateBroadcastAddress(IPAddress address, IPAddress subnetMask)
		{
			byte[] ipAdressBytes = address.GetAddressBytes();
			byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

			if (ipAdressBytes.Length != subnetMaskBytes.Length)
				throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

			byte[] broadcastAddress = new byte[ipAdressBytes.Length];
			for (int i = 0; i < broadcastAddress.Length; i++)
				broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));

			return new IPAddress(broadcastAddress);
		}

		public static bool CheckLocalEndPointCollision(IPEndPoint localEP, bool dualMode, out List<IPEndPoint> anyCollisions)
		{
			anyCollisions = null;
			if (localEP.Address.ToString() == IPAddress.Any.ToString() || localEP.Address.ToString() == IPAddress.IPv6Any.ToString())
			{
				if (AddressHelper.CheckLocalEndPointCollision(localEP)) return true;

				//Any or IPv6Any ... check both v4 and v6 that they do not equal this.localEP.Port
				anyCollisions = AddressHelper.CheckLocalEndPointCollision(localEP.AddressFamily, localEP.Port, dualMode);
				return false;
			}
			else
			{
				return AddressHelper.CheckLocalEndPointCollision(localEP);
			}
		}

		public static bool CheckLocalEndPointCollision(IPEndPoint localEP)
		{
			IPEndPoint[] activeUdpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();

			foreach (IPEndPoint aep in activeUdpListeners)
				if (aep.Address.ToString() == localEP.Address.ToString() && aep.Port == localEP.Port)
					return true;

			return false;
		}

		public static List<IPEndPoint> CheckLocalEndPointCollision(AddressFamily addressFamily, int port, bool dualMode)
		{
			IPEndPoint[] activeUdpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();

			List<IPEndPoint> anyCollisions = new List<IPEndPoint>();

			foreach (IPEndPoint aep in activeUdpListeners)
				if (aep.AddressFamily == addressFamily || (aep.AddressFamily == AddressFamily.InterNetworkV6 && dualMode == true))
					if (aep.Port == port) anyCollisions.Add(aep);

			return anyCollisions;
		}
		#endregion
	}
}
