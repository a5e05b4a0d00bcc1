/*
 * An SNMP manager window. On load it restores the saved agents, devices and watches from settings,
 * lists them, starts the trap listener and then starts the timer. The discovery and ping buttons
 * add agents and devices to the static collections and save them. The get buttons query the
 * selected agent for the typed IID. On each timer tick, due variable and ping watches are polled
 * and record warnings in two dictionaries. When warnings or buffered traps exist and the rate
 * limit allows, a thread-pool task e-mails them. Incoming traps and informs are matched against
 * the trap watches to be listed, queued for mail or both, and Log events append CSV lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Briderix.Mail;
using Briderix.Snmp.Samples.Properties;
using Echo = Briderix.Sockets.Echo;
using Ping = Briderix.Sockets.Ping;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// The main window: discovers agents and devices, gets variables and tables, and runs the variable, ping and
	/// trap watches, whose alerts go out by e-mail.
	/// </summary>
	public partial class MainForm : Form
	{
		#region Member Variables
		/// <summary>
		/// Known agents, keyed by their endpoint text.
		/// </summary>
		public static Dictionary<string, SnmpEntity> AgentDictionary = new Dictionary<string, SnmpEntity>();

		/// <summary>
		/// Devices that answered a ping.
		/// </summary>
		public static List<IPAddress> NetworkDeviceList = new List<IPAddress>();

		/// <summary>
		/// Passed as the timeout to discovery, the Discover and Ping buttons' requests, and
		/// variable watch gets; ping watches use their own Timeout.
		/// </summary>
		private const int RequestTimeout = 2000;
		/// <summary>
		/// The IID that GetTrapText looks up among an inform's variables to find its trap OID.
		/// </summary>
		private const string SnmpTrapOidIid = "1.3.6.1.6.3.1.1.4.1.0";

		/// <summary>
		/// Shared with the options and watch dialogs, which receive it together with mainSmtp.
		/// </summary>
		internal Manager mainManager = new Manager();
		internal Smtp mainSmtp = new Smtp();
		private List<VariableWatchItem> variableWatchItems = new List<VariableWatchItem>();
		private List<PingWatchItem> pingWatchItems = new List<PingWatchItem>();
		private List<TrapWatchItem> trapWatchItems = new List<TrapWatchItem>();
		/// <summary>
		/// Keyed by watch, so a limit exceeded several times between e-mails keeps only the latest
		/// value; the timer clears it when it hands a copy to the mail task.
		/// </summary>
		private Dictionary<VariableWatchItem, string> variableLimitWarnings = new Dictionary<VariableWatchItem, string>();
		private Dictionary<PingWatchItem, Ping.Status> pingFailedWarnings = new Dictionary<PingWatchItem, Ping.Status>();
		/// <summary>
		/// Handed as is to the mail task on a thread-pool thread while mainManager_Message keeps
		/// enqueuing on the UI thread, hence a concurrent queue rather than a copied dictionary.
		/// </summary>
		private ConcurrentQueue<MessageBase> trapEmailBuffer = new ConcurrentQueue<MessageBase>();
		/// <summary>
		/// Starting at MinValue makes the first rate-limit check pass at once, since DateTime.Now
		/// minus MinValue is enormous.
		/// </summary>
		private DateTime lastEmail = DateTime.MinValue;
		/// <summary>
		/// Seconds since the window loaded; a watch is due when this is a multiple of its interval.
		/// </summary>
		private int elapsedSeconds;
		#endregion

		#region Construction/Destruction
		public MainForm()
		{
			InitializeComponent();
			// The MIB definitions the program names (NodeName.cs, generated from the MIB files in 002_Briderix/mibs).
			MibDefinitions.Register(mainManager.Mib);
			// Manager events arrive on socket threads; they are raised on the UI thread.
			mainManager.SynchronizingObject = this;
			// The handlers are attached here, before Load calls StartListener, so messages that
			// arrive after the listener starts are handled.
			mainManager.Message += new EventHandler<MessageEventArgs>(mainManager_Message);
			mainManager.Log += new EventHandler<LogEventArgs>(mainManager_Log);
		}
		#endregion

		#region Load and Close
		private void MainForm_Load(object sender, EventArgs e)
		{
			TrialManager.CheckTrial();

			// Each setting that is empty or unreadable leaves the field's initial empty collection
			// or current object in place.
			AgentDictionary = Restore(Settings.Default.AgentDictionaryBase64, AgentDictionary);
			NetworkDeviceList = Restore(Settings.Default.NetworkDeviceListBase64, NetworkDeviceList);
			variableWatchItems = Restore(Settings.Default.VariableWatchItemsBase64, variableWatchItems);
			pingWatchItems = Restore(Settings.Default.PingWatchItemsBase64, pingWatchItems);
			trapWatchItems = Restore(Settings.Default.TrapWatchItemsBase64, trapWatchItems);
			mainSmtp.Session = Restore(Settings.Default.SmtpSessionBase64, mainSmtp.Session);
			mainManager.Security = Restore(Settings.Default.ManagerSessionSecurityBase64, mainManager.Security);

			// Rows are built only after every collection is restored; AddWatch also links each
			// watch to its row, which PollVariable and PollPing need.
			foreach (SnmpEntity entity in AgentDictionary.Values) AddDevice(groupAgents, entity.ToString(), entity);
			foreach (IPAddress address in NetworkDeviceList) AddDevice(groupDevices, address.ToString(), address);
			foreach (VariableWatchItem item in variableWatchItems) AddWatch(groupVariableWatches, item.AgentEntity + " " + item.Iid, item);
			foreach (PingWatchItem item in pingWatchItems) AddWatch(groupPingWatches, item.TargetAddress.ToString(), item);
			foreach (TrapWatchItem item in trapWatchItems) AddWatch(groupTrapWatches, item.TrapOid, item);

			// buttonPing_Click treats any text that matches one of these combo entries as a
			// broadcast target.
			AddressHelper.FillBroadcastAddressCombo(cboTarget);
			StartListener();
			labelTrial.Text = TrialManager.IsLicenseValid(Settings.Default.LicenseKey, true) ? "Licensed" : "Trial days left: " + TrialManager.GetRemainingDaysText();
			// The timer starts last, so the first tick already sees the restored watches and the
			// running listener.
			timer.Start();
		}

		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Stopping the timer first means no new poll starts while the manager closes. Only the
			// watch lists are saved here; agents and devices are saved whenever they change.
			timer.Stop();
			mainManager.Close();
			SerializationHelper.SaveVariableWatchItems(variableWatchItems);
			SerializationHelper.SavePingWatchItems(pingWatchItems);
			SerializationHelper.SaveTrapWatchItems(trapWatchItems);
		}

		/// <summary>
		/// Returns the object saved in a setting, or the fallback when there is none or it can't be read.
		/// </summary>
		private static T Restore<T>(string base64, T fallback) where T : class
		{
			// A null or empty setting means nothing was saved yet.
			if (string.IsNullOrEmpty(base64)) return fallback;
			try
			{
				// A setting that holds some other type throws InvalidCastException, which the
				// catch below also turns into the fallback.
				return (T)SerializationHelper.DeserializeFromBase64(base64);
			}
			catch (Exception)
			{
				return fallback;
			}
		}

		/// <summary>
		/// Starts receiving traps and informs on the configured address (OptionsForm closes the listener when it is
		/// confirmed, so this also runs after the dialogs that may open it).
		/// </summary>
		private void StartListener()
		{
			// Returning early when the listener is already active makes it harmless to call this
			// after every dialog.
			if (mainManager.IsActive) return;
			try
			{
				mainManager.Start(ManagerHelper.NotificationReceived, new IPEndPoint(IPAddress.Parse(Settings.Default.ListenerLocalAddress),
					Settings.Default.ListenerLocalPort), false, Settings.Default.ListenerUseDualMode, null);
				labelStatus.Text = "Listening for traps on " + Settings.Default.ListenerLocalAddress + " port " + Settings.Default.ListenerLocalPort;
			}
			catch (SocketException ex)
			{
				// The window stays usable without a listener; the next StartListener call (after
				// Options or a watch dialog) tries again.
				MessageBox.Show(ex.Message + "\r\nTo receive traps and informs, choose another address or port under Options.", "Trap Listener",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		#endregion

		#region Menu
		private void menuOptions_Click(object sender, EventArgs e)
		{
			// OptionsForm may close the listener when it is confirmed, so the listener is
			// restarted afterwards.
			new OptionsForm(mainSmtp, mainManager, false).ShowDialog(this);
			StartListener();
		}

		private void menuExit_Click(object sender, EventArgs e)
		{
			Close();
		}
		#endregion

		#region Discovery
		private async void buttonDiscover_Click(object sender, EventArgs e)
		{
			// Disabling the button prevents a second click from starting an overlapping discovery;
			// it is re-enabled after both success and failure.
			buttonDiscover.Enabled = false;
			try
			{
				// The first target holds an IPv4 and an IPv6 address ("255.255.255.255 / ff02::1"); each is asked.
				foreach (IPAddress target in GetTargets())
				{
					foreach (ResponseMessage response in await ManagerHelper.DiscoverAgentsAsync(mainManager, target, textCommunity.Text, RequestTimeout))
					{
						// The agent is keyed by its ToString text. A response already known, for
						// example from a repeated discovery, is skipped.
						SnmpEntity entity = new SnmpEntity() { EndPoint = response.Origin, Community = textCommunity.Text, Version = response.Version };
						if (!AgentDictionary.ContainsKey(entity.ToString()))
						{
							AgentDictionary[entity.ToString()] = entity;
							AddDevice(groupAgents, entity.ToString(), entity);
						}
					}
				}
				// Saved once, after every target has been asked.
				SerializationHelper.SaveAgentDictionary();
			}
			catch (Exception ex)
			{
				labelStatus.Text = "Discovery failed: " + ex.Message;
			}
			buttonDiscover.Enabled = true;
		}

		private async void buttonPing_Click(object sender, EventArgs e)
		{
			buttonPing.Enabled = false;
			try
			{
				// Every address the combo lists is a broadcast or multicast address; any other is pinged alone.
				bool broadcast = cboTarget.Items.Contains(cboTarget.Text);
				foreach (IPAddress target in GetTargets())
				{
					foreach (Echo echo in await PingHelper.GetEchoesAsync(target, broadcast, RequestTimeout))
					{
						labelStatus.Text = echo.Address + ": " + echo.Status + " " + PingHelper.ConvertTimeSpanToString(echo.RoundTripTime);
						// Only successful echoes are kept, and the Contains check keeps an address
						// that answers twice out of the list.
						if (echo.Status == Ping.Status.Success && !NetworkDeviceList.Contains(echo.Address))
						{
							NetworkDeviceList.Add(echo.Address);
							AddDevice(groupDevices, echo.Address.ToString(), echo.Address);
						}
					}
				}
				SerializationHelper.SaveNetworkDeviceList();
			}
			catch (Exception ex)
			{
				labelStatus.Text = "Ping failed: " + ex.Message;
			}
			buttonPing.Enabled = true;
		}

		private IEnumerable<IPAddress> GetTargets()
		{
			return cboTarget.Text.Split(new string[] { " / " }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse);
		}

		private void AddDevice(ListViewGroup group, string text, object tag)
		{
			// A hit on the same text in the same group skips the add, so a device that was both
			// restored and rediscovered is listed once.
			if (listDevices.Items.FindItemsWithText(text, group).Length > 0) return;
			ListViewItem lvi = new ListViewItem(text, group);
			lvi.Tag = tag;
			listDevices.Items.Add(lvi);
		}
		#endregion

		#region Devices Menu
		private void menuAddAgent_Click(object sender, EventArgs e)
		{
			SnmpEntity entity = new SnmpEntity();
			// The dialog fills the new entity in place. On OK it is stored under its ToString
			// text, replacing any agent with the same text.
			if (new frmRemoteConfiguration(entity).ShowDialog(this) == DialogResult.OK)
			{
				AgentDictionary[entity.ToString()] = entity;
				AddDevice(groupAgents, entity.ToString(), entity);
				SerializationHelper.SaveAgentDictionary();
			}
		}

		private void menuEditAgent_Click(object sender, EventArgs e)
		{
			SnmpEntity entity = SelectedAgent;
			if (entity != null && new frmRemoteConfiguration(entity).ShowDialog(this) == DialogResult.OK)
			{
				SerializationHelper.SaveAgentDictionary();
			}
		}

		private void menuRemoveDevice_Click(object sender, EventArgs e)
		{
			if (listDevices.SelectedItems.Count == 0) return;
			ListViewItem lvi = listDevices.SelectedItems[0];
			if (lvi.Tag is SnmpEntity)
			{
				// The row text was the entity's ToString when the row was added, so it serves as
				// the dictionary key.
				AgentDictionary.Remove(lvi.Text);
				SerializationHelper.SaveAgentDictionary();
			}
			else
			{
				// Any row that is not an agent is a device whose Tag is an IPAddress.
				NetworkDeviceList.Remove(lvi.Tag as IPAddress);
				SerializationHelper.SaveNetworkDeviceList();
			}
			listDevices.Items.Remove(lvi);
		}

		private void menuWatchByPing_Click(object sender, EventArgs e)
		{
			if (listDevices.SelectedItems.Count == 0) return;
			object tag = listDevices.SelectedItems[0].Tag;
			// For an agent, the address of its endpoint is watched; for a device, the address
			// itself.
			PingWatchItem item = new PingWatchItem(tag is SnmpEntity ? (tag as SnmpEntity).EndPoint.Address : tag as IPAddress);
			pingWatchItems.Add(item);
			AddWatch(groupPingWatches, item.TargetAddress.ToString(), item);
			SerializationHelper.SavePingWatchItems(pingWatchItems);
		}

		private SnmpEntity SelectedAgent
		{
			// Null when nothing is selected or when the selected row is a plain device.
			get { return listDevices.SelectedItems.Count == 0 ? null : listDevices.SelectedItems[0].Tag as SnmpEntity; }
		}
		#endregion

		#region Query
		/// <summary>
		/// Returns the MIB definition of the IID typed, or null when the loaded MIBs have none.
		/// </summary>
		private MibNode FindNode()
		{
			try
			{
				// A KeyNotFoundException from this lookup means the loaded MIBs have no definition
				// for the IID.
				return mainManager.Mib.GetByIid(textIid.Text);
			}
			catch (KeyNotFoundException)
			{
				return null;
			}
		}

		private void textIid_TextChanged(object sender, EventArgs e)
		{
			// The lookup runs only when SnmpAsync.IsValidHostName accepts the text; otherwise node
			// stays null.
			MibNode node = SnmpAsync.IsValidHostName(textIid.Text) ? FindNode() : null;
			labelNode.Text = node == null ? "No matching definition in loaded MIBs" : node.Name;
			buttonGet.Enabled = node != null;
			// Get works for any defined node, but Get Table only for nodes whose Usage is Table.
			buttonGetTable.Enabled = node != null && node.Usage == Usage.Table;
		}

		private async void buttonGet_Click(object sender, EventArgs e)
		{
			SnmpEntity agent = SelectedAgent;
			if (agent == null) { labelStatus.Text = "Select an agent first."; return; }
			try
			{
				// FindNode runs again at click time, so the request uses whatever IID is typed
				// now.
				ResponseMessage response = await ManagerHelper.GetResponseAsync(mainManager, agent, FindNode(), RequestTimeout);
				listResults.Items.Clear();
				foreach (Variable variable in response.Variables)
				{
					listResults.Items.Add(new ListViewItem(new string[] { variable.GetName(), variable.FormatValue() }));
				}
			}
			catch (Exception ex)
			{
				labelStatus.Text = "Get failed: " + ex.Message;
			}
		}

		private async void buttonGetTable_Click(object sender, EventArgs e)
		{
			SnmpEntity agent = SelectedAgent;
			if (agent == null) { labelStatus.Text = "Select an agent first."; return; }
			try
			{
				Variable[,] table = await ManagerHelper.GetTableAsync(FindNode(), mainManager, agent);
				listResults.Items.Clear();
				// Enumerating the 2-D array visits every cell row by row; empty cells are null and
				// are skipped.
				foreach (Variable variable in table)
				{
					if (variable != null) listResults.Items.Add(new ListViewItem(new string[] { variable.GetName(), variable.FormatValue() }));
				}
			}
			catch (Exception ex)
			{
				labelStatus.Text = "Get table failed: " + ex.Message;
			}
		}

		private void buttonWatchVariable_Click(object sender, EventArgs e)
		{
			// SelectedAgent may be null here and is passed to the dialog as is.
			VariableWatchItemForm form = new VariableWatchItemForm(SelectedAgent, null, textIid.Text, mainManager, mainSmtp);
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				variableWatchItems.Add(form.WatchItem);
				AddWatch(groupVariableWatches, form.WatchItem.AgentEntity + " " + form.WatchItem.Iid, form.WatchItem);
				SerializationHelper.SaveVariableWatchItems(variableWatchItems);
			}
			// The watch dialogs receive the manager, so the listener is restarted in case it was
			// closed.
			StartListener();
		}

		private void buttonWatchTrap_Click(object sender, EventArgs e)
		{
			TrapWatchItemForm form = new TrapWatchItemForm(null, FindNode(), mainManager, mainSmtp);
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				trapWatchItems.Add(form.WatchItem);
				AddWatch(groupTrapWatches, form.WatchItem.TrapOid, form.WatchItem);
				SerializationHelper.SaveTrapWatchItems(trapWatchItems);
			}
			StartListener();
		}
		#endregion

		#region Watches
		private void AddWatch(ListViewGroup group, string text, object item)
		{
			// The second column starts empty and is where ShowWatchResult writes each poll result.
			ListViewItem lvi = new ListViewItem(new string[] { text, string.Empty }, group);
			lvi.Tag = item;
			// The watch keeps its row as Tag, the reverse of lvi.Tag, so polls can update it;
			// anything that is neither a variable nor a ping watch is treated as a trap watch.
			if (item is VariableWatchItem) (item as VariableWatchItem).Tag = lvi;
			else if (item is PingWatchItem) (item as PingWatchItem).Tag = lvi;
			else (item as TrapWatchItem).Tag = lvi;
			listWatches.Items.Add(lvi);
		}

		private void menuEditWatch_Click(object sender, EventArgs e)
		{
			if (listWatches.SelectedItems.Count == 0) return;
			object item = listWatches.SelectedItems[0].Tag;
			// A ping watch has no editor.
			if (item is VariableWatchItem && new VariableWatchItemForm(null, item as VariableWatchItem, (item as VariableWatchItem).Iid, mainManager, mainSmtp).ShowDialog(this) == DialogResult.OK)
			{
				// The dialog edits the watch in place, so saving the list is enough.
				SerializationHelper.SaveVariableWatchItems(variableWatchItems);
			}
			else if (item is TrapWatchItem && new TrapWatchItemForm(item as TrapWatchItem, null, mainManager, mainSmtp).ShowDialog(this) == DialogResult.OK)
			{
				SerializationHelper.SaveTrapWatchItems(trapWatchItems);
			}
			StartListener();
		}

		private void menuRemoveWatch_Click(object sender, EventArgs e)
		{
			if (listWatches.SelectedItems.Count == 0) return;
			ListViewItem lvi = listWatches.SelectedItems[0];
			if (lvi.Tag is VariableWatchItem)
			{
				variableWatchItems.Remove(lvi.Tag as VariableWatchItem);
				SerializationHelper.SaveVariableWatchItems(variableWatchItems);
			}
			else if (lvi.Tag is PingWatchItem)
			{
				pingWatchItems.Remove(lvi.Tag as PingWatchItem);
				SerializationHelper.SavePingWatchItems(pingWatchItems);
			}
			else
			{
				trapWatchItems.Remove(lvi.Tag as TrapWatchItem);
				SerializationHelper.SaveTrapWatchItems(trapWatchItems);
			}
			listWatches.Items.Remove(lvi);
		}

		/// <summary>
		/// Shows the last result of a watch; a failed one is greyed.
		/// </summary>
		private void ShowWatchResult(ListViewItem lvi, string text, bool failed)
		{
			lvi.SubItems[1].Text = text;
			// A failed or exceeded result greys the row.
			if (failed) lvi.Disable();
			else
			{
				// Resetting to the list's colours undoes an earlier grey once a poll succeeds.
				lvi.BackColor = listWatches.BackColor;
				lvi.ForeColor = listWatches.ForeColor;
			}
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// A watch is polled when the count is a multiple of its Interval; with Interval 5 that
			// is ticks 5, 10, 15 and so on. The polls are async void and are not awaited, so slow
			// ones overlap later ticks.
			elapsedSeconds++;
			foreach (VariableWatchItem item in variableWatchItems)
			{
				if (elapsedSeconds % item.Interval == 0) PollVariable(item);
			}
			foreach (PingWatchItem item in pingWatchItems)
			{
				if (elapsedSeconds % item.Interval == 0) PollPing(item);
			}

			TrialManager.CheckTrialPeriodically();

			// For example, with EmailRateLimiter 60 and a mail sent at 10:00:00, a warning raised
			// at 10:00:30 waits until the first tick at or after 10:01:00; warnings meanwhile keep
			// accumulating.
			if ((variableLimitWarnings.Count > 0 || pingFailedWarnings.Count > 0 || !trapEmailBuffer.IsEmpty)
				&& (DateTime.Now - lastEmail).TotalSeconds >= Settings.Default.EmailRateLimiter)
			{
				// Copying before clearing gives the task a fixed snapshot while the UI thread
				// records new warnings into the emptied dictionaries.
				Dictionary<VariableWatchItem, string> variableWarnings = new Dictionary<VariableWatchItem, string>(variableLimitWarnings);
				Dictionary<PingWatchItem, Ping.Status> pingWarnings = new Dictionary<PingWatchItem, Ping.Status>(pingFailedWarnings);
				variableLimitWarnings.Clear();
				pingFailedWarnings.Clear();
				// The time is set before sending, so a failed send also counts toward the rate
				// limit.
				lastEmail = DateTime.Now;
				Task.Run(() =>
				{
					try
					{
						SmtpHelper.SendWatchEmail(mainSmtp, variableWarnings, pingWarnings, trapEmailBuffer);
					}
					catch (Exception ex)
					{
						// The catch runs on a thread-pool thread, so the label is updated through
						// BeginInvoke on the UI thread.
						BeginInvoke(new Action(() => labelStatus.Text = "Alert e-mail failed: " + ex.Message));
					}
				});
			}
		}

		private async void PollVariable(VariableWatchItem item)
		{
			ListViewItem lvi = item.Tag as ListViewItem;
			try
			{
				// After the await, execution resumes on the UI thread, so the warning dictionary
				// and the row are touched only there.
				ResponseMessage response = await ManagerHelper.GetResponseAsync(mainManager, item.AgentEntity, mainManager.Mib.GetByIid(item.Iid), RequestTimeout);
				string value = response.Variables[0].Value.ToString();
				bool exceeded;
				// The limit settings are read together under the item's SyncRoot lock.
				lock (item.SyncRoot)
				{
					// Numerical types compare as decimals; others compare ordinally as strings.
					// For example, the value "85" against limit 80 with GreaterThan gives
					// comparison 1, so exceeded is true. A value that decimal.Parse cannot read
					// goes to the catch.
					int comparison = EnumHelper.IsValueTypeNumerical(item.ObjectValueType)
						? decimal.Parse(value).CompareTo(item.LimitCompareValueNumerical) : string.CompareOrdinal(value, item.LimitCompareValue);
					exceeded = item.LimitEnabled && Compare(comparison, item.LimitCompareType);
				}
				// Mail is queued only when the watch asks for it; the row is marked either way.
				if (exceeded && item.SendEmail) variableLimitWarnings[item] = value;
				ShowWatchResult(lvi, value + (exceeded ? " (limit)" : string.Empty), exceeded);
			}
			catch (Exception ex)
			{
				ShowWatchResult(lvi, ex.Message, true);
			}
		}

		/// <summary>
		/// This maps the sign of a CompareTo result onto the watch's compare type; an unknown type
		/// never counts as exceeded.
		/// </summary>
		private static bool Compare(int comparison, CompareType compareType)
		{
			switch (compareType)
			{
				case CompareType.LessThan: return comparison < 0;
				case CompareType.GreaterThan: return comparison > 0;
				case CompareType.Equal: return comparison == 0;
				case CompareType.NotEqual: return comparison != 0;
				default: return false;
			}
		}

		private async void PollPing(PingWatchItem item)
		{
			ListViewItem lvi = item.Tag as ListViewItem;
			try
			{
				// Not broadcast, so only the first echo is used.
				Echo echo = (await PingHelper.GetEchoesAsync(item.TargetAddress, false, item.Timeout))[0];
				// Every failed status is recorded for mail, overwriting an earlier failure of the
				// same watch.
				if (echo.Status != Ping.Status.Success && item.SendEmail) pingFailedWarnings[item] = echo.Status;
				ShowWatchResult(lvi, echo.Status + " " + PingHelper.ConvertTimeSpanToString(echo.RoundTripTime), echo.Status != Ping.Status.Success);
			}
			catch (Exception ex)
			{
				ShowWatchResult(lvi, ex.Message, true);
			}
		}
		#endregion

		#region Manager Events
		/// <summary>
		/// Matches incoming traps and informs with the trap watches: watched ones are shown and mailed as the
		/// watch says, others are shown.
		/// </summary>
		private void mainManager_Message(object sender, MessageEventArgs e)
		{
			// Events that carry no messages are ignored.
			if (e.Messages == null) return;
			foreach (MessageBase message in e.Messages)
			{
				// Only notifications are handled; responses and other message types are skipped.
				if (!(message is Trap1Message || message is Trap2Message || message is InformMessage)) continue;
				// An SNMPv3 notification that failed the security checks (an inform out of the time window) was answered
				// with a report; the sender sends it again.
				if (message is StandardMessage && (message as StandardMessage).Security.ReportFlag != ReportType.None) continue;
				bool matched = false, display = false, email = false;
				// The flags are OR-ed over every matching watch, so one watch with DisplayTrap
				// shows the message and one with SendEmail queues it once. Unmatched messages are
				// always shown; matched ones whose watches all turn display off are hidden.
				foreach (TrapWatchItem item in trapWatchItems)
				{
					if (!Matches(item, message)) continue;
					matched = true;
					display |= item.DisplayTrap;
					email |= item.SendEmail;
				}
				if (email) trapEmailBuffer.Enqueue(message);
				if (display || !matched)
				{
					// New rows go to the top, so the newest is first; a message with no origin
					// gets an empty origin column.
					listTraps.Items.Insert(0, new ListViewItem(new string[] { DateTime.Now.ToString(), message.Origin == null ? string.Empty : message.Origin.ToString(),
						message.GetType().Name, GetTrapText(message) }));
				}
			}
		}

		private static bool Matches(TrapWatchItem item, MessageBase message)
		{
			Trap1Message trap1 = message as Trap1Message;
			// For example, a watch for generic 6, specific 3 matches only SNMPv1 traps from the
			// same enterprise with specific 3; a watch for any other generic trap ignores the
			// specific trap.
			if (item.IsVersionOne)
			{
				// The specific trap counts only for enterprise-specific traps (generic trap 6).
				return trap1 != null && trap1.Enterprise == item.TrapOid && trap1.GenericTrap == item.GenericTrap
					&& (item.GenericTrap != 6 || trap1.SpecificTrap == item.SpecificTrap);
			}
			// A non-SNMPv1 watch compares trap OID text, so SNMPv1 traps never match it.
			return trap1 == null && GetTrapText(message) == item.TrapOid;
		}

		/// <summary>
		/// The enterprise and generic trap of an SNMPv1 trap, else the trap OID (an inform carries it in snmpTrapOID.0).
		/// </summary>
		private static string GetTrapText(MessageBase message)
		{
			if (message is Trap1Message)
			{
				Trap1Message trap1 = message as Trap1Message;
				// GenericTrapStrings is indexed by the generic trap number; for generic 6,
				// specific 3 this yields "<enterprise> <generic text> 3".
				return trap1.Enterprise + " " + ManagerHelper.GenericTrapStrings[trap1.GenericTrap] + (trap1.GenericTrap == 6 ? " " + trap1.SpecificTrap : string.Empty);
			}
			if (message is Trap2Message) return (message as Trap2Message).Oid;
			Variable[] trapOid = message.Variables.GetByIid(SnmpTrapOidIid);
			// When an inform lacks snmpTrapOID.0, the result is an empty string, which matches
			// only a watch whose TrapOid is empty.
			return trapOid.Length > 0 ? trapOid[0].Value.ToString() : string.Empty;
		}

		/// <summary>
		/// Writes one CSV line per message sent or received when a log file is set.
		/// </summary>
		private void mainManager_Log(object sender, LogEventArgs e)
		{
			// An empty path turns logging off.
			if (string.IsNullOrEmpty(Settings.Default.CsvLogFilePath)) return;
			try
			{
				// Fields: a round-trip ("o") timestamp, delivery status, message type, version,
				// origin and destination. Convert.ToString gives an empty field for a null
				// endpoint.
				File.AppendAllText(Settings.Default.CsvLogFilePath, string.Join(",", new string[] { DateTime.Now.ToString("o"),
					e.Message.DeliveryStatus.ToString(), e.Message.GetType().Name, e.Message.Version.ToString(),
					Convert.ToString(e.Message.Origin), Convert.ToString(e.Message.Destination) }) + "\r\n");
			}
			catch (IOException ex)
			{
				// Only I/O failures are reported; the message itself is unaffected.
				labelStatus.Text = "CSV log failed: " + ex.Message;
			}
		}
		#endregion
	}
}
