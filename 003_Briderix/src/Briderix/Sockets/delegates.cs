using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Sockets
{
	#region Connecting Delegates
	/// <summary>
	/// A delegate for BeginConnect.
	/// </summary>
	/// <param name="client">The Tcp.</param>
	/// <param name="state">State object for callback.</param>
	public delegate void ConnectThreadStart(Tcp client, object state);

	/// <summary>
	/// A delegate for BeginConnect.
	/// </summary>
	/// <param name="dns">The Dns.</param>
	/// <param name="state">State object for callback.</param>
	public delegate void DnsThreadStart(DnsSlave dns, object state);

	/// <summary>
	/// A delegate for BeginConnect.
	/// </summary>
	/// <param name="ping">The Ping.</param>
	/// <param name="state">State object for callback.</param>
	public delegate void PingThreadStart(PingSlave ping, object state);
	#endregion

	#region Receive Delegates
	/// <summary>
	/// A delegate for if the writing is configured to use the asynchronous model.
	/// </summary>
	/// <param name="tcp">The Tcp Component.</param>
	/// <param name="data">A data object value from the async operation.</param>
	/// <param name="Exception">Any of the Socket error exceptions.</param>
	/// <param name="userdata">User data passed from the worker to the async action.</param>
	public delegate void TcpAsyncCallback(TcpBase tcp, Data data, Exception Exception, object userdata);
	#endregion

	#region Send Delegates
	/// <summary>
	/// A delegate for if the writing is configured to use the asynchronous model.
	/// </summary>
	/// <param name="udp">The Udp Component.</param>
	/// <param name="data">A Datagram value from the async operation.</param>
	/// <param name="Exception">Any of the Socket error exceptions.</param>
	/// <param name="userdata">User data passed from the worker to the async action.</param>
	public delegate void UdpAsyncCallback(UdpBase udp, Datagram data, Exception Exception, object userdata);
	#endregion
}
