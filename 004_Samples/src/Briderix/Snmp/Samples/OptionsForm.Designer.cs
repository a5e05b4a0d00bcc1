namespace Briderix.Snmp.Samples
{
    partial class OptionsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.GroupBox groupBoxEmailNotificationConfig;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textFromAddress;
        private System.Windows.Forms.TextBox textToAddress;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label labelLocalAddress;
        private System.Windows.Forms.Button btnEditServerConfig;
        private System.Windows.Forms.CheckBox chkBoxUseDualMode;
        private System.Windows.Forms.GroupBox groupBoxListenerConfig;
        private System.Windows.Forms.LinkLabel linkLabelEditTrapsUsers;
        private System.Windows.Forms.LinkLabel linkLabelConfigAuthEngine;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.ComboBox cboListenerAddress;
        private System.Windows.Forms.NumericUpDown nudListenerPort;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.NumericUpDown numericUpDownEmailRateLimiter;
        private System.Windows.Forms.Label labelEmailLimiter;
        private System.Windows.Forms.GroupBox groupBoxLogging;
        private System.Windows.Forms.Button buttonBrowseLog;
        private System.Windows.Forms.TextBox textBoxCsvLogFilePath;
        private System.Windows.Forms.Label labelLogFilePath;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.groupBoxEmailNotificationConfig = new System.Windows.Forms.GroupBox();
            this.numericUpDownEmailRateLimiter = new System.Windows.Forms.NumericUpDown();
            this.labelEmailLimiter = new System.Windows.Forms.Label();
            this.btnEditServerConfig = new System.Windows.Forms.Button();
            this.textToAddress = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textFromAddress = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.labelLocalAddress = new System.Windows.Forms.Label();
            this.chkBoxUseDualMode = new System.Windows.Forms.CheckBox();
            this.groupBoxListenerConfig = new System.Windows.Forms.GroupBox();
            this.nudListenerPort = new System.Windows.Forms.NumericUpDown();
            this.lblPort = new System.Windows.Forms.Label();
            this.cboListenerAddress = new System.Windows.Forms.ComboBox();
            this.linkLabelConfigAuthEngine = new System.Windows.Forms.LinkLabel();
            this.linkLabelEditTrapsUsers = new System.Windows.Forms.LinkLabel();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.groupBoxLogging = new System.Windows.Forms.GroupBox();
            this.buttonBrowseLog = new System.Windows.Forms.Button();
            this.textBoxCsvLogFilePath = new System.Windows.Forms.TextBox();
            this.labelLogFilePath = new System.Windows.Forms.Label();
            this.groupBoxEmailNotificationConfig.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownEmailRateLimiter)).BeginInit();
            this.groupBoxListenerConfig.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudListenerPort)).BeginInit();
            this.groupBoxLogging.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(256, 313);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 14;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(170, 313);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 13;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.OKButton_Click);
            // 
            // groupBoxEmailNotificationConfig
            // 
            this.groupBoxEmailNotificationConfig.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxEmailNotificationConfig.Controls.Add(this.numericUpDownEmailRateLimiter);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.labelEmailLimiter);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.btnEditServerConfig);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.textToAddress);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.label4);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.textFromAddress);
            this.groupBoxEmailNotificationConfig.Controls.Add(this.label3);
            this.groupBoxEmailNotificationConfig.Location = new System.Drawing.Point(12, 127);
            this.groupBoxEmailNotificationConfig.Name = "groupBoxEmailNotificationConfig";
            this.groupBoxEmailNotificationConfig.Size = new System.Drawing.Size(319, 113);
            this.groupBoxEmailNotificationConfig.TabIndex = 6;
            this.groupBoxEmailNotificationConfig.TabStop = false;
            this.groupBoxEmailNotificationConfig.Text = "Email Notification Configuration";
            // 
            // numericUpDownEmailRateLimiter
            // 
            this.numericUpDownEmailRateLimiter.Location = new System.Drawing.Point(108, 81);
            this.numericUpDownEmailRateLimiter.Maximum = new decimal(new int[] { 999999, 0, 0, 0 });
            this.numericUpDownEmailRateLimiter.Name = "numericUpDownEmailRateLimiter";
            this.numericUpDownEmailRateLimiter.Size = new System.Drawing.Size(56, 20);
            this.numericUpDownEmailRateLimiter.TabIndex = 9;
            this.numericUpDownEmailRateLimiter.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownEmailRateLimiter.Value = new decimal(new int[] { 60, 0, 0, 0 });
            // 
            // labelEmailLimiter
            // 
            this.labelEmailLimiter.AutoSize = true;
            this.labelEmailLimiter.Location = new System.Drawing.Point(8, 84);
            this.labelEmailLimiter.Name = "labelEmailLimiter";
            this.labelEmailLimiter.Size = new System.Drawing.Size(94, 13);
            this.labelEmailLimiter.TabIndex = 10;
            this.labelEmailLimiter.Text = "Email Rate Limiter:";
            // 
            // btnEditServerConfig
            // 
            this.btnEditServerConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEditServerConfig.Location = new System.Drawing.Point(170, 76);
            this.btnEditServerConfig.Name = "btnEditServerConfig";
            this.btnEditServerConfig.Size = new System.Drawing.Size(143, 28);
            this.btnEditServerConfig.TabIndex = 10;
            this.btnEditServerConfig.Text = "Edit Server Configuration";
            this.btnEditServerConfig.UseVisualStyleBackColor = true;
            this.btnEditServerConfig.Click += new System.EventHandler(this.btnEditServerConfig_Click);
            // 
            // textToAddress
            // 
            this.textToAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textToAddress.Location = new System.Drawing.Point(98, 50);
            this.textToAddress.Name = "textToAddress";
            this.textToAddress.Size = new System.Drawing.Size(215, 20);
            this.textToAddress.TabIndex = 8;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(17, 53);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(64, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "To Address:";
            // 
            // textFromAddress
            // 
            this.textFromAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textFromAddress.Location = new System.Drawing.Point(98, 21);
            this.textFromAddress.Name = "textFromAddress";
            this.textFromAddress.Size = new System.Drawing.Size(215, 20);
            this.textFromAddress.TabIndex = 7;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(17, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(74, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "From Address:";
            // 
            // labelLocalAddress
            // 
            this.labelLocalAddress.AutoSize = true;
            this.labelLocalAddress.Location = new System.Drawing.Point(6, 25);
            this.labelLocalAddress.Name = "labelLocalAddress";
            this.labelLocalAddress.Size = new System.Drawing.Size(48, 13);
            this.labelLocalAddress.TabIndex = 7;
            this.labelLocalAddress.Text = "Address:";
            // 
            // chkBoxUseDualMode
            // 
            this.chkBoxUseDualMode.AutoSize = true;
            this.chkBoxUseDualMode.Location = new System.Drawing.Point(10, 51);
            this.chkBoxUseDualMode.Name = "checkBoxUseDualMode";
            this.chkBoxUseDualMode.Size = new System.Drawing.Size(243, 17);
            this.chkBoxUseDualMode.TabIndex = 3;
            this.chkBoxUseDualMode.Text = "Use Dual Mode (Simultaneous IPv4 and IPv6)";
            this.chkBoxUseDualMode.UseVisualStyleBackColor = true;
            // 
            // groupBoxListenerConfig
            // 
            this.groupBoxListenerConfig.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxListenerConfig.Controls.Add(this.nudListenerPort);
            this.groupBoxListenerConfig.Controls.Add(this.lblPort);
            this.groupBoxListenerConfig.Controls.Add(this.cboListenerAddress);
            this.groupBoxListenerConfig.Controls.Add(this.linkLabelConfigAuthEngine);
            this.groupBoxListenerConfig.Controls.Add(this.linkLabelEditTrapsUsers);
            this.groupBoxListenerConfig.Controls.Add(this.labelLocalAddress);
            this.groupBoxListenerConfig.Controls.Add(this.chkBoxUseDualMode);
            this.groupBoxListenerConfig.Location = new System.Drawing.Point(12, 12);
            this.groupBoxListenerConfig.Name = "groupBoxListenerConfig";
            this.groupBoxListenerConfig.Size = new System.Drawing.Size(319, 100);
            this.groupBoxListenerConfig.TabIndex = 0;
            this.groupBoxListenerConfig.TabStop = false;
            this.groupBoxListenerConfig.Text = "Trap/Inform Listener Configuration";
            // 
            // nudListenerPort
            // 
            this.nudListenerPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nudListenerPort.Location = new System.Drawing.Point(252, 23);
            this.nudListenerPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.nudListenerPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudListenerPort.Name = "nudListenerPort";
            this.nudListenerPort.Size = new System.Drawing.Size(61, 20);
            this.nudListenerPort.TabIndex = 2;
            this.nudListenerPort.Value = new decimal(new int[] { 162, 0, 0, 0 });
            this.nudListenerPort.ValueChanged += new System.EventHandler(this.nudListenerPort_ValueChanged);
            // 
            // lblPort
            // 
            this.lblPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(217, 25);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(29, 13);
            this.lblPort.TabIndex = 19;
            this.lblPort.Text = "Port:";
            // 
            // cboListenerAddress
            // 
            this.cboListenerAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.cboListenerAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboListenerAddress.FormattingEnabled = true;
            this.cboListenerAddress.Location = new System.Drawing.Point(60, 22);
            this.cboListenerAddress.Name = "cboListenerAddress";
            this.cboListenerAddress.Size = new System.Drawing.Size(151, 21);
            this.cboListenerAddress.TabIndex = 1;
            // 
            // linkLabelConfigAuthEngine
            // 
            this.linkLabelConfigAuthEngine.ActiveLinkColor = System.Drawing.SystemColors.ControlDark;
            this.linkLabelConfigAuthEngine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkLabelConfigAuthEngine.AutoSize = true;
            this.linkLabelConfigAuthEngine.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
            this.linkLabelConfigAuthEngine.LinkColor = System.Drawing.SystemColors.ControlText;
            this.linkLabelConfigAuthEngine.Location = new System.Drawing.Point(154, 75);
            this.linkLabelConfigAuthEngine.Name = "linkLabelConfigAuthEngine";
            this.linkLabelConfigAuthEngine.Size = new System.Drawing.Size(159, 13);
            this.linkLabelConfigAuthEngine.TabIndex = 5;
            this.linkLabelConfigAuthEngine.TabStop = true;
            this.linkLabelConfigAuthEngine.Text = "Configure Authoritative Engine...";
            this.linkLabelConfigAuthEngine.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelConfigAuthEngine_LinkClicked);
            // 
            // linkLabelEditTrapsUsers
            // 
            this.linkLabelEditTrapsUsers.ActiveLinkColor = System.Drawing.SystemColors.ControlDark;
            this.linkLabelEditTrapsUsers.AutoSize = true;
            this.linkLabelEditTrapsUsers.LinkBehavior = System.Windows.Forms.LinkBehavior.AlwaysUnderline;
            this.linkLabelEditTrapsUsers.LinkColor = System.Drawing.SystemColors.ControlText;
            this.linkLabelEditTrapsUsers.Location = new System.Drawing.Point(6, 75);
            this.linkLabelEditTrapsUsers.Name = "linkLabelEditTrapsUsers";
            this.linkLabelEditTrapsUsers.Size = new System.Drawing.Size(135, 13);
            this.linkLabelEditTrapsUsers.TabIndex = 4;
            this.linkLabelEditTrapsUsers.TabStop = true;
            this.linkLabelEditTrapsUsers.Text = "Edit SNMPv3 Trap Users...";
            this.linkLabelEditTrapsUsers.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelEditTrapsUsers_LinkClicked);
            // 
            // groupBoxLogging
            // 
            this.groupBoxLogging.Controls.Add(this.buttonBrowseLog);
            this.groupBoxLogging.Controls.Add(this.textBoxCsvLogFilePath);
            this.groupBoxLogging.Controls.Add(this.labelLogFilePath);
            this.groupBoxLogging.Location = new System.Drawing.Point(12, 246);
            this.groupBoxLogging.Name = "groupBoxLogging";
            this.groupBoxLogging.Size = new System.Drawing.Size(313, 55);
            this.groupBoxLogging.TabIndex = 13;
            this.groupBoxLogging.TabStop = false;
            this.groupBoxLogging.Text = "Manager Logging";
            // 
            // buttonBrowseLog
            // 
            this.buttonBrowseLog.Location = new System.Drawing.Point(232, 20);
            this.buttonBrowseLog.Name = "buttonBrowseLog";
            this.buttonBrowseLog.Size = new System.Drawing.Size(75, 23);
            this.buttonBrowseLog.TabIndex = 12;
            this.buttonBrowseLog.Text = "Browse";
            this.buttonBrowseLog.UseVisualStyleBackColor = true;
            this.buttonBrowseLog.Click += new System.EventHandler(this.buttonBrowseLog_Click);
            // 
            // textBoxCsvLogFilePath
            // 
            this.textBoxCsvLogFilePath.Location = new System.Drawing.Point(75, 22);
            this.textBoxCsvLogFilePath.Name = "textBoxCsvLogFilePath";
            this.textBoxCsvLogFilePath.Size = new System.Drawing.Size(151, 20);
            this.textBoxCsvLogFilePath.TabIndex = 11;
            // 
            // labelLogFilePath
            // 
            this.labelLogFilePath.AutoSize = true;
            this.labelLogFilePath.Location = new System.Drawing.Point(17, 25);
            this.labelLogFilePath.Name = "labelLogFilePath";
            this.labelLogFilePath.Size = new System.Drawing.Size(52, 13);
            this.labelLogFilePath.TabIndex = 0;
            this.labelLogFilePath.Text = "CSV Log:";
            // 
            // OptionsForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(343, 348);
            this.Controls.Add(this.groupBoxLogging);
            this.Controls.Add(this.groupBoxListenerConfig);
            this.Controls.Add(this.groupBoxEmailNotificationConfig);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Configuration";
            this.groupBoxEmailNotificationConfig.ResumeLayout(false);
            this.groupBoxEmailNotificationConfig.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownEmailRateLimiter)).EndInit();
            this.groupBoxListenerConfig.ResumeLayout(false);
            this.groupBoxListenerConfig.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudListenerPort)).EndInit();
            this.groupBoxLogging.ResumeLayout(false);
            this.groupBoxLogging.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
