/*
 * Runs a dnsmasq server on loopback with a few fixed records and checks forward, reverse and MX
 * lookups, a missing name and a server that never answers. Lookup starts a Dns worker, runs one
 * query on the slave it hands over, and turns the result or exception into a task. The slave's
 * socket is closed after each query.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;
using Dns = Briderix.Sockets.Dns;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Sockets
{
	/// <summary>
	/// dnsmasq on 127.0.0.1 with its own records only (no upstream, no hosts file); the domain
	/// "test" is local to it, so a missing name there is answered as non-existent.
	/// </summary>
	public class DnsHost : IDisposable
	{
		public const int Port = 20053;
		readonly Host host = new Host();

		public DnsHost()
		{
			// --local=/test/ makes dnsmasq answer missing names under "test" as non-existent
			// instead of forwarding them. The MX records are added with the higher preference
			// first, so the result's order must come from the preferences.
			host.Start("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --pid-file= --user=root --log-facility=- --port=" + Port +
				" --no-resolv --no-hosts --listen-address=127.0.0.1 --bind-interfaces --local=/test/" +
				" --host-record=host.test,127.0.0.5,fd00::5 --host-record=six.test,::5 --mx-host=test,mx2.test,20 --mx-host=test,mx1.test,10", Port);
		}

		public void Dispose()
		{
			host.Dispose();
		}
	}

	public class DnsTests : IClassFixture<DnsHost>
	{
		static readonly IPEndPoint Server = new IPEndPoint(IPAddress.Loopback, DnsHost.Port);

		/// <summary>Runs the lookup on the slave that Dns.Start hands to its worker.</summary>
		static Task<T> Lookup<T>(Func<DnsSlave, T> lookup)
		{
			var done = new TaskCompletionSource<T>();
			// Port 0 binds the worker to an ephemeral local port.
			new Dns().Start((slave, state) =>
			{
				// The finally closes the socket whether the query succeeds or throws.
				try { done.SetResult(lookup(slave)); }
				catch (Exception ex) { done.SetException(ex); }
				finally { slave.Socket.Close(); }
			}, new IPEndPoint(IPAddress.Loopback, 0), null);
			return done.Task;
		}

		[Fact]
		public async Task ResolvesAddressesNamesAndMailExchangers()
		{
			IPHostEntry host = await Lookup(slave => slave.GetHostEntry("host.test", Server));
			Assert.Equal("host.test", host.HostName);
			Assert.Equal(new[] { IPAddress.Parse("127.0.0.5"), IPAddress.Parse("fd00::5") }, host.AddressList);

			// An address string makes a reverse lookup, which returns the host name and that one
			// address.
			IPHostEntry back = await Lookup(slave => slave.GetHostEntry("127.0.0.5", Server));
			Assert.Equal("host.test", back.HostName);
			Assert.Equal(IPAddress.Parse("127.0.0.5"), back.AddressList.Single());
			IPHostEntry back6 = await Lookup(slave => slave.GetHostEntry("fd00::5", Server));
			Assert.Equal("host.test", back6.HostName);
			Assert.Equal(IPAddress.Parse("fd00::5"), back6.AddressList.Single());
			// "::5" is written with its zero groups left out at the start.
			Assert.Equal("six.test", (await Lookup(slave => slave.GetHostEntry("::5", Server))).HostName);

			// The domain after "@" is queried; entries come back sorted by preference, 10 before
			// 20.
			MxHostEntry[] mx = await Lookup(slave => slave.GetMxHostEntries("someone@test", Server));
			Assert.Equal(new[] { "mx1.test 10", "mx2.test 20" }, mx.Select(m => m.HostName + " " + m.Preference));
		}

		[Fact]
		public async Task MissingNameAndSilentServerReachTheCaller()
		{
			var missing = await Assert.ThrowsAsync<SocketException>(() => Lookup(slave => slave.GetHostEntry("nothing.test", Server)));
			Assert.Equal(SocketError.HostNotFound, missing.SocketErrorCode);

			// Binding and then closing gives a port where nothing listens, so the query gets no
			// answer.
			var closed = new UdpClient(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
			int port = ((System.Net.IPEndPoint)closed.Client.LocalEndPoint).Port;
			closed.Close();
			var silent = await Assert.ThrowsAsync<IOException>(() => Lookup(slave => slave.GetHostEntry("host.test", new IPEndPoint(IPAddress.Loopback, port))));
			Assert.Equal("DNS query returned no results.", silent.Message);
		}
	}
}
