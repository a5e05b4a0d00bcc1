using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Briderix.Mail;
using Briderix.Tests.Sockets;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// Debian's dovecot-imapd on 127.0.0.1 (ports from 26500), with its own configuration, a
	/// passwd-file, maildirs and a test certificate in a temporary directory. The tests that change
	/// mailboxes log in as users of their own, so their mailboxes do not meet.
	/// </summary>
	public sealed class ImapDovecot : IDisposable
	{
		public const string Password = "secret", AccentPassword = "s\u00e9cret";
		public static readonly string[] Users = { "session", "boxes", "messages", "store" };

		public readonly string Dir;
		public readonly int Port, TlsPort;
		readonly Host host = new Host();

		public ImapDovecot()
		{
			Dir = host.Dir;
			host.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout " + Dir + "/key.pem -out " + Dir + "/cert.pem");
			string passwd = "";
			foreach (string user in Users)
			{
				passwd += user + ":{PLAIN}" + Password + ":65534:65534::" + Dir + "/home/" + user + "::\n";
				Seed(user);
			}
			// A password outside ASCII, in UTF-8, for the session user's mail.
			passwd += "accent:{PLAIN}" + AccentPassword + ":65534:65534::" + Dir + "/home/session::\n";
			File.WriteAllText(Dir + "/passwd", passwd);
			host.Run("chown", "-R 65534:65534 " + Dir + "/home");
			Port = FreePort(26500);
			TlsPort = FreePort(Port + 1);
			// Dovecot runs as root here; its helpers drop to the system users dovecot/dovenull that
			// the Debian package creates, the mail processes to nobody (uid 65534).
			File.WriteAllText(Dir + "/dovecot.conf", string.Join("\n",
				"base_dir = " + Dir + "/run", "state_dir = " + Dir + "/state", "log_path = " + Dir + "/dovecot.log",
				"listen = 127.0.0.1", "protocols = imap", "default_internal_user = dovecot", "default_login_user = dovenull",
				"ssl = yes", "ssl_cert = <" + Dir + "/cert.pem", "ssl_key = <" + Dir + "/key.pem",
				"disable_plaintext_auth = no", "auth_mechanisms = plain login cram-md5", "first_valid_uid = 1",
				"mail_location = maildir:~/Maildir", "mailbox_idle_check_interval = 1 secs",
				"passdb {", "driver = passwd-file", "args = " + Dir + "/passwd", "}",
				"userdb {", "driver = passwd-file", "args = " + Dir + "/passwd", "}",
				"namespace inbox {", "inbox = yes", "separator = /", "}",
				"service imap-login {", "inet_listener imap {", "port = " + Port, "}",
				"inet_listener imaps {", "port = " + TlsPort, "ssl = yes", "}", "}", ""));
			host.Start("dovecot", "-F -c " + Dir + "/dovecot.conf", Port);
			// The first login waits for the auth process; one probe gets it running.
			using (var probe = new TcpClient("127.0.0.1", Port))
				new StreamReader(probe.GetStream()).ReadLine();
		}

		/// <summary>
		/// INBOX with three messages (plain text; multipart with an attachment; flagged and seen, with
		/// an encoded subject, a sender's name and Cc), and the mailboxes Archive, Archive/2024 and Sent.
		/// </summary>
		void Seed(string user)
		{
			string maildir = Dir + "/home/" + user + "/Maildir";
			foreach (string box in new[] { "", "/.Archive", "/.Archive.2024", "/.Sent" })
				foreach (string sub in new[] { "cur", "new", "tmp" })
					Directory.CreateDirectory(maildir + box + "/" + sub);
			File.WriteAllText(maildir + "/cur/1000000001.M1P1.test:2,", Message("First", "alice@example.com",
				"Content-Type: text/plain; charset=us-ascii\r\n\r\nHello Bob,\r\nthe first message.\r\n"));
			File.WriteAllText(maildir + "/cur/1000000002.M2P1.test:2,", Message("Second", "carol@example.com",
				"Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\n" +
				"See the attachment.\r\n--b1\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\n" +
				"Content-Disposition: attachment; filename=\"data.bin\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
				"AAECAwQFBgcICQ==\r\n--b1--\r\n"));
			File.WriteAllText(maildir + "/cur/1000000003.M3P1.test:2,FS", Message("=?utf-8?B?R3LDvMOfZQ==?= \"Third\"",
				"\"Alice Example\" <alice@example.com>\r\nCc: dave@example.com", "\r\nThird body.\r\n", "Third"));
		}

		internal static string Message(string subject, string from, string body, string id = null)
		{
			return "From: " + from + "\r\nTo: bob@example.com\r\nSubject: " + subject +
				"\r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\nMessage-ID: <" + (id ?? subject) + "@example.com>\r\nMIME-Version: 1.0\r\n" + body;
		}

		/// <summary>
		/// A client for the user, on the plain or the TLS port; TLS 1.2 and the test certificate accepted.
		/// </summary>
		public Imap Client(string user, Encrypt encrypt = Encrypt.None, Authentication authentication = Authentication.Auto)
		{
			var imap = new Imap();
			imap.Session.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", encrypt == Encrypt.Implicit ? TlsPort : Port);
			imap.Session.Username = user;
			imap.Session.Password = Password;
			imap.Session.Authentication = authentication;
			imap.Session.Security.Encrypt = encrypt;
			imap.Session.Security.Protocols = SslProtocols.Tls12;
			imap.Session.Security.ValidationCallback = (sender, certificate, chain, errors) => true;
			imap.Connection.SocketOption.ReceiveTimeout = 20000;
			return imap;
		}

		public void Dispose()
		{
			host.Dispose();
		}

		static int FreePort(int from)
		{
			for (int port = from; port < 27000; port++)
			{
				try
				{
					var listener = new TcpListener(IPAddress.Loopback, port);
					listener.Start();
					listener.Stop();
					return port;
				}
				catch (SocketException)
				{
				}
			}
			throw new InvalidOperationException("no free port in 26500-26999");
		}
	}

	[CollectionDefinition("ImapDovecot")]
	public class ImapDovecotCollection : ICollectionFixture<ImapDovecot>
	{
	}
}
