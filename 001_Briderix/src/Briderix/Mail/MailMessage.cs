using System;
using System.Collections.Specialized;
using System.Text;
using System.IO;
using System.Net.Mime;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Permissions;
using Briderix.Common;

namespace Briderix.Mail
{
	#region Class MailMessage

	/// <summary>
	/// Represents a MIME message.
	/// </summary>
	[Serializable]
	[LicenseProvider(typeof(System.ComponentModel.LicenseProvider))]
	public class MailMessage : Multipart, ISerializable
	{
		#region Private

		/// <summary>
		/// The serialization key is shared by GetObjectData and the serialization constructor.
		/// Changing it breaks reading data stored under the old key.
		/// </summary>
		private const string EncodedBytesKey = "EncodedBytes";

		private ContentType savedContentType;

		private void ValidateLicense()
		{
			Briderix.Common.LicenseManager.CheckLicense(typeof(MailMessage));
		}

		/// <summary>
		/// Returns the MIME resource version of the specified AlternateView object.
		/// </summary>
		/// 
		/// <param name="alternateView">The alternate view.</param>
		/// <returns>The MIME resource version of the specified AlternateView object.</returns>
		Resource CreateResource(System.Net.Mail.AlternateView alternateView)
		{
			// The content stream is copied from its current position, and the text is decoded with
			// the declared charset, falling back to ASCII.
			MemoryStream stream = new MemoryStream();

			// copy content stream to memory stream
			Part.CopyStream(alternateView.ContentStream, stream);

			Resource newPart;

			// determine the charset encoding
			Encoding encoding =
				!String.IsNullOrEmpty(alternateView.ContentType.CharSet) ?
				Encoding.GetEncoding(alternateView.ContentType.CharSet) :
				Encoding.ASCII;

			// Only an exact "text/html" match becomes an Htmlpart. Other text types become
			// Textpart, and anything else stays binary.
			if (alternateView.ContentType.MediaType == "text/html")
			{
				// the resource is an HTML page
				newPart = new Htmlpart(encoding.GetString(stream.ToArray()));
			}
			else if (alternateView.ContentType.MediaType.StartsWith("text"))
			{
				// the resource is plain text
				newPart = new Textpart(encoding.GetString(stream.ToArray()));
			}
			else
			{
				// the resource is a general binary resource
				newPart = new Resource(stream.ToArray());
			}

			// The content type is copied through its string form, so the new part does not share
			// the source object.
			newPart.ContentType = new ContentType(alternateView.ContentType.ToString());
			newPart.TransferEncoding = ConvertTransferEncoding(alternateView.TransferEncoding);

			return newPart;
		}

		/// <summary>
		/// Creates the child structure for a multipart message, parsing "parameter" stream.
		/// </summary>
		/// 
		/// <param name="parameters">A StringCollection of parameters being parsed.</param>
		/// <param name="multipart">The multipart message to contain the resulting structure.</param>
		void CreateStructure(StringCollection parameters, Multipart multipart)
		{
			// Leading items that start with "(" are child parts, and the first item that does not
			// is the multipart subtype. Example: (("TEXT" ...)("TEXT" ...) "ALTERNATIVE") gives
			// two children and "multipart/alternative", lowercased because the subtype was quoted.
			int firstIndex;

			// get index of first non multipart
			for (firstIndex = 0; firstIndex < parameters.Count; firstIndex++)
			{
				if (!parameters[firstIndex].StartsWith("("))
				{
					break;
				}
			}

			// create all multipart structures
			for (int i = 0; i < firstIndex; i++)
			{
				StringCollection param = GetParameters(parameters[i]);

				// A child whose own first item is a list is itself a multipart, so it is added
				// first and then filled recursively.
				if (param[0].StartsWith("("))
				{
					// nested multipart message
					Multipart _multipart = new Multipart();

					multipart.Parts.Add(_multipart);
					CreateStructure(param, _multipart);
				}
				else
				{
					// create a resource
					CreateResource(param, multipart);
				}
			}

			if (firstIndex < parameters.Count && !String.IsNullOrEmpty(parameters[firstIndex]))
			{
				// the media subtype of a multipart message
				multipart.ContentType.MediaType = "multipart/" + parameters[firstIndex];
			}

			// The parameter list after the subtype and the optional list two places later are
			// parsed only to check their format. Their values are not kept.
			if (firstIndex + 1 < parameters.Count && !String.IsNullOrEmpty(parameters[firstIndex + 1]))
			{
				// the body parameter parenthesized list
				GetParameters(parameters[firstIndex + 1]);
			}

			if (firstIndex + 2 >= parameters.Count)
			{
				return;
			}

			if (String.IsNullOrEmpty(parameters[firstIndex + 2]))
			{
				return;
			}

			if (parameters[firstIndex + 2][0] != '(')
			{
				return;
			}

			GetParameters(parameters[firstIndex + 2]);
		}

		/// <summary>
		/// Creates a resource, parsing "parameters" stream into a part; adds the part to the "multipart" argument.
		/// </summary>
		/// 
		/// <param name="parameters">A StringCollection of parameters being parsed.</param>
		/// <param name="multipart">The Multipart to which the contents of "parameters" should be added.</param>
		void CreateResource(StringCollection parameters, Multipart multipart)
		{
			ContentType type = null;
			string id = null;
			string description = null;
			string encoding = null;
			ContentDisposition disposition = null;
			// The indices follow a fixed layout that GetParameters produces: 0 type, 1 subtype, 2
			// type parameter list, 3 ID, 4 description, 5 transfer encoding, 6 size. The
			// disposition therefore sits at 8 for most parts, at 9 for TEXT (one extra field), and
			// at 11 for MESSAGE/RFC822 (three extra fields).
			int currentIndex = 7;

			// A four-item list whose first item is a bare multipart subtype gets "multipart"
			// inserted in front, so index 0 and 1 hold type and subtype as in every other list.
			if (parameters.Count == 4)
			{
				if (parameters[0].Equals("mixed", StringComparison.OrdinalIgnoreCase) ||
					parameters[0].Equals("alternative", StringComparison.OrdinalIgnoreCase) ||
					parameters[0].Equals("related", StringComparison.OrdinalIgnoreCase))
				{
					// fix for hotmail messages
					parameters.Insert(0, "multipart");
				}
			}

			if (parameters.Count > 1)
			{
				// create the resource type
				type = new ContentType(parameters[0].ToLowerInvariant() + "/" + parameters[1].ToLowerInvariant());
			}

			if (parameters.Count > 2 && !String.IsNullOrEmpty(parameters[2]))
			{
				StringCollection list = GetParameters(parameters[2]);

				// read the type parameters
				for (int pairIndex = 0; pairIndex < list.Count; pairIndex += 2)
				{
					// GetParameters lowercases quoted strings, so these lowercase labels match
					// "CHARSET" or "NAME" in the source. The list is read in name/value pairs.
					switch (list[pairIndex])
					{
						case "charset":
							type.CharSet = list[pairIndex + 1];
							break;
						case "name":
							type.Name = list[pairIndex + 1];
							break;
					}
				}
			}

			if (parameters.Count > 3 && !String.IsNullOrEmpty(parameters[3]))
			{
				// read the ID (as specified by CID in RFC 2392)
				id = parameters[3];
			}

			if (parameters.Count > 4 && !String.IsNullOrEmpty(parameters[4]))
			{
				// read the optional description
				description = parameters[4];
			}

			if (parameters.Count > 5 && !String.IsNullOrEmpty(parameters[5]))
			{
				// read the transfer encoding
				encoding = parameters[5];
			}

			// OrdinalIgnoreCase is needed here because quoted values were already lowercased by
			// GetParameters, while unquoted atoms keep their case.
			if (parameters[0].Equals("MESSAGE", StringComparison.OrdinalIgnoreCase) &&
				parameters[1].Equals("RFC822", StringComparison.OrdinalIgnoreCase))
			{
				// skip the envelope and body size
				currentIndex += 3;
			}
			else if (parameters[0].Equals("TEXT", StringComparison.OrdinalIgnoreCase))
			{
				// skip the body size
				currentIndex += 1;
			}

			currentIndex++;

			if (parameters.Count > currentIndex && !String.IsNullOrEmpty(parameters[currentIndex]))
			{
				StringCollection list = GetParameters(parameters[currentIndex]);

				if (list.Count > 0)
				{
					// read the disposition type
					disposition = new ContentDisposition(list[0]);
				}

				if (list.Count > 1 && (!String.IsNullOrEmpty(list[1])))
				{
					StringCollection sublist = GetParameters(list[1]);

					// read the disposition parameters
					for (int pairIndex = 0; pairIndex < sublist.Count; pairIndex += 2)
					{
						switch (sublist[pairIndex])
						{
							case "filename":
								disposition.FileName = sublist[pairIndex + 1];
								break;
						}
					}
				}
			}

			currentIndex++;

			// skip MD5 hash parameter
			currentIndex++;

			Resource resource = null;

			if (disposition != null && disposition.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase))
			{
				// the resource is an explicit attachment
				resource = new Attachment();
				(resource as Attachment).ContentDisposition = disposition;
			}
			else if (type.MediaType.StartsWith("application"))
			{
				// the resource is an application data type resource
				resource = new Attachment();
				(resource as Attachment).ContentDisposition = disposition;
			}
			else if (type.MediaType.StartsWith("text/plain"))
			{
				// the resource is a plain text body (unencoded/guessed)
				resource = new Textpart((string)null);
			}
			else if (type.MediaType.StartsWith("text/html"))
			{
				// the resource is an HTML body (unencoded/guessed)
				resource = new Htmlpart((string)null);
			}
			else if (type.MediaType.StartsWith("message/rfc822"))
			{
				// the resource is a message
				MailMessage message = new MailMessage();

				resource = new Messagepart();
				(resource as Messagepart).Content = message;

				// The nested part structure of an embedded message is always read from index 8,
				// whatever currentIndex holds.
				StringCollection messageParams = GetParameters(parameters[8]);

				if (messageParams[0].StartsWith("("))
				{
					CreateStructure(messageParams, message);
				}
				else
				{
					CreateResource(messageParams, message);
				}
			}
			else
			{
				// the resource is a standard resource with no disposition
				resource = new Resource();
				resource.ContentId = id;
			}

