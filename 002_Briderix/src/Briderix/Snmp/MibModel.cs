using System;
using System.Collections.Generic;

namespace Briderix.Snmp
{
	/// <summary>
	/// The definitions of a MIB module as read by MibNodes.Parse, before their names are resolved to object identifiers.
	/// </summary>
	internal static class MibModel
	{
		/// <summary>
		/// An OBJECT IDENTIFIER value assignment (also MODULE-IDENTITY and OBJECT-IDENTITY): a name placed under a parent.
		/// </summary>
		[Serializable]
		internal class Identifier
		{
			public string Name;

			/// <summary>
			/// The name the value starts from ("ip" in { ip 20 }), or null when the value is all numbers.
			/// </summary>
			public string Parent;

			public List<int> Arcs = new List<int>();

			public string Description = string.Empty;

			public string Status = string.Empty;

			public int Line;
		}

		/// <summary>
		/// An OBJECT-TYPE.
		/// </summary>
		[Serializable]
		internal class ObjectDefinition : Identifier
		{
			public string Syntax = string.Empty;

			public string Access = string.Empty;

			public string Units = string.Empty;

			public string Reference = string.Empty;

			public string Index = string.Empty;

			public string Augments = string.Empty;

			public string DefVal = string.Empty;
		}

		/// <summary>
		/// An OBJECT-GROUP, NOTIFICATION-GROUP, MODULE-COMPLIANCE or AGENT-CAPABILITIES.
		/// </summary>
		[Serializable]
		internal class GroupDefinition : Identifier
		{
		}

		/// <summary>
		/// A NOTIFICATION-TYPE (SMIv2).
		/// </summary>
		[Serializable]
		internal class NotificationDefinition : Identifier
		{
			public string Objects = string.Empty;

			public string Reference = string.Empty;
		}

		/// <summary>
		/// A TRAP-TYPE (SMIv1): a number under an enterprise.
		/// </summary>
		[Serializable]
		internal class TrapDefinition
		{
			public string Name;

			public string Enterprise;

			public string Variables = string.Empty;

			public string Description = string.Empty;

			public int Number;

			public int Line;
		}
	}
}
