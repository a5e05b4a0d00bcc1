using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;

namespace Briderix.Snmp
{
	/// <summary>
	/// Receives traps and informs from agents and sends requests to them.
	/// </summary>
	[ToolboxItem(true),
	LicenseProvider(typeof(LicenseProvider)),
	Description("Receives traps and informs from agents and sends requests to them.")]
	public class Manager : SnmpBase
	{
		/// <summary>
		/// The default UDP port (162) used for inbound SNMP notifications.
		/// </summary>
		public const int DefaultPort = 162;
		//
		/// <summary>
		/// Used to create an instance of Manager with a top-level IContainer object.
		/// </summary>
		/// <param name="container">The IContainer object used for the top-level Manager instance.</param>
		public Manager(IContainer container)
		{
			if (container != null) container.Add(this);
		}
		/// <summary>
		/// Used to create an instance of Manager.
		/// </summary>
		public Manager(): this(null) {}
		/// <summary>
		/// Prepares the host to receive notifications (traps, informs) processed by a higher-level application.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(NotificationReceived callback, object state)
		{
			// Listens on the standard notification port 162 on any address, with broadcast accepted.
			Start(callback, new System.Net.IPEndPoint(IPAddress.Any, DefaultPort), true, state);
		}
		/// <summary>
		/// Prepares the host to receive notifications (traps, informs) processed by a higher-level application.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="localEP">The local UDP socket endpoint to listen on.</param>
		/// <param name="acceptBroadcast">True to accept inbound messages on broadcast addresses.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(NotificationReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, object state)
		{
			Start(callback, localEP, acceptBroadcast, false, state);
		}
		/// <summary>
		/// Prepares the host to receive notifications (traps, informs) processed by a higher-level application.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="localEP">The local UDP socket endpoint to listen on.</param>
		/// <param name="acceptBroadcast">True to accept inbound messages on broadcast addresses.</param>
		/// <param name="dualMode">True to create a Dual Mode socket accepting both IPv4 and IPv6 messages simultaneously.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(NotificationReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode, object state)
		{
			Open(localEP, acceptBroadcast, dualMode);
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			args.AcceptSocket = Socket;
			// ReadCompleted hands index 0 (the callback) the message and index 1 (the state).
			args.UserToken = new Object[] {callback, state};
			args.Completed += ReadCompleted;
			ReceiveAsync(args);
		}
	}
}
