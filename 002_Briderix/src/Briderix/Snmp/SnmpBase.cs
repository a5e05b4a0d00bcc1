using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using IPEndPoint = Briderix.Sockets.IPEndPoint;
using System.Text;
using System.Security;
using System.Security.Permissions;

namespace Briderix.Snmp
{
	/// <summary>
	/// Serves as the base class for the Agent and Manager component classes.
	/// Encapsulates a UDP socket and provides common socket-related functionality.
	/// </summary>
	public class SnmpBase : SocketBase
	{
		bool DualModeSocket;
		//
		/// <summary>
		/// Encapsulates security-related values including engine IDs and associated times,
		/// username/password combinations, cryptographic keys, and encryption facilities.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)]
		public SessionSecurity Security = new SessionSecurity(Encoding.ASCII.GetBytes("Briderix.PowerSNMP"));
		//
		/// <summary>
		/// Encapsulates the management information bases (MIBs) to use for object value reference.
		/// </summary>
		public readonly MibNodes Mib = new MibNodes();
		//
		internal SnmpBase() {}
		//
		[SecuritySafeCritical]
		internal void SetIntSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
		{
			try {new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();} catch {}
			Socket.SetSocketOption(optionLevel, optionName, optionValue);
		}
		//
		[SecuritySafeCritical]
		internal void SetObjectSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue)
		{
			try {new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();} catch {}
			Socket.SetSocketOption(optionLevel, optionName, optionValue);
		}
		//
		[SecuritySafeCritical]
		internal void SetBoolSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
		{
			try {new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();} catch {}
			Socket.SetSocketOption(optionLevel, optionName, optionValue);
		}
		//
		[SecuritySafeCritical]
		internal void SetBytesSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
		{
			try {new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();} catch {}
			Socket.SetSocketOption(optionLevel, optionName, optionValue);
		}
		/// <summary>
		/// Prepares the underlying datagram socket for message exchanges. (Optionally supports broadcast.)
		/// </summary>
		/// <param name="localEP">The socket local IP address and UDP port number.</param>
		/// <param name="acceptBroadcast">True to accept datagrams from IP broadcast addresses.</param>
		[SecuritySafeCritical]
		public void Open(System.Net.IPEndPoint localEP, bool acceptBroadcast)
		{
			Open(localEP, acceptBroadcast, false);
		}
		/// <summary>
		/// Prepares the underlying datagram socket for message exchanges. (Optionally supports broadcast and Dual Mode.)
		/// </summary>
		/// <param name="localEP">The socket local IP address and UDP port number.</param>
		/// <param name="acceptBroadcast">True to accept datagrams from IP broadcast addresses.</param>
		/// <param name="dualMode">True to create a Dual Mode socket accepting both IPv4 and IPv6 requests simultaneously.</param>
		[SecuritySafeCritical]
		public void Open(System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode)
		{
			// socket setup
			// ------------
			try
			{
				//
				// check environment
				// -----------------
				if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 6 && dualMode) throw new PlatformNotSupportedException("Dual mode sockets are not supported by this version of Windows.");
				//
				// check args
				// ----------
				if (localEP.Address.ToString().StartsWith("::ffff")) {if (acceptBroadcast) throw new ArgumentException("acceptBroadcast must be false when using an IPv4-mapped IPv6 address.", "acceptBroadcast");}
				// Dual mode works only on an IPv6 socket, which then also carries IPv4 traffic as
				// mapped addresses.
				if (localEP.AddressFamily == AddressFamily.InterNetwork) {if (dualMode) throw new ArgumentException("Dual mode requires an IPv6 local endpoint.", "dualMode");}
				//
				// prepare socket
				// --------------
				try {new SocketPermission(PermissionState.Unrestricted).Assert();} catch {}
				// Any socket opened earlier is closed first, so calling Open again rebinds instead
				// of leaking a socket.
				Close();
				Socket = new Socket(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				if (dualMode)
				{
					// IPv6Only must be cleared before Bind, because the option cannot be changed
					// once the socket is bound.
					Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
					DualModeSocket = true;
					// Packet information is optional here. If the platform refuses it, the
					// dual-mode socket still works.
					try {Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);} catch {}
				}
				Socket.Bind(localEP);
				if (acceptBroadcast)
				{
					// On IPv6, which has no broadcast, the all-nodes multicast group FF02::1 is
					// joined instead.
					Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);
					if (localEP.AddressFamily == AddressFamily.InterNetworkV6) Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(IPAddress.Parse("FF02::1")));
				}
				// Resetting the cached address makes the next SNMPv1 trap derive its agent address
				// again from the new binding.
				LocalIPAddress = string.Empty;
			}
			catch
			{
				// Any failure closes the half-built socket so IsActive stays false, then the
				// original exception is rethrown.
				Close();
				throw;
			}
		}
		//
		/// <summary>
		/// Creates a response to the specified RequestMessage.
		/// Handles SNMPv3 authoritative engine requirements properly.
		/// </summary>
		/// <param name="request">The RequestMessage for which to create the response.</param>
		public ResponseMessage CreateResponse(RequestMessage request)
		{
			// Only SNMPv3 needs engine discovery. If authentication or decryption fails, the
			// report message is returned in place of a response.
			if (request.Version == SnmpVersion.Three)
			{
				//
				// authoritative engine detection/configuration
				// --------------------------------------------
				ReportMessage report = Security.AuthoritativeEngine.BuildReport(request);
				//
				// received message not properly authenticated/decrypted
				// ------------------------------------------------------
				if (report != null) return report;
			}
			return new ResponseMessage(request, this);
		}
		/// <summary>
		/// Receives a synchronous datagram from whichever endpoint has sent something.
		/// </summary>
		[SecuritySafeCritical]
		public MessageBase Receive()
		{
			//
			// receive
			// -------
			try {new SocketPermission(PermissionState.Unrestricted).Assert();} catch {}
			// 2^16 = 65536 bytes holds the largest possible UDP datagram, so a received message is
			// never truncated by this buffer.
			byte[] buffer = new byte[(int)Math.Pow(2, 16)];
			EndPoint origin = new System.Net.IPEndPoint(IPAddress.Any, 0);
			// ReceiveFrom blocks until a datagram arrives and fills origin with the sender's
			// address. The IPAddress.Any placeholder only sets the endpoint type it expects.
			int length = Socket.ReceiveFrom(buffer, ref origin);
			MessageBase message = MessageBase.Create(new Segment(buffer, 0, length), origin as System.Net.IPEndPoint, null, this);
			message.Origin = origin as System.Net.IPEndPoint;
			message.Destination = Socket.LocalEndPoint as System.Net.IPEndPoint;
			message.DeliveryStatus = DeliveryStatus.Received;
			NotifyLog(message);
			return message;
		}
		//
		[SecuritySafeCritical]
		internal void ReceiveAsync(SocketAsyncEventArgs args)
		{
			//
			// receive
			// -------
			try {new SocketPermission(PermissionState.Unrestricted).Assert();} catch {}
			byte[] buffer = new byte[(int)Math.Pow(2, 16)];
			args.SetBuffer(buffer, 0, buffer.Length);
			// This only tells ReceiveFromAsync which address family of endpoint to fill in. Port 0
			// is a placeholder that the received sender replaces.
			args.RemoteEndPoint = new System.Net.IPEndPoint(((System.Net.IPEndPoint)Socket.LocalEndPoint).Address, 0);
			// When ReceiveFromAsync returns false it completed synchronously and Completed is not
			// raised, so the handler is called directly here.
			if (!args.AcceptSocket.ReceiveFromAsync(args)) ReadCompleted(this, args);
		}
		//
		/// <summary>
		/// Invoked for each buffer read completion on the underlying socket.
		/// </summary>
		protected void ReadCompleted(object sender, SocketAsyncEventArgs e)
		{
			// Every failure inside is routed to Marshal, because this runs on a socket completion
			// thread with no caller to catch it.
			try
			{
				// Buffer, length and sender are copied before re-arming, because ReceiveAsync
				// below installs a new buffer and resets RemoteEndPoint on the same args.
				byte[] buffer = e.Buffer;
				int length = e.BytesTransferred;
				System.Net.IPEndPoint origin = e.RemoteEndPoint as System.Net.IPEndPoint;
				SocketError socketError = e.SocketError;
				//
				// message dispatch
				// ----------------
				if ((socketError == SocketError.Success) || (socketError == SocketError.ConnectionReset))
					ReceiveAsync(e);
				else
					e.Dispose();
				// OperationAborted is raised when the socket is closed, which is a normal stop and
				// is not reported.
				if (socketError == SocketError.Success)
				{
					MessageBase message = MessageBase.Create(new Segment(buffer, 0, length), origin, null, this);
					message.Destination = Socket.LocalEndPoint as System.Net.IPEndPoint;
					message.DeliveryStatus = DeliveryStatus.Received;
					NotifyLog(message);
					// UserToken holds {callback, state}, as set by Agent.Start. The callback's
					// delegate type decides whether the sender is passed as a Manager or an Agent.
					if (((object[])e.UserToken)[0] is NotificationReceived)
						((NotificationReceived)((object[])e.UserToken)[0])(this as Manager, message, ((object[])e.UserToken)[1]);
					else if (((object[])e.UserToken)[0] is RequestReceived)
					{
						// The agent callback only receives request messages. Other received
						// messages are logged above and then dropped.
						if (message is RequestMessage)
							((RequestReceived)((object[])e.UserToken)[0])(this as Agent, (RequestMessage)message, ((object[])e.UserToken)[1]);
					}
				}
				else if (socketError != SocketError.OperationAborted)
					Marshal(new SocketException((int)socketError));
			}
			catch (Exception error) {Marshal(error);}
		}
		//
		static string LocalIPAddress = string.Empty;
		/// <summary>
		/// Returns true if this component can Send() and Receive().
		/// </summary>
		[Browsable(false)]
		public bool IsActive {get {return Socket != null;}}
		/// <summary>
		/// Transmits the specified message to the specified remote endpoint.
		/// </summary>
		/// <param name="message">The SNMP message to send.</param>
		/// <param name="remoteEP">The IP address and port number of the target SNMP entity.</param>
		[SecuritySafeCritical]
		public int Send(MessageBase message, System.Net.IPEndPoint remoteEP)
		{
			//
			// check args
			// ----------
			if (message == null) return 0;
			//
			// auto-open
			// ---------
			try {new SocketPermission(PermissionState.Unrestricted).Assert();} catch {}
			Socket socket0 = Socket;
			// An unopened component opens itself on a wildcard endpoint of the destination's
			// family, with broadcast enabled.
			if (socket0 == null) Open(new IPEndPoint(remoteEP.AddressFamily), true);
			if (Socket.LocalEndPoint.AddressFamily != remoteEP.AddressFamily)
			{
				// A family mismatch is allowed only for a dual-mode socket.
				if (!DualModeSocket) throw new ArgumentException("Address family of destination does not match address family of socket.", "remoteEP", new SocketException((int)SocketError.Fault));
			}
			//
			// set origin and destination
			// --------------------------
			message.Origin = Socket.LocalEndPoint as System.Net.IPEndPoint;
			message.Destination = remoteEP;
			message.DeliveryStatus = DeliveryStatus.Sent;
			//
			// auto-derive agentAddress
			// ------------------------
			if (message is Trap1Message)
			{
				Trap1Message trap1 = (Trap1Message)message;
				if (trap1.AgentAddress == "0.0.0.0")
				{
					if (LocalIPAddress == string.Empty)
					{
						System.Net.IPEndPoint local = Socket.LocalEndPoint as System.Net.IPEndPoint;
						if (local.AddressFamily != AddressFamily.InterNetwork) LocalIPAddress = "0.0.0.0";
						else if (local.Address.ToString() != "0.0.0.0") LocalIPAddress = local.Address.ToString();
						else
						{
							IPHostEntry he = Dns.GetHostEntry(Dns.GetHostName());
							LocalIPAddress = "0.0.0.0";
							foreach (IPAddress address in he.AddressList)
							{
								if (address.AddressFamily != AddressFamily.InterNetwork) continue;
								LocalIPAddress = address.ToString();
								break;
							}
						}
					}
					trap1.AgentAddress = LocalIPAddress;
				}
			}
			//
			// update SNMPv3 engine information
			// --------------------------------
			else if (message.Version == SnmpVersion.Three)
			{
				// Responses and v2 traps are sent by the authoritative engine, so they carry this
				// entity's engine ID, time and boots. The exact type check leaves subclasses of
				// ResponseMessage, such as reports, unchanged.
				if (message.GetType() == typeof(ResponseMessage) || message is Trap2Message)
				{
					StandardMessage message3 = (StandardMessage)message;
					message3.Security.EngineId = Security.AuthoritativeEngine.Id;
					message3.Security.EngineTime = Security.AuthoritativeEngine.Time;
					message3.Security.EngineBoots = Security.AuthoritativeEngine.Boots;
				}
			}
			//
			// asynchronous transmission
			// -------------------------
			SocketAsyncEventArgs sendCompleted = new SocketAsyncEventArgs();
			byte[] buffer = message.Encode();
			sendCompleted.SetBuffer(buffer, 0, buffer.Length);
			sendCompleted.RemoteEndPoint = remoteEP;
			sendCompleted.Completed += new EventHandler<SocketAsyncEventArgs>(sendCompleted_Completed);
			// A false return means the send completed synchronously and Completed will not be
			// raised, so the args are disposed here instead.
			if (!Socket.SendToAsync(sendCompleted)) sendCompleted.Dispose();
			NotifyLog(message);
			// The encoded length is returned as soon as the send is queued. It does not confirm
			// delivery.
			return buffer.Length;
		}
		//
		void sendCompleted_Completed(object sender, SocketAsyncEventArgs e)
		{
			e.Dispose();
		}
		//
		internal void NotifyLog(MessageBase message)
		{
			OnLog(new LogEventArgs(message));
		}
		//
		/// <summary>
		/// Starts a simple synchronous communications mechanism for sending and receiving messages.
		/// </summary>
		/// <param name="worker">A ThreadStart delegate that performs the synchronous communications.</param>
		/// <param name="state">An object containing application-specific state passed to the ThreadStart method.</param>
		public void Start(ThreadStart worker, object state)
		{
			Start(worker, new IPEndPoint(IPAddress.Any, 0), state);
		}
		/// <summary>
		/// Starts a simple synchronous communications mechanism for sending and receiving messages.
		/// </summary>
		/// <param name="worker">A ThreadStart delegate that performs the synchronous communications.</param>
		/// <param name="localEP">The local UDP socket endpoint to utilize.</param>
		/// <param name="state">An object containing application-specific state passed to the ThreadStart method.</param>
		public void Start(ThreadStart worker, System.Net.IPEndPoint localEP, object state)
		{
			Start(worker, localEP, false, state);
		}
		/// <summary>
		/// Starts a simple synchronous communications mechanism for sending and receiving messages.
		/// </summary>
		/// <param name="worker">A ThreadStart delegate that performs the synchronous communications.</param>
		/// <param name="localEP">The local UDP socket endpoint to utilize.</param>
		/// <param name="dualMode">True to create a Dual Mode socket accepting both IPv4 and IPv6 requests simultaneously.</param>
		/// <param name="state">An object containing application-specific state passed to the ThreadStart method.</param>
		public void Start(ThreadStart worker, System.Net.IPEndPoint localEP, bool dualMode, object state)
		{
			// The worker runs on a pool thread with its own SnmpSocket, which is always closed
			// afterwards. Exceptions are reported through Marshal, not thrown to the caller.
			ThreadPool.QueueUserWorkItem(delegate(object context)
			{
				ComponentBase.Delegator delegator = context as ComponentBase.Delegator;
				SnmpSocket socket = null;
				try
				{
					socket = new SnmpSocket(this, delegator.args[0] as System.Net.IPEndPoint, (bool)delegator.args[1]);
					(delegator.target as ThreadStart)(socket, delegator.args[2]);
				}
				catch (Exception error) {Marshal(error);}
				finally {if (socket != null) socket.Close();}
			}, new ComponentBase.Delegator(worker, localEP, dualMode, state));
		}
		//
		/// <summary>
		/// Sets Socket to null and LocalIPAddress to string.Empty.
		/// </summary>
		public void Close()
		{
			Socket socket0 = Socket;
			if (socket0 != null)
			{
				Socket socket1 = null;
				// The field is cleared before closing, so IsActive turns false before the old
				// socket goes away.
				Socket = socket1;
				socket0.Close();
			}
			LocalIPAddress = string.Empty;
		}
		/// <summary>
		/// Marshals error-handling information for a background operation.
		/// Any exception supplied here will trigger the Message event.
		/// </summary>
		/// <param name="messages">An array of SNMP MessageBase-derived messages associated with the error condition (if any).</param>
		/// <param name="message">A terse system-supplied natural language description of the error condition.</param>
		/// <param name="state">An object containing application-specific state (if any).</param>
		public void Marshal(MessageBase[] messages, string message, object state)
		{
			OnMessage(new MessageEventArgs(messages, message, state));
		}
		//
		/// <summary>
		/// Raises the Message event.
		/// </summary>
		/// <param name="e">A MessageEventArgs that contains the event data.</param>
		protected virtual void OnMessage(MessageEventArgs e)
		{
			Marshal(Message, e, false);
		}
		/// <summary>
		/// Occurs upon Marshal(MessageBase[], string, object).
		/// </summary>
		[Description("Raised when Marshal(MessageBase[], string, object) is used."),
		Category("Marshaled Data")]
		public event EventHandler<MessageEventArgs> Message;
		/// <summary>
		/// Occurs upon the transmission or reception of a message via the underlying UDP socket.
		/// </summary>
		[Description("Raised when messages are sent or received."),
		Category("Marshaled Data")]
		public event EventHandler<LogEventArgs> Log;
		/// <summary>
		/// Raises the Log event.
		/// </summary>
		/// <param name="e">A LogEventArgs that contains the event data.</param>
		protected virtual void OnLog(LogEventArgs e)
		{
			Marshal(Log, e, false);
		}
	}
}
