using System.IO;
using System.Linq;
using System.Net.Mail;
using Briderix.Mail;
using Xunit;
using MailMessage = Briderix.Mail.MailMessage;

namespace Briderix.Tests.Mail
{
	[Collection("smtp")]
	public class SmtpExtensionTests
	{
		readonly SmtpHosts hosts;

		public SmtpExtensionTests(SmtpHosts hosts)
		{
			this.hosts = hosts;
		}

		[Fact]
		public void PipelinesDotStuffsChunksAndAnnouncesSizeAndDsnToPostfix()
		{
			const string text = "first\r\n.one dot\r\n..two dots\r\nlast";
			using (Smtp smtp = SmtpSendTests.Client(SmtpHosts.Postfix))
			{
				int logged = hosts.PostfixCommands().Length;
				smtp.Connect();
				Assert.Subset(smtp.Capabilities.ToHashSet(), new[] { "PIPELINING", "CHUNKING", "DSN", "SIZE 100000" }.ToHashSet());

				// DATA, pipelined after MAIL and RCPT: lines that start with a dot reach the server as written.
				smtp.Session.ChunkSize = 0;
				var message = new MailMessage { From = "alice@example.com", To = "bob@example.com", Subject = "Dots", Text = text };
				SmtpResult result = smtp.Send(message);
				Assert.Contains("\r\n\r\n" + text, hosts.Take(SmtpHosts.Sink, "bob@example.com").Content);

				// BDAT in 64-byte chunks, the last one marked LAST; postfix reports the delivery as asked.
				smtp.Session.ChunkSize = 64;
				smtp.DeliveryStatusNotification.Options = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure;
				smtp.DeliveryStatusNotification.EnvelopeID = "id+1";
				message.Subject = "Chunks";
				result = smtp.Send(message);
				Assert.Contains("\r\n\r\n" + text, hosts.Take(SmtpHosts.Sink, "bob@example.com").Content);
				smtp.Close();
				string report = hosts.Take(SmtpHosts.Sink, "alice@example.com").Content;
				Assert.Contains("Original-Envelope-Id: id+1\r\n", report);
				Assert.Contains("Action: relayed\r\n", report);

				string[] commands = hosts.PostfixCommands().Skip(logged).ToArray();
				// SIZE is the message's own estimate of its length.
				Assert.Contains("MAIL FROM:<alice@example.com> SIZE=" + message.GetEncodingStream().Length + " RET=HDRS ENVID=id+2B1", commands);
				Assert.Contains("RCPT TO:<bob@example.com> NOTIFY=FAILURE,SUCCESS ORCPT=rfc822;bob@example.com", commands);
				string[] chunks = commands.Where(c => c.StartsWith("BDAT")).ToArray();
				Assert.Equal(Enumerable.Repeat("BDAT 64", chunks.Length - 1), chunks.Take(chunks.Length - 1));
				Assert.Equal("BDAT " + (result.SentLength - 64 * (chunks.Length - 1)) + " LAST", chunks.Last());
			}
		}

		[Fact]
		public void PipelinedRefusalsReachTheCallerWithEachRecipientsReply()
		{
			using (Smtp smtp = SmtpSendTests.Client(SmtpHosts.Postfix))
			{
				smtp.Connect();
				var e = Assert.Throws<PipelineSendException>(() => smtp.Send("nobody@example.com", "alice@example.com", "Refused", "Text"));
				Assert.Equal(550, e.RecipientReport.Single().Response.Code);
				Assert.Contains("554", e.InnerException.Message);

				// Over postfix's SIZE limit: MAIL FROM is refused, and with it the pipelined RCPT and BDAT.
				// Every reply is read before RSET, so the connection serves the next message.
				var big = new MailMessage { From = "alice@example.com", To = "bob@example.com", Text = new string('x', 100000) };
				e = Assert.Throws<PipelineSendException>(() => smtp.Send(big));
				Assert.Equal(503, e.RecipientReport.Single().Response.Code);
				smtp.Send("bob@example.com", "alice@example.com", "After", "Text");
				Assert.Contains("Subject: After\r\n", hosts.Take(SmtpHosts.Sink, "bob@example.com").Content);
			}
			// A server that accepts the pipelined DATA though it refused every recipient: the empty message is ended
			// and its reply read, so the same connection serves the next message.
			using (Smtp smtp = SmtpSendTests.Client(SmtpHosts.Plain))
			{
				smtp.HelloName = "pipelining.test";
				smtp.Connect();
				Assert.Contains("PIPELINING", smtp.Capabilities);
				System.DateTime connected = smtp.Connection.ConnectTime;
				var e = Assert.Throws<PipelineSendException>(() => smtp.Send("late@example.com", "alice@example.com", "Refused", "Text"));
				Assert.Equal(550, e.RecipientReport.Single().Response.Code);
				smtp.Send("bob@example.com", "alice@example.com", "After", "Text");
				Assert.Equal(connected, smtp.Connection.ConnectTime);
				Assert.Contains("Subject: After\r\n", hosts.Take(SmtpHosts.Plain, "bob@example.com").Content);
			}
		}

		[Fact]
		public void DataThatFillsTheLastChunkIsEndedWithAnEmptyLastChunk()
		{
			var message = new MailMessage { From = "alice@example.com", To = "bob@example.com", Subject = "Full chunk", Text = "Exactly one chunk" };
			var encoded = new MemoryStream();
			message.GetEncodingStream().CopyTo(encoded);
			foreach (bool pipeline in new[] { true, false })
				using (Smtp smtp = SmtpSendTests.Client(SmtpHosts.Postfix))
				{
					smtp.Session.ChunkSize = (int)encoded.Length;
					smtp.AutoPipeline = pipeline;
					smtp.Connect();
					Assert.Equal(encoded.Length, smtp.Send(new MemoryStream(encoded.ToArray()), "alice@example.com", "bob@example.com").SentLength);
					Assert.EndsWith("\r\n\r\nExactly one chunk\r\n", hosts.Take(SmtpHosts.Sink, "bob@example.com").Content);
					smtp.Close();
					string[] chunks = hosts.PostfixCommands().Where(c => c.StartsWith("BDAT")).ToArray();
					Assert.Equal(new[] { "BDAT " + encoded.Length, "BDAT 0 LAST" }, chunks.Skip(chunks.Length - 2));
				}
		}
	}
}
