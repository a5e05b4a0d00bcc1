/*
 * Parses standard MIB modules into a Manager's Mib, reads sysName and the interfaces table from
 * the NetSnmp fixture's agent, and compares the parsed names, formatted values and labels with
 * what snmpget prints from the same MIB files. Building the TreeView and driving the dialog run
 * inside the Display's Run. The second test feeds the CompileMib dialog three standard modules
 * plus a file with an undefined parent, clicks compile, then checks the status list, the generated
 * Visual Basic file and GeneratedFiles. Its temp directory is removed in finally even when an
 * assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Briderix.Snmp;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// MIB knowledge at run time (parsed nodes on a Manager's Mib against snmpd) and the Import MIB Files dialog,
	/// on the tests' display.
	/// </summary>
	[Collection("snmpd")]
	public class MibRuntimeTests
	{
		const string IfTable = "1.3.6.1.2.1.2.2";
		static readonly IPEndPoint Agent = new IPEndPoint(IPAddress.Loopback, NetSnmp.AgentPort);
		readonly NetSnmp host;
		readonly Display display = new Display();

		public MibRuntimeTests(NetSnmp host)
		{
			this.host = host;
		}

		enum NodeName { SysName }

		[Fact]
		public void ParsedNodesNameFormatAndLabelWhatAnAgentReturns()
		{
			using (Manager manager = new Manager())
			using (SnmpSocket socket = new SnmpSocket(manager))
			{
				MibTests.Parse(manager.Mib, "SNMPv2-SMI", "SNMPv2-TC", "SNMPv2-MIB", "IF-MIB");
				GetMessage get = new GetMessage { Version = SnmpVersion.Two, Community = "public" };
				get.Variables.Add(manager.Mib.CreateVariable(NodeName.SysName));
				Variable sysName = socket.GetResponse(get, Agent).Variables[0];
				// The variable built from the enum name carries the id ending in .0, and the
				// reply's variable carries the parsed definition's name.
				Assert.Equal(new object[] { "1.3.6.1.2.1.1.5.0", "SysName" }, new object[] { sysName.Id, sysName.Definition.Name });

				VariableList table = socket.Walk(IfTable, SnmpVersion.Two, "public", null, Agent, 1);
				// Takes the first physical-address row whose formatted value is not empty, since
				// rows with no address format to an empty string.
				Variable mac = table.Values.First(v => v.Definition.Name == "INTERFACES_IF_TABLE_IF_ENTRY_IF_PHYS_ADDRESS" && v.FormatValue().Length > 0);
				// Column 7 of the entry, instance 1, is ifAdminStatus for interface index 1, whose
				// ValueName gives the enumeration label.
				Variable admin = table[IfTable + ".1.7.1"];
				// net-snmp, reading the same MIB files, shows the same octets (an octet below 0x10 with one hex digit) and label.
				string[] shown = host.Tool("snmpget", "-M " + MibTests.Mibs + " -m ALL -Oqv -v2c -c public 127.0.0.1:" + NetSnmp.AgentPort + " " + mac.Id + " " + admin.Id).Trim().Split('\n');
				// snmpget drops the leading zero of small octets, so padding each part turns, for
				// example, "0:1a" into "00:1a" to match FormatValue.
				shown[0] = string.Join(":", shown[0].Split(':').Select(octet => octet.PadLeft(2, '0')));
				Assert.Equal(shown, new[] { mac.FormatValue(), admin.ValueName });

				display.Run(() =>
				{
					TreeView tree = new TreeView();
					table.Populate(tree, IfTable, manager.Mib);
					// The path runs from the table root to its entry, then to the second column
					// (ifDescr), and then to that column's first instance.
					TreeNode descr = tree.Nodes[0].Nodes[0].Nodes[1];
					Assert.Equal(new[] { IfTable + " (INTERFACES_IF_TABLE)", IfTable + ".1 (INTERFACES_IF_TABLE_IF_ENTRY)", IfTable + ".1.2 (INTERFACES_IF_TABLE_IF_ENTRY_IF_DESCR)", IfTable + ".1.2.1 (INTERFACES_IF_TABLE_IF_ENTRY_IF_DESCR)" },
						new[] { tree.Nodes[0].Text, tree.Nodes[0].Nodes[0].Text, descr.Text, descr.Nodes[0].Text });
					// Each leaf's Tag holds its Variable, and the first interface's description is
					// expected to be lo.
					Assert.Equal("lo", ((Variable)descr.Nodes[0].Tag).FormatValue());
				});
			}
		}

		[Fact]
		public void ImportMibFilesDialogGeneratesSourceFileAndListsErrors()
		{
			string dir = Path.Combine(Path.GetTempPath(), "briderix-mib-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string broken = Path.Combine(dir, "BROKEN.mib"), output = Path.Combine(dir, "Mib.vb");
			// The object's parent, nowhere, is defined in no module, which is what makes this file
			// fail to compile.
			File.WriteAllText(broken, "BROKEN DEFINITIONS ::= BEGIN\nx OBJECT IDENTIFIER ::= { nowhere 1 }\nEND\n");
			try
			{
				display.Run(() =>
				{
					using (CompileMib dialog = new CompileMib())
					{
						// As MibImportDesigner sets it up for a Visual Basic document.
						dialog.CodeLanguage = Language.VisualBasic;
						// OutputDirectory is given a file path, and the generated code is expected
						// at exactly that path.
						dialog.OutputDirectory = output;
						dialog.Show();
						ListBox files = (ListBox)dialog.Controls["listMibs"];
						foreach (string module in new[] { "SNMPv2-SMI", "SNMPv2-TC", "SNMPv2-MIB" })
							files.Items.Add(Path.Combine(MibTests.Mibs, module + ".mib"));
						files.Items.Add(broken);
						((Button)dialog.Controls["btnCompile"]).PerformClick();

						string[] status = ((ListBox)dialog.Controls["listStatus"]).Items.Cast<string>().ToArray();
						// After the first four status lines, the broken file's error appears with
						// its line number, and code generation still runs to completion.
						Assert.Equal(new[] { "ERROR Compiling MIB: " + broken, "    Line 2: BROKEN names nowhere, which is not defined (x).", "Generating Code File: " + output, "Code Generation Complete" }, status.Skip(4));
						Assert.Equal(new object[] { output }, dialog.GeneratedFiles.ToArray());
						// The generated source must include the SysName node as a tab-indented
						// line ending in a bare LF.
						Assert.Contains("\t\t[SysName]\n", File.ReadAllText(output));
					}
				});
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
