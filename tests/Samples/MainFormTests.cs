using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Briderix.Snmp.Samples;
using Briderix.Snmp.Samples.Properties;
using Xunit;

namespace Briderix.Tests.Samples
{
	/// <summary>
	/// The program's windows on the tests' display; its settings (and the user's certificate store) go to a
	/// temp dir (XDG_DATA_HOME, XDG_CONFIG_HOME), set before they are first read.
	/// </summary>
	public sealed class ProgramFixture : Briderix.Tests.Display, IDisposable
	{
		readonly string settingsDir = Path.Combine(Path.GetTempPath(), "briderix-samples-" + Guid.NewGuid().ToString("N"));

		public ProgramFixture()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", settingsDir);
			// Mono's certificate store of the user, where a test puts a client certificate.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settingsDir);
		}

		public void Dispose()
		{
			if (Directory.Exists(settingsDir)) Directory.Delete(settingsDir, true);
		}
	}

	public partial class MainFormTests : IClassFixture<ProgramFixture>
	{
		readonly ProgramFixture display;

		public MainFormTests(ProgramFixture display)
		{
			this.display = display;
		}

		/// <summary>
		/// Answers each modal window that opens and keeps what it said: the answer given for its type fills it in
		/// and presses its button (opening more dialogs, answered the same way), others are closed as a user would.
		/// </summary>
		static System.Windows.Forms.Timer AnswerDialogs(List<string> said, Dictionary<string, Action<Form>> answers = null)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 };
			HashSet<Form> seen = new HashSet<Form>();
			timer.Tick += (s, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToArray())
				{
					said.Add(form.Text + ": " + string.Join(" ", form.Controls.OfType<TextBox>().Select(t => t.Text)));
					Action<Form> answer = null;
					// Answered from the message queue, so that this timer goes on answering the dialogs the answer opens.
					if (answers != null && answers.TryGetValue(form.GetType().Name, out answer)) form.BeginInvoke(new Action(() =>
						{
							try { answer(form); }
							catch (Exception ex) { said.Add(form.Text + " failed: " + ex); form.Close(); }
						}));
					else form.Close();
				}
			};
			timer.Start();
			return timer;
		}

		static Process Snmp(string tool, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo("/usr/bin/" + tool, "-On -t 1 -r 2 " + arguments) { UseShellExecute = false, RedirectStandardError = true };
			info.EnvironmentVariables["MIBS"] = "";
			return Process.Start(info);
		}

		static void PumpUntil(Func<bool> done)
		{
			for (int i = 0; i < 400 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		[Fact]
		public void MainWindowStartsTheTrialAndListenerAndOpensEveryDialog()
		{
			display.Run(() =>
			{
				Settings.Default.FirstUse = string.Empty;
				Settings.Default.ListenerLocalAddress = "127.0.0.1";
				Settings.Default.ListenerLocalPort = 23162;
				List<string> said = new List<string>();
				using (AnswerDialogs(said))
				using (MainForm main = new MainForm())
				{
					main.Show();
					// First start: the trial begins, and the listener runs.
					Assert.Contains(said, s => s.Contains("trial period begins now"));
					Assert.NotEqual(string.Empty, Settings.Default.FirstUse);
					Assert.True(main.mainManager.IsActive);

					Form[] dialogs =
					{
						new OptionsForm(main.mainSmtp, main.mainManager, false),
						new ServerLoginForm(main.mainSmtp),
						new CertificateListForm(),
						new TrapUsersForm(main.mainManager.Security.TrapUsers),
						new frmAddUser(true),
						new frmAuthoritativeEngine(main.mainManager.Security.AuthoritativeEngine),
						new frmRemoteConfiguration(new SnmpEntity()),
						new VariableWatchItemForm(null, null, "1.3.6.1.2.1.1.5.0", main.mainManager, main.mainSmtp),
						new TrapWatchItemForm(null, null, main.mainManager, main.mainSmtp),
						new LicenseEntryForm()
					};
					foreach (Form dialog in dialogs)
					{
						dialog.Show(main);
						Application.DoEvents();
						Assert.True(dialog.Visible, dialog.Name);
						dialog.Close();
					}
					main.Close();
					Assert.False(main.mainManager.IsActive);
				}
			});
		}

		[Fact]
		public void LaterStartShowsDaysLeftAndTheListenerShowsTrapsAndInformsButNotFilteredOnes()
		{
			const string watchedOid = "1.3.6.1.4.1.99.0.1";
			display.Run(() =>
			{
				Settings.Default.FirstUse = DateTime.Now.AddDays(-3).ToString();
				Settings.Default.ListenerLocalAddress = "127.0.0.1";
				Settings.Default.ListenerLocalPort = 23163;
				Settings.Default.TrapWatchItemsBase64 = SerializationHelper.SerializeToBase64(new List<TrapWatchItem>
				{
					new TrapWatchItem() { IsVersionOne = false, TrapOid = watchedOid }
				});
				List<string> said = new List<string>();
				using (AnswerDialogs(said))
				using (MainForm main = new MainForm())
				{
					main.Show();
					Assert.Contains(said, s => s.Contains("27 days left"));
					ListView traps = (ListView)main.Controls.Find("listTraps", true)[0];

					// A watched trap that is neither shown nor mailed, then an unwatched v1 trap and an inform.
					Snmp("snmptrap", "-v2c -c public 127.0.0.1:23163 \"\" " + watchedOid).WaitForExit();
					Snmp("snmptrap", "-v1 -c public 127.0.0.1:23163 1.3.6.1.4.1.99 127.0.0.1 6 17 \"\"").WaitForExit();
					Process inform = Snmp("snmpinform", "-v2c -c public 127.0.0.1:23163 \"\" 1.3.6.1.4.1.99.0.2");
					PumpUntil(() => inform.HasExited && traps.Items.Count >= 2);
					Assert.Equal(0, inform.ExitCode);
					string[] shown = traps.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text + " " + i.SubItems[3].Text).ToArray();
					Assert.Equal(new[] { "InformMessage 1.3.6.1.4.1.99.0.2", "Trap1Message 1.3.6.1.4.1.99 enterpriseSpecific (6) 17" }, shown);
					main.Close();
				}
			});
		}
	}
}
