/*
 * Shows a fixed-size, always-on-top dialog that imitates a system message box. It has an optional
 * system icon, a read-only selectable message, OK or Yes/No buttons and an optional purchase link.
 * The constructor runs the designer setup first, then resizes the message box and the form to the
 * message's line count, scaled by screen DPI. A paint handler on the icon box draws the icon, and
 * the link opens an address chosen from the stored activation id.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security;
using System.Security.Permissions;
using Briderix.Sockets;
using System.ComponentModel;

/// <summary>
/// Used to create instances of Windows-like message boxes.
/// </summary>
internal class MessageForm : Form
{
    private const int GAP_OFFSET_Y = 24;
    /// <summary>
    /// Height of one button row; the form height adds two rows, and the bottom strip covers 48
    /// pixels.
    /// </summary>
    private const int BUTTON_HEIGHT = 24;

    /// <summary>
    /// Used only to choose the purchase address when the link is clicked.
    /// </summary>
    private string activationId;
    /// <summary>
    /// Read by the paint handler, and by the constructor, which removes the icon column when this
    /// is None.
    /// </summary>
    private MessageBoxIcon messageIcon;

    internal MessageForm(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, string id, bool enablePurchase)
    {
        activationId = id;
        messageIcon = icon;
        InitializeComponent();
        Graphics graphics = this.CreateGraphics();
        // Scale factors against 96 DPI, e.g. 1.25 at 120 DPI, applied to the designer pixel sizes
        // below.
        float dpiX = graphics.DpiX / 96f;
        float dpiY = graphics.DpiY / 96f;
        graphics.Dispose();
        this.textBoxMessage.HideSelection = false;
        if (!enablePurchase)
        {
            this.linkLabelPurchase.Enabled = this.linkLabelPurchase.Visible = false;
        }
        if (!Application.RenderWithVisualStyles)
        {
            Application.EnableVisualStyles();
        }
        if (messageIcon == MessageBoxIcon.None)
        {
            // Widens the message over the icon column and moves it to the icon's x: 288 + (53 −
            // 15) = 326 pixels at 96 DPI.
            this.textBoxMessage.Width = (int)((this.textBoxMessage.Width + (this.textBoxMessage.Location.X - this.pictureBoxMessageIcon.Location.X)) * dpiX);
            this.textBoxMessage.Location = new Point(this.pictureBoxMessageIcon.Location.X,this.textBoxMessage.Location.Y);
        }
        this.Text = title;
        this.textBoxMessage.Text = message;
        // The line index of the last character plus one gives the wrapped line count, so the text
        // must be set before this.
        int lineNumber = this.textBoxMessage.GetLineFromCharIndex(this.textBoxMessage.TextLength) + 1;
        int vertOffset = this.textBoxMessage.Height - this.textBoxMessage.ClientSize.Height;
        // Fits the box to its lines: three lines of a 13-pixel font at 96 DPI with no border give
        // 13 × 3 + 3 = 42.
        this.textBoxMessage.Height = (int)(this.textBoxMessage.Font.Height * dpiY) * lineNumber + 3 + vertOffset; // text sizer
        // Form height from the message bottom plus two button rows: 24 + 16 + 42 + 48 + 26 = 156
        // for the example above.
        this.Height = GAP_OFFSET_Y + this.textBoxMessage.Location.Y + this.textBoxMessage.Height + 2 * BUTTON_HEIGHT + 26;
        // Keeps the gray button strip on the bottom 48 pixels of the resized client area.
        this.pictureBoxBackground.Location = new Point(0, ClientSize.Height - 2 * BUTTON_HEIGHT);
        this.buttonOk.Enabled = true;
        // Yes/No moves OK into the left slot and turns it into Yes; every other value keeps the
        // single OK button.
        if (buttons == MessageBoxButtons.YesNo)
        {
            Point temp = this.buttonOk.Location;
            this.buttonOk.Location = this.buttonNo.Location;
            this.buttonNo.Location = temp;
            this.buttonOk.Text = "Yes";
            this.buttonOk.DialogResult = DialogResult.Yes;
            this.buttonNo.Visible = true;
        }
    }


    /// <summary>
    /// Draws the chosen system icon at the icon box origin; None and unlisted values draw nothing,
    /// while enum aliases such as Information share these values.
    /// </summary>
    private void MessageBoxEx_Paint(object sender, PaintEventArgs e)
    {
        switch (messageIcon)
        {
            case MessageBoxIcon.Asterisk:
                e.Graphics.DrawIcon(SystemIcons.Information, 0, 0);
                break;
            case MessageBoxIcon.Error:
                e.Graphics.DrawIcon(SystemIcons.Error, 0, 0);
                break;
            case MessageBoxIcon.Warning:
                e.Graphics.DrawIcon(SystemIcons.Warning, 0, 0);
                break;
            case MessageBoxIcon.Question:
                e.Graphics.DrawIcon(SystemIcons.Question, 0, 0);
                break;
        }
    }

    /// <summary>
    /// Id 6000 maps to the trial manager's purchase address; any other id, null included, falls to
    /// the default address.
    /// </summary>
    internal static string GetPurchaseLinkUrl(string activationId)
    {
        string activationLink = string.Empty;
        switch (activationId)
        {
            case "6000":
                activationLink = TrialManager.PurchaseUrl;
                break;
            default:
                activationLink = "http://snmpvendor.example";
                break;
        }
        return activationLink;
    }

    [SecurityCritical]
    private void linkLabelPurchase_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        this.linkLabelPurchase.LinkVisited = true;
        Process.Start(GetPurchaseLinkUrl(activationId));
    }

    /// <summary>
    /// Moves focus off the message after a mouse selection; HideSelection is off, so the selection
    /// stays visible.
    /// </summary>
    private void textBoxMessage_MouseUp(object sender, MouseEventArgs e)
    {
        this.pictureBoxMessageIcon.Focus();
    }

    /// <summary>
    /// Hooked to the icon box in InitializeComponent, so Ctrl+C still copies the message selection
    /// while focus sits there. Clipboard failures are ignored.
    /// </summary>
    private void textBoxMessage_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
    {
        // attempt to copy the selected text to the clipboard
        try
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                Clipboard.SetText(this.textBoxMessage.SelectedText);
            }
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (this.components != null))
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout at 96 DPI; the constructor then resizes the message box, form height and
    /// bottom strip from these positions.
    /// </summary>
    [SecuritySafeCritical]
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageForm));
        this.buttonOk = new System.Windows.Forms.Button();
        this.MessageLabel = new System.Windows.Forms.Label();
        this.pictureBoxMessageIcon = new System.Windows.Forms.PictureBox();
        this.pictureBoxBackground = new System.Windows.Forms.PictureBox();
        this.linkLabelPurchase = new System.Windows.Forms.LinkLabel();
        this.textBoxMessage = new System.Windows.Forms.TextBox();
        this.buttonNo = new System.Windows.Forms.Button();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMessageIcon)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBackground)).BeginInit();
        this.SuspendLayout();
        // 
        // buttonOk
        // 
        this.buttonOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
        this.buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.buttonOk.Location = new System.Drawing.Point(254, 135);
        this.buttonOk.Name = "buttonOk";
        this.buttonOk.Size = new System.Drawing.Size(88, 26);
        this.buttonOk.TabIndex = 0;
        this.buttonOk.Text = "OK";
        this.buttonOk.UseVisualStyleBackColor = true;
        // 
        // MessageLabel
        // 
        this.MessageLabel.AutoSize = true;
        this.MessageLabel.BackColor = System.Drawing.Color.White;
        this.MessageLabel.Location = new System.Drawing.Point(63, 16);
        this.MessageLabel.Margin = new System.Windows.Forms.Padding(6);
        this.MessageLabel.MaximumSize = new System.Drawing.Size(278, 0);
        this.MessageLabel.MinimumSize = new System.Drawing.Size(278, 0);
        this.MessageLabel.Name = "lblMessage";
        this.MessageLabel.Size = new System.Drawing.Size(278, 13);
        this.MessageLabel.TabIndex = 1;
        this.MessageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // pictureBoxMessageIcon
        // 
        this.pictureBoxMessageIcon.Location = new System.Drawing.Point(15, 12);
        this.pictureBoxMessageIcon.Name = "pb_MessageBoxIcon";
        this.pictureBoxMessageIcon.Size = new System.Drawing.Size(32, 32);
        this.pictureBoxMessageIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.pictureBoxMessageIcon.TabIndex = 2;
        this.pictureBoxMessageIcon.TabStop = false;
        this.pictureBoxMessageIcon.Paint += new System.Windows.Forms.PaintEventHandler(this.MessageBoxEx_Paint);
        this.pictureBoxMessageIcon.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.textBoxMessage_PreviewKeyDown);
        // 
        // pictureBoxBackground
        // 
        this.pictureBoxBackground.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right))));
        this.pictureBoxBackground.BackColor = System.Drawing.SystemColors.Control;
        this.pictureBoxBackground.Location = new System.Drawing.Point(0, 124);
        this.pictureBoxBackground.Name = "pictureBoxBackground";
        this.pictureBoxBackground.Size = new System.Drawing.Size(352, 48);
        this.pictureBoxBackground.TabIndex = 3;
        this.pictureBoxBackground.TabStop = false;
        // 
        // linkLabelPurchase
        // 
        this.linkLabelPurchase.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
        this.linkLabelPurchase.AutoSize = true;
        this.linkLabelPurchase.BackColor = System.Drawing.SystemColors.Control;
        this.linkLabelPurchase.Location = new System.Drawing.Point(12, 142);
        this.linkLabelPurchase.Name = "linkLabel1";
        this.linkLabelPurchase.Size = new System.Drawing.Size(92, 13);
        this.linkLabelPurchase.TabIndex = 4;
        this.linkLabelPurchase.TabStop = true;
        this.linkLabelPurchase.Text = "Purchase License";
        this.linkLabelPurchase.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelPurchase_LinkClicked);
        // 
        // textBoxMessage
        // 
        this.textBoxMessage.BackColor = System.Drawing.SystemColors.Window;
        this.textBoxMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
        this.textBoxMessage.Cursor = System.Windows.Forms.Cursors.IBeam;
        this.textBoxMessage.Location = new System.Drawing.Point(53, 16);
        this.textBoxMessage.Multiline = true;
        this.textBoxMessage.Name = "txtMessage";
        this.textBoxMessage.ReadOnly = true;
        this.textBoxMessage.Size = new System.Drawing.Size(288, 28);
        this.textBoxMessage.TabIndex = 6;
        this.textBoxMessage.MouseUp += new System.Windows.Forms.MouseEventHandler(this.textBoxMessage_MouseUp);
        // 
        // buttonNo
        // 
        this.buttonNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonNo.DialogResult = System.Windows.Forms.DialogResult.No;
        this.buttonNo.Location = new System.Drawing.Point(160, 135);
        this.buttonNo.Name = "buttonNo";
        this.buttonNo.Size = new System.Drawing.Size(88, 26);
        this.buttonNo.TabIndex = 7;
        this.buttonNo.Text = "No";
        this.buttonNo.UseVisualStyleBackColor = true;
        this.buttonNo.Visible = false;
        // 
        // MessageBox
        // 
        this.AcceptButton = this.buttonOk;
        this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        this.BackColor = System.Drawing.Color.White;
        this.ClientSize = new System.Drawing.Size(350, 171);
        this.Controls.Add(this.buttonNo);
        this.Controls.Add(this.textBoxMessage);
        this.Controls.Add(this.linkLabelPurchase);
        this.Controls.Add(this.buttonOk);
        this.Controls.Add(this.MessageLabel);
        this.Controls.Add(this.pictureBoxBackground);
        this.Controls.Add(this.pictureBoxMessageIcon);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(16, 156);
        this.Name = "MessageBox";
        this.RightToLeft = System.Windows.Forms.RightToLeft.No;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.TopMost = true;
        ((System.ComponentModel.ISupportInitialize)(this.pictureBoxMessageIcon)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBoxBackground)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    private IContainer components;
    private Button buttonOk;
    internal Label MessageLabel;
    private PictureBox pictureBoxMessageIcon;
    private PictureBox pictureBoxBackground;
    private LinkLabel linkLabelPurchase;
    private TextBox textBoxMessage;
    private Button buttonNo;
}
