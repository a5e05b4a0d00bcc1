/*
 * Shows a modal dialog that edits a cloned session of an SMTP, IMAP or POP protocol object and
 * writes the clone back to the protocol only when the user closes with OK and validation passes.
 * Load copies the session into the controls while the initializing flag keeps the checkbox
 * handlers and UpdateSecurity from changing the encryption mode or port. After that, the SSL,
 * STARTTLS and submission-port checkboxes all go through UpdateSecurity, which derives the
 * encryption mode and then the default port. The certificate buttons and the common-server presets
 * edit the same clone, and FormClosing validates it and assigns it back.
 */
using Briderix.Mail;
using Briderix.Sockets;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

public class ServerLoginForm : Form
{
    /// <summary>
    /// Checked means any encryption; UpdateSecurity combines it with chkUseStartTls to choose
    /// between ExplicitOnly and ImplicitOnly.
    /// </summary>
    public CheckBox chkSSLRequired;

    internal Button CancelBtn;
    internal Button OkBtn;
    internal Label PasswordLabel;
    internal Label HostnameLabel;
    internal TextBox PasswordBox;
    internal TextBox ServerBox;
    internal Label UsernameLabel;
    internal Label PortLabel;
    internal TextBox PortBox;
    internal TextBox UsernameBox;
    private CheckBox chkUseStartTls;

    private GroupBox groupServer;
    private GroupBox groupLogin;
    private GroupBox groupSecurity;
    private Label lblClientCertName;
    private Button cmdSelectCert;
    private Button cmdClearCertificate;
    private ComboBox cboAuthentication;
    private Label lblAuthentication;
    #region Windows Form Designer generated code
    private TextBox txtDomain;
    private Label lblDomain;
    private System.ComponentModel.IContainer components;
    private CheckBox chkUseSubmissionPort;
    private Button btnCommonServers;
    private ContextMenuStrip contextMenuCommonServers;
    private ToolStripMenuItem gmailToolStripMenuItem;
    private ToolStripMenuItem yahooToolStripMenuItem;
    private ToolStripMenuItem hotmailToolStripMenuItem;
    /// <summary>
    /// Limits the OAuth message box to once per form instance, however often OAuth2 is selected.
    /// </summary>
    private bool oauthNoticeShown;
    /// <summary>
    /// The protocol object passed to the constructor; FormClosing replaces its Session with the
    /// edited clone.
    /// </summary>
    MailBase mailProtocol;
    private Label lblSSO;
    /// <summary>
    /// Clone of the protocol's session; every handler edits this object, and it reaches the
    /// protocol only after a validated OK.
    /// </summary>
    MailSession session;

