namespace Briderix.Mail
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;
	using System.Net.Mail;
	using System.Globalization;

	/// <summary>
	/// A collection of header fiels, with additional properties for accessing and managing the message headers.
	/// </summary>
	public class HeaderDictionary : Dictionary <string, HeaderField> 
	{
		#region Member Variables
		internal List<Exception> parseErrors = new List<Exception>();
		internal DateTime modifiedTime = DateTime.MinValue;

		private Encoding encoding;
		private ContentType contentType;
		private ContentDisposition contentDisposition;
		internal const string DateFormatPadded = "ddd, dd MMM yyyy HH:mm:ss zz";

		/// <summary>
		/// Gets the <see cref="HeaderField"/>s that appear multiple times in a message.
		/// </summary>
		public List<HeaderField> Duplicates = new List<HeaderField>();
		#endregion

		#region Public Methods
		/// <summary>
		/// Keys compare case-insensitively, so "content-type" and "Content-Type" are the same
		/// field. Under the Japanese default code page 932 the "default" entry of Part.EncodingMap
		/// is used for header encoding; otherwise UTF-8.
		/// </summary>
		internal HeaderDictionary() : base (StringComparer.InvariantCultureIgnoreCase) 
		{
			if (Encoding.Default.CodePage == 932)
			{
				this.Encoding = Part.EncodingMap["default"];
			}
			else
			{
				this.Encoding = Encoding.UTF8;
			}
		}

		/// <summary>
		/// Adds the specified <see cref="HeaderField"/> to the headers collection.
		/// </summary>
		/// <param name="key">The key of the <paramref name="value"/> to add.</param>
		/// <param name="value">The <see cref="HeaderField"/> to add to the headers.</param>
		public new void Add(string key, HeaderField value) 
		{
			base.Add(key, value);
		}

		/// <summary>
		/// Adds the specified header to the <see cref="HeaderDictionary"/>.
		/// </summary>
		/// <param name="headerLine">The header to add to the <see cref="HeaderDictionary"/>.</param>
		/// <returns>The <see cref="HeaderField"/> that has just been added to the <see cref="HeaderDictionary"/>.</returns>
		/// <remarks>
		///		<para>
		///			An exception is returned if the <paramref name="headerLine"/> isn't formatted properly.
		///		</para>
		///		<para>
		///			Duplicate header fields are stored in the <see cref="Duplicates"/> collection.
		///		</para>
		/// </remarks>
		/// <seealso cref="HeaderDictionary.Duplicates"/>
		public HeaderField Add (string headerLine) 
		{
			// Parse failures are recorded in parseErrors and null is returned, so callers must
			// check for null instead of catching an exception.
			try 
			{
				HeaderField header = new HeaderField(headerLine);
				// The first field with a given name goes in the dictionary; every later one with
				// the same name goes to Duplicates, so a second "Received" line is kept rather
				// than overwriting the first.
				if (!this.ContainsKey(header.Name)) 
				{
					this.Add(header.Name, header);
				} 
				else 
				{
					this.Duplicates.Add(header);
				}
				return header;
			} 
			catch (Exception ex) 
			{
				this.parseErrors.Add(ex);
				return null;
			}
		}

		/// <summary>
		/// Removes all header fields from the <see cref="HeaderDictionary"/>, including <see cref="HeaderDictionary.Duplicates"/>.
		/// </summary>
		public new void Clear() 
		{
			// Resetting modifiedTime to MinValue makes Update drop the Date field until a new date
			// is set.
			this.modifiedTime = DateTime.MinValue;
			this.contentType = null;
			this.contentDisposition = null;

			this.Duplicates.Clear();
			base.Clear();
		}

		
		/// <summary>
		/// Gets the size of headers, in bytes.
		/// </summary>
		/// <value>The size of headers, in bytes.</value>
		public long Length 
		{
			get 
			{
				// Length serializes the whole header block on each call, including the trailing
				// blank line, so it is not a cheap property.
				byte[] bytes = this.ToArray();
				return bytes.Length;
			}
		}

		internal HeaderDictionary Copy() 
		{
			// Copy re-parses each raw line through Add rather than sharing HeaderField objects,
			// while Duplicates are shared by reference with the source.
			HeaderDictionary headers = new HeaderDictionary();
			foreach (HeaderField item in this.Values) 
			{
				headers.Add(item.rawField);
			}

			foreach (HeaderField item in this.Duplicates) 
			{
				headers.Duplicates.Add(item);
			}

			// Fetching by code page gives the copy its own Encoding object instead of the source's
			// instance.
			headers.Encoding = Encoding.GetEncoding(this.Encoding.CodePage);
			if (this.contentDisposition != null) 
			{
				headers.contentDisposition = this.contentDisposition.Clone() as ContentDisposition;
			}

			if (this.contentType != null) 
			{
				headers.contentType = this.contentType.Clone() as ContentType;
			}

			// The copy keeps the same date, so its Update rewrites the same Date field.
			headers.modifiedTime = this.modifiedTime;
			return headers;
		}

		/// <summary>
		/// Gets or sets the character encoding to use when generating encoded presentations of header field values.
		/// </summary>
		public Encoding Encoding 
		{
			get 
			{
				return encoding;
			}

			set 
			{
				encoding = value;
			}
		}
		#endregion

		#region Internal Properties and Methods

		internal DateTime ModifiedDate 
		{
			get 
			{
				return modifiedTime;
			}

			set 
			{
				modifiedTime = value;
			}
		}

		internal static DateTime ParseDate (string value) 
		{
			// Everything from the last "(" onward is cut, so a trailing comment such as "(PST)" is
			// removed before parsing.
			int paren = value.LastIndexOf('(');
			if (paren > -1) 
			{
				value = value.Substring(0, paren);
			}
			
			// Text after the last digit is dropped, removing a zone name such as "GMT" or "EST" at
			// the end.
			int lastNumber = value.LastIndexOfAny(new char[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9'});
			if (lastNumber > -1) 
			{
				value = value.Substring(0, lastNumber + 1);
			}

			// Only one pass is made, so runs of three or more spaces are only partly collapsed.
			value = value.Replace("  ", " ");
			int lastSpace = value.LastIndexOf(' ');
			// A bare four-digit offset gets a "+": "Tue, 1 Jan 2008 10:00:00 0100" becomes "...
			// +0100".
			if (lastSpace == value.Length - 5) 
			{
				value = value.Insert(lastSpace + 1, "+");
			}

			if (value.Contains("GMT ")) 
			{
				value = value.Replace("GMT ", "");
			}

			string[] formats = new string[] {"ddd, d MMM yyyy H:mm:ss zzz", "ddd, d MMM yyyy H:mm:ss", "d MMM yyyy H:mm:ss zzz", "ddd, d MMM yyyy gg H:mm:ss zzz", "d MMM yy H:mm zzz"};
			// Any value that fits none of these formats throws FormatException; the caller records
			// it in parseErrors.
			return DateTime.ParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite);
		}
		#endregion

		#region Public Properties and Methods
		/// <summary>
		/// Gets the body of the header field.
		/// </summary>
		/// <param name="name">The name of the header field.</param>
		/// <returns>The body of the header field.</returns>
		public string GetValue (string name) 
		{
			HeaderField header;
			if(this.TryGetValue(name, out header))
			{
				return header.Value;
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Sets the value of the specified header field.
		/// </summary>
		/// <param name="name">The name of the header field.</param>
		/// <param name="value">The body for the header.</param>
		public void SetValue(string name, string value) 
		{
			// A null or empty value removes the field instead of storing an empty header.
			if (string.IsNullOrEmpty(value))
			{
				this.Remove(name);
			}
			else
			{
				this[name] = new HeaderField(name, value);
			}
		}

		/// <summary>
		/// Updates the <see cref="HeaderField.Body"/> of a few special fields before they are used.
		/// </summary>
		public void Update() 
		{
			// Update regenerates Content-Type, Content-Disposition and Date from the typed
			// properties, so any text set directly on those fields is overwritten or removed here.
			if (contentType != null) 
			{
				this["Content-Type"] = new HeaderField("Content-Type", contentType.ToString());
			}
			else
			{
				this.Remove("Content-Type");
			}

			if (contentDisposition != null) 
			{
				this["Content-Disposition"] = new HeaderField("Content-Disposition", contentDisposition.ToString());
			}
			else
			{
				this.Remove("Content-Disposition");
			}

			if (modifiedTime.Ticks == DateTime.MinValue.Ticks) 
			{
				this.Remove("Date");
			} 
			else 
			{
				this["Date"] =
					new HeaderField("Date", FormatDate(modifiedTime));

			}
		}

		/// <summary>
		/// Formats a date as mail dates require. "zzz" gives the offset of the date itself, such as
		/// "+05:30", and the colon is removed, giving "+0530".
		/// </summary>
		internal static string FormatDate(DateTime time)
		{
			string date = new DateTimeOffset(time).ToString("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
			return date.Remove(date.Length - 3, 1);
		}
		#endregion

		#region Pre-specified, user-friendly properties
		internal string Bcc 
		{
			get 
			{
				return GetBody ("Bcc");
			}

			set 
			{
				SetBody("Bcc", value);
			}
		}

		internal string Cc 
		{
			get 
			{
				return GetBody ("Cc");
			}

			set 
			{
				SetBody("Cc", value);
			}
		}

		internal string ContentId 
		{
			get 
			{
				return this.GetValue("Content-ID");
			}

			set 
			{
				this.SetValue("Content-ID", value);
			}
		}

		internal string From 
		{
			get 
			{
				return GetBody ("From");
			}

			set 
			{
				SetBody("From", value);
			}
		}

		internal Priority Priority 
		{
			get 
			{
				string header = this.GetValue("X-Priority");
				switch(header)
				{
					case "1" :
						return Priority.Highest;
					case "2" :
						return Priority.High;
					case "3" :
						return Priority.Normal;
					case "4" :
						return Priority.Low;
					case "5" :
						return Priority.Lowest;
					default:
						return Priority.None;
				}

			}

			set 
			{
				// The field is removed first, so setting Priority.None always leaves no X-Priority
				// field.
				this.Remove("X-Priority");
				if (value == Priority.None) 
				{
					this.Remove("X-Priority");
				} 
				else 
				{
					// The numeric value of the enum is written, so the X-Priority digits 1 to 5
					// map back to the same members in the getter.
					this.SetValue("X-Priority", ((int) value).ToString());
				}
			}
		}

		internal string Sender 
		{
			get 
			{
				return GetBody ("Sender");
			}

			set 
			{
				SetBody("Sender", value);
			}
		}

		internal string ReplyTo 
		{
			get 
			{
				return GetBody ("Reply-To");
			}

			set 
			{
				SetBody("Reply-To", value);
			}
		}

		internal string To 
		{
			get 
			{
				return GetBody ("To");
			}

			set 
			{
				SetBody("To", value);
			}
		}
		#endregion

		#region IO-related

		/// <overloads>
		///		<summary>
		///			Gets the specified headers encoded as a <see cref="System.Byte"/> <see cref="Array"/>.
		///		</summary>
		///		<returns>
		///			The specified headers encoded as a <see cref="System.Byte"/> <see cref="Array"/>.
		///		</returns>
		/// </overloads>
		public byte[] ToArray() 
		{
			// Create a memory stream for the return value
			using (MemoryStream ms = new MemoryStream()) 
			{
				// create a special stream for reading the headers as bytes
				using (Stream stream = this.OpenStream()) 
				{
					Part.CopyStream(stream, ms);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		///		Gets the specified headers as a string.
		/// </summary>
		/// <param name="encode">
		///		<b>true</b> to encode the string using the body encoding and replace non-ascii bytes with ?, or <b>false</b> to return a human readable string (as stored in memory).
		/// </param>
		/// <returns>
		///		The specified header fields encoded as a string.
		/// </returns>
		public string ToString(bool encode) 
		{
			if(encode)
			{
				// Bytes are decoded as ASCII, so anything outside 7-bit becomes "?".
				return Encoding.ASCII.GetString(ToArray());
			}
			else
			{
				// Update runs first, so the output reflects the current typed Content-Type,
				// Disposition and Date.
				this.Update();
				StringBuilder sb = new StringBuilder();
				foreach (HeaderField field in this.Values) 
				{
					sb.AppendLine(field.ToString());
				}

				foreach (HeaderField field in this.Duplicates) 
				{
					sb.AppendLine(field.ToString());
				}

				return sb.ToString();
			}
		}
		#endregion

		#region Private Methods
		private string GetBody (string headerName) 
		{
			HeaderField header;
			if(this.TryGetValue(headerName, out header))
			{
				return header.Body;
			}
			else
			{
				return string.Empty;
			}
		}

		private void SetBody (string headerName, string newValue) 
		{
			if(string.IsNullOrEmpty(newValue))
			{
				this.Remove(headerName);
			}
			else
			{
				this[headerName] = new HeaderField(headerName, newValue);
			}
		}
		#endregion

		#region Internal Stuff
		internal ContentType ContentType 
		{
			get 
			{
				return contentType;
			}

			set 
			{
				contentType = value;
			}
		}

		internal ContentDisposition ContentDisposition 
		{
			get 
			{
				return contentDisposition;
			}

			set 
			{
				contentDisposition = value;
			}

		}

		/// <summary>
		/// Order matters: multipart wins first, then any non-inline disposition becomes an
		/// attachment before the media type is inspected.
		/// </summary>
		internal Part CreateBodyPart () 
		{
			if(this.ContentType != null)
			{
				if(this.ContentType.MediaType.StartsWith("multipart", StringComparison.OrdinalIgnoreCase) == true)
				{
					return new Multipart(this);
				}
				else
				{
					if(this.ContentDisposition != null && !this.ContentDisposition.Inline)
					{
						return new Attachment(this);
					}
					else if(this.ContentType.MediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase) == true)  //is attachment but encoded  or base 64
					{
						// A message/rfc822 part carried as base64 or quoted-printable is treated
						// as an attachment; otherwise it is parsed as an embedded message.
						if(this.ContainsKey("Content-Transfer-Encoding"))
						{
							if(this["Content-Transfer-Encoding"].Value.Equals("base64", StringComparison.OrdinalIgnoreCase) == true ||
								this["Content-Transfer-Encoding"].Value.Equals("quoted-printable", StringComparison.OrdinalIgnoreCase) == true)
							{
								return new Attachment(this);
							}
						}

						return new Messagepart(this);
					}
					else if(this.ContentType.MediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase) == true)
					{
						return new Htmlpart(this);
					}
					else if(this.ContentType.MediaType.StartsWith("text", StringComparison.OrdinalIgnoreCase) == true)
					{
						return new Textpart(this);
					}
					else if(this.ContentDisposition == null && this.ContentType.MediaType.StartsWith("application", StringComparison.OrdinalIgnoreCase) == true) //content disposition = inline will be left as resource
					{
						return new Attachment(this);
					}
					else if(this.ContentDisposition != null && this.ContentDisposition.Inline == true)
					{
						return new Resource(this);
					}

				}
			}
			else
			{
				// With no Content-Type the part defaults to plain text.
				return new Textpart(this);
			}

			// Any media type not matched above becomes a Resource.
			return new Resource(this);
		}

		internal Stream OpenStream() 
		{
			return this.OpenStreamWithBcc(false);
		}
		internal Stream OpenStreamWithBcc(bool encodeBcc) 
		{
			return new HeaderStream(this, encodeBcc);
		}

		internal TransferEncoding TransferEncoding
		{
			get
			{
				if(this.ContainsKey("Content-Transfer-Encoding"))
				{
					string header = this["Content-Transfer-Encoding"].Value;
					if(header.Equals("7bit", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.SevenBit;
					}
					else if(header.Equals("8bit", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.EightBit;
					}
					else if(header.Equals("binary", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.Binary;
					}
					else if(header.Equals("quoted-printable", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.QuotedPrintable;
					}
					else if(header.Equals("base64", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.Base64;
					}
					else if(header.Equals("uuencode", StringComparison.OrdinalIgnoreCase))
					{
						return TransferEncoding.Uuencode;
					}
				}

				return TransferEncoding.None;
			}
			set
			{
				if(value == TransferEncoding.None)
				{
					this.Remove("Content-Transfer-Encoding");
					return;
				}

				string header = string.Empty;
				switch(value)
				{
					case TransferEncoding.SevenBit :
						header = "7bit";
						break;
					case TransferEncoding.EightBit :
						header = "8bit";
						break;
					case TransferEncoding.Binary :
						header = "binary";
						break;
					case TransferEncoding.QuotedPrintable :
						header = "quoted-printable";
						break;
					case TransferEncoding.Base64 :
						header = "base64";
						break;
					case TransferEncoding.Uuencode :
						header = "uuencode";
						break;
				}

				if(this.ContainsKey("Content-Transfer-Encoding"))
				{
					// An existing field is updated in place rather than replaced.
					this["Content-Transfer-Encoding"].Value = header;
				}
				else
				{
					this.Add("Content-Transfer-Encoding", new HeaderField("Content-Transfer-Encoding", header));
				}
			}
		}
		#endregion
	}
}
