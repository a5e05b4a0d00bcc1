using System;
using System.Collections;
using System.Reflection;
using System.Xml.Serialization;
using Briderix.Snmp.SimpleType;
namespace Briderix.Snmp
{
  /// <summary>
  /// Encapsulates a Sequence-encoded pair of Id and an Encodable type.
  /// </summary>
  [Serializable()]
  public class Variable : Sequence
  {
    [XmlIgnore()]
    public MibNode Definition;

    /// <summary>
    /// Two null slots are added so that index 0 (id) and index 1 (value) can be assigned directly.
    /// </summary>
    private Variable()
    {
      Values = new ArrayList();
      Values.Add(null);
      Values.Add(null);
    }

    /// <summary>
    /// Initializes a new instance of the Variable class from its encoded byte array form.
    /// </summary>
    internal Variable(byte[] encoded, ref int pos, MibNodes nodes)
      : base(encoded, ref pos, nodes)
    {
      if (nodes != null)
      {
        bool found = nodes.keyToMib.TryGetValue(this.Id, out Definition);
        string readjustedId = String.Empty;
        if (!found)
          if (this.Id.Contains("."))
          {
            readjustedId = this.Id.Substring(0, this.Id.LastIndexOf("."));
            found = nodes.keyToMib.TryGetValue(readjustedId, out Definition);
          }
        while (!found)
        {
          if (!readjustedId.Contains("."))
            break;
          readjustedId = readjustedId.Substring(0, readjustedId.LastIndexOf("."));
          found = nodes.keyToMib.TryGetValue(readjustedId, out Definition);
          if (found && readjustedId.Contains("."))
          {
            MibNode parent = null;
            nodes.keyToMib.TryGetValue(readjustedId.Substring(0, readjustedId.LastIndexOf(".")), out parent);
            // When the definition is cleared here, `found` stays true, so the loop ends with no
            // definition.
            if (parent == null || !parent.Name.EndsWith("entry", StringComparison.OrdinalIgnoreCase))
              Definition = null;
          }
        }
      }
    }

    /// <summary>
    /// Initializes a new instance of the Variable class using the specified id and value parameters.
    /// </summary>
    /// <param name="id">the id for this value</param>
    /// <param name="value">any snmp encodable value</param>
    public Variable(string id, SimpleTaggedType value)
    {
      this.AddValue(new Briderix.Snmp.SimpleType.Id(id));
      this.AddValue(value);
    }

    /// <summary>
    /// Initializes a new instance of Variable with empty encoded value.
    /// </summary>
    /// <param name="id">The oid.</param>
    public Variable(string id)
      : this(id, new Empty())
    {
    }

    /// <summary>
    /// Initializes a new instance of the Variable class.
    /// </summary>
    /// <param name="definition">The MibNode object defining the oid and a syntax specifier</param>
    public Variable(MibNode definition)
      : this(definition, null, "0")
    {
    }

    /// <summary>
    /// Initializes a new instance of the Variable class.
    /// </summary>
    /// <param name="definition">The MibNode object defining the oid and a syntax specifier</param>
    /// <param name="value">The value object.</param>
    public Variable(MibNode definition, string value)
      : this(definition, value, "0")
    {
      // This check runs after the chained constructor has already built the id and value.
      if (definition.Usage != Usage.Object)
        throw new ArgumentException("definition.Usage is not Usage.Object. Use Variable(MibNode) or Variable(MibNode, string, string) instead.");
    }

