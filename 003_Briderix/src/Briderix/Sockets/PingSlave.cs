namespace Briderix.Sockets
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using System.Runtime.InteropServices;
	using System.Security;
	using System.Security.Permissions;

	/// <summary>Encapsulates an <see cref="Ping"/> send operation.</summary>
	public class PingSlave
	{
		// Private fields.
		private readonly Socket socket;
		private IPAddress localAddress;
		private Ping.Type type;

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern IntPtr IcmpCreateFile();

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern IntPtr Icmp6CreateFile();

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern Boolean IcmpCloseHandle(IntPtr handle);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern int IcmpSendEcho(IntPtr icmpHandle, Int32 destinationAddress, IntPtr requestData, Int16 requestSize, ref PingOptions requestOptions, IntPtr replyBuffer, Int32 replySize, Int32 timeout);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern int Icmp6SendEcho2(IntPtr icmpHandle, IntPtr @event, IntPtr apc, IntPtr apcContext, ref SockAddrIn6 sourceSocketAddress, ref SockAddrIn6 destinationSocketAddress, IntPtr requestData, Int16 requestSize, ref PingOptions requestOptions, IntPtr replyBuffer, Int32 replySize, Int32 timeout);

		/// <summary>
		/// The lock is static, so receive loops are serialized across every PingSlave, not just
		/// within one instance.
		/// </summary>
		private static Object syncroot = new Object();

		[StructLayout(LayoutKind.Sequential)]
		internal struct SockAddrIn6
		{
			public Int16 Family;
			public UInt16 Port;
			public UInt32 FlowInfo;
			/// <summary>
			/// Address must be exactly 16 bytes to marshal into this fixed-size field.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public Byte[] Address;
			public UInt32 ScopeId;

			internal SockAddrIn6(Byte[] Address)
			{
				// 23 is AF_INET6 in Winsock.
				this.Family = 23;
				this.Port = 0;
				this.FlowInfo = 0;
				this.Address = Address;
				this.ScopeId = 0;
			}
		}

		/// <summary>
		/// Sequential layout keeps the field order the native ICMP functions read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct PingOptions
		{
			public Byte Ttl;
			public Byte Tos;
			public Byte Flags;
			public Byte OptionsSize;
			public IntPtr OptionsData;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct EchoReplyNative
		{
			public UInt32 Address;
			public Ping.Status Status;
			public UInt32 RoundTripTime;
			public UInt16 DataSize;
			public UInt16 Reserved;
			public IntPtr DataPointer;
			public PingOptions Options;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
			public String Data;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct EchoReply6Native
		{
			public Ipv6NativeAddress Address;
			public Ping.Status Status;
			public UInt32 RoundTripTicks;
		}

		/// <summary>
		/// Pack = 1 removes padding after Port, giving 2 + 4 + 16 + 4 = 26 bytes with no gaps.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct Ipv6NativeAddress
		{
			public UInt16 Port;
			public UInt32 FlowInfo;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public Byte[] Address;
			public UInt32 ScopeId;
		}

		/// <summary>Creates a new <see cref="PingSlave"/> using the given <paramref name="localAddress"/> to bind and <paramref name="type"/> to identify.</summary>
		/// <param name="localAddress">The <see cref="IPAddress"/> to bind to a socket in case of a <see cref="Ping.Type.Raw"/> <see cref="Ping"/>.</param>
		/// <param name="type">The identification mode to use.</param>
		[System.Security.SecuritySafeCritical()]
		public PingSlave(IPAddress localAddress, Ping.Type type)
		{
			// A failed assert is swallowed, and construction continues either way.
			try
			{
				// Try to assert all permissions.
				new SocketPermission(PermissionState.Unrestricted).Assert();
			}
			catch { }

			this.localAddress = localAddress;
			this.type = type;
			// Only Raw mode opens a socket; the other mode leaves it null and goes through the
			// iphlpapi calls.
			if (this.type == Ping.Type.Raw)
			{
				// The protocol follows the local address family, so in Raw mode targets must share
				// that family.
				this.socket = new Socket(localAddress.AddressFamily, SocketType.Raw, localAddress.AddressFamily == AddressFamily.InterNetwork ? ProtocolType.Icmp : ProtocolType.IcmpV6);
				this.socket.Bind(new IPEndPoint(this.localAddress, 0));
			}
		}

		/// <summary>Sends echoes to the given <paramref name="address"/> with a <paramref name="ttl"/> and a <paramref name="timeout"/>.</summary>
		/// <param name="address">The <see cref="IPAddress"/> to sent echoes to.</param>
		/// <param name="data">The <see cref="Byte"/>[] data to sent in the echoes.</param>
		/// <param name="ttl">The <see cref="Byte"/> number of hops before the echo packet times out.</param>
		/// <param name="timeout">The <see cref="Int32"/> time in milliseconds before the echoes time out.</param>
		/// <param name="broadcast">Indicates whether to listen for multiple incoming echoes in case of <paramref name="broadcast"/>.</param>
		/// <returns>The return <see cref="Echo"/>[] of <see cref="Echo">Echoes</see>.</returns>
		public Echo[] GetEchoes(IPAddress address, Byte[] data, int ttl, int timeout, Boolean broadcast)
		{
			if (address == null) throw new ArgumentNullException("address", "null is not a valid IPAddress");
			// Null data is sent as an empty payload.
			data = data ?? new Byte[0];

			if (this.type == Ping.Type.Raw)
			{
				return this.RawEcho(address, data, ttl, timeout, broadcast);
			}
			else
			{
				return this.iCMPEcho(address, data, ttl, timeout, broadcast);
			}
		}

		[System.Security.SecuritySafeCritical()]
		private Echo[] RawEcho(IPAddress address, Byte[] data, int ttl, int timeout, Boolean broadcast)
		{
			try
			{
				// Try to assert all permissions.
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			}
			catch { }

			List<Echo> echoes = new List<Echo>();
			var recBuffer = new Byte[Math.Max(28 + data.Length, 56)];
			Byte[] buffer = recBuffer;

			this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			this.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ttl);
			if (broadcast) this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);
			PingPacket request = new PingPacket(data);
			Byte[] send = request.BuildPacket(address.AddressFamily);
			DateTime tick = DateTime.Now;
			IPEndPoint target = new IPEndPoint(address, 0);
			try
			{
				// Switch the asserted permission to socket access for sending.
				CodeAccessPermission.RevertAssert();
				new SocketPermission(PermissionState.Unrestricted).Assert();
			}
			catch { }
			this.socket.SendTo(send, send.Length, SocketFlags.None, target);

			try
			{
				lock (syncroot)
				{
					// Without broadcast the loop ends at the first matching reply. With broadcast
					// it runs until the timeout exception (10060, WSAETIMEDOUT) breaks it out.
					while (broadcast || echoes.Count == 0)
					{
						EndPoint remote;
						if (address.AddressFamily == AddressFamily.InterNetwork)
						{
							remote = new IPEndPoint(IPAddress.Any, 0);
						}
						else
						{
							remote = new IPEndPoint(IPAddress.IPv6Any, 0);
						}

						buffer = new byte[1024];
						int num = socket.ReceiveFrom(buffer, ref remote);

						// Elapsed time is counted from just before the send. Each ReceiveFrom can
						// still block for the full socket timeout.
						TimeSpan timespan = new TimeSpan(DateTime.Now.Ticks - tick.Ticks);
						// Packets skipped below don't extend the wait past the timeout.
						if (timespan.TotalMilliseconds > timeout) throw new SocketException(10060);

						var origin = remote as System.Net.IPEndPoint;

						// head is where the ICMP header starts. IPv4 raw sockets deliver a 20-byte
						// IP header in front of it; IPv6 raw sockets deliver no IP header.
						int head = address.AddressFamily == AddressFamily.InterNetwork ? 20 : 0;
						// The raw socket also reads back its own echo request (type 8, or 128 for IPv6).
						if (buffer[head] == 8 || buffer[head] == 128) continue;
						// An echo reply carries the request's identifier and sequence; an error message carries the request after its own header and the original IP header.
						int at = buffer[head] == 0 || buffer[head] == 129 ? head + 4 : head + 12 + (head == 0 ? 40 : (buffer[head + 8] & 0x0F) * 4);
						// Bytes 4-5 of the sent packet are its identifier. Replies that carry
						// another identifier or sequence belong to other pings, so they are
						// skipped.
						if (buffer[at] != send[4] || buffer[at + 1] != send[5] || buffer[at + 2] != request.sequenceBytes[0] || buffer[at + 3] != request.sequenceBytes[1]) continue;
						echoes.Add(Echo.CreateEcho(address.AddressFamily, ttl, new Datagram(buffer, head, num, null, origin), timespan, broadcast));
					}
				}
			}
			catch (SocketException ex)
			{
				// Only a timeout is absorbed; any other socket error propagates.
				if (ex.ErrorCode != 10060) throw ex;
				// The result is never empty. A timeout with no matching reply yields one
				// RequestTimedOut echo with zero round-trip time and the sent data.
				if (echoes.Count == 0) echoes.Add(new Echo(ttl, Ping.Status.RequestTimedOut, new TimeSpan(0), address, data, broadcast));
			}
			return echoes.ToArray();
		}

		[System.Security.SecuritySafeCritical()]
		private Echo[] iCMPEcho(IPAddress address, Byte[] data, int ttl, int timeout, Boolean broadcast)
		{
			try
			{
				// Try to assert all permissions.
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			}
			catch { }

			List<Echo> echoes = new List<Echo>();

			PingOptions options = new PingOptions();
			// The cast keeps only the low byte, so a ttl of 256 becomes 0.
			options.Ttl = (Byte)ttl;

			int rAddress;
			// Both unmanaged blocks are released only after all replies have been copied out.
			IntPtr SendData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, SendData, data.Length);
			IntPtr ReplyBuffer;

			if (address.AddressFamily == AddressFamily.InterNetwork)
			{
				// This leaves room for five reply entries, each sized with the request data. The
				// same SizeOf sets the stride used when reading entries back.
				int ReplySize = (Marshal.SizeOf(typeof(EchoReplyNative)) + data.Length) * 5;
				ReplyBuffer = Marshal.AllocHGlobal(ReplySize);
				IntPtr fd = IcmpCreateFile();
				// GetAddressBytes is in network order. BitConverter reads it in machine order, so
				// the int's bytes in memory stay in network order.
				Int32 dst = BitConverter.ToInt32(address.GetAddressBytes(), 0);
				// The return value is the number of reply entries written to ReplyBuffer; it is 0
				// when nothing came back.
				rAddress = IcmpSendEcho(fd, dst, SendData, (Int16)data.Length, ref options, ReplyBuffer, ReplySize, timeout);
				IcmpCloseHandle(fd);

				for (int i = 0; i < rAddress; i++)
				{
					// Entry i starts at ReplyBuffer + i * SizeOf(EchoReplyNative).
					IntPtr p = new IntPtr((Int64)ReplyBuffer + i * Marshal.SizeOf(typeof(EchoReplyNative)));
					EchoReplyNative e = (EchoReplyNative)Marshal.PtrToStructure(p, typeof(EchoReplyNative));
					data = new byte[e.DataSize];
					Marshal.Copy(e.DataPointer, data, 0, (int)e.DataSize);
					// RoundTripTime is in milliseconds; times 10000 gives 100-ns ticks, for
					// example 3 ms becomes 30000 ticks.
					echoes.Add(new Echo(ttl, e.Status, new TimeSpan(e.RoundTripTime * 10000), new IPAddress(e.Address), data, broadcast));
				}
			}
			else
			{
				int ReplySize = (Marshal.SizeOf(typeof(EchoReply6Native)) + data.Length) * 5;
				ReplyBuffer = Marshal.AllocHGlobal(ReplySize);
				IntPtr fd = Icmp6CreateFile();
				// apcContext holds the destination address and is passed as
				// destinationSocketAddress.
				var apcContext = new SockAddrIn6(address.GetAddressBytes());
				// A non-IPv6 localAddress falls back to IPv6Any as the source.
				var outSourceAddress = new SockAddrIn6((this.localAddress.AddressFamily == AddressFamily.InterNetworkV6 ? this.localAddress : IPAddress.IPv6Any).GetAddressBytes());
				rAddress = Icmp6SendEcho2(fd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref outSourceAddress, ref apcContext, SendData, (Int16)data.Length, ref options, ReplyBuffer, ReplySize, timeout);
				IcmpCloseHandle(fd);

				for (int i = 0; i < rAddress; i++)
				{
					IntPtr p = new IntPtr((Int64)ReplyBuffer + i * Marshal.SizeOf(typeof(EchoReply6Native)));
					EchoReply6Native e = (EchoReply6Native)Marshal.PtrToStructure(p, typeof(EchoReply6Native));
					// IPv6 echoes carry the request data, not bytes taken from the reply.
					echoes.Add(new Echo(ttl, e.Status, new TimeSpan(e.RoundTripTicks * 10000), new IPAddress(e.Address.Address), data, broadcast));
				}
			}

			Marshal.FreeHGlobal(SendData);
			Marshal.FreeHGlobal(ReplyBuffer);

			// If no replies came back, one RequestTimedOut echo is returned instead of an empty
			// array.
			if (echoes.Count == 0) echoes.Add(new Echo(ttl, Ping.Status.RequestTimedOut, new TimeSpan(0), address, data, broadcast));

			return echoes.ToArray();
		}
	}
}
