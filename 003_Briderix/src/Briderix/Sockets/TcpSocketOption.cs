using System;
using System.Text;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace Briderix.Sockets
{
    /// <summary>
    /// Specific socket options for TCP
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TcpSocketOption : SocketOption
    {
        /// <summary>
        /// Initializes a new instance of the socket options for TCP connections
        /// </summary>
        /// <param name="socketbase">Base Socket</param>
        internal TcpSocketOption(SocketBase socketbase)
            : base(socketbase)
        {
        }

        /// <summary>
        /// 7200000 ms is two hours idle before the first keepalive.
        /// </summary>
        private int m_KeepAliveTime = 7200000;
        /// <summary>
        /// 1000 ms between keepalive probes after the idle time passes.
        /// </summary>
        private int m_KeepAliveInterval = 1000;
        private bool m_NoDelay = false;
        private bool m_OutOfBandInline = false;

        /// <summary>
        /// Gets or sets the connection idle time in milliseconds before TCP will begin sending keepalive
        /// </summary>
        [DefaultValue(7200000)]
        [Description("The connection idle time in milliseconds before TCP will begin sending keepalives.")]
        public int KeepAliveTime
        {
            get
            {
                return m_KeepAliveTime;
            }
            set
            {
                m_KeepAliveTime = value;
                if (owner.Socket != null)
                    IOControl(owner.Socket);
            }
        }

        /// <summary>
        /// Gets or sets the keepalive transmission interval in milliseconds
        /// </summary>
        [DefaultValue(1000)]
        [Description("The time in milliseconds between retransmission of keepalives once the KeepAliveTime has expired.")]
        public int KeepAliveInterval
        {
            get
            {
                return m_KeepAliveInterval;
            }
            set
            {
                m_KeepAliveInterval = value;
                if (owner.Socket != null)
                    IOControl(owner.Socket);
            }
        }

        [SecuritySafeCritical]
        private void IOControl(Socket s)
        {
            // Three 4-byte fields: the on/off flag, the idle time and the interval.
            byte[] inValue = new byte[] 
                { 
                    0, 0, 0, 0,     // on/off
                    0, 0, 0, 0,     // keepalive timeout
                    0, 0, 0, 0      // keepalive interval 
                };

            // Numbers must be written little-endian
            UInt32[] dwords = new UInt32[] 
                { 
                    m_KeepAliveTime != 0 ? (UInt32)1 : (UInt32)0,
                    (UInt32)m_KeepAliveTime, 
                    (UInt32)m_KeepAliveInterval
                };

            // Write each dword into a segment in the byte array
            for (int i = 0; i < dwords.Length; i++)
            {
                // Example: 7200000 is 0x006DDD00, stored as bytes 00 DD 6D 00.
                inValue[(i * 4) + 3] = (byte)((dwords[i] >> 24) & 0xff); // MSB
                inValue[(i * 4) + 2] = (byte)((dwords[i] >> 16) & 0xff);
                inValue[(i * 4) + 1] = (byte)((dwords[i] >> 8) & 0xff);
                inValue[(i * 4) + 0] = (byte)((dwords[i] >> 0) & 0xff); // LSB
            }

            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch
            {
            }

            // Receives the 4-byte result the IOControl call returns; it is not read afterwards.
            byte[] outValue = BitConverter.GetBytes((UInt32)0);

            try
            {
                s.IOControl(
                    IOControlCode.KeepAliveValues,
                    inValue,
                    outValue);
            }
            catch (NotImplementedException)
            {
                // Not supported on this platform
            }
        }

        /// <summary>
        /// Replays every stored option onto a new socket and binds it; needs owner.Socket already
        /// created.
        /// </summary>
        internal void ApplyPendingSettings()
        {
            Exception ex = null;

            // Apply the keepalive settings first; an error is rethrown after
            // the remaining options have been applied.
            try
            {
                // Assigning the field to itself runs the setter, which sends the keepalive values.
                KeepAliveTime = m_KeepAliveTime;
            }
            catch (Exception e)
            {
                ex = e;
            }

            // Applied before ApplyOptions so every option is set before the bind.
            NoDelay = m_NoDelay;
            OutOfBandInline = m_OutOfBandInline;
            ApplyOptions();

            // A keepalive failure is rethrown only after the other options and the bind are done.
            if (ex != null)
                throw ex;
        }

        /// <summary>
        /// Gets or sets a value the disables the use of Nagle's algorhithm so that data is
        /// sent immediately
        /// </summary>
        [DefaultValue(false)]
        [Description("Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately.")]
        public bool NoDelay
        {
            get
            {
                if (owner.Socket != null)
                    return Convert.ToBoolean(owner.Socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug));

                return m_NoDelay;
            }
            set
            {
                m_NoDelay = value;
                if (owner.Socket != null)
                    SetBoolOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, value);
            }
        }

        /// <summary>
        /// Gets or sets a value hat indicates whether out-of-band (urgent) data will be read as
        /// normal in-line data
        /// </summary>
        [Description("Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.")]
        [DefaultValue(false)]
        public bool OutOfBandInline
        {
            get
            {
                if (owner.Socket != null)
                    return Convert.ToBoolean(owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline));

                return m_OutOfBandInline;
            }
            set
            {
                m_OutOfBandInline = value;
                if (owner.Socket != null)
                    SetBoolOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, value);
            }
        }

        /// <summary>
        /// Gets or sets the size of the receive timeout
        /// </summary>
        [DefaultValue(0)]
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        public override int ReceiveTimeout
        {
            get
            {
                // Returns the stored value, not a socket query as the base class does.
                return m_ReceiveTimeout;
            }
            set
            {
                m_ReceiveTimeout = value;
                // Applied to the network stream read timeout, not the socket option; set before
                // the stream exists it only records the value.
                if ((owner as TcpBase).NetworkStream != null)
                {
                    (owner as TcpBase).NetworkStream.ReadTimeout = m_ReceiveTimeout <= 0 ? Timeout.Infinite : m_ReceiveTimeout;
                }
            }
        }
    }
}
