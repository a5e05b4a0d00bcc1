/*
 * Shows the stored license key for editing; OK writes the trimmed text to the user settings and
 * saves it at once, while Cancel changes nothing.
 */
using System;
using System.Windows.Forms;
using Briderix.Snmp.Samples.Properties;

/// <summary>
/// Asks for a license key and stores it in the user settings. TrialManager judges the stored key.
/// </summary>
internal class LicenseEntryForm : Form
{
    private Label labelKey;
    private TextBox textKey;
    private Button buttonOk;
    private Button buttonCancel;

    public LicenseEntryForm()
    {
        InitializeComponent();
        textKey.Text = Settings.Default.LicenseKey;
    }

    private void buttonOk_Click(object sender, EventArgs e)
    {
        // Trimming stops stray spaces from a pasted key being stored.
        Settings.Default.LicenseKey = textKey.Text.Trim();
        Settings.Default.Save();
    }

    private void InitializeComponent()
    {
        this.labelKey = new Label();
        this.textKey = new TextBox();
        this.buttonOk = new Button();
        this.buttonCancel = new Button();
        this.SuspendLayout();
        // 
        // labelKey
        // 
        this.labelKey.Location = new System.Drawing.Point(12, 15);
        this.labelKey.Size = new System.Drawing.Size(70, 13);
        this.labelKey.Text = "License key:";
        // 
        // textKey
        // 
        this.textKey.Location = new System.Drawing.Point(88, 12);
        this.textKey.Name = "textKey";
        this.textKey.Size = new System.Drawing.Size(274, 20);
        this.textKey.TabIndex = 0;
        // 
        // buttonOk
        // 
        this.buttonOk.DialogResult = DialogResult.OK;
        this.buttonOk.Location = new System.Drawing.Point(206, 44);
        this.buttonOk.Name = "buttonOk";
        this.buttonOk.Size = new System.Drawing.Size(75, 23);
        this.buttonOk.TabIndex = 1;
        this.buttonOk.Text = "OK";
        this.buttonOk.Click += new EventHandler(this.buttonOk_Click);
        // 
        // buttonCancel
        // 
        this.buttonCancel.DialogResult = DialogResult.Cancel;
        this.buttonCancel.Location = new System.Drawing.Point(287, 44);
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new System.Drawing.Size(75, 23);
        this.buttonCancel.TabIndex = 2;
        this.buttonCancel.Text = "Cancel";
        // 
        // LicenseEntryForm
        // 
        this.AcceptButton = this.buttonOk;
        this.CancelButton = this.buttonCancel;
        this.ClientSize = new System.Drawing.Size(374, 79);
        this.Controls.AddRange(new Control[] { this.labelKey, this.textKey, this.buttonOk, this.buttonCancel });
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "LicenseEntryForm";
        this.Text = "Enter License Key";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
