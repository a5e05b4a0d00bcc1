using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Security;
using System.Security.Permissions;

namespace Briderix.Sockets
{
    /// <summary>
    /// This class gives you an ability to send and receive UDP datagrams.
    /// </summary>
    public class UdpBase : SocketBase
    {
        readonly UdpSocketOption socketoption;

        /// <summary>
        /// Default constructor
        /// </summary>
        public UdpBase()
        {
            socketoption = new UdpSocketOption(this);
        }

        /// <summary>
        /// Opens socket for listening
        /// </summary>
        /// <param name="port">A port to listen on</param>
        public void Open(int port)
        {
            Open(new IPEndPoint(IPAddress.Any, port));
        }

        /// <summary>
        /// Opens socket for listening
        /// </summary>
        /// <param name="localEP">Socket Local Endpoint to listen on</param>
        [SecuritySafeCritical]
        public void Open(System.Net.IPEndPoint localEP)
        {
            // The assert is attempted but any failure is swallowed, so opening still proceeds
            // under partial trust and the socket calls below may then throw.
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch (Exception) { { } }

            // Any previous socket is closed first, so calling Open twice replaces the socket
            // rather than leaking it.
            Close();
            socketoption.LocalEndPoint = localEP;
            // The socket's address family follows the endpoint, so an IPv6 endpoint yields an IPv6
            // socket and the option getters below switch to the IPv6 level.
            Socket = new Socket(socketoption.LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Options set before Open were only stored; this pushes them onto the new socket.
            socketoption.ApplyOptions2();
        }

        /// <summary>
        /// Gets UDP socket specific options.
        /// </summary>
        [Description("Specifies fine control over socket operation.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public UdpSocketOption SocketOption
        {
            get { return socketoption; }
        }

        /// <summary>
        /// Closes UDP connection.
        /// </summary>
        public void Close()
        {
            // The Socket property is cleared before closing, so code reading it during Close sees
            // null and stops issuing calls; a blocked ReceiveFrom is then woken with error 10004,
            // which Receive treats as a quiet exit.
            Socket s = Socket;
            if (s != null)
            {
                Socket tmp = Socket;
                Socket = null;
                tmp.Close();
            }
        }

        /// <summary>
        /// Joins the multicast group.
        /// </summary>
        /// <param name="groupAddress">IP address of the multicast group</param>
        [SecuritySafeCritical]
        public void JoinMulticastGroup(IPAddress groupAddress)
        {
            try { new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert(); }
            catch (Exception) { { } }

            // Joining needs an open socket; unlike LeaveMulticastGroup, which returns silently,
            // this throws NotConnected.
            if (Socket == null)
                throw new SocketException((int)SocketError.NotConnected);

            // The membership option type must match the group's family: IPv6 groups use
            // IPv6MulticastOption at the IPv6 level, everything else MulticastOption at the IP
            // level.
            if (groupAddress.AddressFamily == AddressFamily.InterNetworkV6)
                Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(groupAddress));
            else
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(groupAddress));
        }

        /// <summary>
        /// Leaves the multicast group
        /// </summary>
        /// <param name="groupAddress">IP address of the multicast group</param>
        public void LeaveMulticastGroup(IPAddress groupAddress)
        {
            // Leaving with no socket is a no-op, so Close followed by LeaveMulticastGroup does not
            // throw.
            if (Socket == null)
                return;

            if (groupAddress.AddressFamily == AddressFamily.InterNetworkV6)
                Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.DropMembership, new IPv6MulticastOption(groupAddress));
            else
                Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(groupAddress));
        }

        /// <summary>
        /// Receives data from a bound socket.
        /// </summary>
        /// <param name="buffer">Buffer the buffer for the received data.</param>
        /// <returns>Datagram</returns>
        public Datagram Receive(byte[] buffer)
        {
            return Receive(buffer, 0, buffer.Length, SocketFlags.None);
        }

        /// <summary>
        /// Receives the specified number of bytes of data into the specified location of the data buffer.
        /// </summary>
        /// <param name="buffer">Buffer the buffer to store the received data.</param>
        /// <param name="offset">Offset the position in buffer to store the received data.</param>
        /// <param name="size">Size the number of bytes to receive.</param>
        /// <param name="socketFlags">The flags.</param>
        /// <returns>Datagram</returns>
        [SecuritySafeCritical]
        public Datagram Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch (Exception) { { } }

