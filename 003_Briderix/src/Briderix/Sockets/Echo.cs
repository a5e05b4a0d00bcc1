namespace Briderix.Sockets
{
	using System;
	using System.ComponentModel;
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;

	/// <summary>Represents the outcome of a single <see cref="Ping"/>.</summary>
	public class Echo
	{
		// Private constants.
		private const Int32 datagramHeaderSize = 28; // Default datagram header with no optional data.

		/// <summary>Component to parse the raw incoming ip datagram as an ICMP reply.</summary>
		/// <param name="type">The <see cref="AddressFamily"/> that decides whether the datagram is read as an ICMP or an ICMPv6 message.</param>
		/// <param name="ttl">The <see cref="Byte"/> value representing the number of hops before this datagram should die.</param>
		/// <param name="datagram">The payload <see cref="Datagram"/> that is a received ip datagram.</param>
		/// <param name="rtt">The <see cref="TimeSpan"/> that passed between sending the echo and receiving the datagram.</param>
		/// <param name="broadcast">If the datagram is part of a <see cref="Boolean"/> <paramref name="broadcast"/>.</param>
		internal static Echo CreateEcho(AddressFamily type, Int32 ttl, Datagram datagram, TimeSpan rtt, Boolean broadcast)
		{
			Ping.Status status = Ping.Status.Success;
			Byte icmpType = datagram.Buffer[datagram.Offset];
			Byte icmpCode = datagram.Buffer[datagram.Offset + 1];
			if (type == AddressFamily.InterNetwork)
			{
				switch (icmpType)
				{
					case 0: break;
					case 3:
						{
							switch (icmpCode)
							{
								case 0: status = Ping.Status.NetworkUnreachable; break;
								case 1: status = Ping.Status.HostUnreachable; break;
								case 2: status = Ping.Status.ProtocolUnreachable; break;
								case 3: status = Ping.Status.PortUnreachable; break;
								case 4: status = Ping.Status.BadIpOption; break;
								case 5: status = Ping.Status.BadRoute; break;
								default: status = Ping.Status.HostUnreachable; break;
							}
						}
						break;
					case 4: status = Ping.Status.SourceQuench; break;
					case 11:
						{
							switch (icmpCode)
							{
								case 0: status = Ping.Status.TtlExpiredTransit; break;
								case 1: status = Ping.Status.TtlExpiredReassembly; break;
								default: break;
							}
						}
						break;
					case 12: status = Ping.Status.ParameterProblem; break;
					default: status = Ping.Status.BadRequest; break;
				}
			}
			else
			{
				switch (icmpType)
				{
					case 1:
						{
							switch (icmpCode)
							{
								case 0: status = Ping.Status.NetworkUnreachable; break;
								case 1: status = Ping.Status.Prohibited; break;
								case 3: status = Ping.Status.HostUnreachable; break;
								case 4: status = Ping.Status.PortUnreachable; break;
								default: status = Ping.Status.HostUnreachable; break;
							}
						}
						break;
					case 2: status = Ping.Status.PacketTooBig; break;
					case 3:
						{
							switch (icmpCode)
							{
								case 0: status = Ping.Status.TtlExpiredTransit; break;
								case 1: status = Ping.Status.TtlExpiredReassembly; break;
								default: break;
							}
						}
						break;
					case 4: status = Ping.Status.ParameterProblem; break;
					case 129: break;
					default: status = Ping.Status.BadRequest; break;
				}
			}

			Byte[] payload = new Byte[0];
			Int32 payloadLength = datagram.Count - datagram.Offset - 8;
			if (status == Ping.Status.Success && payloadLength > 0) payload = new Byte[payloadLength];
			Array.Copy(datagram.Buffer, datagram.Offset + 8, payload, 0, payload.Length);
			return new Echo(ttl, status, rtt, datagram.Origin.Address, payload, broadcast);
		}

		internal Echo(Int32 Ttl, Ping.Status Status, TimeSpan RoundTripTime, IPAddress Address, Byte[] Data, Boolean Broadcast)
		{
			this.Ttl = Ttl;
			this.Status = Status;
			this.RoundTripTime = RoundTripTime;
			this.Address = Address;
			this.Data = Data;
			this.Broadcast = Broadcast;
		}

		override public String ToString()
		{
			return Status + " (" + Address + ") bytes=" + (Data == null ? "0" : Data.Length.ToString()) + " time=" + (RoundTripTime.TotalMilliseconds == 0d ? "<1" : RoundTripTime.TotalMilliseconds.ToString()) + "ms";
		}

		/// <summary>The <see cref="TimeSpan"/>.</summary>
		readonly public TimeSpan RoundTripTime;
		/// <summary>The received <see cref="IPAddress"/>.</summary>
		readonly public IPAddress Address;
		/// <summary>If the ping were a <see cref="Boolean"/> broadcast.</summary>
		readonly public Boolean Broadcast;
		/// <summary>The associated <see cref="Byte"/>[] of data.</summary>
		readonly public Byte[] Data;
		/// <summary>The <see cref="Ping.Status"/> result of the ping.</summary>
		readonly public Ping.Status Status;
		/// <summary>The <see cref="Int32"/> number of hops before the ping timed out.</summary>
		readonly public Int32 Ttl;
	}

	/// <summary>Class to hold host data as specified by <see cref="Proxy"/>.</summary>
	[Serializable(), TypeConverter(typeof(ExpandableObjectConverter))]
	public class Proxy
	{
		/// <summary>Instantiates a new <see cref="Proxy"/>.</summary>
		public Proxy()
		{
			this.Type = ProxyType.None;
			this.Password = this.Username = String.Empty;
			this.RemoteEndPoint = new IPEndPoint();
		}

		/// <summary>Gets or sets the <see cref="IPEndPoint"/> to connect to when connecting through the specified proxy server type.</summary>
		[Description("IPEndPoint of the server proxy to connect to."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPoint RemoteEndPoint { get; set; }
		/// <summary>Gets or sets the <see cref="String"/> password to send to the server proxy.</summary>
		[Description("The password to send to the server proxy. Not used for Socks4."), DefaultValue("")]
		public String Password { get; set; }
		/// <summary>Gets or sets the <see cref="ProxyType"/>.</summary>
		[Description("The type of server proxy desired."), DefaultValue(ProxyType.None)]
		public ProxyType Type { get; set; }
		/// <summary>Gets or sets the <see cref="String"/> username to send to the server proxy.</summary>
		[Description("The username to send to the server proxy."), DefaultValue("")]
		public String Username { get; set; }
	}
}
