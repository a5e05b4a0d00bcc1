using System;
using System.IO;
using Briderix.Mail;

/// <summary>
/// A derived class of <see cref="ResourceContentStream"/> that performs the Base64 transform
/// </summary>
internal class Base64EncodingStream : ResourceContentStream {

	private int linePos;
	/// <summary>
	/// 57 source bytes encode to exactly 76 Base64 characters, one full line.
	/// </summary>
	private byte[] SourceBuffer = new byte[57];
	/// <summary>
	/// Room for 76 characters plus CR and LF.
	/// </summary>
	private char[] DesinationBuffer = new char[78];
	private MemoryStream readTransformed = new MemoryStream(78);
	
	/// <summary>
	/// Initializes a new instance of the Base64EncodingStream class with the specified part and inner stream
	/// </summary>
	/// <param name="part"></param>
	/// <param name="innerStream"></param>
	public Base64EncodingStream(Resource part, Stream innerStream) : base(part, innerStream) {}

	/// <summary>
	/// Decodes base64 text and writes the decoded bytes to the inner stream.
	/// </summary>
	/// <param name="buffer"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	public override void Write(byte[] buffer, int offset, int count) {			
		int limit = offset + count;
		while(offset < limit) {
			byte b = buffer[offset];
			
			// Every Base64 character, including '+', '/' and '=', is 43 or above. Lower bytes such
			// as CR, LF and space end the current line.
			if (b < 42)
			{
				if(linePos > 0)
					WriteByte();
			} else {
				// After 76 buffered characters the line is decoded before more are taken.
				if(linePos == 76)
					WriteByte();

				DesinationBuffer[linePos++] = (char)buffer[offset];
			}
			offset++;
		}
	}

	/// <summary>
	/// Reads a sequence of bytes from the stream and advances the current position within that stream by the number of bytes read.
	/// </summary>
	/// <param name="buffer"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	/// <returns></returns>
	public override int Read (byte[] buffer, int offset, int count){
		int total = 0;
		// Bytes left over from the previous call are handed out before new data is read.
		while(readTransformed.Length > readTransformed.Position && count>0){
			int num = readTransformed.Read(buffer, offset, count);
			offset += num;
			count-=num;
			total+=num;
		}

		while(count > 0){
			if(InnerStream is FileStream && InnerStream.CanRead == false)
				return total;
			int numRead = 0;
			int got;
			while(numRead < SourceBuffer.Length && (got = InnerStream.Read(SourceBuffer, numRead, SourceBuffer.Length - numRead)) > 0)
				numRead += got;
			if(numRead == 0)
				return total;
				
			// A full 57-byte read gives 76 characters. A shorter final read gives fewer, padded
			// with '='.
			int encCnt = Convert.ToBase64CharArray(SourceBuffer, 0, numRead, DesinationBuffer, 0);
			
			// each encoded line ends with CRLF
			DesinationBuffer[encCnt++] = '\r';
			DesinationBuffer[encCnt++] = '\n';

			// Whatever the caller's buffer cannot hold goes into readTransformed for the next
			// call.
			readTransformed.SetLength(0);
			for(int i = 0; i < encCnt; i++){
				if(count > 0){
					buffer[offset] = (byte)DesinationBuffer[i];
					offset++;
					count--;
					total++;
				}
				else readTransformed.WriteByte((byte)DesinationBuffer[i]);
			}
			readTransformed.Position=0;
		}
		return total;
	}

	/// <summary>
	/// Decodes the buffered base64 characters and writes the bytes to the inner stream. Also, resets linePos to 0.
	/// </summary>
	private void WriteByte(){
		try{
			// A decoding error is stored on the resource instead of being thrown, and the buffered
			// characters are dropped.
			byte [] decBytes = Convert.FromBase64CharArray(DesinationBuffer, 0, linePos);
			
			InnerStream.Write(decBytes, 0, decBytes.Length);
		}
		catch(Exception error){
			// Something went wrong, log it...
			resource.decodingExceptions.Add(error);
		}finally{
			linePos=0;
		}
	}

	/// <summary>
	/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
	/// </summary>
	public override void Flush() {
		// Characters of an unfinished line still in the buffer are decoded before the inner stream
		// is flushed.
		int tmpPos = linePos;
		// if there are incomplete bytes, then flush them
		if(tmpPos > 0)
			WriteByte();
		
		base.Flush();
	}
}
