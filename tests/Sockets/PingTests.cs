using System.Net;
using System.Threading.Tasks;
using Briderix.Sockets;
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
			var done = new TaskCompletionSource<Echo[]>();
			ping.Echo += (s, e) => done.TrySetResult(e.Echoes);
			ping.Error += (s, e) => done.TrySetException(e.GetException());
			byte[] payload = System.Text.Encoding.ASCII.GetBytes("briderix ping payload");
			ping.Start((slave, state) => ping.Marshal(slave.GetEchoes(address, (byte[])state, 64, 5000, false)), address, Ping.Type.Raw, payload);

			Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
			Echo echo = Assert.Single(await done.Task);
			Assert.Equal(Ping.Status.Success, echo.Status);
			Assert.Equal(address, echo.Address);
			Assert.Equal(payload, echo.Data);
		}
	}
}
