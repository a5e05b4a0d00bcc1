/*
 * Checks that a Tcp whose Pty is a WinForms TextBox shows the text it receives and sends the keys
 * typed into the box, against an in-process Server on loopback. The form runs its own message loop
 * inside the action handed to Display.Post. The test thread waits for Shown and then reaches
 * controls only through On, which marshals each call with Control.Invoke. X11 calls give the
 * window focus so that SendKeys reaches it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Briderix.Sockets;
using Briderix.Tests;
using Xunit;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Tests.Sockets
{
	public class PtyTests : IClassFixture<Display>
	{
		/// <summary>Runs the action on the form's UI thread and returns its result.</summary>
		static T On<T>(Control control, Func<T> action)
		{
			return (T)control.Invoke(action);
		}

		[System.Runtime.InteropServices.DllImport("libX11")]
		static extern IntPtr XOpenDisplay(IntPtr name);
		[System.Runtime.InteropServices.DllImport("libX11")]
		static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
		[System.Runtime.InteropServices.DllImport("libX11")]
		static extern int XCloseDisplay(IntPtr display);

		/// <summary>Gives the window the keyboard focus, as a window manager would.</summary>
		static void FocusWindow(IntPtr window)
		{
			// A null name makes Xlib open the display named by the DISPLAY environment variable.
			IntPtr display = XOpenDisplay(IntPtr.Zero);
			XSetInputFocus(display, window, 2, IntPtr.Zero);
			XCloseDisplay(display);
		}

		static void WaitFor(Func<bool> condition)
		{
			// Polls about 10 seconds (100 × 100 ms), then asserts once more, so a timeout fails
			// the test instead of passing silently.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		[Fact]
		public void TextBoxShowsReceivedTextAndSendsTypedKeys()
		{
			// An in-process line server: a greeting, then each line is answered.
			var server = new Server();
			string received = null;
			server.Start((client, state) =>
			{
				client.Write("welcome\r\n");
				// Set on the server's thread; the test thread sees it through the WaitFor polling
				// below.
				received = client.ReadToDelimiter("\r\n").ToString();
				client.Write("you typed " + received);
			}, new System.Net.IPEndPoint(IPAddress.Loopback, 0), null);

			Form form = null;
			TextBox box = null;
			var shown = new ManualResetEventSlim();
			Exception failed = null;
			Task ui = Display.Post(() =>
			{
				try
				{
					form = new Form();
					box = new TextBox();
					form.Controls.Add(box);
					form.Shown += (s, e) => shown.Set();
					Application.Run(form);
				}
				catch (Exception ex) { failed = ex; shown.Set(); }
			});
			try
			{
				Assert.True(shown.Wait(20000));
				// Any exception while building or running the form is stored in failed and also
				// sets shown, so the wait cannot hang on it.
				Assert.Null(failed);
				var tcp = new Tcp { LocalEcho = true, CRLF = true };
				On(box, () => tcp.Pty = box);
				Assert.True(box.Multiline);
				tcp.Connect(new TcpSession(new IPEndPoint("127.0.0.1", ((System.Net.IPEndPoint)server.Socket.LocalEndPoint).Port)));
				WaitFor(() => On(box, () => box.Text) == "welcome\r\n");

				// Without a window manager the test gives the form the focus, then types.
				FocusWindow(On(form, () => form.Handle));
				WaitFor(() => Form.ActiveForm == form);
				// Returns 0 only because On needs a Func<T>.
				On(box, () => { box.Focus(); SendKeys.SendWait("hi{ENTER}"); return 0; });
				WaitFor(() => received != null);
				// With CRLF set, Enter arrives at the server as "\r\n" after the typed "hi".
				Assert.Equal("hi\r\n", received);
				WaitFor(() => On(box, () => box.Text).EndsWith("you typed hi\r\n"));
				// LocalEcho puts the typed "hi" into the box right after the greeting.
				Assert.StartsWith("welcome\r\nhi", On(box, () => box.Text));
				tcp.Close();
			}
			finally
			{
				server.Abort();
				if (form != null)
					form.BeginInvoke(new Action(form.Close));
				ui.Wait(10000);
			}
		}
	}
}
