/*
 * A modal Windows Forms dialog where the user lists MIB files and picks an output file. On
 * Generate it parses every listed file into one MibNodes set and writes code in the chosen
 * language to a single file. A file that fails to parse is reported in the status list and
 * skipped, so code is still generated from whatever parsed. The path written is recorded in
 * GeneratedFiles, and OutputDirectory, if set before the form loads, seeds the output text box.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Briderix.Snmp;

/// <summary>
/// Dialog that imports MIB files and generates a source code file from them.
/// </summary>
internal class CompileMib : Form
{
    private Button btnSelect;
    private ListBox listMibs;
    private Button btnCompile;
    private Button btnRemove;
    private TextBox textOutputDir;
    private Button btnBrowse;
    private Label label1;
    private Label label2;
    private Label label3;
    private ListBox listStatus;
    private Container components;
    private Button btnClear;

    /// <summary>
    /// Set only by the Browse handler; a path typed by hand leaves this at its current value, which
    /// is the enum default unless the caller assigned one.
    /// </summary>
    internal Briderix.Snmp.Language CodeLanguage;
    private string outputDirectory = "";
    /// <summary>
    /// Cleared at the start of every Generate run and given at most one entry, the output file
    /// path, only when generation succeeds.
    /// </summary>
    internal readonly ArrayList GeneratedFiles = new ArrayList();

    public CompileMib()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(CompileMib));
        btnSelect = new Button();
        listMibs = new ListBox();
        btnCompile = new Button();
        btnRemove = new Button();
        textOutputDir = new TextBox();
        btnBrowse = new Button();
        label1 = new Label();
        label2 = new Label();
        label3 = new Label();
        listStatus = new ListBox();
        btnClear = new Button();
        SuspendLayout();
        // 
        // btnSelect
        // 
        btnSelect.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSelect.Location = new Point(480, 32);
        btnSelect.Name = "btnSelect";
        btnSelect.Size = new Size(75, 23);
        btnSelect.TabIndex = 0;
        btnSelect.Text = "Select";
        btnSelect.Click += new EventHandler(btnSelect_Click);
        // 
        // listMibs
        // 
        listMibs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        listMibs.HorizontalScrollbar = true;
        listMibs.Location = new Point(16, 32);
        listMibs.Name = "listMibs";
        listMibs.Size = new Size(456, 108);
        listMibs.TabIndex = 1;
        listMibs.SelectedIndexChanged += new EventHandler(listMibs_SelectedIndexChanged);
        // 
        // btnCompile
        // 
        btnCompile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCompile.Location = new Point(480, 216);
        btnCompile.Name = "btnCompile";
        btnCompile.Size = new Size(75, 52);
        btnCompile.TabIndex = 12;
        btnCompile.Text = "Generate Source Code File";
        btnCompile.Click += new EventHandler(btnCompile_Click);
        // 
        // btnRemove
        // 
        btnRemove.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnRemove.Enabled = false;
        btnRemove.Location = new Point(480, 64);
        btnRemove.Name = "btnRemove";
        btnRemove.Size = new Size(75, 23);
        btnRemove.TabIndex = 4;
        btnRemove.Text = "Remove";
        btnRemove.Click += new EventHandler(btnRemove_Click);
        // 
        // textOutputDir
        // 
        textOutputDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        textOutputDir.Location = new Point(16, 168);
        textOutputDir.Name = "textOutputDir";
        textOutputDir.Size = new Size(456, 20);
        textOutputDir.TabIndex = 6;
        // 
        // btnBrowse
        // 
        btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowse.Location = new Point(480, 168);
        btnBrowse.Name = "btnBrowse";
        btnBrowse.Size = new Size(75, 23);
        btnBrowse.TabIndex = 7;
        btnBrowse.Text = "Browse";
        btnBrowse.Click += new EventHandler(btnBrowse_Click);
        // 
        // label1
        // 
        label1.Location = new Point(16, 16);
        label1.Name = "label1";
        label1.Size = new Size(232, 16);
        label1.TabIndex = 8;
        label1.Text = "Import MIB Files";
        // 
        // label2
        // 
        label2.Location = new Point(16, 152);
        label2.Name = "label2";
        label2.Size = new Size(216, 16);
        label2.TabIndex = 9;
        label2.Text = "Output Source Code File";
        // 
        // label3
        // 
        label3.Location = new Point(16, 200);
        label3.Name = "label3";
        label3.Size = new Size(224, 16);
        label3.TabIndex = 10;
        label3.Text = "Status";
        // 
        // listStatus
        // 
        listStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        listStatus.HorizontalScrollbar = true;
        listStatus.Location = new Point(16, 216);
        listStatus.Name = "listStatus";
        listStatus.Size = new Size(456, 160);
        listStatus.TabIndex = 11;
        // 
        // btnClear
        // 
        btnClear.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnClear.Location = new Point(480, 96);
        btnClear.Name = "button1";
        btnClear.Size = new Size(75, 23);
        btnClear.TabIndex = 5;
        btnClear.Text = "Clear";
        btnClear.Click += new EventHandler(btnClear_Click);
        // 
        // CompileMib
        // 
        AutoScaleBaseSize = new Size(5, 13);
        ClientSize = new Size(568, 398);
        Controls.Add(btnClear);
        Controls.Add(listStatus);
        Controls.Add(label3);
        Controls.Add(label2);
        Controls.Add(label1);
        Controls.Add(btnBrowse);
        Controls.Add(textOutputDir);
        Controls.Add(btnRemove);
        Controls.Add(btnCompile);
        Controls.Add(listMibs);
        Controls.Add(btnSelect);
        Icon = (Icon)resources.GetObject("$this.Icon");
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "CompileMib";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Import MIB Files";
        Load += new EventHandler(CompileMib_Load);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Chosen files are appended without a duplicate check, so the same MIB can be listed and then
    /// parsed twice.
    /// </summary>
    private void btnSelect_Click(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "MIB files (*.mib)|*.mib|All files (*.*)|*.*";
        dialog.FilterIndex = 1;
        dialog.Title = "Select MIB files";
        dialog.RestoreDirectory = true;
        dialog.Multiselect = true;

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            for (int i = 0; i < dialog.FileNames.Length; i++)
            {
                listMibs.Items.Add(dialog.FileNames[i]);
            }
        }
    }

    /// <summary>
    /// Remove is enabled only while an item is selected, so btnRemove_Click normally sees a valid
    /// index.
    /// </summary>
    private void listMibs_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (listMibs.SelectedIndex >= 0)
        {
            btnRemove.Enabled = true;
            return;
        }
        btnRemove.Enabled = false;
    }

    private void btnRemove_Click(object sender, EventArgs e)
    {
        int index = listMibs.SelectedIndex;
        if (index >= 0)
        {
            listMibs.Items.RemoveAt(index);
        }
    }

    private void btnBrowse_Click(object sender, EventArgs e)
    {
        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Filter = "C Sharp Code Files (*.cs)|*.cs|Visual Basic Code File (*.vb)|*.vb|C++ Code Files (*.cpp)|*.cpp";
        dialog.FilterIndex = 1;
        dialog.Title = "Select File to Save Generated Code";
        dialog.RestoreDirectory = true;

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        textOutputDir.Text = dialog.FileNames[0];

        // FilterIndex is 1-based and follows the order of the Filter string, so 2 is the .vb entry
        // and selects Visual Basic.
        switch (dialog.FilterIndex)
        {
            case 1:
                CodeLanguage = Briderix.Snmp.Language.CSharp;
                break;
            case 2:
                CodeLanguage = Briderix.Snmp.Language.VisualBasic;
                break;
            case 3:
                CodeLanguage = Briderix.Snmp.Language.Cpp;
                break;
        }
    }

    private void btnCompile_Click(object sender, EventArgs e)
    {
        listStatus.Items.Clear();
        GeneratedFiles.Clear();

        if (textOutputDir.Text.Length == 0)
        {
            MessageBox.Show("Please select an output directory.", "Error");
            textOutputDir.Focus();
            return;
        }

        if (listMibs.Items.Count == 0)
        {
            MessageBox.Show("Please Select at least one MIB file to compile.", "Error");
            return;
        }

        // Parsing runs on the UI thread, so the controls are disabled during the run, and each
        // Update call forces a status line to paint before the work continues.
        btnSelect.Enabled = false;
        btnRemove.Enabled = false;
        btnCompile.Enabled = false;

        MibNodes nodes = new MibNodes();

        // All files feed the same MibNodes instance; an exception from one file is logged and the
        // loop moves on to the next.
        foreach (string file in listMibs.Items)
        {
            listStatus.Items.Add("Parsing file: " + file);
            listStatus.Update();
            try
            {
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    nodes.Parse(input);
                }
            }
            catch (Exception ex)
            {
                listStatus.Items.Add("ERROR Compiling MIB: " + file);
                listStatus.Items.Add("    " + ex.Message);
                listStatus.Update();
            }
        }

        string outputFile = textOutputDir.Text;
        FileStream output = null;
        try
        {
            // Any extension the user typed is replaced by the one for CodeLanguage, for example
            // "out.txt" with C# becomes "out.cs". The test dot > 0 leaves a name that starts with
            // its only dot unchanged.
            int dot = outputFile.LastIndexOf(".");
            if (dot > 0)
            {
                outputFile = outputFile.Substring(0, dot);
            }

            if (CodeLanguage == Briderix.Snmp.Language.CSharp)
            {
                outputFile += ".cs";
            }
            else if (CodeLanguage == Briderix.Snmp.Language.VisualBasic)
            {
                outputFile += ".vb";
            }
            else if (CodeLanguage == Briderix.Snmp.Language.Cpp)
            {
                outputFile += ".cpp";
            }

            listStatus.Items.Add("Generating Code File: " + outputFile);
            listStatus.Update();

            // FileMode.Create overwrites an existing file of the same name.
            output = new FileStream(outputFile, FileMode.Create);
            nodes.GenerateCode(output, CodeLanguage);

            listStatus.Items.Add("Code Generation Complete");
            listStatus.Update();
            GeneratedFiles.Add(outputFile);
        }
        catch (Exception ex)
        {
            listStatus.Items.Add("ERROR Generating Code File: " + outputFile);
            listStatus.Items.Add("    " + ex.Message);
            listStatus.Update();
        }

        // The controls are restored whether generation succeeded or failed, since the catch above
        // swallows any exception.
        btnSelect.Enabled = true;
        btnRemove.Enabled = true;
        btnCompile.Enabled = true;

        // Reached after both outcomes, so a stream opened before GenerateCode threw is still
        // closed.
        if (output != null)
        {
            output.Close();
        }
    }

    private void CompileMib_Load(object sender, EventArgs e)
    {
        // Copies the value only once, at load; setting OutputDirectory afterwards does not update
        // the box.
        textOutputDir.Text = outputDirectory;
    }

    private void btnClear_Click(object sender, EventArgs e)
    {
        listMibs.Items.Clear();
    }

    public string OutputDirectory
    {
        get
        {
            return outputDirectory;
        }
        set
        {
            outputDirectory = value;
            // Strips a single trailing backslash, for example "C:\gen\" becomes "C:\gen".
            if (outputDirectory.EndsWith("\\"))
            {
                outputDirectory = outputDirectory.Substring(0, outputDirectory.Length - 1);
            }
        }
    }
}
