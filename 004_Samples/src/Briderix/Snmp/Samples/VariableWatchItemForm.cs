/*
 * A modal dialog for adding or editing an SNMP variable watch: agent, IID, polling interval and an
 * optional alert that compares the polled value with a limit and may send email. The constructor
 * fills the controls from an existing item, or prepares an empty form for a new one. Each IID edit
 * looks the IID up in the manager's MIB, which picks the comparison list and whether the limit is
 * a number or text. Clicking Add validates the IID, creates the item when needed and copies the
 * control values into it under the item's SyncRoot lock.
 */
namespace Briderix.Snmp.Samples
{
using Briderix.Mail;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

public class VariableWatchItemForm : Form
{
    private const string labelHeaderText = "Variable Name: ";

    private const string invalidIidErrorLabel = "Invalid IID";

    private const string noAgentAddrErrorLabel = "No Agent address selected";

    private const string watchAlertNoCompareErrorText = "Watch Alert is enabled, but no comparison selected";

    /// <summary>
    /// A reference to the parent Manager.
    /// </summary>
    private Manager mainManager;

    /// <summary>
    /// The MIB node found for the current IID text, or null when the loaded MIBs have no match; it
    /// sets the value type of a new item.
    /// </summary>
    private MibNode objectNode;

    private Smtp mainSmtp;

    private IContainer components = null;

    private ComboBox comboBoxAgent;

    private Label label1;

    private Label label2;

    private TextBox textIid;

    private Label label3;

    private NumericUpDown nudInterval;

    private Button buttonCancel;

    private Button buttonAdd;

    private ComboBox comboBoxCompare;

    private GroupBox groupBoxWatchAlert;

    private TextBox textLimitValue;

    private CheckBox checkUseLimit;

    private Label label4;

    private CheckBox checkSendEmail;

    private Label labelVariableName;

    private GroupBox groupBoxTarget;

    private NumericUpDown numericUpDownLimitValue;

    private ToolTip toolTip;

    /// <summary>
    /// Stays null in add mode until Add is clicked; in edit mode it is the caller's item, which is
    /// changed in place.
    /// </summary>
    private VariableWatchItem watchItem;

    /// <summary>
    /// Gets a reference to the object being watched.
    /// </summary>
    public VariableWatchItem WatchItem
    {
        get
        {
            return this.watchItem;
        }
        private set
        {
            this.watchItem = value;
        }
    }

