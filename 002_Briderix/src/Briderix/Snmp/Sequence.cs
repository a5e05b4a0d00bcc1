using System;
using System.Collections;
using Briderix.Snmp.SimpleType;
using System.IO;
namespace Briderix.Snmp
{
  /// <summary>
  /// Encapsulation of the ASN.1 "sequence of" type.
  /// </summary>
  [Serializable()]
  public class Sequence : TaggedType
  {
    internal override PduTag Tag { get { return PduTag.Sequence; } }
    internal ArrayList Values = new ArrayList();
    /// <summary>
    /// Initializes a new instance of the Sequence class using a byte array containing encoded data.
    /// </summary>
    internal Sequence(byte[] encoded, ref int pos, MibNodes nodes)
    {
      this.DecodeLength(encoded, ref pos);
      int startPos = pos;
      try
      {
        // Indefinite length: parsing stops at the end of the buffer or when either of the next two
        // bytes is zero. Those zero bytes are not consumed.
        if (this.m_Length == -1) // parse all values available
        {
          while (pos + 1 < encoded.Length && encoded[pos] != 0 && encoded[pos + 1] != 0)
            Values.Add(TaggedType.DecodeTagged(encoded, ref pos, nodes, this));
        }
        else // parse as many values as declared in the Length property
        {
          // A Variable always reads exactly two values, the id and then the value, whatever length
          // it declared.
          if (this is Variable)
          { // a variable holds an id and a value
            Values.Add(TaggedType.DecodeTagged(encoded, ref pos, nodes, this));
            Values.Add(TaggedType.DecodeTagged(encoded, ref pos, nodes, this));
          }
          else
            while (pos - startPos < m_Length)
              Values.Add(TaggedType.DecodeTagged(encoded, ref pos, nodes, this));
        }
      }
      catch (DecodingException e)
      {
        // After an error, `pos` is moved past this whole element so the enclosing parser can
        // continue. With indefinite length there is no known end, so `pos` jumps to the end of the
        // buffer.
        m_DecodingException = e;
        if (this.m_Length == -1)
          pos = encoded.Length;
        else
          pos = startPos + m_Length;
      }
    }

    /// <summary>
    /// Initializes a new instance of the Sequence class.
    /// </summary>
    public Sequence() { }

    internal override void WriteTo(MemoryStream stream)
    {
      int startPos = (int)(stream.Position);
      // Children are written last to first, because the stream is reversed in Encode. The length
      // written is the byte count of all the children.
      for (int index = Values.Count - 1; index >= 0; --index)
        this[index].WriteTo(stream);
      this.WriteHeader(stream, (int)(stream.Position) - startPos);
    }

    internal override TaggedType DeepCopy()
    {
      Sequence instance = new Sequence();
      foreach(TaggedType t in Values)
        instance.Values.Add(t.DeepCopy());
      return instance;
    }

    internal void AddValue(TaggedType value)
    {
      this.Values.Add(value);
    }

    internal TaggedType this[int index]
    {
      get
      {
        return (TaggedType)Values[index];
      }
      set
      {
        Values[index] = value;
      }
    }

    /// <summary>
    /// Returns the values of this sequence as a comma-separated string.
    /// </summary>
    public override string ToString()
    {
      string result = String.Empty;
      for (int index = 0; index < Values.Count; ++index)
        result = result + Values[index].ToString() + ", ";
      if (result.Length >= 2)
        result = result.Substring(0, result.Length - 2);
      return result;
    }
  }
}
