using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	[Collection("dovecot")]
	public class ImapTests
	{
		static Imap Client(int port = Dovecot.Imap)
		{
			var imap = new Imap();
			Hosts.Use(imap.Session, port, "imap");
			return imap;
		}

		[Theory]
		[InlineData(Authentication.ClearText)]
		[InlineData(Authentication.Plain)]
		[InlineData(Authentication.Login)]
		[InlineData(Authentication.CramMD5)]
		[InlineData(Authentication.Auto)]
		public void ConnectsLogsInAndCloses(Authentication authentication)
		{
			Imap imap = Client();
			imap.Session.Authentication = authentication;
			imap.Connect();
			Assert.Contains("AUTH=CRAM-MD5", imap.Capabilities);
			imap.Authenticate();
			Assert.Contains("IDLE", imap.Capabilities);
			Assert.Contains("INBOX", imap.Mailboxes.Select(m => m.FullName));
			Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
			ImapResponse[] status = imap.Invoke("STATUS INBOX (MESSAGES)");
			Assert.Equal("STATUS", status[0].Operation);
			Assert.Equal(ImapStatus.Ok, status.Last().Status);
			Assert.Equal(ImapStatus.Ok, imap.Close().Status);
			Assert.Equal(ConnectionState.Closed, imap.Connection.State);
		}

		[Fact]
		public void WrongPasswordFailsTheLogin()
		{
			Imap imap = Client();
			// From an address of its own: dovecot slows down later logins from where one failed.
			imap.Session.LocalEndPoint = new IPEndPoint("127.0.0.2", 0);
			imap.Session.Password = "wrong";
			imap.Connect();
			Assert.Throws<ProtocolException>(() => imap.Authenticate());
		}

		[Theory]
		[InlineData(Encrypt.Explicit, Dovecot.Imap)]
		[InlineData(Encrypt.Implicit, Dovecot.Imaps)]
		public void LogsInOverTls(Encrypt encrypt, int port)
		{
			Imap imap = Client(port);
			imap.Session.Security.Encrypt = encrypt;
			imap.Connect();
			imap.Authenticate();
			Assert.Equal(ConnectionState.ConnectedAndSecure, imap.Connection.State);
			Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
			imap.Close();
		}

		static Imap LoggedIn()
		{
			Imap imap = Client();
			imap.Connect();
			imap.Authenticate();
			return imap;
		}

		[Fact]
		public void IdleReportsAMessageThatArrives()
		{
			Imap imap = LoggedIn();
			Mailbox inbox = imap.Select("INBOX");
			int count = inbox.Count;
			var updates = new List<ImapUpdateEventArgs>();
			var arrived = new ManualResetEventSlim();
			imap.Update += (sender, e) => { updates.Add(e); if (e.Response.Operation == "EXISTS") arrived.Set(); };
			var idle = new Thread(() => imap.Idle());
			idle.Start();

			Imap other = LoggedIn();
			other.Mailboxes["INBOX"].Add(new MailMessage { From = "alice@example.com", To = "imap@example.com", Subject = "Arrived", Text = "x" });
			other.Close();
			Assert.True(arrived.Wait(10000));
			// The next command ends the IDLE.
			Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
			Assert.True(idle.Join(10000));
			Assert.Equal(count + 1, inbox.Count);
			Assert.Equal(count + 1, updates.First(e => e.Response.Operation == "EXISTS").Messages.Single().Id);
			imap.Close();
		}

		[Fact]
		public void CreatesRenamesSubscribesAndDeletesMailboxes()
		{
			Imap imap = LoggedIn();
			Mailbox projects = imap.Mailboxes.Add("Projects");
			Mailbox child = projects.Mailboxes.Add("Y2026");
			Assert.Equal("Projects" + imap.Delimiter + "Y2026", child.FullName);
			child.Name = "Y2027";
			Assert.Equal(ImapStatus.Ok, projects.Subscribe().Status);
			Assert.Contains("Projects", imap.List("", "*", true).Select(m => m.FullName));
			Assert.Equal(ImapStatus.Ok, projects.Unsubscribe().Status);
			Assert.DoesNotContain("Projects", imap.List("", "*", true).Select(m => m.FullName));

			imap.Mailboxes.Refresh();
			Assert.Contains("Projects" + imap.Delimiter + "Y2027", imap.GetAllMailboxes().Select(m => m.FullName));
			projects.Mailboxes.Remove(projects.Mailboxes.Single());
			imap.Mailboxes.Remove(imap.Mailboxes["Projects"]);
			imap.Mailboxes.Refresh();
			Assert.DoesNotContain("Projects", imap.GetAllMailboxes().Select(m => m.FullName));
			// Names travel in modified UTF-7 and come back decoded.
			Mailbox greetings = imap.Mailboxes.Add("Grüße & more");
			Assert.Contains("Grüße & more", imap.List().Select(m => m.FullName));
			Assert.Empty(imap.Select("Grüße & more"));
			imap.Mailboxes.Remove(greetings);
			Assert.Throws<ProtocolException>(() => imap.Select("Missing"));
			imap.Close();
		}

		[Fact]
		public void AppendsFetchesSearchesFlagsCopiesAndExpungesMessages()
		{
			Imap imap = LoggedIn();
			Mailbox work = imap.Mailboxes.Add("Work");
			Mailbox archive = imap.Mailboxes.Add("Archive");
			work.Add(new MailMessage { From = "alice@example.com", To = "imap@example.com", Subject = "One", Text = "first body" });
			work.Add(new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(Dovecot.Message1)), ImapFlags.Seen, new System.DateTime(2026, 1, 2, 3, 4, 5));

			var progress = new List<ImapProgressEventArgs>();
			imap.Progress += (sender, e) => progress.Add(e);
			Mailbox box = imap.Select("Work");
			ImapMessage[] messages = box.Get();
			Assert.Equal(new[] { "One", "First" }, messages.Select(m => m.Message.Subject));
			Assert.Equal("line one\r\n.dotted line\r\nline three\r\n", messages[1].Message.Text);
			Assert.Equal(Dovecot.Message1.Length, messages[1].Size);
			// Fetching the whole message marks it seen.
			Assert.True(messages[0].Seen && messages[1].Seen);
			Assert.True(progress.Last().Final);

			messages[0].Get(ImapMessageInfo.Envelope | ImapMessageInfo.Flags | ImapMessageInfo.Size | ImapMessageInfo.Uid);
			Assert.Equal("One", messages[0].Message.Subject);
			messages[1].Get(ImapMessageInfo.Header);
			Assert.Equal("First", messages[1].Message.Subject);
			Assert.Equal("pop@example.com", messages[1].Message.To);
			messages[0].Get(ImapMessageInfo.Structure);
			Part part = messages[0].Message.Parts.Single();
			messages[0].GetPart(part, true);
			Assert.Equal("first body", ((Textpart)part).Content.TrimEnd());

			Assert.Equal(new[] { messages[1] }, box.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "First") }));
			Assert.Empty(box.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "Nothing") }));

			Assert.Equal(ImapStatus.Ok, box.Update(new[] { messages[1] }, true, ImapFlags.Flagged).Status);
			Assert.True(messages[1].Flagged);
			Assert.Equal(new[] { messages[0] }, box.Search(new[] { new ImapSearchParameter(ImapCriterion.NotFlagged, null) }));
			Assert.Equal(ImapStatus.Ok, box.Copy(messages, archive).Status);
			Assert.Equal("Archive (MESSAGES 2)", imap.Invoke("STATUS Archive (MESSAGES)")[0].Explanation);

			messages[0].Update(true, ImapFlags.Deleted);
			box.Purge();
			Assert.Equal(new[] { "First" }, box.Select(m => m.Message.Subject));
			Assert.Equal(1, box[0].Id);
			imap.Close();
		}

		[Fact]
		public void FetchesTheStructureOfAMultipartMessageAndOnePartOfIt()
		{
			Imap imap = LoggedIn();
			Mailbox parts = imap.Mailboxes.Add("Parts");
			var sent = new MailMessage("Text body", "<p>Html body</p>", null, new List<Attachment> { new Attachment(new byte[] { 1, 2, 3, 4 }, "four.bin") });
			sent.Subject = "Parts";
			parts.Add(sent);

			Mailbox box = imap.Select("Parts");
			ImapMessage message = box.Get(0, 1, ImapMessageInfo.Structure | ImapMessageInfo.Envelope | ImapMessageInfo.Flags)[0];
			Assert.Equal("Parts", message.Message.Subject);
			Assert.False(message.Seen);
			Attachment attachment = message.Message.Attachments.Single();
			Assert.Equal("four.bin", attachment.FileName);
			message.GetPart(attachment, true);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, attachment.ContentToArray());
			Assert.False(message.Seen);
			imap.Close();
		}
	}
}
