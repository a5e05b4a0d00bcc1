/*
 * Tests check connecting and logging in with each mechanism over plain text, STARTTLS and implicit
 * TLS. They also check the Update events that IDLE and later commands raise when another client
 * changes the INBOX, raw commands, and NO and BAD replies turning into ProtocolException. They log
 * in as session, or as accent, whose mail home is session's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Mail
{
	[Collection("ImapDovecot")]
	public class ImapSessionTests
	{
		readonly ImapDovecot dovecot;

		public ImapSessionTests(ImapDovecot dovecot)
		{
			this.dovecot = dovecot;
		}

		[Fact]
		public void LogsInWithEachMechanismOverPlainStartTlsAndImplicitTls()
		{
			// Four mechanisms over plain text, Auto after STARTTLS, and PLAIN on the implicit-TLS
			// port, which Client picks for Encrypt.Implicit.
			var runs = new[]
			{
				(Encrypt.None, Authentication.ClearText), (Encrypt.None, Authentication.Login), (Encrypt.None, Authentication.Plain),
				(Encrypt.None, Authentication.CramMD5), (Encrypt.Explicit, Authentication.Auto), (Encrypt.Implicit, Authentication.Plain),
			};
			foreach (var (encrypt, authentication) in runs)
			{
				var imap = dovecot.Client("session", encrypt, authentication);
				imap.Session.PopulateMailboxTree = false;
				imap.Connect();
				Assert.StartsWith("* OK", imap.ServerGreeting);
				// dovecot.conf offers cram-md5, so the capability shows before login.
				Assert.Contains("AUTH=CRAM-MD5", imap.Capabilities);
				imap.Authenticate();
				// After login dovecot lists more capabilities (dovecot 2.3 offers no UTF8=ACCEPT to ENABLE).
				Assert.Contains("NAMESPACE", imap.Capabilities);
				Assert.Equal(encrypt == Encrypt.None ? ConnectionState.Connected : ConnectionState.ConnectedAndSecure, imap.Connection.State);
				Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
				Assert.Equal(ImapStatus.Ok, imap.Close().Status);
				Assert.Equal(ConnectionState.Closed, imap.Connection.State);
			}

			// A password outside ASCII goes as a literal, counted in bytes of the client's encoding.
			var utf8 = dovecot.Client("accent", Encrypt.None, Authentication.ClearText);
			// é is two bytes in UTF-8, so the six-character password goes as a literal of seven
			// bytes, matching the UTF-8 passwd file the fixture wrote.
			utf8.Session.Password = ImapDovecot.AccentPassword;
			utf8.Session.PopulateMailboxTree = false;
			utf8.Encoding = System.Text.Encoding.UTF8;
			utf8.Connect();
			utf8.Authenticate();
			Assert.Equal(ImapStatus.Ok, utf8.Noop().Status);
			utf8.Close();
		}

		[Fact]
		public void IdleRaisesUpdateWhenAMessageArrivesAndInvokeSendsARawCommand()
		{
			var imap = Login();
			Mailbox inbox = imap.Select("INBOX");
			int count = inbox.Count;
			Assert.True(count >= 3);
			var arrived = new ManualResetEventSlim();
			ImapUpdateEventArgs update = null;
			imap.Update += (sender, e) => { if (e.Response.Operation == "EXISTS") { update = e; arrived.Set(); } };
			var idle = Task.Run(() => imap.Idle());
			// The append below must happen while IDLE is pending, so that the EXISTS arrives
			// during IDLE; SpinUntil gives up silently after five seconds.
			SpinWait.SpinUntil(() => imap.PendingCommand is IdleCommand, 5000);

			var other = Login();
			other.Mailboxes["INBOX"].Add(new MailMessage { From = "bob@example.com", To = "alice@example.com", Subject = "Arrived", Text = "While idling" });
			other.Close();

			// dovecot.conf checks idle mailboxes every second, well inside this wait.
			Assert.True(arrived.Wait(15000));
			Assert.Equal(count + 1, update.Messages.Single().Id);
			// The next command ends the IDLE with DONE, then runs.
			Assert.Equal(ImapStatus.Ok, imap.Noop().Status);
			Assert.True(idle.Wait(5000));
			Assert.Equal(ImapStatus.Ok, idle.Result.Status);
			Assert.Equal(count + 1, inbox.Count);

			// Flags set and a message expunged by another client reach Update at the next command.
			other = Login();
			Mailbox box = other.Select("INBOX");
			box.Update(new[] { box[0] }, true, ImapFlags.Flagged);
			// Index count is the message appended above, so the expunge leaves the seeded messages
			// and the count as before.
			box[count].Update(true, ImapFlags.Deleted);
			box.Purge();
			other.Close();
			var updates = new List<ImapUpdateEventArgs>();
			// The first handler stays attached but acts only on EXISTS; this one collects every
			// update the Noop brings.
			imap.Update += (sender, e) => updates.Add(e);
			imap.Noop();
			Assert.True(inbox[0].Flagged);
			Assert.Contains(updates, e => e.Response.Operation == "FETCH" && e.Messages.Single() == inbox[0]);
			Assert.Contains(updates, e => e.Response.Operation == "EXPUNGE" && e.Messages.Single().Id == 0);
			Assert.Equal(count, inbox.Count);

			// Invoke returns every response: the untagged STATUS first and the tagged OK, with the
			// client's tag, last.
			ImapResponse[] responses = imap.Invoke("STATUS INBOX (MESSAGES)");
			Assert.Equal("STATUS", responses[0].Operation);
			Assert.Contains("MESSAGES " + count, responses[0].Explanation);
			Assert.Equal(ImapStatus.Ok, responses.Last().Status);
			Assert.StartsWith("A", responses.Last().Tag);
			imap.Close();
		}

		[Fact]
		public void NoAndBadResponsesReachTheCallerAsProtocolExceptions()
		{
			var imap = dovecot.Client("session");
			imap.Session.Password = "wrong";
			imap.Connect();
			Assert.Contains("Authentication failed", Assert.Throws<ProtocolException>(() => imap.Authenticate()).Message);
			imap.Close();
			// Also where the server first asks for a literal.
			imap = dovecot.Client("accent", Encrypt.None, Authentication.ClearText);
			// A non-ASCII password in UTF-8 is sent as a literal, so the failure comes after the
			// server's continuation request.
			imap.Session.Password = "wr\u00f6ng";
			imap.Encoding = System.Text.Encoding.UTF8;
			imap.Connect();
			Assert.Contains("Authentication failed", Assert.Throws<ProtocolException>(() => imap.Authenticate()).Message);
			imap.Close();

			imap = Login();
			Assert.Contains(" BAD ", Assert.Throws<ProtocolException>(() => imap.Invoke("BOGUS")).Message);
			Assert.Contains(" NO ", Assert.Throws<ProtocolException>(() => imap.Select("Missing")).Message);
			// INBOX exists already, so creating it is refused.
			Assert.Throws<ProtocolException>(() => imap.Mailboxes.Add("INBOX"));
			imap.Close();
		}

		Imap Login()
		{
			var imap = dovecot.Client("session");
			imap.Connect();
			imap.Authenticate();
			return imap;
		}
	}
}
