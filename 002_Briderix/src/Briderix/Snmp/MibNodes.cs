using System;
using System.Collections.Generic;

namespace Briderix.Snmp
{
	/// <summary>
	/// The MIB definitions known to an entity, keyed by object identifier (without instance).
	/// </summary>
	[Serializable]
	public partial class MibNodes
	{
		internal readonly Dictionary<string, MibNode> keyToMib = new Dictionary<string, MibNode>();

		/// <summary>
		/// Returns the definition of an instance id, e.g. "1.3.6.1.2.1.1.5.0" gives sysName: instance arcs are
		/// dropped from the end until a definition matches.
		/// </summary>
		/// <exception cref="KeyNotFoundException">No definition matches any prefix of iid.</exception>
		public MibNode GetByIid(string iid)
		{
			string oid = iid;
			MibNode node;
			while (!keyToMib.TryGetValue(oid, out node))
			{
				int last = oid.LastIndexOf('.');
				if (last == -1)
					throw new KeyNotFoundException("No MIB definition matches " + iid + ".");
				oid = oid.Substring(0, last);
			}
			return node;
		}

		/// <summary>
		/// Creates a Variable for the node whose name is the enum member's name (as VariableCollection.GetByNodeName matches).
		/// </summary>
		/// <exception cref="KeyNotFoundException">No node has that name.</exception>
		public Variable CreateVariable(Enum nodeName)
		{
			string name = nodeName.ToString();
			foreach (MibNode node in keyToMib.Values)
				if (node.Name == name)
					return new Variable(node);
			throw new KeyNotFoundException("No MIB definition is named " + name + ".");
		}
	}
}