    /// <summary>
    /// Creates a new object.
    /// </summary>
    /// <param name="selectedAgentEntity">Default Agent</param>
    /// <param name="currentWatchItem">If not null, the item loads the existing item's data and acts as the edit window for the item. If null, a new item is created.</param>
    /// <param name="iid">The object's iid.</param>
    /// <param name="mainManager">A reference to the parent manager.</param>
    /// <param name="mainSmtp">A reference to the mail component used for alerts.</param>
    public VariableWatchItemForm(SnmpEntity selectedAgentEntity, VariableWatchItem currentWatchItem, string iid, Manager mainManager, Smtp mainSmtp)
    {
        this.InitializeComponent();
        this.mainManager = mainManager;
        this.mainSmtp = mainSmtp;
        // comboBoxAgent is sorted, so item indexes need not follow the dictionary's order;
        // selection is done by matching text instead.
        comboBoxAgent.Items.AddRange(MainForm.AgentDictionary.Values.ToArray<SnmpEntity>());
        if (currentWatchItem != null)
        {
            //
            // We're editing an existing item.
            //
            this.Text = "Edit Variable Watch";
            this.buttonAdd.Text = "Save";
            this.textIid.Enabled = false;
            this.comboBoxAgent.Enabled = false;
            // WatchItem is set before the IID text, so the TextChanged handler that the next lines
            // trigger uses the stored value type rather than a MIB lookup.
            this.WatchItem = currentWatchItem;
            this.comboBoxAgent.Text = this.WatchItem.AgentEntity.ToString();
            this.textIid.Text = this.WatchItem.Iid;
            this.nudInterval.Value = (decimal)this.WatchItem.Interval;
            this.checkUseLimit.Checked = this.WatchItem.LimitEnabled;
            // This runs after the IID text is set, because the TextChanged handler clears and
            // refills the comparison list, which would drop an earlier selection.
            this.comboBoxCompare.SelectedIndex = this.comboBoxCompare.FindStringExact(EnumHelper.ConvertCompareTypeToString(this.WatchItem.LimitCompareType));
            if (EnumHelper.IsValueTypeNumerical(this.WatchItem.ObjectValueType))
            {
                // The TextChanged handler has already widened the control's range for the value
                // type; with the default Maximum of 100, a stored limit of 5000 would throw
                // ArgumentOutOfRangeException.
                this.numericUpDownLimitValue.Value = this.WatchItem.LimitCompareValueNumerical;
            }
            else
            {
                this.textLimitValue.Text = this.WatchItem.LimitCompareValue;
            }
            this.checkSendEmail.Checked = this.WatchItem.SendEmail;
        }
        else
        {
            //
            // If not, we're adding a new item.
            //
            if (selectedAgentEntity != null)
            {
                // FindString gives -1 when no entry starts with the agent's text, which leaves the
                // agent list with no selection.
                this.comboBoxAgent.SelectedIndex = this.comboBoxAgent.FindString(selectedAgentEntity.ToString());
            }
            else if (this.comboBoxAgent.Items.Count > 0)
            {
                this.comboBoxAgent.SelectedIndex = 0;
            }
            this.Text = "Add Variable Watch";
            this.buttonAdd.Text = "Add";
            // Setting the text raises TextChanged, which validates the input and sets up the
            // comparison list for the IID's type.
            this.textIid.Text = iid;
        }
        this.UpdateWatchAlertControls();
    }

    private void textIid_OnTextChanged(object sender, EventArgs e)
    {
        // While the input is invalid, the previous node, label and comparison list are kept.
        if (!this.ValidateInput())
        {
            return;
        }
        try
        {
            this.objectNode = this.mainManager.Mib.GetByIid(this.textIid.Text);
            this.labelVariableName.Text = "Variable Name: " + objectNode.Name;
        }
        catch (KeyNotFoundException)
        {
            this.objectNode = null;
            this.labelVariableName.Text = "Variable Name: No matching definition in loaded MIBs";
        }
        // The chosen comparison is kept as text so it can be chosen again after the list is
        // refilled.
        string currentCompareType = this.comboBoxCompare.Text;
        ValueType valueType = this.WatchItem == null ? GetObjectValueType(this.objectNode) : this.WatchItem.ObjectValueType;
        if (!EnumHelper.IsValueTypeNumerical(valueType))
        {
            this.numericUpDownLimitValue.Visible = false;
            this.textLimitValue.Visible = true;
            this.comboBoxCompare.Items.Clear();
            this.comboBoxCompare.Items.AddRange(EnumHelper.StringCompareTypesStrings);
        }
        else
        {
            this.numericUpDownLimitValue.Visible = true;
            this.textLimitValue.Visible = false;
            // Only these three types change the range; any other numeric type keeps the range the
            // control already had.
            if (valueType == ValueType.Int32)
            {
                this.numericUpDownLimitValue.Minimum = int.MinValue;
                this.numericUpDownLimitValue.Maximum = int.MaxValue;
            }
            else if (valueType == ValueType.UInt32)
            {
                this.numericUpDownLimitValue.Minimum = 0;
                this.numericUpDownLimitValue.Maximum = uint.MaxValue;
            }
            else if (valueType == ValueType.UInt64)
            {
                this.numericUpDownLimitValue.Minimum = 0;
                this.numericUpDownLimitValue.Maximum = ulong.MaxValue;
            }
            this.comboBoxCompare.Items.Clear();
            this.comboBoxCompare.Items.AddRange(EnumHelper.AllCompareTypesStrings);
        }
        // If the old text is not in the new list, FindStringExact returns -1 and the selection is
        // cleared, which disables the limit value and email controls.
        this.comboBoxCompare.SelectedIndex = this.comboBoxCompare.FindStringExact(currentCompareType);
        this.UpdateWatchAlertControls();
    }

