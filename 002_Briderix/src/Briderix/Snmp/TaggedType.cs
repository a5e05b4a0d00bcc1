using System;
using System.IO;
using System.Xml.Serialization;
using Briderix.Snmp.SimpleType;

namespace Briderix.Snmp
{
  /* A TaggedType object can be viewed as a set of properties
    * adhering to a specific structure, along with a parser and
    * an encoder method. */

  /// <summary>
  /// A base class for all value containers.
  /// </summary>
  [Serializable()]
  public abstract class TaggedType
  {
    internal DecodingException m_DecodingException = null;
    internal abstract PduTag Tag { get; }
    internal abstract TaggedType DeepCopy();
    internal int m_Length;

    /// <summary>
    /// Parse an encoded message to initialize an object.
    /// </summary>
    internal static TaggedType DecodeTagged(byte[] encoded, ref int pos, MibNodes nodes, TaggedType actualParent)
    {
      // The `pos == encoded.Length` case is rejected here, so the `encoded[pos]` read in the
      // switch below stays in range.
      if (pos < 0 || pos >= encoded.Length)
        throw LengthError(ErrorCode.IncompleteMessage, encoded, pos);
      switch (encoded[pos])
      {
        // How a SEQUENCE is read depends on its container. Directly inside a Pdu it is a
        // VariableCollection. Inside a VariableCollection it is a Variable (an id/value pair).
        // Anywhere else it is a plain Sequence.
        case 0x30: // SEQUENCE
          if (actualParent is Pdu)
            return new VariableCollection(encoded, ref pos, nodes); // parse Pdu object
          else if (actualParent is VariableCollection)
            return new Variable(encoded, ref pos, nodes); // parse Variable object
          else
            return new Sequence(encoded, ref pos, nodes); // parse Sequence object

        case 0x31: // SET OF
          return new SetOf(encoded, ref pos, nodes);

        case 0x40: // IpAddress
          return new IpAddress(encoded, ref pos);
        case 0x41: // Counter
          return new Briderix.Snmp.SimpleType.Counter(encoded, ref pos);
        case 0x42: // Gauge
          return new Briderix.Snmp.SimpleType.Gauge(encoded, ref pos);
        case 0x43: // TimeTicks
          return new Briderix.Snmp.SimpleType.TimeTicks(encoded, ref pos);
        case 0x44: // Opaque
          return new Briderix.Snmp.SimpleType.Opaque(encoded, ref pos);
        case 0x45: // Nsap
          return new Briderix.Snmp.SimpleType.Nsap(encoded, ref pos);
        case 0x46: // Counter64
          return new Briderix.Snmp.SimpleType.Counter64(encoded, ref pos);
        case 0x47: // UInteger32
          return new Briderix.Snmp.SimpleType.UInteger(encoded, ref pos);

        // Context-specific tags 0x80 to 0x82 are the exception markers that can stand in place of
        // a value in a response.
        case 0x80: // noSuchObject
          return new Briderix.Snmp.SimpleType.NoSuchObject(encoded, ref pos);
        case 0x81: // noSuchInstance
          return new Briderix.Snmp.SimpleType.NoSuchInstance(encoded, ref pos);
        case 0x82: // endOfMibView
          return new Briderix.Snmp.SimpleType.EndOfMibView(encoded, ref pos);

        case 0xa0: // GetRequest
        case 0xa1: // GetNextRequest
        case 0xa2: // Response
        case 0xa3: // SetRequest
        case 0xa4: // Trap (V1 only)
        case 0xa5: // GetBulkRequest
        case 0xa6: // InformRequest
        case 0xa7: // TrapV2
        case 0xa8: // Report
          // Each of these nine tags produces a Pdu, and the Pdu keeps the tag byte so the same
          // value is written back on encode.
          return new Pdu(encoded, ref pos, nodes);

        default:
          switch (encoded[pos])
          {
            case 0x02: // INTEGER
              return new Briderix.Snmp.SimpleType.Integer(encoded, ref pos);
            case 0x04: // OCTET STRING
              return new Briderix.Snmp.SimpleType.OctetString(encoded, ref pos);
            case 0x05: // NULL
              return new Empty(encoded, ref pos);
            case 0x06: // OIDENTIFIER
              return new Briderix.Snmp.SimpleType.Id(encoded, ref pos);
          }
          break;
      }
      // Any tag not matched above ends up here. The exception message includes the tag byte found
      // at `pos`.
      throw new DecodingException(ErrorCode.TagNotSupported, encoded, pos, null);
    }

