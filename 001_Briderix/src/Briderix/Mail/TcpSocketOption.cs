/*
 * Holds TCP settings for a socket owner: keepalive time and interval, no-delay, out-of-band inline
 * data and receive timeout. Each setter stores its value in a field and pushes it to the owner's
 * socket or network stream at once if one exists. The stored values let ReapplyOptions replay
 * every setting onto a socket the owner creates later. Keepalive time and interval are applied
 * together through one IOControl call.
 */
namespace Briderix.Mail
{
	using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Security;
    using System;

    /// <summary>
    ///     Provides advanced Tcp socket options.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TcpSocketOption : SocketOption
    {
        /// <summary>
        /// 7,200,000 ms is two hours of idle time before the first keepalive.
        /// </summary>
        int m_KeepAliveTime = 7200000;
        /// <summary>
        /// 1000 ms gives one second between keepalive retransmissions.
        /// </summary>
        int m_KeepAliveInterval = 1000;
        bool m_NoDelay = false;
        bool m_OutOfBandInline = false;

        /// <summary>Constructor</summary>
        internal TcpSocketOption(SocketBase owner) : base(owner){}

        /// <summary>
        ///    <para>The connection idle time in milliseconds before TCP will begin
        ///     sending keepalives.</para>
        /// </summary>

        [DefaultValue(7200000), Description("The connection idle time in milliseconds before TCP will begin sending keepalives.")]
        public int KeepAliveTime
        {
            get{ return m_KeepAliveTime; }
            set
            {
                m_KeepAliveTime = value;
                // With no socket yet, the value is only stored; ReapplyOptions applies it once a
                // socket exists.
                if(Owner.Socket != null)
                    SetKeepAliveTime(Owner.Socket);
            }
        }

        /// <summary>
        ///     <para>The time in milliseconds between retransmission of keepalives
        ///     once the KeepAliveTime has expired.</para>
        /// </summary>
        [DefaultValue(1000), Description("The time in milliseconds between retransmission of keepalives once the KeepAliveTime has expired.")]
        public int KeepAliveInterval
        {
            get{ return m_KeepAliveInterval; }
            set
            {
                m_KeepAliveInterval = value;
                // The interval is sent together with the time and the on/off flag, so changing it
                // resends the whole keepalive setting.
                if(Owner.Socket != null)
                    SetKeepAliveTime(Owner.Socket);
            }
        }

        [SecuritySafeCritical]
        void SetKeepAliveTime(Socket socket)
        {
            // Twelve bytes hold three 32-bit values in order: the on/off flag, the idle time and
            // the interval.
            byte[] IN = new byte[12];
            // A time of 0 sends a flag of 0, which switches keepalive off instead of setting a
            // zero delay.
            uint[] value = {m_KeepAliveTime == 0 ? (uint)0 : (uint)1, (uint)m_KeepAliveTime, (uint)m_KeepAliveInterval};
            for(int i = 0; i < value.Length; i++)
            {
                // The bytes are written least significant first; an interval of 1000 (0x3E8) fills
                // offsets 8 to 11 with E8 03 00 00.
                IN[i * 4 + 3] = (byte)((value[i] >> 24) & 0xFF);
                IN[i * 4 + 2] = (byte)((value[i] >> 16) & 0xFF);
                IN[i * 4 + 1] = (byte)((value[i] >> 8) & 0xff);
                IN[i * 4 + 0] = (byte)((value[i]) & 0xff);
            }

            byte[] BAD = BitConverter.GetBytes((uint)0);
            try
            {
                // If the assert fails, the error is ignored and the IOControl call is still tried.
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch{}
            try
            {
                // A NotImplementedException leaves keepalive unset instead of failing, while any
                // other socket error reaches the caller.
                socket.IOControl(IOControlCode.KeepAliveValues, IN, BAD);
            }
            catch(NotImplementedException){}
        }

        /// <summary>
        /// Replays the stored values onto the owner's current socket after it has been created.
        /// </summary>
        internal void ReapplyOptions()
        {
            Exception iex = null;
            try
            {
                // Assigning the field to its own property runs the setter, which pushes the
                // keepalive values to the socket.
                KeepAliveTime = m_KeepAliveTime;
            }
            catch(Exception cex)
            {
                // The keepalive error is held so the remaining options still get applied in the
                // finally block, then it is rethrown.
                iex = cex;
            }
            finally
            {
                NoDelay = m_NoDelay;
                OutOfBandInline = m_OutOfBandInline;
                ApplyOptions();
            }
            if(iex != null)
                throw iex;
        }

        /// <summary>
        ///     <para>Gets or set a value the disables the use of Nagle's algorithm
        ///     so that data is sent immmediately.</para>
        /// </summary>
        [DefaultValue(false), Description("Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately.")]
        public bool NoDelay
        {
            get
            {
                // While a socket exists, the getter reads the live socket instead of the stored
                // field.
                if(Owner.Socket != null)
                    return Convert.ToBoolean(Owner.Socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug));
                else
                    return m_NoDelay;
            }
            set
            {
                m_NoDelay = value;
                if(Owner.Socket != null)
                    SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, value);
            }
        }

        /// <summary>
        ///     <para>Gets or sets a value that indicates whether out-of-band data will be read as normal
        ///     in-line data.</para>
        /// </summary>
        [DefaultValue(false), Description("Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.")]
        public bool OutOfBandInline
        {
            get
            {
                if(Owner.Socket != null)
                    return Convert.ToBoolean(Owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline));
                else
                    return m_OutOfBandInline;
            }
            set
            {
                m_OutOfBandInline = value;
                if(Owner.Socket != null)
                    SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, value);
            }
        }

        /// <summary>
        /// <para>Gets or sets the number of milliseconds that a socket Receive
        /// method will block before throwing a SocketException.</para>
        /// </summary>
        [DefaultValue(10000), Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        public override int ReceiveTimeout
        {
            get
            {
                return m_ReceiveTimeout;
            }
            set
            {
                m_ReceiveTimeout = value;
                // A timeout of 0 or less becomes Timeout.Infinite, so reads on the network stream
                // never time out.
                if((Owner as TcpBase).NetworkStream != null)
                    (Owner as TcpBase).NetworkStream.ReadTimeout = m_ReceiveTimeout <= 0 ? System.Threading.Timeout.Infinite : m_ReceiveTimeout;
            }
        }
    }
}
