using System;
using System.Text;

namespace Briderix.Mail
{
	/// <summary>
	/// Implementation of the Base64 encoding used by IMAP 4 UTF7.
	/// </summary>
	public class ImapUTF7: Encoding
	{
		private static byte s_Ampersand		= (byte) '&';
		private static byte s_Comma			= (byte) ',';
		private static byte s_Dash			= (byte) '-';
		private static byte s_Slash			= (byte) '/';
		
		/// <summary>
		/// Returns the number of bytes produced by encoding a range of characters.
		/// </summary>
		/// <param name="chars">The character array containing the set of characters for which to calculate the byte count.</param>
		/// <param name="index">The index at which to begin encoding. This parameter accepts a value of 0.</param>
		/// <param name="count">The number of characters to encode. This parameter accepts a value of 0.</param>
		/// <returns>The number of bytes produced by encoding the specified characters.</returns>
		public override int GetByteCount(char[] chars, int index, int count)
		{
			// Counting mode: passing a null buffer makes GetBytes only advance the index, so the
			// returned index equals the encoded length.
			return this.GetBytes(chars, index, count, null, 0);
		}

		/// <summary>
		/// Encodes a range of characters in a character array into a range in a byte array.
		/// </summary>
		/// <param name="chars">The character array containing the set of characters to encode.</param>
		/// <param name="charIndex">The index at which to begin encoding.</param>
		/// <param name="charCount">The number of characters to encode.</param>
		/// <param name="bytes">The byte array to contain the resulting sequence of bytes.</param>
		/// <param name="byteIndex">The index at which to begin writing the resulting sequence of bytes.</param>
		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			int index = -1;

			// Printable ASCII (32..126) is copied as is; any run of other characters is collected
			// and written as one shifted base64 block opened by '&' and closed by '-'.
			for(int i=charIndex; i<charCount+charIndex; i++)
			{
				if(chars[i] > 126 || chars[i] < 32)
				{
					if(index == -1)
					{
						if(bytes != null)
							bytes[byteIndex] = s_Ampersand;
						
						byteIndex++;
						// Remembers where the current non-ASCII run starts; -1 means no run is
						// open.
						index = i;
					}
				}
				else
				{
					if(index != -1)
					{
						// Closes the open run before the printable character is written, so the
						// block holds only the characters from index up to i.
						byteIndex += this.NewEncoder(chars, index, i-index, bytes, byteIndex);

						if(bytes != null)
							bytes[byteIndex] = s_Dash;
						
						byteIndex++;
						index          = -1;
					}

					if(bytes != null)
						bytes[byteIndex] = (byte) chars[i];

					byteIndex++;
					
					// A literal '&' is written as "&-" so the decoder does not take it as the
					// start of a shifted block.
					if(chars[i] == s_Ampersand)
					{
						if(bytes != null)
							bytes[byteIndex] = s_Dash;

						byteIndex++;
					}
				}
			}

			// A run that reaches the end of the input still has to be flushed and closed with '-'.
			if(index != -1)
			{
				byteIndex += this.NewEncoder(chars, index, charCount+charIndex-index, bytes, byteIndex);

				if(bytes != null)
					bytes[byteIndex] = s_Dash;
				
				byteIndex++;
			}
			
			return byteIndex;
		}

