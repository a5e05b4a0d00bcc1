/*
 * Carries out the client side of a proxy handshake over an already open stream, so that later
 * traffic on that stream reaches the destination through a SOCKS 4, SOCKS 5 or HTTP CONNECT proxy.
 * Each subclass of ProxyHandshake writes its request, reads the proxy's reply and throws
 * ProtocolException when the proxy refuses; returning normally means the tunnel is ready. The
 * shared Proxy settings supply the username and password, and the caller's encoding turns them,
 * and any host name, into bytes.
 */
using System;
using Briderix.Sockets;

/// <summary>Represents the connector to a client proxy.</summary>
abstract class ProxyHandshake
{
	/// <summary>Component to instantiate an <see cref="ProxyHandshake"/>.</summary>
	/// <param name="proxy">The <see cref="Proxy"/> associated to this connector.</param>
	internal ProxyHandshake(Proxy proxy) { this.proxySettings = proxy; }
	/// <summary>
	/// Runs the whole exchange for one destination; on return, no reply bytes are left unread, so
	/// the caller can use the stream directly.
	/// </summary>
	internal abstract void Handshake(System.IO.Stream stream, IPEndPoint destination, System.Text.Encoding encoding);
	/// <summary>Holds the proxy host data.</summary>
	protected Proxy proxySettings;
	/// <summary>Retrieves the proxy response after the connection request to it.</summary>
	/// <param name="stream">The <see cref="System.IO.Stream"/>.</param>
	/// <param name="buffer">The buffer.</param>
	/// <returns>Returns the combined <see cref="System.IO.Stream.Read"/> operations.</returns>
	internal int ReadFully(System.IO.Stream stream, Byte[] buffer)
	{
		// Keeps calling Read until the buffer is full or the stream ends, because a single Read
		// may return fewer bytes than asked; for example, an 8-byte buffer filled as 5 then 3
		// returns 8. A result below buffer.Length means the stream ended early.
		var buffLen = buffer.Length;
		var offset = 0;
		var read1 = 0;
		do
		{
			read1 = stream.Read(buffer, offset, buffLen);
			buffLen -= read1;
			offset += read1;
		}
		while (read1 != 0 && buffLen > 0);
		return offset;
	}
}

/// <summary>Class to connect using SOCKS 4a protocol.</summary>
class Socks4Handshake : ProxyHandshake
{
	/// <summary>Default Proxy port 1080</summary>
	public const Int32 DefaultPort = 1080;
	/// <summary>Instantiates a new <see cref="ProxyHandshake"/> of the SOCKS 4a remote protocol.</summary>
	/// <param name="proxy">The <see cref="Proxy"/> associated to this connector.</param>
	public Socks4Handshake(Proxy proxy) : base(proxy) { }

	/// <summary>
	/// Request layout is version, command, big-endian port, four address bytes, then the username
	/// ended by a zero byte, giving 9 plus the username length.
	/// </summary>
	internal override void Handshake(System.IO.Stream stream, IPEndPoint destination, System.Text.Encoding encoding)
	{
		var assressBytes = destination.Address.GetAddressBytes();
		var un = encoding.GetBytes(this.proxySettings.Username);
		var req = new Byte[9 + un.Length];
		req[0] = SOCKS4_VN;
		req[1] = SOCKS4_CMD_CONNECT;
		// Splits the port into high and low bytes; port 8080 becomes 31 and 144, since 31 * 256 +
		// 144 = 8080.
		req[2] = (Byte)(destination.Port / 256);
		req[3] = (Byte)(destination.Port % 256);

		assressBytes.CopyTo(req, 4);
		for (var i = 0; i < un.Length; i++)
		{
			req[8 + i] = un[i];
		}
		req[8 + un.Length] = 0; // Terminate Username

		stream.Write(req, 0, req.Length);

		// Get reply
		var resp = new Byte[SOCKS4_MsgRespLen];
		// The reply is always eight bytes; only its second byte, the status, is checked.
		if (this.ReadFully(stream, resp) < SOCKS4_MsgRespLen) throw new ProtocolException(strings.Socks4RequestFailed);

		switch (resp[1])
		{
			case SOCKS4_ReplyGranted: break;
			default: throw new ProtocolException(strings.Socks4RequestFailed);
			// A rejected request is followed by draining the stream to its end before the
			// exception is thrown.
			case SOCKS4_ReplyRejectedOrFailed:
				// Drain the connection before reporting the failure.
				while (stream.ReadByte() != -1) { }
				throw new ProtocolException(strings.Socks4RequestFailed);
			case SOCKS4_ReplyRejectedNotRunningIdentd:
				while (stream.ReadByte() != -1) { }
				throw new ProtocolException(strings.Socks4NoIdentd);
			case SOCKS4_ReplyRejectedDifferentIdentd:
				while (stream.ReadByte() != -1) { }
				throw new ProtocolException(strings.Socks4IdInvalid);
		}
	}

