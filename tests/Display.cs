using System;
using System.Diagnostics;
using Briderix.Tests.Sockets;

// Mono's Windows Forms misbehaves with windows on several threads at once: test classes run one
// after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Briderix.Tests
{
	/// <summary>
	/// A display for the Windows Forms tests: the one in DISPLAY when set, otherwise an Xvfb
	/// started once on the first free display number from :93 that lives as long as the process
	/// (Windows Forms keeps its connection to the display for the rest of the process).
	/// </summary>
	public class Display
	{
		static Process xvfb;

		public Display()
		{
			lock (typeof(Display))
				Start();
		}

		static void Start()
		{
			if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
				return;
			for (int n = 93; n < 120 && xvfb == null; n++)
			{
				// Xvfb writes the display number to stdout once it accepts clients, and exits at
				// once when the display is taken.
				// A shell watches this process and ends Xvfb with it.
				string script = "Xvfb :" + n + " -displayfd 1 -nolisten tcp -screen 0 800x600x24 & x=$!; while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null && kill -0 $x 2>/dev/null; do sleep 1; done; kill $x 2>/dev/null";
				var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + script + "'") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
				p.ErrorDataReceived += (s, e) => { };
				p.BeginErrorReadLine();
				var ready = p.StandardOutput.ReadLineAsync();
				if (ready.Wait(10000) && ready.Result == n.ToString())
				{
					xvfb = p;
					Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
				}
				else
					Host.Stop(p);
			}
		}
	}
}