		// Gets the length required after encoding
		private int NewEncoder(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
		{
			// The run is encoded as big-endian UTF-16 without a BOM, then base64 with ',' in place
			// of '/' and no '=' padding. For example, one character gives 2 bytes, which is 4
			// base64 characters with padding and 3 once the '=' is trimmed.
			UnicodeEncoding unicode = new UnicodeEncoding(true, false);
			byte[] bResult = unicode.GetBytes(chars, charIndex, charCount);
			string sResult = System.Convert.ToBase64String(bResult);
			sResult = sResult.Replace('/', ',');
			sResult = sResult.TrimEnd('=');
			
			// With a null buffer only the length is returned, which GetBytes needs in counting
			// mode.
			if(bytes != null)
			{
				bResult = ASCIIEncoding.ASCII.GetBytes(sResult);

				for(int i=0; i<sResult.Length; i++)
					bytes[byteIndex+i] = bResult[i];
			}

			return sResult.Length;
		}

		/// <summary>
		/// Calculates the number of characters produced by decoding a sequence of bytes from the specified byte array.
		/// </summary>
		/// <param name="bytes">The byte array containing the sequence of bytes to decode. </param>
		/// <param name="index">The index at which to begin decoding. This parameter accepts a value of 0.</param>
		/// <param name="count">The number of bytes to decode. This parameter accepts a value of 0.</param>
		public override int GetCharCount(byte[] bytes, int index, int count)
		{
			// Counting mode: with a null buffer GetChars writes nothing and returns the number of
			// characters.
			return this.GetChars(bytes, index, count, null, 0);
		}

		/// <summary>
		/// Decodes a range of bytes from a byte array into a range in a character array.
		/// </summary>
		/// <param name="bytes">The byte array containing the sequence of bytes to decode. </param>
		/// <param name="byteIndex">The index at which to begin decoding.</param>
		/// <param name="byteCount">The number of bytes to decode.</param>
		/// <param name="chars">The character array to contain the resulting set of characters. </param>
		/// <param name="charIndex">The index at which to begin writing the resulting set of characters. </param>
		/// <returns>The actual number of characters written into chars.</returns>
		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			int start = -1;

			for(int i=byteIndex; i<byteCount+byteIndex; i++)
			{
				// Inside a shifted block, bytes are skipped until the closing '-', and then the
				// whole block is decoded at once.
				if(start != -1)
				{
					if(bytes[i] == s_Dash)
					{
						charIndex += this.DecodeUtf7(bytes, start, i-start, chars, charIndex);
						start     = 	-1;
					}
				}
				else if(bytes[i] == s_Ampersand)
				{
					// "&-" stands for a literal '&'; i is advanced past the '-'. This reads
					// bytes[i+1], so a lone '&' as the last byte in the array throws.
					if(bytes[i+1] == s_Dash)
					{
						if(chars != null)
							chars[charIndex] = (char) s_Ampersand;
						
						charIndex++;
						i++;
					}
					else
					{
						// The block starts after the '&'; if no '-' follows before the end of the
						// range, the block is dropped without being decoded.
						start = i + 1;
					}
				}
				else
				{
					if(chars != null)
						chars[charIndex] = (char) bytes[i];				
				
					charIndex++;
				}
			}
				
			return charIndex;
		}
		
		private int DecodeUtf7(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
		{
			int end	= byteIndex;
			
			while(end < byteIndex+byteCount)
			{
				// This turns ',' back into '/' inside the caller's buffer, so the input bytes are
				// changed in place, and running a counting pass first changes the data the
				// decoding pass sees.
				if(bytes[end] == s_Comma)
					bytes[end] = s_Slash;

				end++;
			}
			
			string base64  = ASCIIEncoding.ASCII.GetString(bytes, byteIndex, byteCount);

			// The '=' padding trimmed by the encoder is put back: 2 leftover characters need "=="
			// and 3 need "=". A remainder of 1 is not valid base64 and makes FromBase64String
			// throw.
			if(base64.Length % 4 == 2)
				base64 += "==";
			else if(base64.Length % 4 == 3)
				base64 += "=";
			
			byte[] temp = System.Convert.FromBase64String(base64);

			if(chars != null)
			{
				UnicodeEncoding unicode = new UnicodeEncoding(true, false);
				char[] cResult   = unicode.GetChars(temp);
			
				for(int i=0; i<cResult.Length; i++)
					chars[i+charIndex] = cResult[i];
			}
			
			// Each UTF-16 character is 2 bytes, so the character count is half the decoded byte
			// length.
			return temp.Length/2;
		}

		/// <summary>
		/// Calculates the maximum number of bytes produced by encoding the specified number of characters.
		/// </summary>
		/// <param name="charCount">The number of characters to encode.</param>
		public override int GetMaxByteCount(int charCount)
		{
			// A bound for the worst case in which every character is in a shifted block, plus two
			// bytes.
			return (int) (2d + charCount * 3.5);
		}

		/// <summary>
		/// Calculates the maximum number of characters produced by decoding the specified number of bytes.
		/// </summary>
		/// <param name="byteCount">The number of byte to decode.</param>
		public override int GetMaxCharCount(int byteCount)
		{
			return byteCount;
		}
	}
}