	const Byte SOCKS4_VN = 0x04;
	const Byte SOCKS4_CMD_CONNECT = 0x01;

	/// <summary>
	/// Reply status values 0x5A to 0x5D, of which only 0x5A lets the handshake succeed.
	/// </summary>
	const Byte SOCKS4_MsgRespLen = 0x08;
	const Byte SOCKS4_ReplyGranted = 0x5A;
	const Byte SOCKS4_ReplyRejectedOrFailed = 0x5B;
	const Byte SOCKS4_ReplyRejectedNotRunningIdentd = 0x5C;
	const Byte SOCKS4_ReplyRejectedDifferentIdentd = 0x5D;
}

/// <summary>Class to connect using SOCKS 5 protocol.</summary>
class Socks5Handshake : ProxyHandshake
{
	/// <summary>Default Proxy port 1080.</summary>
	public const Int32 DefaultPort = 1080;
	/// <summary>Instantiates a new <see cref="ProxyHandshake"/> of the SOCKS 5 remote protocol.</summary>
	/// <param name="proxy">The <see cref="Proxy"/> host data associated to this connector.</param>
	public Socks5Handshake(Proxy proxy) : base(proxy) { }

	/// <summary>
	/// Offers no authentication, plus username/password when a username is set; the proxy's
	/// two-byte answer names the chosen method in its second byte.
	/// </summary>
	internal override void Handshake(System.IO.Stream stream, IPEndPoint destination, System.Text.Encoding encoding)
	{
		Byte[] Req;
		if (this.proxySettings.Username.Length > 0)
		{
			Req = new Byte[4];
			Req[0] = SOCKS5_VN;
			Req[1] = 0x02; // Number of offered methods
			Req[2] = SOCKS5_AUTH_NONE;
			Req[3] = SOCKS5_AUTH_USERPASS;
		}
		else
		{
			Req = new Byte[3];
			Req[0] = SOCKS5_VN;
			Req[1] = 0x01; // Number of offered methods
			Req[2] = SOCKS5_AUTH_NONE;
		}
		stream.Write(Req, 0, Req.Length);

		Req = new Byte[2];
		this.ReadFully(stream, Req);
		if (Req[1] == SOCKS5_AUTH_NONE)
		{
			this.RequestConnect(stream, destination, encoding);
			return;
		}
		// Any other chosen method fails; with no username the message tells that credentials are
		// needed.
		if (Req[1] != SOCKS5_AUTH_USERPASS)
		{
			if (this.proxySettings.Username.Length == 0) throw new ProtocolException(strings.Socks5UserPassRequired);
			throw new ProtocolException(strings.Socks5AuthenticationFailed);
		}

		// Username/password sub-negotiation: version 1, username length and bytes, then password
		// length and bytes, so the size is 3 plus both lengths.
		var un = encoding.GetBytes(this.proxySettings.Username);
		var pw = encoding.GetBytes(this.proxySettings.Password);
		var auth = new Byte[3 + un.Length + pw.Length];
		var offset = 0;
		auth[offset++] = SOCKS5_AUTH_VERSION;
		auth[offset++] = (Byte)un.Length;
		un.CopyTo(auth, offset);
		offset += un.Length;
		auth[offset++] = (Byte)pw.Length;
		pw.CopyTo(auth, offset);
		stream.Write(auth, 0, auth.Length);
		// The reply's second byte is the result, and only zero counts as success.
		stream.Read(auth, 0, auth.Length);

		if (auth[1] != 0x00) throw new ProtocolException(strings.Socks5UserPassRejected);
		this.RequestConnect(stream, destination, encoding);
	}

