using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Briderix.Mail
{
	/// <summary>
	/// Represents a MIME <see cref="Part"/> with multiple child parts.
	/// </summary>
	public class Multipart : Part
	{
		/// <summary>
		/// Mixed media type.
		/// </summary>
		public const string Mixed = "multipart/mixed";
		/// <summary>
		/// Alternative media type.
		/// </summary>
		public const string Alternative = "multipart/alternative";
		/// <summary>
		/// Related media type.
		/// </summary>
		public const string Related = "multipart/related";

		#region Private Properties

		private MultipartContent _parts;
		private bool _disposed;

		#endregion

		#region Internal Properties

		internal static readonly Random BoundaryRandom = new Random();

		#endregion

		#region Static

		private static readonly string[] sConverts1 = { "link", "img", "bgsound", "embed", "input" };
		private static readonly string[] sConverts2 = { "body", "td" };
		internal static readonly char[] QuoteChars = { '\"', '\'' };
		internal static readonly char[] AttributeSeparators = { '=', ':' };

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor for a new <see cref="Multipart"/>.
		/// </summary>
		public Multipart() : this(Mixed) { }

		/// <summary>
		/// Constructor for a new <see cref="Multipart"/>.
		/// </summary>
		public Multipart(string text, string html, FileInfo[] htmlResources) : this(Alternative)
		{
			if (string.IsNullOrEmpty(html))
				throw new ArgumentNullException("html", strings.ValueNullOrEmpty);

			Multipart related = new Multipart(Multipart.Related);

			// Each element after the first begins with a tag name, and element 0 is the text
			// before the first tag. The '<' removed by the split is put back for every later
			// element.
			string[] array = html.Split(new[] { '<' });

			StringBuilder builder = new StringBuilder(array[0]);
			for (int i = 1; i < array.Length; i++)
			{
				builder.Append('<');
				// The lower-cased copy is used only to match tag names. The original fragment is
				// what gets rewritten, so attribute values keep their case.
				string str2 = array[i].ToLower(CultureInfo.InvariantCulture);
				int index = 0;
				// The first matching converter wins. Tags from sConverts1 rewrite src (and href
				// for link), tags from sConverts2 rewrite background, and a fragment matching
				// neither is copied unchanged.
				while (index < sConverts1.Length && !Convert1(related, str2, sConverts1[index], array[i], htmlResources, builder))
					index++;
				if (index == sConverts1.Length)
				{
					index = 0;
					while (index < sConverts2.Length && !Convert2(related, str2, sConverts2[index], array[i], htmlResources, builder))
						index++;
					if (index == sConverts2.Length)
						builder.Append(array[i]);
				}
			}

			Part part = new Htmlpart(builder.ToString());
			// The HTML part goes first in multipart/related, ahead of the resources the scan has
			// already added.
			related.Parts.Insert(0, part);

			if (string.IsNullOrEmpty(text))
			{
				// Without text, this part takes on the related part's content type (and so its
				// boundary) and its list. The result is then multipart/related rather than an
				// alternative with a single child.
				ContentType = related.ContentType;
				Parts = related.Parts;
			}
			else
			{
				// Parts is still empty here, so the plain text lands ahead of the related part.
				// MIME places the preferred alternative last.
				Text = text;
				Parts.Add(related);
			}
		}

		/// <summary>
		/// Constructor for a new <see cref="Multipart"/>.
		/// </summary>
		public Multipart(string text, string html, FileInfo[] htmlResources, List<Attachment> attachments) : this(Mixed)
		{
			if (string.IsNullOrEmpty(html))
				throw new ArgumentNullException("html", strings.ValueNullOrEmpty);

			// The alternative body is the first child of the mixed part, and attachments follow
			// it.
			Multipart alternative = new Multipart(text, html, htmlResources);
			Parts.Add(alternative);
			if (attachments != null)
			{
				foreach (Attachment attachment in attachments)
					Attachments.Add(attachment);
			}
		}

		private bool Convert1(Multipart part, string tag, string converter, string text, FileInfo[] resources, StringBuilder builder)
		{
			if (FoundTag(tag, converter))
			{
				string str = ReplacePath(part, text, converter, "src", resources);
				if (str == null && (converter == "link"))
					str = ReplacePath(part, text, converter, "href", resources);

				builder.Append(str ?? text);
				return true;
			}
			return false;
		}


		private bool Convert2(Multipart part, string tag, string converter, string text, FileInfo[] resources, StringBuilder builder)
		{
			if (FoundTag(tag, converter))
			{
				string str = ReplacePath(part, text, converter, "background", resources);
				builder.Append(str ?? text);
				return true;
			}
			return false;
		}

		private bool FoundTag(string text, string tag)
		{
			// This is a prefix match over tag.Length characters, so any tag name that starts with
			// the converter name also matches.
			return Compare(text, tag, tag.Length) == 0;
		}

		private int Compare(string text, string converter, int length)
		{
			return string.Compare(text, 0, converter, 0, length, false, CultureInfo.InvariantCulture);
		}

		private string ReplacePath(Multipart parent, string text, string tag, string attribute, FileInfo[] resources)
		{
			// Only the text before the first '>' is searched, so attributes are looked for inside
			// the tag and not in the content that follows it.
			int num = text.IndexOf(">");
			string ext = text;
			if (num >= 0)
				ext = text.Substring(0, num);

			int num2 = ext.IndexOf(attribute, StringComparison.OrdinalIgnoreCase);
			// The attribute name must be followed directly by '=', so "srcset=" or "src =" is not
			// taken as "src" and the tag is left unchanged.
			if (num2 > -1 && ext[num2 + attribute.Length] != '=')
				num2 = -1;

			if (num2 >= 0)
			{
				string path = UrlWithoutQueryString(ext.Substring(num2 + attribute.Length));
				// Absolute http, https and ftp references are left as they are. Returning null
				// makes the caller append the original fragment.
				if (!path.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
					&& !path.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
					&& !path.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase))
				{
					FileInfo info = null;

					string urlWithoutQueryString = string.Empty;
					// Without resources, the decoded path is opened as a local file. With
					// resources, only its file name is compared, case-insensitively, with the
					// resource names.
					if (resources == null || resources.Length == 0 && resources.LongLength == 0)
					{
						urlWithoutQueryString = DecodeMozUrl(path);
						if (File.Exists(urlWithoutQueryString))
							info = new FileInfo(urlWithoutQueryString);
					}
					else
					{
						urlWithoutQueryString = Path.GetFileName(path);
						urlWithoutQueryString = DecodeMozUrl(urlWithoutQueryString);
						foreach (FileInfo info2 in resources)
						{
							if (string.Equals(info2.Name, urlWithoutQueryString, StringComparison.OrdinalIgnoreCase))
							{
								info = info2;
								break;
							}
						}
					}

					// A local reference that cannot be resolved aborts construction of the whole
					// message.
					if (info == null)
						throw new ArgumentException(string.Format(strings.MissingReference, urlWithoutQueryString));
					
					Resource resource = null;
					// A file that is referenced more than once is embedded once and shares one
					// Content-ID.
					foreach (Resource resource2 in parent.Parts)
					{
						if (resource2.ContentType.Name == info.Name)
						{
							resource = resource2;
							break;
						}
					}

					if (resource == null)
					{
						using (var stream = info.OpenRead())
						{
							using (var stream2 = new MemoryStream())
							{
								CopyStream(stream, stream2);
								resource = new Resource(stream2.ToArray(), info.Name)
										   {
											   ContentId = "<" + BoundaryRandom.Next(0xffff, 0x7fffffff) + ">"
										   };
							}
						}

						parent.Parts.Add(resource);
					}

					// Keeps everything after the first occurrence of the path and drops one
					// closing quote, because the rewrite supplies its own quotes. For example, img
					// src="a.png" alt=x> becomes img src="cid:123" alt=x>.
					string source = text.Substring(text.IndexOf(path) + path.Length);
					if (source.StartsWith("\""))
						source = source.Substring(1);

					return text.Substring(0, num2 + attribute.Length) + "=\"cid:" +
						   resource.ContentId.TrimStart(new[] { '<' }).TrimEnd(new[] { '>' }) + "\"" + source;
				}
			}

			return null;
		}

		private string DecodeMozUrl(string url)
		{
			// '+' is read as a space before percent-decoding, so a literal plus has to be written
			// as %2B.
			url = url.Replace("+", " ");
			return Uri.UnescapeDataString(url);
		}

		private string UrlWithoutQueryString(string url)
		{
			// A quoted value yields the text between the first pair of quotes, so ="a b.png" x
			// gives a b.png. An unquoted value drops everything up to the first '=' or ':' and
			// stops at the first space, so =a.png> gives a.png>.
			string[] array = url.Split(QuoteChars, 3);
			if (array.Length > 1)
				return array[1];

			string[] strArray = url.Split(AttributeSeparators, 2);
			string imgPath = strArray[0];
			if (strArray.Length > 1)
				imgPath = strArray[1];
			return imgPath.Split(" ".ToCharArray(), 2)[0].Trim();
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor for a new <see cref="Multipart"/>.
		/// </summary>
		/// <param name="mediaType">The multipart media type.</param>
		public Multipart(string mediaType)
		{
			Parts = new MultipartContent();
			InitializeContentType(mediaType);
		}

		#endregion

		/// <summary>
		/// Constructor for a new <see cref="Multipart"/>.
		/// </summary>
		/// <param name="headers">The multipart headers.</param>
		internal Multipart(HeaderDictionary headers)
			: base(headers)
		{
			Parts = new MultipartContent();
		}

		/// <summary>
		/// Gets the list of attachments.
		/// </summary>
		/// <value>The list of attachments.</value>
		public PartCollection<Attachment> Attachments
		{
			get { return new PartCollection<Attachment>(Parts); }
		}

		/// <summary>
		/// Finds the part containing the <see cref="Textpart"/> search content.
		/// </summary>
		/// <remarks>Performs a recursive search for the first <see cref="Textpart"/>.</remarks>
		/// <returns>The <see cref="Textpart"/> if found; otherwise <see lang="null" />.</returns>
		public Textpart FindText()
		{
			ReadOnlyCollection<Part> parts = Parts.Filter(typeof(Textpart), true, false);
			return ((parts.Count > 0) ? (parts[0] as Textpart) : null);
		}

		/// <summary>
		/// Finds the part containing the <see cref="Htmlpart"/> search content.
		/// </summary>
		/// <remarks>Performs a recursive search for the first <see cref="Htmlpart"/>.</remarks>
		/// <returns>The <see cref="Htmlpart"/> if found; otherwise <see lang="null" />.</returns>
		public Htmlpart FindHtml()
		{
			ReadOnlyCollection<Part> parts = Parts.Filter(typeof(Htmlpart), true, false);
			return ((parts.Count > 0) ? (parts[0] as Htmlpart) : null);
		}

		/// <summary>
		/// Gets the list of resources used by this part,
		/// such as images or stylesheets referenced by the HTML.
		/// </summary>
		/// <value>The list of resources.</value>
		public PartCollection<Resource> Resources
		{
			get { return new PartCollection<Resource>(Parts); }
		}

		/// <summary>
		/// Clears the content in the current <see cref="Multipart"/>.
		/// </summary>
		public override void Clear()
		{
			MultipartContent list = Parts;
			list.Clear();
			base.Clear();
			// Clearing always resets to multipart/mixed with a fresh boundary, whatever the
			// earlier type was.
			InitializeContentType(Mixed);
		}

		/// <summary>
		/// Creates a new object that is a clone of the current instance.
		/// </summary>
		/// <returns>A new object that is a clone of this instance.</returns>
		public override object Clone()
		{
			Multipart newPart = new Multipart(Headers.Copy());
			newPart.CopyFrom(this);

			return newPart;
		}

		internal void CopyFrom(Multipart item)
		{
			Parts = item.Parts.Clone() as MultipartContent;
			ShareBodyStream(item);
		}

		/// <summary>
		/// Finds the parent <see cref="Multipart"/> content of the specified <paramref name="child" /> <see cref="Part" />.
		/// </summary>
		/// <param name="child">The child <see cref="Part" />.</param>
		/// <returns>A <see cref="Multipart" />.</returns>
		/// <exception cref="System.ArgumentException">child doesn't exist in the part</exception>
		public Multipart FindParent(Part child)
		{
			// This is a depth-first search. A miss in a nested part throws, and that exception is
			// swallowed so the search goes on; the method throws only when no descendant holds the
			// child.
			foreach (var mime in Parts)
			{
				if (mime != child)
				{
					if (mime is Multipart)
					{
						Multipart part = null;
						try
						{
							part = (mime as Multipart).FindParent(child);
						}
						catch (ArgumentException)
						{
						}

						if (part != null)
							return part;
					}
					continue;
				}

				return this;
			}

			throw new ArgumentException(strings.ParentOfChildNotFound);
		}

		internal void InitializeContentType(string contentType)
		{
			ContentType = new ContentType(contentType);
			// Every initialisation draws a new random boundary.
			ContentType.Boundary = "_NextPart_" + BoundaryRandom.Next(0xffff, 0x7fffffff);
		}

		/// <summary>
		/// Gets the length of this <see cref="Part"/>.
		/// </summary>
		/// <value>The length of this <see cref="Part"/>.</value>
		public override long Length
		{
			get
			{
				long length = Headers.Length;
				foreach (Part part in Parts)
                    length += (part.Length + 25L); // approximation
				return length;
			}
		}

		/// <summary>
		/// Gets or sets the HTML content for the multipart content.
		/// Searches for the <see cref="Htmlpart"/>
		/// </summary>
		public string Html
		{
			get
			{
				Htmlpart htmlpart = FindHtml();
				if (htmlpart != null)
					return htmlpart.Content;
				else
					return string.Empty;
			}
			set
			{
				Htmlpart htmlpart = FindHtml();
				if (htmlpart != null)
				{
					if (string.IsNullOrEmpty(value))
						FindParent(htmlpart).Parts.Remove(htmlpart);
					else
						htmlpart.Content = value;
				}
				else if (!string.IsNullOrEmpty(value))
					Parts.Add(new Htmlpart(value));
			}
		}

		/// <summary>
		/// Gets or sets the text content for the multipart content.
		/// Searches for the <see cref="Textpart"/>
		/// </summary>
		public string Text
		{
			get
			{
				Textpart partBase = FindText();
				if (partBase != null)
					return partBase.Content;
				else
					return string.Empty;
			}
			set
			{
				Textpart partBase = FindText();
				if (partBase != null)
				{
					if (string.IsNullOrEmpty(value))
						FindParent(partBase).Parts.Remove(partBase);
					else
						partBase.Content = value;
				}
				else if (!string.IsNullOrEmpty(value))
					Parts.Add(new Textpart(value));
			}
		}

		/// <summary>
		/// Binary anywhere in the tree wins over 8-bit, and 8-bit wins over 7-bit. Only Resource
		/// parts and nested Multipart parts are considered.
		/// </summary>
		internal TransferEncoding GetTransferEncoding()
		{
			foreach (Part part in Parts)
			{
				Resource resource = part as Resource;
				if (resource != null)
				{
					if (resource.TransferEncoding == TransferEncoding.Binary)
						return TransferEncoding.Binary;
				}
				else if (part is Multipart && (part as Multipart).GetTransferEncoding() == TransferEncoding.Binary)
					return TransferEncoding.Binary;

			}
			foreach (Part part2 in Parts)
			{
				if (part2 is Resource)
				{
					if (((Resource)part2).TransferEncoding == TransferEncoding.EightBit)
						return TransferEncoding.EightBit;
				}
				else if (part2 is Multipart && ((Multipart)part2).GetTransferEncoding() == TransferEncoding.EightBit)
					return TransferEncoding.EightBit;
			}
			return TransferEncoding.SevenBit;
		}

		/// <summary>
		/// Gets the <see cref="MultipartContent"/>.
		/// </summary>
		/// <value>The parts.</value>
		public MultipartContent Parts
		{
			get { return _parts; }
			set { _parts = value; }
		}

		/// <summary>
		/// Gets a stream that encodes the <see cref="Part"/> when read from.
		/// </summary>
		/// <returns>A stream that encodes the <see cref="Part"/> when read from.</returns>
		public override Stream GetContentEncodingStream()
		{
			return new PartEncodingStream(this);
		}

		/// <summary>
		/// Releases the unmanaged resources used by an instance of the <see cref="Multipart"/> class and optionally disposes of the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// A repeated Dispose does nothing. Child parts are disposed only when disposing is
			// true.
			if (!_disposed)
			{
				if (disposing)
				{
					foreach (Part part in Parts)
					{
						if (part != null)
							part.Dispose();
					}
				}
				base.Dispose(disposing);
				_disposed = true;
			}
		}
	}
}
