using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Briderix.Snmp.SimpleType;

namespace Briderix.Snmp
{
	public partial class MibNodes
	{
		/// <summary>
		/// The modules parsed so far, by module name; names imported by later modules are resolved against them.
		/// </summary>
		internal readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();

		/// <summary>
		/// The SMIv1 traps (TRAP-TYPE) parsed so far, by trap name.
		/// </summary>
		public readonly MibTraps Traps = new MibTraps();

		/// <summary>
		/// Adds a definition, replacing one with the same object identifier (generated code registers its nodes through this).
		/// </summary>
		public void Add(MibNode node)
		{
			keyToMib[node.Oid] = node;
		}

		/// <summary>
		/// Reads the SMIv1/SMIv2 modules of a MIB file and adds their nodes, keyed by object identifier. Names
		/// imported from other modules resolve against the modules parsed before, so parse a module's imports first.
		/// </summary>
		/// <exception cref="FormatException">The text is not a MIB module, or a name or type it uses is unknown.</exception>
		public void Parse(Stream input)
		{
			string text = new StreamReader(input).ReadToEnd();
			MibReader reader = new MibReader(text);
			while (reader.Peek() != null)
			{
				Module module = reader.ReadModule();
				Compile(module);
				modules[module.Name] = module;
			}
		}

		/// <summary>
		/// Resolves the module's definitions to object identifiers and adds a MibNode for each.
		/// </summary>
		void Compile(Module module)
		{
			// Names are placed in passes, so a definition may name a parent defined further down.
			List<MibModel.Identifier> pending = new List<MibModel.Identifier>();
			pending.AddRange(module.Identifiers);
			pending.AddRange(module.Groups);
			pending.AddRange(module.Objects);
			pending.AddRange(module.Notifications);
			Dictionary<string, MibModel.Identifier> byOid = new Dictionary<string, MibModel.Identifier>();
			while (pending.Count > 0)
			{
				int count = pending.Count;
				for (int i = 0; i < pending.Count; i++)
				{
					MibModel.Identifier definition = pending[i];
					string oid = definition.Parent == null ? string.Empty : ResolveName(module, definition.Parent, 0);
					if (oid == null)
						continue;
					foreach (int arc in definition.Arcs)
						oid += (oid.Length == 0 ? "" : ".") + arc;
					module.NodeNameDefinitions[definition.Name] = oid;
					byOid[oid] = definition;
					pending.RemoveAt(i--);
				}
				if (pending.Count == count)
					throw new FormatException("Line " + pending[0].Line + ": " + module.Name + " names " + pending[0].Parent + ", which is not defined (" + pending[0].Name + ").");
			}

			// Parents first, so a row finds its table and a column its row.
			List<string> oids = new List<string>(byOid.Keys);
			oids.Sort(new IdComparer());
			Dictionary<string, MibNode> added = new Dictionary<string, MibNode>();
			foreach (string oid in oids)
			{
				MibModel.Identifier definition = byOid[oid];
				MibNode parent = null;
				int dot = oid.LastIndexOf('.');
				if (dot > 0 && !added.TryGetValue(oid.Substring(0, dot), out parent))
					keyToMib.TryGetValue(oid.Substring(0, dot), out parent);
				added[oid] = CreateNode(module, definition, oid, parent);
			}

			foreach (MibModel.TrapDefinition trap in module.Traps)
			{
				string enterprise = ResolveName(module, trap.Enterprise, 0);
				if (enterprise == null)
					throw new FormatException("Line " + trap.Line + ": " + module.Name + " names " + trap.Enterprise + ", which is not defined (" + trap.Name + ").");
				// RFC 1215: the traps of the snmp group are the generic traps, numbered by their value.
				if (enterprise == "1.3.6.1.2.1.11")
					Traps[trap.Name] = new MibTrap(trap.Number, 0, trap.Name, enterprise, trap.Variables, trap.Description, module.Name);
				else
					Traps[trap.Name] = new MibTrap(6, trap.Number, trap.Name, enterprise, trap.Variables, trap.Description, module.Name);
			}
			foreach (MibNode node in added.Values)
				Add(node);
		}

