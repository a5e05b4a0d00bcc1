/*
 * Lets the user change the manager's engine ID and its list of inform users. Users are cloned into
 * a name-keyed dictionary at start, so Add, Edit and Remove change only that copy and Cancel
 * leaves the engine as it was. On OK the hex engine ID is parsed first, and only when it is valid
 * are the ID and the whole user set written back into the engine object passed in.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Edits the manager's own (authoritative) SNMPv3 engine: its ID and the users that may send it informs.
	/// The engine is changed in place on OK.
	/// </summary>
	public class frmAuthoritativeEngine : Form
	{
		#region Member Variables
		/// <summary>
		/// Changed only in buttonOk_Click, after the engine ID has been parsed successfully.
		/// </summary>
		private AuthoritativeEngine m_Engine;
		/// <summary>
		/// Working copy of the users, by name; written to the engine only on OK.
		/// </summary>
		private Dictionary<string, User> m_Users = new Dictionary<string, User>();
		private Label labelEngineId;
		private TextBox textEngineId;
		private Label labelUsers;
		private ListView listUsers;
		private ColumnHeader columnName;
		private LinkLabel linkLabelAddUser;
		private LinkLabel linkLabelEditUser;
		private LinkLabel linkLabelRemoveUser;
		private Button buttonOk;
		private Button buttonCancel;
		#endregion

		#region Construction/Destruction
		public frmAuthoritativeEngine(AuthoritativeEngine engine)
		{
			InitializeComponent();
			m_Engine = engine;
			textEngineId.Text = Security.ToHexString(engine.Id);
			foreach (KeyValuePair<string, User> user in engine.Users)
			{
				// Cloning keeps edits away from the engine's own User objects until OK.
				m_Users[user.Key] = user.Value.Clone();
			}
			FillList();
		}
		#endregion

		#region Event Handlers
		private void linkLabelAddUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			frmAddUser addUserForm = new frmAddUser(false);
			if (addUserForm.ShowDialog() == DialogResult.OK)
			{
				// Adding a name that already exists silently replaces that user.
				m_Users[addUserForm.usernameTextBox.Text] = CreateUser(addUserForm);
				FillList();
			}
		}

		private void linkLabelEditUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Safe to index 0 because listUsers_SelectedIndexChanged enables this link only when
			// an item is selected.
			User user = listUsers.SelectedItems[0].Tag as User;
			frmAddUser addUserForm = new frmAddUser(false);
			addUserForm.usernameTextBox.Text = user.Name;
			addUserForm.authPasswordTextBox.Text = user.AuthenticationPassword;
			addUserForm.authProtocolComboBox.Text = user.AuthenticationProtocol.ToString();
			addUserForm.privPasswordTextBox.Text = user.PrivacyPassword;
			addUserForm.privProtocolComboBox.Text = user.PrivacyProtocol.ToString();
			if (addUserForm.ShowDialog() == DialogResult.OK)
			{
				// The user is keyed by name, so a renamed user replaces its old entry.
				m_Users.Remove(user.Name);
				m_Users[addUserForm.usernameTextBox.Text] = CreateUser(addUserForm);
				FillList();
			}
		}

		private void linkLabelRemoveUser_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			m_Users.Remove((listUsers.SelectedItems[0].Tag as User).Name);
			FillList();
		}

		private void listUsers_SelectedIndexChanged(object sender, EventArgs e)
		{
			linkLabelEditUser.Enabled = linkLabelRemoveUser.Enabled = listUsers.SelectedItems.Count > 0;
		}

		private void buttonOk_Click(object sender, EventArgs e)
		{
			byte[] id;
			try
			{
				id = Security.ParseHexString(textEngineId.Text);
			}
			catch (SystemException ex) // ArgumentException, FormatException or OverflowException
			{
				MessageBox.Show(ex.Message, "Invalid Engine ID", MessageBoxButtons.OK, MessageBoxIcon.Error);
				DialogResult = DialogResult.None;
				return;
			}
			// Reached only when parsing succeeded; on failure the method returned above with
			// DialogResult None, so the engine stays unchanged and the dialog stays open.
			m_Engine.Id = id;
			// The engine's users are replaced as a whole by the working copy, so removed users
			// disappear from the engine too.
			m_Engine.Users.Clear();
			foreach (KeyValuePair<string, User> user in m_Users)
			{
				m_Engine.Users.Add(user.Key, user.Value);
			}
		}
		#endregion

		#region Private Methods
		private static User CreateUser(frmAddUser addUserForm)
		{
			// No engine ID is passed because these users belong to the local engine, and
			// frmAddUser is opened with the ID field hidden.
			return new User(addUserForm.usernameTextBox.Text, addUserForm.authPasswordTextBox.Text,
				(AuthenticationProtocol)Enum.Parse(typeof(AuthenticationProtocol), addUserForm.authProtocolComboBox.Text),
				addUserForm.privPasswordTextBox.Text, (PrivacyProtocol)Enum.Parse(typeof(PrivacyProtocol), addUserForm.privProtocolComboBox.Text));
		}

		private void FillList()
		{
			listUsers.Items.Clear();
			foreach (User user in m_Users.Values)
			{
				ListViewItem lvi = listUsers.Items.Add(user.Name + " | " + user.AuthenticationProtocol + " | " + user.PrivacyProtocol);
				lvi.Tag = user;
			}
			// Clearing the items drops the selection, so calling the handler here disables Edit
			// and Remove until something is picked again.
			listUsers_SelectedIndexChanged(listUsers, EventArgs.Empty);
		}
		#endregion

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelEngineId = new Label();
			this.textEngineId = new TextBox();
			this.labelUsers = new Label();
			this.listUsers = new ListView();
			this.columnName = new ColumnHeader();
			this.linkLabelAddUser = new LinkLabel();
			this.linkLabelEditUser = new LinkLabel();
			this.linkLabelRemoveUser = new LinkLabel();
			this.buttonOk = new Button();
			this.buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// labelEngineId
			// 
			this.labelEngineId.Location = new System.Drawing.Point(12, 15);
			this.labelEngineId.Size = new System.Drawing.Size(90, 13);
			this.labelEngineId.Text = "Engine ID (hex):";
			// 
			// textEngineId
			// 
			this.textEngineId.Location = new System.Drawing.Point(108, 12);
			this.textEngineId.Name = "textEngineId";
			this.textEngineId.Size = new System.Drawing.Size(254, 20);
			this.textEngineId.TabIndex = 0;
			// 
			// labelUsers
			// 
			this.labelUsers.Location = new System.Drawing.Point(12, 42);
			this.labelUsers.Size = new System.Drawing.Size(150, 13);
			this.labelUsers.Text = "Inform users:";
			// 
			// listUsers
			// 
			this.listUsers.Columns.Add(this.columnName);
			this.listUsers.FullRowSelect = true;
			this.listUsers.HeaderStyle = ColumnHeaderStyle.None;
			this.listUsers.HideSelection = false;
			this.listUsers.Location = new System.Drawing.Point(12, 58);
			this.listUsers.MultiSelect = false;
			this.listUsers.Name = "listUsers";
			this.listUsers.Size = new System.Drawing.Size(350, 120);
			this.listUsers.TabIndex = 1;
			this.listUsers.View = View.Details;
			this.listUsers.SelectedIndexChanged += new EventHandler(this.listUsers_SelectedIndexChanged);
			this.columnName.Width = 330;
			// 
			// linkLabels
			// 
			this.linkLabelAddUser.Location = new System.Drawing.Point(12, 184);
			this.linkLabelAddUser.Size = new System.Drawing.Size(40, 13);
			this.linkLabelAddUser.TabIndex = 2;
			this.linkLabelAddUser.TabStop = true;
			this.linkLabelAddUser.Text = "Add";
			this.linkLabelAddUser.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabelAddUser_LinkClicked);
			this.linkLabelEditUser.Location = new System.Drawing.Point(58, 184);
			this.linkLabelEditUser.Size = new System.Drawing.Size(40, 13);
			this.linkLabelEditUser.TabIndex = 3;
			this.linkLabelEditUser.TabStop = true;
			this.linkLabelEditUser.Text = "Edit";
			this.linkLabelEditUser.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabelEditUser_LinkClicked);
			this.linkLabelRemoveUser.Location = new System.Drawing.Point(104, 184);
			this.linkLabelRemoveUser.Size = new System.Drawing.Size(60, 13);
			this.linkLabelRemoveUser.TabIndex = 4;
			this.linkLabelRemoveUser.TabStop = true;
			this.linkLabelRemoveUser.Text = "Remove";
			this.linkLabelRemoveUser.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabelRemoveUser_LinkClicked);
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(206, 206);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 5;
			this.buttonOk.Text = "OK";
			this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(287, 206);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			// 
			// frmAuthoritativeEngine
			// 
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(374, 241);
			this.Controls.AddRange(new Control[] { this.labelEngineId, this.textEngineId, this.labelUsers, this.listUsers,
				this.linkLabelAddUser, this.linkLabelEditUser, this.linkLabelRemoveUser, this.buttonOk, this.buttonCancel });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmAuthoritativeEngine";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "SNMPv3 Inform Credentials";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
