/*
 * Builds or edits a TrapWatchItem, the filter settings for one trap. The constructor fills the
 * generic trap choices, then Setup either loads an existing item with its identifying fields
 * locked or prefills a new one from a MIB node. Each change to the version, the OID text or the
 * generic trap runs ValidateData, which sets tooltips and enables OK only when the inputs pass. On
 * OK, buttonOk_Click checks the OID again; in add mode it creates the item, and in edit mode it
 * updates only the email and display flags. The notification link opens TrapUsersForm and, on OK,
 * swaps the edited trap users into the manager's security and saves it.
 */
using System;
using Briderix.Mail;
using Briderix.Snmp.SimpleType;
using System.ComponentModel;
using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Provides a 'form' to add a trap watch item based on the given parameters of the form provided in the constructor.
	/// </summary>
	public class TrapWatchItemForm : Form
	{
		#region Constants
		/// <summary>
		/// Each of these texts serves both as a message box caption in buttonOk_Click and as
		/// tooltip text in ValidateData.
		/// </summary>
		private const string INVALID_OID_MESSAGE_BOX_TEXT = "Invalid Trap OID";
		private const string INVALID_ENTERPRISE_MESSAGE_BOX_TEXT = "Invalid Enterprise OID";
		private const string NO_GENERIC_TRAP_MESSAGE_BOX_TEXT = "No Generic Trap Specified";
		#endregion

		#region Member Variables
		readonly Manager m_Manager;
		private readonly Smtp m_Smtp;
		/// <summary>
		/// Null in add mode until OK succeeds; in edit mode it is the caller's item, changed in
		/// place.
		/// </summary>
		TrapWatchItem m_WatchItem;
		private IContainer components = null;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label labelEnterprise;
		private System.Windows.Forms.TextBox textOid;
		private System.Windows.Forms.Label labelSpecific;
		private System.Windows.Forms.CheckBox checkSendEmail;
		private System.Windows.Forms.CheckBox checkDisplayTrap;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.Label labelGenericTrap;
		private System.Windows.Forms.LinkLabel lblNotificationInfo;
		private System.Windows.Forms.ComboBox cboGenericTrap;
		private System.Windows.Forms.RadioButton radioV1;
		private System.Windows.Forms.RadioButton radioV2;
		private System.Windows.Forms.NumericUpDown nudSpecificTrap;
		private ToolTip toolTip;
		#endregion

		#region Public Interface
		/// <summary>
		/// Gets the trap watch item specified by this form.
		/// </summary>
		/// <value></value>
		public TrapWatchItem WatchItem
		{
			get { return m_WatchItem; }
			private set { m_WatchItem = value; }
		}
		#endregion

		#region Construction/Destruction
		/// <summary>
		/// Creates a new trap watch item form.
		/// </summary>
		/// <param name="currentWatchItem">Specify null to create a new watch item with the identifier selected in the mib selector, else an existing watch item to edit.</param>
		/// <param name="selectedMibNode">The MIB node selected in the MIB selector to be watched.</param>
		/// <param name="mainManager">The manager executing this form.</param>
		/// <param name="mainSmtp">The smtp object executing this form.</param>
		public TrapWatchItemForm(TrapWatchItem currentWatchItem, MibNode selectedMibNode, Manager mainManager, Smtp mainSmtp)
		{
			InitializeComponent();
			this.m_Manager = mainManager;
			this.m_Smtp = mainSmtp;
			// compile the generic trap strings
			this.cboGenericTrap.Items.AddRange(SnmpAsync.TrapTypeNames);
			// prepare the link info hyperlink
			this.lblNotificationInfo.LinkArea = new LinkArea(this.lblNotificationInfo.Text.IndexOf("configured"), "configured".Length);
			// Setup runs after InitializeComponent has wired the handlers, so the values it sets
			// fire ValidateData and the other change handlers.
			Setup(currentWatchItem, selectedMibNode); // setup the form according to the input criteria
		}
		#endregion

		#region Event Handlers
		//Verifies the form data and prepares the intended trap watch item
		private void buttonOk_Click(object sender, EventArgs e)
		{
			try // verify Id
			{
				// The Id constructor serves only as a check; an ArgumentException from it means
				// the text is rejected as an OID.
				new Id(this.textOid.Text);
			}
			catch (ArgumentException ex) // notify user of invalid Id
			{
				// provide error dialog according to version
				if (this.radioV1.Checked) { MessageBox.Show(ex.Message, INVALID_ENTERPRISE_MESSAGE_BOX_TEXT, MessageBoxButtons.OK, MessageBoxIcon.Hand); }
				else { MessageBox.Show(ex.Message, INVALID_OID_MESSAGE_BOX_TEXT, MessageBoxButtons.OK, MessageBoxIcon.Hand); }
				// buttonOk has DialogResult OK, so resetting it to None keeps the dialog open for
				// correction.
				DialogResult = DialogResult.None;
				return;
			}
			// check values and save inputs
			if (m_WatchItem == null)
			{
				// Only add mode fills the identifying fields; in edit mode those controls are read
				// only, so just the two flags below are copied.
				m_WatchItem = new TrapWatchItem();
				m_WatchItem.TrapOid = this.textOid.Text;
				m_WatchItem.IsVersionOne = radioV1.Checked;
				if (m_WatchItem.IsVersionOne)
				{ // we need to include generic and specific data
					// The generic trap is stored as the combo box index into
					// SnmpAsync.TrapTypeNames, and Setup restores it the same way; an SNMPv2+ item
					// keeps the constructor defaults of 0.
					m_WatchItem.GenericTrap = this.cboGenericTrap.SelectedIndex;
					m_WatchItem.SpecificTrap = Convert.ToInt32(this.nudSpecificTrap.Value);
				}
			}
			m_WatchItem.SendEmail = this.checkSendEmail.Checked;
			m_WatchItem.DisplayTrap = this.checkDisplayTrap.Checked;
		}

		private void ProtocolChanged(object sender, EventArgs e)
		{ // show/hide generic specific trap controls
			// Both radio buttons are wired to this handler, so one switch runs it twice, once for
			// each button that changed; the result depends only on radioV1.
			if (radioV1.Checked)
			{
				labelEnterprise.Text = "Enterprise:";
				labelSpecific.Visible = true;
				nudSpecificTrap.Visible = true;
				labelGenericTrap.Visible = true;
				cboGenericTrap.Visible = true;
				lblNotificationInfo.Visible = false;
			}
			else
			{
				labelEnterprise.Text = "Trap Oid:";
				labelSpecific.Visible = false;
				nudSpecificTrap.Visible = false;
				labelGenericTrap.Visible = false;
				cboGenericTrap.Visible = false;
				lblNotificationInfo.Visible = true;
			}
			ValidateData(); // the validity of the form may be affected
		}

		private void SourceChanged(object sender, EventArgs e) { ValidateData(); }

		private void cboGenericTrap_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Example: in add mode, choosing index 6 enables the specific trap box and any other
			// index disables it; in edit mode the combo box is disabled, so the box stays disabled
			// whatever the index.
			this.nudSpecificTrap.Enabled = this.cboGenericTrap.Enabled && this.cboGenericTrap.SelectedIndex == 6; // only value six indicates a specific trap
			ValidateData();
		}

		/// <summary>
		/// Wired to CheckedChanged, so it also runs when Setup loads the item's SendEmail value, if
		/// that changes the check state.
		/// </summary>
		void ptipTriggerMail_Click(object sender, EventArgs e) { SmtpHelper.ValidateEmailConfig(this.m_Smtp, this.m_Manager, sender as CheckBox); }

		private bool ValidateData()
		{ // validate fields and activate button
			bool showError = false;
			// Clearing all tooltips first keeps a message from an earlier failed check from
			// staying after the input is fixed.
			this.toolTip.RemoveAll();
			// The OID text must pass SnmpAsync.IsValidHostName; the assignment inside the
			// condition records the outcome in showError.
			if (showError = !SnmpAsync.IsValidHostName(this.textOid.Text))
			{
				if (this.radioV1.Checked) { this.toolTip.SetToolTip(this.textOid, INVALID_ENTERPRISE_MESSAGE_BOX_TEXT); }
				else { this.toolTip.SetToolTip(this.textOid, INVALID_OID_MESSAGE_BOX_TEXT); }
			}
			else
			{
				// Only SNMPv1 needs a generic trap; a SelectedIndex of -1 means none is chosen,
				// which Setup avoids in add mode by selecting index 0.
				if (this.radioV1.Checked) { if (showError = this.cboGenericTrap.SelectedIndex == -1) { this.toolTip.SetToolTip(this.cboGenericTrap, NO_GENERIC_TRAP_MESSAGE_BOX_TEXT); } }
			}
			// OK is enabled exactly when the method returns true.
			buttonOk.Enabled = !showError;
			return !showError;
		}

		private void lblNotificationInfo_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{ // show the trap users form, then update the manager's security
			// The trap users form edits a clone, so the manager's list is replaced only on OK.
			TrapUsersForm custForm = new TrapUsersForm(this.m_Manager.Security.TrapUsers);
			if (custForm.ShowDialog() == DialogResult.OK)
			{
				// The lock is taken on the old list's SyncRoot while the new list is assigned.
				lock(this.m_Manager.Security.TrapUsers.SyncRoot) { this.m_Manager.Security.TrapUsers = custForm.TrapUsers; }
				// The security is saved after the swap, so the saved copy holds the edited list.
				SerializationHelper.SaveManagerSessionSecurity(this.m_Manager.Security);
			}
		}

		#endregion


		#region Setup Functions
		private void Setup(TrapWatchItem currentWatchItem, MibNode selectedMibNode)
		{
			if (currentWatchItem != null)
			{ // we assume we're editting the watch item
				Text = "Edit Trap Watch";
				buttonOk.Text = "Save";
				// these parameters are read only in edit
				// if they are editable create a "new" a watch item!!!
				this.radioV1.Enabled = this.radioV2.Enabled = this.textOid.Enabled = this.cboGenericTrap.Enabled = this.nudSpecificTrap.Enabled = false;
				// The identifying controls are disabled before values are loaded, so the generic
				// trap change handler also leaves the specific trap box disabled.
				WatchItem = currentWatchItem;
				this.textOid.Text = WatchItem.TrapOid; // set oid and version according to values of current watch item				
				if (WatchItem.IsVersionOne)
				{ // set values according to current watch item values
					this.radioV1.Checked = true;
					this.cboGenericTrap.SelectedIndex = WatchItem.GenericTrap;
					this.nudSpecificTrap.Value = WatchItem.SpecificTrap;
				}
				else { this.radioV2.Checked = true; }
				this.checkSendEmail.Checked = WatchItem.SendEmail;
				this.checkDisplayTrap.Checked = WatchItem.DisplayTrap;
			}
			else
			{
				// Index 0 gives a new item a generic trap from the start, so ValidateData's check
				// for -1 passes.
				this.cboGenericTrap.SelectedIndex = 0; // set default generic trap type
				if (!ReferenceEquals(selectedMibNode, null))
				{ // notifications are watched as SNMPv2+ traps
					// A notification type node switches the form to SNMPv2+, while other nodes
					// keep the SNMPv1 default set in InitializeComponent; in both cases the node's
					// OID fills the text box.
					if (selectedMibNode.Usage == Usage.NotificationType) { this.radioV2.Checked = true; }
					this.textOid.Text = selectedMibNode.Oid;
				}
			}
		}
		#endregion

		#region Clean-up Overrides
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrapWatchItemForm));
			this.label1 = new System.Windows.Forms.Label();
			this.labelEnterprise = new System.Windows.Forms.Label();
			this.textOid = new System.Windows.Forms.TextBox();
			this.labelSpecific = new System.Windows.Forms.Label();
			this.checkSendEmail = new System.Windows.Forms.CheckBox();
			this.checkDisplayTrap = new System.Windows.Forms.CheckBox();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOk = new System.Windows.Forms.Button();
			this.labelGenericTrap = new System.Windows.Forms.Label();
			this.lblNotificationInfo = new System.Windows.Forms.LinkLabel();
			this.cboGenericTrap = new System.Windows.Forms.ComboBox();
			this.radioV1 = new System.Windows.Forms.RadioButton();
			this.radioV2 = new System.Windows.Forms.RadioButton();
			this.nudSpecificTrap = new System.Windows.Forms.NumericUpDown();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			((System.ComponentModel.ISupportInitialize) (this.nudSpecificTrap)).BeginInit();

			this.SuspendLayout();

			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(45, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Version:";

			this.labelEnterprise.AutoSize = true;
			this.labelEnterprise.Location = new System.Drawing.Point(12, 39);
			this.labelEnterprise.Name = "labelEnterprise";
			this.labelEnterprise.Size = new System.Drawing.Size(57, 13);
			this.labelEnterprise.TabIndex = 4;
			this.labelEnterprise.Text = "Enterprise:";

			this.textOid.Location = new System.Drawing.Point(90, 36);
			this.textOid.Name = "textOid";
			this.textOid.Size = new System.Drawing.Size(167, 20);
			this.textOid.TabIndex = 5;
			this.textOid.TextChanged += new System.EventHandler(this.SourceChanged);

			this.labelSpecific.AutoSize = true;
			this.labelSpecific.Location = new System.Drawing.Point(12, 91);
			this.labelSpecific.Name = "labelSpecific";
			this.labelSpecific.Size = new System.Drawing.Size(73, 13);
			this.labelSpecific.TabIndex = 8;
			this.labelSpecific.Text = "Specific Trap:";

			this.checkSendEmail.AutoSize = true;
			this.checkSendEmail.Location = new System.Drawing.Point(15, 118);
			this.checkSendEmail.Name = "checkSendEmail";
			this.checkSendEmail.Size = new System.Drawing.Size(79, 17);
			this.checkSendEmail.TabIndex = 11;
			this.checkSendEmail.Text = "Send Email";
			this.checkSendEmail.UseVisualStyleBackColor = true;
			this.checkSendEmail.CheckedChanged += new System.EventHandler(this.ptipTriggerMail_Click);

			this.checkDisplayTrap.AutoSize = true;
			this.checkDisplayTrap.Location = new System.Drawing.Point(172, 118);
			this.checkDisplayTrap.Name = "checkDisplayTrap";
			this.checkDisplayTrap.Size = new System.Drawing.Size(85, 17);
			this.checkDisplayTrap.TabIndex = 12;
			this.checkDisplayTrap.Text = "Display Trap";
			this.checkDisplayTrap.UseVisualStyleBackColor = true;

			this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(182, 152);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 14;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;

			this.buttonOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(101, 152);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 13;
			this.buttonOk.Text = "Add";
			this.buttonOk.UseVisualStyleBackColor = true;
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);

			this.labelGenericTrap.AutoSize = true;
			this.labelGenericTrap.Location = new System.Drawing.Point(12, 65);
			this.labelGenericTrap.Name = "labelGenericTrap";
			this.labelGenericTrap.Size = new System.Drawing.Size(72, 13);
			this.labelGenericTrap.TabIndex = 6;
			this.labelGenericTrap.Text = "Generic Trap:";

			this.lblNotificationInfo.ActiveLinkColor = System.Drawing.Color.Black;
			this.lblNotificationInfo.AutoSize = true;
			this.lblNotificationInfo.LinkColor = System.Drawing.Color.Black;
			this.lblNotificationInfo.Location = new System.Drawing.Point(12, 59);
			this.lblNotificationInfo.Name = "lblNotificationInfo";
			this.lblNotificationInfo.Size = new System.Drawing.Size(241, 39);
			this.lblNotificationInfo.TabIndex = 10;
			this.lblNotificationInfo.TabStop = true;
			this.lblNotificationInfo.Text = "To receive SNMPV3 traps, the originating Agent's\r\nEngine ID and the credentials used to generate\r\nthe trap must be configured.";
			this.lblNotificationInfo.Visible = false;
			this.lblNotificationInfo.VisitedLinkColor = System.Drawing.Color.Black;
			this.lblNotificationInfo.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblNotificationInfo_LinkClicked);

			this.cboGenericTrap.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboGenericTrap.FormattingEnabled = true;
			this.cboGenericTrap.Location = new System.Drawing.Point(90, 62);
			this.cboGenericTrap.Name = "cboGenericTrap";
			this.cboGenericTrap.Size = new System.Drawing.Size(167, 21);
			this.cboGenericTrap.TabIndex = 7;
			this.cboGenericTrap.SelectedIndexChanged += new System.EventHandler(this.cboGenericTrap_SelectedIndexChanged);

			this.radioV1.AutoSize = true;
			this.radioV1.Checked = true;
			this.radioV1.Location = new System.Drawing.Point(101, 13);
			this.radioV1.Name = "radioV1";
			this.radioV1.Size = new System.Drawing.Size(68, 17);
			this.radioV1.TabIndex = 2;
			this.radioV1.TabStop = true;
			this.radioV1.Text = "SNMPv1";
			this.radioV1.UseVisualStyleBackColor = true;
			this.radioV1.CheckedChanged += new System.EventHandler(this.ProtocolChanged);

			this.radioV2.AutoSize = true;
			this.radioV2.Location = new System.Drawing.Point(175, 13);
			this.radioV2.Name = "radioV2";
			this.radioV2.Size = new System.Drawing.Size(74, 17);
			this.radioV2.TabIndex = 3;
			this.radioV2.Text = "SNMPv2+";
			this.radioV2.UseVisualStyleBackColor = true;
			this.radioV2.CheckedChanged += new System.EventHandler(this.ProtocolChanged);

			this.nudSpecificTrap.Location = new System.Drawing.Point(90, 89);
			this.nudSpecificTrap.Maximum = new decimal(new int[] { 2147483647, 0, 0, 0 });
			this.nudSpecificTrap.Minimum = new decimal(new int[] { -2147483648, 0, 0, -2147483648 });
			this.nudSpecificTrap.Name = "nudSpecificTrap";
			this.nudSpecificTrap.Size = new System.Drawing.Size(167, 20);
			this.nudSpecificTrap.TabIndex = 9;
			this.nudSpecificTrap.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;

			this.AcceptButton = this.buttonOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(269, 187);
			this.Controls.Add(this.nudSpecificTrap);
			this.Controls.Add(this.radioV2);
			this.Controls.Add(this.radioV1);
			this.Controls.Add(this.cboGenericTrap);
			this.Controls.Add(this.labelGenericTrap);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.checkDisplayTrap);
			this.Controls.Add(this.checkSendEmail);
			this.Controls.Add(this.labelSpecific);
			this.Controls.Add(this.textOid);
			this.Controls.Add(this.labelEnterprise);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lblNotificationInfo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TrapWatchItemForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Trap Watch";
			((System.ComponentModel.ISupportInitialize) (this.nudSpecificTrap)).EndInit();

			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
