/*
 * Converts between raw bytes and quoted-printable as a stream wrapper: reading encodes the inner
 * stream's bytes, while writing decodes quoted-printable text and passes the result to the base
 * stream. Read pulls chunks of up to 1024 bytes and runs DecodeChunk to encode them into oStream,
 * then hands out the encoded bytes and keeps any surplus for the next call. DecodeChunk and
 * FindAndWriteHex look two bytes ahead to spot CRLF, so bytes near a chunk's end wait in
 * oLineOfInput until more input or the end of input arrives. The writing helpers share LineLength
 * to decide where soft line breaks go. Write keeps a partial '=' escape in oEncodeBuffer across
 * calls.
 */
using System;
using System.IO;
using Briderix.Mail;

/// <summary>
/// Transforms a stream to or from quoted printable
/// </summary>
internal class QuotedPrintableStream : ResourceContentStream
{
    const byte tab = (byte)'\t';
    const byte cr = (byte)'\r';
    const byte lf = (byte)'\n';
    const byte sp = (byte)' ';
    const byte zero = (byte)'0';
    const byte nine = (byte)'9';
    const byte uppera = (byte)'A';
    const byte lowera = (byte)'a';
    const byte lowerf = (byte)'f';
    const byte upperf = (byte)'F';
    const byte eq = (byte)'=';
    /// <summary>
    /// Number of bytes held in oEncodeBuffer during Write; a nonzero value means an '=' escape is
    /// still open, even across separate Write calls.
    /// </summary>
    int iEqualPos;
    /// <summary>
    /// Characters on the current encoded output line; reset by every CRLF or soft break.
    /// </summary>
    int LineLength;

    /// <summary>
    /// Encoded output of the last chunk; bytes past Position are still owed to the caller of Read.
    /// </summary>
    MemoryStream oStream = new MemoryStream();
    byte[] oBytes = new byte[1024];
    /// <summary>
    /// Holds '=' plus up to two following bytes while Write decodes an escape.
    /// </summary>
    byte[] oEncodeBuffer = new byte[3];
    byte[] oHex = new byte[4];
    /// <summary>
    /// Carries the bytes that were too near a chunk's end for the two-byte look-ahead, so that CRLF
    /// pairs split across chunks are still recognised.
    /// </summary>
    MemoryStream oLineOfInput = new MemoryStream(3);  //maximum number of characters to read

    /// <summary>
    /// Initializes an instance of the QuotedPrintableStream class
    /// </summary>
    /// <param name="part">The part that the stream belongs to</param>
    /// <param name="innerStream">The stream to transform</param>
    public QuotedPrintableStream(Resource part, Stream innerStream)
        : base(part, innerStream)
    { }

