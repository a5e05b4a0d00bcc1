using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Briderix.Sockets
{
	/// <summary>
	/// Represents a client socket that connects to a server socket.
	/// </summary>
	public class TcpBase : SocketBase
	{
		/// <summary>
		/// Creates a new socket object.
		/// </summary>
		internal TcpBase()
		{
			// The option object keeps a reference to this socket so it can apply settings to it.
			this.SocketOption = new TcpSocketOption(this);
		}

		/// <summary>
		/// Creates a new socket object using an existing socket.
		/// When the socket is created from an existing socket, reconnecting will result in an exception. Close the socket and create a new socket if reconnecting is needed.
		/// </summary>
		/// <param name="socket">An existing <see cref="System.Net.Sockets.Socket">Socket</see>.</param>
		internal TcpBase(Socket socket) : this()
		{
			Socket = socket;
			// There is no session, so no proxy handshake is done for an existing socket.
			this.InitializeConnection(null);
		}

		internal void RaiseStateChanged(ConnectionState state)
		{
			// The state argument is not forwarded, so handlers must read State themselves.
			OnStateChanged(new EventArgs());
		}

		/// <summary>
		/// Marshals data in the event context.
		/// </summary>
		/// <param name="data">Data that needs to be passed to subscribers.</param>
		/// <param name="message">Message describing the data.</param>
		/// <param name="state">State data.</param>
		public void Marshal(Data data, string message, object state)
		{
			OnData(new DataEventArgs(data, message, state));
		}

		/// <summary>
		/// Raises the <see cref="Data">Data</see> event.
		/// </summary>
		/// <param name="e">A <see cref="DataEventArgs">DataEventArgs</see> that contains the event data.</param>
		protected virtual void OnData(DataEventArgs e)
		{
			RaiseEvent(Data, e, true);
		}

		/// <summary>
		/// Raised when <see cref="Marshal(Data, string, object)">Marshal</see> is used.
		/// </summary>
		[Description("Raised when Marshal(Data, string, object) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<DataEventArgs> Data;

		/// <summary>
		/// Raises the StateChanged event.
		/// </summary>
		/// <param name="e">An EventArgs that contains the event data.</param>
		protected virtual void OnStateChanged(EventArgs e)
		{
			RaiseEvent(StateChanged, e, false);
		}

		/// <summary>
		/// Raised when the value of the <see cref="State">State</see> property changes.
		/// </summary>
		[Description("Raised when the value of the State property changes.")]
		[Category("Property Changed")]
		public event EventHandler StateChanged;


		/// <summary>
		/// Raises the Log event.
		/// </summary>
		/// <param name="e">A DataEventArgs that contains the event data.</param>
		protected virtual void OnLog(DataEventArgs e)
		{
			// The bytes are copied because the caller's buffer may be reused before a handler
			// reads it. Empty data is not logged.
			if (Log != null && e.Data.Count > 0)
			{
				byte[] copy = new byte[e.Data.Count];
				Array.Copy(e.Data.Buffer, e.Data.Offset, copy, 0, e.Data.Count);
				RaiseEvent(Log, new DataEventArgs(new Data(copy, 0, e.Data.Count, e.Data.Encoding, e.Data.Delimiter, e.Data.Direction)), false);
			}
		}

		/// <summary>
		/// Raised when data is read or written.
		/// </summary>
		[Description("Raised when data is read or written.")]
		[Category("Marshaled Data")]
		public event EventHandler<DataEventArgs> Log;


		/// <summary>
		/// Gets a value indicating the connection state of the socket.
		/// </summary>
		[Browsable(false)]
		public ConnectionState State
		{
			get
			{
				// An authenticated SSL stream takes precedence. Otherwise any open network stream
				// counts as Connected.
				if (SslStream != null)
				{
					if (SslStream.IsAuthenticated)
						return ConnectionState.ConnectedAndSecure;
				}
				if (NetworkStream != null)
					return ConnectionState.Connected;
				return ConnectionState.Closed;
			}
		}


		/// <summary>
		/// Authenticates the client using the specified security settings.
		/// </summary>
		/// <param name="security">A <see cref="ClientSecurity">ClientSecurity</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		[Obsolete("Use AuthenticateAsClient(TcpSession) instead.")]
		public void AuthenticateAsClient(ClientSecurity security)
		{
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			// The inner stream is left open, so ShutdownSsl can drop TLS and keep the plain
			// connection.
			SslStream = new SslStream(_baseStream, true, security.ValidationCallback, security.SelectionCallback);
			SslStream.AuthenticateAsClient(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);
			// The stream used for reads and writes is switched to SSL only after the handshake.
			// Traffic before this point stays plain.
			_tcpStream.InnerStream = SslStream;
			RaiseStateChanged(State);
		}


		/// <summary>
		/// Authenticates the client using the specified security settings.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		public void AuthenticateAsClient(TcpSession session)
		{
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			SslStream = new SslStream(_baseStream, true, session.Security.ValidationCallback, session.Security.SelectionCallback);

			// When no target host is set, the name used for certificate matching falls back to the
			// session target, or to the proxy's remote endpoint when a proxy is used.
			if (String.IsNullOrEmpty(session.Security.TargetHost))
			{
				string targetHost = session.Security.TargetHost;
				if (string.IsNullOrEmpty(targetHost))
				{
					switch (session.Proxy.Type)
					{
						case ProxyType.None:
							targetHost = session.RemoteEndPoint.HostNameOrAddress;
							break;
						default:
							targetHost = session.Proxy.RemoteEndPoint.HostNameOrAddress;
							break;
					}
				}
				if (string.IsNullOrEmpty(targetHost))
					throw new ArgumentNullException("Session.Security.TargetHost", "SslStream.AuthenticateAsClient() requires a targetHost be specified for certificate name matching and  SSL session caching.");
				SslStream.AuthenticateAsClient(targetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);
			}
			else
				SslStream.AuthenticateAsClient(session.Security.TargetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);

			_tcpStream.InnerStream = SslStream;
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Authenticates the client using the specified security settings.
		/// </summary>
		/// <param name="security">A <see cref="ServerSecurity">ServerSecurity</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		public void AuthenticateAsServer(ServerSecurity security)
		{
			// Here the SslStream is built before the permission assert, while the client methods
			// assert first.
			SslStream = new SslStream(_baseStream, true, security.ValidationCallback);
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			try
			{
				// This can fail when connecting from a store proc due to ACL permissions on C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys
				SslStream.AuthenticateAsServer(security.Certificate, security.RequireClientCertificate, security.Protocols, security.CheckCertificateRevocation);
			}
			catch (ObjectDisposedException ex) { throw new Exception("Connection aborted prior to authentication.", ex); }
			_tcpStream.InnerStream = SslStream;
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Gets a value indicating the time the socket was connected.
		/// </summary>
		[Browsable(false)]
		public DateTime ConnectTime
		{
			get { return _connectTime; }
			private set { _connectTime = value; }
		}

		/// <summary>
		/// Gets a value indicating the time the socket was closed.
		/// </summary>
		[Browsable(false)]
		public DateTime CloseTime
		{
			get { return _closeTime; }
			private set { _closeTime = value; }
		}

		/// <summary>
		/// Gets the socket's raw stream.
		/// </summary>
		[Browsable(false)]
		public NetworkStream NetworkStream
		{
			get
			{
				return _networkStream;
			}
			private set
			{
				_networkStream = value;
			}
		}

		/// <summary>
		/// Gets the remote endpoint that this socket is connected to.
		/// </summary>
		[Browsable(false)]
		public System.Net.IPEndPoint RemoteEndPoint
		{
			get
			{
				return _remoteEndPoint;
			}
			private set
			{
				_remoteEndPoint = value;
			}
		}

		/// <summary>
		/// Gets or sets a value that exerts fine control over socket operation.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Exerts fine control over socket operation.")]
		public TcpSocketOption SocketOption
		{
			get { return _socketOption; }
			set { _socketOption = value; }
		}

		/// <summary>
		/// Gets the socket's SSL stream.
		/// </summary>
		[Browsable(false)]
		public SslStream SslStream
		{
			get
			{
				return _sslStream;
			}
			private set
			{
				_sslStream = value;
			}
		}

		/// <summary>
		/// Disassociates the SSL stream.
		/// </summary>
		public void ShutdownSsl()
		{
			// This requires an active SslStream. Reads and writes go back to the raw capture
			// stream afterwards.
			SslStream.Flush();
			SslStream.Close();
			SslStream = null;
			_tcpStream.InnerStream = _baseStream;
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Establishes a connection to the specified session.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> defining the connection parameters.</param>
		public void Connect(TcpSession session)
		{
			PreConnect(session, null, null);
		}

		/// <summary>
		/// Establishes an asynchronous connection to the specified session.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> defining the connection parameters.</param>
		/// <param name="callback">The <see cref="TcpAsyncCallback">TcpAsyncCallback</see> delegate.</param>
		/// <param name="state">An object containing state information for this asynchronous request.</param>
		public void ConnectAsync(TcpSession session, TcpAsyncCallback callback, object state)
		{
			if (callback == null)
				throw new ArgumentNullException("callback");
			PreConnect(session, callback, state);
		}

		/// <summary>
		/// Establishes a connection to the specified session.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> defining the connection parameters.</param>
		/// <param name="callback">The <see cref="TcpAsyncCallback">TcpAsyncCallback</see> delegate.</param>
		/// <param name="state">The object state.</param>
		[SecuritySafeCritical]
		private void PreConnect(TcpSession session, TcpAsyncCallback callback, object state)
		{
			bool sync = callback == null;
			// Only one connect may run at a time on this object.
			if (_connectPending)
				throw new InvalidOperationException("A connect is currently pending on this Socket. Create a new Socket if parallel tasks are desired.");
			_connectPending = true;

			try { new System.Net.SocketPermission(System.Security.Permissions.PermissionState.Unrestricted).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			try
			{
				// Through a proxy, the TCP connection goes to the proxy. The real target is used
				// later in the handshake.
				IPEndPoint et = session.Proxy.Type == ProxyType.None ? session.RemoteEndPoint : session.Proxy.RemoteEndPoint;
				// An IPv6 local endpoint makes a dual-mode socket, with IPv6Only cleared, so it
				// can also reach IPv4 targets.
				if (session.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
				{
					Socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
					// Not supported on Mono
					try { Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false); }
					catch { }
				}
				else
				{
					Socket = new Socket(et.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					if (et.AddressFamily == AddressFamily.InterNetworkV6)
					{
						// For an IPv6 target the local endpoint is replaced with an IPv6 one, so
						// the bind below matches the socket's family.
						session.LocalEndPoint = new IPEndPoint(AddressFamily.InterNetworkV6);
						// Not supported on Mono
						try { Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false); }
						catch { }
					}
				}

				// The local endpoint and pending options must be applied before BeginConnect,
				// because the socket binds and is configured before it connects.
				SocketOption.LocalEndPoint = session.LocalEndPoint;
				SocketOption.ApplyPendingSettings();
				if (session.ConnectTimeout > 0 && !sync)
					_connectTimer = new Timer(Abort, new object[] { callback, state }, session.ConnectTimeout, Timeout.Infinite);
				// A connect that completes at once is finished below, on this thread, so the callback
				// leaves it alone.
				IAsyncResult ar = Socket.BeginConnect(et, callback == null ? (AsyncCallback)null : new AsyncCallback(r => { if (!r.CompletedSynchronously) ConnectCallback(r); }), new object[] { session, callback, state });
				if (sync)
				{
					// The sync path blocks for up to ConnectTimeout milliseconds. A value of 0
					// does not wait, and -1 waits without limit. If the wait ends before the
					// connect completes, ConnectCallback raises a 10060 timeout.
					ar.AsyncWaitHandle.WaitOne(session.ConnectTimeout);
					ConnectCallback(ar);
				}
				else if (ar.CompletedSynchronously)
					ConnectCallback(ar);
			}
			catch
			{
				// The pending flag is reset before the rethrow, so a failed setup does not block
				// later connects.
				_connectPending = false;
				throw;
			}
		}

		private void ConnectCallback(IAsyncResult ar)
		{
			// The pending flag is cleared before anything can throw, so a later connect is allowed
			// even when this one fails.
			_connectPending = false;
			if (_connectTimer != null)
			{
				_connectTimer.Dispose();
				_connectTimer = null;
			}
			// A connect that the timer aborted has already been reported to the callback.
			if (Socket == null)
				return;
			TcpSession session = ((object[])ar.AsyncState)[0] as TcpSession;
			TcpAsyncCallback callback = ((object[])ar.AsyncState)[1] as TcpAsyncCallback;
			try
			{
				if (ar.IsCompleted)
				{
					Socket.EndConnect(ar);
					InitializeConnection(session);
					if (callback != null)
						callback(this, null, null, ((object[])ar.AsyncState)[2]);
				}
				else
					throw new SocketException(10060);
			}
			catch (Exception ex)
			{
				// On failure the socket is reset. The callback gets the exception; without one it
				// is rethrown to whoever called ConnectCallback.
				Abort();
				if (callback != null)
					callback(this, null, ex, ((object[])ar.AsyncState)[2]);
				else
					throw;
			}
		}

		private void Abort(object state)
		{
			object[] args = (object[])state;
			TcpAsyncCallback callback = args[0] as TcpAsyncCallback;
			// The timer only aborts when the connect has not yet succeeded. A late tick after
			// success does nothing.
			if (!Socket.Connected)
			{
				try
				{
					Abort();
				}
				catch { }
				// The callback is always told of the timeout, even if the abort itself failed.
				callback(this, null, new SocketException(10060), ((object[])state)[1]);
			}
		}

		internal void InitializeConnection(TcpSession session)
		{
			DateTime ct = DateTime.Now;
			ConnectTime = ct;
			RemoteEndPoint = (Socket.RemoteEndPoint as System.Net.IPEndPoint);
			NetworkStream = new NetworkStream(Socket);
			_baseStream = new CaptureStream(NetworkStream);
			// Backup the current read timeout value
			TcpSocketOption socketOption = SocketOption;
			int receiveTimeout = SocketOption.ReceiveTimeout;
			SocketOption.ReceiveTimeout = receiveTimeout;
			_tcpStream = new TcpStream(this, _baseStream);
			// The proxy handshake runs over the normal stream before StateChanged, so subscribers
			// only see the connection once the tunnel is in place.
			if (session != null && session.Proxy.Type != ProxyType.None)
			{
				ProxyHandshake sp = null;
				switch (session.Proxy.Type)
				{
					case ProxyType.Http:
						sp = new HttpConnectHandshake(session.Proxy);
						break;
					case ProxyType.Socks4:
						sp = new Socks4Handshake(session.Proxy);
						break;
					case ProxyType.Socks5:
						sp = new Socks5Handshake(session.Proxy);
						break;
				}
				sp.Handshake(GetStream(), session.RemoteEndPoint, Encoding);
			}
			RaiseStateChanged(State);
		}

		/// <summary>
		/// Closes the socket.
		/// </summary>
		public virtual void Close()
		{
			Close(false);
		}

		/// <summary>
		/// Forces the socket to close in response to a fatal exception.
		/// </summary>
		public void Abort()
		{
			Close(true);
		}

		private void Close(bool reset)
		{
			bool lockTaken = false;
			object syncRef = null;
			try
			{
				// The lock guards against Close and Abort running at the same time. Once Socket is
				// null, a later call does nothing.
				Monitor.Enter(syncRef = SyncRoot, ref lockTaken);
				if (Socket != null)
				{
					CloseTime = DateTime.Now;
					// SSL is shut down first so its closing messages go out while the socket is
					// still open.
					if (SslStream != null)
						ShutdownSsl();
					Socket conn = Socket;
					// Socket is cleared before shutdown, so other members see a closed connection
					// even if shutdown or close throws.
					Socket = null;
					try { conn.Shutdown(SocketShutdown.Both); }
					catch (Exception) { }
					try
					{
						if (reset)
						{
							// Linger on with a zero timeout makes Close send a reset and drop
							// unsent data. Linger off gives a normal graceful close.
							LingerOption lo = new LingerOption(true, 0);
							conn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
							conn.Close();
						}
						else
						{
							LingerOption lo = new LingerOption(false, 0);
							conn.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
							conn.Close();
						}
					}
					catch { }
					finally
					{
						// The streams are cleared before StateChanged, so State reports Closed to
						// the handlers.
						NetworkStream = null;
						_baseStream = null;
						_tcpStream = null;
						RaiseStateChanged(State);
					}
				}
			}
			finally
			{
				if (lockTaken) Monitor.Exit(syncRef);
			}
		}

		/// <summary>
		/// Returns a <see cref="Stream">Stream</see> used to read and write. The stream is valid as long as the client socket is connected.
		/// </summary>
		public virtual Stream GetStream()
		{
			return _tcpStream;
		}

		private int ReadStream(byte[] buffer, int offset, int count)
		{
			Stream stm = GetStream();
			// After Close the stream is null, and reads report zero bytes, as at end of stream.
			if (stm == null)
				return 0;
			return stm.Read(buffer, offset, count);
		}

		/// <summary>
		/// Reads from the stream.
		/// </summary>
		/// <param name="buffer">An array of type <see cref="System.Byte">Byte</see> that is the location in memory to store data read from the data stream.</param>
		/// <param name="offset">The location in buffer to begin storing the data to.</param>
		/// <param name="count">The number of bytes to read from the data stream.</param>
		public Data Read(byte[] buffer, int offset, int count)
		{
			int c = ReadStream(buffer, offset, count);
			count = c;
			// A zero-byte read means the peer closed or the socket is gone. Null is returned in
			// that case.
			if (count > 0)
			{
				Data data = new Data(buffer, offset, count, Encoding);
				OnLog(new DataEventArgs(data));
				return data;
			}
			else
				return null;
		}

		/// <summary>
		/// Reads from the stream until the maximum buffer is filled.
		/// </summary>
		/// <param name="buffer">An array of type <see cref="System.Byte">Byte</see> that is the location in memory to store data read from the data stream.</param>
		public Data Read(byte[] buffer)
		{
			return Read(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Reads the stream until a given delimiter is found.
		/// </summary>
		/// <param name="delimiter">The string delimiter.</param>
		public Data ReadToDelimiter(string delimiter)
		{
			return ReadToDelimiter(Encoding.GetBytes(delimiter));
		}

		/// <summary>
		/// Reads the stream until a given delimiter is found.
		/// </summary>
		/// <param name="delimiter">The delimiter.</param>
		public Data ReadToDelimiter(byte[] delimiter)
		{
			List<byte[]> delimiters = new List<byte[]>();
			delimiters.Add(delimiter);
			return ReadToDelimiter(delimiters);
		}

		/// <summary>
		/// Reads the stream until a given delimiter is found.
		/// </summary>
		/// <param name="delimiters">String delimiters represented as an array of strings.</param>
		public Data ReadToDelimiter(string[] delimiters)
		{
			List<byte[]> list = new List<byte[]>();
			foreach (string s in delimiters)
				list.Add(Encoding.GetBytes(s));
			return ReadToDelimiter(list);
		}

		/// <summary>
		/// Reads the stream until a given delimiter is found.
		/// </summary>
		/// <param name="delimiters">Delimiters represented as an array of byte arrays.</param>
		public Data ReadToDelimiter(List<byte[]> delimiters)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				try
				{
					int maxLength = 0;
					foreach (byte[] d in delimiters)
						maxLength = Math.Max(maxLength, d.Length);
					// Bytes are read one at a time, so nothing past the delimiter is taken from
					// the stream.
					byte[] buffer = new byte[1];
					int c;
					while ((c = ReadStream(buffer, 0, 1)) != 0)
					{
						ms.Write(buffer, 0, 1);
						byte[] compare = ms.GetBuffer();
						// After each byte, every delimiter is compared with the tail of the
						// buffer. The first listed delimiter that matches wins, and the returned
						// data includes it. For example, with delimiters "\r\n" and "\n", input
						// "ab\r\n" matches "\r\n" at length 4.
						foreach (byte[] d in delimiters)
						{
							if (ms.Length >= d.Length)
							{
								long startPos = ms.Length - d.Length;
								for (int ctr = 0; ctr < d.Length; ctr++)
								{
									if (compare[startPos + ctr] != d[ctr])
										break;
									else if (ctr == (d.Length - 1))
									{
										Data data = new Data(ms.ToArray(), 0, (int)ms.Length, Encoding, d, DataDirection.In);
										OnLog(new DataEventArgs(data));
										return data;
									}
								}
							}
						}
					}
					// If the stream ends before any delimiter is seen, the bytes read so far
					// travel with the exception.
					throw new DataException(new Data(ms.ToArray(), 0, (int)ms.Length, Encoding, null, DataDirection.In), strings.ReadToDelimiterSocketClosed, null);
				}
				catch (Exception ex)
				{
					throw new DataException(new Data(ms.ToArray(), 0, (int)ms.Length, Encoding, null, DataDirection.In), strings.ReadToDelimiterInnerException, ex);
				}
			}
		}

		private bool SslHasBufferedData
		{
			get
			{
				try { new System.Security.Permissions.ReflectionPermission(System.Security.Permissions.PermissionState.Unrestricted).Assert(); }
				catch { }
				// The private field that holds the SSL state has a different name across framework
				// builds, so both spellings are tried. Where neither exists (Mono), nothing tells
				// whether bytes are buffered, so the read is served from the stream chain.
				FieldInfo stateField = typeof(SslStream).GetField("_SslState", BindingFlags.Instance | BindingFlags.NonPublic);
				if (stateField == null)
					stateField = typeof(SslStream).GetField("_sslState", BindingFlags.Instance | BindingFlags.NonPublic);
				if (stateField == null)
					return true;
				object sslState = stateField.GetValue(SslStream);
				PropertyInfo secureStreamProperty = sslState.GetType().GetProperty("SecureStream", BindingFlags.Instance | BindingFlags.NonPublic);
				object secureStream = secureStreamProperty.GetValue(sslState, null);
				PropertyInfo bufferCountProperty = secureStream.GetType().GetProperty("InternalBufferCount", BindingFlags.Instance | BindingFlags.NonPublic);
				int bufferCount = (int)bufferCountProperty.GetValue(secureStream, null);
				// A non-zero count means the SslStream holds decrypted bytes that a socket receive
				// would never report.
				return bufferCount != 0;
			}
		}

		/// <summary>
		/// Reads the stream until the count is reached.
		/// </summary>
		/// <param name="buffer">The array to write the data to.</param>
		/// <param name="offset">The location in the array to start writing.</param>
		/// <param name="count">The total bytes to read from the remote connection.</param>
		public Data ReadToCount(byte[] buffer, int offset, int count)
		{
			int bytesLeft = count;
			try
			{
				int end = offset;
				int read = ReadStream(buffer, end, bytesLeft);
				bytesLeft -= read;
				end += read;
				// Reading repeats until count bytes have arrived or a read returns 0. For example,
				// with count 10 and reads of 4 and 6, bytesLeft ends at 0 and end at offset+10.
				while (read != 0 && bytesLeft > 0)
				{
					read = ReadStream(buffer, end, bytesLeft);
					bytesLeft -= read;
					end += read;
				}
				// A short result means the connection closed early. The partial range is kept in
				// the exception.
				if (bytesLeft > 0)
					throw new DataException(new Data(buffer, offset, count - bytesLeft), strings.ReadToCountSocketClosed, null);
				Data data = new Data(buffer, offset, count);
				OnLog(new DataEventArgs(data));
				return data;
			}
			catch (SystemException ex)
			{
				throw new DataException(new Data(buffer, offset, count - bytesLeft), strings.ReadToCountInnerException, ex);
			}
		}

		/// <summary>
		/// Reads from the stream until the end of the stream is reached.
		/// </summary>
		public Data ReadToEnd()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				try
				{
					byte[] buffer = new byte[1024];
					int count = ReadStream(buffer, 0, buffer.Length);
					// Null means the stream was already at its end. Otherwise reading goes on
					// until the peer closes.
					if (count == 0)
						return null;
					while (count != 0)
					{
						ms.Write(buffer, 0, count);
						count = ReadStream(buffer, 0, buffer.Length);
					}
					Data data = new Data(ms.ToArray(), 0, (int)ms.Length, Encoding);
					OnLog(new DataEventArgs(data));
					return data;
				}
				catch (Exception ex)
				{
					throw new DataException(new Data(ms.ToArray(), 0, (int)ms.Length, Encoding), strings.ReadToEndInnerException, ex);
				}
			}
		}


		/// <summary>
		/// Writes the entire content of the buffer.
		/// </summary>
		/// <param name="buffer">The byte array that contains the data to write to the stream.</param>
		/// <returns>A <see cref="Data">Data</see> containing the bytes sent.</returns>
		public Data Write(byte[] buffer)
		{
			return Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Writes the string to the stream using the specified encoding.
		/// </summary>
		/// <param name="data">The string containing the data to write to the stream.</param>
		/// <returns>A <see cref="Data">Data</see> containing the bytes sent.</returns>
		public Data Write(string data)
		{
			return Write(Encoding.GetBytes(data));
		}

		/// <summary>
		/// Writes to the stream using the specified range inside of the buffer (e.g. starting at index 10, write 20 bytes).
		/// </summary>
		/// <param name="buffer">The byte array that contains the data to write to the stream.</param>
		/// <param name="offset">The starting position in the buffer to
		/// write to the stream.</param>
		/// <param name="count">The total bytes to write to the stream.</param>
		/// <returns>A <see cref="Data">Data</see> containing the bytes sent.</returns>
		public Data Write(byte[] buffer, int offset, int count)
		{
			// 10057 is the socket not-connected error.
			if (Socket == null) throw new SocketException(10057);
			try
			{
				Stream stm = GetStream();
				if (stm == null)
					return null;
				stm.Write(buffer, offset, count);
				Data data = new Data(buffer, offset, count, Encoding, null, DataDirection.Out);
				OnLog(new DataEventArgs(data));
				return data;
			}
			catch (Exception)
			{
				// Any write failure closes the connection before the exception is rethrown.
				Close();
				throw;
			}
		}

		/// <summary>
		/// Reads from the stream asynchronously.
		/// </summary>
		/// <param name="buffer">An array of type <see cref="System.Byte">Byte</see> that is the location in memory to store data read from the data stream.</param>
		/// <param name="offset">The location in buffer to begin storing the data to.</param>
		/// <param name="count">The number of bytes to read from the data stream.</param>
		/// <param name="callback">The <see cref="TcpAsyncCallback">TcpAsyncCallback</see> delegate.</param>
		/// <param name="state">A user object when the read request is completed.</param>
		[SecuritySafeCritical]
		public void ReadAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
		{
			if (Socket == null) throw new SocketException(10057);
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			args.AcceptSocket = Socket;
			args.UserToken = new object[] { callback, state, buffer, offset, count };
			args.Completed += new System.EventHandler<SocketAsyncEventArgs>(args_OnReadData);
			if (SslStream == null)
			{
				args.SetBuffer(buffer, offset, count);
				if (!args.AcceptSocket.ReceiveAsync(args))
					args_OnReadData(this, args);
			}
			else
			{
				// With SSL, a socket receive sees only raw bytes. If decrypted or raw bytes are
				// already buffered, a receive could wait for data that has already arrived, so the
				// read is served at once from the stream chain.
				if ((_baseStream != null && _baseStream.HasUnreadData) || SslHasBufferedData)
				{
					// Served on a pool thread, as the stream chain may still wait for the rest of a record.
					Task.Run(() =>
					{
						Data data;
						try { data = Read(buffer, offset, count); }
						catch (Exception ex) { callback(this, null, ex, state); return; }
						callback(this, data, null, state);
					});
					return;
				}
				else
				{
					// Raw SSL bytes land in this shared buffer, allocated once and reused. They
					// are passed to the base stream and decrypted by the Read in args_OnReadData,
					// so the caller's buffer only ever gets plaintext.
					if (_buffer == null)
						_buffer = new byte[16416];
					args.SetBuffer(_buffer, 0, _buffer.Length);
				}
				if (!args.AcceptSocket.ReceiveAsync(args))
					args_OnReadData(this, args);
			}
		}

		private void args_OnReadData(object sender, SocketAsyncEventArgs e)
		{
			TcpAsyncCallback callback = ((object[])e.UserToken)[0] as TcpAsyncCallback;
			object state = ((object[])e.UserToken)[1];
			byte[] buffer = ((object[])e.UserToken)[2] as byte[];
			int offset = (int)((object[])e.UserToken)[3];
			int count = (int)((object[])e.UserToken)[4];
			try
			{
				if (Socket != null)
				{
					if (e.SocketError == SocketError.Success)
					{
						// Received bytes go into the base stream first and are then read back
						// through the stream chain. The plain and SSL paths therefore hand data to
						// the caller in the same way, and the Read also raises the Log event.
						_baseStream.Append(e.Buffer, e.Offset, e.BytesTransferred);
						Data data = Read(buffer, offset, count);
						callback(this, data, null, state);
					}
					else
					{
						Close();
						// A receive cancelled by Close finds Socket already null and is reported
						// below; another OperationAborted is not reported to the callback.
						if (e.SocketError != SocketError.OperationAborted)
							callback(this, null, new SocketException((int)e.SocketError), state);
					}
				}
				else
					// Closed while the receive was pending: the read ends with no data, as Read does.
					callback(this, null, null, state);
			}
			catch (Exception ex)
			{
				callback(this, null, ex, state);
			}
			finally
			{
				// The event args are disposed whatever the outcome, so each call to ReadAsync
				// builds a new one.
				e.Dispose();
			}
		}

		/// <summary>
		/// Asynchronously writes to the stream using the specified range inside
		/// of the buffer (e.g. starting at index 10, write 20 bytes).
		/// </summary>
		/// <param name="buffer">The byte array containing the data to send.</param>
		/// <param name="offset">The starting position in the buffer to write to the stream.</param>
		/// <param name="count">The total bytes to write to the stream.</param>
		/// <param name="callback">The <see cref="TcpAsyncCallback">TcpAsyncCallback</see> delegate.</param>
		/// <param name="state">A user object when the write request is completed.</param>
		public void WriteAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
		{
			if (Socket == null) throw new SocketException(10057);
			// Data is built before the write with no encoding and direction Out. It is logged only
			// after the send succeeds.
			Data data = new Data(buffer, offset, count, null, null, DataDirection.Out);
			// Writing through the stream chain while capture is on collects the bytes as they
			// would go on the wire, encrypted when SSL is active. Those captured bytes are then
			// sent with SendAsync.
			_baseStream.CaptureEnabled = true;
			GetStream().Write(buffer, offset, count);
			_baseStream.CaptureEnabled = false;
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			args.AcceptSocket = Socket;
			args.SetBuffer(_baseStream.CapturedBytes, 0, _baseStream.CapturedBytes.Length);
			args.UserToken = new object[] { callback, state, data };
			args.Completed += new System.EventHandler<SocketAsyncEventArgs>(args_OnWriteData);
			if (!args.AcceptSocket.SendAsync(args))
				args_OnWriteData(this, args);
		}

		private void args_OnWriteData(object sender, SocketAsyncEventArgs e)
		{
			TcpAsyncCallback callback = ((object[])e.UserToken)[0] as TcpAsyncCallback;
			object state = ((object[])e.UserToken)[1];
			Data data = ((object[])e.UserToken)[2] as Data;
			if (e.SocketError == SocketError.Success)
			{
				OnLog(new DataEventArgs(data));
				callback(this, data, null, state);
			}
			else
			{
				Close();
				if (e.SocketError != SocketError.OperationAborted)
					callback(this, null, new SocketException((int)e.SocketError), state);
			}
			e.Dispose();
		}

		private bool _connectPending;
		private bool _disposed;
		private byte[] _buffer;
		private Timer _connectTimer;
		private DateTime _connectTime;
		private DateTime _closeTime;
		private NetworkStream _networkStream;
		private System.Net.IPEndPoint _remoteEndPoint;
		private TcpSocketOption _socketOption;
		private SslStream _sslStream;
		private CaptureStream _baseStream;
		private TcpStream _tcpStream;

		/// <summary>
		/// All task-based methods share this callback. The state is the TaskCompletionSource, and
		/// the Try methods ignore a second completion.
		/// </summary>
		private void ConnectTaskCallback(TcpBase sender, Data data, Exception exception, object state)
		{
			TaskCompletionSource<Data> tcs = state as TaskCompletionSource<Data>;
			if (exception != null)
				tcs.TrySetException(exception);
			else
				tcs.TrySetResult(data);
		}

		/// <summary>
		/// Establishes a connection to the specified session.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> defining the connection parameters.</param>
		public Task ConnectTaskAsync(TcpSession session)
		{
			TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
			ConnectAsync(session, ConnectTaskCallback, tcs);
			return tcs.Task;
		}

		/// <summary>
		/// Authenticates the client using the specified security settings.
		/// </summary>
		/// <param name="security">A <see cref="ClientSecurity">ClientSecurity</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		[Obsolete("Use AuthenticateAsClientTaskAsync(TcpSession) instead.")]
		public Task AuthenticateAsClientTaskAsync(ClientSecurity security)
		{
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			SslStream = new SslStream(_baseStream, true, security.ValidationCallback, security.SelectionCallback);
			// Unlike the blocking versions, the inner stream is switched before the handshake
			// finishes and StateChanged is not raised. Callers should await the task before
			// reading or writing.
			Task task = SslStream.AuthenticateAsClientAsync(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);
			_tcpStream.InnerStream = SslStream;
			return task;
		}

		/// <summary>
		/// Authenticates the client using the specified security settings.
		/// </summary>
		/// <param name="session">A <see cref="TcpSession">TcpSession</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		public Task AuthenticateAsClientTaskAsync(TcpSession session)
		{
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			SslStream = new SslStream(_baseStream, true, session.Security.ValidationCallback, session.Security.SelectionCallback);
			// As in the blocking version, no target host falls back to the session's or the proxy's remote endpoint.
			string targetHost = session.Security.TargetHost;
			if (string.IsNullOrEmpty(targetHost))
				targetHost = session.Proxy.Type == ProxyType.None ? session.RemoteEndPoint.HostNameOrAddress : session.Proxy.RemoteEndPoint.HostNameOrAddress;
			Task task = SslStream.AuthenticateAsClientAsync(targetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);
			_tcpStream.InnerStream = SslStream;
			return task;
		}

		/// <summary>
		/// Authenticates the server using the specified security settings.
		/// </summary>
		/// <param name="security">A <see cref="ServerSecurity">ServerSecurity</see> that specifies the security settings to use.</param>
		[SecuritySafeCritical]
		public Task AuthenticateAsServerTaskAsync(ServerSecurity security)
		{
			try { new System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode | System.Security.Permissions.SecurityPermissionFlag.ControlPrincipal).Assert(); }
			catch { /* Store proc has insufficient privileges. */ }
			try
			{
				SslStream = new SslStream(_baseStream, true, security.ValidationCallback);
				// This can fail when connecting from a store proc due to ACL permissions on C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys
				Task task = SslStream.AuthenticateAsServerAsync(security.Certificate, security.RequireClientCertificate, security.Protocols, security.CheckCertificateRevocation);
				_tcpStream.InnerStream = SslStream;
				return task;
			}
			catch (ObjectDisposedException ex) { throw new Exception("Connection aborted prior to authentication.", ex); }
		}

		/// <summary>
		/// Begins an asynchronous read from the stream.
		/// </summary>
		/// <param name="buffer">An array of type <see cref="System.Byte">Byte</see> that is the location in memory to store data read from the data stream.</param>
		/// <param name="offset">The location in buffer to begin storing the data to.</param>
		/// <param name="count">The number of bytes to read from the data stream.</param>
		public Task<Data> ReadTaskAsync(byte[] buffer, int offset, int count)
		{
			TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
			ReadAsync(buffer, offset, count, ConnectTaskCallback, tcs);
			return tcs.Task;
		}

		/// <summary>
		/// Asynchronously writes to the stream using the specified range inside
		/// of the buffer (e.g. starting at index 10, write 20 bytes).
		/// </summary>
		/// <param name="buffer">The byte array containing the data to send.</param>
		/// <param name="offset">The starting position in the buffer to write to the stream.</param>
		/// <param name="count">The total bytes to write to the stream.</param>
		public Task<Data> WriteTaskAsync(byte[] buffer, int offset, int count)
		{
			TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
			WriteAsync(buffer, offset, count, ConnectTaskCallback, tcs);
			return tcs.Task;
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					if (_baseStream != null)
						_baseStream.Dispose();
					_baseStream = null;
					if (SslStream != null)
						SslStream.Dispose();
					SslStream = null;
					if (NetworkStream != null)
						NetworkStream.Dispose();
					NetworkStream = null;
					if (_tcpStream != null)
						_tcpStream.Dispose();
					_tcpStream = null;
				}
				base.Dispose(disposing);
			}
			// The flag makes repeat Dispose calls skip both the stream cleanup and the base
			// Dispose.
			_disposed = true;
		}
	}
}
