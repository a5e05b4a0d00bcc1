/*
 * A dialog for browsing the current user's and local machine's X.509 certificate stores and
 * picking one certificate from them. The left tree has location nodes, whose Tag holds a
 * StoreLocation, and store-name nodes beneath them, whose Tag holds an opened X509Store. Selecting
 * a store node fills the right-hand list with one row per certificate. Each row is built by the
 * nested Certificate class, which turns the subject, issuer, expiry and usages into strings.
 * Choosing a row enables OK, which copies that row's certificate into SelectedCertificate and
 * closes the form. The Options menu can show store names other than My and can rebuild the tree
 * while trying to keep the current store selected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

public class CertificateListForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Holds display strings for one certificate, all computed once in the constructor; later
    /// changes to the certificate are not reflected.
    /// </summary>
    public class Certificate
    {
        private string _issuedTo;
        private string _issuedBy;
        private string _emailAddress;
        private string _expires;
        private string _friendlyName;
        private string _serialNumber;
        private string _usage;
        private X509Certificate2 _cert;

        public Certificate(X509Certificate cert)
        {

            // Wrapping the certificate as an X509Certificate2 gives access to NotAfter,
            // FriendlyName and Extensions, which the fields below read.
            _cert = new X509Certificate2(cert);

            // For a subject of "CN=Web Server, O=Example", the common name gives IssuedTo "Web
            // Server".
            _issuedTo = GetName(_cert.Subject, "CN");
            _issuedBy = GetName(_cert.Issuer, "CN");
            _emailAddress = GetName(_cert.Subject, "E");
            _expires = _cert.NotAfter.ToShortDateString();
            _friendlyName = _cert.FriendlyName;
            _serialNumber = _cert.SerialNumber;
            // The Extensions indexer returns null when the certificate has no extension matching
            // that name, and Usage is then an empty string.
            _usage = (_cert.Extensions["Enhanced Key Usage"]) == null ? "" : GetEnhancedKeyUsages(_cert.Extensions["Enhanced Key Usage"]);
        }

        public string IssuedTo => _issuedTo;

        public string IssuedBy => _issuedBy;

        public string EmailAddress => _emailAddress;

        public string ExpirationDate => _expires;

        public string FriendlyName => _friendlyName;

        public string SerialNumber => _serialNumber;

        public string Usage => _usage;

        public static string GetIssuedBy(X509Certificate cert) => GetName(cert.Issuer, "CN");

        /// <summary>
        /// Builds a new X509Certificate2 on every call only to read its friendly name.
        /// </summary>
        public static string GetFriendlyName(X509Certificate cert) => new X509Certificate2(cert).FriendlyName;

        /// <summary>
        /// Splits a distinguished name on commas and trims each part. It returns the text of the
        /// first part that starts with abbrev, skipping abbrev plus one character taken as the '='.
        /// For "CN=Test CA, O=Org" and "CN", Substring(3) gives "Test CA". If no part matches, it
        /// returns "".
        /// </summary>
        private static string GetName(string name, string abbrev)
        {

            string[] names = name.Split(',');
            string valuePair = "";
            string value;

            foreach (string vp in names)
            {

                valuePair = vp.Trim();
                if (valuePair.StartsWith(abbrev))
                {

                    value = valuePair.Substring(abbrev.Length + 1);

                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// Joins the friendly names of all usages. For two usages the text is "Server
        /// Authentication, Client Authentication, "; Trim drops the trailing space and Trim(',')
        /// drops the final comma. No usages gives "".
        /// </summary>
        private string GetEnhancedKeyUsages(X509Extension extension)
        {

            // The cast depends on the caller having fetched this extension by the Enhanced Key
            // Usage name.
            X509EnhancedKeyUsageExtension ekuExt = (X509EnhancedKeyUsageExtension)extension;
            string usages = "";

            foreach (var oid in ekuExt.EnhancedKeyUsages)
            {

                usages += oid.FriendlyName + ", ";
            }

            return usages.Trim().Trim(',');
        }
    }

    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.MenuItem menuItem3;
    private System.Windows.Forms.MenuItem menuShowAllNames;
    private System.Windows.Forms.ListView listView;
    private System.Windows.Forms.TreeView treeView;
    private System.Windows.Forms.ImageList imageList;
    private System.Windows.Forms.ListView lvwTreeView;
    private System.Windows.Forms.Label lblStatus;
    private System.Windows.Forms.Button cmdOK;
    private System.Windows.Forms.Button cmdCancel;
    private System.Windows.Forms.Panel panelListView;
    private System.Windows.Forms.MenuItem menuRefresh;
    private System.Windows.Forms.MenuItem menuItem4;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// An empty _location or _name means the caller did not ask for a particular store. Otherwise
    /// these hold enum names so they can be compared with tree node texts.
    /// </summary>
    private string _location = "";
    private string _name = "";
    /// <summary>
    /// Holds the store most recently opened by AddNameToLocation; each name node keeps its own
    /// reference in its Tag.
    /// </summary>
    private X509Store _store;
    /// <summary>
    /// When true, LoadTreeView clicks the Show All Store Names item so the extra stores are listed.
    /// </summary>
    private bool _allNames;
    /// <summary>
    /// Set only by the OK handler, so it stays null if the form closes any other way.
    /// </summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2 SelectedCertificate;

    public CertificateListForm()
    {
        InitializeComponent();
    }

    public CertificateListForm(bool allNames)
    {
        InitializeComponent();
        _allNames = allNames;
    }

    public CertificateListForm(bool allNames, StoreLocation location, StoreName name)
    {
        InitializeComponent();
        _allNames = allNames;
        _location = location.ToString();
        _name = name.ToString();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertificateListForm));
        listView = new System.Windows.Forms.ListView();
        imageList = new System.Windows.Forms.ImageList(components);
        treeView = new System.Windows.Forms.TreeView();
        mainMenu1 = new System.Windows.Forms.MainMenu(components);
        menuItem3 = new System.Windows.Forms.MenuItem();
        menuShowAllNames = new System.Windows.Forms.MenuItem();
        menuItem4 = new System.Windows.Forms.MenuItem();
        menuRefresh = new System.Windows.Forms.MenuItem();
        lvwTreeView = new System.Windows.Forms.ListView();
        lblStatus = new System.Windows.Forms.Label();
        cmdOK = new System.Windows.Forms.Button();
        cmdCancel = new System.Windows.Forms.Button();
        panelListView = new System.Windows.Forms.Panel();
        panelListView.SuspendLayout();
        SuspendLayout();

        listView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        listView.FullRowSelect = true;
        listView.LargeImageList = imageList;
        listView.Location = new System.Drawing.Point(0, 0);
        listView.MultiSelect = false;
        listView.Name = "listView";
        listView.Size = new System.Drawing.Size(392, 371);
        listView.SmallImageList = imageList;
        listView.TabIndex = 1;
        listView.UseCompatibleStateImageBehavior = false;
        listView.View = View.Details;
        listView.SelectedIndexChanged += new System.EventHandler(listView_SelectedIndexChanged);
        listView.DoubleClick += new System.EventHandler(listView_DoubleClick);
        imageList.ImageStream = (System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream"));
        imageList.TransparentColor = Color.Transparent;
        imageList.Images.SetKeyName(0, "");
        imageList.Images.SetKeyName(1, "");
        imageList.Images.SetKeyName(2, "");
        imageList.Images.SetKeyName(3, "");
        treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        treeView.ImageIndex = 0;
        treeView.ImageList = imageList;
        treeView.Location = new System.Drawing.Point(0, 24);
        treeView.Name = "treeView";
        treeView.SelectedImageIndex = 0;
        treeView.Size = new System.Drawing.Size(192, 347);
        treeView.TabIndex = 0;
        treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(treeView_AfterSelect);
        mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { menuItem3 });
        menuItem3.Index = 0;
        menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { menuShowAllNames, menuItem4, menuRefresh });
        menuItem3.Text = "&Options";
        menuShowAllNames.Index = 0;
        menuShowAllNames.Text = "Show All Store &Names";
        menuShowAllNames.Click += new EventHandler(menuShowAllNames_Click);
        menuItem4.Index = 1;
        menuItem4.Text = "-";
        menuRefresh.Index = 2;
        menuRefresh.Shortcut = Shortcut.F5;
        menuRefresh.Text = "&Refresh";
        menuRefresh.Click += new EventHandler(menuRefresh_Click);
        lvwTreeView.LargeImageList = imageList;
        lvwTreeView.Location = new System.Drawing.Point(0, 0);
        lvwTreeView.MultiSelect = false;
        lvwTreeView.Name = "lvwTreeView";
        lvwTreeView.Scrollable = false;
        lvwTreeView.Size = new System.Drawing.Size(192, 24);
        lvwTreeView.SmallImageList = imageList;
        lvwTreeView.TabIndex = 3;
        lvwTreeView.TabStop = false;
        lvwTreeView.UseCompatibleStateImageBehavior = false;
        lvwTreeView.View = View.Details;
        lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lblStatus.Location = new System.Drawing.Point(0, 374);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new System.Drawing.Size(406, 25);
        lblStatus.TabIndex = 4;
        lblStatus.Text = "Select certificate and press OK";
        lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        cmdOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cmdOK.DialogResult = DialogResult.OK;
        cmdOK.Enabled = false;
        cmdOK.Location = new System.Drawing.Point(252, 374);
        cmdOK.Name = "cmdOK";
        cmdOK.Size = new System.Drawing.Size(64, 23);
        cmdOK.TabIndex = 2;
        cmdOK.Text = "OK";
        cmdOK.Click += new System.EventHandler(cmdOK_Click);
        cmdCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cmdCancel.DialogResult = DialogResult.Cancel;
        cmdCancel.Location = new System.Drawing.Point(324, 374);
        cmdCancel.Name = "cmdCancel";
        cmdCancel.Size = new System.Drawing.Size(64, 23);
        cmdCancel.TabIndex = 3;
        cmdCancel.Text = "Cancel";
        panelListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        panelListView.Controls.Add(listView);
        panelListView.Controls.Add(cmdCancel);
        panelListView.Controls.Add(cmdOK);
        panelListView.Location = new System.Drawing.Point(192, 0);
        panelListView.Name = "panelListView";
        panelListView.Size = new System.Drawing.Size(392, 399);
        panelListView.TabIndex = 5;
        panelListView.Leave += new System.EventHandler(panelListView_Leave);
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        CancelButton = cmdCancel;
        ClientSize = new System.Drawing.Size(584, 399);
        Controls.Add(treeView);
        Controls.Add(panelListView);
        Controls.Add(lblStatus);
        Controls.Add(lvwTreeView);
        Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        Icon = (Icon)resources.GetObject("$this.Icon");
        Menu = mainMenu1;
        MinimumSize = new System.Drawing.Size(400, 300);
        Name = "CertificateListForm";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "PowerTCP Certificate List Form";
        Load += new System.EventHandler(CertificateListForm_Load);
        panelListView.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Adds the columns, builds the tree and then picks the first store. Setting SelectedNode
    /// raises AfterSelect, which fills the certificate list.
    /// </summary>
    private void CertificateListForm_Load(object sender, EventArgs e)
    {

        // Initialize columns
        lvwTreeView.Columns.Add("Certificate Stores", lvwTreeView.Width + 4, HorizontalAlignment.Left);

        // The tree and status label share space with lvwTreeView and panelListView, so their
        // z-order decides which control shows on top.
        treeView.BringToFront();
        lblStatus.BringToFront();

        listView.Columns.Add("Issued To", 150, HorizontalAlignment.Left);
        listView.Columns.Add("Issued By", 150, HorizontalAlignment.Left);
        listView.Columns.Add("Email Address", 150, HorizontalAlignment.Left);
        listView.Columns.Add("Expires", 75, HorizontalAlignment.Left);
        listView.Columns.Add("Friendly", 150, HorizontalAlignment.Left);
        listView.Columns.Add("Serial #", 150, HorizontalAlignment.Left);
        listView.Columns.Add("Usage", 200, HorizontalAlignment.Left);

        LoadTreeView();

        // Check if the caller specified the store to open
        if (_location != String.Empty)
        {

            foreach (TreeNode node in treeView.Nodes)
            {

                if (node.Text == _location)
                {

                    // When a name was requested but no child matches it, nothing is selected and
                    // the search stops.
                    if (_name != String.Empty)
                    {

                        foreach (TreeNode nd in node.Nodes)
                        {

                            if (nd.Text == _name)
                            {

                                treeView.SelectedNode = nd;
                                break;
                            }
                        }

                        break;
                    }

                    // If there are child stores then open the first one by default
                    else if (node.Nodes.Count > 0)
                    {

                        treeView.SelectedNode = node.Nodes[0];
                        break;
                    }

                    else
                    {

                        treeView.SelectedNode = node;
                        break;
                    }
                }
            }
        }

        // By default select the "Personal" store
        else if (treeView.Nodes.Count > 0)
        {

            // After a fresh load the top node is normally CurrentUser, so this selects its My
            // store.
            treeView.SelectedNode = treeView.TopNode.FirstNode;
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from scratch; BeginUpdate/EndUpdate hold repainting until all nodes
    /// are added.
    /// </summary>
    private void LoadTreeView()
    {

        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        treeView.BeginUpdate();

        treeView.Nodes.Clear();

        AddLocation(StoreLocation.CurrentUser);
        AddLocation(StoreLocation.LocalMachine);

        if (_allNames)
        {

            // PerformClick toggles Checked, so this turns the option on only if the menu item is
            // unchecked beforehand. menuRefresh_Click clears it before calling here.
            menuShowAllNames.PerformClick();
        }

        treeView.EndUpdate();
        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
    }

    /// <summary>
    /// When checked, this appends the extra stores under every location. When unchecked, it strips
    /// every child except My.
    /// </summary>
    private void menuShowAllNames_Click(object sender, EventArgs e)
    {

        menuShowAllNames.Checked = !menuShowAllNames.Checked;

        if (menuShowAllNames.Checked)
        {

            foreach (TreeNode node in treeView.Nodes)
            {

                ShowAllNamesEx(node);
            }
        }

        else
        {

            foreach (TreeNode node in treeView.Nodes)
            {

                ShowSingleName(node);
            }
        }
    }

    private void AddLocation(StoreLocation location)
    {

        // The location node uses image 2 for both states. Its Tag holds the StoreLocation, which
        // ShowAllNamesEx reads back.
        TreeNode subTreeNode = new TreeNode(location.ToString(), 2, 2);

        subTreeNode.Tag = location;

        AddNameToLocation(subTreeNode, location, StoreName.My);

        if (menuShowAllNames.Checked)
        {

            ShowAllNamesEx(subTreeNode);
        }

        // A location whose stores all failed to open or were skipped gets no children and is left
        // out of the tree.
        if (subTreeNode.Nodes.Count > 0) treeView.Nodes.Add(subTreeNode);
    }

    private void RemoveLocation()
    {

        // Removes every root node after the first two, working backwards so earlier indices stay
        // valid.
        for (int i = treeView.Nodes.Count - 1; i > 1; i--)
        {

            treeView.Nodes.RemoveAt(i);
        }
    }

    private void ShowAllNamesEx(TreeNode node)
    {

        StoreLocation location = (StoreLocation)node.Tag;

        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

        AddNameToLocation(node, location, StoreName.AddressBook);
        AddNameToLocation(node, location, StoreName.CertificateAuthority);
        AddNameToLocation(node, location, StoreName.Disallowed);
        AddNameToLocation(node, location, StoreName.Root);
        AddNameToLocation(node, location, StoreName.TrustedPeople);
        AddNameToLocation(node, location, StoreName.TrustedPublisher);
    }

    /// <summary>
    /// Opens the store with OpenExistingOnly, so a missing store throws and the empty catch skips
    /// it. A node is added when the store has certificates, or always for My even when empty.
    /// LastNode is the node just added, and it keeps the opened store in its Tag for AfterSelect.
    /// </summary>
    private void AddNameToLocation(TreeNode subTreeNode, StoreLocation location, StoreName name)
    {

        try
        {

            _store = new X509Store(name, location);
            _store.Open(OpenFlags.OpenExistingOnly);

            if ((_store.Certificates.Count > 0) || (name == StoreName.My))
            {

                // Add name node to specified store node
                TreeNode nameNode = new TreeNode(name.ToString(), 0, 1);

                subTreeNode.Nodes.Add(nameNode);
                subTreeNode.LastNode.Tag = _store;
            }
        }
        catch { }
    }

    private void ShowSingleName(TreeNode node)
    {

        // Iterating backwards keeps the indices of unvisited children valid while nodes are
        // removed.
        for (int i = node.Nodes.Count - 1; i >= 0; i--)
        {

            if (node.Nodes[i].Text != StoreName.My.ToString())
            {

                node.Nodes[i].Remove();
            }
        }

        // A location with no My node is left empty and is removed entirely.
        if (node.Nodes.Count == 0) treeView.Nodes.Remove(node);
    }

    private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
    {

        listView.Items.Clear();

        if (e.Node.Tag is X509Store)
        {

            X509Store store = (X509Store)e.Node.Tag;

            // The store is reopened read-only on each selection before its certificates are read.
            // Location nodes carry a StoreLocation in their Tag and fall to the else branch.
            store.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate cert in store.Certificates)
            {

                Certificate item = new Certificate(cert);
                ListViewItem newItem = listView.Items.Add(item.IssuedTo, 3);

                newItem.SubItems.Add(item.IssuedBy);
                newItem.SubItems.Add(item.EmailAddress);
                newItem.SubItems.Add(item.ExpirationDate);
                newItem.SubItems.Add(item.FriendlyName);
                newItem.SubItems.Add(item.SerialNumber);
                newItem.SubItems.Add(item.Usage);

                // The row keeps the certificate object so the OK handler can return it.
                newItem.Tag = cert;
            }

            // Picks singular or plural wording, for example "There are 0 certificates available in
            // "My"".
            if (store.Certificates.Count == 1)
            {

                lblStatus.Text = "There is 1 certificate";
            }

            else
            {

                lblStatus.Text = "There are " + store.Certificates.Count + " certificates";
            }

            lblStatus.Text = lblStatus.Text + " available in \"" + store.Name + "\"";
        }

        else
        {

            lblStatus.Text = "Select a folder to view available certificates";
        }
    }

    private void listView_SelectedIndexChanged(object sender, EventArgs e)
    {

        if (listView.SelectedIndices.Count > 0)
        {

            cmdOK.Enabled = true;
            lblStatus.Text = "Press OK to select \"" + listView.SelectedItems[0].Text + "\"";
        }

        else
        {

            cmdOK.Enabled = false;
            lblStatus.Text = "Select certificate and press OK";
        }
    }

    /// <summary>
    /// Leaving the panel, for instance by clicking the tree, clears the selection so OK cannot act
    /// on a row the user moved away from.
    /// </summary>
    private void panelListView_Leave(object sender, EventArgs e)
    {

        listView.SelectedItems.Clear();

        lblStatus.Text = "Select certificate and press OK";
        cmdOK.Enabled = false;
    }

    private void cmdOK_Click(object sender, EventArgs e)
    {

        // OK is enabled only while a row is selected, so index 0 exists. Entries from
        // store.Certificates are X509Certificate2 objects, so the cast holds. The button's
        // DialogResult is OK.
        SelectedCertificate = (X509Certificate2)listView.SelectedItems[0].Tag;
        this.Close();
    }

    private void listView_DoubleClick(object sender, EventArgs e)
    {

        // Double-clicking goes through the OK button so it follows the same path.
        if (listView.SelectedItems.Count > 0) cmdOK.PerformClick();
    }

    /// <summary>
    /// Remembers the selected node's text and store location, then rebuilds the tree with the
    /// show-all option kept. It then looks for a name node with the same text under the same
    /// location. If no store node was selected, the default X509Store() never matches a
    /// selectedText node, so the first store is chosen instead.
    /// </summary>
    private void menuRefresh_Click(object sender, EventArgs e)
    {

        string selectedText = "";
        StoreLocation selectedLocation = StoreLocation.LocalMachine;
        X509Store store = new X509Store();

        if (treeView.SelectedNode != null)
        {

            selectedText = treeView.SelectedNode.Text;

            if (treeView.SelectedNode.Tag is X509Store)
            {

                store = (X509Store)treeView.SelectedNode.Tag;
                selectedLocation = store.Location;
            }
        }

        // The checked state is saved into _allNames and then cleared, so the PerformClick in
        // LoadTreeView turns it back on.
        _allNames = this.menuShowAllNames.Checked;
        this.menuShowAllNames.Checked = false;
        this.LoadTreeView();

        foreach (TreeNode subTreeNode in treeView.Nodes)
        {

            // This variable is overwritten for each location; the comparison uses the remembered
            // store's Location.
            selectedLocation = (StoreLocation)subTreeNode.Tag;

            if (store.Location == selectedLocation)
            {

                foreach (TreeNode nameNode in subTreeNode.Nodes)
                {

                    if (nameNode.Text == selectedText)
                    {

                        treeView.SelectedNode = nameNode;
                        return;
                    }
                }
            }
        }

        if (treeView.Nodes.Count > 0)
        {

            treeView.SelectedNode = treeView.TopNode.FirstNode;
        }
    }
}
