using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Tests.Sockets;

// Mono's Windows Forms misbehaves with windows on several threads at once: test classes run one
// after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Briderix.Tests
{
	/// <summary>
	/// A display for the Windows Forms tests: the one in DISPLAY when set, otherwise an Xvfb
	/// started once on the first free display number from :93 that lives as long as the process
	/// (Windows Forms keeps its connection to the display for the rest of the process). Under Mono,
	/// Windows Forms stays with the first thread that uses it (later threads get no await
	/// continuations): windows are made on one UI thread for the whole run, through Post and Run.
	/// </summary>
	public class Display
	{
		static Process xvfb;
		static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
		static Thread ui;

		/// <summary>Queues the action on the UI thread; the task ends with it.</summary>
		public static Task Post(Action action)
		{
			lock (work)
				if (ui == null)
				{
					ui = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
					ui.SetApartmentState(ApartmentState.STA);
					ui.Start();
				}
			var done = new TaskCompletionSource<bool>();
			work.Add(() => { try { action(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
			return done.Task;
		}

		/// <summary>Runs the action on the UI thread and rethrows what it threw.</summary>
		public void Run(Action action)
		{
			try
			{
				if (!Post(action).Wait(120000))
					throw new TimeoutException("the UI thread did not finish");
			}
			catch (AggregateException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}
		}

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