			if (type != null)
			{
				resource.ContentType = type;
			}

			if (description != null)
			{
				resource.Headers.SetValue("Content-Description", description);
			}

			if (encoding != null)
			{
				resource.Headers.SetValue("Content-Transfer-Encoding", encoding);
			}

			multipart.Parts.Add(resource);
		}

		/// <summary>
		/// Converts the specified message.
		/// </summary>
		/// 
		/// <param name="message">The message.</param>
		private void Convert(System.Net.Mail.MailMessage message)
		{
			// set the message body
			Textpart textBody;

			if (message.IsBodyHtml)
				textBody = new Htmlpart(message.Body);
			else
				textBody = new Textpart(message.Body);

			textBody.Encoding = message.BodyEncoding;

			// set the message view
			if (message.AlternateViews.Count > 0)
			{
				// set the alternative resource
				Multipart messageView = new Multipart(Multipart.Alternative);
				this.Parts.Add(messageView);

				// The views are added first and Body last. Under multipart/alternative, where the
				// last part is preferred, Body ranks highest.
				foreach (System.Net.Mail.AlternateView view in message.AlternateViews)
				{
					// set the related resource
					if (view.LinkedResources.Count > 0)
					{
						Multipart viewResource = new Multipart(Multipart.Related);
						messageView.Parts.Add(viewResource);
						viewResource.Parts.Add(CreateResource(view));

						// set the embedded resource
						foreach (System.Net.Mail.LinkedResource linkedResource in view.LinkedResources)
						{
							MemoryStream resourceStream = new MemoryStream();
							try
							{
								Part.CopyStream(linkedResource.ContentStream, resourceStream);

								Resource resource = new Resource(resourceStream.ToArray());
								resource.ContentId = linkedResource.ContentId;
								resource.ContentType = new ContentType(linkedResource.ContentType.ToString());
								resource.TransferEncoding = ConvertTransferEncoding(linkedResource.TransferEncoding);

								viewResource.Parts.Add(resource);
							}
							finally
							{
								resourceStream.Dispose();
							}
						}
					}
					else
					{
						// set the simple embedded resource
						messageView.Parts.Add(CreateResource(view));
					}
				}

				// add the textual message body to the message view
				messageView.Parts.Add(textBody);
			}
			else
			{
				// the message body is the only resource
				Parts.Add(textBody);
			}

			// set the message attachments
			foreach (System.Net.Mail.Attachment attachment in message.Attachments)
			{
				MemoryStream stream = new MemoryStream();
				try
				{
					Part.CopyStream(attachment.ContentStream, stream);
					// The source attachment stream is rewound so the System.Net attachment can
					// still be read after the copy.
					attachment.ContentStream.Position = 0;

					Attachment attachmentPart = new Attachment(stream.ToArray(), attachment.Name);
					attachmentPart.TransferEncoding = ConvertTransferEncoding(attachment.TransferEncoding);

					Attachments.Add(attachmentPart);

				}
				finally
				{
					stream.Dispose();
				}
			}

			// simple headers

			Bcc = message.Bcc.ToString();
			Cc = message.CC.ToString();
			if (message.From != null)
				From = message.From.ToString();

			// Headers are added as raw "name: value" lines, alongside the ones the properties
			// below set.
			foreach (string name in message.Headers.Keys)
				Headers.Add(name + ": " + message.Headers[name]);

			// Any other priority value leaves the default in place.
			switch (message.Priority)
			{
				case System.Net.Mail.MailPriority.High:
					Priority = Priority.High;
					break;
				case System.Net.Mail.MailPriority.Low:
					Priority = Priority.Low;
					break;
				case System.Net.Mail.MailPriority.Normal:
					Priority = Priority.Normal;
					break;
			}

			if (message.ReplyTo != null)
				ReplyTo = message.ReplyTo.ToString();

			if (message.Sender != null)
				Sender = message.Sender.ToString();

			Subject = message.Subject;

			// The subject encoding is applied to the whole header collection, not only to Subject.
			if (message.SubjectEncoding != null)
				Headers.Encoding = message.SubjectEncoding;

			To = message.To.ToString();
		}

		/// <summary>
		/// Converts the transfer encoding.
		/// </summary>
		/// 
		/// <param name="type">The transfer encoding type.</param>
		/// <returns></returns>
		TransferEncoding ConvertTransferEncoding(System.Net.Mime.TransferEncoding type)
		{
			// EightBit and any unknown value map to None.
			switch (type)
			{
				case System.Net.Mime.TransferEncoding.Base64:
					return TransferEncoding.Base64;
				case System.Net.Mime.TransferEncoding.QuotedPrintable:
					return TransferEncoding.QuotedPrintable;
				case System.Net.Mime.TransferEncoding.SevenBit:
					return TransferEncoding.SevenBit;
				default:
					return TransferEncoding.None;
			}
		}

