using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using System.Windows.Forms;

using System.IO;
using System.Security.Cryptography;
#if !NO_X509_CERTIFICATES
using System.Security.Cryptography.X509Certificates;
#endif

namespace Briderix.Sockets
{
	/// <summary>
	/// The Server component provides a framework for building high-performance server applications.
	/// </summary>
	[LicenseProvider(typeof(LicenseProvider))]
	[ToolboxItem(true), Description("The Server component provides a framework for building high-performance server applications.")]
	public class Server : SocketBase
	{
		/// <summary>
		/// Occurs when the Connections list has changed.
		/// </summary>
		[Description("Raised when the Connections list has changed.")]
		[Category("Marshaled Data")]
		public event EventHandler<ConnectionsChangedEventArgs> ConnectionsChanged;

		/// <summary>
		/// Gets a list of accepted Tcp connections that are managed by the Server.
		/// </summary>
		public List<Tcp> Connections = new List<Tcp>();

		/// <summary>
		/// Initializes a new instance of the Server.Server class.
		/// </summary>
		public Server() : this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the Server.Server class.
		/// </summary>
		/// <param name="container">The container that contains the Server.</param>
		public Server(System.ComponentModel.IContainer container)
		{
			if (container != null)
				container.Add(this);
		}

		/// <summary>
		/// Releases the unmanaged resources and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">defines whether called from the IDisposable.dispose.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Abort();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Stops the Server and aborts any connections.
		/// </summary>
		public void Abort()
		{
			this.Close();
			Tcp[] accepted = this.Connections.ToArray();
			foreach (Tcp client in accepted)
			{
				if (client != null && client.State != ConnectionState.Closed)
				{
					try
					{
						client.Close();
					}
					catch
					{
						// if close throws, oh well
					}
				}
			}
		}

		/// <summary>
		/// Stops the Server from accepting new connections.
		/// </summary>
		public void Close()
		{
			if (this.Socket != null)
				this.Socket.Close();
			this.Socket = null;
		}

		private int fBacklog = 5;
		/// <summary>
		/// Gets or sets the maximum length of the pending connections queue. The default value is 5.
		/// </summary>
		[DefaultValue(5), Category("Configuration"), Description("The maximum length of the pending connections queue.")]
		public int Backlog
		{
			get { return this.fBacklog; }
			set { this.fBacklog = value; }
		}

		/// <summary>
		/// Starts listening for incoming connection requests on a specific TCP port number.
		/// </summary>
		/// <param name="callback">The callback that will execute when accepts a new TCP.</param>
		/// <param name="localPort">The TCP port number to listen on.</param>
		/// <param name="state">The user data to pass to the callback.</param>
		public void Start(ConnectThreadStart callback, int localPort, object state)
		{
			this.Start(callback, new IPEndPoint(IPAddress.Any, localPort), state);
		}

		/// <summary>
		/// Starts listening for incoming connection requests.
		/// </summary>
		/// <param name="callback">The callback that will execute when accepts a new TCP.</param>
		/// <param name="localEP">The EndPoint class. The local port number and IP address to listen on.</param>
		/// <param name="state">The user data to pass to the callback.</param>
		public void Start(ConnectThreadStart callback, System.Net.IPEndPoint localEP, object state)
		{
			this.Socket = new Socket(localEP.AddressFamily, SocketType.Stream, ProtocolType.IP);
			this.Socket.Bind(localEP);
			this.Socket.Listen(this.Backlog);
			this.BeginConnect(new ComponentBase.CallbackState(callback, new object[] { state }));
		}

		void _BeginConnect(object state)
		{
			this._Connect((state as object[])[0], (state as object[])[1] as SocketAsyncEventArgs);
		}

		void BeginConnect(object state)
		{
			var sea = new SocketAsyncEventArgs { UserToken = state };
			sea.Completed += new EventHandler<SocketAsyncEventArgs>(this._Connect);
			if (!Socket.AcceptAsync(sea)) ThreadPool.QueueUserWorkItem(_BeginConnect, new object[] { this, sea });
		}

		void _Connect(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				List<Tcp> ac_lock = null;
				switch (e.SocketError)
				{
					case SocketError.OperationAborted:
						e.AcceptSocket.Close();
						e.Dispose();
						return;

					default:
						this.BeginConnect(e.UserToken);
						e.AcceptSocket.Close();
						e.Dispose();
						return;

					case SocketError.Success:
						this.BeginConnect(e.UserToken);

						// 1. Prepare:
						var ca = e.UserToken as ComponentBase.CallbackState;
						var tcp_connect = ca.Function as ConnectThreadStart;
						var cs = ca.Parameters[0];
						Tcp client = null;

						// 2. Create Tcp:
						client = new Tcp(e.AcceptSocket);
						client.StateChanged += this.client_StateChanged;
						client.Error += this.client_Error;

						// 3. Collect Tcp:
						var ac = false;
						try
						{
							Monitor.Enter(ac_lock = this.Connections, ref ac);
							this.Connections.Add(client);
						}
						finally
						{
							if (ac) Monitor.Exit(ac_lock);
						}
						this.OnConnectionsChanged(new ConnectionsChangedEventArgs(client));

						// 4. Execute:
						tcp_connect(client, cs);
						e.Dispose();
						return;
				}
			}
			catch (Exception ex)
			{
				if (ex is SocketException && (ex as SocketException).ErrorCode == 10004) return;
				Marshal(ex);
			}
		}

		void client_Error(object sender, ErrorEventArgs e)
		{
			this.OnError(e);
		}

		void client_StateChanged(object sender, EventArgs e)
		{
			List<Tcp> ac_lock = null;
			var client = sender as Tcp;
			if (client.State != ConnectionState.Closed) return;
			bool ac = false;
			try
			{
	            Monitor.Enter(ac_lock = this.Connections, ref ac);
	            this.Connections.Remove(client);
	            Monitor.Pulse(this.Connections);
	        }
	        finally
	        {
	            if (ac) Monitor.Exit(ac_lock);
	        }
			this.OnConnectionsChanged(new ConnectionsChangedEventArgs(client));
		}

		/// <summary>
		/// Raises the ConnectionsChanged event.
		/// </summary>
		/// <param name="e">The arguments of the event.</param>
		protected virtual void OnConnectionsChanged(ConnectionsChangedEventArgs e)
		{
			Raise(this.ConnectionsChanged, e, false);
		}
	}

	/// <summary>
	/// Provides data for the Server.ConnectionsChanged event.
	/// </summary>
	public class ConnectionsChangedEventArgs : EventArgs
	{
		private Tcp fConnection;

		internal ConnectionsChangedEventArgs(Tcp connection)
		{
			this.fConnection = connection;
		}

		/// <summary>
		/// Represents the added/removed connection.
		/// </summary>
		public Tcp Connection { get { return this.fConnection; } }
	}
}
