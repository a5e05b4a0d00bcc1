using System.Collections.Generic;
using System.Linq;
using Briderix.Mail;
using Briderix.Sockets;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Mail
{
	[Collection("dovecot")]
	public class PopTests
	{
		static Pop Client(string user = "pop", int port = Dovecot.Pop3)
		{
			var pop = new Pop();
			Hosts.Use(pop.Session, port, user);
			return pop;
		}

		[Theory]
		[InlineData(Authentication.ClearText)]
		[InlineData(Authentication.Plain)]
		[InlineData(Authentication.Login)]
		[InlineData(Authentication.CramMD5)]
		[InlineData(Authentication.Apop)]
		[InlineData(Authentication.Auto)]
		public void LogsInAndListsMessagesWithSizesAndUids(Authentication authentication)
		{
			Pop pop = Client();
			pop.Session.Authentication = authentication;
			pop.Connect();
			pop.Authenticate(true, true);
			Assert.Equal(2, pop.Messages.Count);
			Assert.Equal(Dovecot.Message1.Length, pop.Messages[0].Size);
			Assert.Equal(Dovecot.Message1.Length + Dovecot.Message2.Length, pop.Messages.Size);
			Assert.NotEqual("", pop.Messages[1].Uid);
			pop.Close();
			Assert.Equal(ConnectionState.Closed, pop.Connection.State);
		}

		[Fact]
		public void WrongPasswordFailsTheLogin()
		{
			Pop pop = Client();
			// From an address of its own: dovecot slows down later logins from where one failed.
			pop.Session.LocalEndPoint = new IPEndPoint("127.0.0.2", 0);
			pop.Session.Password = "wrong";
			pop.Connect();
			var error = Assert.Throws<ProtocolException>(() => pop.Authenticate(false, false));
			Assert.EndsWith("-ERR [AUTH] Authentication failed.", error.Message);
			pop.Close();
		}

		[Fact]
		public void GetsWholeMessageAndTopLinesUndoingDotStuffing()
		{
			var progress = new List<PopProgressEventArgs>();
			Pop pop = Client();
			pop.Progress += (sender, e) => progress.Add(e);
			pop.Connect();
			pop.Authenticate(true, false);

			PopMessage first = pop.Messages[0];
			first.Get();
			Assert.Equal("First", first.Message.Subject);
			Assert.Equal("line one\r\n.dotted line\r\nline three\r\n", first.Message.Text);
			Assert.Equal(PopMessageInfo.Message, first.Info);
			Assert.True(progress.Last().Final);
			Assert.Equal(first.Size, progress.Last().Position);

			PopMessage top = pop.Messages[0];
			top.Get(1);
			Assert.Equal(PopMessageInfo.BodyLines, top.Info);
			Assert.Equal("line one\r\n", top.Message.Text);
			pop.Close();
		}

		[Fact]
		public void DeletedMessagesAreGoneInTheNextSession()
		{
			Pop pop = Client("gone");
			pop.Connect();
			pop.Authenticate(false, false);
			pop.Messages[0].Deleted = true;
			pop.Close();

			pop.Connect();
			pop.Authenticate(false, false);
			Assert.Single(pop.Messages);
			pop.Messages[0].Get();
			Assert.Equal("Second", pop.Messages[0].Message.Subject);
			pop.Close();
		}

		[Theory]
		[InlineData(Encrypt.Explicit, Dovecot.Pop3)]
		[InlineData(Encrypt.Implicit, Dovecot.Pop3s)]
		public void LogsInOverTls(Encrypt encrypt, int port)
		{
			Pop pop = Client(port: port);
			pop.Session.Security.Encrypt = encrypt;
			pop.Connect();
			pop.Authenticate(false, false);
			Assert.Equal(ConnectionState.ConnectedAndSecure, pop.Connection.State);
			Assert.Equal(2, pop.Messages.Count);
			pop.Close();
		}
	}
}