    private void comboBoxAgent_OnSelectedIndexChanged(object sender, EventArgs e)
    {
        this.ValidateInput();
    }

    private void checkUseLimit_OnCheckedChanged(object sender, EventArgs e)
    {
        this.UpdateWatchAlertControls();
    }

    private void comboBoxCompare_OnSelectedIndexChanged(object sender, EventArgs e)
    {
        this.UpdateWatchAlertControls();
    }

    /// <summary>
    /// The check goes to SmtpHelper along with the mail component and manager.
    /// </summary>
    private void checkSendEmail_OnCheckedChanged(object sender, EventArgs e)
    {
        SmtpHelper.ValidateEmailConfig(this.mainSmtp, this.mainManager, this.checkSendEmail);
    }

    private void buttonAdd_OnClicked(object sender, EventArgs e)
    {
        try
        {
            // The Id is built only to test the text; the catch shows that a malformed IID makes it
            // throw ArgumentException.
            new Briderix.Snmp.SimpleType.Id(this.textIid.Text);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "Invalid IID", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // buttonAdd's DialogResult is OK, so without this reset the click would still close
            // the form after the error.
            this.DialogResult = DialogResult.None;
            return;
        }
        if (this.WatchItem == null)
        {
            this.WatchItem = new VariableWatchItem();
            this.WatchItem.AgentEntity = (SnmpEntity)this.comboBoxAgent.SelectedItem;
            this.WatchItem.Iid = this.textIid.Text;
            // The value type is computed once, for a new item. An edited item keeps its stored
            // type, which is also the type the TextChanged handler used for the controls.
            this.WatchItem.ObjectValueType = GetObjectValueType(this.objectNode);
        }
        // The lock covers the whole update, so code that locks the same SyncRoot never sees a
        // half-changed item.
        lock (this.WatchItem.SyncRoot)
        {
            // The interval control allows 1 to 65535, so the value always fits in an int.
            this.WatchItem.Interval = Convert.ToInt32(this.nudInterval.Value);
            this.WatchItem.LimitEnabled = this.checkUseLimit.Checked;
            this.WatchItem.LimitCompareType = EnumHelper.ConvertStringToCompareType(this.comboBoxCompare.Text);
            if (EnumHelper.IsValueTypeNumerical(this.WatchItem.ObjectValueType))
            {
                this.WatchItem.LimitCompareValueNumerical = this.numericUpDownLimitValue.Value;
            }
            else
            {
                this.WatchItem.LimitCompareValue = this.textLimitValue.Text;
            }
            this.WatchItem.SendEmail = this.checkSendEmail.Checked;
        }
    }

