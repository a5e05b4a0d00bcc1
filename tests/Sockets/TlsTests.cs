/*
 * Runs TLS over the Tcp client against an openssl s_server fixture and against the library's own
 * Server. TlsHost creates the certificates and starts s_server once for the test class, and
 * sessions trust the fixture certificate by its hash. The tests cover a full handshake with sync
 * and async I/O, a return to plain text on both sides, the host name sent by the task-based
 * handshake, and a rejected certificate.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Sockets
{
	/// <summary>
	/// A test certificate made by openssl (PKCS#12 in the older form that Mono reads) and Debian's
	/// openssl s_server in its echo mode, which sends each line back reversed; to a client that names
	/// localhost in its handshake it shows a second certificate, CN=named.
	/// </summary>
	public class TlsHost : IDisposable
	{
		public const int Port = 20443;
		readonly Host host = new Host();
		public readonly X509Certificate2 Certificate;

		public TlsHost()
		{
			host.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1");
			host.Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
			// Loaded from the PKCS#12 file so tests can compare its thumbprint and serve it from
			// the library's Server.
			Certificate = new X509Certificate2(System.IO.Path.Combine(host.Dir, "cert.pfx"), "test");
			// Reuses key.pem, so one key backs both certificates and only the subject differs.
			host.Run("openssl", "req -x509 -key key.pem -out named.pem -days 2 -subj /CN=named");
			host.Start("openssl", "s_server -quiet -rev -accept 127.0.0.1:" + Port + " -cert cert.pem -key key.pem -servername localhost -cert2 named.pem -key2 key.pem", Port);
		}

		public void Dispose()
		{
			host.Dispose();
		}
	}

	/// <summary>
	/// IClassFixture makes xUnit build one TlsHost for all tests in this class and dispose it after
	/// them.
	/// </summary>
	public class TlsTests : IClassFixture<TlsHost>
	{
		readonly TlsHost fixture;

		public TlsTests(TlsHost fixture)
		{
			this.fixture = fixture;
		}

		TcpSession Session(int port)
		{
			// Named by IP address rather than localhost, so s_server shows cert.pem, the
			// certificate whose hash the callback accepts.
			var session = new TcpSession(new IPEndPoint("127.0.0.1", port));
			// The default protocols are kept: Debian's openssl s_server refuses TLS 1.0.
			// The test certificate is trusted by its hash.
			session.Security.ValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == fixture.Certificate.Thumbprint;
			return session;
		}

		[Fact]
		public async Task ClientAuthenticatesAgainstOpensslAndReadsWritesSyncAndAsync()
		{
			var tcp = new Tcp();
			var session = Session(TlsHost.Port);
			tcp.Connect(session);
			tcp.AuthenticateAsClient(session);
			Assert.Equal(ConnectionState.ConnectedAndSecure, tcp.State);
			tcp.Write("hello\n");
			// The -rev mode reverses the line's text and keeps the newline at its end.
			Assert.Equal("olleh\n", tcp.ReadToDelimiter("\n").ToString());

			byte[] line = System.Text.Encoding.ASCII.GetBytes("async\n");
			await tcp.WriteTaskAsync(line, 0, line.Length);
			Task<Data> read = tcp.ReadTaskAsync(new byte[64], 0, 64);
			Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
			Assert.Equal("cnysa\n", (await read).ToString());

			// Ends TLS while keeping the TCP connection, so the state returns to Connected.
			tcp.ShutdownSsl();
			Assert.Equal(ConnectionState.Connected, tcp.State);
			tcp.Close();

			// With no target host set, the task-based handshake names the session's host, as the blocking one does.
			string subject = null;
			var named = new TcpSession(new IPEndPoint("localhost", TlsHost.Port));
			// Records the subject and accepts any certificate, since the hash check would reject
			// named.pem.
			named.Security.ValidationCallback = (s, cert, chain, errors) => (subject = cert.Subject) != null;
			tcp = new Tcp();
			await tcp.ConnectTaskAsync(named);
			await tcp.AuthenticateAsClientTaskAsync(named);
			Assert.Equal("CN=named", subject);
			tcp.Close();
		}

		[Fact]
		public void ServerAuthenticatesAndBothSidesGoBackToPlainText()
		{
			var server = new Server();
			var security = new ServerSecurity { Certificate = fixture.Certificate, Protocols = SslProtocols.Tls12 };
			server.Start((client, state) =>
			{
				client.AuthenticateAsServer(security);
				client.Write(client.ReadToDelimiter("\n").ToString().ToUpperInvariant());
				// Each side ends TLS after the first reply, so the second line travels as plain
				// text.
				client.ShutdownSsl();
				client.Write(client.ReadToDelimiter("\n").ToString().ToUpperInvariant());
				client.Close();
			}, new System.Net.IPEndPoint(IPAddress.Loopback, 0), null);
			try
			{
				var tcp = new Tcp();
				var session = Session(((System.Net.IPEndPoint)server.Socket.LocalEndPoint).Port);
				// TargetHost localhost matches the certificate's subject and alternative name, and
				// both ends are pinned to TLS 1.2.
				session.Security.TargetHost = "localhost";
				session.Security.Protocols = SslProtocols.Tls12;
				tcp.Connect(session);
				tcp.AuthenticateAsClient(session);
				tcp.Write("secure\n");
				Assert.Equal("SECURE\n", tcp.ReadToDelimiter("\n").ToString());
				tcp.ShutdownSsl();
				tcp.Write("plain\n");
				Assert.Equal("PLAIN\n", tcp.ReadToDelimiter("\n").ToString());
				// The handler closes after its second reply, so the stream ends with null.
				Assert.Null(tcp.ReadToEnd());
			}
			finally
			{
				server.Abort();
			}
		}

		[Fact]
		public void RejectedCertificateFailsTheHandshakeAndLeavesThePlainConnection()
		{
			var tcp = new Tcp();
			var session = Session(TlsHost.Port);
			// Refusing every certificate makes AuthenticateAsClient throw, while the state stays
			// Connected, showing the plain link survives.
			session.Security.ValidationCallback = (s, cert, chain, errors) => false;
			tcp.Connect(session);
			Assert.Throws<AuthenticationException>(() => tcp.AuthenticateAsClient(session));
			Assert.Equal(ConnectionState.Connected, tcp.State);
			tcp.Close();
		}
	}
}