            // ReceiveFrom needs a wildcard endpoint of the socket's own family to fill in; a
            // mismatched family would fail the call.
            EndPoint remoteEP = null;
            try
            {
                if (Socket == null)
                    return null;

                if (Socket.AddressFamily == AddressFamily.InterNetwork)
                    remoteEP = new IPEndPoint(IPAddress.Any, 0);
                else
                    remoteEP = new IPEndPoint(IPAddress.IPv6Any, 0);

                // The datagram wraps the caller's buffer slice, so reusing the buffer for the next
                // receive overwrites the earlier datagram's bytes.
                int recevied = Socket.ReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP);
                return new Datagram(buffer, offset, recevied, Encoding, remoteEP as System.Net.IPEndPoint);
            }
            catch (SocketException ex)
            {
                // 10004 = WSACancelBlockingCall
                if (ex.ErrorCode == 10004)
                { }
                else
                {
                    throw ex;
                }
            }

            // Reached only when the socket was closed under a blocking receive; callers get null
            // in that case just as when no socket is open.
            return null;
        }

        /// <summary>
        /// Begins the receive asynchronously.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="socketFlags">The socket flags.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="state">The state object. It will be passed to callback function.</param>
        [SecuritySafeCritical]
        public void ReceiveAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags, UdpAsyncCallback callback, object state)
        {
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch (Exception) { { } }

            try
            {
                Socket s = Socket;

                if (s != null)
                {
                    SocketAsyncEventArgs ev = new SocketAsyncEventArgs()
                    {
                        AcceptSocket = Socket
                    };
                    ev.SetBuffer(buffer, offset, size);
                    // Callback and state travel in the event args so the shared completion handler
                    // can find them; index 0 is the callback and index 1 the state.
                    ev.UserToken = new object[]
                    {
                        callback,
                        state
                    };
                    ev.RemoteEndPoint = Socket.AddressFamily == AddressFamily.InterNetwork ? new IPEndPoint(IPAddress.Any, 0) : new IPEndPoint(IPAddress.IPv6Any, 0);
                    ev.Completed += ReceiveFromCompleted;

                    // A false return means the operation finished synchronously and Completed will
                    // not fire, so the handler is called directly.
                    if (!ev.AcceptSocket.ReceiveFromAsync(ev))
                    {
                        ReceiveFromCompleted(this, ev);
                    }
                }
                else
                {
                    throw new SocketException((int)SocketError.NotConnected);
                }
            }
            catch (Exception ex)
            {
                // Any failure while starting, including a missing socket, is reported through the
                // callback rather than thrown to the caller.
                callback(this, null, ex, state);
            }
        }

        void ReceiveFromCompleted(object o, SocketAsyncEventArgs e)
        {
            var callback = (((object[])e.UserToken)[0]) as UdpAsyncCallback;
            var state = ((object[])e.UserToken)[1];

            // OperationAborted, raised when the socket is closed mid-operation, produces no
            // callback at all; a pending task from ReceiveTaskAsync is cancelled in that case.
            if (e.SocketError == SocketError.Success)
            {
                Datagram datagram = new Datagram(e.Buffer, e.Offset, e.BytesTransferred,
                    Encoding, e.RemoteEndPoint as System.Net.IPEndPoint);

                callback(this, datagram, null, state);
            }
            else if (e.SocketError != SocketError.OperationAborted)
            {
                callback(this, null, new SocketException((int)e.SocketError), state);
            }
            else
            {
                var tcs = state as TaskCompletionSource<Datagram>;
                if (tcs != null)
                    tcs.TrySetCanceled();
            }

            // The event args are used for a single operation and disposed here whatever the
            // outcome.
            e.Dispose();
        }

        /// <summary>
        /// Sends the string data to the wire.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="hostNameOrAddress">The host name or address.</param>
        /// <param name="port">The port.</param>
        /// <returns>Datagram</returns>
        public Datagram Send(string buffer, string hostNameOrAddress, int port)
        {
            return Send(Encoding.GetBytes(buffer), hostNameOrAddress, port);
        }

        /// <summary>
        /// Sends the specified number of bytes of data to a specific remote host.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="hostNameOrAddress">The host name or address.</param>
        /// <param name="port">The port.</param>
        /// <returns>Datagram</returns>
        public Datagram Send(byte[] buffer, string hostNameOrAddress, int port)
        {
            // The IPEndPoint built from a host name or address string is this library's own type,
            // converted where it is passed on.
            return Send(buffer, 0, buffer.Length, SocketFlags.None, new IPEndPoint(hostNameOrAddress, port));
        }

        /// <summary>
        /// Sends the specified string data to a specific endpoint using the specified service and number of bytes to send.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="destination">The destination.</param>
        /// <returns>Datagram</returns>
        public Datagram Send(string buffer, System.Net.IPEndPoint destination)
        {
            return Send(Encoding.GetBytes(buffer), destination);
        }

        /// <summary>
        /// Sends the specified number of bytes of data to a specific endpoint using the specified service.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="destination">The destination.</param>
        /// <returns>Datagram</returns>
        public Datagram Send(byte[] buffer, System.Net.IPEndPoint destination)
        {
            return Send(buffer, 0, buffer.Length, SocketFlags.None, destination);
        }

        [SecuritySafeCritical]
        public void SendAsync(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination, UdpAsyncCallback callback, object state)
        {
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch (Exception) { { } }

            try
            {
                Socket s = Socket;

                if (s != null)
                {
                    SocketAsyncEventArgs ev = new SocketAsyncEventArgs()
                    {
                        AcceptSocket = Socket
                    };
                    ev.SetBuffer(buffer, offset, count);
                    ev.UserToken = new object[]
                    {
                        callback,
                        state
                    };
                    ev.RemoteEndPoint = destination;
                    ev.Completed += SendToCompleted;

                    // As with receive, a false return means synchronous completion with no
                    // Completed event.
                    if (!ev.AcceptSocket.SendToAsync(ev))
                    {
                        SendToCompleted(this, ev);
                    }
                }
                else
                {
                    throw new SocketException((int)SocketError.NotConnected);
                }
            }
            catch (Exception ex)
            {
                callback(this, null, ex, state);
            }
        }

        void SendToCompleted(object o, SocketAsyncEventArgs e)
        {
            var callback = (((object[])e.UserToken)[0]) as UdpAsyncCallback;
            var state = ((object[])e.UserToken)[1];

            if (e.SocketError == SocketError.Success)
            {
                // For a send, the datagram reports the bytes actually sent and the endpoint given
                // as destination.
                Datagram datagram = new Datagram(e.Buffer, e.Offset, e.BytesTransferred,
                    Encoding, e.RemoteEndPoint as System.Net.IPEndPoint);

                callback(this, datagram, null, state);
            }
            else if (e.SocketError != SocketError.OperationAborted)
            {
                callback(this, null, new SocketException((int)e.SocketError), state);
            }

            e.Dispose();
        }

        /// <summary>
        /// Sends the specified number of bytes of data to a specific endpoint using the specified service.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="count">The count.</param>
        /// <param name="socketFlags">The flags.</param>
        /// <param name="destination">The destination.</param>
        /// <returns>Datagram</returns>
        [SecuritySafeCritical]
        public Datagram Send(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination)
        {
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch (Exception) { { } }

            if (Socket == null)
                throw new SocketException((int)SocketError.NotConnected);

            // The returned datagram carries the sent byte count and the local endpoint as its
            // origin, not the destination.
            return new Datagram(buffer, offset, Socket.SendTo(buffer, offset, count, socketFlags, destination),
                Encoding, Socket.LocalEndPoint as System.Net.IPEndPoint);
        }

        /// <summary>
        /// Bridges the callback API to tasks; state must be the TaskCompletionSource handed in by
        /// the task methods below.
        /// </summary>
        void AsyncAdapter(UdpBase bsbase, Datagram datagram, Exception exception, object state)
        {
            var tcs = state as TaskCompletionSource<Datagram>;
            // TrySet is used so a second report for the same operation does not throw.
            if (exception != null)
                tcs.TrySetException(exception);
            else
                tcs.TrySetResult(datagram);
        }

        public Task<Datagram> ReceiveTaskAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            var tcs = new TaskCompletionSource<Datagram>();
            ReceiveAsync(buffer, offset, size, socketFlags, AsyncAdapter, tcs);

            return tcs.Task;
        }

        public Task<Datagram> SendTaskAsync(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination)
        {
            var tcs = new TaskCompletionSource<Datagram>();
            SendAsync(buffer, offset, count, socketFlags, destination, AsyncAdapter, tcs);

            return tcs.Task;
        }
    }

    /// <summary>
    /// UDP socket options
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class UdpSocketOption : SocketOption
    {
        /// <summary>
        /// These fields keep the wanted values while no socket exists; ApplyOptions2 copies them
        /// onto each new socket.
        /// </summary>
        IPAddress _multicastInterface = IPAddress.Any;
        int _multicastTimeToLive = 1;
        bool _allowBroadcast = true;

        internal UdpSocketOption(SocketBase socket) : base(socket)
        { }

        /// <summary>
        /// Gets or sets the ability to send broadcast messages on the socket.
        /// </summary>
        [Category("Socket Options"), DefaultValue(true)]
        [Description("Gets or sets the ability to send broadcast messages on the socket.")]
        public bool AllowBroadcast
        {
            get { return _allowBroadcast; }
            set
            {
                // Broadcast is stored first and written to the socket only when one exists; -1 and
                // 0 are the on and off values passed.
                _allowBroadcast = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, _allowBroadcast ? -1 : 0);
            }
        }

        /// <summary>
        /// Gets or sets the host interface to use for sending multicast packets.
        /// </summary>
        [Description("Gets or sets the host interface to use for sending multicast packets.")]
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IPAddress MulticastInterface
        {
            get // IP_MULTICAST_IF	
            {
                if (owner.Socket != null)
                {
                    // The option is read as 4 bytes, so the returned address is always built from
                    // an IPv4-length buffer.
                    byte[] bytes = owner.Socket.GetSocketOption(owner.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.MulticastInterface, 4);
                    return new IPAddress(bytes);
                }

                return _multicastInterface;
            }
            set
            {
                _multicastInterface = value;
                // GetAddressBytes runs even with no socket, so a null value throws here rather
                // than being stored quietly.
                byte[] bytes = value.GetAddressBytes();
                if (owner.Socket != null)
                {
                    if (owner.Socket.AddressFamily == AddressFamily.InterNetworkV6 && value.AddressFamily == AddressFamily.InterNetworkV6)
                        SetIntOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, (int)value.ScopeId);
                    else
                        SetBytesOption(owner.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.MulticastInterface, bytes);
                }
            }
        }

        /// <summary>
        /// Gets or sets the IP multicast time-to-live used when datagrams are sent to multicast addresses.
        /// </summary>
        [Description("Gets or sets the IP multicast time-to-live used when datagrams are sent to multicast addresses.")]
        [DefaultValue(1), Category("Socket Options")]
        public int MulticastTimeToLive
        {
            get // IP_MULTICAST_TTL
            {
                // With a socket open the live value is read back from the socket, not the stored
                // field.
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(owner.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive);

                return _multicastTimeToLive;
            }
            set
            {
                _multicastTimeToLive = value;
                if (owner.Socket != null)
                    SetIntOption(owner.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, _multicastTimeToLive);
            }
        }

        internal void ApplyOptions2()
        {
            // Each setter is rerun with its own stored value, which writes it to the freshly
            // created socket before the base options are applied.
            MulticastTimeToLive = _multicastTimeToLive;
            MulticastInterface = _multicastInterface;
            AllowBroadcast = _allowBroadcast;
            ApplyOptions();
        }
    }

    /// <summary>
    /// A datagram together with the endpoint it belongs to.
    /// </summary>
    public class Datagram : Data
    {
        /// <summary>
        /// The endpoint of the datagram.
        /// </summary>
        public readonly System.Net.IPEndPoint Origin;

        internal Datagram(byte[] buffer, int offset, int count, System.Text.Encoding encoding, System.Net.IPEndPoint origin)
            : base(buffer, offset, count, encoding)
        {
            Origin = origin;
        }
    }
}
