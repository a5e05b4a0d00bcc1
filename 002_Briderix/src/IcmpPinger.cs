/*
 * Sends ICMP echo requests from a fixed local address and turns what comes back into PingReply
 * objects. Ping picks one of two paths by the mode given to the constructor. The socket path binds
 * a raw socket once, then sends and reads replies until one arrives or, when broadcasting, until
 * the receive timeout. The helper path calls the iphlpapi.dll echo functions through P/Invoke,
 * using the structures at the end, and reads the results out of unmanaged memory. Either path
 * returns a single RequestTimedOut reply when nothing answers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

/// <summary>
/// Sends pings, either over a raw socket or through the ICMP helper API
/// </summary>
internal class IcmpPinger
{
    // socket used to send and receive pings
    private readonly Socket s;

    // local IP we're sending pings from
    private IPAddress ip;

    // how pings are sent
    private fw.PingMode mode;

    /// <summary>
    /// Static, so the receive loops of every instance in the process run one at a time, even across
    /// different sockets.
    /// </summary>
    private static object mutex = new object();

    #region Pinvoke Stuff
    #region DLLImports

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr IcmpCreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr Icmp6CreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern Boolean IcmpCloseHandle(IntPtr handle);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern Int32 IcmpSendEcho(IntPtr icmpHandle, Int32 destinationAddress, IntPtr requestData, Int16 requestSize, ref IpOptions requestOptions, IntPtr replyBuffer, Int32 replySize, Int32 timeout);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern Int32 Icmp6SendEcho2(IntPtr icmpHandle, IntPtr icmpEvent, IntPtr apcRoutine, IntPtr apcContext, ref Ipv6SocketAddress sourceSocketAddress, ref Ipv6SocketAddress destinationSocketAddress, IntPtr requestData, Int16 requestSize, ref IpOptions requestOptions, IntPtr replyBuffer, Int32 replySize, Int32 timeout);
    #endregion
    #endregion

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="ip">Local IP to send pings from.</param>
    /// <param name="mode">How pings are sent.</param>
    [SecuritySafeCritical]
    public IcmpPinger(IPAddress ip, fw.PingMode mode)
    {
        try
        {
            // A failed assert is swallowed and construction goes on, so setup still runs where
            // code access security does not apply.
            new SocketPermission(PermissionState.Unrestricted).Assert();
        }
        catch
        {
        }
        this.ip = ip;
        this.mode = mode;

        if (this.mode == fw.PingMode.Socket)
        {
            // Created only in socket mode; in helper mode the socket stays null and SocketPing
            // must not be reached. The ICMP version follows the local address family, not the
            // destination's.
            s = new Socket(ip.AddressFamily, SocketType.Raw, ip.AddressFamily == AddressFamily.InterNetwork ? ProtocolType.Icmp : ProtocolType.IcmpV6);

            // bind the socket to the IP
            s.Bind(new Briderix.Snmp.IPEndPoint(this.ip, 0));
        }
    }

    /// <summary>
    /// Pings an address
    /// </summary>
    /// <param name="address">The address to ping.</param>
    /// <param name="data">The data to echo.</param>
    /// <param name="ttl">The time to live of the request.</param>
    /// <param name="timeout">The timeout in milliseconds.</param>
    /// <param name="broadcast">True to collect every reply until the timeout.</param>
    /// <returns>The replies received.</returns>
    public PingReply[] Ping(IPAddress address, byte[] data, int ttl, int timeout, bool broadcast)
    {
        // Only the address is checked; a null payload is replaced below so later Length reads see
        // zero.
        if (address == null)
            throw new ArgumentNullException("address", "null is not a valid IPAddress");

        if (data == null)
            data = new byte[0];

        if (this.mode == fw.PingMode.Socket)
            return SocketPing(address, data, ttl, timeout, broadcast);
        else
            return IcmpPing(address, data, ttl, timeout, broadcast);
    }

    [SecuritySafeCritical]
    private PingReply[] SocketPing(IPAddress destinationIPAddress, byte[] data, int ttl, int timeout, bool broadcast)
    {
        try
        {
            new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
        }
        catch
        {
        }
        List<PingReply> replies = new List<PingReply>();

        // Each received packet gets a fresh buffer of this size, so a reply parsed from one packet
        // keeps its own bytes after the next receive.
        int recieveBufferSize = 1024;
        byte[] recieveBuffer = new byte[Math.Max(28 + data.Length, 56)];

        // After timeout milliseconds with no packet, ReceiveFrom throws a SocketException with
        // error 10060, which ends the loop below.
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);

        // set the TTL
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ttl);

        if (broadcast)
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);

        // The request bytes built here, and the two bytes in packet.asp, are compared with the
        // echoed sequence field of each reply.
        ga packet = new ga(data);
        byte[] request = packet.ass(destinationIPAddress.AddressFamily);
        // Round-trip times are measured from this point, so they include the send itself.
        DateTime start = DateTime.Now;

        Briderix.Snmp.IPEndPoint endPoint = new Briderix.Snmp.IPEndPoint(destinationIPAddress, 0);

        try
        {
            // Only one assert may be active in a stack frame, so the unmanaged-code assert is
            // reverted before the socket assert is made.
            CodeAccessPermission.RevertAssert();
            new SocketPermission(PermissionState.Unrestricted).Assert();
        }
        catch
        {
        }
        s.SendTo(request, request.Length, SocketFlags.None, endPoint);

        try
        {
            // get the reply
            lock (mutex)
            {
                // Without broadcast the loop stops after the first reply is added; with broadcast
                // it runs until the receive times out.
                while (broadcast || replies.Count == 0)
                {
                    EndPoint remoteEndPoint;
                    // ReceiveFrom needs an endpoint of the socket's family; it is overwritten with
                    // the sender's address.
                    if (destinationIPAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        remoteEndPoint = new Briderix.Snmp.IPEndPoint(IPAddress.Any, 0);
                    }
                    else
                    {
                        remoteEndPoint = new Briderix.Snmp.IPEndPoint(IPAddress.IPv6Any, 0);
                    }

                    recieveBuffer = new byte[recieveBufferSize];
                    int bytesRecieved = s.ReceiveFrom(recieveBuffer, ref remoteEndPoint);
                    TimeSpan time = new TimeSpan(DateTime.Now.Ticks - start.Ticks);

                    IPEndPoint ep = remoteEndPoint as IPEndPoint;
                    // IPv4 raw sockets deliver the IP header first, assumed here to be 20 bytes
                    // with no options; ICMPv6 sockets deliver the message alone. For IPv4 the type
                    // byte is at 20 and the sequence bytes at 26 and 27.
                    int shift = destinationIPAddress.AddressFamily == AddressFamily.InterNetwork ? 20 : 0;

                    // too short to hold an ICMP header, keep waiting
                    if (bytesRecieved < shift + 8)
                        continue;

                    // Types 0 and 129 are the ICMP and ICMPv6 echo replies.
                    if ((recieveBuffer[shift] == 0) || (recieveBuffer[shift] == 129))
                    {
                        //Check the echoed sequence number
                        if ((recieveBuffer[shift + 6] == packet.asp[0]) && (recieveBuffer[shift + 7] == packet.asp[1]))
                        {
                            // Parse takes the echo length as bytesRecieved minus shift minus 8, so
                            // a 60-byte IPv4 packet yields 60 - 20 - 8 = 32 echoed bytes.
                            replies.Add(PingReply.Parse(destinationIPAddress.AddressFamily, ttl, new EndpointSegment(recieveBuffer, shift, bytesRecieved, null, ep), time, broadcast));
                            continue;
                        }
                    }

                    // Packets that are not a matching echo reply, such as unreachable or
                    // TTL-expired messages, are parsed and added too.
                    replies.Add(PingReply.Parse(destinationIPAddress.AddressFamily, ttl, new EndpointSegment(recieveBuffer, shift, bytesRecieved, null, ep), time, broadcast));
                }
            }
        }
        catch (SocketException e)
        {
            // Any other socket error propagates to the caller.
            if (e.ErrorCode != 10060) throw e; // ignore it (host did not respond before timeout exceeded)

            // Replies already collected during a broadcast are kept; only an empty list gets the
            // timed-out entry, with zero time and the destination address.
            if (replies.Count == 0)
                replies.Add(new PingReply(ttl, fw.Status.RequestTimedOut, new TimeSpan(0L), destinationIPAddress, data, broadcast));
        }

        return replies.ToArray();
    }

    [SecuritySafeCritical]
    private PingReply[] IcmpPing(IPAddress destinationIPAddress, byte[] data, int ttl, int timeout, bool broadcast)
    {
        try
        {
            new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
        }
        catch
        {
        }
        List<PingReply> replies = new List<PingReply>();

        int icmpReplyCount = 0;
        IpOptions options = new IpOptions();
        // The byte cast keeps only the low 8 bits, so a ttl of 300 becomes 44.
        options.Ttl = (byte)ttl;

        //Lets allocate some space for the data we're going to send
        IntPtr sendData = Marshal.AllocHGlobal(data.Length);

        //Copy the data to unmanaged memory, so we can pass a pointer to it
        Marshal.Copy(data, 0, sendData, data.Length);

        IntPtr replyBuffer;
        if (destinationIPAddress.AddressFamily == AddressFamily.InterNetwork)
        {
            // Room for five replies, each sized for the full echoed payload.
            int replySize = (Marshal.SizeOf(typeof(EchoReplyV4)) + data.Length) * 5;
            replyBuffer = Marshal.AllocHGlobal(replySize);
            IntPtr handle = IcmpCreateFile();
            // Reads the four address bytes in memory order, so the native call sees them in
            // network order.
            int targetAddress = BitConverter.ToInt32(destinationIPAddress.GetAddressBytes(), 0);
            // Blocks until replies arrive or timeout expires, and returns how many were written to
            // replyBuffer; zero means none.
            icmpReplyCount = IcmpSendEcho(handle, targetAddress, sendData, (short)data.Length, ref options, replyBuffer, replySize, timeout);
            IcmpCloseHandle(handle);

            for (int i = 0; i < icmpReplyCount; i++)
            {
                // The i-th reply starts i structure sizes into the buffer.
                IntPtr reply = new IntPtr(replyBuffer.ToInt64() + (i * Marshal.SizeOf(typeof(EchoReplyV4))));
                EchoReplyV4 rep = (EchoReplyV4)Marshal.PtrToStructure(reply, typeof(EchoReplyV4));
                // The echoed bytes are copied out now because rep.Data points into replyBuffer,
                // which is freed further down.
                data = new byte[rep.DataSize];
                Marshal.Copy(rep.Data, data, 0, rep.DataSize);

                // RoundTripTime is in milliseconds and a tick is 100 ns, so 15 ms becomes 150000
                // ticks.
                replies.Add(new PingReply(ttl, rep.Status, new TimeSpan((long)(rep.RoundTripTime * 10000u)), new IPAddress((long)rep.Address), data, broadcast));
            }
        }
        else
        {
            int replySize = (Marshal.SizeOf(typeof(EchoReplyV6)) + data.Length) * 5;
            replyBuffer = Marshal.AllocHGlobal(replySize);
            IntPtr handle = Icmp6CreateFile();

            //Build the socket address structures (which hold IP addresses)
            Ipv6SocketAddress targetAddress = new Ipv6SocketAddress(destinationIPAddress.GetAddressBytes());
            // The source must be IPv6 too; an IPv4 local address would yield a 4-byte array, so the
            // unspecified IPv6 address is used instead and the system picks the source.
            Ipv6SocketAddress sourceAddress = new Ipv6SocketAddress((this.ip.AddressFamily == AddressFamily.InterNetworkV6 ? this.ip : IPAddress.IPv6Any).GetAddressBytes());

            // With no event or APC routine the call runs synchronously, like IcmpSendEcho.
            icmpReplyCount = Icmp6SendEcho2(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref sourceAddress, ref targetAddress, sendData, (short)data.Length, ref options, replyBuffer, replySize, timeout);
            IcmpCloseHandle(handle);

            for (int i = 0; i < icmpReplyCount; i++)
            {
                IntPtr reply = new IntPtr(replyBuffer.ToInt64() + (i * Marshal.SizeOf(typeof(EchoReplyV6))));
                EchoReplyV6 rep = (EchoReplyV6)Marshal.PtrToStructure(reply, typeof(EchoReplyV6));

                // No echoed bytes are read on this path; the reply carries the request payload.
                replies.Add(new PingReply(ttl, rep.Status, new TimeSpan((long)(rep.RoundTripTime * 10000u)), new IPAddress(rep.Address.Address), data, broadcast));
            }
        }

        //Free the memory we allocated for the data to be sent
        Marshal.FreeHGlobal(sendData);

        // Freed only after every reply has been copied into managed objects.
        Marshal.FreeHGlobal(replyBuffer);

        //If we enter this if-statement, then we never saw a reply - i.e. we Timed Out
        if (replies.Count == 0)
            replies.Add(new PingReply(ttl, fw.Status.RequestTimedOut, new TimeSpan(0L), destinationIPAddress, data, broadcast));

        return replies.ToArray();
    }

    #region Supporting Pinvoke Structures
    /// <summary>
    /// Laid out like a sockaddr_in6: family, port, flow info, 16 address bytes and scope id.
    /// </summary>
    internal struct Ipv6SocketAddress
    {
        public Int16 Family;
        public UInt16 Port;
        public UInt32 FlowInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[] Address;
        public UInt32 ScopeId;

        internal Ipv6SocketAddress(byte[] addr)
        {
            Family = (short) AddressFamily.InterNetworkV6;
            Port = 0;
            FlowInfo = 0;
            // The array must hold exactly 16 bytes to marshal into the fixed-size field.
            Address = addr;
            ScopeId = 0;
        }
    }

    /// <summary>
    /// Mirrors the native IP option information block; only Ttl is set before sending.
    /// </summary>
    private struct IpOptions
    {
        public byte Ttl;
        public byte Tos;
        public byte Flags;
        public byte OptionsSize;
        public IntPtr OptionsData;
    }

    /// <summary>
    /// Its marshalled size, Message included, is the step used to walk the IPv4 reply buffer.
    /// </summary>
    private struct EchoReplyV4
    {
        public uint Address;
        public fw.Status Status;
        public uint RoundTripTime;
        public ushort DataSize;
        public ushort Reserved;
        public IntPtr Data;
        public IpOptions Options;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
        public string Message;
    }

    /// <summary>
    /// Holds no data pointer, so the IPv6 path has no echoed bytes to copy.
    /// </summary>
    private struct EchoReplyV6
    {
        public Ipv6AddressData Address;
        public fw.Status Status;
        public uint RoundTripTime;
    }

    /// <summary>
    /// Packed to 1 with no family field, matching the address block of the native IPv6 echo reply.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Ipv6AddressData
    {
        public ushort Port;
        public uint FlowInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Address;
        public uint ScopeId;
    }
    #endregion
}
