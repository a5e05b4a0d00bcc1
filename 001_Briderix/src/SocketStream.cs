/*
 * Wraps a client's stream so that reaching end of stream, or a failed read or write, closes the
 * whole client, and closing the stream also closes the client.
 */
using System;
using System.IO;
using System.Security;
using System.Net.Sockets;

using Briderix.Mail;

class SocketStream : ForwardingStream
{
	readonly TcpBase Client;

	internal SocketStream(TcpBase client, Stream stream) : base(stream)
	{
		Client = client;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		Socket socket = Client.Socket;
		// Without a socket, the read reports end of stream instead of throwing.
		if(socket == null)
			return 0;
		int red = 0;
		try
		{
			int read = InnerStream.Read(buffer, offset, count);
			red = read;
			// A zero-byte read means the peer closed the connection.
			if(red == 0)
				Close();
			return red;
		}
		catch(Exception ex)
		{
			if(ex.InnerException is SocketException)
			{
				SocketException sex = ex.InnerException as SocketException;
				switch(sex.ErrorCode)
				{
					case 10060: // connect timed out
						// error after trying receive
						Client.Socket.Blocking = false;
						// The connection is kept open after a timeout; the exception is still
						// rethrown below.
						Client.Socket.Blocking = true;	
						break;

					case 10004: // interrupted
						// socket disposed
						return 0;

					default:
						// error
						Close();
						break;
				}
			}
			else
				Close();
			throw;
		}
	}
	
	public override void Write(byte[] buffer, int offset, int count)
	{
		try
		{
			InnerStream.Write(buffer, offset, count);
		}
		catch(Exception)
		{
			Close();
			throw;
		}
	}

	public override void Close()
	{
		Client.Close();
	}
}
