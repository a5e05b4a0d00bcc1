/*
 * Drives the Pop component against the dovecot POP3 fixture shared by the class: sign-in with each
 * mechanism, listing, retrieval with dot-unstuffing and progress, TOP, deletion, explicit and
 * implicit TLS, and failures that must reach the caller. SignIn sets up the session, connects and
 * authenticates, returning a component ready to read messages. Only the deletion test uses the
 * user bob, whose mailbox it changes for good; the others read alice's three messages, which stay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	public class PopTests : IClassFixture<PopServer>
	{
		readonly PopServer server;

		public PopTests(PopServer server)
		{
			this.server = server;
		}

		Pop SignIn(string user, Authentication authentication = Authentication.Auto, Encrypt encrypt = Encrypt.None)
		{
			var pop = new Pop();
			// Implicit TLS needs the port that starts TLS at once; Explicit and None both use the
			// plain port, where TLS, if asked for, follows STLS.
			pop.Session.RemoteEndPoint = new IPEndPoint("127.0.0.1", encrypt == Encrypt.Implicit ? PopServer.SecurePort : PopServer.Port);
			pop.Session.Username = user;
			pop.Session.Password = "secret";
			pop.Session.Authentication = authentication;
			pop.Session.Security.Encrypt = encrypt;
			pop.Session.Security.Protocols = SslProtocols.Tls12;
			// The fixture's certificate is self-signed, so every certificate is accepted.
			pop.Session.Security.ValidationCallback = (sender, certificate, chain, errors) => true;
			pop.Connect();
			pop.Authenticate(true, true);
			return pop;
		}

		[Theory]
		[InlineData(Authentication.Auto)]
		[InlineData(Authentication.ClearText)]
		[InlineData(Authentication.Plain)]
		[InlineData(Authentication.Login)]
		[InlineData(Authentication.CramMD5)]
		[InlineData(Authentication.Apop)]
		public void SignsInWithEachMechanismAndListsSizesAndUids(Authentication authentication)
		{
			using (Pop pop = SignIn("alice", authentication))
			{
				Assert.Contains("UIDL", pop.Capabilities);
				// The fixture lists each message by its maildir file name, so the file 1.msg:2,
				// lists as 1.msg; sizes equal the seed lengths because each seed is ASCII with
				// CRLF line ends already.
				Assert.Equal(PopServer.Uids, pop.Messages.Select(m => m.Uid));
				Assert.Equal(new long[] { PopServer.Seed(1).Length, PopServer.Seed(2).Length, PopServer.Seed(3).Length }, pop.Messages.Select(m => m.Size));
				Assert.Equal(pop.Messages.Sum(m => m.Size), pop.Messages.Size);
				pop.Close();
			}
		}

		[Fact]
		public void RetrievesWholeMessageAndTopUnstuffedWithProgress()
		{
			using (Pop pop = SignIn("alice"))
			{
				// Small reads split the terminator and the stuffed dots across blocks.
				pop.Session.BlockSize = 3;
				var progress = new List<PopProgressEventArgs>();
				pop.Progress += (sender, e) => progress.Add(e);
				PopMessage message = pop.Messages[1];
				message.Get();
				Assert.Equal("Message 2", message.Message.Subject);
				// The seed's leading dots, doubled dots and lone dot line come back exactly as
				// written, so stuffing is removed and the inner dot line is not taken as the end
				// of the message.
				Assert.Equal(".dotted line\r\n..two dots\r\n.\r\nlast\r\n", message.Message.Text);
				Assert.Equal(PopMessageInfo.Message, message.Info);
				// Progress starts at position 0 and its final event reports the full message size.
				Assert.Equal(0, progress.First().Position);
				Assert.True(progress.Last().Final);
				Assert.Equal(message.Size, progress.Last().Position);

				var raw = new MemoryStream();
				message.Get(raw);
				Assert.Equal(PopServer.Seed(2), System.Text.Encoding.ASCII.GetString(raw.ToArray()));

				PopMessage top = pop.Messages[0];
				// With one body line requested, only the first body line of message 1 comes back
				// and Info is BodyLines rather than Message.
				top.Get(1);
				Assert.Equal(PopMessageInfo.BodyLines, top.Info);
				Assert.Equal("Message 1", top.Message.Subject);
				Assert.Equal("Body of message 1\r\n", top.Message.Text);

				PopMessage multipart = pop.Messages[2];
				multipart.Get();
				Assert.Equal("Body of message 3", multipart.Message.Text.TrimEnd());
				Assert.Equal(new byte[] { 0, 1, 2, 3 }, multipart.Message.Attachments.Single().ContentToArray());
				pop.Close();
			}
		}

		[Fact]
		public void DeletedMessagesAreGoneWhenTheComponentSignsInAgain()
		{
			using (Pop pop = SignIn("bob"))
			{
				// Marks 1.msg and 3.msg; the deletion shows only after Close and a fresh sign-in
				// on the same component, when 2.msg alone remains.
				pop.Messages[0].Deleted = true;
				pop.Messages[2].Deleted = true;
				pop.Close();
				// The same component signs in again, as a program on a timer would.
				pop.Connect();
				pop.Authenticate(true, true);
				Assert.Equal(new[] { "2.msg" }, pop.Messages.Select(m => m.Uid));
				pop.Close();
			}
		}

		[Theory]
		[InlineData(Encrypt.Explicit)]
		[InlineData(Encrypt.Implicit)]
		public void SignsInOverTls(Encrypt encrypt)
		{
			using (Pop pop = SignIn("alice", Authentication.Auto, encrypt))
			{
				Assert.Equal(ConnectionState.ConnectedAndSecure, pop.Connection.State);
				Assert.Equal(3, pop.Messages.Count);
				pop.Close();
			}
		}

		[Fact]
		public void RejectedCertificateAfterStlsClosesTheConnection()
		{
			using (var pop = new Pop())
			{
				pop.Session.RemoteEndPoint = new IPEndPoint("127.0.0.1", PopServer.Port);
				pop.Session.Security.Encrypt = Encrypt.Explicit;
				pop.Session.Security.Protocols = SslProtocols.Tls12;
				pop.Session.Security.ValidationCallback = (sender, certificate, chain, errors) => false;
				pop.Connect();
				// The callback refuses the certificate met after STLS, so Authenticate throws and
				// the connection must end closed.
				Assert.Throws<AuthenticationException>(() => pop.Authenticate(true, true));
				Assert.Equal(ConnectionState.Closed, pop.Connection.State);
			}
		}

		[Fact]
		public void WrongPasswordReachesTheCaller()
		{
			using (var pop = new Pop())
			{
				// dovecot delays further logins from an address that failed one, so this one comes
				// from another loopback address.
				pop.Session.LocalEndPoint = new IPEndPoint("127.0.0.2", 0);
				pop.Session.RemoteEndPoint = new IPEndPoint("127.0.0.1", PopServer.Port);
				pop.Session.Username = "alice";
				pop.Session.Password = "wrong";
				pop.Connect();
				var ex = Assert.Throws<ProtocolException>(() => pop.Authenticate(true, true));
				// The server's reply text ends the exception message, so the caller sees why the
				// login failed.
				Assert.EndsWith("-ERR [AUTH] Authentication failed.", ex.Message);
				pop.Close();
			}
		}
	}
}