		MibNode CreateNode(Module module, MibModel.Identifier definition, string oid, MibNode parent)
		{
			Status status = ParseStatus(definition.Status);
			MibModel.ObjectDefinition obj = definition as MibModel.ObjectDefinition;
			if (obj == null)
			{
				MibModel.NotificationDefinition notification = definition as MibModel.NotificationDefinition;
				if (notification != null)
					return new MibNode(Usage.NotificationType, oid, string.Empty, Access.NotAccessible, status, definition.Description, PascalName(definition.Name), null, string.Empty, notification.Reference, string.Empty, string.Empty, string.Empty, string.Empty, module.Name, string.Empty, notification.Objects);
				return new MibNode(Usage.Object, oid, string.Empty, Access.NotAccessible, status, definition.Description, PascalName(definition.Name), null, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, module.Name, string.Empty, string.Empty);
			}

			// Tables, rows and columns are named by their path from the table's parent, e.g.
			// IP_IP_ADDR_TABLE_IP_ADDR_ENTRY_IP_AD_ENT_ADDR; other nodes by their descriptor, e.g. SysDescr.
			Usage usage;
			string name;
			if (obj.Syntax.StartsWith("SEQUENCE OF"))
			{
				usage = Usage.Table;
				name = SnakeName(obj.Parent) + "_" + SnakeName(obj.Name);
			}
			else if (parent != null && parent.Usage == Usage.Table)
			{
				usage = Usage.TableRow;
				name = parent.Name + "_" + SnakeName(obj.Name);
			}
			else if (parent != null && parent.Usage == Usage.TableRow)
			{
				usage = Usage.TableColumn;
				name = parent.Name + "_" + SnakeName(obj.Name);
			}
			else
			{
				usage = Usage.Object;
				name = PascalName(obj.Name);
			}

			string displayHint = null, enumeration = null;
			Type valueType = ResolveType(module, obj.Syntax, ref displayHint, ref enumeration, obj.Line, 0);
			string syntax = obj.Syntax.IndexOf('{') == -1 && enumeration != null ? enumeration : obj.Syntax;
			string typeName = obj.Syntax;
			int end = typeName.IndexOfAny(new char[] { '(', '{' });
			if (end > 0)
				typeName = typeName.Substring(0, end).Trim();
			return new MibNode(usage, oid, syntax, ParseAccess(obj.Access), status, obj.Description, name, valueType, obj.Units, obj.Reference, obj.Index, obj.Augments, obj.DefVal, displayHint ?? string.Empty, module.Name, typeName, string.Empty);
		}

		/// <summary>
		/// The object identifier of a name as seen from a module: its own definitions, then its imports, then the
		/// ASN.1 roots; null when the module does not (yet) define it.
		/// </summary>
		string ResolveName(Module module, string name, int depth)
		{
			string oid;
			if (module.NodeNameDefinitions.TryGetValue(name, out oid))
				return oid;
			string from;
			if (module.ImportedModuleNames.TryGetValue(name, out from) && depth < 8)
			{
				oid = ResolveName(Imported(module, name, from), name, depth + 1);
				if (oid == null)
					throw new FormatException(module.Name + " imports " + name + " from " + from + ", which does not define it.");
				return oid;
			}
			switch (name)
			{
				case "ccitt":
					return "0";
				case "iso":
					return "1";
				case "joint-iso-ccitt":
					return "2";
			}
			return null;
		}