		/// <summary>
		/// Gets the parameters.
		/// </summary>
		/// 
		/// <param name="value">The value.</param>
		/// <returns></returns>
		StringCollection GetParameters(string value)
		{
			StringCollection parameters = new StringCollection();
			value = value.Trim();

			if (!value.StartsWith("("))
			{
				// we had better be an error
				throw new FormatException();
			}

			if (!value.EndsWith(")"))
			{
				throw new FormatException();
			}

			// The outer parentheses are removed once. Each loop pass then consumes one token from
			// the front of the remaining text.
			value = value.Substring(1, value.Length - 2).Trim();

			while (value.Length > 0)
			{
				switch (value[0])
				{
					case '"':
						{
							// a simple quoted-string

							int quoteIndex = value.IndexOf('"', 1);

							if (quoteIndex == -1)
							{
								throw new FormatException();
							}

							// Quoted strings are lowercased and stored without quotes, and no
							// escapes are handled. Example: ("TEXT" "PLAIN" ("CHARSET" "US-ASCII")
							// NIL 12) yields text, plain, ("CHARSET" "US-ASCII"), an empty entry,
							// and 12.
							parameters.Add(value.Substring(1, quoteIndex - 1).ToLowerInvariant());

							if (value.Length > quoteIndex + 1)
							{
								value = value.Substring(quoteIndex + 1).Trim();
							}
							else
							{
								value = String.Empty;
							}

							break;
						}
					// Nested lists are kept verbatim, parentheses included, so callers can pass
					// them back to GetParameters. Parentheses inside quoted strings do not count
					// toward the balance.
					case '(':
						{
							// a parameter list-- we need to find the cosure
							int balance = 1;
							int index = 1;
							bool inString = false;

							while (balance > 0)
							{
								if (inString)
								{
									if (value[index] == '"')
									{
										inString = false;
									}
								}
								else
								{
									if (value[index] == '"')
									{
										inString = true;
									}
									else if (value[index] == '(')
									{
										balance++;
									}
									else if (value[index] == ')')
									{
										balance--;
									}
								}

								index++;
							}

							parameters.Add(value.Substring(0, index));

							if (value.Length > index + 1)
							{
								value = value.Substring(index).Trim();
							}
							else
							{
								value = String.Empty;
							}

							break;
						}
					// NIL becomes an empty entry so the positions of later fields stay aligned.
					// Four characters, the token and one following space, are consumed.
					case 'N':
						{
							// a NIL, which is either NIL, or NIL[(someting)]

							parameters.Add(String.Empty);

							if (value.Length > 3)
							{
								value = value.Substring(4).Trim();
							}
							else
							{
								value = String.Empty;
							}

							break;
						}
					// Unquoted atoms keep their original case and end at the first space.
					default:
						{
							// a straight up atom-- get until we hit a space
							int atomEnd = value.IndexOf(" ");

							if (atomEnd == -1)
							{
								parameters.Add(value);
								value = String.Empty;
							}
							else
							{
								parameters.Add(value.Substring(0, atomEnd));
								value = value.Substring(atomEnd).Trim();
							}

							break;
						}
				}
			}

			return parameters;
		}

		#endregion

		#region Public

		/// <summary>
		/// Gets the most efficient encoding for the part.
		/// </summary>
		/// 
		/// <value></value>
		public TransferEncoding BitEncoding
		{
			get
			{
				return GetTransferEncoding();
			}
		}

		/// <summary>
		/// Gets or sets whether the mail adheres to MIME (Multipurpose Internet Mail Extensions) v1.0.
		/// </summary>
		/// 
		/// <value></value>
		public bool IsMime
		{
			get
			{
				// The message counts as MIME if either the version header or a content type is
				// present.
				return (Headers.ContainsKey("MIME-Version") || ContentType != null);
			}
			set
			{
				if (value)
				{
					if (ContentType == null)
						ContentType = savedContentType;

					Headers["MIME-Version"] = new HeaderField("MIME-Version", "1.0");
				}
				else
				{
					// The content type is saved so that setting IsMime back to true restores the
					// same object. When a content type is already present, the saved one is
					// ignored.
					savedContentType = ContentType;

					ContentType = null;
					Headers.Remove("MIME-Version");
				}
			}
		}

		/// <summary>
		/// Initializes an email message from a stream.
		/// </summary>
		/// 
		/// <param name="encodedStream">The stream containing an encoded email message.</param>
		public void Open(Stream encodedStream)
		{
			using (Stream stream = GetEncodingStream())
			{
				Part.CopyStream(encodedStream, stream);
			}
		}

		/// <summary>
		/// Initializes an email message from a file.
		/// </summary>
		/// 
		/// <param name="filePath">The file containing an encoded email message.</param>
		/// <example>
		/// <code>// create new message
		///MailMessage message = new MailMessage();
		///
		///// specify path of message on disk
		///string messagePath = @"messages\open.eml";
		///
		///// read message from disk and hydrate message object
		///message.Open(messagePath);
		///
		///// write message from object to disk
		///message.Save(messagePath);</code>
		/// </example>
		public void Open(string filePath)
		{
			// open the message for reading
			using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			{
				// open the message object
				Open(stream);
			}
		}

		/// <summary>
		/// Saves an email message to a stream.
		/// </summary>
		/// 
		/// <param name="encodedStream">The stream in which to save the encoded email message.</param>
		public void Save(Stream encodedStream)
		{
			using (Stream stream = CreateEncodingStream(true))
			{
				Part.CopyStream(stream, encodedStream);
			}
		}

		/// <summary>
		/// Saves an email message to a file.
		/// </summary>
		/// 
		/// <param name="filePath">The file to which to save the email message.</param>
		/// <example>
		/// <code>// create a new message
		///MailMessage message = new MailMessage(
		///	String.Empty, // text version of body [default]
		///	"<strong>HTML</strong>",
		///	new FileInfo[] { new FileInfo(@"images\circle.gif") }
		///);
		///
		///// set the message fields to defaults
		///message.Subject = "Secretive Message";
		///message.Date = DateTime.Now;
		///
		///// specify path of message on disk
		///string messagePath = @"messages\save.eml";
		///
		///// write message from object to disk
		///message.Save(messagePath);
		///
		///// overwrite our object's contents
		///message.Clear();
		///
		///// read message from disk and hydrate message object
		///message.Open(messagePath);</code>
		/// </example>
		public void Save(string filePath)
		{
			// open the message for writing
			using (FileStream stream = new FileStream(filePath, FileMode.Create))
			{
				Save(stream);
			}
		}

		/// <summary>
		/// Gets a stream that encodes the message content.
		/// </summary>
		/// 
		/// <returns></returns>
		public override Stream GetContentEncodingStream()
		{
			// Non-MIME messages emit only the concatenated part bodies, without MIME part headers.
			if (IsMime)
				return new PartEncodingStream(this);

			return new MultipartBodyStream(Parts);
		}

		#endregion

		#region Secure

		/// <summary>
		/// Gets if the message is secure.
		/// </summary>
		/// 
		/// <value></value>
		public bool IsSecure
		{
			get
			{
				return SecureEncoding != SecureEncoding.None;
			}
		}

		/// <summary>
		/// Gets the type of secure encoding.
		/// </summary>
		/// 
		/// <value></value>
		public SecureEncoding SecureEncoding
		{
			get
			{
				// find the media type (multipart, or other)
				if (ContentType != null)
				{
					// find the media specifics (signed or enveloped)
					if (ContentType.MediaType.Equals("multipart/signed", StringComparison.OrdinalIgnoreCase))
						return Briderix.Mail.SecureEncoding.SignedDetached;

					// look for application/x-pkcs7-mime message
					if (Parts.Count == 1 && (Parts[0].ContentType != null))
					{
						if (Parts[0].ContentType.MediaType.Equals("application/pkcs7-mime", StringComparison.OrdinalIgnoreCase) ||
							Parts[0].ContentType.MediaType.Equals("application/x-pkcs7-mime", StringComparison.OrdinalIgnoreCase))
						{
							// The smime-type parameter is matched by value under any parameter
							// name. SecureEncrypt and SecureSign write "enveloped-data" and
							// "signed-data" so this check recognises their output.
							if (Parts[0].ContentType.Parameters.ContainsValue("signed-data"))
								return Briderix.Mail.SecureEncoding.Signed;

							if (Parts[0].ContentType.Parameters.ContainsValue("enveloped-data"))
								return Briderix.Mail.SecureEncoding.Encrypted;

							Attachment attachment1 = Parts[0] as Attachment;
							byte[] content = attachment1.ContentToArray();

							// Without an smime-type value, the CMS content type is read from the
							// attachment bytes. Each read of this property can parse the whole
							// attachment, and SecureDecode reads it several times per pass.
							Oid oid = ContentInfo.GetContentType(content);
							switch (oid.Value)
							{
								case "1.2.840.113549.1.7.2":
									return Briderix.Mail.SecureEncoding.Signed;
								case "1.2.840.113549.1.7.3":
									return Briderix.Mail.SecureEncoding.Encrypted;
							}
						}
					}
				}

				return Briderix.Mail.SecureEncoding.None;
			}
		}

