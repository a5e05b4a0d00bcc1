/*
 * Routes the socket client through three local proxy programs, one per ProxyType, to a loopback
 * Target that upper-cases the first line it reads. ProxyHosts is the class fixture, so the proxies
 * and the Target start once and are shared by every test in ProxyTests. Each test builds a
 * TcpSession whose Proxy points at the port matching its type. Success tests check the round trip
 * through the proxy. Failure tests aim at ClosedPort and check that the proxy's refusal reaches
 * the caller as a ProtocolException and leaves the Tcp Closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Sockets
{
	/// <summary>
	/// The three proxies on 127.0.0.1, each with its own config: microsocks (SOCKS5), tinyproxy
	/// (HTTP CONNECT) and dante-server (SOCKS4); and the project's own Server as the target behind
	/// them, which answers each client's first line in upper case.
	/// </summary>
	public class ProxyHosts : IDisposable
	{
		/// <summary>
		/// Fixed ports, because they must appear in the proxies' command lines and configs;
		/// Host.Start probes the same port to know each proxy is up.
		/// </summary>
		public const int Socks5 = 20180, Http = 20181, Socks4 = 20182;
		readonly Host microsocks = new Host(), tinyproxy = new Host(), danted = new Host();
		public readonly Server Target = new Server();
		public readonly int TargetPort, ClosedPort;

		public ProxyHosts()
		{
			microsocks.Start("microsocks", "-i 127.0.0.1 -p " + Socks5, Socks5);
			// The config goes into this host's temp dir and is passed by relative name, which
			// resolves because Host starts the program with that dir as its working directory.
			tinyproxy.File("tinyproxy.conf", "Port " + Http + "\nListen 127.0.0.1\nAllow 127.0.0.1\nUser nobody\nGroup nogroup\nLogLevel Info\n");
			tinyproxy.Start("tinyproxy", "-d -c tinyproxy.conf", Http);
			// Logging to stderr feeds Host's error buffer, so a failed start shows the proxy's own
			// messages in the exception.
			danted.File("danted.conf", "logoutput: stderr\ninternal: 127.0.0.1 port = " + Socks4 + "\nexternal: 127.0.0.1\n" +
				"clientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n" +
				"client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 command: connect }\n");
			danted.Start("danted", "-f danted.conf -p danted.pid", Socks4);

			// The handler reads one CRLF-ended line, writes it back upper-cased and closes. Port 0
			// lets the OS pick a free port.
			Target.Start((client, state) =>
			{
				client.Write(client.ReadToDelimiter("\r\n").ToString().ToUpperInvariant());
				client.Close();
			}, new System.Net.IPEndPoint(IPAddress.Loopback, 0), null);
			// The chosen port is known only once Start has bound the socket.
			TargetPort = ((System.Net.IPEndPoint)Target.Socket.LocalEndPoint).Port;
			// Binds a free port and releases it at once, leaving a port with nothing listening for
			// the refusal tests.
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			ClosedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();
		}

		public void Dispose()
		{
			Target.Abort();
			microsocks.Dispose();
			tinyproxy.Dispose();
			danted.Dispose();
		}
	}

	public class ProxyTests : IClassFixture<ProxyHosts>
	{
		readonly ProxyHosts hosts;

		public ProxyTests(ProxyHosts hosts)
		{
			this.hosts = hosts;
		}

		static TcpSession Session(ProxyType type, int targetPort)
		{
			var session = new TcpSession(new IPEndPoint("127.0.0.1", targetPort));
			session.Proxy.Type = type;
			// Any type other than Socks5 or Http falls through to the SOCKS4 port.
			int port = type == ProxyType.Socks5 ? ProxyHosts.Socks5 : type == ProxyType.Http ? ProxyHosts.Http : ProxyHosts.Socks4;
			session.Proxy.RemoteEndPoint = new IPEndPoint("127.0.0.1", port);
			return session;
		}

		[Theory]
		[InlineData(ProxyType.Socks5)]
		[InlineData(ProxyType.Http)]
		[InlineData(ProxyType.Socks4)]
		public void ConnectsThroughTheProxy(ProxyType type)
		{
			var tcp = new Tcp();
			tcp.Connect(Session(type, hosts.TargetPort));
			Assert.Equal(ConnectionState.Connected, tcp.State);
			tcp.Write("through " + type + "\r\n");
			// For Socks5 the line "through Socks5\r\n" must come back as "THROUGH SOCKS5\r\n";
			// upper-casing leaves the CRLF intact.
			Assert.Equal("THROUGH " + type.ToString().ToUpperInvariant() + "\r\n", tcp.ReadToDelimiter("\r\n").ToString());
			tcp.Close();
		}

		[Theory]
		[InlineData(ProxyType.Socks5, "Server refused connection to remote host.")]
		[InlineData(ProxyType.Http, "HTTP response 200 was not received.")]
		[InlineData(ProxyType.Socks4, "Server could not connect or process the request.")]
		public void RefusedTargetReachesTheCallerAsTheProxysError(ProxyType type, string message)
		{
			var tcp = new Tcp();
			var ex = Assert.Throws<ProtocolException>(() => tcp.Connect(Session(type, hosts.ClosedPort)));
			Assert.Equal(message, ex.Message);
			Assert.Equal(ConnectionState.Closed, tcp.State);
		}
	}
}
