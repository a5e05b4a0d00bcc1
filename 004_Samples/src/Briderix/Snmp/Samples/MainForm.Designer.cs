using System.Windows.Forms;

namespace Briderix.Snmp.Samples
{
	partial class MainForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private MenuStrip menuStrip;
		private ToolStripMenuItem menuFile;
		private ToolStripMenuItem menuOptions;
		private ToolStripMenuItem menuExit;
		private FlowLayoutPanel panelTarget;
		private Label labelTarget;
		private ComboBox cboTarget;
		private Label labelCommunity;
		private TextBox textCommunity;
		private Button buttonDiscover;
		private Button buttonPing;
		private FlowLayoutPanel panelQuery;
		private Label labelIid;
		private TextBox textIid;
		private Button buttonGet;
		private Button buttonGetTable;
		private Button buttonWatchVariable;
		private Button buttonWatchTrap;
		private Label labelNode;
		private ListView listDevices;
		private ColumnHeader columnDevice;
		private ListViewGroup groupAgents;
		private ListViewGroup groupDevices;
		private ContextMenuStrip menuDevices;
		private ToolStripMenuItem menuAddAgent;
		private ToolStripMenuItem menuEditAgent;
		private ToolStripMenuItem menuRemoveDevice;
		private ToolStripMenuItem menuWatchByPing;
		private TabControl tabControl;
		private TabPage tabResults;
		private ListView listResults;
		private ColumnHeader columnVariable;
		private ColumnHeader columnValue;
		private TabPage tabWatches;
		private ListView listWatches;
		private ColumnHeader columnWatch;
		private ColumnHeader columnLastResult;
		private ListViewGroup groupVariableWatches;
		private ListViewGroup groupPingWatches;
		private ListViewGroup groupTrapWatches;
		private ContextMenuStrip menuWatches;
		private ToolStripMenuItem menuEditWatch;
		private ToolStripMenuItem menuRemoveWatch;
		private TabPage tabTraps;
		private ListView listTraps;
		private ColumnHeader columnReceived;
		private ColumnHeader columnFrom;
		private ColumnHeader columnType;
		private ColumnHeader columnTrap;
		private StatusStrip statusStrip;
		private ToolStripStatusLabel labelStatus;
		private ToolStripStatusLabel labelTrial;
		private Timer timer;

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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.menuStrip = new MenuStrip();
			this.menuFile = new ToolStripMenuItem();
			this.menuOptions = new ToolStripMenuItem();
			this.menuExit = new ToolStripMenuItem();
			this.panelTarget = new FlowLayoutPanel();
			this.labelTarget = new Label();
			this.cboTarget = new ComboBox();
			this.labelCommunity = new Label();
			this.textCommunity = new TextBox();
			this.buttonDiscover = new Button();
			this.buttonPing = new Button();
			this.panelQuery = new FlowLayoutPanel();
			this.labelIid = new Label();
			this.textIid = new TextBox();
			this.buttonGet = new Button();
			this.buttonGetTable = new Button();
			this.buttonWatchVariable = new Button();
			this.buttonWatchTrap = new Button();
			this.labelNode = new Label();
			this.listDevices = new ListView();
			this.columnDevice = new ColumnHeader();
			this.groupAgents = new ListViewGroup("Agents");
			this.groupDevices = new ListViewGroup("Devices");
			this.menuDevices = new ContextMenuStrip(this.components);
			this.menuAddAgent = new ToolStripMenuItem();
			this.menuEditAgent = new ToolStripMenuItem();
			this.menuRemoveDevice = new ToolStripMenuItem();
			this.menuWatchByPing = new ToolStripMenuItem();
			this.tabControl = new TabControl();
			this.tabResults = new TabPage();
			this.listResults = new ListView();
			this.columnVariable = new ColumnHeader();
			this.columnValue = new ColumnHeader();
			this.tabWatches = new TabPage();
			this.listWatches = new ListView();
			this.columnWatch = new ColumnHeader();
			this.columnLastResult = new ColumnHeader();
			this.groupVariableWatches = new ListViewGroup("Variable");
			this.groupPingWatches = new ListViewGroup("Ping");
			this.groupTrapWatches = new ListViewGroup("Trap");
			this.menuWatches = new ContextMenuStrip(this.components);
			this.menuEditWatch = new ToolStripMenuItem();
			this.menuRemoveWatch = new ToolStripMenuItem();
			this.tabTraps = new TabPage();
			this.listTraps = new ListView();
			this.columnReceived = new ColumnHeader();
			this.columnFrom = new ColumnHeader();
			this.columnType = new ColumnHeader();
			this.columnTrap = new ColumnHeader();
			this.statusStrip = new StatusStrip();
			this.labelStatus = new ToolStripStatusLabel();
			this.labelTrial = new ToolStripStatusLabel();
			this.timer = new Timer(this.components);
			this.menuStrip.SuspendLayout();
			this.panelTarget.SuspendLayout();
			this.panelQuery.SuspendLayout();
			this.tabControl.SuspendLayout();
			this.statusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip
			// 
			this.menuStrip.Items.Add(this.menuFile);
			this.menuStrip.Name = "menuStrip";
			this.menuFile.DropDownItems.AddRange(new ToolStripItem[] { this.menuOptions, this.menuExit });
			this.menuFile.Text = "&File";
			this.menuOptions.Text = "&Options...";
			this.menuOptions.Click += new System.EventHandler(this.menuOptions_Click);
			this.menuExit.Text = "E&xit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// panelTarget
			// 
			this.panelTarget.AutoSize = true;
			this.panelTarget.Dock = DockStyle.Top;
			this.panelTarget.Controls.AddRange(new Control[] { this.labelTarget, this.cboTarget, this.labelCommunity, this.textCommunity, this.buttonDiscover, this.buttonPing });
			this.labelTarget.AutoSize = true;
			this.labelTarget.Margin = new Padding(3, 7, 0, 0);
			this.labelTarget.Text = "Target:";
			this.cboTarget.Name = "cboTarget";
			this.cboTarget.Size = new System.Drawing.Size(200, 21);
			this.labelCommunity.AutoSize = true;
			this.labelCommunity.Margin = new Padding(3, 7, 0, 0);
			this.labelCommunity.Text = "Community:";
			this.textCommunity.Name = "textCommunity";
			this.textCommunity.Size = new System.Drawing.Size(100, 20);
			this.textCommunity.Text = "public";
			this.buttonDiscover.AutoSize = true;
			this.buttonDiscover.Name = "buttonDiscover";
			this.buttonDiscover.Text = "Discover agents";
			this.buttonDiscover.Click += new System.EventHandler(this.buttonDiscover_Click);
			this.buttonPing.AutoSize = true;
			this.buttonPing.Name = "buttonPing";
			this.buttonPing.Text = "Ping";
			this.buttonPing.Click += new System.EventHandler(this.buttonPing_Click);
			// 
			// panelQuery
			// 
			this.panelQuery.AutoSize = true;
			this.panelQuery.Dock = DockStyle.Top;
			this.panelQuery.Controls.AddRange(new Control[] { this.labelIid, this.textIid, this.buttonGet, this.buttonGetTable, this.buttonWatchVariable, this.buttonWatchTrap, this.labelNode });
			this.labelIid.AutoSize = true;
			this.labelIid.Margin = new Padding(3, 7, 0, 0);
			this.labelIid.Text = "IID:";
			this.textIid.Name = "textIid";
			this.textIid.Size = new System.Drawing.Size(200, 20);
			this.textIid.TextChanged += new System.EventHandler(this.textIid_TextChanged);
			this.buttonGet.AutoSize = true;
			this.buttonGet.Enabled = false;
			this.buttonGet.Name = "buttonGet";
			this.buttonGet.Text = "Get";
			this.buttonGet.Click += new System.EventHandler(this.buttonGet_Click);
			this.buttonGetTable.AutoSize = true;
			this.buttonGetTable.Enabled = false;
			this.buttonGetTable.Name = "buttonGetTable";
			this.buttonGetTable.Text = "Get table";
			this.buttonGetTable.Click += new System.EventHandler(this.buttonGetTable_Click);
			this.buttonWatchVariable.AutoSize = true;
			this.buttonWatchVariable.Name = "buttonWatchVariable";
			this.buttonWatchVariable.Text = "Watch variable...";
			this.buttonWatchVariable.Click += new System.EventHandler(this.buttonWatchVariable_Click);
			this.buttonWatchTrap.AutoSize = true;
			this.buttonWatchTrap.Name = "buttonWatchTrap";
			this.buttonWatchTrap.Text = "Watch trap...";
			this.buttonWatchTrap.Click += new System.EventHandler(this.buttonWatchTrap_Click);
			this.labelNode.AutoSize = true;
			this.labelNode.Margin = new Padding(3, 7, 0, 0);
			// 
			// listDevices
			// 
			this.listDevices.Columns.Add(this.columnDevice);
			this.listDevices.ContextMenuStrip = this.menuDevices;
			this.listDevices.Dock = DockStyle.Left;
			this.listDevices.FullRowSelect = true;
			this.listDevices.Groups.AddRange(new ListViewGroup[] { this.groupAgents, this.groupDevices });
			this.listDevices.HideSelection = false;
			this.listDevices.MultiSelect = false;
			this.listDevices.Name = "listDevices";
			this.listDevices.Size = new System.Drawing.Size(220, 300);
			this.listDevices.View = View.Details;
			this.columnDevice.Text = "Agent or device";
			this.columnDevice.Width = 200;
			this.menuDevices.Items.AddRange(new ToolStripItem[] { this.menuAddAgent, this.menuEditAgent, this.menuRemoveDevice, this.menuWatchByPing });
			this.menuAddAgent.Text = "Add agent...";
			this.menuAddAgent.Click += new System.EventHandler(this.menuAddAgent_Click);
			this.menuEditAgent.Text = "Edit agent...";
			this.menuEditAgent.Click += new System.EventHandler(this.menuEditAgent_Click);
			this.menuRemoveDevice.Text = "Remove";
			this.menuRemoveDevice.Click += new System.EventHandler(this.menuRemoveDevice_Click);
			this.menuWatchByPing.Text = "Watch by ping";
			this.menuWatchByPing.Click += new System.EventHandler(this.menuWatchByPing_Click);
			// 
			// tabControl
			// 
			this.tabControl.Controls.AddRange(new Control[] { this.tabResults, this.tabWatches, this.tabTraps });
			this.tabControl.Dock = DockStyle.Fill;
			this.tabControl.Name = "tabControl";
			this.tabResults.Controls.Add(this.listResults);
			this.tabResults.Text = "Results";
			this.listResults.Columns.AddRange(new ColumnHeader[] { this.columnVariable, this.columnValue });
			this.listResults.Dock = DockStyle.Fill;
			this.listResults.FullRowSelect = true;
			this.listResults.Name = "listResults";
			this.listResults.View = View.Details;
			this.columnVariable.Text = "Variable";
			this.columnVariable.Width = 250;
			this.columnValue.Text = "Value";
			this.columnValue.Width = 250;
			this.tabWatches.Controls.Add(this.listWatches);
			this.tabWatches.Text = "Watches";
			this.listWatches.Columns.AddRange(new ColumnHeader[] { this.columnWatch, this.columnLastResult });
			this.listWatches.ContextMenuStrip = this.menuWatches;
			this.listWatches.Dock = DockStyle.Fill;
			this.listWatches.FullRowSelect = true;
			this.listWatches.Groups.AddRange(new ListViewGroup[] { this.groupVariableWatches, this.groupPingWatches, this.groupTrapWatches });
			this.listWatches.HideSelection = false;
			this.listWatches.MultiSelect = false;
			this.listWatches.Name = "listWatches";
			this.listWatches.View = View.Details;
			this.columnWatch.Text = "Watch";
			this.columnWatch.Width = 250;
			this.columnLastResult.Text = "Last result";
			this.columnLastResult.Width = 250;
			this.menuWatches.Items.AddRange(new ToolStripItem[] { this.menuEditWatch, this.menuRemoveWatch });
			this.menuEditWatch.Text = "Edit...";
			this.menuEditWatch.Click += new System.EventHandler(this.menuEditWatch_Click);
			this.menuRemoveWatch.Text = "Remove";
			this.menuRemoveWatch.Click += new System.EventHandler(this.menuRemoveWatch_Click);
			this.tabTraps.Controls.Add(this.listTraps);
			this.tabTraps.Text = "Incoming Traps";
			this.listTraps.Columns.AddRange(new ColumnHeader[] { this.columnReceived, this.columnFrom, this.columnType, this.columnTrap });
			this.listTraps.Dock = DockStyle.Fill;
			this.listTraps.FullRowSelect = true;
			this.listTraps.Name = "listTraps";
			this.listTraps.View = View.Details;
			this.columnReceived.Text = "Received";
			this.columnReceived.Width = 130;
			this.columnFrom.Text = "From";
			this.columnFrom.Width = 130;
			this.columnType.Text = "Type";
			this.columnType.Width = 100;
			this.columnTrap.Text = "Trap";
			this.columnTrap.Width = 250;
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new ToolStripItem[] { this.labelStatus, this.labelTrial });
			this.statusStrip.Name = "statusStrip";
			this.labelStatus.Spring = true;
			this.labelStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(800, 500);
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.listDevices);
			this.Controls.Add(this.panelQuery);
			this.Controls.Add(this.panelTarget);
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.menuStrip);
			this.MainMenuStrip = this.menuStrip;
			this.Name = "MainForm";
			this.Text = "SNMP Network Manager";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			this.panelTarget.ResumeLayout(false);
			this.panelTarget.PerformLayout();
			this.panelQuery.ResumeLayout(false);
			this.panelQuery.PerformLayout();
			this.tabControl.ResumeLayout(false);
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
