/*
 * Drives the sample SNMP manager's main window and its dialogs the way a user would, against
 * snmpd, the net-snmp command-line tools and an aiosmtpd script, all started as child processes on
 * the local machine. F and Call use reflection to reach the forms' controls and event handlers.
 * Each test runs its steps through display.Run and answers dialogs by form name with the actions
 * it passes to AnswerDialogs. FreshSettings resets the saved settings and the static agent and
 * device lists before a test, and Restart reloads what was saved so that a second window can check
 * what persisted. The discovery test runs itself again through dotnet test inside a network
 * namespace, where it takes the DiscoverInsideTheNamespace path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Briderix.Mail;
using Briderix.Snmp;
using Briderix.Snmp.Samples;
using Briderix.Snmp.Samples.Properties;
using Briderix.Tests.Sockets;
using static Briderix.Tests.Snmp.DiscoveryTests;
using Xunit;

namespace Briderix.Tests.Samples
{
	/// <summary>
	/// The program's jobs run from the main window as a user runs them: its dialogs are answered by filling
	/// their controls and pressing their buttons, against snmpd, the snmp tools and aiosmtpd on 127.0.0.1.
	/// </summary>
	public partial class MainFormTests
	{
		/// <summary>
		/// Includes NonPublic, so F and Call find fields and handlers of any access level.
		/// </summary>
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		/// <summary>
		/// snmpd listens on this address unless told otherwise, and it is also the key that an
		/// agent's ToString gives, as the restart check compares.
		/// </summary>
		const string Agent = "127.0.0.1:27161";

		/// <summary>A control (or other field) of a form.</summary>
		static T F<T>(object form, string name)
		{
			// GetField returns null for a wrong name, so a typo shows up here as a
			// NullReferenceException; the cast throws if the field has another type.
			return (T)form.GetType().GetField(name, Members).GetValue(form);
		}

		/// <summary>Runs a form's event handler, as its menu item or link does.</summary>
		static void Call(object form, string handler)
		{
			// Sender and event arguments are both passed as null, so only handlers that use
			// neither of them can be run this way.
			form.GetType().GetMethod(handler, Members).Invoke(form, new object[] { null, null });
		}

		static string TempDir(string name)
		{
			// A fresh GUID in the name keeps concurrent runs and reruns from sharing a directory.
			string dir = Path.Combine(Path.GetTempPath(), "briderix-samples-" + name + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Settings of a first start after the trial began, with the trap listener on the given port.
		/// </summary>
		static void FreshSettings(int listenerPort)
		{
			Settings.Default.Reset();
			Settings.Default.FirstUse = DateTime.Now.ToString();
			Settings.Default.ListenerLocalAddress = "127.0.0.1";
			Settings.Default.ListenerLocalPort = listenerPort;
			// The agent and device lists are static on MainForm, so they are replaced here;
			// otherwise entries from an earlier test would carry over.
			MainForm.AgentDictionary = new Dictionary<string, SnmpEntity>();
			MainForm.NetworkDeviceList = new List<System.Net.IPAddress>();
		}

		/// <summary>
		/// A restart of the program: the saved settings are read again and the static lists start empty.
		/// </summary>
		static MainForm Restart()
		{
			MainForm.AgentDictionary = new Dictionary<string, SnmpEntity>();
			MainForm.NetworkDeviceList = new List<System.Net.IPAddress>();
			// Reload rereads the persisted values and drops any unsaved changes in memory; it runs
			// before the new window is built and shown.
			Settings.Default.Reload();
			MainForm main = new MainForm();
			main.Show();
			return main;
		}

		/// <summary>
		/// snmpd on the agent address (127.0.0.1:27161 unless given) with the community public and the SNMPv3 user briderix (SHA, AES).
		/// </summary>
		static Process Snmpd(string dir, string agent = Agent)
		{
			File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "[snmp] persistentDir " + dir + "\nrocommunity public 127.0.0.1\nsysName samples-agent\n" +
				"createUser briderix SHA authpass1 AES privpass1\nrouser briderix priv\n");
			// -f keeps snmpd in the foreground so the Process handle tracks it, -Lo sends its log
			// to standard output, and -C with -c makes it read only this configuration.
			ProcessStartInfo info = new ProcessStartInfo("/usr/sbin/snmpd", "-f -Lo -C -c " + Path.Combine(dir, "snmpd.conf") + " udp:" + agent) { UseShellExecute = false, RedirectStandardOutput = true };
			info.EnvironmentVariables["MIBS"] = "";
			Process snmpd = Process.Start(info);
			// Polls up to 50 times, 100 ms apart, until an snmpget of sysName writes nothing to
			// standard error, which means the agent answers; after about 5 s it gives up and
			// returns the process anyway.
			for (int i = 0; i < 50 && !Snmp("snmpget", "-v2c -c public " + agent + " 1.3.6.1.2.1.1.5.0").StandardError.ReadToEnd().Equals(string.Empty); i++) Thread.Sleep(100);
			return snmpd;
		}

		static void Get(MainForm main, string iid, string button, string expected)
		{
			ListView results = F<ListView>(main, "listResults");
			// Clearing first means the wait below sees only rows that this request adds.
			results.Items.Clear();
			F<TextBox>(main, "textIid").Text = iid;
			F<Button>(main, button).PerformClick();
			PumpUntil(() => results.Items.Count > 0);
			// Joins the first row's text and second column with a space and checks it as a prefix
			// of the expected value.
			Assert.StartsWith(expected, results.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).FirstOrDefault());
		}

		[Fact]
		public void AgentsAddedAndEditedInTheWindowAreSavedAndAskedInV1AndV3()
		{
			string dir = TempDir("snmpd");
			Process snmpd = Snmpd(dir);
			try
			{
				display.Run(() =>
				{
					FreshSettings(27162);
					bool v3 = false;
					// One answer serves both the Add and the Edit dialog; the captured v3 flag
					// picks version 1 the first time and version 3 the second.
					Dictionary<string, Action<Form>> answers = new Dictionary<string, Action<Form>>()
					{
						{ "frmRemoteConfiguration", f =>
						{
							F<TextBox>(f, "txtAddress").Text = "127.0.0.1";
							// An out-of-range port is shown and keeps the dialog open.
							F<TextBox>(f, "txtPort").Text = "99999";
							F<Button>(f, "cmdOK").PerformClick();
							// The dialog must still be open after the rejected port.
							Assert.True(f.Visible);
							F<TextBox>(f, "txtPort").Text = "27161";
							F<RadioButton>(f, v3 ? "rbThree" : "rbOne").Checked = true;
							F<TextBox>(f, "txtUser").Text = "briderix";
							F<TextBox>(f, "txtAuth").Text = "authpass1";
							F<TextBox>(f, "txtPriv").Text = "privpass1";
							F<ComboBox>(f, "comboAuthProtocol").Text = "Sha";
							F<ComboBox>(f, "comboPrivacyProtocol").Text = "Aes128";
							F<Button>(f, "cmdOK").PerformClick();
						} }
					};
					List<string> said = new List<string>();
					using (AnswerDialogs(said, answers))
					{
						using (MainForm main = new MainForm())
						{
							main.Show();
							Call(main, "menuAddAgent_Click");
							Assert.Contains("Invalid Address: ", said);
							// Selecting the agent row makes the Get buttons query that agent.
							F<ListView>(main, "listDevices").Items[0].Selected = true;
							Get(main, "1.3.6.1.2.1.1.5.0", "buttonGet", "1.3.6.1.2.1.1.5.0 (SysName) samples-agent");
							// SNMPv1 reads the interface table with GetNext, SNMPv3 with GetBulk.
							Get(main, "1.3.6.1.2.1.2.2", "buttonGetTable", "1.3.6.1.2.1.2.2.1.1.1 (INTERFACES_IF_TABLE_IF_ENTRY_IF_INDEX) 1");
							v3 = true;
							// Editing opens the same dialog again, now answered with SNMPv3 and
							// the briderix user.
							Call(main, "menuEditAgent_Click");
							Get(main, "1.3.6.1.2.1.1.5.0", "buttonGet", "1.3.6.1.2.1.1.5.0 (SysName) samples-agent");
							Get(main, "1.3.6.1.2.1.2.2", "buttonGetTable", "1.3.6.1.2.1.2.2.1.1.1 (INTERFACES_IF_TABLE_IF_ENTRY_IF_INDEX) 1");
							main.Close();
						}
						using (MainForm main = Restart())
						{
							// After the restart exactly one agent must be listed, and its Tag
							// holds the saved SnmpEntity with the SNMPv3 settings from the edit.
							SnmpEntity agent = (SnmpEntity)F<ListView>(main, "listDevices").Items.Cast<ListViewItem>().Single().Tag;
							Assert.Equal(new object[] { Agent, SnmpVersion.V3, "briderix", "authpass1", AuthenticationProtocol.Sha, "privpass1", PrivacyProtocol.Aes128 },
								new object[] { agent.ToString(), agent.Version, agent.User.Name, agent.User.AuthenticationPassword, agent.User.AuthenticationProtocol, agent.User.PrivacyPassword, agent.User.PrivacyProtocol });
							main.Close();
						}
					}
				});
			}
			finally
			{
				// Runs even when an assertion fails, so no snmpd is left holding the port for the
				// next test.
				Host.Stop(snmpd);
				Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// aiosmtpd on 127.0.0.1:27025 with STARTTLS and AUTH for alice/secret, greeting with a name of its own (it would
		/// look up the machine's, which a network namespace may not resolve in time); each message is
		/// written to a file after the login it came with.
		/// </summary>
		const string SmtpScript = @"
import os, sys, ssl
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult
out, cert, key, port = sys.argv[1:5]
ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.load_cert_chain(cert, key)
class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(out, '%d' % len(os.listdir(out)))
        with open(name + '.tmp', 'wb') as f:
            f.write(('login: %s\n\n' % session.auth_data).encode() + envelope.original_content)
        os.rename(name + '.tmp', name + '.eml')
        return '250 OK'
def check(server, session, envelope, mechanism, auth):
    return AuthResult(success=(auth.login, auth.password) == (b'alice', b'secret'), handled=False, auth_data=auth.login.decode())
Controller(Handler(), hostname='127.0.0.1', port=int(port), tls_context=ctx, require_starttls=True, auth_required=True, authenticator=check, server_hostname='briderix-alerts').start()
print('ready', flush=True)
sys.stdin.read()
";

		/// <summary>
		/// Starts the SMTP server with a certificate of its own; what it receives goes to dir/in.
		/// </summary>
		static Process SmtpHost(string dir)
		{
			string cert = Path.Combine(dir, "cert.pem"), key = Path.Combine(dir, "key.pem");
			Directory.CreateDirectory(Path.Combine(dir, "in"));
			// openssl creates a self-signed certificate, valid for two days, with an unencrypted
			// key (-nodes) and a CN that matches the name the script greets with.
			using (Process p = Process.Start(new ProcessStartInfo("/usr/bin/openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=briderix-alerts -keyout " + key + " -out " + cert)
				{ UseShellExecute = false, RedirectStandardError = true }))
			{
				// Standard error is read to the end before waiting, so a full pipe cannot block
				// openssl.
				p.StandardError.ReadToEnd();
				p.WaitForExit();
			}
			File.WriteAllText(Path.Combine(dir, "smtp.py"), SmtpScript);
			// The arguments follow the script's sys.argv[1:5]: output directory, certificate, key
			// and port.
			Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Join(" ", Path.Combine(dir, "smtp.py"), Path.Combine(dir, "in"), cert, key, "27025"))
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			// The script prints ready only after its controller has started, so this read blocks
			// until the server listens; standard input stays redirected because the script serves
			// until its stdin closes.
			Assert.Equal("ready", smtp.StandardOutput.ReadLine());
			return smtp;
		}

		[Fact]
		public void WatchesAlertByOneMailPerRateLimitAndOptionsLogAndListsSurviveARestart()
		{
			string dir = TempDir("alerts"), inbox = Path.Combine(dir, "in"), csv = Path.Combine(dir, "log.csv");
			Process smtp = SmtpHost(dir);
			Process snmpd = Snmpd(dir);
			// The client certificate the user picks, in the user's certificate store.
			X509Certificate2 client = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pem")));
			using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(client);
			}
			try
			{
				const string watchedTrap = "1.3.6.1.4.1.99.0.7";
				display.Run(() =>
				{
					FreshSettings(27163);
					SnmpEntity agent = new SnmpEntity() { EndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 27161), Version = SnmpVersion.V2 };
					// The agent is written into the saved settings before the window exists, so
					// the new MainForm starts with it as the first device row.
					Settings.Default.AgentDictionaryBase64 = SerializationHelper.SerializeToBase64(new Dictionary<string, SnmpEntity>() { { agent.ToString(), agent } });
					// The VariableWatchItemForm answer reads both each time the dialog opens, so
					// they are set before each watch button is pressed.
					string limit = null, compare = null;
					Dictionary<string, Action<Form>> answers = new Dictionary<string, Action<Form>>()
					{
						{ "OptionsForm", f =>
						{
							F<TextBox>(f, "textToAddress").Text = "ops@example.com";
							F<TextBox>(f, "textFromAddress").Text = "manager@example.com";
							// This rate limit is what holds back the trap's mail; a later check
							// requires the second mail to come at least 3.5 s after the first.
							F<NumericUpDown>(f, "numericUpDownEmailRateLimiter").Value = 4;
							F<TextBox>(f, "textBoxCsvLogFilePath").Text = csv;
							// Opens the ServerLoginForm, answered below, while the options dialog
							// is still open; that dialog in turn opens the certificate list.
							Call(f, "btnEditServerConfig_Click");
							F<Button>(f, "buttonOK").PerformClick();
						} },
						{ "ServerLoginForm", f =>
						{
							F<TextBox>(f, "ServerBox").Text = "127.0.0.1";
							// SSL required together with STARTTLS is saved as
							// Encrypt.ExplicitOnly, as the restart check shows.
							F<CheckBox>(f, "chkSSLRequired").Checked = true;
							F<CheckBox>(f, "chkUseStartTls").Checked = true;
							F<TextBox>(f, "PortBox").Text = "27025";
							F<ComboBox>(f, "cboAuthentication").SelectedItem = Authentication.Login;
							F<TextBox>(f, "UsernameBox").Text = "alice";
							F<TextBox>(f, "PasswordBox").Text = "secret";
							Call(f, "cmdSelectCert_Click");
							F<Button>(f, "OkBtn").PerformClick();
						} },
						{ "CertificateListForm", f =>
						{
							// The row is matched by thumbprint because the store may hold other
							// certificates.
							F<ListView>(f, "listView").Items.Cast<ListViewItem>().First(i => ((X509Certificate2)i.Tag).Thumbprint == client.Thumbprint).Selected = true;
							F<Button>(f, "cmdOK").PerformClick();
						} },
						{ "VariableWatchItemForm", f =>
						{
							F<NumericUpDown>(f, "nudInterval").Value = 1;
							F<CheckBox>(f, "checkUseLimit").Checked = true;
							ComboBox comparison = F<ComboBox>(f, "comboBoxCompare");
							// FindStringExact gives the index of the comparison text that the test
							// set before the dialog opened.
							comparison.SelectedIndex = comparison.FindStringExact(compare);
							F<TextBox>(f, "textLimitValue").Text = limit;
							// With no text limit, as for the ifNumber watch, the numeric limit is
							// set to 0 so the count is compared with 0.
							if (limit == null) F<NumericUpDown>(f, "numericUpDownLimitValue").Value = 0;
							F<CheckBox>(f, "checkSendEmail").Checked = true;
							F<Button>(f, "buttonAdd").PerformClick();
						} },
						{ "TrapWatchItemForm", f =>
						{
							F<RadioButton>(f, "radioV2").Checked = true;
							F<TextBox>(f, "textOid").Text = watchedTrap;
							F<CheckBox>(f, "checkSendEmail").Checked = true;
							F<CheckBox>(f, "checkDisplayTrap").Checked = true;
							F<Button>(f, "buttonOk").PerformClick();
						} }
					};
					List<string> said = new List<string>();
					using (AnswerDialogs(said, answers))
					{
						using (MainForm main = new MainForm())
						{
							main.Show();
							System.Windows.Forms.Timer timer = F<System.Windows.Forms.Timer>(main, "timer");
							// The watch timer is stopped so that no watch runs while the watches
							// are still being added; it starts again once all four exist.
							timer.Stop();
							Call(main, "menuOptions_Click");
							// The test's server certificate is made for the test; a real server's would be trusted.
							main.mainSmtp.Session.Security.ValidationCallback = (s, c, chain, errors) => true;

							// Two variable watches whose limits are crossed (ifNumber is more than 0, sysName is the text
							// given), a ping watch, and a trap watch that shows and mails its trap.
							F<ListView>(main, "listDevices").Items[0].Selected = true;
							F<TextBox>(main, "textIid").Text = "1.3.6.1.2.1.2.1.0";
							compare = "Greater than (>)";
							Call(main, "buttonWatchVariable_Click");
							F<TextBox>(main, "textIid").Text = "1.3.6.1.2.1.1.5.0";
							compare = "Equal to (=)";
							limit = "samples-agent";
							Call(main, "buttonWatchVariable_Click");
							Call(main, "menuWatchByPing_Click");
							Call(main, "buttonWatchTrap_Click");
							ListView watches = F<ListView>(main, "listWatches");
							Assert.Equal(4, watches.Items.Count);
							PingWatchItem ping = watches.Items.Cast<ListViewItem>().Select(i => i.Tag).OfType<PingWatchItem>().Single();
							// The ping watch's interval is lowered to 1, as the variable watches
							// got 1 in their dialog, so it runs during the test.
							ping.Interval = 1;

							// The first alert mails both crossed limits together.
							timer.Start();
							// The script names each message after the number of files already in
							// its directory and writes it as .tmp before renaming it, so the first
							// mail is 0.eml and each *.eml is complete once it appears.
							PumpUntil(() => Directory.GetFiles(inbox, "*.eml").Length > 0);
							string first = File.ReadAllText(Path.Combine(inbox, "0.eml"));
							DateTime firstTime = File.GetLastWriteTime(Path.Combine(inbox, "0.eml"));
							// The script writes the session's login on the first line, which shows
							// the mail came over the authenticated connection.
							Assert.StartsWith("login: alice\n", first);
							Assert.Contains("Subject: PowerSNMP Free Manager Watch Alert for 2 Watches", first);
							Assert.Contains("Variable: 1.3.6.1.2.1.2.1.0", first);
							Assert.Contains("Variable: 1.3.6.1.2.1.1.5.0", first);
							Assert.Contains("ops@example.com", first);
							// The ping succeeded, so it is not part of the alert; the first word
							// of its status column is Success.
							Assert.Equal("Success", watches.Items.Cast<ListViewItem>().Single(i => i.Tag == ping).SubItems[1].Text.Split(' ')[0]);

							// The watched trap is shown and waits for the next alert, which the rate limit holds back.
							Snmp("snmptrap", "-v2c -c public 127.0.0.1:27163 \"\" " + watchedTrap).WaitForExit();
							PumpUntil(() => Directory.GetFiles(inbox, "*.eml").Length > 1);
							string second = File.ReadAllText(Path.Combine(inbox, "1.eml"));
							// The second mail comes no sooner than 3.5 s after the first, which
							// shows the rate limit of 4 at work.
							Assert.True(File.GetLastWriteTime(Path.Combine(inbox, "1.eml")) - firstTime >= TimeSpan.FromSeconds(3.5));
							// Three watches: both variable limits are still crossed, and the trap
							// watch fired.
							Assert.Contains("Subject: PowerSNMP Free Manager Watch Alert for 3 Watches", second);
							Assert.Contains("A Watched Trap has been received", second);
							// The fourth column of the first trap row holds the trap's OID.
							Assert.Contains(watchedTrap, F<ListView>(main, "listTraps").Items[0].SubItems[3].Text);
							main.Close();
						}
						// The CSV log holds the manager's messages: the gets of the watches and the trap.
						string[] log = File.ReadAllLines(csv);
						// Each log line holds the direction and the message type between commas.
						Assert.Contains(log, l => l.Contains(",Sent,GetMessage,"));
						Assert.Contains(log, l => l.Contains(",Received,Trap2Message,"));

						using (MainForm main = Restart())
						{
							SmtpSession session = main.mainSmtp.Session;
							// The session's first certificate must be the one picked in the
							// dialog, compared by thumbprint.
							Assert.Equal(new object[] { "127.0.0.1", 27025, Encrypt.ExplicitOnly, Authentication.Login, "alice", "secret", client.Thumbprint },
								new object[] { session.RemoteEndPoint.HostNameOrAddress, session.RemoteEndPoint.Port, session.Security.Encrypt, session.Authentication,
									session.Username, session.Password, new X509Certificate2(session.Security.Certificates[0]).Thumbprint });
							Assert.Equal(new object[] { "ops@example.com", "manager@example.com", 4, csv },
								new object[] { Settings.Default.ToAddress, Settings.Default.FromAddress, Settings.Default.EmailRateLimiter, Settings.Default.CsvLogFilePath });
							// The watch list survives the restart, with its types in the order
							// they were added.
							Assert.Equal(new[] { "VariableWatchItem", "VariableWatchItem", "PingWatchItem", "TrapWatchItem" },
								F<ListView>(main, "listWatches").Items.Cast<ListViewItem>().Select(i => i.Tag.GetType().Name));
							main.Close();
						}
					}
				});
			}
			finally
			{
				// Removes the certificate from the user's store even when the test fails.
				using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.ReadWrite);
					store.Remove(client);
				}
				Host.Stop(snmpd);
				Host.Stop(smtp);
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void V3TrapsOfConfiguredUsersAndInformsToTheEngineAreShownUnlessFiltered()
		{
			const string shownTrap = "1.3.6.1.4.1.99.0.3", filteredTrap = "1.3.6.1.4.1.99.0.4", inform = "1.3.6.1.4.1.99.0.5";
			display.Run(() =>
			{
				FreshSettings(27165);
				Dictionary<string, Action<Form>> answers = new Dictionary<string, Action<Form>>()
				{
					{ "OptionsForm", f =>
					{
						// Both links open frmAddUser, and one action answers both, telling the two
						// cases apart.
						Call(f, "linkLabelEditTrapsUsers_LinkClicked");
						Call(f, "linkLabelConfigAuthEngine_LinkClicked");
						F<Button>(f, "buttonOK").PerformClick();
					} },
					{ "TrapUsersForm", f =>
					{
						Call(f, "linkLabelAddTrapUser_LinkClicked");
						F<Button>(f, "buttonOk").PerformClick();
					} },
					{ "frmAuthoritativeEngine", f =>
					{
						Call(f, "linkLabelAddUser_LinkClicked");
						F<Button>(f, "buttonOk").PerformClick();
					} },
					{ "frmAddUser", f =>
					{
						frmAddUser user = (frmAddUser)f;
						// A trap user belongs to the sender's engine; an inform user to the manager's own.
						user.engineIdTextBox.Text = "80-00-1F-88-04-62-72-78";
						// The engine ID box is visible only when adding a trap user, so its
						// visibility picks the name; the engine ID typed here is the same value
						// the snmptrap calls pass with -e.
						user.usernameTextBox.Text = user.engineIdTextBox.Visible ? "trapuser" : "informuser";
						user.authProtocolComboBox.Text = "Sha";
						user.authPasswordTextBox.Text = "authpass1";
						user.privProtocolComboBox.Text = "Aes128";
						user.privPasswordTextBox.Text = "privpass1";
						F<Button>(f, "buttonOk").PerformClick();
					} },
					{ "TrapWatchItemForm", f =>
					{
						F<RadioButton>(f, "radioV2").Checked = true;
						F<TextBox>(f, "textOid").Text = filteredTrap;
						// This trap watch turns display off, so the filtered trap must not appear
						// in the list.
						F<CheckBox>(f, "checkDisplayTrap").Checked = false;
						F<Button>(f, "buttonOk").PerformClick();
					} }
				};
				using (AnswerDialogs(new List<string>(), answers))
				using (MainForm main = new MainForm())
				{
					main.Show();
					Call(main, "menuOptions_Click");
					Call(main, "buttonWatchTrap_Click");
					// The manager must be listening after the options are applied and before any
					// trap is sent.
					Assert.True(main.mainManager.IsActive);
					string v3 = "-v3 -l authPriv -a SHA -A authpass1 -x AES -X privpass1 ";
					// Both traps carry the trap user's engine ID; this first one matches the watch
					// that hides it.
					Snmp("snmptrap", v3 + "-e 0x80001F8804627278 -u trapuser 127.0.0.1:27165 \"\" " + filteredTrap).WaitForExit();
					Snmp("snmptrap", v3 + "-e 0x80001F8804627278 -u trapuser 127.0.0.1:27165 \"\" " + shownTrap).WaitForExit();
					// snmpinform passes no engine ID, so it addresses the manager's own engine,
					// where informuser is defined.
					Process informed = Snmp("snmpinform", v3 + "-u informuser 127.0.0.1:27165 \"\" " + inform);
					ListView traps = F<ListView>(main, "listTraps");
					// Waits both for the inform process to exit and for at least two rows, because
					// the traps and the inform arrive independently.
					PumpUntil(() => informed.HasExited && traps.Items.Count >= 2);
					// Exit code 0 means snmpinform got the manager's acknowledgement.
					Assert.Equal(0, informed.ExitCode);
					// The inform, sent last, is listed first, and the filtered trap is absent.
					Assert.Equal(new[] { "InformMessage " + inform, "Trap2Message " + shownTrap },
						traps.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text + " " + i.SubItems[3].Text));
					main.Close();
				}
				// The users are saved with the manager's security.
				SessionSecurity saved = (SessionSecurity)SerializationHelper.DeserializeFromBase64(Settings.Default.ManagerSessionSecurityBase64);
				// One trap user and one engine user are saved, the engine user keyed by its name.
				Assert.Equal("trapuser", saved.TrapUsers.Single().Name);
				Assert.Equal("informuser", saved.AuthoritativeEngine.Users.Single().Key);
			});
		}

		/// <summary>
		/// Namespace names carry the process id, so concurrent runs on one machine do not clash.
		/// </summary>
		static readonly string Manager = "brx-prog-m" + Process.GetCurrentProcess().Id, Agents = "brx-prog-a" + Process.GetCurrentProcess().Id;

		/// <summary>
		/// Discovery broadcasts, so it runs only inside network namespaces the test makes: snmpd answers in one; the
		/// test process runs this test again in the other (the window's requests and pings go out from pool threads,
		/// which a single thread's namespace would not cover), where the window discovers and pings the agent, and mails
		/// the failure of its ping watch once the agent's address is gone.
		/// </summary>
		[NamespaceFact]
		public void DiscoveryFindsAgentsByBroadcastAndDevicesByPingAndSavesThemAndAFailedPingIsMailed()
		{
			// The outer run sets BRIDERIX_NETNS to the agents' namespace for the inner run; there
			// the test takes the inside path, which also uses the value to reach that namespace
			// with ip -n.
			if (Environment.GetEnvironmentVariable("BRIDERIX_NETNS") != null)
			{
				DiscoverInsideTheNamespace();
				return;
			}
			string dir = TempDir("netns");
			Process snmpd = null;
			try
			{
				MakeNamespaces(Manager, Agents, 8);
				File.WriteAllText(Path.Combine(dir, "snmpd.conf"), "[snmp] persistentDir " + dir + "\nrocommunity public 10.213.8.0/24\n");
				// snmpd runs inside the agents' namespace, on every address at the standard port
				// 161.
				ProcessStartInfo agent = new ProcessStartInfo("/usr/sbin/ip", "netns exec " + Agents + " /usr/sbin/snmpd -f -Lo -C -c " + Path.Combine(dir, "snmpd.conf") + " udp:0.0.0.0:161") { UseShellExecute = false, RedirectStandardOutput = true };
				agent.EnvironmentVariables["MIBS"] = "";
				snmpd = Process.Start(agent);

				// The test assembly's path comes from CodeBase, and the filter runs only this test
				// again, inside the manager's namespace.
				ProcessStartInfo inside = new ProcessStartInfo("/usr/sbin/ip", "netns exec " + Manager + " dotnet test " + new Uri(typeof(MainFormTests).Assembly.CodeBase).LocalPath +
					" --filter FullyQualifiedName=" + typeof(MainFormTests).FullName + "." + nameof(DiscoveryFindsAgentsByBroadcastAndDevicesByPingAndSavesThemAndAFailedPingIsMailed))
					{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir };
				inside.EnvironmentVariables["BRIDERIX_NETNS"] = Agents;
				using (Process test = Process.Start(inside))
				{
					// Output is read to the end before waiting, so the pipe cannot fill; the check
					// passes only if the inner run ended within 120 s, succeeded and reported one
					// passed test, and it shows the output otherwise.
					string output = test.StandardOutput.ReadToEnd();
					Assert.True(test.WaitForExit(120000) && test.ExitCode == 0 && output.Contains("Passed:     1"), output);
				}
			}
			finally
			{
				// snmpd is still null when setup failed before it started.
				if (snmpd != null) Host.Stop(snmpd);
				Ip("netns del " + Manager);
				Ip("netns del " + Agents);
				Directory.Delete(dir, true);
			}
		}

		void DiscoverInsideTheNamespace()
		{
			string dir = TempDir("inside");
			Process smtp = SmtpHost(dir);
			// An agent on this namespace's loopback, which a broadcast on the link does not reach.
			Process snmpd = Snmpd(dir, "127.0.0.1:161");
			try
			{
				display.Run(() => PingAndDiscover(dir));
			}
			finally
			{
				Host.Stop(snmpd);
				Host.Stop(smtp);
				Directory.Delete(dir, true);
			}
		}

		void PingAndDiscover(string dir)
		{
			FreshSettings(27166);
			using (AnswerDialogs(new List<string>()))
			using (MainForm main = new MainForm())
			{
				main.Show();
				ListView devices = F<ListView>(main, "listDevices");
				// The limited broadcast address sends discovery to every host on the link.
				F<ComboBox>(main, "cboTarget").Text = "255.255.255.255";
				F<Button>(main, "buttonDiscover").PerformClick();
				// Discovery is finished when its button is enabled again, and at least one device
				// row must have appeared by then.
				PumpUntil(() => F<Button>(main, "buttonDiscover").Enabled && devices.Items.Count > 0);
				// An address typed in (not one of the broadcast addresses listed) is pinged alone.
				F<ComboBox>(main, "cboTarget").Text = "10.213.8.2";
				F<Button>(main, "buttonPing").PerformClick();
				PumpUntil(() => F<Button>(main, "buttonPing").Enabled && devices.Items.Count > 1);
				// The broadcast found the agent in the other namespace, and the ping found the
				// same address as a device.
				Assert.Equal(new[] { "Agents 10.213.8.2:161", "Devices 10.213.8.2" }, devices.Items.Cast<ListViewItem>().Select(i => i.Group.Header + " " + i.Text));
				// Discovery asks an address typed in, here the agent on loopback.
				F<ComboBox>(main, "cboTarget").Text = "127.0.0.1";
				F<Button>(main, "buttonDiscover").PerformClick();
				PumpUntil(() => F<Button>(main, "buttonDiscover").Enabled && devices.Items.Count > 2);
				Assert.Equal("Agents 127.0.0.1:161", devices.Items[2].Group.Header + " " + devices.Items[2].Text);

				// The device, watched by ping, stops answering: the failure is mailed.
				Settings.Default.ToAddress = "ops@example.com";
				Settings.Default.FromAddress = "manager@example.com";
				main.mainSmtp.Session.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", 27025);
				main.mainSmtp.Session.Security.Encrypt = Encrypt.ExplicitOnly;
				main.mainSmtp.Session.Security.ValidationCallback = (s, c, chain, errors) => true;
				main.mainSmtp.Session.Authentication = Authentication.Login;
				main.mainSmtp.Session.Username = "alice";
				main.mainSmtp.Session.Password = "secret";
				// Selects the device row, whose address the ping watch will follow.
				devices.Items[1].Selected = true;
				Call(main, "menuWatchByPing_Click");
				((PingWatchItem)F<ListView>(main, "listWatches").Items[0].Tag).Interval = 1;
				// Removing the agent's address from its interface in the other namespace leaves
				// the next pings unanswered; Ip reports whether the command succeeded.
				Assert.True(Ip("-n " + Environment.GetEnvironmentVariable("BRIDERIX_NETNS") + " addr del 10.213.8.2/24 dev brx8a"));
				PumpUntil(() => Directory.GetFiles(Path.Combine(dir, "in"), "*.eml").Length > 0);
				Assert.Contains("Ping attempt failed: Target 10.213.8.2 did not reply within the configured timeout period of 1000ms.", File.ReadAllText(Path.Combine(dir, "in", "0.eml")));
				main.Close();
			}
			// The saved agent dictionary holds both agents in the order they were found, and the
			// saved device list holds the one pinged address.
			Assert.Equal(new[] { "10.213.8.2:161", "127.0.0.1:161" }, ((Dictionary<string, SnmpEntity>)SerializationHelper.DeserializeFromBase64(Settings.Default.AgentDictionaryBase64)).Keys);
			Assert.Equal(new[] { System.Net.IPAddress.Parse("10.213.8.2") }, (List<System.Net.IPAddress>)SerializationHelper.DeserializeFromBase64(Settings.Default.NetworkDeviceListBase64));
		}
	}
}