    /// <summary>
    /// The comparison list follows the "If value is" check; the value and email controls also need
    /// a selected comparison. Checked with no selection gives an enabled list but disabled value
    /// and email controls.
    /// </summary>
    private void UpdateWatchAlertControls()
    {
        bool watchAlertEnabled = this.checkUseLimit.Checked;
        this.comboBoxCompare.Enabled = watchAlertEnabled;
        watchAlertEnabled &= this.comboBoxCompare.SelectedIndex != -1;
        this.textLimitValue.Enabled = watchAlertEnabled;
        this.numericUpDownLimitValue.Enabled = watchAlertEnabled;
        this.checkSendEmail.Enabled = watchAlertEnabled;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so at most one tooltip is shown;
    /// RemoveAll clears the tip from the last run. The result also enables or disables Add.
    /// </summary>
    private bool ValidateInput()
    {
        bool error = false;
        this.toolTip.RemoveAll();
        if (error = string.IsNullOrEmpty(this.comboBoxAgent.Text))
        {
            this.toolTip.SetToolTip(this.comboBoxAgent, "No Agent address selected");
        }
        else if (error = !SnmpAsync.IsValidHostName(this.textIid.Text))
        {
            this.toolTip.SetToolTip(this.textIid, "Invalid IID");
        }
        else
        {
            // This case fails only when the alert is on but no comparison is selected.
            bool error2 = this.checkUseLimit.Checked && this.comboBoxCompare.SelectedIndex == -1;
            error = error2;
            if (error2)
            {
                this.toolTip.SetToolTip(this.comboBoxCompare, "Watch Alert is enabled, but no comparison selected");
            }
        }
        this.buttonAdd.Enabled = !error;
        return !error;
    }

    /// <summary>
    /// Returns a <see cref="ValueType"/> representing the object's data type.
    /// </summary>
    /// <param name="node">The <see cref="MibNode"/> being watched.</param>
    /// <returns>The object's data type, or <see cref="ValueType.Unknown"/>if the type is not a structure or simple type.</returns>
    private static ValueType GetObjectValueType(MibNode node)
    {
        if (node == null)
        {
            return ValueType.Unknown;
        }
        Type valueType = node.ValueType;
        if (valueType == typeof(Briderix.Snmp.SimpleType.Counter64))
        {
            return ValueType.UInt64;
        }
        if (valueType == typeof(Briderix.Snmp.SimpleType.Counter) || valueType == typeof(Briderix.Snmp.SimpleType.Gauge) || valueType == typeof(Briderix.Snmp.SimpleType.TimeTicks) || valueType == typeof(Briderix.Snmp.SimpleType.UInteger))
        {
            return ValueType.UInt32;
        }
        if (valueType == typeof(Briderix.Snmp.SimpleType.Integer))
        {
            return ValueType.Int32;
        }
        if (valueType == typeof(Briderix.Snmp.SimpleType.Id) || valueType == typeof(Briderix.Snmp.SimpleType.IpAddress) || valueType == typeof(Briderix.Snmp.SimpleType.Nsap) || valueType == typeof(Briderix.Snmp.SimpleType.OctetString))
        {
            return ValueType.String;
        }
        return ValueType.Unknown;
    }

    /// <summary>
    /// Disposing the components container also disposes the tooltip, which was created inside it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The BeginInit and SuspendLayout calls at the start pair with the EndInit and ResumeLayout
    /// calls at the end, so layout runs once after all properties are set. The compare items added
    /// here are replaced on the first IID change. AcceptButton and CancelButton make Enter trigger
    /// Add and Escape trigger Cancel.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(VariableWatchItemForm));
        comboBoxAgent = new ComboBox();
        label1 = new Label();
        label2 = new Label();
        textIid = new TextBox();
        label3 = new Label();
        nudInterval = new NumericUpDown();
        buttonCancel = new Button();
        buttonAdd = new Button();
        comboBoxCompare = new ComboBox();
        groupBoxWatchAlert = new GroupBox();
        numericUpDownLimitValue = new NumericUpDown();
        label4 = new Label();
        checkUseLimit = new CheckBox();
        checkSendEmail = new CheckBox();
        textLimitValue = new TextBox();
        labelVariableName = new Label();
        groupBoxTarget = new GroupBox();
        toolTip = new ToolTip(components);
        ((ISupportInitialize)nudInterval).BeginInit();
        groupBoxWatchAlert.SuspendLayout();
        ((ISupportInitialize)numericUpDownLimitValue).BeginInit();
        groupBoxTarget.SuspendLayout();
        SuspendLayout();
        comboBoxAgent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        comboBoxAgent.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBoxAgent.FormattingEnabled = true;
        comboBoxAgent.Location = new System.Drawing.Point(58, 21);
        comboBoxAgent.Name = "comboBoxAgent";
        comboBoxAgent.Size = new System.Drawing.Size(235, 21);
        comboBoxAgent.Sorted = true;
        comboBoxAgent.TabIndex = 2;
        comboBoxAgent.SelectedIndexChanged += new EventHandler(comboBoxAgent_OnSelectedIndexChanged);
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(14, 24);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(38, 13);
        label1.TabIndex = 1;
        label1.Text = "Agent:";
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(14, 51);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(65, 13);
        label2.TabIndex = 3;
        label2.Text = "Variable IID:";
        textIid.AllowDrop = true;
        textIid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        textIid.Location = new System.Drawing.Point(85, 48);
        textIid.Name = "textIid";
        textIid.Size = new System.Drawing.Size(208, 20);
        textIid.TabIndex = 4;
        textIid.TextChanged += new EventHandler(textIid_OnTextChanged);
        label3.AutoSize = true;
        label3.Location = new System.Drawing.Point(14, 102);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(109, 13);
        label3.TabIndex = 6;
        label3.Text = "Update Interval (sec):";
        nudInterval.Location = new System.Drawing.Point(128, 100);
        nudInterval.Maximum = new decimal(new int[]
        {
            65535,
            0,
            0,
            0
        });
        nudInterval.Minimum = new decimal(new int[]
        {
            1,
            0,
            0,
            0
        });
        nudInterval.Name = "nudInterval";
        nudInterval.Size = new System.Drawing.Size(165, 20);
        nudInterval.TabIndex = 7;
        nudInterval.Value = new decimal(new int[]
        {
            30,
            0,
            0,
            0
        });
        buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        buttonCancel.DialogResult = DialogResult.Cancel;
        buttonCancel.Location = new System.Drawing.Point(245, 264);
        buttonCancel.Name = "buttonCancel";
        buttonCancel.Size = new System.Drawing.Size(75, 23);
        buttonCancel.TabIndex = 16;
        buttonCancel.Text = "Cancel";
        buttonCancel.UseVisualStyleBackColor = true;
        buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        buttonAdd.DialogResult = DialogResult.OK;
        buttonAdd.Location = new System.Drawing.Point(164, 264);
        buttonAdd.Name = "buttonAdd";
        buttonAdd.Size = new System.Drawing.Size(75, 23);
        buttonAdd.TabIndex = 15;
        buttonAdd.Text = "Add";
        buttonAdd.UseVisualStyleBackColor = true;
        buttonAdd.Click += new EventHandler(buttonAdd_OnClicked);
        comboBoxCompare.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        comboBoxCompare.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBoxCompare.FormattingEnabled = true;
        comboBoxCompare.Items.AddRange(new object[]
        {
            "Less than (<)",
            "Greater than (>)",
            "Equal to (=)",
            "Not Equal to (<>)"
        });
        comboBoxCompare.Location = new System.Drawing.Point(88, 19);
        comboBoxCompare.Name = "comboBoxCompare";
        comboBoxCompare.Size = new System.Drawing.Size(205, 21);
        comboBoxCompare.TabIndex = 10;
        comboBoxCompare.SelectedIndexChanged += new EventHandler(comboBoxCompare_OnSelectedIndexChanged);
        groupBoxWatchAlert.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        groupBoxWatchAlert.Controls.Add(numericUpDownLimitValue);
        groupBoxWatchAlert.Controls.Add(label4);
        groupBoxWatchAlert.Controls.Add(checkUseLimit);
        groupBoxWatchAlert.Controls.Add(checkSendEmail);
        groupBoxWatchAlert.Controls.Add(textLimitValue);
        groupBoxWatchAlert.Controls.Add(comboBoxCompare);
        groupBoxWatchAlert.Location = new System.Drawing.Point(12, 152);
        groupBoxWatchAlert.Name = "groupBoxWatchAlert";
        groupBoxWatchAlert.Size = new System.Drawing.Size(308, 99);
        groupBoxWatchAlert.TabIndex = 8;
        groupBoxWatchAlert.TabStop = false;
        groupBoxWatchAlert.Text = "Watch Alert";
        numericUpDownLimitValue.Location = new System.Drawing.Point(48, 46);
        numericUpDownLimitValue.Name = "numericUpDownLimitValue";
        numericUpDownLimitValue.Size = new System.Drawing.Size(245, 20);
        numericUpDownLimitValue.TabIndex = 12;
        numericUpDownLimitValue.Visible = false;
        label4.AutoSize = true;
        label4.Location = new System.Drawing.Point(8, 49);
        label4.Name = "label4";
        label4.Size = new System.Drawing.Size(34, 13);
        label4.TabIndex = 11;
        label4.Text = "Value";
        checkUseLimit.AutoSize = true;
        checkUseLimit.Location = new System.Drawing.Point(11, 22);
        checkUseLimit.Name = "checkUseLimit";
        checkUseLimit.Size = new System.Drawing.Size(71, 17);
        checkUseLimit.TabIndex = 9;
        checkUseLimit.Text = "If value is";
        checkUseLimit.UseVisualStyleBackColor = true;
        checkUseLimit.CheckedChanged += new EventHandler(checkUseLimit_OnCheckedChanged);
        checkSendEmail.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        checkSendEmail.AutoSize = true;
        checkSendEmail.Location = new System.Drawing.Point(211, 72);
        checkSendEmail.Name = "checkSendEmail";
        checkSendEmail.Size = new System.Drawing.Size(79, 17);
        checkSendEmail.TabIndex = 14;
        checkSendEmail.Text = "Send Email";
        checkSendEmail.UseVisualStyleBackColor = true;
        checkSendEmail.CheckedChanged += new EventHandler(checkSendEmail_OnCheckedChanged);
        textLimitValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        textLimitValue.Location = new System.Drawing.Point(48, 46);
        textLimitValue.Name = "textLimitValue";
        textLimitValue.Size = new System.Drawing.Size(245, 20);
        textLimitValue.TabIndex = 13;
        labelVariableName.AutoSize = true;
        labelVariableName.Location = new System.Drawing.Point(14, 77);
        labelVariableName.Name = "labelVariableName";
        labelVariableName.Size = new System.Drawing.Size(79, 13);
        labelVariableName.TabIndex = 5;
        labelVariableName.Text = "Variable Name:";
        groupBoxTarget.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        groupBoxTarget.Controls.Add(label1);
        groupBoxTarget.Controls.Add(labelVariableName);
        groupBoxTarget.Controls.Add(comboBoxAgent);
        groupBoxTarget.Controls.Add(label2);
        groupBoxTarget.Controls.Add(nudInterval);
        groupBoxTarget.Controls.Add(textIid);
        groupBoxTarget.Controls.Add(label3);
        groupBoxTarget.Location = new System.Drawing.Point(12, 12);
        groupBoxTarget.Name = "groupBoxTarget";
        groupBoxTarget.Size = new System.Drawing.Size(308, 134);
        groupBoxTarget.TabIndex = 0;
        groupBoxTarget.TabStop = false;
        groupBoxTarget.Text = "Target";
        AcceptButton = buttonAdd;
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        CancelButton = buttonCancel;
        ClientSize = new System.Drawing.Size(332, 299);
        Controls.Add(groupBoxTarget);
        Controls.Add(groupBoxWatchAlert);
        Controls.Add(buttonAdd);
        Controls.Add(buttonCancel);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "VariableWatchItemForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Add Variable Watch";
        ((ISupportInitialize)nudInterval).EndInit();
        groupBoxWatchAlert.ResumeLayout(false);
        groupBoxWatchAlert.PerformLayout();
        ((ISupportInitialize)numericUpDownLimitValue).EndInit();
        groupBoxTarget.ResumeLayout(false);
        groupBoxTarget.PerformLayout();
        ResumeLayout(false);
    }
}

}
