/*
 * Adds an "Import MIB Files" verb to a component's design-time menu. Choosing the verb finds the
 * loaded EnvDTE assembly, gets the DTE service from the component's site and reads the active
 * document through reflection. It picks C# or Visual Basic from that document's extension and
 * points the CompileMib dialog at a Mib file in the same folder. After the dialog closes, if it
 * produced files and the user agrees, they are added to the project that contains the active
 * document.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Windows.Forms;
using Briderix.Snmp;

internal class MibImportDesigner : ComponentDesigner
{
    /// <summary>
    /// 初始化新实例
    /// </summary>
    public MibImportDesigner()
    {
    }

    /// <summary>
    /// 初始化
    /// </summary>
    [System.Security.SecuritySafeCritical]
    public override void Initialize(IComponent component)
    {
        // The verb is added to this designer's Verbs collection and calls OnImportMibFiles when
        // chosen.
        var verb = new DesignerVerb("Import MIB Files", OnImportMibFiles);
        Verbs.Add(verb);
        base.Initialize(component);
    }

    private void OnImportMibFiles(object sender, EventArgs e)
    {
        var component = Component;
        if (component != null)
        {
            // The full name of the loaded EnvDTE assembly, version included, is needed to build an
            // assembly-qualified type name. If no such assembly is found, the assembly part of
            // that name stays empty.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var dteAssemblyName = string.Empty;
            foreach (var assembly in assemblies)
            {
                if (assembly.FullName.StartsWith("EnvDTE,"))
                {
                    dteAssemblyName = assembly.FullName;
                    break;
                }
            }
            var dteTypeName = "EnvDTE.DTE, " + dteAssemblyName;
            var dteType = Type.GetType(dteTypeName);
            if (dteType == null)
                throw new ApplicationException("Unable to GetType for '" + dteTypeName + "'. Please use the included Mib Treeview sample to compile the Mib code file instead.");
            // Nothing happens if the site does not supply a DTE service.
            var dte = Component.Site.GetService(dteType);
            if (null != dte)
            {
                var dialog = new CompileMib();
                var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;
                // The DTE type is known only at runtime, so every member below is reached
                // late-bound through InvokeMember.
                var activeDocument = dteType.InvokeMember("ActiveDocument", flags, null, dte, null);
                var documentPath = (string)activeDocument.GetType().InvokeMember("FullName", BindingFlags.GetProperty, null, activeDocument, null);
                var index = documentPath.LastIndexOf('.');
                // The extension keeps its leading dot. CompareTo is case-sensitive, so ".CS" falls
                // through to the error message.
                var extension = documentPath.Substring(index);
                if (extension.CompareTo(".cs") == 0)
                    dialog.CodeLanguage = Language.CSharp;
                else if (extension.CompareTo(".vb") == 0)
                    dialog.CodeLanguage = Language.VisualBasic;
                else
                {
                    MessageBox.Show("Unable to determine Language from current file: " + documentPath, "Error");
                    return;
                }
                // The directory keeps its trailing backslash so the file name can be appended
                // directly. Without a backslash, the output path is just the bare file name.
                index = documentPath.LastIndexOf('\\');
                string directory;
                if (index != -1)
                    directory = documentPath.Substring(0, index + 1);
                else
                    directory = string.Empty;

                // Despite its name, OutputDirectory receives a full file path, Mib.cs or Mib.vb,
                // beside the active document.
                if (dialog.CodeLanguage == Language.CSharp)
                    dialog.OutputDirectory = directory + "Mib.cs";
                else
                    dialog.OutputDirectory = directory + "Mib.vb";

                // The dialog's return value is not checked; only the GeneratedFiles count decides
                // what follows.
                dialog.ShowDialog();
                // Each entry of GeneratedFiles is passed to AddFromFileCopy as a file path. The prompt
                // appears only when there is at least one entry.
                if (dialog.GeneratedFiles.Count > 0)
                {
                    if (MessageBox.Show("Add this new source file to your project?", "Add Source File", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        try
                        {
                            // This walks ActiveDocument.ProjectItem.ContainingProject.ProjectItems
                            // so the files go into the project that owns the active document.
                            var projectItem = activeDocument.GetType().InvokeMember("ProjectItem", BindingFlags.GetProperty, null, activeDocument, null);
                            var project = projectItem.GetType().InvokeMember("ContainingProject", BindingFlags.GetProperty, null, projectItem, null);
                            var projectItems = project.GetType().InvokeMember("ProjectItems", BindingFlags.GetProperty, null, project, null);

                            foreach (string file in dialog.GeneratedFiles)
                            {
                                projectItems.GetType().InvokeMember("AddFromFileCopy", BindingFlags.InvokeMethod, null, projectItems, new object[] { file });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reflection wraps exceptions thrown by the invoked member in
                            // TargetInvocationException, so the inner message is shown when one
                            // exists.
                            MessageBox.Show((ex.InnerException ?? ex).Message, "Error Adding File(s) to Project");
                        }
                    }
                }
            }
        }
    }
}
