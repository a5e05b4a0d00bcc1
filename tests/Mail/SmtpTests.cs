using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// aiosmtpd (Debian's python3-aiosmtpd, run by Debian's python3) with the test's smtpd.py.
	/// </summary>
	public class SmtpServer : IDisposable
	{
		public const int Port = 21025;
		public readonly string Folder = Hosts.NewFolder();
		readonly Process process;

		public SmtpServer()
		{
			Hosts.MakeCertificate(Folder, "/CN=127.0.0.1");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mail", "smtpd.py"), Path.Combine(Folder, "smtpd.py"));
			process = Hosts.Start(Folder, "/usr/bin/python3", "smtpd.py " + Folder + " " + Port, Port);
		}

		/// <summary>
		/// What the server received last: the message and its envelope.
		/// </summary>
		public string LastMessage(out string envelope)
		{
			int n = Directory.GetFiles(Folder, "*.eml").Length - 1;
			envelope = File.ReadAllText(Path.Combine(Folder, n + ".json"));
			return File.ReadAllText(Path.Combine(Folder, n + ".eml"));
		}

		public void Dispose()
		{
			Hosts.Stop(process);
			Directory.Delete(Folder, true);
		}
	}

	public class SmtpTests : IClassFixture<SmtpServer>
	{
		readonly SmtpServer server;

		public SmtpTests(SmtpServer server)
		{
			this.server = server;
		}

		static Smtp Client(int port = SmtpServer.Port)
		{
			var smtp = new Smtp();
			Hosts.Use(smtp.Session, port);
			smtp.Session.Username = "";
			return smtp;
		}

		static MailMessage Message()
		{
			return new MailMessage { From = "alice@example.com", To = "bob@example.com, nobody@example.com", Subject = "Hi", Text = "first\r\n.\r\n.dotted\r\nlast" };
		}

		[Fact]
		public void SendReportsEachRecipientAndProgress()
		{
			var progress = new List<SmtpProgressEventArgs>();
			Smtp smtp = Client();
			smtp.Progress += (sender, e) => progress.Add(e);

			SmtpResult result = smtp.Send(Message());
			Assert.Equal(new[] { 250, 550 }, result.Recipients.Select(r => r.Response.Code));
			Assert.Equal("nobody@example.com", result.Recipients[1].Address.Address);
			string envelope;
			string received = server.LastMessage(out envelope);
			Assert.Contains("\"to\": [\"bob@example.com\"]", envelope);
			// Lines that start with a dot arrive whole: they were dot-stuffed.
			Assert.Contains("\r\n\r\nfirst\r\n.\r\n.dotted\r\nlast\r\n", received);
			Assert.Equal(result.SentLength, progress.Last().Position);
			Assert.True(progress.Last().Final);
			Assert.Contains("PIPELINING", smtp.Capabilities);

			smtp.Send("carol@example.com", "alice@example.com", "Second", "Body");
			Assert.Contains("Subject: Second", server.LastMessage(out envelope));
			smtp.Send(new MemoryStream(Encoding.ASCII.GetBytes("Subject: Third\r\n\r\nRaw\r\n")), "alice@example.com", "dave@example.com");
			Assert.StartsWith("Subject: Third\r\n\r\nRaw\r\n", server.LastMessage(out envelope));
			Assert.Contains("\"to\": [\"dave@example.com\"]", envelope);
			smtp.Close();
			Assert.Equal(ConnectionState.Closed, smtp.Connection.State);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void NoAcceptedRecipientFailsTheSend(bool pipeline)
		{
			Smtp smtp = Client();
			smtp.AutoPipeline = pipeline;
			var message = new MailMessage { From = "alice@example.com", To = "nobody@example.com", Subject = "Lost", Text = "x" };
			if (pipeline)
			{
				var error = Assert.Throws<PipelineSendException>(() => smtp.Send(message));
				Assert.Equal(550, error.RecipientReport.Single().Response.Code);
			}
			else
				Assert.StartsWith("Unexpected response to the request DATA: 503", Assert.Throws<ProtocolException>(() => smtp.Send(message)).Message);
			smtp.Close();
		}

		[Theory]
		[InlineData(Encrypt.Explicit, SmtpServer.Port)]
		[InlineData(Encrypt.Implicit, SmtpServer.Port + 1)]
		public void SendsOverTls(Encrypt encrypt, int port)
		{
			Smtp smtp = Client(port);
			smtp.Session.Security.Encrypt = encrypt;
			smtp.Send(Message());
			Assert.Equal(ConnectionState.ConnectedAndSecure, smtp.Connection.State);
			string envelope;
			server.LastMessage(out envelope);
			Assert.Contains("\"tls\": true", envelope);
			smtp.Close();
		}

		[Theory]
		[InlineData(Authentication.Login, "LOGIN")]
		[InlineData(Authentication.Plain, "PLAIN")]
		[InlineData(Authentication.CramMD5, "CRAM-MD5")]
		[InlineData(Authentication.Auto, "CRAM-MD5")]
		public void LogsInWithEachMechanism(Authentication authentication, string mechanism)
		{
			Smtp smtp = Client();
			smtp.Session.Authentication = authentication;
			smtp.Session.Username = "user";
			smtp.Send(Message());
			string envelope;
			server.LastMessage(out envelope);
			Assert.Contains("\"mechanism\": \"" + mechanism + "\"", envelope);
			smtp.Close();

			smtp.Session.Password = "wrong";
			var error = Assert.Throws<ProtocolException>(() => smtp.Send(Message()));
			Assert.StartsWith("Authentication failed: 535", error.Message);
			smtp.Close();
		}

		[Fact]
		public void SendsDirectToTheMailExchangeOfTheRecipientsDomain()
		{
			// dnsmasq answers the MX query: example.test's mail exchange is this machine. The lookup
			// asks only that server.
			const int dnsPort = 21053;
			string folder = Hosts.NewFolder();
			Process dns = Hosts.Start(folder, "dnsmasq", "-k --conf-file=/dev/null --pid-file=" + folder + "/pid --port=" + dnsPort +
				" --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts --mx-host=example.test,127.0.0.1,10", dnsPort);
			try
			{
				List<IPEndPoint> servers = new DnsServerLocator().Servers;
				servers.Clear();
				servers.Add(new IPEndPoint(System.Net.IPAddress.Loopback, dnsPort));

				Smtp smtp = Client();
				smtp.Session.RemoteEndPoint = new IPEndPoint("0.0.0.0", SmtpServer.Port);
				smtp.SendDirectToMx = true;
				SmtpResult result = smtp.Send(new MailMessage { From = "alice@example.com", To = "erin@example.test", Subject = "Direct", Text = "x" });
				Assert.Equal(250, result.Recipients.Single().Response.Code);
				Assert.Equal("127.0.0.1", smtp.Session.RemoteEndPoint.HostNameOrAddress);
				string envelope;
				Assert.Contains("Subject: Direct", server.LastMessage(out envelope));
				smtp.Close();
			}
			finally
			{
				Hosts.Stop(dns);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void StartSendsOnAWorkerAndMarshalsProgressAndErrors()
		{
			var target = new SyncTarget();
			Smtp smtp = Client();
			smtp.SynchronizingObject = target;
			bool finalOnTarget = false, errorOnTarget = false;
			Exception error = null;
			var sent = new System.Threading.ManualResetEventSlim();
			var failed = new System.Threading.ManualResetEventSlim();
			smtp.Progress += (sender, e) => { if (e.Final) { finalOnTarget = target.OnTargetThread; sent.Set(); } };
			smtp.Error += (sender, e) => { errorOnTarget = target.OnTargetThread; error = e.GetException(); failed.Set(); };

			smtp.Start(state => smtp.Send((MailMessage)state), Message());
			Assert.True(sent.Wait(10000));
			Assert.True(finalOnTarget);

			smtp.Start(state => smtp.Send((MailMessage)state), new MailMessage { From = "alice@example.com", To = "nobody@example.com", Subject = "Lost", Text = "x" });
			Assert.True(failed.Wait(10000));
			Assert.True(errorOnTarget);
			Assert.IsType<PipelineSendException>(error);
			smtp.Close();
		}

		[Fact]
		public void SendsInChunksAndAsksForDeliveryNotifications()
		{
			Smtp smtp = Client(SmtpServer.Port + 2);
			smtp.Session.ChunkSize = 64;
			smtp.DeliveryStatusNotification.Options = System.Net.Mail.DeliveryNotificationOptions.OnFailure | System.Net.Mail.DeliveryNotificationOptions.Delay;
			smtp.DeliveryStatusNotification.ReturnMessage = true;
			smtp.DeliveryStatusNotification.EnvelopeID = "id+1";
			MailMessage message = Message();
			message.To = "bob@example.com";
			byte[] sent = message.ToArray(true);

			smtp.Send(message);
			string envelope;
			Assert.Equal(Encoding.ASCII.GetString(sent), server.LastMessage(out envelope));
			Assert.Contains("\"chunks\": " + ((sent.Length + 63) / 64), envelope);
			Assert.Contains("\"dsn\": \" RET=FULL ENVID=ID+2B1 NOTIFY=FAILURE,DELAY ORCPT=RFC822;BOB@EXAMPLE.COM\"", envelope);
			smtp.Close();
		}
	}
}