		/// <summary>
		/// The SimpleType class of a syntax, following textual conventions and type assignments down to an ASN.1
		/// type; collects the first DISPLAY-HINT and the first enumeration ("INTEGER { up(1), down(2) }") on the way.
		/// </summary>
		Type ResolveType(Module module, string syntax, ref string displayHint, ref string enumeration, int line, int depth)
		{
			if (syntax.StartsWith("[APPLICATION "))
			{
				switch (syntax.Substring(13, syntax.IndexOf(']') - 13).Trim())
				{
					case "0":
						return typeof(IpAddress);
					case "1":
						return typeof(Counter);
					case "2":
						return typeof(Gauge);
					case "3":
						return typeof(TimeTicks);
					case "4":
						return typeof(Opaque);
					case "5":
						return typeof(Nsap);
					case "6":
						return typeof(Counter64);
					case "7":
						return typeof(UInteger);
				}
				throw new FormatException("Line " + line + ": unknown application type " + syntax + ".");
			}
			string head = syntax.Split(' ', '(', '{')[0];
			if ((head == "INTEGER" || head == "BITS") && syntax.IndexOf('{') != -1 && enumeration == null)
				enumeration = syntax;
			switch (head)
			{
				case "INTEGER":
					return typeof(Integer);
				case "OCTET":
				case "BITS":
					return typeof(OctetString);
				case "OBJECT":
					return typeof(Id);
				case "NULL":
					return typeof(Empty);
				case "SEQUENCE":
				case "CHOICE":
					return null;
			}
			if (depth < 16)
				for (Module m = module; ; )
				{
					TextualConvention convention;
					if (m.TextualConventions.TryGetValue(head, out convention))
					{
						if (displayHint == null)
							displayHint = convention.DisplayHint;
						return ResolveType(m, convention.Syntax, ref displayHint, ref enumeration, line, depth + 1);
					}
					string from;
					if (!m.ImportedModuleNames.TryGetValue(head, out from))
						break;
					m = Imported(m, head, from);
				}
			throw new FormatException("Line " + line + ": " + module.Name + " uses the type " + head + ", which is not defined.");
		}

		/// <summary>
		/// The parsed module from which a module imports a name.
		/// </summary>
		Module Imported(Module module, string name, string from)
		{
			Module imported;
			if (!modules.TryGetValue(from, out imported))
				throw new FormatException(module.Name + " imports " + name + " from " + from + ", which has not been parsed; parse " + from + " first.");
			return imported;
		}

		static Access ParseAccess(string access)
		{
			switch (access)
			{
				case "read-only":
					return Access.ReadOnly;
				case "read-write":
					return Access.ReadWrite;
				case "read-create":
					return Access.ReadCreate;
				case "write-only":
					return Access.WriteOnly;
				case "accessible-for-notify":
					return Access.AccessibleForNotify;
			}
			return Access.NotAccessible;
		}

		static Status ParseStatus(string status)
		{
			switch (status)
			{
				case "mandatory":
					return Status.Mandatory;
				case "optional":
					return Status.Optional;
				case "deprecated":
					return Status.Deprecated;
				case "obsolete":
					return Status.Obsolete;
			}
			return Status.Current;
		}

		/// <summary>
		/// sysDescr gives SysDescr, mib-2 gives Mib_2.
		/// </summary>
		static string PascalName(string descriptor)
		{
			return char.ToUpperInvariant(descriptor[0]) + descriptor.Substring(1).Replace('-', '_');
		}

		/// <summary>
		/// ipAdEntAddr gives IP_AD_ENT_ADDR, ifHCInOctets gives IF_HC_IN_OCTETS.
		/// </summary>
		static string SnakeName(string descriptor)
		{
			StringBuilder name = new StringBuilder();
			for (int i = 0; i < descriptor.Length; i++)
			{
				char c = descriptor[i];
				if (c == '-')
				{
					name.Append('_');
					continue;
				}
				if (i > 0 && char.IsUpper(c) && (char.IsLower(descriptor[i - 1]) || char.IsDigit(descriptor[i - 1]) || (char.IsUpper(descriptor[i - 1]) && i + 1 < descriptor.Length && char.IsLower(descriptor[i + 1]))))
					name.Append('_');
				name.Append(char.ToUpperInvariant(c));
			}
			return name.ToString();
		}
	}
}