    internal TaggedType() { }

    private static DecodingException LengthError(ErrorCode errorCode, byte[] encoded, int pos)
    {
      // The message is built with 0 instead of `encoded[pos]`, because `pos` may already be past
      // the end of the buffer here.
      return new DecodingException(errorCode, DecodingException.GetMessage(errorCode, 0), encoded, pos, null, 0);
    }

    /// <summary>
    /// Skips the tag (SMIv1 only supports 1 byte per tag) and parses the length.
    /// </summary>
    internal void DecodeLength(byte[] encoded, ref int pos)
    {
      // Only single-byte tags are handled, so the length always starts at the next byte.
      ++pos; // tag itself is irrelevant, FYI, tag for SEQUENCE == 48
      if (pos < 0 || pos >= encoded.Length)
        throw LengthError(ErrorCode.IncompleteMessage, encoded, pos);
      this.m_Length = (int)encoded[pos++];
      // Long form: the low 7 bits give the number of big-endian length bytes that follow. For
      // example, 0x82 0x01 0x2C gives 0x012C = 300.
      if (this.m_Length > 128) // number is a long number, more than one byte is used to identify length
      {
        int extnderBytes = this.m_Length & 127;
        // More than 4 length bytes cannot fit in an int. A 4-byte value with the top bit set turns
        // negative, which is rejected after the loop.
        if (extnderBytes > sizeof(int))
          throw LengthError(ErrorCode.InvalidLength, encoded, pos);
        if (extnderBytes > encoded.Length - pos)
          throw LengthError(ErrorCode.IncompleteMessage, encoded, pos);
        this.m_Length = 0;
        for (int index = 0; index < extnderBytes; ++index)
        {
          m_Length <<= 8;
          m_Length |= encoded[pos++];
        }
        if (this.m_Length < 0)
          throw LengthError(ErrorCode.InvalidLength, encoded, pos);
      }
      else if (this.m_Length == 128) // indefinite length
        this.m_Length = -1;

      // check length for validity, save exception if the length exceeds the buffer
      if (this.m_Length > encoded.Length - pos)
        this.m_DecodingException = LengthError(ErrorCode.IncompleteMessage, encoded, pos);
    }

    /// <summary>
    /// Exposes an exception collected while decoding the BER-encoded value.
    /// </summary>
    public DecodingException DecodingException
    {
      get
      {
        // An error on this object takes precedence. Otherwise the first error found among the
        // children, searched recursively, is reported.
        if (m_DecodingException != null)
             return m_DecodingException;
        // if this object is a container for other objects, grab the first exception
        if (this is Sequence)
        {
          foreach (TaggedType type in (this as Sequence).Values)
            if (type.DecodingException != null)
              return type.DecodingException;
        }
        return null;
      }
    }

    /// <summary>
    /// Utility method used by encoding methods to serialize the header (including tag and length, excluding value).
    /// </summary>
    internal void WriteHeader(MemoryStream stream, int value)
    {
      // Everything is written backwards, and Encode reverses the stream. So the length bytes go
      // out least significant first, then the count byte, then the tag. For example, length 300
      // writes 0x2C, 0x01, 0x82, tag, which reads tag 82 01 2C once reversed.
      if (value < 0x80)
      {
        stream.WriteByte((byte)value);
      }
      else
      { // if value >= 128 then it is an extender byte
        byte extenderByteCounter = 0;
        while (value > 0)
        {
          stream.WriteByte((byte)value);
          value >>= 8;
          ++extenderByteCounter;
        }
        stream.WriteByte((byte)(0x80 | extenderByteCounter));
      }
      stream.WriteByte((byte)this.Tag);
    }

    /// <summary>
    /// Encode.
    /// </summary>
    internal virtual void WriteTo(MemoryStream stream)
    {
      // The base form writes only a tag with length 0, with no content.
      this.WriteHeader(stream, 0);
    }

    /// <summary>
    /// Returns encoded byte array for this object.
    /// </summary>
    public byte[] Encode()
    {
      MemoryStream stream = new MemoryStream();
      WriteTo(stream);
      // GetBuffer may be longer than the stream, so only the first `stream.Length` bytes are
      // copied, last byte first.
      byte[] reverse = null, original = new byte[stream.Length]; // buffer to return
      // Write content to buffer in reverse-order (because we are using a MemoryStream object)
      for (int index = (int)stream.Length - 1, cIndex = 0; index >= 0; --index, ++cIndex)
        original[cIndex] = (reverse = stream.GetBuffer())[index];
      return original;
    }
  }
}
