/*
 * Lets the user edit a clone of a trap user list. The constructor clones the given list into
 * TrapUsers and shows one list row for each User, keeping that User object in the row's Tag. The
 * Add, Edit and Remove link handlers update the User objects and their rows together, so the list
 * and the rows stay in step. Edit and Remove act on the first selected row, and the selection
 * handler enables them only while a row is selected. After the dialog closes, the caller reads
 * TrapUsers; the trap watch form does this on OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// This form is used to add, edit, and remove SNMPv3 Trap users from the TrapUsers collection of a Manager's Security object.
	/// </summary>
	public class TrapUsersForm : Form
	{
		#region Member Variables
		private IContainer components = null;

		private Button buttonCancel;
		private Button buttonOk;
		private LinkLabel linkLabelAddTrapUser;
		private Label labelTrapUsers;
		private ColumnHeader columnOid;
		internal ListView TrapUsersList;
		private LinkLabel linkLabelRemoveTrapUser;
		private LinkLabel linkLabelEditTrapUser;
		/// <summary>
		/// Working list, set to a clone of the constructor's list; rows in TrapUsersList hold
		/// references to its User objects.
		/// </summary>
		private TrapUserList m_TrapUsers;
		#endregion

		#region Public Interface
		/// <summary>
		/// Get/Set the user list modified in this form.
		/// </summary>
		public TrapUserList TrapUsers
		{
			get { return m_TrapUsers; }
			set { m_TrapUsers = value; }
		}
		#endregion

		#region Construction/Destruction
		/// <summary>
		/// Creates a new instance specifying a main user list. The main user list will be cloned by this instance for editing.
		/// </summary>
		/// <param name="mainTrapUsers"></param>
		public TrapUsersForm(TrapUserList mainTrapUsers)
		{
			InitializeComponent();

			// clone the main user list
			TrapUsers = mainTrapUsers.Clone();

			// fill the list
			ListViewItem currentItem; //Iterate through the TrapUsers collection, adding each User to the list, and attaching the respective User object to the list item.
			// Each row's text is the engine ID in hex, a " | " separator and the user name, and
			// the Tag link is how Edit and Remove find the User.
			foreach (User u in TrapUsers) { currentItem = TrapUsersList.Items.Add(new ListViewItem(Security.ToHexString(u.EngineId) + " | " + u.Name)); currentItem.Tag = u; }
		}
		#endregion

		#region Event Handlers
		//Launches the "Add User" dialog for the user to specify credentials for a trap user.
		private void linkLabelAddTrapUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// display an add user form
			frmAddUser addUserForm = new frmAddUser(true);
			// Nothing is added when the add dialog is cancelled; Enum.Parse needs the combo box
			// text to match a protocol name, otherwise it throws.
			if ( addUserForm.ShowDialog() == DialogResult.OK )
			{
				// create a new user
				User X = new User(
					Security.ParseHexString(addUserForm.engineIdTextBox.Text),
					addUserForm.usernameTextBox.Text,
					addUserForm.authPasswordTextBox.Text,
					(AuthenticationProtocol) Enum.Parse(typeof(AuthenticationProtocol), addUserForm.authProtocolComboBox.Text),
					addUserForm.privPasswordTextBox.Text,
					(PrivacyProtocol) Enum.Parse(typeof(PrivacyProtocol), addUserForm.privProtocolComboBox.Text));

				// add the new user to the list
				ListViewItem lvi = TrapUsersList.Items.Add(new ListViewItem(Security.ToHexString(X.EngineId) + " | " + X.Name));
				// The row and the list entry reference the same User, so a later edit through the
				// row's Tag changes the list entry as well.
				lvi.Tag = X;
				TrapUsers.Add(X);
			}
		}

		private void linkLabelDeleteTrapUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Runs only with a row selected, since the Remove link is disabled otherwise; the User
			// is removed by the reference stored in the row's Tag, under the list's SyncRoot lock.
			lock(TrapUsers.SyncRoot) { TrapUsers.Remove(TrapUsersList.SelectedItems[0].Tag as User); }
			TrapUsersList.Items.Remove(TrapUsersList.SelectedItems[0]);
		}

		private void linkLabelEditTrapUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			ListViewItem lvi = TrapUsersList.SelectedItems[0];
			User X = lvi.Tag as User;

			// The dialog is prefilled from the stored User, and its fields are written back only
			// on OK, so cancelling leaves the User as it was.
			frmAddUser addUserForm = new frmAddUser(true);
			addUserForm.engineIdTextBox.Text = Security.ToHexString(X.EngineId);
			addUserForm.usernameTextBox.Text = X.Name;
			addUserForm.authPasswordTextBox.Text = X.AuthenticationPassword;
			addUserForm.authProtocolComboBox.Text = X.AuthenticationProtocol.ToString();
			addUserForm.privPasswordTextBox.Text = X.PrivacyPassword;
			addUserForm.privProtocolComboBox.Text = X.PrivacyProtocol.ToString();
			if ( addUserForm.ShowDialog() == DialogResult.OK )
			{
				// set the new values
				X.EngineId = Security.ParseHexString(addUserForm.engineIdTextBox.Text);
				X.Name = addUserForm.usernameTextBox.Text;
				X.AuthenticationPassword = addUserForm.authPasswordTextBox.Text;
				X.AuthenticationProtocol = (AuthenticationProtocol) Enum.Parse(typeof(AuthenticationProtocol), addUserForm.authProtocolComboBox.Text);
				X.PrivacyPassword = addUserForm.privPasswordTextBox.Text;
				X.PrivacyProtocol = (PrivacyProtocol) Enum.Parse(typeof(PrivacyProtocol), addUserForm.privProtocolComboBox.Text);
				// update the list item text
				lvi.Text = addUserForm.engineIdTextBox.Text + " | " + X.Name;
				// Reselecting the row and focusing the list keep the edited row highlighted after
				// the dialog closes.
				lvi.Selected = true;
				TrapUsersList.Focus(); // focus the list
			}
		}

		private void lvwTrapUsers_SelectedIndexChanged(object sender, EventArgs e)
		{
			// enable disable the links according to number of items selected
			bool enable = TrapUsersList.SelectedItems.Count > 0;
			// MultiSelect is off, so the count is 0 or 1; both links start disabled in
			// InitializeComponent.
			linkLabelEditTrapUser.Enabled = enable;
			linkLabelRemoveTrapUser.Enabled = enable;
		}
		#endregion

		#region Clean-up Overrides
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrapUsersForm));
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOk = new System.Windows.Forms.Button();
			this.linkLabelAddTrapUser = new System.Windows.Forms.LinkLabel();
			this.labelTrapUsers = new System.Windows.Forms.Label();
			this.columnOid = new ColumnHeader();
			this.TrapUsersList = new System.Windows.Forms.ListView();
			this.linkLabelRemoveTrapUser = new System.Windows.Forms.LinkLabel();
			this.linkLabelEditTrapUser = new System.Windows.Forms.LinkLabel();

			this.SuspendLayout();

			this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(307, 227);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;

			this.buttonOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(221, 227);
			this.buttonOk.Name = "buttonOK";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 5;
			this.buttonOk.Text = "OK";
			this.buttonOk.UseVisualStyleBackColor = true;

			this.linkLabelAddTrapUser.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelAddTrapUser.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.linkLabelAddTrapUser.AutoSize = true;
			this.linkLabelAddTrapUser.LinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelAddTrapUser.Location = new System.Drawing.Point(307, 201);
			this.linkLabelAddTrapUser.Name = "linkLabelAddTrapUser";
			this.linkLabelAddTrapUser.Size = new System.Drawing.Size(26, 13);
			this.linkLabelAddTrapUser.TabIndex = 3;
			this.linkLabelAddTrapUser.TabStop = true;
			this.linkLabelAddTrapUser.Text = "Add";
			this.linkLabelAddTrapUser.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelAddTrapUser.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelAddTrapUser_LinkClicked);

			this.labelTrapUsers.AutoSize = true;
			this.labelTrapUsers.Location = new System.Drawing.Point(12, 9);
			this.labelTrapUsers.Name = "labelTrapUsers";
			this.labelTrapUsers.Size = new System.Drawing.Size(330, 13);
			this.labelTrapUsers.TabIndex = 0;
			this.labelTrapUsers.Text = "Specify Agent EngineID and credentials for SNMPv3 Trap Decoding";

			this.columnOid.Text = "Engine ID";
			this.columnOid.Width = 307;

			this.TrapUsersList.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.TrapUsersList.BackColor = System.Drawing.Color.WhiteSmoke;
			this.TrapUsersList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]{this.columnOid});
			this.TrapUsersList.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
			this.TrapUsersList.FullRowSelect = true;
			this.TrapUsersList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.TrapUsersList.Location = new System.Drawing.Point(16, 26);
			this.TrapUsersList.Margin = new System.Windows.Forms.Padding(7, 3, 7, 3);
			this.TrapUsersList.MultiSelect = false;
			this.TrapUsersList.Name = "lvwTrapUsers";
			this.TrapUsersList.Size = new System.Drawing.Size(362, 172);
			this.TrapUsersList.TabIndex = 1;
			this.TrapUsersList.UseCompatibleStateImageBehavior = false;
			this.TrapUsersList.View = System.Windows.Forms.View.Details;
			this.TrapUsersList.SelectedIndexChanged += new System.EventHandler(this.lvwTrapUsers_SelectedIndexChanged);

			this.linkLabelRemoveTrapUser.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelRemoveTrapUser.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.linkLabelRemoveTrapUser.AutoSize = true;
			this.linkLabelRemoveTrapUser.Enabled = false;
			this.linkLabelRemoveTrapUser.LinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelRemoveTrapUser.Location = new System.Drawing.Point(335, 201);
			this.linkLabelRemoveTrapUser.Name = "linkLabelRemoveTrapUser";
			this.linkLabelRemoveTrapUser.Size = new System.Drawing.Size(47, 13);
			this.linkLabelRemoveTrapUser.TabIndex = 4;
			this.linkLabelRemoveTrapUser.TabStop = true;
			this.linkLabelRemoveTrapUser.Text = "Remove";
			this.linkLabelRemoveTrapUser.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelRemoveTrapUser.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelDeleteTrapUser_LinkClicked);

			this.linkLabelEditTrapUser.ActiveLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelEditTrapUser.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
			this.linkLabelEditTrapUser.AutoSize = true;
			this.linkLabelEditTrapUser.Enabled = false;
			this.linkLabelEditTrapUser.LinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelEditTrapUser.Location = new System.Drawing.Point(12, 201);
			this.linkLabelEditTrapUser.Name = "linkLabelEditTrapUser";
			this.linkLabelEditTrapUser.Size = new System.Drawing.Size(25, 13);
			this.linkLabelEditTrapUser.TabIndex = 2;
			this.linkLabelEditTrapUser.TabStop = true;
			this.linkLabelEditTrapUser.Text = "Edit";
			this.linkLabelEditTrapUser.VisitedLinkColor = System.Drawing.SystemColors.ControlText;
			this.linkLabelEditTrapUser.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelEditTrapUser_LinkClicked);

			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(394, 262);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.linkLabelEditTrapUser);
			this.Controls.Add(this.linkLabelRemoveTrapUser);
			this.Controls.Add(this.TrapUsersList);
			this.Controls.Add(this.labelTrapUsers);
			this.Controls.Add(this.linkLabelAddTrapUser);
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(370, 130);
			this.Name = "TrapUsersForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Edit SNMPv3 Trap Users";

			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
