/*
 * Drives Udp on loopback with two sockets bound to OS-chosen ports. First comes a synchronous send
 * and receive, checking the text and the sender's port as Origin. Then comes an asynchronous pair.
 * Last, a receive left pending when its socket closes must finish as canceled within ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
	public class UdpTests
	{
		[Fact]
		public async Task SendsAndReceivesSynchronouslyAndAsynchronously()
		{
			var receiver = new Udp();
			receiver.Open(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
			var to = (System.Net.IPEndPoint)receiver.Socket.LocalEndPoint;
			var sender = new Udp();
			sender.Open(new System.Net.IPEndPoint(IPAddress.Loopback, 0));

			sender.Send("first", to);
			Datagram d = receiver.Receive(new byte[100]);
			Assert.Equal("first", d.ToString());
			Assert.Equal(((System.Net.IPEndPoint)sender.Socket.LocalEndPoint).Port, d.Origin.Port);

			Task<Datagram> pending = receiver.ReceiveTaskAsync(new byte[100], 0, 100, SocketFlags.None);
			byte[] second = System.Text.Encoding.ASCII.GetBytes("second");
			await sender.SendTaskAsync(second, 0, second.Length, SocketFlags.None, to);
			Assert.Equal("second", (await pending).ToString());
			sender.Close();
			Task<Datagram> unanswered = receiver.ReceiveTaskAsync(new byte[100], 0, 100, SocketFlags.None);
			receiver.Close();
			// WhenAny with a 10-second delay turns a hung receive into a failed assertion.
			Assert.Same(unanswered, await Task.WhenAny(unanswered, Task.Delay(10000)));
			Assert.True(unanswered.IsCanceled);
		}
	}
}
