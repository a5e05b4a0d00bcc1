/*
 * Options dialog for the trap/inform listener, email notifications and the CSV log. The
 * constructor copies values from Settings.Default into the controls, and the address combo and
 * port box then keep a private IPEndPoint current as the user edits. On OK, that endpoint is
 * checked for collisions before every value is written back and saved. The server, authoritative
 * engine and trap user links each open their own dialog, and on OK that dialog's result is
 * persisted through SerializationHelper straight away, independent of this form's OK or Cancel.
 */
using System;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Briderix.Mail;
using Briderix.Snmp;
using Briderix.Snmp.Samples.Properties;

namespace Briderix.Snmp.Samples
{
    /// <summary>
    /// Form containing preference settings.
    /// </summary>
    public partial class OptionsForm : Form
    {
        private const string InformSecurityToolTip = "Configure SNMPv3 Inform Credentials";
        private const string TrapSecurityToolTip = "Edit SNMPv3 Trap Credentials";
        private const string EmailRateLimiterToolTip = "In Seconds";

        /// <summary>
        /// Local IPEndPoint instance.
        /// </summary>
        IPEndPoint _endpoint;

        /// <summary>
        /// Smtp instance.
        /// </summary>
        Smtp _smtp;

        /// <summary>
        /// Manager instance.
        /// </summary>
        Manager _manager;
        
        /// <summary>
        /// OptionsForm constructor. 
        /// </summary>
        /// <param name="mainSmtp">SMTP settings.</param>
        /// <param name="mainManager">SNMP manager.</param>
        /// <param name="emailOnly">True, indicates configure email settings only; otherwise false.</param>
        public OptionsForm(Smtp mainSmtp, Manager mainManager, bool emailOnly)
        {
            InitializeComponent();
            _smtp = mainSmtp;
            _manager = mainManager;
            
            // A stored address that IPAddress.Parse cannot read throws here, before any control is
            // filled.
            _endpoint = new IPEndPoint(IPAddress.Parse(Settings.Default.ListenerLocalAddress), Settings.Default.ListenerLocalPort);            
            AddressHelper.FillLocalAddressCombo(cboListenerAddress);            
            // The ValueChanged handler is already wired by InitializeComponent, so this also
            // writes the port into _endpoint. The box allows 1 to 65535, and a stored port outside
            // that range throws when assigned.
            nudListenerPort.Value = Settings.Default.ListenerLocalPort;
            // Membership is tested with IPAddress equality and the row is found by its text. If
            // the stored address is not offered, the selection stays as FillLocalAddressCombo left
            // it, while _endpoint keeps the stored address.
            if (cboListenerAddress.Items.Contains(_endpoint.Address))
                cboListenerAddress.SelectedIndex = cboListenerAddress.FindStringExact(_endpoint.Address.ToString());
            
            chkBoxUseDualMode.Checked = Settings.Default.ListenerUseDualMode;
            ConfigureCheckboxForDualMode();
            // Wired only after the initial selection, so selecting the stored address above does
            // not run the handler.
            cboListenerAddress.SelectedIndexChanged += new EventHandler(cboListenerAddress_SelectedIndexChanged);
            
            textToAddress.Text = Settings.Default.ToAddress;
            textFromAddress.Text = Settings.Default.FromAddress;
            numericUpDownEmailRateLimiter.Value = Settings.Default.EmailRateLimiter;
            textBoxCsvLogFilePath.Text = Settings.Default.CsvLogFilePath;
            
            // Manually add tool tips.
            toolTip.SetToolTip(linkLabelConfigAuthEngine, InformSecurityToolTip);
            toolTip.SetToolTip(linkLabelEditTrapsUsers, TrapSecurityToolTip);
            toolTip.SetToolTip(numericUpDownEmailRateLimiter, EmailRateLimiterToolTip);
            
            // Set controls if email only! Disable manager logging configuration too.
            if (emailOnly)
            {
                // Disabling a group box disables its children. Their loaded values are still
                // written back unchanged when OK saves.
                groupBoxListenerConfig.Enabled = false;
                groupBoxLogging.Enabled = false;
            }
        }
        