    /// <summary>
    /// Initializes a new instance of the Variable class.
    /// </summary>
    /// <param name="definition">The MibNode object defining the oid and syntax.</param>
    /// <param name="value">An initial value to assign to this variable.</param>
    /// <param name="indexer">An identifier extension to append to the oid.</param>
    public Variable(MibNode definition, string value, string indexer)
    {
      this.Definition = definition;
      // An instance suffix is added only for scalar objects and table columns. A missing leading
      // dot is supplied, so oid 1.3.6 with "0" gives 1.3.6.0.
      if (indexer == null || (definition.Usage != Usage.Object && definition.Usage != Usage.TableColumn))
        indexer = String.Empty;
      if (indexer.Length > 0 && !indexer.StartsWith("."))
        indexer = "." + indexer;

      this.AddValue(new Id(definition.Oid + indexer));

      // A null value, or a definition of type Empty, gives an Empty value regardless of the text
      // passed.
      if ((value == null) || (definition.ValueType == typeof(Empty)))
      {
        this.AddValue(new Empty());
        return;
      }
      else if (definition.ValueType == typeof(Integer))
      {
        this.AddValue(new Integer(value));
        return;
      }
      else if (definition.ValueType == typeof(OctetString))
      {
        this.AddValue(new OctetString(value));
        return;
      }
      else if (definition.ValueType == typeof(Id))
      {
        this.AddValue(new Id(value));
        return;
      }
      else if (definition.ValueType == typeof(Counter))
      {
        this.AddValue(new Counter(value));
        return;
      }
      else if (definition.ValueType == typeof(Gauge))
      {
        this.AddValue(new Gauge(value));
        return;
      }
      else if (definition.ValueType == typeof(TimeTicks))
      {
        this.AddValue(new TimeTicks(value));
        return;
      }
      else if (definition.ValueType == typeof(Nsap))
      {
        this.AddValue(new Nsap(value));
        return;
      }
      else if (definition.ValueType == typeof(Counter64))
      {
        this.AddValue(new Counter64(value));
        return;
      }
      else if (definition.ValueType == typeof(UInteger))
      {
        this.AddValue(new UInteger(value));
        return;
      }
      else if (definition.ValueType == typeof(IpAddress))
      {
        this.AddValue(new IpAddress(value));
        return;
      }
      else if (definition.ValueType == typeof(Opaque))
      {
        this.AddValue(new Opaque(value));
        return;
      }
      else throw new ArgumentException("MibNode object does not have a valid ValueType property value, required to interpret the 'value' argument.", "definition");
    }

    /// <summary>
    /// Gets or sets the value encapsulated in this instance.
    /// </summary>
    public virtual SimpleTaggedType Value
    {
      get
      {
        // A decoding error is raised on read instead of returning a partially decoded value.
        if (DecodingException != null)
          throw DecodingException;
        else
          return (SimpleTaggedType)this.Values[1];
      }
      set
      {
        this.Values[1] = value;
      }
    }

    /// <summary>
    /// Gets the value of this instance as a string.
    /// </summary>
    /// <returns>The value as a string.</returns>
    public string FormatValue()
    {
      if (DecodingException != null)
        throw DecodingException;

      // if this.Definition is null then return Value.ToString()
      if (Definition != null && !String.IsNullOrEmpty(Definition.DisplayHint))
      {
        Type t = Values[1].GetType();
        // A `ToString(string)` overload on the value type, if it has one, receives the display
        // hint. Otherwise the plain `ToString` is used.
        MethodInfo mi = t.GetMethod("ToString", new Type[] { typeof(string) });
        if (mi != null)
          return mi.Invoke(Values[1], new object[] { this.Definition.DisplayHint }) as string;
      }
      return Value.ToString();
    }

    /// <summary>
    /// Gets or sets the oid of this instance.
    /// </summary>
    public string Id
    {
      get
      {
        return this.Values[0].ToString();
      }
      set
      {
        this.Values[0] = new Briderix.Snmp.SimpleType.Id(value);
      }
    }

    /// <summary>
    /// Gets the oid of this instance, followed by the name of its mib definition when one is available.
    /// </summary>
    public string GetName()
    {
      if (this.Definition == null)
        return this.Id;
      return this.Id + " (" + this.Definition.Name + ")";
    }

    internal override TaggedType DeepCopy()
    {
      Variable instance = new Variable(this.Id, this.Value.DeepCopy() as SimpleTaggedType);
      instance.Definition = this.Definition;
      return instance;
    }