    #region Read
    /// <summary>
    /// Reads data from the stream
    /// </summary>
    /// <param name="buffer">Where to place the bytes</param>
    /// <param name="offset">Where to begin in buffer</param>
    /// <param name="count">How many bytes to read</param>
    /// <returns>Bytes read</returns>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int iAmountRead = 0;
        // Serve output left over from the previous call before reading more input.
        if (oStream.Length > 0 && oStream.Length > oStream.Position)
        {
            int iRead = oStream.Read(buffer, offset, count);
            offset += iRead;
            count -= iRead;
            iAmountRead += iRead;
        }
        while (count > 0)
        {
            // Reaching this point means oStream was fully handed out, so it can be emptied for the
            // next chunk.
            oStream.SetLength(0);

            int x = InnerStream.Read(oBytes, 0, Math.Min(oBytes.Length, count));
            if (x == 0)
            {
                // At end of input no look-ahead is possible, so the carried bytes are encoded one
                // by one with soft breaks allowed.
                if (oLineOfInput.Length > 0)
                {
                    oLineOfInput.Position = 0;
                    while (oLineOfInput.Length > oLineOfInput.Position)
                    {
                        int iByte = oLineOfInput.ReadByte();
                        WriteEncodedByte((byte)iByte, oStream, true);
                    }
                    oStream.Position = 0;
                    oLineOfInput.SetLength(0);
                    int iRead = oStream.Read(buffer, offset, count);
                    offset += iRead;
                    count -= iRead;
                    iAmountRead += iRead;
                }
                return iAmountRead;
            }

            DecodeChunk(oBytes, x, oStream);
            oStream.Position = 0;
            int iRead2 = oStream.Read(buffer, offset, count);
            offset += iRead2;
            count -= iRead2;
            iAmountRead += iRead2;
        }
        return iAmountRead;
    }
    #endregion

    #region Write
    /// <summary>
    /// Writes data into the stream
    /// </summary>
    /// <param name="buffer">Data to write</param>
    /// <param name="offset">Where to begin in buffer</param>
    /// <param name="count">How many bytes to write</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
        int length = offset + count;

        for (int i = offset; i < length; i++)
        {
            // Inside an escape each byte is buffered; hex digits, CR and LF keep the escape open,
            // and any other byte ends it.
            if (iEqualPos > 0)
            {
                oEncodeBuffer[iEqualPos++] = buffer[i];
                if ((buffer[i] >= zero && buffer[i] <= nine) ||
                    (buffer[i] >= uppera && buffer[i] <= upperf) ||
                    (buffer[i] >= lowera && buffer[i] <= lowerf) ||
                    buffer[i] == cr || buffer[i] == lf)
                {
                    if (iEqualPos == 2 && buffer[i] == lf)
                    {
                        // A soft line break ending in a bare line feed is complete after two bytes.
                        iEqualPos = 0;
                        offset = i + 1;
                    }
                    else if (iEqualPos == oEncodeBuffer.Length)
                    {
                        // When the second byte is CR or the third is LF, the three bytes form a
                        // soft line break and are dropped. Otherwise they are decoded, e.g. "=3D"
                        // gives 0x3D.
                        if (oEncodeBuffer[1] != cr && oEncodeBuffer[2] != lf)
                            DecodeHex();

                        iEqualPos = 0;
                        offset = i + 1;
                    }
                }
                else
                {
                    // The buffer includes the offending byte, so '=' and everything after it pass
                    // through literally.
                    base.Write(oEncodeBuffer, 0, iEqualPos);  //flush the buffer
                    iEqualPos = 0;
                    offset = i + 1;
                }
            }
            else if (buffer[i] == eq)
            {
                // Flush the literal run before the '=' so that only the escape itself is held
                // back.
                base.Write(buffer, offset, i - offset);
                oEncodeBuffer[iEqualPos++] = buffer[i];
            }
        }

        if (offset >= length)
            return;

        // An escape that is still open at the end of the buffer waits for the next Write call.
        if (iEqualPos != 0)
            return;

        base.Write(buffer, offset, length - offset);
    }

    void DecodeHex()
    {
        int iHigh = HexCharToInt(oEncodeBuffer[1]);
        int iLow = HexCharToInt(oEncodeBuffer[2]);
        oEncodeBuffer[0] = (byte)((iHigh << 4) | iLow);
        base.Write(oEncodeBuffer, 0, 1);
    }
    #endregion

    #region static members
    internal void DecodeChunk(byte[] data, int dataLength, MemoryStream output)
    {
        int iStart = 0;

        // Once the carry holds bytes, every following byte goes through it as a sliding window.
        // For example, "a\r" at the end of one chunk plus "\n" from the next becomes "a\r\n",
        // which FindAndWriteHex consumes whole, emptying the carry.
        while (iStart < dataLength)
        {
            if (oLineOfInput.Length > 0)
            {
                oLineOfInput.WriteByte(data[iStart]);

                if (oLineOfInput.Length == 2)
                {
                    byte[] theData = oLineOfInput.ToArray();
                    if (theData[0] == cr && theData[1] == lf)
                    {
                        output.Write(ImapSyntax.CrLf, 0, 2);
                        oLineOfInput.SetLength(0);
                        LineLength = 0;
                    }
                }
                else if (oLineOfInput.Length == 3)
                {
                    byte[] theData = oLineOfInput.ToArray();
                    int iConsumed = FindAndWriteHex(theData, 0, output);

                    oLineOfInput.SetLength(0);
                    oLineOfInput.Write(theData, iConsumed, 3 - iConsumed);
                }

                iStart++;
                continue;
            }

            // FindAndWriteHex reads data[start + 2], so the last two bytes of a chunk must be
            // carried.
            if (iStart >= dataLength - 2)
            {
                //no use checking stuff at the end of a buffer
                oLineOfInput.WriteByte(data[iStart++]);
                continue;
            }

            int iConsumed2 = FindAndWriteHex(data, iStart, output);
            iStart += iConsumed2;
        }
    }

    int FindAndWriteHex(byte[] data, int start, MemoryStream output)
    {
        if (data[start] == cr && data[start + 1] == lf)
        {
            output.Write(ImapSyntax.CrLf, 0, 2);
            LineLength = 0;
            return 2;
        }

        // A byte right before CRLF is encoded without a soft break, so the break cannot split it
        // from its line end. Trailing tabs and spaces therefore become =09 or =20 rather than
        // staying literal.
        if (data[start + 1] == cr && data[start + 2] == lf)
        {
            //end of line so just find out wether to encode
            //it or not
            WriteEncodedByte(data[start], output, false);
            output.Write(ImapSyntax.CrLf, 0, 2);
            LineLength = 0;
            return 3;
        }

        // Mid-line tabs and spaces stay literal; WriteEncodedByte would otherwise escape them
        // because they are at or below space.
        if (data[start] == tab || data[start] == sp)
        {
            WriteLiteralByte(data[start], output, true);
            return 1;
        }

        WriteEncodedByte(data[start], output, true);
        return 1;
    }


    internal void WriteEncodedByte(byte data, MemoryStream output, bool physicalBreakAllowed)
    {
        byte b = data;
        // Control bytes, space, bytes 127 and above, and '=' are escaped as '=' plus two uppercase
        // hex digits.
        if (b <= sp || b >= 127 || b == eq)
        {
            // Breaking at 73 leaves room for the three escape characters on a 76-character line.
            if (LineLength >= 73)
            {
                if (physicalBreakAllowed)
                    WriteSoftBreak(output);
            }
            oHex[0] = eq;
            // Adding 48 maps 0 to 9 onto '0' to '9'; the extra 7 skips the gap to 'A'. For
            // example, '=' (0x3D) gives '3' and 13+48+7 = 68 = 'D', so the output is "=3D".
            oHex[1] = (byte)((data >> 4) + 48);
            if (oHex[1] > 0x39)
                oHex[1] = (byte)(oHex[1] + 7);
            oHex[2] = (byte)((data & 0xF) + 48);
            if (oHex[2] > 0x39)
                oHex[2] = (byte)(oHex[2] + 7);
            output.Write(oHex, 0, 3);
            LineLength = LineLength + 3;
            return;
        }

        WriteLiteralByte(data, output, physicalBreakAllowed);
    }

    void WriteLiteralByte(byte data, MemoryStream output, bool physicalBreakAllowed)
    {
        if (LineLength >= 75)
        {
            if (physicalBreakAllowed)
            {
                WriteSoftBreak(output);
            }
        }

        output.WriteByte(data);
        LineLength++;
    }

    internal void WriteSoftBreak(MemoryStream output)
    {
        output.Write(oEqualSignCRLF, 0, 3);
        LineLength = 0;
    }

    static byte[] oEqualSignCRLF = new byte[3] { (byte)'=', cr, lf };

    private int HexCharToInt(byte b)
    {
        if (b >= zero && b <= nine)
        {
            return b - zero;
        }
        else if (b >= uppera && b <= upperf)
        {
            return b - uppera + 10;
        }
        else if (b >= lowera && b <= lowerf)
        {
            return b - lowera + 10;
        }
        // Returns 16 for a byte that is not a hex digit.
        return 16;
    }
    #endregion
}
