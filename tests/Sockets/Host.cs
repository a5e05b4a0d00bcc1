using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Briderix.Tests.Sockets
{
	/// <summary>
	/// A Debian host program started by a test fixture on 127.0.0.1, with its files in its own
	/// temp dir; the start waits until the program listens, Dispose kills it and removes the dir.
	/// </summary>
	sealed class Host : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "briderix-" + Guid.NewGuid().ToString("N"));
		public Process Process;
		readonly StringBuilder errors = new StringBuilder();

		public Host()
		{
			Directory.CreateDirectory(Dir);
		}

		/// <summary>Writes a file into the host's dir and returns its path.</summary>
		public string File(string name, string text)
		{
			string path = Path.Combine(Dir, name);
			System.IO.File.WriteAllText(path, text);
			return path;
		}

		/// <summary>Runs a command to its end in the host's dir (used to make certificates).</summary>
		public void Run(string file, string arguments)
		{
			var p = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardError = true });
			string err = p.StandardError.ReadToEnd();
			if (!p.WaitForExit(30000) || p.ExitCode != 0)
				throw new InvalidOperationException(file + " " + arguments + ": " + err);
		}

		/// <summary>Starts the program and waits until it accepts TCP connections on the port.</summary>
		public Host Start(string file, string arguments, int port)
		{
			var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardInput = true };
			Process = Process.Start(info);
			Process.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
			Process.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				if (Process.HasExited)
					break;
				try
				{
					using (var probe = new TcpClient())
					{
						probe.Connect("127.0.0.1", port);
						return this;
					}
				}
				catch (SocketException) { Thread.Sleep(100); }
			}
			Dispose();
			lock (errors) throw new InvalidOperationException(file + " did not start on port " + port + ": " + errors);
		}

		/// <summary>Ends a started program with SIGTERM, so it removes its own files, or else kills it.</summary>
		public static void Stop(Process process)
		{
			try
			{
				if (process == null || process.HasExited)
					return;
				Process.Start("kill", "-TERM " + process.Id).WaitForExit(5000);
				if (!process.WaitForExit(5000))
					process.Kill();
			}
			catch (InvalidOperationException) { }
		}

		public void Dispose()
		{
			Stop(Process);
			try { Directory.Delete(Dir, true); }
			catch (IOException) { }
		}
	}
}