    /// <summary>
    /// For an object of Integer type only and when a valid mib definition exists, text enumeration is extracted
    /// otherwise string.Empty, always is returned.
    /// </summary>
    [XmlIgnore()]
    public string ValueName
    {
      get
      {
        if (this.Definition != null)
        {
          if (((object)this.Value) is Briderix.Snmp.SimpleType.Integer)
          {
            int length = this.Definition.Syntax.Length;
            for (int index = 0; index < length; ++index)
            {
              // The syntax is read as a list of enumerations, for example "INTEGER { up(1),
              // down(2) }". A value of 2 gives the name "down".
              int i1 = this.Definition.Syntax.IndexOf('{');
              int i2 = this.Definition.Syntax.LastIndexOf('}');
              if (i1 != -1 && i2 != -1)
              {
                string s = this.Definition.Syntax.Substring(i1 + 1, i2 - i1 - 1), valueAsStr;
                string[] nameValueArray = s.Split(',');
                for (int j = 0; j < nameValueArray.GetLength(0); ++j)
                {
                  i1 = nameValueArray[j].IndexOf('(');
                  i2 = nameValueArray[j].IndexOf(')', i1);
                  if (i1 != -1 && i2 != -1)
                  {
                    valueAsStr = nameValueArray[j].Substring(i1 + 1, i2 - i1 - 1);
                    if (Convert.ToInt32(valueAsStr) == ((Integer)this.Value).Value)
                      return nameValueArray[j].Substring(0, i1).Trim();
                  }
                }
              }
            }
          }
        }
        // An empty string is returned when there is no definition, the value is not an Integer, or
        // no enumeration matches.
        return String.Empty;
      }
      set
      {
        if (this.Definition == null) throw new Exception("This object lacks a definition.");
        int length = this.Definition.Syntax.Length;

        if (length == 0) throw new Exception("This definition does not have an INTEGER Syntax.");

        // The setter requires "INTEGER" in the syntax and an exact, case-sensitive name match. It
        // stores the matching number as a new Integer.
        int pos = this.Definition.Syntax.IndexOf("INTEGER", StringComparison.OrdinalIgnoreCase);
        const int absentValue = -1;

        if (pos == absentValue) throw new Exception("This definition does not have an INTEGER Syntax.");

        int i1 = this.Definition.Syntax.IndexOf('{');
        int i2 = this.Definition.Syntax.LastIndexOf('}');

        if (i1 != -1 && i2 != -1)
        {
          string s = this.Definition.Syntax.Substring(i1 + 1, i2 - i1 - 1), name, valueAsStr;
          string[] nameValueArray = s.Split(',');
          for (int j = 0; j < nameValueArray.GetLength(0); ++j)
          {
            i1 = nameValueArray[j].IndexOf('(');
            name = nameValueArray[j].Substring(0, i1).Trim();
            if (value != name)
              continue;

            i2 = nameValueArray[j].IndexOf(')', i1);

            if (i1 != -1 && i2 != -1)
            {
              valueAsStr = nameValueArray[j].Substring(i1 + 1, i2 - i1 - 1);
              this.Value = new Briderix.Snmp.SimpleType.Integer(Convert.ToInt32(valueAsStr));
              return;
            }
          }
        }
        throw new Exception("The enumerated value '" + value + "' was not found in the mib definition.");
      }
    }

    /// <summary>
    /// Returns a string representation of this object.
    /// </summary>
    public override string ToString()
    {
      return this.GetName() + ": " + FormatValue();
    }

    internal override void WriteTo(System.IO.MemoryStream stream)
    {
      int startPos = (int)(stream.Position);
      // The value is written before the id because the stream is reversed, so the id comes first
      // once encoded.
      this[1].WriteTo(stream);
      this[0].WriteTo(stream);
      this.WriteHeader(stream, (int)(stream.Position) - startPos);
    }
  }
}
