/*
 * Two checks of raw-mode pinging. One starts a Ping worker against loopback and turns its Echo or
 * Error event into a task that the test awaits. The other runs a PingSlave directly inside network
 * namespaces built by DiscoveryTests, with a stray echo request in flight, and expects a timeout
 * for a silent neighbour and an unreachable status for a prohibited route.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Sockets;
using Briderix.Tests.Snmp;
using Xunit;

namespace Briderix.Tests.Sockets
{
	public class PingTests
	{
		[Fact]
		public async Task RawPingToLoopbackEchoesThePayload()
		{
			IPAddress address = IPAddress.Loopback;
			// Raw mode needs a raw ICMP socket (root or CAP_NET_RAW); the tests run as root.
			var ping = new Ping();
			// Completes from whichever event fires first; the Try forms keep a later event from
			// throwing.
			var done = new TaskCompletionSource<Echo[]>();
			ping.Echo += (s, e) => done.TrySetResult(e.Echoes);
			ping.Error += (s, e) => done.TrySetException(e.GetException());
			byte[] payload = System.Text.Encoding.ASCII.GetBytes("briderix ping payload");
			// The payload travels to the worker as its state argument, and the slave's echoes go
			// through Marshal, which the assertions below expect to arrive as the Echo event.
			ping.Start((slave, state) => ping.Marshal(slave.GetEchoes(address, (byte[])state, 64, 5000, false)), address, Ping.Type.Raw, payload);

			// Racing a ten-second Task.Delay makes a missing reply fail the test instead of
			// hanging it.
			Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
			Echo echo = Assert.Single(await done.Task);
			Assert.Equal(Ping.Status.Success, echo.Status);
			Assert.Equal(address, echo.Address);
			Assert.Equal(payload, echo.Data);
		}

		[DiscoveryTests.NamespaceFact]
		public void RawPingTakesNoReplyToAnotherRequestAndReportsUnreachableDestinations()
		{
			// 10.213.9.3 is on the manager namespace's link, where nothing answers it. The agents' namespace routes
			// on, and refuses 10.213.99.0/24 as administratively prohibited.
			string manager = "brx-ping-m" + Process.GetCurrentProcess().Id, agents = "brx-ping-a" + Process.GetCurrentProcess().Id;
			// Written on the inner thread and read only after Join, so an exception there is
			// checked here rather than lost on a bare thread.
			Echo[] echoes = null, prohibited = null;
			Exception error = null;
			// The names carry the process id so concurrent runs do not clash, and the finally
			// deletes both namespaces even when setup fails.
			try
			{
				DiscoveryTests.MakeNamespaces(manager, agents, 9);
				Assert.True(DiscoveryTests.Ip("netns exec " + agents + " sysctl -qw net.ipv4.ip_forward=1"));
				Assert.True(DiscoveryTests.Ip("-n " + agents + " route add prohibit 10.213.99.0/24") && DiscoveryTests.Ip("-n " + manager + " route add 10.213.99.0/24 via 10.213.9.2"));
				Thread inside = new Thread(() =>
				{
					try
					{
						DiscoveryTests.Enter(manager);
						PingSlave slave = new PingSlave(IPAddress.Any, Ping.Type.Raw);
						using (Socket other = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp))
						{
							// Another pinger's echo request (identifier 0x4242, sequence 1) to loopback, answered at once.
							other.SendTo(new byte[] { 8, 0, 0xB5, 0xBC, 0x42, 0x42, 0, 1 }, new System.Net.IPEndPoint(IPAddress.Loopback, 0));
							echoes = slave.GetEchoes(IPAddress.Parse("10.213.9.3"), null, 64, 1500, false);
						}
						prohibited = slave.GetEchoes(IPAddress.Parse("10.213.99.1"), null, 64, 1500, false);
					}
					catch (Exception e) { error = e; }
				});
				inside.Start();
				Assert.True(inside.Join(30000));
			}
			finally
			{
				DiscoveryTests.Ip("netns del " + manager);
				DiscoveryTests.Ip("netns del " + agents);
			}
			Assert.Null(error);
			Assert.Equal(Ping.Status.RequestTimedOut, Assert.Single(echoes).Status);
			Assert.Equal(Ping.Status.HostUnreachable, Assert.Single(prohibited).Status);
		}
	}
}
