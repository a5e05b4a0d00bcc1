using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// The definition of one MIB node (object, table, row, column or notification) as compiled from a MIB module.
	/// </summary>
	[Serializable]
	public class MibNode : MibDefinition
	{
		/// <summary>
		/// Initializes a new instance of the MibNode class with every clause of its definition.
		/// </summary>
		public MibNode(Usage usage, string oid, string syntax, Access access, Status status, string description, string name, Type valueType, string units, string reference, string index, string augments, string defVal, string displayHint, string module, string typeName, string variables)
			: base(description, name, module)
		{
			Usage = usage;
			Oid = oid;
			Syntax = syntax;
			Access = access;
			Status = status;
			ValueType = valueType;
			Units = units;
			Reference = reference;
			Index = index;
			Augments = augments;
			DefVal = defVal;
			DisplayHint = displayHint;
			TypeName = typeName;
			Variables = variables;
		}

		/// <summary>
		/// The kind of node.
		/// </summary>
		public readonly Usage Usage;

		/// <summary>
		/// The object identifier, without instance.
		/// </summary>
		public readonly string Oid;

		/// <summary>
		/// The SYNTAX clause, e.g. "INTEGER { up(1), down(2) }".
		/// </summary>
		public readonly string Syntax;

		public readonly Access Access;

		public readonly Status Status;

		/// <summary>
		/// The SimpleType class that holds values of this node.
		/// </summary>
		public readonly Type ValueType;

		public readonly string Units;

		public readonly string Reference;

		public readonly string Index;

		public readonly string Augments;

		public readonly string DefVal;

		/// <summary>
		/// The DISPLAY-HINT of the node's textual convention, handed to the value's ToString(string).
		/// </summary>
		public readonly string DisplayHint;

		/// <summary>
		/// The name of the node's type, e.g. "TimeTicks".
		/// </summary>
		public readonly string TypeName;

		/// <summary>
		/// The OBJECTS (VARIABLES) of a notification.
		/// </summary>
		public readonly string Variables;
	}
}
