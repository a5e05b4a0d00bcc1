/*
 * Reads produce uuencoded text from the inner stream: a "begin 0666 filename" header, then one
 * line per block of up to 45 raw bytes, then a trailer. Encoded bytes that do not fit the caller's
 * buffer wait in localBuffer and go out first on the next Read. Writes gather incoming text into
 * lineBuffer one CRLF-terminated line at a time. A begin line supplies the attachment's file name
 * if it has none, and every other non-empty line except end is decoded and passed to base.Write.
 */
using System;
using System.IO;
using System.Text;
using Briderix.Mail;

/// <summary>
/// Uuencodes the data read from the inner stream and uudecodes the data written to it.
/// </summary>
internal partial class UuEncodingStream : ResourceContentStream {
	#region Private resources

	/// <summary>
	/// ltSent records that the trailer has been emitted so it is sent only once; firstSend records
	/// that the header has been written.
	/// </summary>
	private bool ltSent, firstSend;
	
	private MemoryStream lineBuffer;
	private BoundaryWriter ayReader;
	private MemoryStream localBuffer = new MemoryStream(63);

	private byte[] beginBytes = System.Text.Encoding.ASCII.GetBytes("begin "); //"begin ";
	private byte[] permissions = System.Text.Encoding.ASCII.GetBytes("0666 ");//"0666 ";
	private byte[] endBytes = System.Text.Encoding.ASCII.GetBytes("`\r\nend\r\n");//"`\r\nend\r\n";
	/// <summary>
	/// 45 raw bytes per line encode to 63 characters: one length character, 60 data characters (15
	/// groups of 4) and CRLF, which sizes encBuffer and localBuffer.
	/// </summary>
	private byte[] rawBuffer = new byte[45];
	private byte[] encBuffer = new byte[63];
	#endregion
	#region Constructors
	public UuEncodingStream(Resource part, Stream innerStream): base(part, innerStream){ }
	#endregion
	#region Read
	public override int Read(byte[] buffer, int offset, int count){
		Attachment attachment = resource as Attachment;
		if(attachment == null || string.IsNullOrEmpty(attachment.FileName))
			throw new FormatException(strings.UuencodeMissingFilename);

		int result = 0;

		//the header line "begin 0666 filename" goes out first
		if(firstSend == false){
			foreach(byte b in beginBytes){
				buffer[offset] = b;
				offset++;
				count--;
				result++;
			}
			foreach(byte b in permissions){
				buffer[offset] = b;
				offset++;
				count--;
				result++;
			}
			foreach(byte b in Encoding.ASCII.GetBytes(attachment.FileName)){
				buffer[offset] = b;
				offset++;
				count--;
				result++;
			}
			foreach(byte b in ImapSyntax.CrLf){
				buffer[offset] = b;
				offset++;
				count--;
				result++;
			}
			firstSend = true;
		}

		// Bytes left over from the previous call are handed out before any new input is read.
		if(localBuffer.Length > localBuffer.Position){
			int num = localBuffer.Read(buffer, offset, count);
			offset += num;
			count -= num;
			result += num;
		}

		while(count > 0){
			if(InnerStream is FileStream && InnerStream.CanRead == false)
				return result;

			int innerReadCount = InnerStream.Read(rawBuffer, 0, rawBuffer.Length);

			// At end of input the trailer is split across the buffer and localBuffer like data;
			// once ltSent is set, later reads return only leftovers.
			if(innerReadCount == 0){
				if(ltSent == false){
					localBuffer.SetLength(0);
					foreach(byte readBy in endBytes){
						if(count > 0){
							buffer[offset] = readBy;
							offset++;
							count--;
							result++;
						}
						else localBuffer.WriteByte(readBy);
					}
					localBuffer.Position = 0;
					ltSent = true;
				}
				return result;
			}

			//pad the block with zeros up to a multiple of 3 bytes
			int readCnt = innerReadCount;
			// For example, 10 bytes are padded to 12, but the length 10 is passed on, so the
			// length character still says 10.
			while(readCnt % 3 > 0)
				rawBuffer[readCnt++] = 0;
			int encCnt = UuEncodeChunk(rawBuffer, innerReadCount, encBuffer);

			//empty the buffer as it is now invalid
			localBuffer.SetLength(0);

			for(int pos = 0; pos < encCnt; pos++){
				if(count > 0){
					buffer[offset] = encBuffer[pos];
					offset++;
					count--;
					result++;
				}
				else localBuffer.WriteByte(encBuffer[pos]);
			}
			localBuffer.Position = 0;
		}
		return result;
	}
	#endregion
	#region Write
	public override void Write(byte[] buffer, int offset, int count){
		MemoryStream storeInitialBuffer = lineBuffer;
		// The line reader is created on the first Write and kept, so one encoded line may arrive
		// across several Write calls.
		if(storeInitialBuffer == null){
			lineBuffer = new MemoryStream();
			byte[] tempByte = new byte[1];
			tempByte[0] = 96;
			DelimitedReadStream lineReader = new DelimitedReadStream(tempByte, new byte[]{32}, lineBuffer, 0);
			ayReader = new BoundaryWriter(lineReader, new byte[]{13, 10});
		}

		while(count > 0){
			int resultConvert = ayReader.WriteToLimit(buffer, offset, count);
			offset += resultConvert;
			count -= resultConvert;
			//the line is not complete yet
			if(ayReader.CanWrite) continue;

			byte[] encByteArr = lineBuffer.ToArray();
			string beginCheck = System.Text.Encoding.ASCII.GetString(encByteArr);
			if(beginCheck.StartsWith("begin ")){
				string[] strParts = beginCheck.Split(' ');

				if(strParts.Length > 2 && resource is Attachment && string.IsNullOrEmpty(((Attachment)resource).FileName))
					((Attachment)resource).FileName = strParts[2];
			} else if(encByteArr.Length > 0 && !beginCheck.StartsWith("end")) {
				int sourceByte = 1;
				int destByte = 0;
				// Each group of 4 characters after the length character yields 3 bytes, stopping
				// before rawBuffer's 45 bytes would overflow.
				while(sourceByte < encByteArr.Length && destByte + 3 <= rawBuffer.Length){
					UuDecodeChunk(encByteArr, sourceByte, rawBuffer, destByte);
					sourceByte += 4;
					destByte += 3;
				}

				//the first character gives the number of bytes: (length - 32) & 077
				int decodedCount = (encByteArr[0] - 32) & 63;
				if(decodedCount > rawBuffer.Length)
					decodedCount = rawBuffer.Length;
				base.Write(rawBuffer, 0, decodedCount);
			}
			lineBuffer.SetLength(0);
			ayReader.Reset();
		}
	}
	#endregion
	#region AU
	internal int UuEncodeChunk(byte[] A, int length, byte[] B){
		int sourceBye = 0;
		int destByte = 0;
		
		// A 45-byte block gets 'M'; a block of 10 gets '*'.
		B[destByte++] = (byte)AuUChar(length);
		while(sourceBye<length){
			B[destByte++] = (byte)AuUChar((A[sourceBye] >> 2) & 63);
			// AuUChar masks with 63, which drops the bits shifted above the 6-bit field.
			B[destByte++] = (byte)AuUChar( (A[sourceBye] << 4) | ((A[sourceBye+1] >> 4) & 15) );
			B[destByte++] = (byte)AuUChar( (A[sourceBye+1] << 2) | ((A[sourceBye+2] >> 6) & 3) );
			B[destByte++] = (byte)AuUChar( A[sourceBye + 2] & 63 );
			sourceBye+=3;
		}
		B[destByte++] = (byte)13;
		B[destByte++] = 10;
		return destByte;
	}

	private int AuUChar(int s){
		// For example, 0 maps to 96 (a backtick) and 45 to 77 ('M').
		int result = 32 + (s & 63);
		
		//a value of 0 is written as 96 (a backtick) instead of a space
		if((result == 32) == true)
			return 96;
		return result;
	}
	#endregion
}
