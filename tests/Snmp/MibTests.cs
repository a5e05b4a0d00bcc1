/*
 * Checks that MIB modules parse into nodes looked up by OID or instance id, that values format
 * through display hints and enumerations, that bad modules fail cleanly, and that code generation
 * emits matching C#, Visual Basic and C++ text. FindMibs locates the shipped MIB directory once,
 * and Parse, ParseText and ParseTestMib all feed the same MibNodes instance in order. Modules must
 * be parsed after the modules they import, so SNMPv2-SMI and SNMPv2-TC always go in before the
 * inline test text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using Xunit;

namespace Briderix.Tests.Snmp
{
	/// <summary>
	/// MIB import: MibNodes.Parse over the MIB files shipped in 002_Briderix/mibs and small modules, and GenerateCode.
	/// </summary>
	public class MibTests
	{
		/// <summary>
		/// The shipped MIB files, found upward from the test assembly.
		/// </summary>
		public static readonly string Mibs = FindMibs();

		/// <summary>
		/// Walks from the test base directory up through each parent until one holds the mibs
		/// folder. If none does, it throws instead of returning null, so a test fails at type load
		/// rather than on a missing file.
		/// </summary>
		static string FindMibs()
		{
			// The loop ends when Parent returns null above the root.
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
				if (Directory.Exists(Path.Combine(dir.FullName, "002_Briderix", "mibs")))
					return Path.Combine(dir.FullName, "002_Briderix", "mibs");
			throw new DirectoryNotFoundException("002_Briderix/mibs");
		}

		/// <summary>
		/// Parses the files in the given order into the same MibNodes, so each file can import
		/// names from files before it.
		/// </summary>
		public static void Parse(MibNodes mib, params string[] files)
		{
			// A name with a "/" is opened as a path as it stands; any other name becomes
			// "<name>.mib" in the shipped folder, so "SNMPv2-SMI" reads SNMPv2-SMI.mib.
			foreach (string file in files)
				using (FileStream input = File.OpenRead(file.Contains("/") ? file : Path.Combine(Mibs, file + ".mib")))
					mib.Parse(input);
		}

		/// <summary>
		/// Encodes the MIB text as ASCII bytes, because Parse reads from a stream.
		/// </summary>
		static void ParseText(MibNodes mib, string text)
		{
			mib.Parse(new MemoryStream(Encoding.ASCII.GetBytes(text)));
		}

		/// <summary>
		/// Two modules in one text: TEST-MIB in SMIv2 with a textual convention, an enumeration, a
		/// table and a notification, and an SMIv1 module that imports from it. The second module
		/// shows that a later module can use names from an earlier one in the same stream.
		/// </summary>
		const string TestMib = @"
TEST-MIB DEFINITIONS ::= BEGIN
IMPORTS
    MODULE-IDENTITY, OBJECT-TYPE, NOTIFICATION-TYPE, Integer32, enterprises FROM SNMPv2-SMI
    TEXTUAL-CONVENTION, DisplayString, TruthValue FROM SNMPv2-TC;

testMIB MODULE-IDENTITY
    LAST-UPDATED ""202612130000Z"" ORGANIZATION ""Briderix"" CONTACT-INFO ""none""
    DESCRIPTION ""A module for the tests.""
    ::= { enterprises 99999 }

Celsius ::= TEXTUAL-CONVENTION
    DISPLAY-HINT ""d-1"" STATUS current DESCRIPTION ""Tenths of a degree."" SYNTAX Integer32

testTemperature OBJECT-TYPE SYNTAX Celsius UNITS ""0.1 C"" MAX-ACCESS read-only STATUS current
    DESCRIPTION ""The temperature,
        in tenths."" ::= { testMIB 1 }
testState OBJECT-TYPE SYNTAX INTEGER { idle(1), busy(2) } MAX-ACCESS read-write STATUS current DESCRIPTION """"
    DEFVAL { idle } ::= { testMIB 2 }
testTable OBJECT-TYPE SYNTAX SEQUENCE OF TestEntry MAX-ACCESS not-accessible STATUS current DESCRIPTION """" ::= { testMIB 3 }
testEntry OBJECT-TYPE SYNTAX TestEntry MAX-ACCESS not-accessible STATUS current DESCRIPTION """"
    INDEX { testIndex } ::= { testTable 1 }
TestEntry ::= SEQUENCE { testIndex Integer32, testName DisplayString, testEnabled TruthValue }
testIndex OBJECT-TYPE SYNTAX Integer32 (1..100) MAX-ACCESS not-accessible STATUS current DESCRIPTION """" ::= { testEntry 1 }
testName OBJECT-TYPE SYNTAX DisplayString MAX-ACCESS read-create STATUS current DESCRIPTION """" ::= { testEntry 2 }
testEnabled OBJECT-TYPE SYNTAX TruthValue MAX-ACCESS read-create STATUS current DESCRIPTION """" ::= { testEntry 3 }
testEvent NOTIFICATION-TYPE OBJECTS { testState } STATUS current DESCRIPTION """" ::= { testMIB 4 }
END

-- An SMIv1 module in the same file, importing from the one above.
TEST-V1-MIB DEFINITIONS ::= BEGIN
IMPORTS testMIB, testState FROM TEST-MIB
    OBJECT-TYPE FROM RFC-1212
    TRAP-TYPE FROM RFC-1215;
OLD-TYPE MACRO ::= BEGIN TYPE NOTATION ::= ""ENTERPRISE"" value (enterprise OBJECT IDENTIFIER) VALUE NOTATION ::= value (VALUE INTEGER) END
testV1 OBJECT IDENTIFIER ::= { testMIB 9 }
testCount OBJECT-TYPE SYNTAX INTEGER ACCESS read-only STATUS mandatory ::= { testV1 1 }
testAlarm TRAP-TYPE ENTERPRISE testV1 VARIABLES { testState, testCount } DESCRIPTION ""Alarm."" ::= 3
END
";

		/// <summary>
		/// The textual conventions that TEST-MIB imports (DisplayString, TruthValue) must already
		/// be known, so both standard modules are parsed first.
		/// </summary>
		static MibNodes ParseTestMib()
		{
			MibNodes mib = new MibNodes();
			Parse(mib, "SNMPv2-SMI", "SNMPv2-TC");
			ParseText(mib, TestMib);
			return mib;
		}

		[Fact]
		public void ParsesModulesIntoNodesKeyedByOid()
		{
			MibNodes mib = ParseTestMib();

			// The scalar's instance id ends in ".0", yet the lookup returns the object node, whose
			// name is the descriptor with its first letter raised.
			MibNode temperature = mib.GetByIid("1.3.6.1.4.1.99999.1.0");
			Assert.Equal(new object[] { "TestTemperature", Usage.Object, Access.ReadOnly, typeof(Integer), "d-1", "0.1 C", "Celsius", "The temperature, in tenths.", "TEST-MIB" },
				new object[] { temperature.Name, temperature.Usage, temperature.Access, temperature.ValueType, temperature.DisplayHint, temperature.Units, temperature.TypeName, temperature.Description, temperature.Module });
			// Display hint "d-1" puts a point one digit from the right: 215 gives "21.5", and -5
			// is padded to "-0.5". With "d-2" the Gauge value 5 becomes "0.05".
			Assert.Equal("21.5", new Variable(temperature, "215").FormatValue());
			Assert.Equal("-0.5", new Variable(temperature, "-5").FormatValue());
			Assert.Equal("0.05", new Gauge(5).ToString("d-2"));

			// Here the id has no ".0" suffix and still finds the node.
			MibNode state = mib.GetByIid("1.3.6.1.4.1.99999.2");
			Assert.Equal(new object[] { "INTEGER { idle(1), busy(2) }", Access.ReadWrite, "idle" }, new object[] { state.Syntax, state.Access, state.DefVal });
			Variable busy = new Variable(state, "2");
			// Value 2 maps to the label busy through the INTEGER enumeration in the syntax.
			Assert.Equal("busy", busy.ValueName);

			Assert.Equal(Usage.Table, mib.GetByIid("1.3.6.1.4.1.99999.3").Usage);
			MibNode entry = mib.GetByIid("1.3.6.1.4.1.99999.3.1");
			// Table rows and columns are named from module, table, entry and column in upper case
			// with underscores, unlike scalars.
			Assert.Equal(new object[] { Usage.TableRow, "TEST_MIB_TEST_TABLE_TEST_ENTRY", "testIndex" }, new object[] { entry.Usage, entry.Name, entry.Index });
			// The trailing 7 is a row index; the lookup returns the column node, whose Oid drops
			// it, and the display hint "255a" comes from DisplayString.
			MibNode name = mib.GetByIid("1.3.6.1.4.1.99999.3.1.2.7");
			Assert.Equal(new object[] { "1.3.6.1.4.1.99999.3.1.2", Usage.TableColumn, Access.ReadCreate, typeof(OctetString), "255a", "TEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_NAME" },
				new object[] { name.Oid, name.Usage, name.Access, name.ValueType, name.DisplayHint, name.Name });
			// TruthValue's enumeration comes from SNMPv2-TC, so ValueName knows its labels.
			MibNode enabled = mib.GetByIid("1.3.6.1.4.1.99999.3.1.3");
			Assert.Equal("false", new Variable(enabled, "2", "7").ValueName);
			// The enum member's name selects the node, and the created variable's id gets a ".0"
			// suffix even for a column.
			Assert.Equal("1.3.6.1.4.1.99999.3.1.3.0", mib.CreateVariable(TestNodeName.TEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_ENABLED).Id);

			MibNode notification = mib.GetByIid("1.3.6.1.4.1.99999.4");
			// Variables holds the names from the OBJECTS clause.
			Assert.Equal(new object[] { Usage.NotificationType, "testState" }, new object[] { notification.Usage, notification.Variables });

			// The SMIv1 module: names imported from TEST-MIB, ACCESS/STATUS mandatory, and a specific trap.
			MibNode count = mib.GetByIid("1.3.6.1.4.1.99999.9.1.0");
			// The SMIv1 ACCESS and STATUS mandatory clauses fill the same properties that
			// MAX-ACCESS and STATUS fill in SMIv2.
			Assert.Equal(new object[] { "TestCount", Access.ReadOnly, Status.Mandatory, "TEST-V1-MIB" }, new object[] { count.Name, count.Access, count.Status, count.Module });
			MibTrap alarm = mib.Traps.GetByTrapName(TestTrap.testAlarm);
			// A TRAP-TYPE gets generic trap 6 (enterprise-specific in SNMPv1), the specific number
			// after "::=", and the enterprise OID resolved from testV1, which is testMIB 9.
			Assert.Equal(new object[] { 6, 3, "1.3.6.1.4.1.99999.9", "testState, testCount" }, new object[] { alarm.GenericTrap, alarm.SpecificTrap, alarm.Enterprise, alarm.Variables });
		}

		/// <summary>
		/// The member name must equal the trap's descriptor, since the lookup is given this enum
		/// value.
		/// </summary>
		enum TestTrap { testAlarm }

		/// <summary>
		/// The member name must equal the generated node name.
		/// </summary>
		enum TestNodeName { TEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_ENABLED }

		/// <summary>
		/// Each case pairs a broken module with a fragment of the error text: a non-numeric arc, an
		/// undefined parent, an import from a module not yet parsed, an undefined syntax type, and
		/// text that ends before END.
		/// </summary>
		[Theory]
		[InlineData("BROKEN DEFINITIONS ::= BEGIN\nx OBJECT IDENTIFIER ::= { iso 3 }\ny OBJECT-TYPE SYNTAX INTEGER\n  ACCESS read-only ::= { x foo }\nEND", "Line 4: foo")]
		[InlineData("BROKEN DEFINITIONS ::= BEGIN\nx OBJECT IDENTIFIER ::= { nowhere 3 }\nEND", "nowhere, which is not defined")]
		[InlineData("BROKEN DEFINITIONS ::= BEGIN\nIMPORTS a FROM UNPARSED-MIB;\nx OBJECT IDENTIFIER ::= { a 3 }\nEND", "parse UNPARSED-MIB first")]
		[InlineData("BROKEN DEFINITIONS ::= BEGIN\nx OBJECT-TYPE SYNTAX Unheard ACCESS read-only STATUS mandatory ::= { iso 3 }\nEND", "the type Unheard, which is not defined")]
		[InlineData("BROKEN DEFINITIONS ::= BEGIN\nx OBJECT IDENTIFIER ::= { iso 3 }\n", "ends inside a module")]
		public void RejectsMalformedModulesAndUnknownNames(string text, string message)
		{
			MibNodes mib = new MibNodes();
			FormatException error = Assert.Throws<FormatException>(() => ParseText(mib, text));
			Assert.Contains(message, error.Message);
			// The first and fifth cases define x before the error, so an empty keyToMib shows that
			// a failed parse adds no nodes.
			Assert.Empty(mib.keyToMib);
		}

		[Fact]
		public void GeneratesNodeNamesAndDefinitions()
		{
			MibNodes mib = ParseTestMib();
			// All three languages are generated from one parsed MibNodes instance.
			string cs = Generate(mib, Language.CSharp), vb = Generate(mib, Language.VisualBasic), cpp = Generate(mib, Language.Cpp);

			// The NodeName enum starts with nodes from SNMPv2-SMI, because that module is parsed
			// first.
			Assert.Contains("\tpublic enum NodeName\n\t{\n\t\tZeroDotZero,\n\t\tOrg,\n", cs);
			Assert.Contains("\t\tTEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_NAME,\n", cs);
			Assert.Contains("mib.Add(new MibNode(Usage.Object, \"1.3.6.1.4.1.99999.1\", \"Celsius\", Access.ReadOnly, Status.Current, \"The temperature, in tenths.\", \"TestTemperature\", typeof(global::Briderix.Snmp.SimpleType.Integer), \"0.1 C\", string.Empty, string.Empty, string.Empty, string.Empty, \"d-1\", \"TEST-MIB\", \"Celsius\", string.Empty));", cs);
			Assert.Contains("mib.Traps[\"testAlarm\"] = new MibTrap(6, 3, \"testAlarm\", \"1.3.6.1.4.1.99999.9\", \"testState, testCount\", \"Alarm.\", \"TEST-V1-MIB\");", cs);
			// Each node in keyToMib must produce exactly one mib.Add line in the C# text.
			Assert.Equal(mib.keyToMib.Count, cs.Split('\n').Count(l => l.StartsWith("\t\t\tmib.Add(new MibNode(")));

			Assert.Contains("\t\t[TEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_NAME]\n", vb);
			// Visual Basic output puts enum members in brackets and uses New, GetType and Global.
			Assert.Contains("mib.Add(New MibNode(Usage.[TableColumn], \"1.3.6.1.4.1.99999.3.1.2\", \"DisplayString\", Access.[ReadCreate], Status.[Current], String.Empty, \"TEST_MIB_TEST_TABLE_TEST_ENTRY_TEST_NAME\", GetType(Global.Briderix.Snmp.SimpleType.OctetString),", vb);
			Assert.Contains("\tpublic enum class NodeName\n", cpp);
			// C++ output uses gcnew and "::", and a table node with no value type gets nullptr.
			Assert.Contains("mib->Add(gcnew MibNode(Usage::Table, \"1.3.6.1.4.1.99999.3\", \"SEQUENCE OF TestEntry\", Access::NotAccessible, Status::Current, System::String::Empty, \"TEST_MIB_TEST_TABLE\", nullptr,", cpp);
		}

		static string Generate(MibNodes mib, Language language)
		{
			MemoryStream output = new MemoryStream();
			mib.GenerateCode(output, language);
			// The generated code is read back as UTF-8.
			return Encoding.UTF8.GetString(output.ToArray());
		}

		[Fact]
		public void ParsesDebianNetSnmpMibs()
		{
			MibNodes mib = new MibNodes();
			// HCNUM-TC is parsed along with the two standard modules because the net-snmp modules
			// import from it.
			Parse(mib, "SNMPv2-SMI", "SNMPv2-TC", "HCNUM-TC");
			string[] debian = { "NET-SNMP-MIB", "NET-SNMP-TC", "UCD-SNMP-MIB", "UCD-DEMO-MIB", "UCD-DISKIO-MIB", "UCD-DLMOD-MIB", "UCD-IPFWACC-MIB", "LM-SENSORS-MIB" };
			// These names are full paths to the host's installed net-snmp MIB files, so Parse
			// opens them as they are.
			Parse(mib, debian.Select(m => "/usr/share/snmp/mibs/" + m + ".txt").ToArray());

			MibNode memTotalReal = mib.GetByIid("1.3.6.1.4.1.2021.4.5.0");
			Assert.Equal(new object[] { "MemTotalReal", "kB", "UCD-SNMP-MIB" }, new object[] { memTotalReal.Name, memTotalReal.Units, memTotalReal.Module });
			MibNode laLoad = mib.GetByIid("1.3.6.1.4.1.2021.10.1.3.1");
			// A laTable column holding load averages is a table column whose values are octet
			// strings.
			Assert.Equal(new object[] { Usage.TableColumn, typeof(OctetString) }, new object[] { laLoad.Usage, laLoad.ValueType });
		}
	}
}
