/*
 * Collects one SNMPv3 user's name, passwords and protocols, and an engine ID only when asked to
 * show it. OK first builds a throwaway User from the entries so that bad input keeps the dialog
 * open with an error, and the caller then reads the public controls to build the real user.
 */
using System;
using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Dialog for the credentials of one SNMPv3 user. The caller reads the controls after OK.
	/// </summary>
	public class frmAddUser : Form
	{
		#region Member Variables
		/// <summary>
		/// Public so the calling form can fill them before ShowDialog and read them afterwards.
		/// </summary>
		public TextBox engineIdTextBox;
		public TextBox usernameTextBox;
		public TextBox authPasswordTextBox;
		public TextBox privPasswordTextBox;
		public ComboBox authProtocolComboBox;
		public ComboBox privProtocolComboBox;
		private Label labelEngineId;
		private Label labelUsername;
		private Label labelAuth;
		private Label labelPriv;
		private Button buttonOk;
		private Button buttonCancel;
		#endregion

		#region Construction/Destruction
		/// <summary>
		/// Creates the dialog.
		/// </summary>
		/// <param name="showEngineId">True for a user of a remote engine (a trap user), whose engine ID is entered here; false for a user of the local engine.</param>
		public frmAddUser(bool showEngineId)
		{
			InitializeComponent();
			// Selecting index 0 means the combo text is never empty, so Enum.Parse on it does not
			// fail for a missing choice.
			authProtocolComboBox.Items.AddRange(Enum.GetNames(typeof(AuthenticationProtocol)));
			authProtocolComboBox.SelectedIndex = 0;
			privProtocolComboBox.Items.AddRange(Enum.GetNames(typeof(PrivacyProtocol)));
			privProtocolComboBox.SelectedIndex = 0;
			// This visibility also decides whether buttonOk_Click parses the engine ID or passes
			// an empty array.
			labelEngineId.Visible = engineIdTextBox.Visible = showEngineId;
		}
		#endregion

		#region Event Handlers
		//Checks the entries the way the User constructor does, so the caller can build the user from them
		private void buttonOk_Click(object sender, EventArgs e)
		{
			try
			{
				// The new User is discarded; it is built only so its constructor's checks run.
				new User(engineIdTextBox.Visible ? Security.ParseHexString(engineIdTextBox.Text) : new byte[0], usernameTextBox.Text,
					authPasswordTextBox.Text, (AuthenticationProtocol)Enum.Parse(typeof(AuthenticationProtocol), authProtocolComboBox.Text),
					privPasswordTextBox.Text, (PrivacyProtocol)Enum.Parse(typeof(PrivacyProtocol), privProtocolComboBox.Text));
			}
			catch (SystemException ex) // ArgumentException, FormatException or OverflowException
			{
				MessageBox.Show(ex.Message, "Invalid User", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Without this the button's DialogResult of OK would close the dialog despite the
				// error.
				DialogResult = DialogResult.None;
			}
		}
		#endregion

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelEngineId = new Label();
			this.labelUsername = new Label();
			this.labelAuth = new Label();
			this.labelPriv = new Label();
			this.engineIdTextBox = new TextBox();
			this.usernameTextBox = new TextBox();
			this.authPasswordTextBox = new TextBox();
			this.privPasswordTextBox = new TextBox();
			this.authProtocolComboBox = new ComboBox();
			this.privProtocolComboBox = new ComboBox();
			this.buttonOk = new Button();
			this.buttonCancel = new Button();
			this.SuspendLayout();
			// 
			// labels
			// 
			this.labelEngineId.Location = new System.Drawing.Point(12, 15);
			this.labelEngineId.Size = new System.Drawing.Size(90, 13);
			this.labelEngineId.Text = "Engine ID (hex):";
			this.labelUsername.Location = new System.Drawing.Point(12, 42);
			this.labelUsername.Size = new System.Drawing.Size(90, 13);
			this.labelUsername.Text = "User name:";
			this.labelAuth.Location = new System.Drawing.Point(12, 69);
			this.labelAuth.Size = new System.Drawing.Size(90, 13);
			this.labelAuth.Text = "Authentication:";
			this.labelPriv.Location = new System.Drawing.Point(12, 96);
			this.labelPriv.Size = new System.Drawing.Size(90, 13);
			this.labelPriv.Text = "Privacy:";
			// 
			// engineIdTextBox
			// 
			this.engineIdTextBox.Location = new System.Drawing.Point(108, 12);
			this.engineIdTextBox.Name = "engineIdTextBox";
			this.engineIdTextBox.Size = new System.Drawing.Size(254, 20);
			this.engineIdTextBox.TabIndex = 0;
			// 
			// usernameTextBox
			// 
			this.usernameTextBox.Location = new System.Drawing.Point(108, 39);
			this.usernameTextBox.Name = "usernameTextBox";
			this.usernameTextBox.Size = new System.Drawing.Size(254, 20);
			this.usernameTextBox.TabIndex = 1;
			// 
			// authProtocolComboBox
			// 
			this.authProtocolComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.authProtocolComboBox.Location = new System.Drawing.Point(108, 66);
			this.authProtocolComboBox.Name = "authProtocolComboBox";
			this.authProtocolComboBox.Size = new System.Drawing.Size(80, 21);
			this.authProtocolComboBox.TabIndex = 2;
			// 
			// authPasswordTextBox
			// 
			this.authPasswordTextBox.Location = new System.Drawing.Point(194, 66);
			this.authPasswordTextBox.Name = "authPasswordTextBox";
			this.authPasswordTextBox.Size = new System.Drawing.Size(168, 20);
			this.authPasswordTextBox.TabIndex = 3;
			this.authPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// privProtocolComboBox
			// 
			this.privProtocolComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
			this.privProtocolComboBox.Location = new System.Drawing.Point(108, 93);
			this.privProtocolComboBox.Name = "privProtocolComboBox";
			this.privProtocolComboBox.Size = new System.Drawing.Size(80, 21);
			this.privProtocolComboBox.TabIndex = 4;
			// 
			// privPasswordTextBox
			// 
			this.privPasswordTextBox.Location = new System.Drawing.Point(194, 93);
			this.privPasswordTextBox.Name = "privPasswordTextBox";
			this.privPasswordTextBox.Size = new System.Drawing.Size(168, 20);
			this.privPasswordTextBox.TabIndex = 5;
			this.privPasswordTextBox.UseSystemPasswordChar = true;
			// 
			// buttonOk
			// 
			this.buttonOk.DialogResult = DialogResult.OK;
			this.buttonOk.Location = new System.Drawing.Point(206, 126);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 6;
			this.buttonOk.Text = "OK";
			this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(287, 126);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 7;
			this.buttonCancel.Text = "Cancel";
			// 
			// frmAddUser
			// 
			this.AcceptButton = this.buttonOk;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(374, 161);
			this.Controls.AddRange(new Control[] { this.labelEngineId, this.labelUsername, this.labelAuth, this.labelPriv, this.engineIdTextBox,
				this.usernameTextBox, this.authProtocolComboBox, this.authPasswordTextBox, this.privProtocolComboBox, this.privPasswordTextBox,
				this.buttonOk, this.buttonCancel });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmAddUser";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "SNMPv3 User";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
