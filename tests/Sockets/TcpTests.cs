/*
 * Exercises the library's Tcp client, Server and worker marshalling over loopback. Each test
 * instance starts a Server whose handler upper-cases the first line and appends fixed text, so
 * reads by delimiter, count and end can be checked against known bytes; Dispose aborts it. Other
 * tests connect to a freed port and to a listener with a full backlog to drive the async connect
 * failure and timeout paths, watch a second Server's connection tracking, and route worker results
 * and errors through a synchronizing object.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Sockets
{
	public class TcpTests : IDisposable
	{
		readonly Server server = new Server();
		readonly int port;

		public TcpTests()
		{
			// The project's own Server: each client's first line is answered with its upper-case
			// form, ten digits and a tail, then the connection is closed.
			server.Start((client, state) =>
			{
				string line = client.ReadToDelimiter("\r\n").ToString();
				client.Write(line.ToUpperInvariant() + "0123456789tail");
				client.Close();
			}, new System.Net.IPEndPoint(IPAddress.Loopback, 0), null);
			// The server was bound to port 0, so the system picked a free port, which is read back
			// here for Session.
			port = ((System.Net.IPEndPoint)server.Socket.LocalEndPoint).Port;
		}

		/// <summary>
		/// Runs after every test, since xUnit builds a fresh instance of the class for each test.
		/// </summary>
		public void Dispose()
		{
			server.Abort();
		}

		TcpSession Session()
		{
			return new TcpSession(new IPEndPoint("127.0.0.1", port));
		}

		[Fact]
		public void ClientConnectsWritesAndReadsToDelimiterCountAndEnd()
		{
			var tcp = new Tcp();
			tcp.Connect(Session());
			Assert.Equal(ConnectionState.Connected, tcp.State);
			tcp.Write("hello\r\n");
			Assert.Equal("HELLO\r\n", tcp.ReadToDelimiter("\r\n").ToString());
			// The ten-byte buffer takes exactly the digits, leaving "tail" for ReadToEnd.
			Assert.Equal("0123456789", tcp.ReadToCount(new byte[10], 0, 10).ToString());
			Assert.Equal("tail", tcp.ReadToEnd().ToString());
			// The peer has closed: the error path carries its own message from the resource.
			var ex = Assert.Throws<DataException>(() => tcp.ReadToDelimiter("\r\n"));
			Assert.Equal("Operation was not completed successfully; inner Exception is available.", ex.Message);
			Assert.Equal("Remote socket has been closed.", ex.InnerException.Message);
			tcp.Close();
			Assert.Equal(ConnectionState.Closed, tcp.State);
		}

		[Fact]
		public async Task ClientWorksAsynchronously()
		{
			var tcp = new Tcp();
			var logged = new StringBuilder();
			tcp.Log += (s, e) => { if (e.Data.Direction == DataDirection.In) logged.Append(e.Data.ToString()); };
			await tcp.ConnectTaskAsync(Session());
			byte[] line = Encoding.ASCII.GetBytes("async\r\n");
			await tcp.WriteTaskAsync(line, 0, line.Length);
			var all = new StringBuilder();
			byte[] buffer = new byte[64];
			Data data;
			// ReadTaskAsync yields null at end of stream, which the server causes by closing after
			// its reply.
			while ((data = await tcp.ReadTaskAsync(buffer, 0, buffer.Length)) != null)
				all.Append(data.ToString());
			Assert.Equal("ASYNC\r\n0123456789tail", all.ToString());
			// Each chunk read is logged once.
			Assert.Equal(all.ToString(), logged.ToString());
			tcp.Close();

			// A read still pending when the client closes ends with no data.
			var idle = new Tcp();
			await idle.ConnectTaskAsync(Session());
			// The server's handler blocks waiting for a line, so this read stays pending until
			// Close.
			Task<Data> pending = idle.ReadTaskAsync(buffer, 0, buffer.Length);
			idle.Close();
			Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(10000)));
			Assert.Null(await pending);
		}

		[Fact]
		public void FailedConnectAsyncReachesItsCallback()
		{
			// Starting and stopping a listener yields a loopback port with nothing listening on
			// it, so the connect is refused.
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			int deadPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();

			var done = new ManualResetEventSlim();
			Exception error = null;
			var tcp = new Tcp();
			tcp.ConnectAsync(new TcpSession(new IPEndPoint("127.0.0.1", deadPort)), (t, d, ex, st) => { error = ex; done.Set(); }, null);
			Assert.True(done.Wait(10000));
			Assert.IsType<SocketException>(error);
			Assert.Equal(ConnectionState.Closed, tcp.State);
		}

		[Fact]
		public void ConnectTimeoutReachesTheCallbackOnce()
		{
			// A listener whose accept queue is full drops further SYNs, so the connect never ends.
			var full = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			full.Bind(new System.Net.IPEndPoint(IPAddress.Loopback, 0));
			full.Listen(0);
			int fullPort = ((System.Net.IPEndPoint)full.LocalEndPoint).Port;
			var fillers = new System.Collections.Generic.List<Socket>();
			// Each non-blocking filler connect is polled for up to half a second (500000
			// microseconds); the loop stops at the first one that does not complete, which is when
			// the backlog-0 queue is full.
			do
			{
				fillers.Add(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false });
				try { fillers.Last().Connect(IPAddress.Loopback, fullPort); }
				catch (SocketException) { }
			}
			while (fillers.Last().Poll(500000, SelectMode.SelectWrite));

			var calls = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
			var tcp = new Tcp();
			tcp.ConnectAsync(new TcpSession(new IPEndPoint("127.0.0.1", fullPort)) { ConnectTimeout = 300 }, (t, d, ex, st) => calls.Enqueue(ex), null);
			Assert.True(SpinWait.SpinUntil(() => calls.Count > 0, 10000));
			// The aborted connect ends soon after; it must not report a second time.
			Thread.Sleep(500);
			// Single proves the callback ran exactly once, and its error code shows the timeout.
			Assert.Equal(SocketError.TimedOut, ((SocketException)Assert.Single(calls)).SocketErrorCode);
			Assert.Equal(ConnectionState.Closed, tcp.State);
			foreach (var filler in fillers)
				filler.Close();
			full.Close();
		}

		[Fact]
		public void ServerTracksAndAbortsConnections()
		{
			var listener = new Server();
			var changes = 0;
			var accepted = new ManualResetEventSlim();
			// The event may fire on other threads, hence Interlocked.
			listener.ConnectionsChanged += (s, e) => { Interlocked.Increment(ref changes); };
			listener.Start((client, state) => { Assert.Equal("tag", state); accepted.Set(); }, new System.Net.IPEndPoint(IPAddress.Loopback, 0), "tag");
			int listenPort = ((System.Net.IPEndPoint)listener.Socket.LocalEndPoint).Port;

			var tcp = new Tcp();
			tcp.Connect(new TcpSession(new IPEndPoint("127.0.0.1", listenPort)));
			Assert.True(accepted.Wait(10000));
			Assert.Single(listener.Connections);

			listener.Abort();
			Assert.Null(listener.Socket);
			Assert.Empty(listener.Connections);
			// One event for the accepted connection and one for its removal by Abort.
			Assert.Equal(2, changes);
			// The aborted connection reaches the client as the end of the stream.
			Assert.Null(tcp.ReadToEnd());
		}

		[Fact]
		public void StartRunsAWorkerAndMarshalsThroughTheSynchronizingObject()
		{
			var target = new SyncTarget();
			var tcp = new Tcp { SynchronizingObject = target };
			var udp = new Udp { SynchronizingObject = target };
			var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
			// Two UserState events and one Error are expected, and each signals the countdown.
			var finished = new CountdownEvent(3);
			tcp.UserState += (s, e) => { seen.Enqueue(e.Message + target.OnTargetThread); finished.Signal(); };
			udp.UserState += (s, e) => { seen.Enqueue(e.Message + target.OnTargetThread); finished.Signal(); };
			tcp.Error += (s, e) => { seen.Enqueue(e.GetException().Message + target.OnTargetThread); finished.Signal(); };
#pragma warning disable 618
			tcp.Start(state => tcp.Marshal("tcp " + state, null), "work");
			udp.Start(state => udp.Marshal("udp " + state, null), "work");
			// The throwing worker is expected to surface through the Error event rather than
			// escape.
			tcp.Start(state => { throw new InvalidOperationException("worker failed"); }, null);
#pragma warning restore 618
			Assert.True(finished.Wait(10000));
			// Workers run concurrently, so results are sorted before comparing; each ends in True,
			// the target's report that the handler ran on its thread.
			Assert.Equal(new[] { "tcp workTrue", "udp workTrue", "worker failedTrue" }, seen.ToArray().OrderBy(x => x).ToArray());
			// Every event was passed through the target exactly once.
			Assert.Equal(3, target.Calls);
		}
	}
}
