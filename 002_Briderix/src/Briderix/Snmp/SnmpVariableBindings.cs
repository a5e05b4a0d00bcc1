using System;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using System.Collections.Generic;
using System.Collections;

using System.Windows.Forms;

namespace Briderix.Snmp
{
	/// <summary>
	/// This is an internal class used to ensure that the ID's are properly sorted in Object ID sort order rather than an asciibetical order.
	/// </summary>
	[Serializable]
	class IdComparer : IComparer<String>
	{
		/// <summary>
		/// Compares arc by arc as numbers, so "1.10" sorts after "1.9"; a non-numeric arc throws,
		/// and a shorter prefix sorts first.
		/// </summary>
		public int Compare(string x, string y)
		{
			string[] idStr, idStrTemp;

			idStr = x.ToString().Split(new char[] { '.'});
            idStrTemp = y.ToString().Split(new char[] {'.'});

			int i = 0;
			while ((i < idStr.Length) && (i < idStrTemp.Length))
			{
				// Equal strings are skipped without parsing, so "01" and "1" parse as equal but
				// are not reported as a tie and count as greater.
				if (idStr[i] != idStrTemp[i])
				{
					if (Convert.ToUInt32(idStr[i]) < Convert.ToUInt32(idStrTemp[i]))
					{
						return -1;
					}
					else
					{
						return 1;
					}
				}

				i++;
			}

            if (idStr.Length < idStrTemp.Length)
				return -1;

            if (idStr.Length > idStrTemp.Length)
                return 1;

			return 0;
		}
	}

