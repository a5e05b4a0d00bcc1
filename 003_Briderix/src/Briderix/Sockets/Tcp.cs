using System;
using System.ComponentModel;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Sockets
{
	#region enum ConnectionState
	/// <summary>
	/// Describes the connection state of a socket.
	/// </summary>
	public enum ConnectionState
	{
		/// <summary>
		/// The socket is closed or not connected.
		/// </summary>
		Closed = 0,
		/// <summary>
		/// The socket is connected.
		/// </summary>
		Connected = 1,
		/// <summary>
		/// The socket is connected and SSL/TLS or STARTTLS is active.
		/// </summary>
		ConnectedAndSecure = 2
	}
	#endregion

	#region enum DataDirection
	/// <summary>
	/// Enumerates the directions of data.
	/// </summary>
	public enum DataDirection
	{
		/// <summary>
		/// In data refers to bytes sent to the socket.
		/// </summary>
		In,
		/// <summary>
		/// Out data refers to bytes received from socket.
		/// </summary>
		Out
	}
	#endregion

	#region enum ProxyType
	/// <summary>
	/// Proxy is disabled by default. ProxyType indicates the supported proxy servers. These themselves are sockets objects that contact the server and instruct it on what data and which destination to transmit. Supported proxies include: HTTP Proxies which implements the HTTP 1.1 proxy specification; Socks4/4a Proxies which implements the the Socks 4/4a specification; and Socks5 Proxies which implements the Socks 5 RFC 1928 specification.
	/// </summary>
	/// <remarks>
	/// For information regarding the Socks4/4a protocol visit <a href="ftp://ftp.icce.rug.nl/pub/internet/socks/socks4.protocol">ftp://ftp.icce.rug.nl/pub/internet/socks/socks4.protocol</a>. Information regarding the Socks5 protocol can be found in <a href="http://www.faqs.org/rfcs/rfc1928.html">RFC 1928</a>.
	/// </remarks>
	public enum ProxyType
	{
		/// <summary>
		/// No proxy is specified.
		/// </summary>
		None = 0,
		/// <summary>
		/// A server that uses the HTTP 1.1 proxy specification.
		/// </summary>
		Http = 1,
		/// <summary>
		/// A server that uses the Socks 4 or 4a specification.
		/// </summary>
		Socks4 = 2,
		/// <summary>
		/// A server that uses the Socks5 RFC 1928 specification.
		/// </summary>
		Socks5 = 3
	}
	#endregion

	/// <summary>
	/// The Tcp Component provides comprehensive SSL security.
	/// </summary>
	[LicenseProvider(typeof(LicenseProvider))]
	[ToolboxItem(true)]
	[Description("The Tcp Component provides comprehensive SSL security.")]
	public class Tcp : PtyBase
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Initializes a new instance of the Tcp class.
		/// </summary>
		public Tcp()
			: this((System.ComponentModel.IContainer)null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the Tcp class. 
		/// </summary>
		/// <param name="container">The container that contains the Tcp.</param>
		public Tcp(System.ComponentModel.IContainer container)
		{
			if (container != null)
				container.Add(this);
		}

		/// <summary>
		/// Initializes a new instance of the Tcp class.
		/// </summary>
		/// <param name="acceptedSocket">The Socket to wrap.</param>
		public Tcp(Socket acceptedSocket)
		{
			// The accepted socket is stored before InitializeConnection runs, so that call sees
			// the live socket. This constructor adds the Tcp to no container.
			this.Socket = acceptedSocket;
			// Passing null gives InitializeConnection no extra argument. The Server builds each
			// accepted connection through this constructor.
			this.InitializeConnection(null);
		}

		/// <summary>
		/// This creates the component container that the components field refers to.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// A callback for ThreadPool.
		/// </summary>
		/// <param name="worker">The worker thread.</param>
		/// <param name="state">User data.</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("The Start method is obsolete for .NET 4.5, Task.Run should be used instead.")]
		public void Start(WaitCallback worker, object state)
		{
			// The worker is stored as the callback and the user state as a one-element array.
			// ExecuteWorkItem reads them back as Function and Parameters[0], so the packing here
			// and the unpacking there must match. If the worker is not a WaitCallback, the cast
			// yields null and the invoke fails on the pool thread.
			ThreadPool.QueueUserWorkItem(this.BeginStart, new ComponentBase.CallbackState(worker, new object[] { state }));
		}

		/// <summary>
		/// Invokes the delegate.
		/// </summary>
		/// <param name="state">user data.</param>
		internal override void ExecuteWorkItem(ComponentBase.CallbackState state)
		{
			(state.Function as WaitCallback).Invoke(state.Parameters[0]);
		}
	}
}
