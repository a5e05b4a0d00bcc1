/*
 * Text body parts whose content is held as a string and encoded with a charset taken from the
 * content type. Setting text with non-ASCII characters while no charset is known switches to the
 * headers' encoding and quoted-printable. Reading text that exists only as raw bytes decodes it,
 * guessing a charset when bytes above 127 appear. GetContentStream turns the string into
 * CRLF-terminated bytes with lines cut at MailMessage.MaxEncodedLineLength bytes, which
 * Resource.GetContentEncodingStream then encodes; Htmlpart is the same part with a text/html
 * content type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Briderix.Mail
{
    public class Textpart : Resource
    {
        /// <summary>
        /// Text set through Content; when not null it takes precedence over the inherited raw
        /// bytes.
        /// </summary>
        private string textContent = null;

        internal Textpart()
        {
        }

        /// <summary>
        /// The content type is set before Content because the Content setter reads Encoding, which
        /// depends on the content type's charset.
        /// </summary>
        public Textpart(string content)
        {
            this.ContentType = new ContentType("text/plain");
            this.Content = content;
        }
        internal Textpart(HeaderDictionary dictionary) : base(dictionary)
        {
        }
        
        /// <summary>
        /// No charset means ASCII; setting an encoding stores its web name as the charset, first
        /// creating a text/plain content type if there is none.
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                if (this.ContentType!=null && !string.IsNullOrEmpty(this.ContentType.CharSet)) {
                    return Part.GetEncoding(this.ContentType.CharSet);
                }
                return Encoding.ASCII;
            }
            set
            {
                if (this.ContentType == null) {
                    this.ContentType = new ContentType("text/plain");
                }
                this.ContentType.CharSet = value.WebName;
            }
        }
        
        /// <summary>
        /// Returns the stored string if one is set; otherwise it decodes the raw bytes with
        /// Encoding on every read, without caching the result. With no content type, the bytes are
        /// decoded as ASCII without a scan.
        /// </summary>
        public string Content
        {
            get
            {
                string text = this.textContent;
                if (base.Content != null && text == null) 
                {
                    try
                    {
                        // The charset guess runs only while the content type has no charset; once
                        // a byte above 127 has led to a charset being stored, later reads skip the
                        // scan.
                        if (this.ContentType != null && string.IsNullOrEmpty(this.ContentType.CharSet))
                        {
                            
                            byte[] bytes = base.Content;
                            for (int i = 0; i < bytes.Length; i++)
                            {
                                // On the first byte above 127 the encoding falls back to
                                // Encoding.Default, then the bytes, read as ASCII, are searched
                                // for charset=; the text after it up to the next double quote is
                                // used as the encoding name. Any exception leaves whichever
                                // encoding was already set.
                                if (bytes[i] > 127) 
                                {
                                    this.Encoding = Encoding.Default;
                                    string rawText = Encoding.ASCII.GetString(base.Content);
                                    int pos = rawText.IndexOf("charset=");
                                    if (pos != -1)
                                    {
                                        string[] charset = rawText.Substring(pos + 8).Split(new char[] { '"' });
                                        if (charset.Length > 0)
                                        {
                                            this.Encoding = Encoding.GetEncoding(charset[0]);
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    return this.Encoding.GetString(base.Content);
                }
                return this.textContent;
            }
            set
            {
                // With no charset yet, text containing any character above 0x7F switches the
                // charset to the headers' encoding and the transfer encoding to quoted-printable;
                // pure ASCII text leaves both unchanged.
                if (value != null) {
                    Encoding encoding = this.Encoding;
                    if (encoding == Encoding.ASCII) {
                        string text = value;
                        for (int i = 0; i < text.Length; i++) {
                            char c = text[i];
                            if (c > '\x007f') {
                                this.Encoding = this.Headers.Encoding;
                                this.TransferEncoding = TransferEncoding.QuotedPrintable;
                                break;
                            }
                        }
                    }
                }
                this.textContent = value;
            }
        }

        /// <summary>
        /// Binary and 7-bit parts get the text encoded as is. Other encodings get it rebuilt line
        /// by line: empty lines become CRLF, and other lines are cut into chunks whose encoded
        /// bytes fit MailMessage.MaxEncodedLineLength, each ending in CRLF. On the last line,
        /// chunks get no CRLF unless the text ends with CRLF; for example, a\n gives a, and a\r\n
        /// gives a\r\n.
        /// </summary>
        public override Stream GetContentStream()
        {
            if (this.Content != null)
            {
                if (this.TransferEncoding == TransferEncoding.BinaryUncoded || this.TransferEncoding == TransferEncoding.SevenBit)
                {
                    return new MemoryStream(this.Encoding.GetBytes(this.Content));
                }
                MemoryStream stream1 = new MemoryStream();
                // Lines end in CRLF, and the text is encoded without a byte order mark.
                StringWriter writer = new StringWriter();
                writer.NewLine = "\r\n";
                StringReader reader = new StringReader(this.Content);
                List<string> list = new List<string>();
                string item;
                for (item = reader.ReadLine(); item != null; item = reader.ReadLine())
                {
                    list.Add(item);
                }
                item = reader.ReadToEnd();
                if (item.Length > 0) {
                    list.Add(item);
                }
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Length == 0)
                    {
                        writer.WriteLine();
                        continue;
                    }
                    char[] chArray = list[i].ToCharArray();
                    int n = 0;
                    while (n < chArray.Length) {
                        int count = Math.Min(MailMessage.MaxEncodedLineLength, chArray.Length - n);
                        // Starting from the character limit, the chunk shrinks one character at a
                        // time until its encoded byte count fits, so multi-byte characters give
                        // shorter chunks.
                        for (int bytesCount = this.Encoding.GetByteCount(chArray, n, count); bytesCount > MailMessage.MaxEncodedLineLength; bytesCount = this.Encoding.GetByteCount(chArray, n, count)) {
                            count--;
                        }
                        if (i == list.Count - 1 && !this.Content.EndsWith("\r\n")) {
                            writer.Write(chArray, n, count);
                        } else {
                            writer.WriteLine(chArray, n, count);
                        }
                        n += count;
                    }
                }
                byte[] bytes = this.Encoding.GetBytes(writer.ToString());
                stream1.Write(bytes, 0, bytes.Length);
                stream1.Position = 0L;
                return stream1;
            }
            return base.GetContentStream();
        }

        public override object Clone()
        {
            Textpart clonedPart = new Textpart(this.Headers.Copy());
            clonedPart.CopyTextFrom(this);
            return clonedPart;
        }

        /// <summary>
        /// Copies the string and shares the raw byte array through Resource.CopyFrom.
        /// </summary>
        internal void CopyTextFrom(Textpart source)
        {
            this.textContent = source.textContent;
            base.CopyFrom(source);
        }

        /// <summary>
        /// Counts characters of the text plus two for a line break, not encoded bytes, so for
        /// multi-byte charsets it is only an estimate.
        /// </summary>
        public override long Length
        {
            get
            {
                long length = base.Headers.Length;
                if (this.Content != null) {
                    length += this.Content.Length + 2;
                }
                return length;
            }
        }   
    }

    /// <summary>
    /// A text part with a text/html content type; all text handling is inherited from Textpart.
    /// </summary>
    public class Htmlpart : Textpart
    {
        internal Htmlpart() : base()
        {
        }


        /// <summary>
        /// The base constructor leaves no content type, so text/html is set before Content, for the
        /// same reason as in Textpart.
        /// </summary>
        public Htmlpart(string content) : base()
        {
            this.ContentType = new ContentType("text/html");
            this.Content = content;
        }
        internal Htmlpart(HeaderDictionary dictionary) : base(dictionary)
        {
        }

        /// <summary>
        /// Builds an Htmlpart rather than a Textpart so the clone keeps its type.
        /// </summary>
        public override object Clone()
        {
            Htmlpart clonedPart = new Htmlpart(this.Headers.Copy());
            clonedPart.CopyTextFrom(this);
            return clonedPart;
        }

    }
}
