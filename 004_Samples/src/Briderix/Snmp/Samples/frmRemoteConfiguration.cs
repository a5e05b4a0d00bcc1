/*
 * Edits a caller-supplied SnmpEntity in a modal dialog. The constructor copies the entity's
 * endpoint, version, community and v3 user settings into the controls. The OK handler writes them
 * back only after the address and port parse. The version radio buttons decide which of the
 * community box and the v3 group are enabled, and typing a password moves its protocol combo off
 * the first entry. Cancel closes with DialogResult.Cancel and writes nothing.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Net;

namespace Briderix.Snmp.Samples
{
    public class frmRemoteConfiguration : System.Windows.Forms.Form
    {
        
        #region Main Form Definition

        /// <summary>
        /// The dialog edits the caller's object in place, so the caller sees every change made by a
        /// successful OK.
        /// </summary>
        private SnmpEntity Entity;
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public frmRemoteConfiguration(SnmpEntity entity)
        {
            
            //
            // Required for Windows Form Designer support
            //

            InitializeComponent();
            Entity = entity;
            // With an existing endpoint, address and port are shown read-only. Without one, the
            // boxes start empty for the user to fill in. OK reparses the text either way.
            if (entity.EndPoint != null)
            {
                this.txtAddress.Text = entity.EndPoint.Address.ToString();
                this.txtPort.Text = Entity.EndPoint.Port.ToString();
                this.txtAddress.Enabled = false;
                this.txtPort.Enabled = false;
            }

            // add the auth/priv protocol combo entries
            string[] names = Enum.GetNames(typeof(AuthenticationProtocol));
            foreach (string name in names)
            {
                this.comboAuthProtocol.Items.Add(name);
            }
            // Index 0 needs at least one enum name. The default selection is replaced at the end
            // of the constructor by the entity's own protocol.
            comboAuthProtocol.SelectedIndex = 0;
            names = Enum.GetNames(typeof(PrivacyProtocol));
            foreach (string name in names)
            {
                this.comboPrivacyProtocol.Items.Add(name);
            }
            comboPrivacyProtocol.SelectedIndex = 0;

            // set the snmp version
            if (Entity.Version == SnmpVersion.V1)
            {
                this.rbOne.Checked = true;
            }
            else if (Entity.Version == SnmpVersion.V2)
            {
                this.rbTwo.Checked = true;
            }
            else
            {
                this.rbThree.Checked = true;
            }
            // If the entity is V1, rbOne is already checked by the designer, so setting Checked
            // raises no event. This direct call syncs the enabled state in every case.
            this.rb_CheckedChanged(this, null);

            this.txtCommunity.Text = Entity.Community;
            this.txtUser.Text = Entity.User.Name;
            this.txtPriv.Text = Entity.User.PrivacyPassword;
            this.txtAuth.Text = Entity.User.AuthenticationPassword;
            // On a DropDownList, setting Text selects the item with that name. These match because
            // the items were filled from the same enum.
            comboAuthProtocol.Text = Entity.User.AuthenticationProtocol.ToString();
            comboPrivacyProtocol.Text = Entity.User.PrivacyProtocol.ToString();
        }

        #endregion

        void cmdOK_Click(object sender, EventArgs e)
        {
            // This parse runs before any Entity field is assigned, so a malformed address or port
            // is shown, leaves Entity unchanged and keeps the dialog open.
            try
            {
                Entity.EndPoint = new IPEndPoint(IPAddress.Parse(this.txtAddress.Text), Int32.Parse(this.txtPort.Text));
            }
            catch (SystemException ex) // FormatException, OverflowException or ArgumentOutOfRangeException
            {
                MessageBox.Show(ex.Message, "Invalid Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Entity.Community = this.txtCommunity.Text;
            Entity.Version = getVersion();
            
            Entity.User.Name = this.txtUser.Text;
            Entity.User.PrivacyPassword = this.txtPriv.Text;
            Entity.User.AuthenticationPassword = this.txtAuth.Text;
            // Enum.Parse throws on an empty string, so an empty combo leaves the entity's protocol
            // as it was.
            if (!string.IsNullOrEmpty(this.comboAuthProtocol.Text))
            {
                Entity.User.AuthenticationProtocol = (AuthenticationProtocol)Enum.Parse(typeof(AuthenticationProtocol), this.comboAuthProtocol.Text);
            }
            if (!string.IsNullOrEmpty(this.comboPrivacyProtocol.Text))
            {
                Entity.User.PrivacyProtocol = (PrivacyProtocol)Enum.Parse(typeof(PrivacyProtocol), this.comboPrivacyProtocol.Text);
            }

            // Setting DialogResult closes the modal dialog. The early return above leaves it at
            // None, so the dialog stays open.
            this.DialogResult = DialogResult.OK;
        }

        SnmpVersion getVersion()
        {
            // V3 is the fallback whenever neither rbOne nor rbTwo is checked.
            if (rbOne.Checked)
            {
                return SnmpVersion.V1;
            }
            else if (rbTwo.Checked)
            {
                return SnmpVersion.V2;
            }
            else
            {
                return SnmpVersion.V3;
            }
        }

        void rb_CheckedChanged(object sender, EventArgs e)
        {
            // v3 credentials are usable only for version 3, and the community string only for
            // versions 1 and 2.
            groupVersion3.Enabled = this.rbThree.Checked;
            txtCommunity.Enabled = !this.rbThree.Checked;
        }

        private void txtAuth_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Typing any key into the auth password while entry 0 is selected switches to entry 2.
            // This needs at least three AuthenticationProtocol names, or the assignment throws.
            if (comboAuthProtocol.SelectedIndex == 0)
            {
                comboAuthProtocol.SelectedIndex = 2;
            }
        }

        private void txtPriv_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Same rule as the auth password, applied to the privacy combo and PrivacyProtocol.
            if (comboPrivacyProtocol.SelectedIndex == 0)
            {
                comboPrivacyProtocol.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // components is disposed only when called from Dispose(), not from a finalizer.
            if ( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        private RadioButton rbThree;
        private RadioButton rbTwo;
        /// <summary>
        /// rbOne is public and the address, port and community boxes are internal, so other code in
        /// the assembly can reach them. The other controls are private.
        /// </summary>
        public RadioButton rbOne;
        private GroupBox groupVersion3;
        private Button cmdOK;
        private Button cmdCancel;
        private Label lblSNMPVersion;
        internal TextBox txtCommunity;
        private Label lblPrivProt;
        private Label lblAuthProt;
        private ComboBox comboPrivacyProtocol;
        private ComboBox comboAuthProtocol;
        private Label lblPrivPass;
        private Label lblAuthPass;
        private Label lblUsername;
        private TextBox txtPriv;
        private TextBox txtAuth;
        private TextBox txtUser;
        private Label lblFips;
        private Label lblAddress;
        internal TextBox txtAddress;
        private Label lblPort;
        internal TextBox txtPort;
        private Label lblCommunity;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmRemoteConfiguration));
            this.rbThree = new System.Windows.Forms.RadioButton();
            this.rbTwo = new System.Windows.Forms.RadioButton();
            this.rbOne = new System.Windows.Forms.RadioButton();
            this.groupVersion3 = new System.Windows.Forms.GroupBox();
            this.lblFips = new System.Windows.Forms.Label();
            this.lblPrivProt = new System.Windows.Forms.Label();
            this.lblAuthProt = new System.Windows.Forms.Label();
            this.comboPrivacyProtocol = new System.Windows.Forms.ComboBox();
            this.comboAuthProtocol = new System.Windows.Forms.ComboBox();
            this.lblPrivPass = new System.Windows.Forms.Label();
            this.lblAuthPass = new System.Windows.Forms.Label();
            this.lblUsername = new System.Windows.Forms.Label();
            this.txtPriv = new System.Windows.Forms.TextBox();
            this.txtAuth = new System.Windows.Forms.TextBox();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.lblSNMPVersion = new System.Windows.Forms.Label();
            this.txtCommunity = new System.Windows.Forms.TextBox();
            this.lblAddress = new System.Windows.Forms.Label();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.lblCommunity = new System.Windows.Forms.Label();
            this.groupVersion3.SuspendLayout();
            this.SuspendLayout();
            // 
            // rbThree
            // 
            this.rbThree.AutoSize = true;
            this.rbThree.Location = new System.Drawing.Point(463, 15);
            this.rbThree.Name = "rbThree";
            this.rbThree.Size = new System.Drawing.Size(31, 18);
            this.rbThree.TabIndex = 7;
            this.rbThree.Text = "3";
            this.rbThree.UseVisualStyleBackColor = true;
            this.rbThree.CheckedChanged += new System.EventHandler(this.rb_CheckedChanged);
            // 
            // rbTwo
            // 
            this.rbTwo.AutoSize = true;
            this.rbTwo.Location = new System.Drawing.Point(426, 15);
            this.rbTwo.Name = "rbTwo";
            this.rbTwo.Size = new System.Drawing.Size(31, 18);
            this.rbTwo.TabIndex = 6;
            this.rbTwo.Text = "2";
            this.rbTwo.UseVisualStyleBackColor = true;
            this.rbTwo.CheckedChanged += new System.EventHandler(this.rb_CheckedChanged);
            // 
            // rbOne
            // 
            this.rbOne.AutoSize = true;
            this.rbOne.Checked = true;
            this.rbOne.Location = new System.Drawing.Point(389, 15);
            this.rbOne.Name = "rbOne";
            this.rbOne.Size = new System.Drawing.Size(31, 18);
            this.rbOne.TabIndex = 5;
            this.rbOne.TabStop = true;
            this.rbOne.Text = "1";
            this.rbOne.UseVisualStyleBackColor = true;
            this.rbOne.CheckedChanged += new System.EventHandler(this.rb_CheckedChanged);
            // 
            // groupVersion3
            // 
            this.groupVersion3.Controls.Add(this.lblFips);
            this.groupVersion3.Controls.Add(this.lblPrivProt);
            this.groupVersion3.Controls.Add(this.lblAuthProt);
            this.groupVersion3.Controls.Add(this.comboPrivacyProtocol);
            this.groupVersion3.Controls.Add(this.comboAuthProtocol);
            this.groupVersion3.Controls.Add(this.lblPrivPass);
            this.groupVersion3.Controls.Add(this.lblAuthPass);
            this.groupVersion3.Controls.Add(this.lblUsername);
            this.groupVersion3.Controls.Add(this.txtPriv);
            this.groupVersion3.Controls.Add(this.txtAuth);
            this.groupVersion3.Controls.Add(this.txtUser);
            this.groupVersion3.Enabled = false;
            this.groupVersion3.Location = new System.Drawing.Point(12, 66);
            this.groupVersion3.Name = "groupVersion3";
            this.groupVersion3.Size = new System.Drawing.Size(487, 149);
            this.groupVersion3.TabIndex = 10;
            this.groupVersion3.TabStop = false;
            this.groupVersion3.Text = "User Authentication and Privacy (v3)";
            // 
            // lblFips
            // 
            this.lblFips.AutoSize = true;
            this.lblFips.Location = new System.Drawing.Point(9, 115);
            this.lblFips.Name = "lblFips";
            this.lblFips.Size = new System.Drawing.Size(322, 14);
            this.lblFips.TabIndex = 21;
            this.lblFips.Text = "NOTE: SHA and TripleDes are compliant with FIPS-140 standards.";
            // 
            // lblPrivProt
            // 
            this.lblPrivProt.AutoSize = true;
            this.lblPrivProt.Location = new System.Drawing.Point(327, 85);
            this.lblPrivProt.Name = "lblPrivProt";
            this.lblPrivProt.Size = new System.Drawing.Size(67, 14);
            this.lblPrivProt.TabIndex = 19;
            this.lblPrivProt.Text = "Priv Protocol";
            // 
            // lblAuthProt
            // 
            this.lblAuthProt.AutoSize = true;
            this.lblAuthProt.Location = new System.Drawing.Point(322, 59);
            this.lblAuthProt.Name = "lblAuthProt";
            this.lblAuthProt.Size = new System.Drawing.Size(72, 14);
            this.lblAuthProt.TabIndex = 17;
            this.lblAuthProt.Text = "Auth Protocol";
            // 
            // comboPrivacyProtocol
            // 
            this.comboPrivacyProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboPrivacyProtocol.DropDownWidth = 54;
            this.comboPrivacyProtocol.FormattingEnabled = true;
            this.comboPrivacyProtocol.Location = new System.Drawing.Point(403, 82);
            this.comboPrivacyProtocol.Name = "comboPrivacyProtocol";
            this.comboPrivacyProtocol.Size = new System.Drawing.Size(73, 22);
            this.comboPrivacyProtocol.TabIndex = 20;
            // 
            // comboAuthProtocol
            // 
            this.comboAuthProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboAuthProtocol.DropDownWidth = 50;
            this.comboAuthProtocol.FormattingEnabled = true;
            this.comboAuthProtocol.Location = new System.Drawing.Point(403, 56);
            this.comboAuthProtocol.Name = "comboAuthProtocol";
            this.comboAuthProtocol.Size = new System.Drawing.Size(73, 22);
            this.comboAuthProtocol.TabIndex = 18;
            // 
            // lblPrivPass
            // 
            this.lblPrivPass.AutoSize = true;
            this.lblPrivPass.Location = new System.Drawing.Point(11, 85);
            this.lblPrivPass.Name = "lblPrivPass";
            this.lblPrivPass.Size = new System.Drawing.Size(78, 14);
            this.lblPrivPass.TabIndex = 15;
            this.lblPrivPass.Text = "Priv Password";
            // 
            // lblAuthPass
            // 
            this.lblAuthPass.AutoSize = true;
            this.lblAuthPass.Location = new System.Drawing.Point(6, 59);
            this.lblAuthPass.Name = "lblAuthPass";
            this.lblAuthPass.Size = new System.Drawing.Size(83, 14);
            this.lblAuthPass.TabIndex = 13;
            this.lblAuthPass.Text = "Auth Password";
            // 
            // lblUsername
            // 
            this.lblUsername.AutoSize = true;
            this.lblUsername.Location = new System.Drawing.Point(55, 33);
            this.lblUsername.Name = "lblUsername";
            this.lblUsername.Size = new System.Drawing.Size(34, 14);
            this.lblUsername.TabIndex = 11;
            this.lblUsername.Text = "Name";
            // 
            // txtPriv
            // 
            this.txtPriv.Location = new System.Drawing.Point(98, 82);
            this.txtPriv.Name = "txtPriv";
            this.txtPriv.Size = new System.Drawing.Size(204, 20);
            this.txtPriv.TabIndex = 16;
            this.txtPriv.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtPriv_KeyPress);
            // 
            // txtAuth
            // 
            this.txtAuth.Location = new System.Drawing.Point(98, 56);
            this.txtAuth.Name = "txtAuth";
            this.txtAuth.Size = new System.Drawing.Size(204, 20);
            this.txtAuth.TabIndex = 14;
            this.txtAuth.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtAuth_KeyPress);
            // 
            // txtUser
            // 
            this.txtUser.Location = new System.Drawing.Point(98, 30);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(204, 20);
            this.txtUser.TabIndex = 12;
            // 
            // cmdOK
            // 
            this.cmdOK.Location = new System.Drawing.Point(335, 221);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(85, 25);
            this.cmdOK.TabIndex = 22;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(426, 221);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 25);
            this.cmdCancel.TabIndex = 23;
            this.cmdCancel.Text = "Cancel";
            // 
            // lblSNMPVersion
            // 
            this.lblSNMPVersion.AutoSize = true;
            this.lblSNMPVersion.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSNMPVersion.Location = new System.Drawing.Point(335, 17);
            this.lblSNMPVersion.Name = "lblSNMPVersion";
            this.lblSNMPVersion.Size = new System.Drawing.Size(47, 14);
            this.lblSNMPVersion.TabIndex = 4;
            this.lblSNMPVersion.Text = "Version:";
            // 
            // txtCommunity
            // 
            this.txtCommunity.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtCommunity.Location = new System.Drawing.Point(105, 40);
            this.txtCommunity.Name = "txtCommunity";
            this.txtCommunity.Size = new System.Drawing.Size(224, 20);
            this.txtCommunity.TabIndex = 9;
            this.txtCommunity.Text = "public";
            // 
            // lblAddress
            // 
            this.lblAddress.AutoSize = true;
            this.lblAddress.Location = new System.Drawing.Point(50, 17);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.Size = new System.Drawing.Size(49, 14);
            this.lblAddress.TabIndex = 0;
            this.lblAddress.Text = "Address";
            // 
            // txtAddress
            // 
            this.txtAddress.Location = new System.Drawing.Point(105, 14);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(134, 20);
            this.txtAddress.TabIndex = 1;
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(245, 17);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(26, 14);
            this.lblPort.TabIndex = 2;
            this.lblPort.Text = "Port";
            // 
            // txtPort
            // 
            this.txtPort.Location = new System.Drawing.Point(277, 14);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(52, 20);
            this.txtPort.TabIndex = 3;
            // 
            // lblCommunity
            // 
            this.lblCommunity.AutoSize = true;
            this.lblCommunity.Location = new System.Drawing.Point(34, 43);
            this.lblCommunity.Name = "lblCommunity";
            this.lblCommunity.Size = new System.Drawing.Size(62, 14);
            this.lblCommunity.TabIndex = 8;
            this.lblCommunity.Text = "Community:";
            // 
            // frmRemoteConfiguration
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(513, 255);
            this.Controls.Add(this.lblCommunity);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.txtCommunity);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.lblAddress);
            this.Controls.Add(this.rbThree);
            this.Controls.Add(this.rbTwo);
            this.Controls.Add(this.rbOne);
            this.Controls.Add(this.groupVersion3);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.lblSNMPVersion);
            this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRemoteConfiguration";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Remote Entity Configuration";
            this.groupVersion3.ResumeLayout(false);
            this.groupVersion3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
