/*
 * Describes a failure while decoding an encoded SNMP message, with its error code, the byte offset
 * where it occurred, the raw message and, where known, the sender endpoint, an id and a username.
 * Every constructor overload forwards to the last, full one; missing arguments become a null inner
 * exception, id 0, a null origin or an empty username. The message text can be looked up from the
 * error code.
 */
using System;
using System.Net;
namespace Briderix.Snmp
{
  public class DecodingException : System.ApplicationException
  {
    public readonly ErrorCode ErrorCode;
    public readonly int Offset;
    public readonly IPEndPoint Origin;
    public readonly int Id;
    public readonly string Username;
    public readonly byte[] EncodedMessage;

    /// <summary>
    /// The byte at offset is read to build the message, so offset must be a valid index into a
    /// non-null encodedMessage before the exception can exist.
    /// </summary>
    internal DecodingException(ErrorCode errorCode, byte[] encodedMessage, int offset, IPEndPoint origin)
      : this(errorCode, DecodingException.GetMessage(errorCode, encodedMessage[offset]), encodedMessage, offset, origin, 0, String.Empty)
    { }

    /// <summary>
    /// The byte 0 is passed, so the message never depends on the buffer contents, and a null buffer
    /// is accepted.
    /// </summary>
    internal DecodingException(ErrorCode errorCode, byte[] encodedMessage, int offset)
      : this(errorCode, DecodingException.GetMessage(errorCode, 0), null, encodedMessage, offset, null, 0, String.Empty)
    { }

    internal DecodingException(ErrorCode errorCode, String message, Exception innerException, byte[] encodedMessage, int offset)
      : this(errorCode, message, innerException, encodedMessage, offset, null, 0, String.Empty)
    { }

    internal DecodingException(ErrorCode errorCode, String message, byte[] encodedMessage, int offset, IPEndPoint origin, int id)
      : this(errorCode, message, null, encodedMessage, offset, origin, id, String.Empty)
    { }

    internal DecodingException(ErrorCode errorCode, String message, Exception innerException, byte[] encodedMessage, int offset, IPEndPoint origin, int id)
      : this(errorCode, message, innerException, encodedMessage, offset, origin, id, String.Empty)
    { }

    internal DecodingException(ErrorCode errorCode, String message, byte[] encodedMessage, int offset, IPEndPoint origin, int id, string username)
      : this(errorCode, message, null, encodedMessage, offset, origin, id, username)
    { }

    /// <summary>
    /// Every other overload ends here, and these readonly fields are set only in this constructor.
    /// </summary>
    internal DecodingException(ErrorCode errorCode, String message, Exception innerException, byte[] encodedMessage, int offset, IPEndPoint origin, int id, string username)
      : base(message, innerException)
    {
      this.ErrorCode = errorCode;
      this.EncodedMessage = encodedMessage;
      this.Origin = origin;
      this.Offset = offset;
      this.Id = id;
      this.Username = username;
    }

    /// <summary>
    /// Only TagNotSupported uses the byte, which is printed in decimal: a byte 0x99 gives "The tag
    /// &lt;153&gt; is not supported.". Codes without a case yield an empty message.
    /// </summary>
    internal static string GetMessage(Briderix.Snmp.ErrorCode errorCode, byte versionByte)
    {
      switch (errorCode)
      {
        case ErrorCode.IncompleteMessage: return "Buffer does not contain a complete message.";
        case ErrorCode.InvalidLength: return "Invalid length for this tag.";
        case ErrorCode.InvalidIdEncoding: return "Invalid OID value encoding.";
        case ErrorCode.InvalidSecurityFlag: return "The value object provided is the wrong type.";
        case ErrorCode.TagNotSupported: return "The tag <" + versionByte.ToString() + "> is not supported.";
        default: return String.Empty;
      }
    }
  }
}
