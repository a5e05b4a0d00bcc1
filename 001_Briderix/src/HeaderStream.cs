/*
 * Converts a HeaderDictionary to bytes and back. On the first Read it calls Update on the
 * dictionary and writes every field into a MemoryStream. Bcc is left out unless encodeBcc is set,
 * then the Duplicates follow, then a blank CRLF line. Later reads are served from that buffer.
 * Write only collects bytes; Flush unfolds the collected lines into fields, adds them to the
 * dictionary, then parses Content-Disposition, Content-Type and Date into its typed properties and
 * records failures in parseErrors. Non-ASCII text is emitted as base64 encoded-words using the
 * dictionary's Encoding.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Mail;
using System.Collections.Generic;


// Used for reading and writing headers as bytes
class HeaderStream : ContentStreamBase
{
	#region Constructors
	internal Briderix.Mail.HeaderDictionary headersReference = null;
	/// <summary>
	/// When false, Read skips the Bcc field in the main collection, so Bcc can be left out of what
	/// is sent.
	/// </summary>
	internal bool encodeBcc = false;
	public HeaderStream(Briderix.Mail.HeaderDictionary headers, bool encodeBcc) : this (headers) 
	{
		this.encodeBcc = encodeBcc;
	}

	public HeaderStream(Briderix.Mail.HeaderDictionary headers) 
	{
		this.headersReference = headers;
	}
	#endregion

	#region Stream Overrides
	public override long Length 
	{
		get 
		{
			// The dictionary computes its Length by opening a new HeaderStream and reading it
			// fully, so each call serializes the headers again.
			return this.headersReference.Length;
		}
	}

	public override int Read(byte[] buffer, int offset, int count) 
	{
		// The buffer is built once; dictionary changes made after the first Read are not seen by
		// this stream.
		if (this.writeStream == null) 
		{
			Briderix.Mail.HeaderDictionary headers = this.headersReference;
			
			// Update must run first so the Content-Type, Content-Disposition and Date fields match
			// the typed properties.
			headers.Update();
			this.writeStream = new MemoryStream();
			foreach (Briderix.Mail.HeaderField field in headersReference.Values) 
			{
				if(string.Compare(field.Name, "Bcc", StringComparison.OrdinalIgnoreCase) != 0)
				{
					this.writeFieldUsingEncoding(field, this.writeStream);
				}
				else if(this.encodeBcc == true)
				{
					this.writeFieldUsingEncoding(field, this.writeStream);
				}
			}
					
			foreach (Briderix.Mail.HeaderField field in headersReference.Duplicates) 
			{
				this.writeFieldUsingEncoding(field, this.writeStream);
			}

			// add the end-of-headers delimiter
			this.writeStream.Write(ImapSyntax.CrLf, 0, ImapSyntax.CrLf.Length);
			// Rewinds so reading starts at the first header byte rather than the end of what was
			// just written.
			this.writeStream.Position = 0;
		}

		int retval = writeStream.Read(buffer, offset, count);
		this.position = writeStream.Position;
		return retval;
	}

	/// <summary>
	/// Folds long lines at ", " then "; " then " ", keeping the comma or semicolon and starting the
	/// next line with a space. After a fold the limit drops by one for that space. With no break
	/// point it cuts hard at the limit and restores the full limit.
	/// </summary>
	void writeFieldUsingEncoding(Briderix.Mail.HeaderField field, Stream stream)
	{
		string headerHolder = HeaderEncoder(field, headersReference.Encoding);
		if (headerHolder != null) 
		{
			// The writer is flushed but not disposed, because disposing it would close the shared
			// buffer stream.
			StreamWriter writer = new StreamWriter(stream, Encoding.ASCII);

			writer.NewLine = "\r\n";
			int maxLength = Briderix.Mail.MailMessage.MaxEncodedLineLength;
			while (headerHolder.Length > 0) 
			{
				if (headerHolder.Length <= maxLength) 
				{
					writer.WriteLine(headerHolder);
					headerHolder = string.Empty;
				} 
				else 
				{
					// find a friendlier delimeter
					int commaIndex = headerHolder.LastIndexOf(", ", maxLength - 1);
					if (commaIndex != -1) 
					{
						writer.WriteLine(headerHolder.Substring(0, commaIndex + 1));
						writer.Write(" ");

						maxLength = Briderix.Mail.MailMessage.MaxEncodedLineLength - 1;
						headerHolder = headerHolder.Substring(commaIndex + 2);
					} 
					else 
					{
						commaIndex = headerHolder.LastIndexOf("; ", maxLength - 1);
						if (commaIndex != -1) 
						{
							writer.WriteLine(headerHolder.Substring(0, commaIndex + 1));
							writer.Write(" ");

							maxLength = Briderix.Mail.MailMessage.MaxEncodedLineLength - 1;
							headerHolder = headerHolder.Substring(commaIndex + 2);
						} 
						else 
						{
							commaIndex = headerHolder.LastIndexOf(" ", maxLength - 1);
							if (commaIndex != -1) 
							{
								// The space itself is dropped here and replaced by the written
								// leading space.
								writer.WriteLine(headerHolder.Substring(0, commaIndex));
								writer.Write(" ");
								maxLength = Briderix.Mail.MailMessage.MaxEncodedLineLength - 1;
								headerHolder = headerHolder.Substring(commaIndex + 1);
							}
							else 
							{
								writer.WriteLine(headerHolder.Substring(0, maxLength));
								headerHolder = headerHolder.Substring(maxLength);
								maxLength = Briderix.Mail.MailMessage.MaxEncodedLineLength;
							}
						}
					}
				}
			}
			
			writer.Flush();
		}
	}

			
	/// <summary>
	/// Returns rawField unchanged when every character is ASCII, and null for a null field, which
	/// the writer then skips.
	/// </summary>
	static internal string HeaderEncoder(Briderix.Mail.HeaderField field, Encoding textEncoding) 
	{
		if (field == null) 
		{
			return null;
		}

		int i = 0;
		while (i < field.rawField.Length) 
		{
			char c = field.rawField[i];
			if (c > 127) 
			{
				return setMailMbcs(field, textEncoding);
			}
			i++;
		}

		return field.rawField;
	}

	/// <summary>
	/// Address fields are parsed so the mailbox and the display name are encoded separately. If
	/// parsing throws, the whole raw line is encoded instead.
	/// </summary>
	private static string setMailMbcs (Briderix.Mail.HeaderField field, Encoding textEncoding) 
	{
		if (IsToBCcCc(field.Name)) 
		{
			try 
			{
				MailAddressCollection addrs = new MailAddressCollection();
				addrs.Add(field.RawBody);
				MailAddressCollection retCollect = new MailAddressCollection();
				foreach(MailAddress mailAddr in addrs)
				{
					string addressBody = checkMailHeaderMbcs(mailAddr.User + "@" + mailAddr.Host, textEncoding);
					string displayName = checkMailHeaderMbcs(mailAddr.DisplayName, textEncoding);
					retCollect.Add(new MailAddress(addressBody, displayName));
				}

				return field.Name + ": " + retCollect.ToString();
			}
			catch (Exception) 
			{
				return checkMailHeaderMbcs(field.rawField, textEncoding);
			}
		} 
		else 
		{
			return checkMailHeaderMbcs(field.rawField, textEncoding);
		}
	}

	/// <summary>
	/// Encodes only the span from the first to the last non-ASCII character and keeps the ASCII
	/// text around it. For "Subject: Héllo world" in UTF-8, the prefix is "Subject: H", the span is
	/// "é" and the suffix is "llo world", giving "Subject: H=?utf-8?B?w6k=?=llo world".
	/// </summary>
	static internal string checkMailHeaderMbcs(string header, Encoding encode) 
	{
		if (header == null) 
		{ 
			return header; 
		}

		int prefix;
		int length = header.Length;
		for (prefix = 0; prefix < length; prefix++) 
		{
			char ch = header[prefix];
			int eightBit = 127;
			if (ch > eightBit) 
			{
				break;
			}
		}

		if (prefix == header.Length)
		{
			return header;
		}

		string prefixData = header.Substring(0, prefix);
		int postfix;
		for (postfix = header.Length - 1; postfix >= prefix; postfix--) 
		{
			if (header[postfix] > 127) 
			{
				break;
			}
		}

		string mbcsData = header.Substring(prefix, postfix - prefix + 1);
		string postfixData = header.Substring(postfix + 1);
		return prefixData + mbcsEncoder(mbcsData, encode) + postfixData;
	}

	internal static string mbcsEncoder(string mbcsData, Encoding encode) 
	{
		// An RFC 2047 encoded-word with B (base64) encoding, labeled with the encoding's WebName.
		string startString = "=?" + encode.WebName + "?B?";
		return startString + Convert.ToBase64String(encode.GetBytes(mbcsData)) + "?=";
	}

	internal static bool IsToBCcCc(string headerName) 
	{
		// "To" must match exactly; the other names match by prefix.
		return headerName.Equals("To", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("From", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("Cc", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("Reply-To", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("In-Reply-To", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("Sender", StringComparison.OrdinalIgnoreCase) ||
			headerName.StartsWith("Bcc", StringComparison.OrdinalIgnoreCase);
	}

	public override void Write(byte[] buffer, int offset, int count) 
	{
		if (this.writeStream == null) 
		{
			this.writeStream = new MemoryStream();
		}

		// Nothing is parsed here; lines are only read when Flush runs.
		this.writeStream.Write(buffer, offset, count);
		this.position = this.writeStream.Position;
	}

	public override void Flush() 
	{
		if (this.writeStream == null) 
		{
			return;
		}

		Stream receivedByteStream = this.writeStream;
		receivedByteStream.Position = 0;

		using (StreamReader reader = new StreamReader(this.writeStream, Briderix.Mail.Part.EncodingMap["headers"])) // or any 7-bit charset
		{
			string current = reader.ReadLine();
			// One leading empty line is skipped.
			if (string.IsNullOrEmpty(current)) 
			{
				current = reader.ReadLine();
			}

			while (current != null) 
			{
				// multi-line header
				string temp = reader.ReadLine();
				// A following line joins the current field if it starts with a space or tab or has
				// no colon. Indented lines lose their leading whitespace and join with one space,
				// so "To: a@x," then "\tb@y" becomes "To: a@x, b@y". Lines without a colon are
				// appended directly.
				while (!string.IsNullOrEmpty(temp) &&
					(temp[0] == ' ' || temp[0] == '\t' || temp.IndexOf(':') == -1)) 
					{
					if (temp[0] == ' ' || temp[0] == '\t') 
					{
						current += " ";
						current += temp.Substring(1).TrimStart(new char[0]);
					}
					else 
					{
						current += temp;
					}

					temp = reader.ReadLine();
				}

				// Add stores repeats in Duplicates and records bad lines in parseErrors, so one
				// malformed line does not stop parsing.
				this.headersReference.Add(current);
				current = temp;
			}
		}

		// read header fields
		this.writeStream = null;
		if (this.headersReference.ContainsKey("Content-Disposition")) 
		{
			this.setContentDisposition(this.headersReference["Content-Disposition"].RawBody);
		}

		if (this.headersReference.ContainsKey("Content-Type")) 
		{
			this.setContentType(this.headersReference["Content-Type"].RawBody);
		}

		// reset the date in case date parsing fails
		this.headersReference.ModifiedDate = DateTime.MinValue;
		if (this.headersReference.ContainsKey("Date")) 
		{
			// get the date header
			try 
			{
				string value = this.headersReference["Date"].Body;
				// If parsing fails, ModifiedDate stays MinValue, and Update then removes the Date
				// field.
				this.headersReference.ModifiedDate = Briderix.Mail.HeaderDictionary.ParseDate(value);
			}
			catch (Exception ex) 
			{
				this.headersReference.parseErrors.Add(ex);
			}

		}
	}

	#endregion

	#region Private Parsing Code
	// parses and sets the ContentType property, fixing several encoding problems
	void setContentType (string contentType) 
	{
		try 
		{
			// Removes spaces around "=", turns a leftover quoted-printable "=3D" into "=", and
			// removes backslashes.
			contentType = contentType.Replace(" = ", "=");
			contentType = contentType.Replace("=3D", "=");
			contentType = contentType.Replace("\\", "");
			if (contentType.StartsWith(";")) 
			{
				contentType = "text/plain" + contentType;
			} 
			else if (string.IsNullOrEmpty(contentType)) 
			{
				contentType = "text/plain";
			}

			// add quotes if the name parameter isn't quoted
			int nameIndex = contentType.IndexOf("name==?", StringComparison.OrdinalIgnoreCase);
			if (nameIndex != -1) 
			{
				// nameIndex + 5 is just after "name=", and + 7 skips past "name==?". So "a/b;
				// name==?x?B?y?=; c=d" quotes the value as "=?x?B?y?=".
				int nextPosition = contentType.IndexOf(";", nameIndex + 7);
				if (nextPosition != -1) 
				{
					contentType = contentType.Substring(0, nameIndex + 5) + "\"" + contentType.Substring(nameIndex + 5, nextPosition - nameIndex - 5) + "\"" + contentType.Substring(nextPosition);
				}
				else 
				{
					contentType = contentType.Substring(0, nameIndex + 5) + "\"" + contentType.Substring(nameIndex + 5) + "\"";
				}
			}

			// fix sendmail format
			string[] spl = contentType.Split(new string[] {"; name="}, StringSplitOptions.None);
			// When "; name=" occurs twice or more, only the first name is kept. For "text/plain;
			// charset=x; name=a; name=b", spl[0] is cut after its first ';', giving "text/plain;
			// name=a".
			if (spl.Length > 2) 
			{
				if (!spl[0].EndsWith(";")) 
				{
					int colon1 = spl[0].IndexOf(';') + 1;
					spl[0] = spl[0].Remove(colon1, spl[0].Length - colon1);
				}

				contentType = spl[0] + " name=" + spl[1];
				contentType = contentType.Trim();
				if (contentType.EndsWith(";")) 
				{
					contentType = contentType.Substring(0, contentType.Length - 1);
				}
			}

			//read ContentType
			this.headersReference.ContentType = new Briderix.Mail.ContentType(contentType);
		}
		catch (Exception ex) 
		{
			this.headersReference.parseErrors.Add(ex);
		}
	}

	// parses and sets the ContentDisposition property, fixing several encoding problems
	void setContentDisposition (string contentDisposition) 
	{
		try 
		{
			// For repeated "filename=", only the first value is kept, so "attachment; filename=a;
			// filename=b" becomes "attachment; filename=a".
			string[] spl = contentDisposition.Split(new string[] {"filename="}, StringSplitOptions.None);
			if (spl.Length > 2) 
			{
				contentDisposition = spl[0] + "filename=" + spl[1];

				contentDisposition = contentDisposition.Trim();
				if (contentDisposition.EndsWith(";")) 
				{
					contentDisposition = contentDisposition.Substring(0, contentDisposition.Length - 1);
				}
			}

			this.headersReference.ContentDisposition = new Briderix.Mail.ContentDisposition(contentDisposition);
		}
		catch (Exception ex) 
		{
			this.headersReference.parseErrors.Add(ex);
		}
	}
	#endregion
}