        /// <summary>
        /// OK button; invokes the new configurations.
        /// </summary>
        void OKButton_Click(object sender, EventArgs e)
        {
            _manager.Close();
                        
        	// Verify no conflicting addresses. Disable otherwise.
            System.Collections.Generic.List<System.Net.IPEndPoint> used;
            // A true result is reported as the chosen endpoint itself being taken. Otherwise, any
            // endpoints returned in used are listed as a warning.
            var listening = AddressHelper.CheckLocalEndPointCollision(_endpoint, chkBoxUseDualMode.Checked, out used);
            if (listening)
            {
            	var message = _endpoint.ToString() + " is currently in use by another application or service. To receive traps/informs, select another address, or close the conflicting application/service. Select a different address?";
            	var result = MessageBox.Show(message, "Address already in use", MessageBoxButtons.YesNo, MessageBoxIcon.Error);
            	if (result == DialogResult.Yes)
            	{
                	// Clearing DialogResult keeps the dialog open even though the button's
                	// DialogResult is OK, so the user can pick another address and nothing is
                	// saved.
                	DialogResult = DialogResult.None;
                	return;
            	}
            }
            else if (used != null && used.Count > 0)
            {
                var sb = new StringBuilder("The following addresses are currently in use by another application or service; traps or informs sent to them will not be received by this application. To receive traps or informs these addresses, close/stop the conflicting application/service.");
                foreach (var ip in used)
                {
                    sb.AppendLine();
                    sb.Append(ip.ToString());
                }
                sb.AppendLine();
                sb.Append("Choose a different address?");
                // The caption is singular only when exactly one endpoint collides.
                var result = MessageBox.Show(sb.ToString(), used.Count == 1 ? "Address already in use" : "Addresses already in use", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                {
                    DialogResult = DialogResult.None;
                    return;
                }
            }
               
            // Save settings to file.
            Settings.Default.ListenerLocalAddress = _endpoint.Address.ToString();
            // The saved port comes from _endpoint, which the ValueChanged handler keeps equal to
            // the port box.
            Settings.Default.ListenerLocalPort = _endpoint.Port;
            Settings.Default.ListenerUseDualMode = chkBoxUseDualMode.Checked;           
            Settings.Default.ToAddress = textToAddress.Text;
            Settings.Default.FromAddress = textFromAddress.Text;
            // The box ranges from 0 to 999999, so the decimal always fits in an int.
            Settings.Default.EmailRateLimiter = Convert.ToInt32(numericUpDownEmailRateLimiter.Value);
            Settings.Default.CsvLogFilePath = textBoxCsvLogFilePath.Text;
            Settings.Default.Save();
        }

        /// <summary>
        /// Configure smtp server.
        /// </summary>
        void btnEditServerConfig_Click(object sender, EventArgs e)
        {
            var login = new ServerLoginForm(_smtp);
            login.DisableOAuth2 = true;
            // The session is saved only on OK; a cancelled edit leaves the stored session
            // untouched.
            if (login.ShowDialog() == DialogResult.OK)
            { 
                // The dialog has written the edited session back to _smtp; it is saved for the
                // next start.
                SerializationHelper.SaveSmtpSession(_smtp.Session);
            }
        }

        /// <summary>
        /// Configure the authoritative engine (SNMPv3).        
        /// </summary>
        void linkLabelConfigAuthEngine_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The manager's engine object is handed to the dialog as is. Only an OK result
            // persists the manager's security settings.
            var authEngine = new frmAuthoritativeEngine(_manager.Security.AuthoritativeEngine);
            if (authEngine.ShowDialog() == DialogResult.OK)
            {
                SerializationHelper.SaveManagerSessionSecurity(_manager.Security);
            }
        }

        /// <summary>
        /// Configure the users (SNMPv3).
        /// </summary>
        void linkLabelEditTrapsUsers_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            var trapSettings = new TrapUsersForm(_manager.Security.TrapUsers);
            if (trapSettings.ShowDialog() == DialogResult.OK)
            {
                // The swap happens under the current collection's SyncRoot, so code locking that
                // same object never sees the reference change while it holds the lock.
                lock (_manager.Security.TrapUsers.SyncRoot)
                {
                    // Set the new users.
                    _manager.Security.TrapUsers = trapSettings.TrapUsers;
                }

                SerializationHelper.SaveManagerSessionSecurity(_manager.Security);
            }
        }

        void cboListenerAddress_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Combo items are IPAddress instances, so the cast matches what FillLocalAddressCombo
            // added. The dual mode box is re-evaluated for the new address.
            _endpoint.Address = (IPAddress) cboListenerAddress.SelectedItem;
            
            ConfigureCheckboxForDualMode();
        }

        void nudListenerPort_ValueChanged(object sender, EventArgs e)
        {
            _endpoint.Port = Convert.ToInt32(nudListenerPort.Value);
        }

        void buttonBrowseLog_Click(object sender, EventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Title = "Specify CSV Log File";
            dlg.Filter = "CSV file (*.csv)|*.csv";
            // Existence checks are off so the user can name a file that does not exist yet.
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = false;
            dlg.DefaultExt = "csv";
            dlg.FileName = "log.csv";

            if (dlg.ShowDialog() == DialogResult.OK)
            { 
                textBoxCsvLogFilePath.Text = dlg.FileName;
            }
        }

		/// <summary>
		/// Allow only the Any address to use dual mode; all others are single mode (simpler).
		/// </summary>
		void ConfigureCheckboxForDualMode()
		{
            var isDualMode = _endpoint.Address.ToString() == IPAddress.IPv6Any.ToString();
 			if (isDualMode == false)
			    chkBoxUseDualMode.Checked = false;
			chkBoxUseDualMode.Enabled = isDualMode;
		}
    }
}
