using System;
using System.Collections;
namespace Briderix.Snmp
{
  /// <summary>
  /// Encodes/decodes a sequence of id-value pairs to Variable objects.
  /// </summary>
  [Serializable()]
  public class VariableCollection : Sequence, ICollection, System.Collections.IEnumerable
  {
    /// <summary>
    /// Convert an array of byte into a SNMP value tuple.
    /// </summary>
    internal VariableCollection(byte[] encoded, ref int pos, MibNodes mibNodes)
      : base(encoded, ref pos, mibNodes) //code[pos] == (byte)0x30
    {
    }
    /// <summary>
    /// Initializes a new instance of the VariableCollection class.
    /// </summary>
    public VariableCollection() : base() { }

    /// <summary>
    /// Adds a variable to this collection.
    /// </summary>
    public void Add(Variable variable)
    {
      this.AddValue(variable);
    }

    /// <summary>
    /// Removes all variable tuples from this object.
    /// </summary>
    public void Clear()
    {
      Values.Clear();
    }

    internal override TaggedType DeepCopy()
    {
      VariableCollection instance = new VariableCollection();

      // The cast in `foreach` throws if a non-Variable was stored through the base `AddValue`.
      foreach (Variable v in this)
        instance.Add(v.DeepCopy() as Variable);

      return instance;
    }

    #region "ICollection Members"

    public virtual int Count
    {
      get { return Values.Count; }
    }

    public virtual IEnumerator GetEnumerator()
    {
      return Values.GetEnumerator();
    }

    #endregion

    /// <summary>
    /// Inserts an element into the VariableCollection at the specified index.
    /// </summary>
    public virtual void Insert(int index, Variable variable)
    {
      Values.Insert(index, variable);
    }

    /// <summary>
    /// Gets or sets the variable at the specified index.
    /// </summary>
    public virtual Variable this[int index]
    {
      get
      {
        return (Variable)Values[index];
      }
      set
      {
        Values[index] = value;
      }
    }

    /// <summary>
    /// Remove the specified variable.
    /// </summary>
    public void Remove(Variable variable)
    {
      Values.Remove(variable);
    }

    /// <summary>
    /// Copies the elements of the VariableCollection to an System.Array, starting at a particular System.Array index.
    /// </summary>
    public void CopyTo(Array array, int arrayIndex)
    {
      Values.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Gets an object that can be used to synchronize access to the VariableCollection.
    /// </summary>
    public object SyncRoot
    {
      get
      {
        return Values.SyncRoot;
      }
    }

    /// <summary>
    /// Gets a value indicating whether access to the VariableCollection is synchronized (thread safe).
    /// </summary>
    public bool IsSynchronized
    {
      get
      {
        return Values.IsSynchronized;
      }
    }

    /// <summary>
    /// Returns a list of variables with the definition matching the name indicated.
    /// </summary>
    public Variable[] GetByNodeName(System.Enum nodeName)
    {
      string name = nodeName.ToString();
      System.Collections.Generic.List<Variable> variables = new System.Collections.Generic.List<Variable>();
      foreach (Variable v in Values)
        if (v.Definition != null)
          if (v.Definition.Name == name)
            variables.Add(v);
      return variables.ToArray();
    }

    /// <summary>
    /// Returns a list of variables with the definition matching the name indicated.
    /// </summary>
    public Variable[] GetByName(string name)
    {
      System.Collections.Generic.List<Variable> variables = new System.Collections.Generic.List<Variable>();
      foreach (Variable v in Values)
        if (v.Definition != null)
          if (v.Definition.Name == name)
            variables.Add(v);
      return variables.ToArray();
    }

    /// <summary>
    /// Returns a list of variables with the definition matching the oid indicated.
    /// </summary>
    public Variable[] GetByOid(string oid)
    {
      // This is an ordinal prefix match, so every id that begins with the given text is returned,
      // including its child ids.
      System.Collections.Generic.List<Variable> variables = new System.Collections.Generic.List<Variable>();
      foreach (Variable v in Values)
        if (v.Id.StartsWith(oid, StringComparison.Ordinal))
          variables.Add(v);
      return variables.ToArray();
    }

    /// <summary>
    /// Returns a list of variables matching the Instance Id (iid) indicated.
    /// </summary>
    public Variable[] GetByIid(string iid)
    {
      System.Collections.Generic.List<Variable> variables = new System.Collections.Generic.List<Variable>();
      // This is an exact match on the full id including its instance suffix, unlike GetByOid.
      foreach (Variable v in Values)
        if (v.Id == iid)
          variables.Add(v);
      return variables.ToArray();
    }

    /// <summary>
    /// Returns a list of variables with the definition object matching the node specified.
    /// </summary>
    public Variable[] GetByMibNode(MibNode node)
    {
      System.Collections.Generic.List<Variable> variables = new System.Collections.Generic.List<Variable>();
      // Nodes are matched by reference, so an equal but different MibNode object does not match.
      foreach (Variable v in Values)
        if (object.ReferenceEquals(v.Definition, node))
          variables.Add(v);
      return variables.ToArray();
    }
  }
}