		/// <summary>
		/// Decodes secure parts of a RFC 2633 message.
		/// </summary>
		/// 
		/// <param name="decryptingCertificates">The decrypting certificates.</param>
		/// <param name="importSigningCertificate">if set to <c>true</c> import signing certificates.</param>
		/// 
		/// <returns></returns>
		public SignerInfoCollection SecureDecode(
			X509Certificate2Collection decryptingCertificates,
			bool importSigningCertificate)
		{
			try
			{
				// If the assert throws, the failure is ignored and the method continues with the
				// caller's own permissions.
				new StorePermission(PermissionState.Unrestricted).Assert();
			}
			catch
			{
			}

			// create a container
			SignerInfoCollection signers = null;

			// SecureEncoding is recomputed on each pass, so nested layers unwrap one per pass. A
			// signed message inside an encrypted one is decrypted on the first pass and verified
			// on the second. signers holds the last signed layer decoded.
			while (IsSecure)
			{
				switch (SecureEncoding)
				{
					case SecureEncoding.SignedDetached:
						{
							// check for required parts
							if (Parts.Count != 2)
								throw new FormatException(strings.MultipartSignedError);

							// verify the second part is a detached signature
							if (Parts[1].ContentType != null)
							{
								// certificate
								if ((Parts[1] is Attachment) && (
									Parts[1].ContentType.MediaType.Equals(
									"application/pkcs7-signature", StringComparison.OrdinalIgnoreCase) ||
									Parts[1].ContentType.MediaType.Equals(
									"application/x-pkcs7-signature", StringComparison.OrdinalIgnoreCase)))
								{
									// we should be able to rely on an attachment being present
									byte[] detachedSignature = (Parts[1] as Attachment).ContentToArray();

									// test whether we have a stream
									if (Parts[0].bodyStream == null)
									{
										// create the stream
										Parts[0].bodyStream = new MemoryStream(Parts[0].ToArray(true));
									}

									// The signature is checked against the first part's original
									// bytes when they were kept. Re-serializing the part is used
									// only when no body stream exists.
									byte[] content = Parts[0].bodyStream.ToArray();

									// signing content
									ContentInfo signing = new ContentInfo(content);

									// verify supplied signature
									SignedCms cms = new SignedCms(signing, true);
									cms.Decode(detachedSignature);
									// With true, only the signature is verified. The signer
									// certificate chain is not validated here.
									cms.CheckSignature(true);

									// pass the SignerInfo from this message on to the caller
									signers = cms.SignerInfos;

									if (importSigningCertificate)
									{
										// copy the signing cert into the address book
										X509Store addressBook = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
										addressBook.Open(OpenFlags.ReadWrite);

										SignerInfoEnumerator signer = cms.SignerInfos.GetEnumerator();

										while (signer.MoveNext())
										{
											SignerInfo info = signer.Current;
											addressBook.Add(info.Certificate);
										}

										addressBook.Close();
									}

									// The signed content's type becomes the message type. The
									// signature part is then dropped, and a multipart body is
									// lifted up to become this message's parts.
									ContentType = new ContentType(Parts[0].ContentType.ToString());

									// link our signed content
									Parts.RemoveAt(1);

									if (Parts[0] is Multipart)
									{
										Parts = (Parts[0] as Multipart).Parts;
									}
								}
								else
									throw new FormatException(strings.MissingDigitalSignature);
							}
							else
								throw new FormatException(strings.MissingDigitalSignature);

							break;
						}
					case SecureEncoding.Signed:
					case SecureEncoding.Encrypted:
						{
							if (Parts.Count != 1)
								throw new FormatException(strings.OnePartOnly);

							if (!(Parts[0] is Attachment))
								throw new FormatException(strings.NotAttachment);

							byte[] content = (Parts[0] as Attachment).ContentToArray();

							byte[] decodedBytes = null;

							if (SecureEncoding == SecureEncoding.Signed)
							{
								// decode content
								SignedCms cms = new SignedCms();
								cms.Decode(content);

								// pass the SignerInfo from this message on to the caller
								signers = cms.SignerInfos;

								// get the content
								decodedBytes = cms.ContentInfo.Content;
							}
							else if (SecureEncoding == SecureEncoding.Encrypted)
							{
								// read the encrypted content
								EnvelopedCms cms = new EnvelopedCms();

								try
								{
									cms.Decode(content);
								}
								catch (Exception ex)
								{
									throw new CryptographicException("Bad format: encrypted (enveloped) payload could not be decoded.", ex);
								}

								try
								{
									if (decryptingCertificates == null)
										cms.Decrypt();
									else
										cms.Decrypt(decryptingCertificates);
								}
								catch (Exception ex)
								{
									// the private key wasn't found
									throw new CryptographicException("Message decryption failed. A certificate for "
										+ Headers.To + " was not found in the 'MY' certificate store.", ex);
								}

								// get the content
								decodedBytes = cms.ContentInfo.Content;
							}

							// create a temporary message
							PartContentStream contentStream = new PartContentStream(false);
							// The decoded bytes are written, flushed and closed before GetPart is
							// read, so the part is built from the complete content.
							contentStream.Write(decodedBytes, 0, decodedBytes.Length);
							contentStream.Flush();
							contentStream.Close();

							Part firstPart = contentStream.GetPart();

							// link our signed/enveloped content
							ContentType = new ContentType(firstPart.ContentType.ToString());

							if (firstPart is Multipart)
							{
								Parts = (firstPart as Multipart).Parts;
							}
							else if (firstPart.ContentType.MediaType == "message/rfc822")
							{
								// the content is a message/rfc822 message
								MailMessage message = new MailMessage();
								message.Open((firstPart as Resource).GetContentStream());

								// The inner message's headers replace this message's headers
								// entirely, so the outer envelope headers are not kept.
								this.Headers = message.Headers;
								this.Parts = message.Parts;
							}
							else
							{
								// the content is plain old non-MIME message
								Parts[0] = firstPart;
							}

							break;
						}
				}
			}

			// This runs after every path, including a message that was not secure, so the result
			// always carries a multipart media type.
			if (!ContentType.MediaType.StartsWith("multipart", StringComparison.OrdinalIgnoreCase))
			{
				// the decoded content is exposed as a multipart message
				ContentType.MediaType = Mixed;
			}

			return signers;
		}

		/// <summary>
		/// Decodes secure parts of a RFC 2633 message.
		/// </summary>
		/// 
		/// <returns></returns>
		public SignerInfoCollection SecureDecode()
		{
			return SecureDecode(null, true);
		}

