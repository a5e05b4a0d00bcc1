using System;
namespace Briderix.Snmp
{
  /* This file encompasses all special types. */
  /// <summary>
  /// Encapsulation of the ASN.1 "sequence of" type.
  /// </summary>
  [Serializable()]
  public sealed class SequenceOf : Sequence
  {
    internal SequenceOf(byte[] encoded, ref int pos, MibNodes mibNodes)
      : base(encoded, ref pos, mibNodes) //code[pos] == (byte)0x30
    {
    }

    /// <summary>
    /// Initializes a new instance of the SequenceOf class.
    /// </summary>
    public SequenceOf() { }
  }

  /// <summary>
  /// Encapsulation of the ASN.1 "set of" type.
  /// </summary>
  [Serializable()]
  public sealed class SetOf : Sequence
  {
    /// <summary>
    /// Only the tag differs from Sequence. SequenceOf, by contrast, keeps the SEQUENCE tag it
    /// inherits.
    /// </summary>
    internal override PduTag Tag { get { return PduTag.SetOf; } }
    internal SetOf(byte[] encoded, ref int pos, MibNodes mibNodes)
      : base(encoded, ref pos, mibNodes) //code[pos] == (byte)0x31
    {
    }

    /// <summary>
    /// Initializes a new instance of the SetOf class.
    /// </summary>
    public SetOf() { }
  }

  /// <summary>
  /// Encapsulation of the Pdu type.
  /// </summary>
  [Serializable()]
  internal sealed class Pdu : Sequence
  {
    // tag: 0xa0 <= x <= 0xa8;
    // these are used for PDU: GetRequest, GetNextRequest, Response, SetRequest and GetBulkRequest.
    internal readonly PduTag SavedTag;
    internal Pdu() { } // static parse use

    internal Pdu(byte[] encoded, ref int pos, MibNodes mibNodes) // BER decoding use
    {
      // The tag is read before DecodeLength advances `pos` past it. It decides the tag used when
      // this Pdu is encoded again.
      this.SavedTag = (PduTag)encoded[pos];
      this.DecodeLength(encoded, ref pos);
      int startPos = pos;
      try
      {
        if (m_Length == -1) // parse all values available
        {
          while (pos + 1 < encoded.Length && encoded[pos] != 0 && encoded[pos + 1] != 0)
            Values.Add(TaggedType.DecodeTagged(encoded, ref pos, mibNodes, this));
        }
        else // parse as many values as declared in the Length property
        {
          // This is the same parsing and recovery as Sequence, but repeated here because the base
          // constructor would not capture the tag. Children are decoded with this Pdu as their
          // parent, so SEQUENCE children become VariableCollections.
          while (pos - startPos < m_Length)
            Values.Add(TaggedType.DecodeTagged(encoded, ref pos, mibNodes, this));
        }
      }
      catch (DecodingException e)
      {
        m_DecodingException = e;
        if (this.m_Length == -1)
          pos = encoded.Length;
        else
          pos = startPos + m_Length;
      }
    }

    internal Pdu(PduTag tag) // outbound request use
    {
      this.SavedTag = tag;
    }

    internal override PduTag Tag
    {
      get
      {
        return this.SavedTag;
      }
    }

    internal override TaggedType DeepCopy()
    {
      // The copy keeps the original tag. Without it, the copy would encode with a default tag.
      Pdu instance = new Pdu(this.SavedTag);
      foreach (TaggedType t in Values)
        instance.Values.Add(t.DeepCopy());
      return instance;
    }
  }
}