    protected override void Dispose(bool disposing)
    {
        if ((disposing && (components != null))) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerLoginForm));
        this.CancelBtn = new System.Windows.Forms.Button();
        this.OkBtn = new System.Windows.Forms.Button();
        this.PasswordLabel = new System.Windows.Forms.Label();
        this.UsernameLabel = new System.Windows.Forms.Label();
        this.HostnameLabel = new System.Windows.Forms.Label();
        this.PasswordBox = new System.Windows.Forms.TextBox();
        this.UsernameBox = new System.Windows.Forms.TextBox();
        this.ServerBox = new System.Windows.Forms.TextBox();
        this.PortLabel = new System.Windows.Forms.Label();
        this.PortBox = new System.Windows.Forms.TextBox();
        this.chkSSLRequired = new System.Windows.Forms.CheckBox();
        this.chkUseStartTls = new System.Windows.Forms.CheckBox();
        this.groupServer = new System.Windows.Forms.GroupBox();
        this.chkUseSubmissionPort = new System.Windows.Forms.CheckBox();
        this.lblAuthentication = new System.Windows.Forms.Label();
        this.cboAuthentication = new System.Windows.Forms.ComboBox();
        this.groupLogin = new System.Windows.Forms.GroupBox();
        this.lblSSO = new System.Windows.Forms.Label();
        this.txtDomain = new System.Windows.Forms.TextBox();
        this.lblDomain = new System.Windows.Forms.Label();
        this.groupSecurity = new System.Windows.Forms.GroupBox();
        this.cmdClearCertificate = new System.Windows.Forms.Button();
        this.cmdSelectCert = new System.Windows.Forms.Button();
        this.lblClientCertName = new System.Windows.Forms.Label();
        this.btnCommonServers = new System.Windows.Forms.Button();
        this.contextMenuCommonServers = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.gmailToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.yahooToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.hotmailToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.groupServer.SuspendLayout();
        this.groupLogin.SuspendLayout();
        this.groupSecurity.SuspendLayout();
        this.contextMenuCommonServers.SuspendLayout();
        this.SuspendLayout();
        // 
        // cmdCancel
        // 
        this.CancelBtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.CancelBtn.Location = new System.Drawing.Point(385, 298);
        this.CancelBtn.Name = "cmdCancel";
        this.CancelBtn.Size = new System.Drawing.Size(80, 24);
        this.CancelBtn.TabIndex = 14;
        this.CancelBtn.Text = "Cancel";
        // 
        // cmdOK
        // 
        this.OkBtn.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.OkBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.OkBtn.Location = new System.Drawing.Point(299, 298);
        this.OkBtn.Name = "cmdOK";
        this.OkBtn.Size = new System.Drawing.Size(80, 24);
        this.OkBtn.TabIndex = 13;
        this.OkBtn.Text = "OK";
        // 
        // lblPassword
        // 
        this.PasswordLabel.Location = new System.Drawing.Point(236, 28);
        this.PasswordLabel.Name = "lblPassword";
        this.PasswordLabel.Size = new System.Drawing.Size(57, 13);
        this.PasswordLabel.TabIndex = 21;
        this.PasswordLabel.Text = "Password";
        this.PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblUsername
        // 
        this.UsernameLabel.Location = new System.Drawing.Point(8, 28);
        this.UsernameLabel.Name = "lblUsername";
        this.UsernameLabel.Size = new System.Drawing.Size(64, 13);
        this.UsernameLabel.TabIndex = 20;
        this.UsernameLabel.Text = "Username";
        this.UsernameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblServer
        // 
        this.HostnameLabel.AutoSize = true;
        this.HostnameLabel.Location = new System.Drawing.Point(8, 28);
        this.HostnameLabel.Name = "lblServer";
        this.HostnameLabel.Size = new System.Drawing.Size(55, 13);
        this.HostnameLabel.TabIndex = 17;
        this.HostnameLabel.Text = "Hostname";
        this.HostnameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // txtPassword
        // 
        this.PasswordBox.Location = new System.Drawing.Point(296, 24);
        this.PasswordBox.Name = "txtPassword";
        this.PasswordBox.PasswordChar = '*';
        this.PasswordBox.Size = new System.Drawing.Size(152, 20);
        this.PasswordBox.TabIndex = 7;
        // 
        // txtUsername
        // 
        this.UsernameBox.Location = new System.Drawing.Point(72, 24);
        this.UsernameBox.Name = "txtUsername";
        this.UsernameBox.Size = new System.Drawing.Size(152, 20);
        this.UsernameBox.TabIndex = 6;
        this.UsernameBox.TextChanged += new System.EventHandler(this.txtUsername_TextChanged);
        // 
        // txtServer
        // 
        this.ServerBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.ServerBox.Location = new System.Drawing.Point(96, 24);
        this.ServerBox.Name = "txtServer";
        this.ServerBox.Size = new System.Drawing.Size(256, 20);
        this.ServerBox.TabIndex = 0;
        // 
        // lblPort
        // 
        this.PortLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        this.PortLabel.AutoSize = true;
        this.PortLabel.Location = new System.Drawing.Point(372, 28);
        this.PortLabel.Name = "lblPort";
        this.PortLabel.Size = new System.Drawing.Size(26, 13);
        this.PortLabel.TabIndex = 26;
        this.PortLabel.Text = "Port";
        this.PortLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // txtPort
        // 
        this.PortBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.PortBox.Location = new System.Drawing.Point(408, 24);
        this.PortBox.MaxLength = 5;
        this.PortBox.Name = "txtPort";
        this.PortBox.Size = new System.Drawing.Size(40, 20);
        this.PortBox.TabIndex = 1;
        this.PortBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
        // 
        // chkSSLRequired
        // 
        this.chkSSLRequired.AutoSize = true;
        this.chkSSLRequired.Location = new System.Drawing.Point(198, 55);
        this.chkSSLRequired.Name = "chkSSLRequired";
        this.chkSSLRequired.Size = new System.Drawing.Size(89, 17);
        this.chkSSLRequired.TabIndex = 4;
        this.chkSSLRequired.Text = "Secure (SSL)";
        this.chkSSLRequired.CheckedChanged += new System.EventHandler(this.chkSSLRequired_CheckedChanged);
        // 
        // chkUseStartTls
        // 
        this.chkUseStartTls.Location = new System.Drawing.Point(194, 19);
        this.chkUseStartTls.Name = "chkUseStartTls";
        this.chkUseStartTls.Size = new System.Drawing.Size(104, 24);
        this.chkUseStartTls.TabIndex = 11;
        this.chkUseStartTls.Text = "Use STARTTLS";
        this.chkUseStartTls.CheckedChanged += new System.EventHandler(this.chkUseStartTls_CheckedChanged);
        // 
        // groupServer
        // 
        this.groupServer.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.groupServer.Controls.Add(this.chkUseSubmissionPort);
        this.groupServer.Controls.Add(this.lblAuthentication);
        this.groupServer.Controls.Add(this.cboAuthentication);
        this.groupServer.Controls.Add(this.HostnameLabel);
        this.groupServer.Controls.Add(this.ServerBox);
        this.groupServer.Controls.Add(this.PortLabel);
        this.groupServer.Controls.Add(this.PortBox);
        this.groupServer.Controls.Add(this.chkSSLRequired);
        this.groupServer.Location = new System.Drawing.Point(8, 11);
        this.groupServer.Name = "groupServer";
        this.groupServer.Size = new System.Drawing.Size(456, 86);
        this.groupServer.TabIndex = 33;
        this.groupServer.TabStop = false;
        this.groupServer.Text = "Server Information";
        // 
        // chkUseSubmissionPort
        // 
        this.chkUseSubmissionPort.AutoSize = true;
        this.chkUseSubmissionPort.Checked = true;
        this.chkUseSubmissionPort.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chkUseSubmissionPort.Location = new System.Drawing.Point(325, 54);
        this.chkUseSubmissionPort.Name = "chkUseSubmissionPort";
        this.chkUseSubmissionPort.Size = new System.Drawing.Size(123, 17);
        this.chkUseSubmissionPort.TabIndex = 5;
        this.chkUseSubmissionPort.Text = "Use Submission Port";
        this.chkUseSubmissionPort.UseVisualStyleBackColor = true;
        this.chkUseSubmissionPort.Visible = false;
        this.chkUseSubmissionPort.CheckedChanged += new System.EventHandler(this.chkUseSubmissionPort_CheckedChanged);
        // 
        // lblAuthentication
        // 
        this.lblAuthentication.AutoSize = true;
        this.lblAuthentication.Location = new System.Drawing.Point(8, 55);
        this.lblAuthentication.Name = "lblAuthentication";
        this.lblAuthentication.Size = new System.Drawing.Size(75, 13);
        this.lblAuthentication.TabIndex = 37;
        this.lblAuthentication.Text = "Authentication";
        this.lblAuthentication.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // cboAuthentication
        // 
        this.cboAuthentication.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cboAuthentication.FormattingEnabled = true;
        this.cboAuthentication.Location = new System.Drawing.Point(96, 52);
        this.cboAuthentication.Name = "cboAuthentication";
        this.cboAuthentication.Size = new System.Drawing.Size(90, 21);
        this.cboAuthentication.TabIndex = 3;
        this.cboAuthentication.SelectedIndexChanged += new System.EventHandler(this.cboAuthentication_SelectedIndexChanged);
        // 
        // groupLogin
        // 
        this.groupLogin.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.groupLogin.Controls.Add(this.lblSSO);
        this.groupLogin.Controls.Add(this.txtDomain);
        this.groupLogin.Controls.Add(this.lblDomain);
        this.groupLogin.Controls.Add(this.UsernameLabel);
        this.groupLogin.Controls.Add(this.PasswordLabel);
        this.groupLogin.Controls.Add(this.UsernameBox);
        this.groupLogin.Controls.Add(this.PasswordBox);
        this.groupLogin.Location = new System.Drawing.Point(12, 103);
        this.groupLogin.Name = "groupLogin";
        this.groupLogin.Size = new System.Drawing.Size(456, 83);
        this.groupLogin.TabIndex = 34;
        this.groupLogin.TabStop = false;
        this.groupLogin.Text = "Login Information";
        // 
        // lblSSO
        // 
        this.lblSSO.AutoSize = true;
        this.lblSSO.Location = new System.Drawing.Point(236, 55);
        this.lblSSO.Name = "lblSSO";
        this.lblSSO.Size = new System.Drawing.Size(159, 13);
        this.lblSSO.TabIndex = 23;
        this.lblSSO.Text = "Leave Username empty for SSO";
        this.lblSSO.Visible = false;
        // 
        // txtDomain
        // 
        this.txtDomain.Location = new System.Drawing.Point(72, 52);
        this.txtDomain.Name = "txtDomain";
        this.txtDomain.Size = new System.Drawing.Size(152, 20);
        this.txtDomain.TabIndex = 8;
        // 
        // lblDomain
        // 
        this.lblDomain.AutoSize = true;
        this.lblDomain.Location = new System.Drawing.Point(8, 55);
        this.lblDomain.Name = "lblDomain";
        this.lblDomain.Size = new System.Drawing.Size(43, 13);
        this.lblDomain.TabIndex = 22;
        this.lblDomain.Text = "Domain";
        // 
        // groupSecurity
        // 
        this.groupSecurity.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.groupSecurity.Controls.Add(this.cmdClearCertificate);
        this.groupSecurity.Controls.Add(this.cmdSelectCert);
        this.groupSecurity.Controls.Add(this.lblClientCertName);
        this.groupSecurity.Controls.Add(this.chkUseStartTls);
        this.groupSecurity.Location = new System.Drawing.Point(12, 192);
        this.groupSecurity.Name = "groupSecurity";
        this.groupSecurity.Size = new System.Drawing.Size(456, 96);
        this.groupSecurity.TabIndex = 35;
        this.groupSecurity.TabStop = false;
        this.groupSecurity.Text = "Security Settings";
        // 
        // cmdClearCertificate
        // 
        this.cmdClearCertificate.Enabled = false;
        this.cmdClearCertificate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.cmdClearCertificate.Location = new System.Drawing.Point(11, 49);
        this.cmdClearCertificate.Name = "cmdClearCertificate";
        this.cmdClearCertificate.Size = new System.Drawing.Size(19, 21);
        this.cmdClearCertificate.TabIndex = 12;
        this.cmdClearCertificate.Text = "-";
        this.cmdClearCertificate.UseVisualStyleBackColor = true;
        this.cmdClearCertificate.Click += new System.EventHandler(this.cmdClearCertificate_Click);
        // 
        // cmdSelectCert
        // 
        this.cmdSelectCert.Location = new System.Drawing.Point(11, 19);
        this.cmdSelectCert.Name = "cmdSelectCert";
        this.cmdSelectCert.Size = new System.Drawing.Size(144, 24);
        this.cmdSelectCert.TabIndex = 10;
        this.cmdSelectCert.Text = "Select Client Certificate";
        this.cmdSelectCert.Click += new System.EventHandler(this.cmdSelectCert_Click);
        // 
        // lblClientCertName
        // 
        this.lblClientCertName.Location = new System.Drawing.Point(37, 53);
        this.lblClientCertName.Name = "lblClientCertName";
        this.lblClientCertName.Size = new System.Drawing.Size(413, 40);
        this.lblClientCertName.TabIndex = 36;
        this.lblClientCertName.Text = "<no certificate selected>";
        // 
        // btnCommonServers
        // 
        this.btnCommonServers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.btnCommonServers.Location = new System.Drawing.Point(12, 298);
        this.btnCommonServers.Name = "btnCommonServers";
        this.btnCommonServers.Size = new System.Drawing.Size(116, 24);
        this.btnCommonServers.TabIndex = 36;
        this.btnCommonServers.Text = "Common Servers >";
        this.btnCommonServers.UseVisualStyleBackColor = true;
        this.btnCommonServers.Click += new System.EventHandler(this.btnCommonServers_Click);
        // 
        // contextMenuCommonServers
        // 
        this.contextMenuCommonServers.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.gmailToolStripMenuItem,
            this.yahooToolStripMenuItem,
            this.hotmailToolStripMenuItem});
        this.contextMenuCommonServers.Name = "contextMenuCommonServers";
        this.contextMenuCommonServers.Size = new System.Drawing.Size(193, 70);
        // 
        // gmailToolStripMenuItem
        // 
        this.gmailToolStripMenuItem.Name = "gmailToolStripMenuItem";
        this.gmailToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
        this.gmailToolStripMenuItem.Text = "Gmail";
        this.gmailToolStripMenuItem.Click += new System.EventHandler(this.gmailToolStripMenuItem_Click);
        // 
        // yahooToolStripMenuItem
        // 
        this.yahooToolStripMenuItem.Name = "yahooToolStripMenuItem";
        this.yahooToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
        this.yahooToolStripMenuItem.Text = "Yahoo!";
        this.yahooToolStripMenuItem.Click += new System.EventHandler(this.yahooToolStripMenuItem_Click);
        // 
        // hotmailToolStripMenuItem
        // 
        this.hotmailToolStripMenuItem.Name = "hotmailToolStripMenuItem";
        this.hotmailToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
        this.hotmailToolStripMenuItem.Text = "Hotmail/Outlook.com";
        this.hotmailToolStripMenuItem.Click += new System.EventHandler(this.hotmailToolStripMenuItem_Click);
        // 
        // ServerLoginForm
        // 
        this.AcceptButton = this.OkBtn;
        this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        this.CancelButton = this.CancelBtn;
        this.ClientSize = new System.Drawing.Size(474, 334);
        this.Controls.Add(this.btnCommonServers);
        this.Controls.Add(this.groupSecurity);
        this.Controls.Add(this.groupLogin);
        this.Controls.Add(this.groupServer);
        this.Controls.Add(this.CancelBtn);
        this.Controls.Add(this.OkBtn);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ServerLoginForm";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Session Settings";
        this.Load += new System.EventHandler(this.ServerLoginForm_Load);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ServerLoginForm_FormClosing);
        this.groupServer.ResumeLayout(false);
        this.groupServer.PerformLayout();
        this.groupLogin.ResumeLayout(false);
        this.groupLogin.PerformLayout();
        this.groupSecurity.ResumeLayout(false);
        this.contextMenuCommonServers.ResumeLayout(false);
        this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// Stays true until Load has filled the controls, so the checkbox events raised there do not
    /// overwrite the session's Encrypt value or port.
    /// </summary>
    private bool initializing = true;
    /// <summary>
    /// Holds only the username tooltip; the authentication handler clears it with RemoveAll on
    /// every change.
    /// </summary>
    private ToolTip toolTip = new ToolTip();
    /// <summary>
    /// Clones the session by the protocol's runtime type; anything other than Smtp or Imap is
    /// treated as Pop.
    /// </summary>
    public ServerLoginForm(MailBase protocol)
    {
        mailProtocol = protocol;
        if (mailProtocol is Smtp) session = ((mailProtocol as Smtp).Session).Clone() as SmtpSession;
        else if (mailProtocol is Imap) session = ((mailProtocol as Imap).Session).Clone() as ImapSession;
        else session = (mailProtocol as Pop).Session.Clone() as MailSession;

        InitializeComponent();
    }

    private void ServerLoginForm_Load(object sender, EventArgs e)
    {
        // SSL is checked for any encryption and STARTTLS only for ExplicitOnly, so ImplicitOnly
        // gives SSL on and STARTTLS off.
        chkSSLRequired.Checked = (this.session.Security.Encrypt != Encrypt.None);
        chkUseStartTls.Checked = (session.Security.Encrypt == Encrypt.ExplicitOnly);

        // Display submission port only for SMTP Sessions 
        if (mailProtocol is Smtp)
        {
            chkUseSubmissionPort.Visible = true;
            // A change from the designer's default of true fires the submission-port handler,
            // which stores the same value and whose UpdateSecurity call returns early.
            chkUseSubmissionPort.Checked = ((session as SmtpSession).UseSubmissionPort);
            // Enabled when SSL is off or STARTTLS is on, so implicit SSL disables the
            // submission-port choice.
            chkUseSubmissionPort.Enabled = ((chkSSLRequired.Checked == false || chkUseStartTls.Checked) && mailProtocol is Smtp);
        }

        // The security group, holding STARTTLS and the certificate controls, is shown only when
        // SSL is checked.
        ShowSecurityGroup(chkSSLRequired.Checked);
        ServerBox.Text = session.RemoteEndPoint.HostNameOrAddress;
        FillAuthenticationList();
        // The session's method (Auto by default) may be none of the listed ones; it is listed too
        // so that SelectedItem below finds it.
        if (!cboAuthentication.Items.Contains(session.Authentication)) cboAuthentication.Items.Add(session.Authentication);

        // This fires cboAuthentication_SelectedIndexChanged, which ignores initializing, while
        // UsernameBox is still empty; setting the username next fires txtUsername_TextChanged,
        // which re-enables password and domain for SSO.
        cboAuthentication.SelectedItem = session.Authentication;
        txtDomain.Text = session.Domain;
        UsernameBox.Text = session.Username;
        PasswordBox.Text = session.Password;

        // Display certificate
        if (session.Security.Certificates.Count > 0)
        {
            // Only the first certificate in the list is displayed.
            X509Certificate2 x509 = new X509Certificate2(session.Security.Certificates[0]);
            lblClientCertName.Text = (x509.FriendlyName != "") ? x509.FriendlyName : GetCommonName((x509 as X509Certificate2));
        }

        // Single Sign-On
        if (cboAuthentication.SelectedItem as Authentication? == Authentication.Sso || cboAuthentication.SelectedItem as Authentication? == Authentication.SsoEncrypted)
        {
            lblSSO.Visible = true;
            lblSSO.Text = (string.IsNullOrEmpty(UsernameBox.Text)) ? "SSO enabled" : "Leave Username empty for SSO";
        }

        // Change the context menu items depending on protocol
        if (mailProtocol is Imap) contextMenuCommonServers.Items.Remove(hotmailToolStripMenuItem);
        else if (mailProtocol is Pop) contextMenuCommonServers.Items.Remove(yahooToolStripMenuItem);

        // Cleared before the port step so that UpdateSecurity below is not skipped. A stored port
        // of 0 gets the protocol's default, and any other stored port is shown as it is.
        initializing = false;

        // Display a default Port
        if (session.RemoteEndPoint.Port == 0) UpdateSecurity();
        else PortBox.Text = session.RemoteEndPoint.Port.ToString();

        SetToolTips();
    }

    /// <summary>
    /// Uses its own ToolTip instead of the toolTip field, so the RemoveAll call in the
    /// authentication handler does not remove the lblSSO tip.
    /// </summary>
    private void SetToolTips()
    {
        ToolTip toolTip = new ToolTip();
        toolTip.SetToolTip(lblSSO, "When Single Sign-On is enabled, the current Windows user account credentials will be used for authentication");
    }

    /// <summary>
    /// Read only by FillAuthenticationList and only for SMTP, so it must be set before the form
    /// loads to have an effect.
    /// </summary>
    public bool DisableOAuth2 { get { return disableOAuth2; } set { disableOAuth2 = value; } }
    /// <summary>
    /// Fills the list once from Load with boxed Authentication values. None is offered only for
    /// SMTP, Apop only for POP, and Kerberos4 for IMAP and POP.
    /// </summary>
    private void FillAuthenticationList()
    {
        if (mailProtocol is Smtp)
        {
            cboAuthentication.Items.Add(Authentication.Login);
            cboAuthentication.Items.Add(Authentication.CramMd5);
            cboAuthentication.Items.Add(Authentication.Sso);
            cboAuthentication.Items.Add(Authentication.Plain);
            cboAuthentication.Items.Add(Authentication.None);
            cboAuthentication.Items.Add(Authentication.SsoEncrypted);
            cboAuthentication.Items.Add(Authentication.DigestMd5);
            if (!DisableOAuth2) cboAuthentication.Items.Add(Authentication.OAuth2);
        }
        else if (mailProtocol is Imap)
        {
            cboAuthentication.Items.Add(Authentication.Login);
            cboAuthentication.Items.Add(Authentication.Kerberos4);
            cboAuthentication.Items.Add(Authentication.CramMd5);
            cboAuthentication.Items.Add(Authentication.Sso);
            cboAuthentication.Items.Add(Authentication.Plain);
            cboAuthentication.Items.Add(Authentication.SsoEncrypted);
            cboAuthentication.Items.Add(Authentication.DigestMd5);
            cboAuthentication.Items.Add(Authentication.OAuth2);
        }
        else if (mailProtocol is Pop)
        {
            cboAuthentication.Items.Add(Authentication.Login);
            cboAuthentication.Items.Add(Authentication.Apop);
            cboAuthentication.Items.Add(Authentication.Kerberos4);
            cboAuthentication.Items.Add(Authentication.CramMd5);
            cboAuthentication.Items.Add(Authentication.Sso);
            cboAuthentication.Items.Add(Authentication.Plain);
            cboAuthentication.Items.Add(Authentication.SsoEncrypted);
            cboAuthentication.Items.Add(Authentication.DigestMd5);
            cboAuthentication.Items.Add(Authentication.OAuth2);
        }
    }
    /// <summary>
    /// Runs only on OK. Any exception is shown and cancels the close so the user can correct the
    /// input, and the protocol's Session is replaced only after every check has passed.
    /// </summary>
    private void ServerLoginForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            try
            {
                if (ServerBox.Text.Length == 0) throw new ArgumentException("Server not specified.");
                // Convert.ToUInt16 throws on empty or non-numeric text and on values above 65535,
                // such as "99999", which the five-character limit still allows.
                session.RemoteEndPoint.Port = Convert.ToUInt16(PortBox.Text);
                session.Authentication = (Authentication)cboAuthentication.SelectedItem;

                // A username is required for every method except Sso, SsoEncrypted and None; the
                // password is never checked.
                if (session.Authentication != Authentication.Sso && session.Authentication != Authentication.SsoEncrypted && session.Authentication != Authentication.None && UsernameBox.Text.Length == 0)
                    throw new ArgumentException("Username/Password required for selected authentication type.");


                session.RemoteEndPoint.HostNameOrAddress = ServerBox.Text;
                session.Domain = txtDomain.Text;
                session.Username = UsernameBox.Text;
                session.Password = PasswordBox.Text;

                if (mailProtocol is Smtp) (mailProtocol as Smtp).Session = session as SmtpSession;
                if (mailProtocol is Pop) (mailProtocol as Pop).Session = session;
                if (mailProtocol is Imap) (mailProtocol as Imap).Session = session as ImapSession;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// Example: SSL on and STARTTLS off gives ImplicitOnly. Encrypt is set before GetDefaultPort
    /// runs because the default port depends on it, and for SMTP also on UseSubmissionPort. Any
    /// port the user typed is overwritten.
    /// </summary>
    private void UpdateSecurity()
    {
        if (initializing) return;

        // Select submission port only for SMTP Sessions
        chkUseSubmissionPort.Enabled = ((chkSSLRequired.Checked == false || chkUseStartTls.Checked) && mailProtocol is Smtp);

        if (chkSSLRequired.Checked) session.Security.Encrypt = chkUseStartTls.Checked ? Encrypt.ExplicitOnly : Encrypt.ImplicitOnly;
        else session.Security.Encrypt = Encrypt.None;

        if (mailProtocol is Imap) PortBox.Text = Imap.GetDefaultPort(session).ToString();
        else if (mailProtocol is Smtp) PortBox.Text = Smtp.GetDefaultPort(session as SmtpSession).ToString();
        else PortBox.Text = Pop.GetDefaultPort(session).ToString();
    }

    /// <summary>
    /// Height changes only when visibility actually flips, so repeated calls with the same value do
    /// not make the form grow or shrink step by step.
    /// </summary>
    private void ShowSecurityGroup(bool group)
    {
        if (group && !groupSecurity.Visible) Height += groupSecurity.Height;
        else if (!group && groupSecurity.Visible) Height -= groupSecurity.Height;

        groupSecurity.Visible = group;
    }

    /// <summary>
    /// Replaces the certificate list with the single chosen certificate. The clear button is
    /// enabled whenever the list is non-empty afterwards, including when the dialog is cancelled.
    /// </summary>
    private void cmdSelectCert_Click(object sender, EventArgs e)
    {
        CertificateListForm f = new CertificateListForm();
        if (f.ShowDialog() == DialogResult.OK)
        {
            session.Security.Certificates.Clear();
            session.Security.Certificates.Add((X509Certificate)f.SelectedCertificate);

            // Display name
            X509Certificate2 x509 = new X509Certificate2((X509Certificate)f.SelectedCertificate);
            // GetCommonName throws when the subject has no "CN=", so the label falls back to an
            // error text.
            try
            {
                lblClientCertName.Text = (x509.FriendlyName != "") ? x509.FriendlyName : GetCommonName((x509 as X509Certificate2));
            }
            catch { lblClientCertName.Text = "Certificate Selected. Error parsing name."; }
        }
        if (session.Security.Certificates.Count > 0) cmdClearCertificate.Enabled = true;

    }
    private void cmdClearCertificate_Click(object sender, EventArgs e)
    {
        session.Security.Certificates.Clear();
        cmdClearCertificate.Enabled = false;
        lblClientCertName.Text = "<no certificate selected>";
    }

    /// <summary>
    /// Takes the text after the first "CN=" up to the next comma; "CN=mail client, O=Example" gives
    /// "mail client".
    /// </summary>
    private string GetCommonName(X509Certificate2 cert)
    {
        string name = cert.Subject;
        return name.Split(new String[] { "CN=" }, StringSplitOptions.None)[1].Split(new String[] { "," }, StringSplitOptions.None)[0];
    }

    private void ShowError(string message)
    {
        MessageBox.Show(message, "Invalid Setting", System.Windows.Forms.MessageBoxButtons.OK);
    }

    /// <summary>
    /// Adjusts the login fields to the chosen method. The label swap is guarded by the current
    /// label text, so the 20-pixel shift happens once per transition; the box moves from X 296 and
    /// width 152 to 316 and 132, and back. None disables the whole login group, while Sso and
    /// SsoEncrypted enable the domain, the SSO label and the username tooltip.
    /// </summary>
    private void cboAuthentication_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Show OAuth usage information
        Authentication a = (Authentication)cboAuthentication.SelectedItem;
        if (a == Authentication.OAuth2)
        {
            if (PasswordLabel.Text == "Password")
            {
                PasswordLabel.Text = "Access Token";
                PasswordLabel.Width += 20;
                PasswordBox.Location = new Point(PasswordBox.Location.X + 20, PasswordBox.Location.Y);
                PasswordBox.Width = PasswordBox.Width - 20;
            }
            if (!oauthNoticeShown)
            {
                MessageBox.Show("This sample does not demonstrate requesting an OAuth access token. If you have an access token, it may be pasted in the 'Access Token' field. For more information, please see our 'OAuth Overview' help topic.", "OAuth Usage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                oauthNoticeShown = true;
            }
        }
        else
        {
            if (PasswordLabel.Text == "Access Token")
            {
                PasswordLabel.Text = "Password";
                PasswordLabel.Width -= 20;
                PasswordBox.Location = new Point(PasswordBox.Location.X - 20, PasswordBox.Location.Y);
                PasswordBox.Width = PasswordBox.Width + 20;

            }
        }
        // Single Sign-On
        lblSSO.Text = (string.IsNullOrEmpty(UsernameBox.Text)) ? "SSO enabled" : "Leave Username empty for SSO";

        var enabled = a != Authentication.None;
        groupLogin.Enabled = enabled;
        UsernameBox.Enabled = enabled;
        PasswordBox.Enabled = enabled;

        enabled = (a == Authentication.Sso || a == Authentication.SsoEncrypted);
        txtDomain.Enabled = enabled;
        lblSSO.Visible = enabled;
        // Clears the tooltip first so that leaving SSO removes it.
        toolTip.RemoveAll();
        if (enabled) toolTip.SetToolTip(UsernameBox, "When empty, the current Windows user account credentials will be used for authentication");

        // For SSO, an empty username disables the password and domain, and a filled username
        // enables them again.
        if (string.IsNullOrEmpty(UsernameBox.Text))
        {
            lblSSO.Text = "SSO enabled";
            if ((a == Authentication.Sso || a == Authentication.SsoEncrypted))
            {
                PasswordBox.Enabled = false;
                txtDomain.Enabled = false;
            }

        }
        else
        {
            lblSSO.Text = "Leave Username empty for SSO";
            if ((a == Authentication.Sso || a == Authentication.SsoEncrypted))
            {
                PasswordBox.Enabled = true;
                txtDomain.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Ignored during Load. Otherwise it shows or hides the security group and recomputes the
    /// encryption mode and port.
    /// </summary>
    private void chkSSLRequired_CheckedChanged(object sender, EventArgs e)
    {
        if (initializing) return;

        ShowSecurityGroup(chkSSLRequired.Checked);
        UpdateSecurity();
    }
    private void chkUseStartTls_CheckedChanged(object sender, EventArgs e)
    {
        if (initializing) return;

        UpdateSecurity();
    }

    /// <summary>
    /// Not gated by initializing, but the UpdateSecurity call returns early during Load.
    /// </summary>
    private void chkUseSubmissionPort_CheckedChanged(object sender, EventArgs e)
    {
        if (session is SmtpSession) (session as SmtpSession).UseSubmissionPort = chkUseSubmissionPort.Checked;
        UpdateSecurity();
    }

    /// <summary>
    /// Mirrors the end of the authentication handler so typing updates the SSO state. Load sets the
    /// selection before the username, so the cast has a value when this first runs.
    /// </summary>
    private void txtUsername_TextChanged(object sender, EventArgs e)
    {
        // Single Sign-On
        Authentication a = (Authentication)cboAuthentication.SelectedItem;
        if (string.IsNullOrEmpty(UsernameBox.Text))
        {
            lblSSO.Text = "SSO enabled";
            if ((a == Authentication.Sso || a == Authentication.SsoEncrypted))
            {
                PasswordBox.Enabled = false;
                txtDomain.Enabled = false;
            }

        }
        else
        {
            lblSSO.Text = "Leave Username empty for SSO";
            if ((a == Authentication.Sso || a == Authentication.SsoEncrypted))
            {
                PasswordBox.Enabled = true;
                txtDomain.Enabled = true;
            }
        }
    }
    bool disableOAuth2;
    /// <summary>
    /// Opens the menu at the button's right edge, level with its top.
    /// </summary>
    private void btnCommonServers_Click(object sender, EventArgs e)
    {
        contextMenuCommonServers.Show(btnCommonServers, btnCommonServers.Size.Width, 0);
    }
    /// <summary>
    /// Setting checkboxes to values they already hold raises no CheckedChanged, so the final
    /// UpdateSecurity call makes the port match the final combination.
    /// </summary>
    private void gmailToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Gmail Settings
        chkSSLRequired.Checked = true;
        cboAuthentication.SelectedItem = Authentication.Login;

        if (mailProtocol is Imap)
        {
            ServerBox.Text = "imap.gmail.com";
            chkUseStartTls.Checked = false;
        }
        else if (mailProtocol is Pop)
        {
            ServerBox.Text = "pop.gmail.com";
            chkUseStartTls.Checked = false;
        }
        else if (mailProtocol is Smtp)
        {
            ServerBox.Text = "smtp.gmail.com";
            chkUseStartTls.Checked = true;
        }

        UpdateSecurity();
    }
    /// <summary>
    /// The POP menu has no such item, so only the IMAP and SMTP hostnames are set; any other
    /// protocol keeps its hostname.
    /// </summary>
    private void yahooToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Yahoo! Mail Settings
        chkSSLRequired.Checked = true;
        chkUseStartTls.Checked = false;
        cboAuthentication.SelectedItem = Authentication.Login;
        if (mailProtocol is Imap) ServerBox.Text = "imap.mail.yahoo.com";
        else if (mailProtocol is Smtp) ServerBox.Text = "smtp.mail.yahoo.com";

        UpdateSecurity();
    }

    /// <summary>
    /// The IMAP menu has no such item, so only the POP and SMTP cases set a hostname and a STARTTLS
    /// choice.
    /// </summary>
    private void hotmailToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Microsoft Mail (Outlook.com/MSN Premium/HotMail Premium) Settings
        chkSSLRequired.Checked = true;
        cboAuthentication.SelectedItem = Authentication.Login;
        if (mailProtocol is Pop)
        {
            ServerBox.Text = "pop3.live.com";
            chkUseStartTls.Checked = false;
        }
        else if (mailProtocol is Smtp)
        {
            ServerBox.Text = "smtp.live.com";
            chkUseStartTls.Checked = true;
        }

        UpdateSecurity();
    }
}