		/// <summary>
		/// Secures the message by applying encryption.
		/// </summary>
		/// 
		/// <param name="encryptingCertificates">The encrypting certificates.</param>
		/// <param name="encryptingAlgorithm">The encrypting algorithm.</param>
		/// <param name="includeHeaders">if set to <c>true</c> include headers.</param>
		public void SecureEncrypt(
			X509Certificate2Collection encryptingCertificates,
			EncryptingAlgorithm encryptingAlgorithm,
			bool includeHeaders)
		{
			try
			{
				StorePermission storePermission = new StorePermission(PermissionState.Unrestricted);
				storePermission.Assert();

				// Both asserts share one try, so if the first throws, the second is never
				// attempted.
				KeyContainerPermission permission = new KeyContainerPermission(PermissionState.Unrestricted);
				permission.Assert();
			}
			catch
			{
			}

			if (encryptingCertificates == null)
			{
				encryptingCertificates = new X509Certificate2Collection();
			}

			// Quiet the compiler
			ContentInfo contentInfo = null;

			// Load certificates implicitly
			if (encryptingCertificates.Count == 0)
			{
				// [To] and [Cc] and [Bcc] => address book
				System.Net.Mail.MailAddressCollection addresses = new System.Net.Mail.MailAddressCollection();
				string field = "To";

				// The outer catch turns every failure in this block into NoRecipients, including
				// the address-parse exception raised inside it.
				try
				{
					try
					{
						if (!String.IsNullOrEmpty(To))
							addresses.Add(To);

						field = "Cc";

						if (!String.IsNullOrEmpty(Cc))
							addresses.Add(Cc);

						field = "Bcc";

						if (!String.IsNullOrEmpty(Bcc))
							addresses.Add(Bcc);
					}
					catch (FormatException)
					{
						throw new FormatException(String.Format(strings.CouldntParseAddress, field));
					}

					// throw an exception if [To], [Cc], [Bcc] are not supplied
					if (addresses.Count == 0)
					{
						throw new InvalidOperationException(strings.NoRecipients);
					}
				}
				catch (Exception)
				{
					throw new InvalidOperationException(strings.NoRecipients);
				}

				// use addresses in address book to
				// locate certificates and encrypt
				X509Store store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);

				// Every recipient needs a certificate whose email name equals user@host, ignoring
				// case. The first match is used, and one missing certificate aborts the whole
				// encryption.
				foreach (System.Net.Mail.MailAddress address in addresses)
				{
					// x509 cert attributes are user@host strings
					string text = address.User + "@" + address.Host;
					bool found = false;

					foreach (X509Certificate2 certificate in store.Certificates)
					{
						// enumerate through all u@h entries
						string simpleName = certificate.GetNameInfo(X509NameType.EmailName, false);

						if (simpleName.Equals(text, StringComparison.OrdinalIgnoreCase))
						{
							found = true;

							// cert exist sin address book
							encryptingCertificates.Add(certificate);

							// get out if we "found" it
							break;
						}
					}

					if (!found)
					{
						throw new InvalidOperationException(String.Format(strings.NoCertificate, text));
					}
				}
			}

			// first, save the part
			contentInfo = GetContentInfo(includeHeaders, false);

			// set the encryption type
			AlgorithmIdentifier encryptingIdentifier = null;

