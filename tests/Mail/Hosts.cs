using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// Runs the Debian tools the mail tests need as peers: openssl for certificates, and the
	/// servers, each in a temp folder of its own.
	/// </summary>
	static class Hosts
	{
		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "briderix-" + Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static void Run(string folder, string program, string arguments)
		{
			var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true };
			using (Process process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, program + ": " + error);
			}
		}

		/// <summary>
		/// A self-signed certificate (cert.pem) and key (key.pem) for the given subject.
		/// </summary>
		public static void MakeCertificate(string folder, string subject)
		{
			Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj " + subject + " -keyout key.pem -out cert.pem");
		}

		/// <summary>
		/// Starts a server and waits until it takes connections on the port.
		/// </summary>
		public static Process Start(string folder, string program, string arguments, int port)
		{
			var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false };
			Process process = Process.Start(start);
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (var client = new TcpClient("127.0.0.1", port))
						return process;
				}
				catch (SocketException)
				{
					Assert.False(process.HasExited, program + " exited");
					Thread.Sleep(100);
				}
			}
			throw new TimeoutException(program + " did not start");
		}

		/// <summary>
		/// Points a mail session at a test peer on 127.0.0.1 that has a self-signed certificate.
		/// </summary>
		public static void Use(Briderix.Mail.MailSession session, int port, string user = "user")
		{
			session.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", port);
			session.Username = user;
			session.Password = "pass";
			session.Security.ValidationCallback = (sender, certificate, chain, errors) => true;
		}

		public static void Stop(Process process)
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
			process.Dispose();
		}
	}
}
