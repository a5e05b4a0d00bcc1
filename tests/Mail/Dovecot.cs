using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// Debian's dovecot (dovecot-imapd, dovecot-pop3d) on 127.0.0.1 with a config, a passwd-file,
	/// a test certificate and mailboxes in a temp folder. Users "pop", "gone" and "imap" (password
	/// "pass") each start with the seeded messages; mail is kept as the nobody user.
	/// </summary>
	public class Dovecot : IDisposable
	{
		public const int Imap = 21143, Imaps = 21993, Pop3 = 21110, Pop3s = 21995;
		public const string Message1 = "From: alice@example.com\r\nTo: pop@example.com\r\nSubject: First\r\n\r\nline one\r\n.dotted line\r\nline three\r\n";
		public const string Message2 = "From: bob@example.com\r\nTo: pop@example.com\r\nSubject: Second\r\n\r\nhello\r\n";
		readonly string folder = Hosts.NewFolder();
		readonly Process process;

		public Dovecot()
		{
			Hosts.MakeCertificate(folder, "/CN=127.0.0.1");
			File.WriteAllText(Path.Combine(folder, "users"), "pop:{PLAIN}pass\ngone:{PLAIN}pass\nimap:{PLAIN}pass\n");
			foreach (string user in new[] { "pop", "gone", "imap" })
			{
				string inbox = Path.Combine(folder, "mail", user);
				Directory.CreateDirectory(Path.Combine(inbox, "cur"));
				Directory.CreateDirectory(Path.Combine(inbox, "tmp"));
				Directory.CreateDirectory(Path.Combine(inbox, "new"));
				File.WriteAllText(Path.Combine(inbox, "new", "1.test"), Message1);
				File.WriteAllText(Path.Combine(inbox, "new", "2.test"), Message2);
			}
			Hosts.Run(folder, "chown", "-R 65534:65534 mail");
			File.WriteAllText(Path.Combine(folder, "dovecot.conf"), string.Join("\n",
				"protocols = imap pop3",
				"listen = 127.0.0.1",
				"base_dir = " + folder + "/run",
				"state_dir = " + folder + "/state",
				"log_path = " + folder + "/log",
				"instance_name = briderix-test",
				"ssl = yes",
				"ssl_cert = <" + folder + "/cert.pem",
				"ssl_key = <" + folder + "/key.pem",
				"disable_plaintext_auth = no",
				"auth_mechanisms = plain login cram-md5 apop",
				"auth_failure_delay = 0",
				"mail_location = maildir:" + folder + "/mail/%u",
				"first_valid_uid = 1",
				"default_internal_user = dovecot",
				"default_internal_group = dovecot",
				"default_login_user = dovenull",
				"passdb {", " driver = passwd-file", " args = scheme=PLAIN username_format=%u " + folder + "/users", "}",
				"userdb {", " driver = static", " args = uid=65534 gid=65534 home=" + folder + "/mail/%u", "}",
				"service imap-login {", " inet_listener imap {", "  port = " + Imap, " }", " inet_listener imaps {", "  port = " + Imaps, "  ssl = yes", " }", "}",
				"service pop3-login {", " inet_listener pop3 {", "  port = " + Pop3, " }", " inet_listener pop3s {", "  port = " + Pop3s, "  ssl = yes", " }", "}",
				""));
			process = Hosts.Start(folder, "/usr/sbin/dovecot", "-F -c " + folder + "/dovecot.conf", Pop3);
		}

		public void Dispose()
		{
			Hosts.Stop(process);
			Directory.Delete(folder, true);
		}
	}

	[CollectionDefinition("dovecot")]
	public class DovecotCollection : ICollectionFixture<Dovecot>
	{
	}
}
