/*
 * Starts the SMTP test servers once for each test collection and lets tests read what they
 * received. The constructor writes a certificate, an aiosmtpd script, postfix's configuration and
 * a dnsmasq command line into a directory named after the process id. It starts each as a child
 * process and waits for their ports, and a failure part-way stops what already started. The
 * aiosmtpd handlers write each accepted transaction to a file in Dir/in, which Take parses and
 * deletes, and postfix logs the smtpd commands that PostfixCommands reads. Dispose stops the
 * processes and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Briderix.Tests.Sockets;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// Every test class in the smtp collection gets this one SmtpHosts, which xunit creates before
	/// the first test and disposes after the last.
	/// </summary>
	[CollectionDefinition("smtp")]
	public class SmtpCollection : ICollectionFixture<SmtpHosts> { }

	/// <summary>
	/// What an SMTP server received in one transaction: the envelope and the message bytes.
	/// </summary>
	public class Received
	{
		/// <summary>
		/// Keys are from, options, to, auth and tls, as the script's handle_DATA writes them; to
		/// holds every recipient joined by spaces.
		/// </summary>
		public Dictionary<string, string> Envelope = new Dictionary<string, string>();
		public string Content;
	}

	/// <summary>
	/// The SMTP hosts on 127.0.0.1: aiosmtpd (Debian's python3-aiosmtpd) plain, with STARTTLS and AUTH,
	/// and with implicit TLS and AUTH (no CRAM-MD5), each writing what it received to a file; postfix (PIPELINING,
	/// SIZE, CHUNKING, DSN) logging each command and relaying to the plain sink; dnsmasq with an MX record.
	/// </summary>
	public class SmtpHosts : IDisposable
	{
		public const int Plain = 25010, StartTls = 25011, Implicit = 25012, Sink = 25013, Postfix = 25014, Dns = 25015;
		public const string User = "alice", Password = "secret";
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "briderix-smtp-" + Process.GetCurrentProcess().Id);
		readonly List<Process> hosts = new List<Process>();

		const string Script = @"
import hmac, os, sys, ssl
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult
out = sys.argv[1]
ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.load_cert_chain(sys.argv[2], sys.argv[3])
USER, PASSWORD = b'alice', b'secret'
count = [0]

def check(server, session, envelope, mechanism, data):
    return AuthResult(success=(data.login, data.password) == (USER, PASSWORD), handled=False, auth_data=mechanism + ' ' + data.login.decode())

class Handler:
    def __init__(self, label): self.label = label
    async def handle_EHLO(self, server, session, envelope, hostname, responses):
        session.host_name = hostname
        return responses[:-1] + ['250-PIPELINING'] + responses[-1:] if hostname == 'pipelining.test' else responses
    async def handle_RCPT(self, server, session, envelope, address, options):
        if address.startswith('nobody@'): return '550 5.1.1 No such user here'
        envelope.rcpt_tos.append(address)
        # late@ is refused, yet kept, so that DATA is accepted
        return '550 5.1.1 Refused' if address.startswith('late@') else '250 OK'
    async def handle_DATA(self, server, session, envelope):
        if any(r.startswith('late@') for r in envelope.rcpt_tos): return '554 5.5.1 No valid recipients'
        count[0] += 1
        head = ['from: ' + envelope.mail_from, 'options: ' + ' '.join(envelope.mail_options),
                'to: ' + ' '.join(envelope.rcpt_tos), 'auth: %s' % session.auth_data,
                'tls: %s' % (server.transport.get_extra_info('cipher') is not None)]
        path = os.path.join(out, '%s-%04d' % (self.label, count[0]))
        with open(path + '.tmp', 'wb') as f: f.write('\n'.join(head).encode() + b'\n\n' + envelope.original_content)
        os.rename(path + '.tmp', path)
        return '250 OK'
    async def auth_CRAM__MD5(self, server, args):
        challenge = ('<%s@localhost>' % os.urandom(4).hex()).encode()
        reply = await server.challenge_auth(challenge)
        user, digest = reply.split(b' ')
        ok = user == USER and digest.decode() == hmac.new(PASSWORD, challenge, 'md5').hexdigest()
        return AuthResult(success=ok, handled=False, auth_data='CRAM-MD5 ' + user.decode())

ports = [int(p) for p in sys.argv[4:8]]
for c in [Controller(Handler(ports[0]), hostname='127.0.0.1', port=ports[0]),
          Controller(Handler(ports[1]), hostname='127.0.0.1', port=ports[1], tls_context=ctx, require_starttls=True, authenticator=check),
          Controller(Handler(ports[2]), hostname='127.0.0.1', port=ports[2], ssl_context=ctx, auth_require_tls=False, authenticator=check, auth_exclude_mechanism=['CRAM-MD5']),
          Controller(Handler(ports[3]), hostname='127.0.0.1', port=ports[3]),
          Controller(Handler('mx2'), hostname='127.0.0.2', port=ports[0])]:
    c.start()
print('ready', flush=True)
sys.stdin.read()
";

		public SmtpHosts()
		{
			try
			{
				StartHosts();
			}
			catch
			{
				// The constructor never returns an object here, so no caller could dispose it;
				// Dispose stops the processes already started and deletes the directory before the
				// exception goes on.
				Dispose();
				throw;
			}
		}

		void StartHosts()
		{
			Directory.CreateDirectory(Dir);
			string cert = Path.Combine(Dir, "cert.pem"), key = Path.Combine(Dir, "key.pem");
			Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + key + " -out " + cert);
			string script = Path.Combine(Dir, "smtphost.py");
			File.WriteAllText(script, Script);
			Directory.CreateDirectory(Path.Combine(Dir, "in"));
			Process py = Start("/usr/bin/python3", string.Join(" ", script, Path.Combine(Dir, "in"), cert, key, Plain, StartTls, Implicit, Sink));
			// The script prints ready only after every controller has started; otherwise its error
			// output explains the failure.
			if (py.StandardOutput.ReadLine() != "ready")
				throw new InvalidOperationException("aiosmtpd did not start: " + py.StandardError.ReadToEnd());

			// postfix: its own config, queue and log in Dir/postfix; it relays every message to the sink.
			string pf = Path.Combine(Dir, "postfix");
			foreach (string d in new[] { "etc", "queue", "data" })
				Directory.CreateDirectory(Path.Combine(pf, d));
			// chmod lets other users reach below Dir and pf, and chown hands the data directory to
			// the postfix user.
			Run("chmod", "755 " + Dir + " " + pf);
			Run("chown", "postfix " + Path.Combine(pf, "data"));
			File.WriteAllText(Path.Combine(pf, "etc/main.cf"), string.Join("\n",
				"compatibility_level = 3.6", "queue_directory = " + pf + "/queue", "data_directory = " + pf + "/data",
				"maillog_file_prefixes = " + pf, "maillog_file = " + pf + "/maillog", "debug_peer_list = 127.0.0.1",
				"inet_interfaces = 127.0.0.1", "inet_protocols = ipv4", "myhostname = mx.example.test", "mydestination =",
				"mynetworks = 127.0.0.0/8", "smtpd_relay_restrictions = permit_mynetworks, reject",
				"smtpd_recipient_restrictions = check_recipient_access inline:{{nobody@example.com=550 5.1.1 No such user}}",
				"relayhost = [127.0.0.1]:" + Sink, "smtp_host_lookup = native", "message_size_limit = 100000", ""));
			File.WriteAllText(Path.Combine(pf, "etc/master.cf"), string.Join("\n",
				"127.0.0.1:" + Postfix + " inet n - n - - smtpd",
				"pickup unix n - n 60 1 pickup", "cleanup unix n - n - 0 cleanup", "qmgr unix n - n 300 1 qmgr",
				"rewrite unix - - n - - trivial-rewrite", "bounce unix - - n - 0 bounce", "defer unix - - n - 0 bounce",
				"trace unix - - n - 0 bounce", "verify unix - - n - 1 verify", "proxymap unix - - n - - proxymap",
				"smtp unix - - n - - smtp", "relay unix - - n - - smtp", "error unix - - n - - error",
				"retry unix - - n - - error", "discard unix - - n - - discard", "anvil unix - - n - 1 anvil",
				"scache unix - - n - 1 scache", "postlog unix-dgram n - n - 1 postlogd", ""));
			Run("postfix", "-c " + pf + "/etc check", false);
			// -d keeps master in the foreground, so the process kept in hosts is the master
			// itself.
			Start("/usr/lib/postfix/sbin/master", "-c " + pf + "/etc -d");

			// dnsmasq: example.test has its MX at localhost, example.org at 127.0.0.2 (where a second
			// plain aiosmtpd, "mx2", listens on the same port); nothing else is answered.
			Start("dnsmasq", "--keep-in-foreground --conf-file=/dev/null --pid-file= --port=" + Dns + " --no-resolv --no-hosts" +
				" --listen-address=127.0.0.1 --bind-interfaces --mx-host=example.test,localhost,10 --mx-host=example.org,127.0.0.2,5");
			// aiosmtpd already answered ready; postfix and dnsmasq are only known to be up once
			// their ports accept connections.
			WaitForPort(Postfix);
			WaitForPort(Dns);
		}

		static void Run(string file, string args, bool check = true)
		{
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
			string error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (check && p.ExitCode != 0)
				throw new InvalidOperationException(file + " failed: " + error);
		}

		Process Start(string file, string args)
		{
			// Standard input stays redirected and open; the script waits on sys.stdin.read, so it
			// runs until its input is closed or it is stopped.
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
			hosts.Add(p);
			return p;
		}

		static void WaitForPort(int port)
		{
			// Up to 101 attempts 100 ms apart, about ten seconds; the filter lets the
			// SocketException of the last attempt escape.
			for (int i = 0; ; i++)
			{
				try
				{
					using (var c = new TcpClient("127.0.0.1", port))
						return;
				}
				catch (SocketException) when (i < 100)
				{
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// The oldest transaction the given aiosmtpd port (or "mx2") received (for the given recipients, if any)
		/// that no test has taken yet.
		/// </summary>
		public Received Take(object port, string to = null, int timeout = 20000)
		{
			string inbox = Path.Combine(Dir, "in");
			for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < timeout; Thread.Sleep(50))
			{
				// Files are named label-count with a four-digit count, so name order is arrival
				// order; .tmp files are still being written and are renamed when complete.
				foreach (string file in Directory.GetFiles(inbox, port + "-*").Where(f => !f.EndsWith(".tmp")).OrderBy(f => f))
				{
					// ISO-8859-1 maps each byte to one character, so Content keeps the message
					// bytes unchanged.
					string text = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(file));
					int split = text.IndexOf("\n\n");
					var received = new Received { Content = text.Substring(split + 2) };
					// Each header line is name, colon, space, value; the two characters after the
					// colon are skipped.
					foreach (string line in text.Substring(0, split).Split('\n'))
						received.Envelope[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 2);
					// A transaction for other recipients is left in place for a later Take; to
					// must equal the whole space-joined recipient list.
					if (to != null && received.Envelope["to"] != to)
						continue;
					File.Delete(file);
					return received;
				}
			}
			throw new TimeoutException("nothing received on port " + port);
		}

		/// <summary>
		/// The commands postfix's smtpd has logged, in order.
		/// </summary>
		public string[] PostfixCommands()
		{
			string log = Path.Combine(Dir, "postfix", "maillog");
			// Keeps smtpd lines with the received-command marker, then drops the text up to the
			// first colon and space after it, leaving the command itself.
			return File.ReadAllLines(log).Where(l => l.Contains("/smtpd[") && l.Contains("]: < ")).Select(l => l.Substring(l.IndexOf("]: < ") + 5)).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
		}

		public void Dispose()
		{
			// Each host is ended by its own process id: SIGTERM lets postfix's master end its children.
			foreach (Process p in hosts)
				Host.Stop(p);
			// Deleting can fail on files the servers left or still hold; that is ignored so that
			// Dispose does not fail.
			try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}
}