	/// <summary>
	/// This is a collection class used to hold variables for a <see cref="Briderix.Snmp.Message"/>.
	/// </summary>
	[Serializable]
	public class VariableList :SortedList<string,Variable>
	{
		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.VariableList"/> class sorted in Object ID order.
		/// </summary>
		public VariableList() :
			base(new IdComparer())
		{
			SyncRoot = new object();
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.VariableList"/> class using an <see cref="IDictionary"/> interface.
		/// </summary>
		/// <param name="dictionary"></param>
		
		public VariableList(IDictionary<string,Variable> dictionary) :
			base(dictionary, new IdComparer())
		{
			SyncRoot = new object();
		}

		/// <summary>
		/// The object used for locking operations on this instance.
		/// </summary>

		public Object SyncRoot { get; private set; }

		/// <summary>
		/// Adds an instance of the <see cref="Briderix.Snmp.Variable"/> to the <see cref="Briderix.Snmp.VariableList"/>
		/// using the variable's <see cref="Briderix.Snmp.Variable.Id"/> as the key.
		/// </summary>
		/// <param name="variable"></param>
		public void Add(Variable variable)
		{
			lock (SyncRoot)
			{
				// Goes through the list's own comparer, so an ID equal to one already present
				// throws.
				base.Add(variable.Id, variable);
			}
		}

		/// <summary>
		/// Gets the variable that follows the specified ID in this list.
		/// </summary>
		/// <param name="id">Object ID that defines the variable currently in the variable list.</param>
		/// <returns></returns>
		public Variable GetNext(string id)
		{
			// Binary search for the first variable whose ID sorts strictly after id; returns null
			// when none does or the list is empty.
			lock (SyncRoot)
			{
                int iterator1 = 0;
                int iterator2 = Count - 1;

				if (iterator2 == -1)
					return null;

				while (iterator2 > iterator1)
				{
					// When the middle key matches exactly, the next entry is returned at once.
					int iterator3 = (iterator1 + (iterator2)) / 2;
					string oid = Keys[iterator3];
                    int oidComparison = Comparer.Compare(oid, id);

					if (oidComparison == 0)
					{
						iterator3++;

						if (iterator3 >= Count)
							return null;		// We are already at the end and do not want to loop the results.
						else
                            return Values[iterator3];
					}
					else if (oidComparison == -1)
					{
						iterator1 = iterator3 + 1;
					}
					else if (oidComparison == 1)
					{
						iterator2 = iterator3 - 1;
					}
				}

				// The search has narrowed to one index, which may still be at or before id, so one
				// step forward may be needed.
				string oid2 = Keys[iterator1];

                if (Comparer.Compare(oid2, id) <= 0)
                {
                    iterator1++;

                    if (iterator1 >= Count)
                        return null; // We are already at the end and do not want to loop the results.
                }

				return Values[iterator1];
			}
		}

		/// <summary>
		/// Populates a <see cref="System.Windows.Forms.TreeView"/> from this <see cref="Briderix.Snmp.VariableList"/>.
		/// </summary>
		/// <param name="treeView">The <see cref="System.Windows.Forms.TreeView"/> to populate with the <see cref="Briderix.Snmp.VariableList"/>.</param>
		/// <param name="rootOid">The ID to use as the root ID for the graphical display.</param>
		/// <param name="mibNodes">The available MIB definitions to use for displaying the graphical representation.</param>
		public void Populate(TreeView treeView, string rootOid, MibNodes mibNodes)
		{
			// Clears the tree and rebuilds it under a root node for rootOid, adding missing parent
			// nodes for each variable.
			lock (SyncRoot)
			{
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				treeView.BeginUpdate();
				treeView.Nodes.Clear();

				Dictionary<string, TreeNode> idTreeNodes = new Dictionary<string, TreeNode>();

				string nodeText = "";

				if (mibNodes.keyToMib.ContainsKey(rootOid))
				{
					MibNode node = (MibNode)mibNodes.keyToMib[rootOid];
					nodeText = rootOid + " (" + node.Name + ")";
				}	
				else
				{
					nodeText = rootOid;
				}

				TreeNode treeNode = new TreeNode(nodeText, 2, 3);
				treeNode.Name = nodeText;
				// With a single variable only the root node is made, tagged with that variable.
				if (Values.Count ==1)
                {       // If there is only one Variable, set the tree root node's Tag to the single Variable
					treeNode.Tag = Values[0];
                }
				idTreeNodes.Add(rootOid, treeNode);
				treeView.Nodes.Add(treeNode);

                if (Values.Count > 1) // Allow for the case where only one variable exists
                    {
                        foreach (Variable vbRow in Values)
                    {
                        if (vbRow.Definition != null)
						{
                            nodeText = vbRow.GetName();
						}
                        else
						{
                            nodeText = vbRow.Id;
						}

					treeNode = new TreeNode(nodeText, 0, 1);
					treeNode.Name = nodeText;
                        treeNode.Tag = vbRow;

                        string idStr = vbRow.Id;
                        string idStrLast = ""; ;

                        // Scalars ending in ".0" hang under their object's parent; other IDs and
                        // table columns hang under their definition's OID or the ID minus its last
                        // arc.
                        if (!vbRow.Id.EndsWith(".0") || (vbRow.Definition != null && vbRow.Definition.Usage == Usage.TableColumn))
                        {
                            if (vbRow.Definition != null)
                            {
                                idStrLast = vbRow.Definition.Oid;
                            }
                            else
                            {
                                idStrLast = idStr.Substring(0, idStr.LastIndexOf("."));
                            }
                        }
                        else
                        {
                            idStr = idStr.Substring(0, idStr.Length - 2);
                            idStrLast = idStr.Substring(0, idStr.LastIndexOf("."));
                        }

                        // Missing ancestors are created from the leaf upward until a known node or
                        // a single-arc ID is reached.
                        while (!idTreeNodes.ContainsKey(idStrLast))
                        {
							if (mibNodes.keyToMib.ContainsKey(idStrLast))
							{
								MibNode node = (MibNode)mibNodes.keyToMib[idStrLast];
								nodeText = idStrLast + " (" + node.Name + ")";
							}
							else
							{
								nodeText = idStrLast;
							}

							TreeNode treeNode2 = new TreeNode(nodeText, 2, 3);
							treeNode2.Name = nodeText;
                            idTreeNodes.Add(idStrLast, treeNode2);
                            treeNode2.Nodes.Add(treeNode);
                            treeNode = treeNode2;

                            // A single-arc ID without a node breaks out here, and the chain then
                            // hangs under the root node.
                            if (!idStrLast.Contains("."))
                            {
                                break;
                            }

                            idStrLast = idStrLast.Substring(0, idStrLast.LastIndexOf("."));
                        }

                        // The top of the new chain attaches to the nearest existing ancestor.
                        TreeNode parentTreeNode = (TreeNode)idTreeNodes[idStrLast];
                        if (parentTreeNode == treeNode)
                        {
                            parentTreeNode = idTreeNodes[rootOid];
                        }
                        parentTreeNode.Nodes.Add(treeNode);
                    }
                    }

                // EndUpdate is skipped if anything above throws, and the wait cursor is never
                // reset here.
                treeView.EndUpdate();
            }
        }

	}

}
