using System;
using System.IO;
using Briderix.Tests.Sockets;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// Debian's dovecot-pop3d on 127.0.0.1 with its own configuration in a temp dir: a passwd-file
	/// with users alice and bob (password "secret"), each with a maildir of three messages, STLS on
	/// one port and implicit TLS on the next, with a certificate made by openssl.
	/// </summary>
	public sealed class PopServer : IDisposable
	{
		public const int Port = 26010, SecurePort = 26011;
		public static readonly string[] Uids = { "1.msg", "2.msg", "3.msg" };
		readonly Host host = new Host();
		string Dir { get { return host.Dir; } }

		/// <summary>The second message's lines start with dots, which POP3 sends dot-stuffed; the
		/// third is a multipart with an attachment.</summary>
		public static string Seed(int n)
		{
			return "From: sender@example.com\r\nTo: alice@example.com\r\nSubject: Message " + n + "\r\n" +
				"Message-ID: <" + n + "@example.com>\r\n" + (n == 3 ? "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b\"\r\n\r\n" +
					"--b\r\nContent-Type: text/plain\r\n\r\nBody of message 3\r\n--b\r\n" +
					"Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"a.bin\"\r\n" +
					"Content-Transfer-Encoding: base64\r\n\r\nAAECAw==\r\n--b--\r\n" : "\r\n") +
				(n == 1 ? "Body of message 1\r\nsecond line\r\n" : n == 2 ? ".dotted line\r\n..two dots\r\n.\r\nlast\r\n" : "");
		}

		public PopServer()
		{
			host.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout key.pem -out cert.pem");
			File.WriteAllText(Path.Combine(Dir, "passwd"), "alice:{PLAIN}secret\nbob:{PLAIN}secret\n");
			foreach (string user in new[] { "alice", "bob" })
			{
				string maildir = Path.Combine(Dir, "home", user, "Maildir");
				Directory.CreateDirectory(Path.Combine(maildir, "new"));
				Directory.CreateDirectory(Path.Combine(maildir, "tmp"));
				Directory.CreateDirectory(Path.Combine(maildir, "cur"));
				for (int n = 1; n <= 3; n++)
					File.WriteAllText(Path.Combine(maildir, "cur", n + ".msg:2,"), Seed(n));
			}
			// Mail processes may not run as root: the mailboxes belong to Debian's "mail" user.
			host.Run("chown", "-R mail:mail home");
			File.WriteAllText(Path.Combine(Dir, "dovecot.conf"), $@"
base_dir = {Dir}/run
state_dir = {Dir}/state
log_path = {Dir}/log
protocols = pop3
listen = 127.0.0.1
default_internal_user = dovecot
default_login_user = dovenull
ssl = yes
ssl_cert = <{Dir}/cert.pem
ssl_key = <{Dir}/key.pem
ssl_min_protocol = TLSv1.2
auth_mechanisms = plain login cram-md5 apop
auth_failure_delay = 0
disable_plaintext_auth = no
first_valid_uid = 1
mail_location = maildir:~/Maildir
pop3_uidl_format = %f
passdb {{
  driver = passwd-file
  args = {Dir}/passwd
}}
userdb {{
  driver = static
  args = uid=mail gid=mail home={Dir}/home/%u
}}
service pop3-login {{
  inet_listener pop3 {{
    port = {Port}
  }}
  inet_listener pop3s {{
    port = {SecurePort}
    ssl = yes
  }}
}}
service anvil {{
  chroot =
}}
");
			host.Start("dovecot", "-F -c " + Dir + "/dovecot.conf", SecurePort);
		}

		public void Dispose()
		{
			host.Dispose();
		}
	}
}
