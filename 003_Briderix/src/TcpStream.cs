/*
 * Passes reads and writes through to an inner stream for a TcpBase connection. When the peer ends
 * the stream, or on most I/O errors, it closes the whole connection rather than just the stream.
 * Close is routed to TcpBase.Close, so closing or disposing this stream tears down the socket as
 * well.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Briderix.Sockets;

internal class TcpStream : WrappedStream
{
    private readonly TcpBase tcpBaseSocket;

    internal TcpStream(TcpBase tcpBase, Stream baseStream) 
        : base(baseStream) 
    {
        tcpBaseSocket = tcpBase;
    }

    // Pass through read/writes
    public override int Read(byte[] buffer, int offset, int count)
    {
        // A null Socket means the connection was already closed, so reads report end of stream
        // without touching the inner stream.
        Socket sock = tcpBaseSocket.Socket;

        if (sock == null) // was closed externally
            return 0;

        int read = 0;
        try
        {
            read = InnerStream.Read(buffer, offset, count);
            // Zero bytes means the peer closed its side; the connection is closed before 0 is
            // returned.
            if (read == 0)
                Close();

            return read;
        }
        catch (Exception e)
        {
            // Only a wrapped SocketException is examined. A timeout toggles blocking mode and
            // rethrows, leaving the connection open; Interrupted returns 0 without closing;
            // anything else closes before rethrowing.
            if (e.InnerException is SocketException)
            {
                SocketException se = e.InnerException as SocketException;
                if (se.ErrorCode == 10060) // SSL Timeout simulated Receive and Send
                {
                    tcpBaseSocket.Socket.Blocking = false;
                    tcpBaseSocket.Socket.Blocking = true;
                }
                else if (se.ErrorCode == (int) System.Net.Sockets.SocketError.Interrupted) // Non-Blocking
                {
                    return 0;
                }
                else
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
            throw; 
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        try
        {
            InnerStream.Write(buffer, offset, count);
        }
        catch (Exception)
        {
            // Any write failure closes the connection before the exception reaches the caller.
            Close();
            throw;
        }
    }

    public override void Close()
    {
        tcpBaseSocket.Close();
    }
}
