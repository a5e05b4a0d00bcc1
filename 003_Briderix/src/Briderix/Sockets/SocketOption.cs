/*
 * Holds socket option values for a connection and pushes them onto the owner's live socket. Before
 * owner.Socket exists, each property reads and writes only its backing field. Once the socket
 * exists, getters read from the socket and setters write to it as well as storing the value.
 * ApplyOptions replays every stored value through its setter and then binds the local endpoint, so
 * it needs owner.Socket to be set; the options are written before the bind happens.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;

namespace Briderix.Sockets
{
    /// <summary>
    /// Socket options applied to the underlying socket of a connection.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SocketOption
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized instance has no owner until this field is
        /// assigned again, and every property reaches through it to owner.Socket.
        /// </summary>
        [NonSerialized]
        internal SocketBase owner;
        /// <summary>
        /// Starts as the any IPv4 address on port 0 with Range 0, so by default ApplyOptions makes
        /// one bind to a port chosen by the system. Typed as the base System.Net.IPEndPoint so that
        /// a plain endpoint can also be assigned; ApplyOptions checks which kind it holds.
        /// </summary>
        internal System.Net.IPEndPoint LocalEndPoint = new IPEndPoint();

        internal SocketOption(SocketBase socketbase)
        {
            owner = socketbase;
        }
        
        /// <summary>
        /// Pending values used until a socket exists; their defaults match the DefaultValue
        /// attributes on the properties below.
        /// </summary>
        private int m_ReceiveBufferSize = 32768;
        private int m_SendBufferSize = 8192;
        /// <summary>
        /// Internal so that the TCP subclass's override of ReceiveTimeout reads and writes this
        /// same field.
        /// </summary>
        internal int m_ReceiveTimeout = 0;
        private int m_SendTimeout = 0;
        private bool m_ReuseAddress = false;
        private bool m_ExclusiveAddressUse = false;

        [SecuritySafeCritical]
        internal void ApplyOptions()
        {
            // Each assignment runs the property setter, which writes the stored value to
            // owner.Socket when it exists; without a socket the values are only stored again.
            Int32 receivebufsize = m_ReceiveBufferSize;
            ReceiveBufferSize = receivebufsize;

            Int32 sendtimeout = m_SendTimeout;
            SendTimeout = sendtimeout;

            int sendbufsize = m_SendBufferSize;
            SendBufferSize = sendbufsize;

            // Address-sharing options are set before the Bind below, because the socket only
            // applies them to binds made after they are set.
            ExclusiveAddressUse = m_ExclusiveAddressUse;
            ReuseAddress = m_ReuseAddress;
            // ReceiveTimeout is virtual, so for a TcpSocketOption this sets the network stream's
            // read timeout rather than the socket option.
            ReceiveTimeout = m_ReceiveTimeout;

            try
            {
                // If the Assert throws, the exception is swallowed and the bind goes ahead without
                // it.
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch
            {
            }

            // Inside this namespace IPEndPoint is the Briderix type, which carries a Range. It
            // tries ports Port through Port + Range in turn: Port 5000 and Range 2 try 5000, 5001
            // and 5002, and the error from 5002 is rethrown if none of them bind.
            if (LocalEndPoint is IPEndPoint)
            {
                IPEndPoint port = (IPEndPoint)LocalEndPoint;
                port.BindToPortRange(owner.Socket);
            }
            else
            {
                // Bind local address and port
                owner.Socket.Bind(new IPEndPoint(LocalEndPoint.Address, LocalEndPoint.Port));
            }
        }

        /// <summary>
        /// Shared by the int-valued setters; the UnmanagedCode Assert is best effort, and a failure
        /// to assert is ignored before the option is set.
        /// </summary>
        [SecuritySafeCritical]
        internal void SetIntOption(SocketOptionLevel optlevel, SocketOptionName optname, Int32 optvalue)
        {
            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch
            {
            }

            owner.Socket.SetSocketOption(optlevel, optname, optvalue);
        }

        [SecuritySafeCritical]
        internal void SetBoolOption(SocketOptionLevel optlevel, SocketOptionName optname, Boolean optvalue)
        {
            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch
            {
            }

            owner.Socket.SetSocketOption(optlevel, optname, optvalue);
        }
        
        [SecuritySafeCritical]
        internal void SetBytesOption(SocketOptionLevel optlevel, SocketOptionName optname, byte[] optvalue)
        {
            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch
            {
            }

            owner.Socket.SetSocketOption(optlevel, optname, optvalue);
        }

        /// <summary>
        /// When set to true, forbids multiple socket bindings to the same address
        /// </summary>
        [DefaultValue(false)]
        [Description("When set to true, forbids multiple socket bindings to the same address.")]
        public bool ExclusiveAddressUse
        {
            // Reads the live socket's value when a socket exists, so the result can differ from
            // the stored field if the socket was changed directly.
            get
            {
                if (owner.Socket != null)
                    return owner.Socket.ExclusiveAddressUse;

                return m_ExclusiveAddressUse;
            }
            set
            {
                // Stored first so that ApplyOptions can replay the value onto a socket created
                // later.
                m_ExclusiveAddressUse = value;
                if (owner.Socket != null)
                    owner.Socket.ExclusiveAddressUse = value;
            }
        }

        /// <summary>
        /// Gets or sets the size of the receive buffer
        /// </summary>
        [DefaultValue(32768)]
        [Description("Gets or sets the size of the system receive buffer.")]
        public int ReceiveBufferSize
        {
            get
            {
                // Reports what the socket actually holds, which the operating system may have
                // adjusted from the value that was set.
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);

                return m_ReceiveBufferSize;
            }
            set
            {
                m_ReceiveBufferSize = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, m_ReceiveBufferSize);
            }
        }

        /// <summary>
        /// Gets or sets the size of the receive timeout
        /// </summary>
        [DefaultValue(0)]
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        public virtual int ReceiveTimeout
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);

                return m_ReceiveTimeout;
            }
            set
            {
                // Kept in the shared field even when a socket exists, so the value survives for
                // the next ApplyOptions.
                m_ReceiveTimeout = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, m_ReceiveTimeout);
            }
        }

        /// <summary>
        /// When set to true, allows multiple socket bindings to the same address
        /// </summary>
        [DefaultValue(false)]
        [Description("When set to true, allows multiple socket bindings to the same address.")]
        public bool ReuseAddress
        {
            get
            {
                if (owner.Socket != null)
                    return (bool)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);

                return m_ReuseAddress;
            }
            set
            {
                m_ReuseAddress = value;
                if (owner.Socket != null)
                    SetBoolOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, m_ReuseAddress);
            }
        }

        /// <summary>
        /// Gets or sets the size of the send buffer
        /// </summary>
        [DefaultValue(8192)]
        [Description("Gets or sets the size of the system send buffer.")]
        public int SendBufferSize
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);

                return m_SendBufferSize;
            }
            set
            {
                m_SendBufferSize = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, m_SendBufferSize);
            }
        }

        /// <summary>
        /// Gets or sets the size of the send timeout
        /// </summary>
        [DefaultValue(0)]
        [Description("Gets or sets the number of milliseconds that a socket Send method will block before throwing a SocketException.")]
        public int SendTimeout
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);

                return m_SendTimeout;
            }
            set
            {
                // 0 is the default and, as a socket option, means sends do not time out.
                m_SendTimeout = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, m_SendTimeout);
            }
        }
    }
}
