using System;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Class used to determine host availability / RTT
/// </summary>
internal class PingReply
{
    /// <summary>
    /// round trip time for the "ping"
    /// </summary>
    public readonly TimeSpan RoundTripTime;

    /// <summary>
    /// "from" address in the connection
    /// </summary>
    public readonly IPAddress Address;

    /// <summary>
    /// Is this a broadcast ping?
    /// </summary>
    public readonly bool IsBroadcast;

    /// <summary>
    /// The echoed data
    /// </summary>
    public readonly byte[] Data;

    /// <summary>
    /// outcome of the ping
    /// </summary>
    public readonly fw.Status Status;

    /// <summary>
    /// time to live of the request
    /// </summary>
    public readonly int Ttl;

    /// <summary>
    /// Offset points at the ICMP header, where byte 0 is the type and byte 1 the code.
    /// </summary>
    internal static PingReply Parse(AddressFamily addressFamily, int ttl, EndpointSegment recieveBuffer, TimeSpan time, bool broadcast)
    {
        fw.Status status = fw.Status.Success;

        byte b0 = recieveBuffer.Buffer[recieveBuffer.Offset];
        byte b1 = recieveBuffer.Buffer[recieveBuffer.Offset + 1];

        if (addressFamily == AddressFamily.InterNetwork)
        {
            switch (b0)
            {
                // IPv4 type 0 is the echo reply and leaves Success.
                case 0: break;
                case 3:
                    switch (b1)
                    {
                        // Unlisted destination-unreachable codes leave Success in place.
                        case 0: status = fw.Status.NetworkUnreachable; break;
                        case 1: status = fw.Status.HostUnreachable; break;
                        case 2: status = fw.Status.ProtocolUnreachable; break;
                        case 3: status = fw.Status.PortUnreachable; break;
                        case 4: status = fw.Status.BadIpOption; break;
                        case 5: status = fw.Status.BadRoute; break;
                    }
                    break;
                case 4: status = fw.Status.SourceQuench; break;
                case 11:
                    if (b1 == 0) status = fw.Status.TtlExpiredTransit;
                    else if (b1 == 1) status = fw.Status.TtlExpiredReassembly;
                    break;
                case 12: status = fw.Status.ParameterProblem; break;
                // Any other type, including an echo request seen on the socket, is reported as
                // BadRequest.
                default: status = fw.Status.BadRequest; break;
            }
        }
        else
        {
            // ICMPv6 numbers types differently: 1 unreachable, 2 too big, 3 time exceeded, 4
            // parameter problem, 129 echo reply.
            switch (b0)
            {
                case 1:
                    switch (b1)
                    {
                        case 1: status = fw.Status.Prohibited; break;
                        case 3: status = fw.Status.HostUnreachable; break;
                        case 4: status = fw.Status.PortUnreachable; break;
                    }
                    break;
                case 2: status = fw.Status.PacketTooBig; break;
                case 3:
                    if (b1 == 0) status = fw.Status.TtlExpiredTransit;
                    else if (b1 == 1) status = fw.Status.TtlExpiredReassembly;
                    break;
                case 4: status = fw.Status.ParameterProblem; break;
                case 129: break;
                default: status = fw.Status.BadRequest; break;
            }
        }

        byte[] echo = new byte[0];
        if (status == fw.Status.Success)
        {
            // Count here is the byte count from the start of the buffer, not the segment length,
            // so 8 header bytes and the offset are removed; 56 bytes received at offset 20 give
            // 28.
            echo = new byte[Math.Max(0, recieveBuffer.Count - recieveBuffer.Offset - 8)];
        }

        // Copying starts after the 8-byte ICMP header, so only the echoed data is kept.
        Array.Copy(recieveBuffer.Buffer, recieveBuffer.Offset + 8, echo, 0, echo.Length);
        return new PingReply(ttl, status, time, recieveBuffer.arr.Address, echo, broadcast);
    }

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="ttl">time to live of the request</param>
    /// <param name="status">outcome of the ping</param>
    /// <param name="roundTripTime">round trip time</param>
    /// <param name="fromAddress">address that replied</param>
    /// <param name="buffer">echoed data</param>
    /// <param name="isBroadcast">whether the ping was broadcast</param>
    internal PingReply(int ttl, fw.Status status, TimeSpan roundTripTime, IPAddress fromAddress, byte[] buffer, bool isBroadcast)
    {
        this.Ttl = ttl;
        this.Status = status;
        this.RoundTripTime = roundTripTime;
        this.Address = fromAddress;
        this.Data = buffer;
        this.IsBroadcast = isBroadcast;
    }

    /// <summary>
    /// Describes the reply
    /// </summary>
    /// <returns>status, address, byte count and round trip time</returns>
    public override string ToString()
    {
        string [] strings = new string [8];
        strings[0] =  this.Status.ToString();
        strings[1] = " (";
        strings[2] = this.Address.ToString();
        strings[3] =  ") bytes=";
        strings[4] =  this.Data == null ? "0" :  this.Data.Length.ToString();
        strings[5] = " time=";
        strings[6] = this.RoundTripTime.TotalMilliseconds == 0 ? "<1" : this.RoundTripTime.TotalMilliseconds.ToString();
        strings[7] = "ms";
        return string.Concat(strings);
    }
}