	/// <summary>
	/// Sends a CONNECT request and consumes the proxy's whole reply, throwing unless its reply code
	/// is success.
	/// </summary>
	private void RequestConnect(System.IO.Stream stream, IPEndPoint destination, System.Text.Encoding encoding)
	{
		Int32 offset = 0;
		Byte[] Req;

		try
		{
			var connectionType = destination.AddressFamily;
			switch (connectionType)
			{
				case System.Net.Sockets.AddressFamily.InterNetwork:
					{
						// IPv4 needs 4 header bytes, 4 address bytes and 2 port bytes; every other
						// family gets 4 + 16 + 2 = 22.
						Req = new Byte[10];
					}
					break;
				default: Req = new Byte[22]; break;
			}

			Req[offset++] = SOCKS5_VN;
			Req[offset++] = SOCKS5_CMD_CONNECT;
			Req[offset++] = 0x00; // reserved
			if (destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				Req[offset++] = (Byte)SOCKS5_ADDR_IPV4;
			}
			else
			{
				Req[offset++] = (Byte)SOCKS5_ADDR_IPV6;
			}
			var remoteAddr = destination.Address.GetAddressBytes();
			remoteAddr.CopyTo(Req, offset);
			if (destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				offset += 4;
			}
			else
			{
				offset += 16;
			}
			Req[offset++] = (Byte)(destination.Port / 0x100);
			Req[offset++] = (Byte)(destination.Port % 0x100);
			stream.Write(Req, 0, Req.Length);
		}
		catch
		{
			// If anything in the address form throws, the request is sent again with the host
			// name: 4 header bytes, a length byte, the name and 2 port bytes, hence the name
			// length plus 7.
			var remoteAddr = encoding.GetBytes(destination.HostNameOrAddress);
			offset = 0;
			Req = new Byte[(remoteAddr.Length + 7)];
			Req[offset++] = SOCKS5_VN;/* VN */
			Req[offset++] = SOCKS5_CMD_CONNECT;/* CMD */
			Req[offset++] = 0x00;/* RSV */
			Req[offset++] = (Byte)SOCKS5_ADDR_DOMAIN;/* ATYP [ADDRESS TYPE] */
			Req[offset++] = (Byte)(remoteAddr.Length); /* ADDRESS LENGTH */
			remoteAddr.CopyTo(Req, offset);
			offset += remoteAddr.Length;
			Req[offset++] = (Byte)(destination.Port / 0x100);
			Req[offset++] = (Byte)(destination.Port % 0x100);
			stream.Write(Req, 0, Req.Length);
		}

		Byte[] Buffer = new Byte[4];

		// Reply header: version, reply code, reserved, then the type of the bound address that
		// follows.
		var Buffrecv = ReadFully(stream, Buffer);

		Byte[] IPbuffer;
		Byte[] FQDNbuffer;
		Byte[] IP6buffer;
		// The bound address and its 2-byte port are read only to clear them from the stream; their
		// values are not used.
		switch (Buffer[3])
		{
			case SOCKS5_ADDR_IPV4:
				IPbuffer = new Byte[4 + 2];
				Buffrecv = ReadFully(stream, IPbuffer);
				break;
			case SOCKS5_ADDR_DOMAIN:
				var TmpAddr = new Byte[1];
				Buffrecv = ReadFully(stream, TmpAddr);
				FQDNbuffer = new Byte[TmpAddr[0] + 2];
				Buffrecv = ReadFully(stream, FQDNbuffer);
				break;
			case SOCKS5_ADDR_IPV6:
				IP6buffer = new Byte[16 + 2];
				Buffrecv = ReadFully(stream, IP6buffer);
				break;
		}

		// A count of zero or less means the stream ended before the bound address was read.
		if (Buffrecv <= 0) throw new ProtocolException(strings.Socks5GeneralFailure);

		// Codes 0x01 to 0x08 map to their own messages; any other nonzero code reports its number.
		switch (Buffer[1])
		{
			case SOCKS5_REP_GENERALSOCKSERVERFAILURE: throw new ProtocolException(strings.Socks5GeneralFailure);
			case SOCKS5_REP_CONNECTIONNOTALLOWED: throw new ProtocolException(strings.Socks5ConnectionNotAllowed);
			case SOCKS5_REP_NETWORKUNREACHABLE: throw new ProtocolException(strings.Socks5NetworkUnreachable);
			case SOCKS5_REP_HOSTUNREACHABLE: throw new ProtocolException(strings.Socks5HostUnreachable);
			case SOCKS5_REP_CONNECTIONREFUSED: throw new ProtocolException(strings.Socks5ConnectionRefused);
			case SOCKS5_REP_TTLEXPIRED: throw new ProtocolException(strings.Socks5TTLExpired);
			case SOCKS5_REP_COMMANDNOTSUPPORTED: throw new ProtocolException(strings.Socks5CommandNotSupported);
			case SOCKS5_REP_ADDRESSTYPENOTSUPPORTED: throw new ProtocolException(strings.Socks5AddressTypeNotSupported);
			default: throw new ProtocolException(String.Format(strings.Socks5UnassignedError, Buffer[1].ToString()));
			case SOCKS5_REP_SUCCESS: break;
		}
	}