			// RC2 variants differ only in the key length passed as the second argument. An
			// unlisted value leaves the identifier null.
			switch (encryptingAlgorithm)
			{
				case EncryptingAlgorithm.Aes128:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("2.16.840.1.101.3.4.1.2"));
					break;
				case EncryptingAlgorithm.Aes192:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("2.16.840.1.101.3.4.1.22"));
					break;
				case EncryptingAlgorithm.Aes256:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("2.16.840.1.101.3.4.1.42"));
					break;
				case EncryptingAlgorithm.Des:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.3.14.3.2.7"));
					break;
				case EncryptingAlgorithm.Rc2_40:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.2.840.113549.3.2"), 40);
					break;
				case EncryptingAlgorithm.Rc2_64:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.2.840.113549.3.2"), 64);
					break;
				case EncryptingAlgorithm.Rc2_128:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.2.840.113549.3.2"), 128);
					break;
				case EncryptingAlgorithm.Rc4:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.2.840.113549.3.4"));
					break;
				case EncryptingAlgorithm.TripleDes:
					encryptingIdentifier = new AlgorithmIdentifier(
						new Oid("1.2.840.113549.3.7"));
					break;
			}

			// start with a new enveloped message
			EnvelopedCms cms = new EnvelopedCms(contentInfo, encryptingIdentifier);

			// the list of targets for encryption chaining
			CmsRecipientCollection recipients =
				new CmsRecipientCollection(SubjectIdentifierType.Unknown,
				encryptingCertificates);

			cms.Encrypt(recipients);

			// get binary object so w can convert to a stream
			byte[] binary = cms.Encode();

			// blow it away and start building actual stream
			Attachment attachment = new Attachment(binary, "smime.p7m");

			// add the parameters
			attachment.ContentType.Parameters.Add("smime-type", "enveloped-data");

			// the current message is an encrypted blob
			ContentType = attachment.ContentType;

			// The parts are replaced only after Encrypt and Encode succeed. A failed recipient
			// lookup or encryption leaves the message unchanged.
			Parts.Clear();

			// stick the disk attachment object into our newly cleared out message
			Parts.Add(attachment);
		}

		/// <summary>
		/// Secures the message by applying encryption using default options.
		/// </summary>
		public void SecureEncrypt()
		{
			// Default encryption uses TripleDes, body only, with recipient certificates taken from
			// the address book.
			SecureEncrypt(null, EncryptingAlgorithm.TripleDes, false);
		}

		/// <summary>
		/// Gets the content info.
		/// </summary>
		/// 
		/// <param name="includeHeaders">if set to <c>true</c> [include headers].</param>
		/// <param name="keepParts">if set to <c>true</c> [keep parts].</param>
		/// <returns></returns>
		private ContentInfo GetContentInfo(bool includeHeaders, bool keepParts)
		{
			// Headers are wrapped only when the parts are not kept. Detached signing passes
			// keepParts true, so includeHeaders has no effect there.
			if (includeHeaders && !keepParts)
			{
				// wrap the whole message, headers included, as a message/rfc822 part
				ContentInfo messageInfo;

				using (Resource messagePart = new Resource(ToArray(true)))
				{
					messagePart.ContentType = new ContentType("message/rfc822");
					messageInfo = new ContentInfo(messagePart.ToArray(true));
				}

				return messageInfo;
			}

			// a single part is used as it is
			if (Parts.Count == 1)
				return new ContentInfo(Parts[0].ToArray(true));

			// create the content stub
			Multipart stub = new Multipart(ContentType.MediaType);
			stub.Parts = Parts;

			// After this, Parts holds exactly one entry, the signed content. Appending the
			// signature gives the two-part layout that SecureDecode requires for multipart/signed.
			if (keepParts == true)
			{
				Parts = new MultipartContent();
				Parts.Add(stub);
			}

			return new ContentInfo(stub.ToArray(true));
		}

		/// <summary>
		/// Secures the message by applying signature.
		/// </summary>
		/// 
		/// <param name="signingCertificate">The signing certificate.</param>
		/// <param name="includeOption">The include option.</param>
		/// <param name="digestAlgorithm">The digest algorithm.</param>
		/// <param name="detached">if set to <c>true</c> the message is detached.</param>
		/// <param name="includeHeaders">if set to <c>true</c> the message will include headers.</param>
		/// 
		/// <returns></returns>
		public X509Certificate2Collection SecureSign(
			X509Certificate2 signingCertificate,
			X509IncludeOption includeOption,
			DigestAlgorithm digestAlgorithm,
			bool detached,
			bool includeHeaders)
		{
			try
			{
				// As in the decode path, a failed assert is ignored.
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			}
			catch
			{
			}

			// find the signing certificate info
			if (signingCertificate == null)
			{
				if (String.IsNullOrEmpty(From))
					throw new InvalidOperationException(strings.NoFrom);

				// match the From: header value against certificate e-mail names
				string simpleName = new System.Net.Mail.MailAddress(From).Address;

				// The first certificate in the personal store whose email name matches From's
				// address is used.
				X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);

				foreach (X509Certificate2 certificate in store.Certificates)
				{
					string email = certificate.GetNameInfo(X509NameType.EmailName, false);

					if (email.Equals(simpleName, StringComparison.OrdinalIgnoreCase))
					{
						signingCertificate = certificate;
						break;
					}
				}

				if (signingCertificate == null)
				{
					throw new InvalidOperationException(String.Format(strings.NoSigningCertificate, simpleName));
				}
			}

			// get expected content type object arrangement of parts
			ContentInfo content = GetContentInfo(includeHeaders, detached);

			// start with a new signed message
			SignedCms cms = new SignedCms(content, detached);

			// package siger stuff with signer class
			CmsSigner signer = new CmsSigner(signingCertificate);

			// add the [Include] header option
			signer.IncludeOption = includeOption;

			// set the signing algorithm
			switch (digestAlgorithm)
			{
				case DigestAlgorithm.Md5:
					signer.DigestAlgorithm = new Oid("1.2.840.113549.2.5");
					break;
				case DigestAlgorithm.Sha1:
					signer.DigestAlgorithm = new Oid("1.3.14.3.2.26");
					break;
				case DigestAlgorithm.Sha256:
					signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
					break;
			}

			// sign the body (classic Encrypt)
			cms.ComputeSignature(signer);

			byte[] binary = cms.Encode();

			if (detached)
			{
				// the x-signed attachemnt
				Attachment attachment = new Attachment(binary, "smime.p7s");

				// clear out the body, and add the multipart params
				InitializeContentType("multipart/signed");

				// add the multipart parameters
				ContentType.Parameters.Add("protocol", "application/pkcs7-signature");

				// micalg must name the digest actually used: Md5 gives "md5", Sha256 gives
				// "sha-256", and any other value gives "sha1".
				if (digestAlgorithm == DigestAlgorithm.Md5)
					ContentType.Parameters.Add("micalg", "md5");
				else
					ContentType.Parameters.Add("micalg", digestAlgorithm == DigestAlgorithm.Sha256 ? "sha-256" : "sha1");

				// The signature is added after the content, as the second part.
				Parts.Add(attachment);
			}
			else
			{
				// blow it away and start building actual stream
				Attachment attachment = new Attachment(binary, "smime.p7m");
				attachment.ContentType.Parameters.Add("smime-type", "signed-data");
				ContentType = attachment.ContentType;

				Parts.Clear();

				// stick the disk attachment object into our newly cleared out message
				Parts.Add(attachment);
			}

			return cms.Certificates;
		}

		/// <summary>
		/// Secures the message by applying signatures using default options.
		/// </summary>
		/// <returns></returns>
		public X509Certificate2Collection SecureSign()
		{
			// Default signing uses a detached signature, SHA-1, no headers, root excluded, and a
			// certificate located from From.
			return SecureSign(
				null,
				X509IncludeOption.ExcludeRoot,
				DigestAlgorithm.Sha1,
				true,
				false);
		}

		#endregion

		#region Headers

		/// <summary>
		/// Gets or sets the [Bcc:] field.
		/// </summary>
		/// 
		/// <value>The [Bcc:] header field value.</value>
		public String Bcc
		{
			get
			{
				return Headers.Bcc;
			}
			set
			{
				Headers.Bcc = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Cc:] field.
		/// </summary>
		/// 
		/// <value>The [Cc:] field.</value>
		public String Cc
		{
			get
			{
				return Headers.Cc;
			}
			set
			{
				Headers.Cc = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Date:] field.
		/// </summary>
		/// 
		/// <value>The [Date:] header value.</value>
		public DateTime Date
		{
			get
			{
				return Headers.ModifiedDate;
			}
			set
			{
				Headers.ModifiedDate = value;
			}
		}

		/// <summary>
		/// Gets or sets the [From:] field.
		/// </summary>
		/// 
		/// <value>The [From:] field.</value>
		public String From
		{
			get
			{
				return Headers.From;
			}
			set
			{
				Headers.From = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Importance:] and [X-Priority:] fields.
		/// </summary>
		/// 
		/// <value>The [Priority:] field.</value>
		public Priority Priority
		{
			get
			{
				return Headers.Priority;
			}
			set
			{
				Headers.Priority = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Reply-To:] field.
		/// </summary>
		/// 
		/// <value>The [Reply-To:] field.</value>
		public String ReplyTo
		{
			get
			{
				return Headers.ReplyTo;
			}
			set
			{
				Headers.ReplyTo = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Sender:] field.
		/// </summary>
		/// 
		/// <value>The [Sender:] field.</value>
		public String Sender
		{
			get
			{
				return Headers.Sender;
			}
			set
			{
				Headers.Sender = value;
			}
		}

		/// <summary>
		/// Gets or sets the [Subject:] field.
		/// </summary>
		/// 
		/// <value>The [Subject:] header value.</value>
		public String Subject
		{
			get
			{
				return Headers.GetValue("Subject");
			}
			set
			{
				Headers.SetValue("Subject", value);
			}
		}

		/// <summary>
		/// Gets or sets the [To:] field.
		/// </summary>
		/// 
		/// <value>The [To:] field.</value>
		public String To
		{
			get
			{
				return Headers.To;
			}
			set
			{
				Headers.To = value;
			}
		}

		#endregion

		#region Forward/Redirect

		/// <summary>
		/// Forwards a message to new recipients.
		/// </summary>
		/// 
		/// <param name="from">The sender of the forwarded message.</param>
		/// <param name="to">The recipients to which to forward the message.</param>
		/// <param name="comment">The comment to send with the forwarded message.</param>
		/// <param name="format">The format to use in forwarding the message.</param>
		/// <returns></returns>
		public MailMessage Forward(string from, string to, string comment, ForwardFormat format)
		{
			switch (format)
			{
				case ForwardFormat.Alternative:
					return ForwardAsAlternative(from, to, comment);
				case ForwardFormat.Attachment:
					return ForwardAsAttachment(from, to, comment);
				case ForwardFormat.Redirect:
					return ForwardAsRedirect(from, to, comment);
				case ForwardFormat.Standard:
					return ForwardStandard(from, to, comment);
			}

			// A format outside the four handled values returns null.
			return null;
		}

		/// <summary>
		/// Forwards a message as alternative content.
		/// </summary>
		/// 
		/// <param name="to">The recipients to which to forward the message.</param>
		/// <param name="comment">The comment to send with the forwarded message.</param>
		/// <returns></returns>
		private MailMessage ForwardAsAlternative(string from, string to, string comment)
		{
			// create new forward message
			MailMessage message = new MailMessage();

			// create the forward content-type
			ContentType alternativeType = message.ContentType;
			alternativeType.MediaType = Multipart.Alternative;

			// set simple headers
			message.Subject = "Fwd: " + Subject;
			message.From = from;
			message.To = to;

			// set the comment part
			message.Parts.Add(new Textpart(comment));

			// set the alternative content
			if (Parts.Count == 1)
			{
				// A single part is cloned as is. Several parts are cloned into one nested
				// multipart. With no parts, the comment is the only content.
				message.Parts.Add(Parts[0].Clone() as Part);
			}
			else if (Parts.Count > 1)
			{
				Multipart alternativeText = new Multipart();
				alternativeText.Parts = Parts.Clone() as MultipartContent;
				message.Parts.Add(alternativeText);
			}

			return message;
		}

		/// <summary>
		/// Forwards a message as an attachment.
		/// </summary>
		/// 
		/// <param name="to">The recipients to which to forward the message.</param>
		/// <param name="comment">The comment to send with the forwarded message.</param>
		/// <returns></returns>
		private MailMessage ForwardAsAttachment(string from, string to, string comment)
		{
			// create new forward message
			MailMessage message = new MailMessage();

			// set simple headers
			message.Subject = "Fwd: " + Subject;
			message.From = from;
			message.To = to;

			// set the comment part
			message.Parts.Add(new Textpart(comment));

			// store the original message as an attachment
			Attachment attachment;

			if (Attachment.DecodeToMemory)
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					Save(memoryStream);

					// The file name is the subject with characters invalid in file names removed.
					// Example: on Windows, "Re: a/b?" becomes "Re ab.eml".
					attachment = new Attachment(memoryStream.ToArray(), String.Join(String.Empty, Subject.Split(Path.GetInvalidFileNameChars())) + ".eml");
					attachment.ContentType = new ContentType("message/rfc822");

					message.Parts.Add(attachment);
				}
			}
			else
			{
				// The saved message goes to a randomly named file in Attachment.Directory, which
				// is created if missing.
				FileInfo fileInfo = new FileInfo(Path.Combine(Attachment.Directory, Path.GetRandomFileName()));

				if (!Directory.Exists(Attachment.Directory))
					Directory.CreateDirectory(Attachment.Directory);

				using (FileStream fileStream = fileInfo.OpenWrite())
				{
					Save(fileStream);
				}

				attachment = new Attachment(fileInfo.FullName, String.Join(String.Empty, Subject.Split(Path.GetInvalidFileNameChars())) + ".eml");
				attachment.ContentType = new ContentType("message/rfc822");
				// The file path is recorded on the attachment as its temporary file.
				attachment.tempFilePath = fileInfo.FullName;

				message.Parts.Add(attachment);
			}

			return message;
		}

		/// <summary>
		/// Forwards a message as a redirect.
		/// </summary>
		/// 
		/// <param name="to">The recipients to which to forward the message.</param>
		/// <param name="comment">The comment to send with the forwarded message.</param>
		/// <returns></returns>
		private MailMessage ForwardAsRedirect(string from, string to, string comment)
		{
			// create new forward message
			MailMessage newMessage = Clone() as MailMessage;

			newMessage.From = from;
			newMessage.To = to;
			// Cc and Sender are cleared. All other headers, Subject included, come from the clone
			// unchanged.
			newMessage.Cc = null;
			newMessage.Sender = null;

			// set the comment part
			newMessage.Parts.Insert(0, new Textpart(comment));

			return newMessage;
		}

		/// <summary>
		/// Forwards a message.
		/// </summary>
		/// 
		/// <param name="to">The recipients to which to forward the message.</param>
		/// <param name="comment">The comment to send with the forwarded message.</param>
		/// <returns></returns>
		private MailMessage ForwardStandard(string from, string to, string comment)
		{
			// create the forwarded message
			MailMessage message = new MailMessage();

			// set the simple headers
			message.Subject = "Fwd: " + Subject;
			message.From = from;
			// The comment is prepended to Text with nothing between. Example: "FYI" and "Hello"
			// give "FYIHello".
			message.To = to;

			// copy the original parts
			message.Parts = Parts.Clone() as MultipartContent;

			// insert comment into first position
			message.Text = comment + message.Text;

			return message;
		}

		#endregion

		#region Reply

		/// <summary>
		/// Automatically replies to the From header.
		/// </summary>
		/// 
		/// <param name="from">The sender of the message.</param>
		/// <param name="text">The content of the message.</param>
		/// <returns></returns>
		public MailMessage Reply(string from, string text)
		{
			// create the reply message
			MailMessage message = new MailMessage();

			// create content from old message
			ContentType contentType = ContentType;

			// create new message
			message.ContentType = new ContentType(contentType.ToString());

			// set recipients
			if (!String.IsNullOrEmpty(ReplyTo))
				message.To = ReplyTo;
			else if (!String.IsNullOrEmpty(From))
				message.To = From;

			// set simple headers
			message.From = from;
			// Reply goes to ReplyTo when set, otherwise to From. If neither is set, To stays
			// empty. The new text becomes the first part.
			message.Subject = "Re: " + Subject;

			// set the original message contents
			message.Parts = Parts.Clone() as MultipartContent;

			// prepend new body to reply message
			message.Parts.Insert(0, new Textpart(text));

			return message;
		}

		/// <summary>
		/// Replies to the sender with the reply placed inline before the original content.
		/// </summary>
		/// 
		/// <param name="from">The sender of the message.</param>
		/// <param name="textReply">The response text.</param>
		/// <param name="textSeparator">The separator text.</param>
		/// <param name="htmlReply">The HTML response.</param>
		/// <param name="htmlSeparator">The HTML separator.</param>
		/// <returns></returns>
		public MailMessage ReplyInline(string from, string textReply, string textSeparator, string htmlReply, string htmlSeparator)
		{
			// create the reply message
			MailMessage message = new MailMessage();

			// create content from old message
			ContentType contentType = ContentType;

			// create new message
			message.ContentType = new ContentType(contentType.ToString());

			// set recipients
			if (!String.IsNullOrEmpty(ReplyTo))
				message.To = ReplyTo;
			else if (!String.IsNullOrEmpty(From))
				message.To = From;

			// set simple headers
			message.From = from;
			// Both separator arguments and htmlReply are read through Length, so none of them may
			// be null.
			message.Subject = "Re: " + Subject;

			message.Parts = Parts.Clone() as MultipartContent;

			// reply text
			StringBuilder sb = new StringBuilder();

			// check there is an original message to reply to
			if (message.Text.Length > 0)
			{
				// define the reply message
				sb.Append(textReply);
				// Example: "Thanks", a separator "--" and original "Hi" produce "Thanks", blank
				// line, "--", blank line, "Hi".
				sb.Append(Environment.NewLine);
				sb.Append(Environment.NewLine);

				// define the separation (if it exists)
				if (textSeparator.Length > 0)
				{
					sb.Append(textSeparator);
					sb.Append(Environment.NewLine);
					sb.Append(Environment.NewLine);
				}

				// define the original message
				sb.Append(message.Text);

				// set the message text
				message.Text = sb.ToString();
			}
			else
			{
				if (textSeparator.Length > 0)
				{
					// define the reply message
					sb.Append(textReply);
					sb.Append(Environment.NewLine);
					sb.Append(Environment.NewLine);

					// define the separator
					sb.Append(textSeparator);

					// set the message text
					message.Text = sb.ToString();
				}
				else
				{
					// define the complete message
					message.Text = textReply;
				}
			}

			// Example: the HTML body becomes htmlReply, "<br>", separator, "<br>", then the
			// original inside <blockquote>. With no original HTML and both reply and separator
			// empty, Html is left unchanged.
			StringBuilder sbHtml = new StringBuilder();
			string newLineHtml = "<br>";

			// check there is an original message to reply to
			if (message.Html.Length > 0)
			{
				// create the html reply message
				sbHtml.Append(htmlReply);
				sbHtml.Append(newLineHtml);

				// define the html separation (if it exists)
				if (htmlSeparator.Length > 0)
				{
					sbHtml.Append(htmlSeparator);
					sbHtml.Append(newLineHtml);
				}

				// define the original message
				sbHtml.Append("<blockquote>");
				sbHtml.Append(message.Html);
				sbHtml.Append("</blockquote>");

				// set the message html
				message.Html = sbHtml.ToString();
			}
			else if (htmlSeparator.Length > 0)
			{
				// create the html reply message
				sbHtml.Append(htmlReply);
				sbHtml.Append(newLineHtml);

				// apply the htmlseparator
				sbHtml.Append(htmlSeparator);

				// set the html body
				message.Html = sbHtml.ToString();
			}
			else if (htmlReply.Length > 0)
			{
				// define the complete message
				message.Html = htmlReply;
			}

			return message;
		}

		/// <summary>
		/// Automatically replies all parties in the original message.
		/// </summary>
		/// 
		/// <param name="text">The content of the message.</param>
		/// <returns></returns>
		public MailMessage ReplyAll(string from, string text)
		{
			MailMessage message = Reply(from, text);

			ReplyAll(message, from);

			return message;
		}

		/// <summary>
		/// Replies all in the original message in inline format.
		/// </summary>
		/// 
		/// <param name="textReply">The text reply.</param>
		/// <param name="textSeparator">The text separator.</param>
		/// <param name="htmlReply">The HTML reply.</param>
		/// <param name="htmlSeparator">The HTML separator.</param>
		/// <returns></returns>
		public MailMessage ReplyAllInline(string from, string textReply, string textSeparator, string htmlReply, string htmlSeparator)
		{
			MailMessage message = ReplyInline(from, textReply, textSeparator, htmlReply, htmlSeparator);

			ReplyAll(message, from);

			return message;
		}

		/// <summary>
		/// Called by the "ReplyAll" methods to copy down the original recipients.
		/// </summary>
		/// <param name="message"></param>
		/// 
		/// <param name="from">From.</param>
		private void ReplyAll(MailMessage message, string from)
		{
			// build list of all recipients to whom the message was originally addressed
			System.Net.Mail.MailAddressCollection areRecips = new System.Net.Mail.MailAddressCollection();

			// nail important headers felds (need to throw meaningful exceptions)
			string field = "To";

			// The field name tracks which header failed, so the exception can name it.
			try
			{
				if (!String.IsNullOrEmpty(To))
					areRecips.Add(To);

				field = "Cc";

				if (!String.IsNullOrEmpty(Cc))
					areRecips.Add(Cc);
			}
			catch (FormatException)
			{
				throw new FormatException(String.Format(strings.CouldntParseAddress, field));
			}

			// remove the senddr of the "outgoing" message from recipients we send towards
			if (!String.IsNullOrEmpty(from))
			{
				// Example: To "a@x, me@y", Cc "b@z" and from "me@y" give Cc "a@x, b@z". To keeps
				// what Reply set.
				try
				{
					System.Net.Mail.MailAddress sender = new System.Net.Mail.MailAddress(from);

					// iterate backwords so we can delete objects as we go (easy)
					for (int i = areRecips.Count - 1; i >= 0; i--)
					{
						// equal [host] and [user] segments are identical
						if (areRecips[i].Address == sender.Address)
						{
							// Addresses are compared with ordinal ==, so a difference in case
							// keeps the entry.
							areRecips.RemoveAt(i);
						}
					}
				}
				catch (FormatException)
				{
					throw new FormatException(String.Format(strings.CouldntParseAddress, "From"));
				}
			}

			// set the content in the forwarded message
			message.Cc = areRecips.ToString();
		}

		#endregion

		#region ISerializable Members

		/// <summary>
		/// Populates the information to be serialized for an email message.
		/// </summary>
		/// 
		/// <param name="info">The object to serialize.</param>
		/// <param name="context">The destination of the serialization.</param>
		[System.Security.SecurityCritical]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The message is serialized as its fully encoded bytes and rebuilt by parsing them in
			// the serialization constructor.
			info.AddValue(EncodedBytesKey, ToArray(true));
		}

		#endregion

		#region Clear/Clone

		/// <summary>
		/// Clears and revalidates an email message.
		/// </summary>
		public override void Clear()
		{
			base.Clear();
			// Clear empties the headers in the base, so MIME-Version and Date are set again
			// afterwards.
			IsMime = true;
			Date = DateTime.Now;
		}

		/// <summary>
		/// Creates a copy of this email message.
		/// </summary>
		/// 
		/// <returns></returns>
		public override object Clone()
		{
			// The header copy goes to the constructor, and CopyFrom then brings over the remaining
			// content.
			MailMessage copyMessage = new MailMessage(Headers.Copy());
			copyMessage.CopyFrom(this);

			return copyMessage;
		}

		#endregion

		#region Public Types and Fields

		/// <summary>
		/// This is the maximum line length allowed by a mail message. In some cases you can exceed this value
		/// </summary>
		/// <example>
		/// <code>MailMessage.MaxEncodedLineLength = 250;</code>
		/// </example>
		public static int MaxEncodedLineLength = 998;

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="MailMessage"/> class.
		/// </summary>
		public MailMessage()
		{
			ValidateLicense();

			// Setting IsMime adds the MIME-Version: 1.0 header.
			IsMime = true;

			// set the date
			Date = DateTime.Now;
		}

		/// <summary>
		/// Initializes an serialized email message from a serialization stream.
		/// </summary>
		/// 
		/// <param name="serializationInfo">The serializationInfo containing a populated email message.</param>
		/// <param name="streamingContext">The destination of the serialized stream.</param>
		protected MailMessage(SerializationInfo serializationInfo, StreamingContext streamingContext)
		{
			ValidateLicense();

			// pull out the array
			byte[] binary = serializationInfo.GetValue(EncodedBytesKey, typeof(byte[])) as byte[];

			using (MemoryStream memoryStream = new MemoryStream(binary))
			{
				Open(memoryStream);
			}
		}

		/// <summary>
		/// Initializes a new instance of the MailMessage class.
		/// </summary>
		///
		/// <param name="message">The message.</param>
		internal MailMessage(string message, bool unused)
		{
			ValidateLicense();

			// assume mime content
			IsMime = true;

			try
			{
				// Any parse failure is swallowed, and the message keeps whatever parts were added
				// before it.
				StringCollection fields = GetParameters(message);

				if (fields[0].StartsWith("("))
				{
					CreateStructure(fields, this);
				}
				else
				{
					CreateResource(fields, this);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MailMessage"/> class.
		/// </summary>
		/// 
		/// <param name="message">The System.Net.MailMessage to copy from.</param>
		public MailMessage(System.Net.Mail.MailMessage message)
		{
			ValidateLicense();
			IsMime = true;

			Convert(message);
		}

		/// <summary>
		/// Initializes an email message from a text body and an HTML body and optionally includes any required embedded images.
		/// </summary>
		/// 
		/// <param name="text">An optional text body. If the text body does not exist it can be specified by passing <see cref="String.Empty"/>
		/// or <see langword="null"/>.</param>
		/// <param name="html">An optionally required HTML body. If this is not specified a text document
		/// will have to be passed instead.</param>
		/// <param name="htmlResources">Any required embedded HTML resources to include in the message.</param>
		/// <param name="attachments">A list of attachments to include in the message.</param>
		public MailMessage(
			string text,
			string html,
			FileInfo[] htmlResources,
			List<Attachment> attachments)
			: base(text, html, htmlResources, attachments)
		{
			ValidateLicense();

			// message requires MIME
			IsMime = true;

			// set the date
			Date = DateTime.Now;
		}

		/// <summary>
		/// Initializes an email message from a text body and an HTML body and optionally includes any required embedded images.
		/// </summary>
		/// 
		/// <param name="text">An optional text body. If the text body does not exist it can be specified by passing <see cref="String.Empty"/> or <see langword="null"/>.</param>
		/// <param name="html">An optionally required HTML body. If this is not specified a text document will have to be passed instead.</param>
		/// <param name="htmlResources">Any required embedded HTML resources to include in the message.</param>
		public MailMessage(string text, string html, FileInfo[] htmlResources) : base(text, html, htmlResources)
		{
			ValidateLicense();

			// message requires MIME
			IsMime = true;

			// set the date
			Date = DateTime.Now;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MailMessage"/> class.
		/// </summary>
		/// 
		/// <param name="encodedMessage">The encoded message.</param>
		/// <example>
		/// <code>	// create a new message
		///MailMessage message = new MailMessage(encodedMessageString);</code>
		/// </example>
		public MailMessage(string encodedMessage)
		{
			ValidateLicense();
			// ASCII encoding replaces each non-ASCII character with '?', so the input must already
			// be in its encoded, 7-bit form.
			byte[] binary = System.Text.Encoding.ASCII.GetBytes(encodedMessage);

			using (MemoryStream memoryStream = new MemoryStream(binary))
			{
				Open(memoryStream);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MailMessage"/> class.
		/// </summary>
		/// 
		/// <param name="encodedMessage">The encoded message.</param>
		/// <example>
		/// <code>	// create a new message
		///MailMessage message = new MailMessage(encodedMessageStream);</code>
		/// </example>
		public MailMessage(Stream encodedMessage)
		{
			// No IsMime or Date is set here, because the parsed headers decide them.
			ValidateLicense();

			Open(encodedMessage);
		}

		/// <summary>
		/// The headers are handed to the base as the message headers, as Clone does with its copy.
		/// </summary>
		internal MailMessage(HeaderDictionary headers): base(headers)
		{
			ValidateLicense();
		}
	}

	#endregion
}