	const Byte SOCKS5_VN = 0x05;
	const Byte SOCKS5_CMD_CONNECT = 0x01;
	const Byte SOCKS5_ADDR_IPV4 = 0x01;
	const Byte SOCKS5_ADDR_IPV6 = 0x04;
	const Byte SOCKS5_ADDR_DOMAIN = 0x03;

	/// <summary>
	/// Method numbers offered in the greeting, and the version byte of the username/password
	/// sub-negotiation.
	/// </summary>
	const Byte SOCKS5_AUTH_NONE = 0x00;
	const Byte SOCKS5_AUTH_USERPASS = 0x02;
	const Byte SOCKS5_AUTH_VERSION = 0x01;

	const Byte SOCKS5_REP_SUCCESS = 0x00;
	const Byte SOCKS5_REP_GENERALSOCKSERVERFAILURE = 0x01;
	const Byte SOCKS5_REP_CONNECTIONNOTALLOWED = 0x02;
	const Byte SOCKS5_REP_NETWORKUNREACHABLE = 0x03;
	const Byte SOCKS5_REP_HOSTUNREACHABLE = 0x04;
	const Byte SOCKS5_REP_CONNECTIONREFUSED = 0x05;
	const Byte SOCKS5_REP_TTLEXPIRED = 0x06;
	const Byte SOCKS5_REP_COMMANDNOTSUPPORTED = 0x07;
	const Byte SOCKS5_REP_ADDRESSTYPENOTSUPPORTED = 0x08;

}

/// <summary>Class to connect using HTTP 1.1 proxy connection.</summary>
class HttpConnectHandshake : ProxyHandshake
{
	/// <summary>Default Proxy port 8080.</summary>
	public const Int32 DefaultPort = 8080;
	/// <summary>Instantiates a new <see cref="ProxyHandshake"/> of the HTTP 1.1 remote protocol.</summary>
	/// <param name="proxy">The <see cref="Proxy"/> host data associated to this connector.</param>
	public HttpConnectHandshake(Proxy proxy) : base(proxy) { }

	/// <summary>
	/// Sends a CONNECT request line and Host header carrying the destination as host:port, then
	/// checks that the proxy answered with status 200.
	/// </summary>
	internal override void Handshake(System.IO.Stream stream, IPEndPoint destination, System.Text.Encoding encoding)
	{
		var sb = new System.Text.StringBuilder();

		var sLine = sb.AppendLine("CONNECT " + destination.HostNameOrAddressColonPort + " HTTP/1.1");

		var colonPort = sb.AppendLine("Host: " + destination.HostNameOrAddressColonPort);

		// Basic authentication sends base64 of the encoded text username:password.
		if (this.proxySettings.Username.Length != 0)
		{
			var Userinfo = this.proxySettings.Username + ':' + this.proxySettings.Password;
			var EncodedUserinfo = encoding.GetBytes(Userinfo);
			var AuthInfo = System.Convert.ToBase64String(EncodedUserinfo);
			sb.AppendLine("Proxy-Authorization: Basic " + AuthInfo);
		}

		// Add an empty line to mark the end of the headers
		sb.AppendLine();

		var tmpBuffer = encoding.GetBytes(sb.ToString());
		stream.Write(tmpBuffer, 0, tmpBuffer.Length);

		// Read a single byte at a time until the proxy responds with \r\n\r\n
		var tmp = new Byte[1];
		var response = String.Empty;
		while (!response.EndsWith("\r\n\r\n"))
		{
			var count = stream.Read(tmp, 0, 1);
			// An empty read means the proxy closed the stream before the headers ended; the
			// partial text is then checked below.
			if (count == 0)
				break;

			response += encoding.GetString(tmp, 0, tmp.Length);
		}

		// A status line such as HTTP/1.1 200 has its code at indexes 9 to 11, so a shorter
		// response cannot hold one.
		if (response.Length < 12)
		{
			// If response is not correct
			throw new ProtocolException(String.Format(strings.Http200NotReceived, response));
		}

		// Read and check response code
		if (response[9] != '2' || response[10] != '0' || response[11] != '0')
		{
			throw new ProtocolException(String.Format(strings.Http200NotReceived, response));
		}
	}
}
