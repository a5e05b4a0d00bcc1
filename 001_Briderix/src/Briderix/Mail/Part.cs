using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Briderix.Mail
{
    /// <summary>
    /// Represents a part of a message, whether it is a textpart, a multipart or a resource.
    /// </summary>
    public abstract class Part : ICloneable, IDisposable
    {
        internal List<Exception> decodingExceptions;

        private bool disposed;

        #region Encoding map
        /// <summary>
        /// Fallback aliases, keyed by the name lowercased with only letters and digits kept.
        /// </summary>
        static Dictionary<string, Encoding> encodingMap;

        static Part()
        {
            encodingMap = new Dictionary<string, Encoding>();

            encodingMap.Add("headers", Encoding.ASCII);
            encodingMap.Add("usascii", Encoding.ASCII);
            encodingMap.Add("utf7", Encoding.UTF7);
            encodingMap.Add("utf8", Encoding.UTF8);
            // Code page 0 is the system default ANSI code page, used when no alias matches.
            encodingMap.Add("default", Encoding.GetEncoding(0));
            AddEncodingToEncodingMap("iso88591", "iso-8859-1", encodingMap);
            AddEncodingToEncodingMap("iso2022jp", "iso-2022-jp", encodingMap);
            AddEncodingToEncodingMap("shiftjis", "shift_jis", encodingMap);
            AddEncodingToEncodingMap("eucjp", "euc-jp", encodingMap);
            // Several aliases map to the same target encoding.
            AddEncodingToEncodingMap("cp932", "shift_jis", encodingMap);
            AddEncodingToEncodingMap("windows31j", "shift_jis", encodingMap);
            AddEncodingToEncodingMap("cp1252", "windows-1252", encodingMap);
            AddEncodingToEncodingMap("windows1252httpequivcontenttype", "windows-1252", encodingMap);
            AddEncodingToEncodingMap("iso2022jp2", "iso-2022-jp", encodingMap);
        }

        private static void AddEncodingToEncodingMap(string mailEncodingName, string redirectEncodingName, Dictionary<string, Encoding> theEncodingMap)
        {
            try
            {
                // A missing encoding leaves its alias out, so lookups for it fall back to
                // "default".
                theEncodingMap.Add(mailEncodingName, Encoding.GetEncoding(redirectEncodingName));
            }
            catch
            {
                //a few encodings may not exist on the computer, so we just ignore them.
            }
        }
        #endregion

        internal MemoryStream bodyStream;

        HeaderDictionary headers;

        internal Part() : this(new HeaderDictionary())
        { }
        internal Part(HeaderDictionary newHeaders)
        {
            this.Headers = newHeaders;
            // Shares the header dictionary's error list, so header parse errors show up in this
            // part's decoding exceptions.
            this.decodingExceptions = this.Headers.parseErrors;
        }
        internal void ShareBodyStream(Part p)
        {
            // Both parts then hold the same stream instance; disposing either disposes it for
            // both.
            this.bodyStream = p.bodyStream;
        }

        /// <summary>
        /// Clears the part of all its headers
        /// </summary>
        public virtual void Clear()
        {
            if (this.Headers != null)
            {
                this.Headers.Clear();
            }
        }

        /// <summary>
        /// Gets/sets the ContentType header of the part
        /// </summary>
        public ContentType ContentType
        {
            get
            {
                return Headers.ContentType;
            }
            set
            {
                Headers.ContentType = value;
            }
        }

        /// <summary>
        /// Returns the encoding based on a name.
        /// </summary>
        /// <param name="name">The encoding to lookup</param>
        /// <returns>The encoding</returns>
        public static Encoding GetEncoding(string name)
        {
            try
            {
                // Names the framework knows are used as given; the map is only consulted on
                // failure.
                return Encoding.GetEncoding(name);
            }
            catch (Exception) 
            {
                //invalid codepage by the looks of it. lets see if we have a map for it
                string theName = string.Empty;

                // Normalises e.g. "ISO-2022-JP-2" to "iso2022jp2" to match the map keys.
                foreach (char c in name)
                {
                    if (char.IsLetterOrDigit(c))
                        theName += char.ToLowerInvariant(c);
                }

                if (encodingMap.ContainsKey(theName))
                {
                    return encodingMap[theName];
                }
                else
                {
                    // An unknown name never throws here; it gets the system default encoding.
                    return encodingMap["default"];
                }
            }
        }

        /// <summary>
        /// Gets the built in map between invalid codepages and valid ones
        /// </summary>
        public static Dictionary<string, Encoding> EncodingMap
        {
            get
            {
                return encodingMap;
            }
        }

        /// <summary>
        /// Gets the exceptions that occurred during decoding (might be information about someone trying to send phony mail)
        /// </summary>
        /// <param name="recurse">Set to true to get exceptions up the hierarchy</param>
        /// <returns>An array of exceptions, or an empty array if there were none.</returns>
        public Exception[] GetDecodingExceptions(bool recurse)
        {
            if (recurse)
            {
                List<Exception> theExceptions = new List<Exception>();
                theExceptions.AddRange(decodingExceptions);

                // Only Multipart children are searched; other part kinds contribute just their own
                // list.
                if (this is Multipart)
                {
                    foreach (Part p in (this as Multipart).Parts)
                    {
                        theExceptions.AddRange(p.GetDecodingExceptions(recurse));
                    }
                }
                return theExceptions.ToArray();
            }
            return decodingExceptions.ToArray();
        }

        /// <summary>
        /// Gets/sets the headers of the part
        /// </summary>
        public HeaderDictionary Headers
        {
            get
            {
                return headers;
            }
            set
            {
                headers = value;
            }
        }

        /// <summary>
        /// Gets the stream for serializing in the appropriate encoding
        /// </summary>
        /// <returns>A stream to read the encoded content from</returns>
        public Stream GetEncodingStream()
        {
            return CreateEncodingStream(false);
        }

        internal Stream CreateEncodingStream(bool forceStrictEncoding)
        {
            return new PartContentStream(this, forceStrictEncoding);
        }

        internal static void CopyStream(Stream input, Stream output)
        {
            byte[] theBytes = new byte[8192];
            int iCount;
            while ((iCount = input.Read(theBytes, 0, theBytes.Length)) != 0)
            {
                output.Write(theBytes, 0, iCount);
            }
            output.Flush();
        }

        private object tag;
        /// <summary>
        /// Gets or sets an object that contains data about the part.
        /// </summary>
        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        /// <summary>
        /// Returns the part as serialized bytes
        /// </summary>
        /// <param name="includeHeaders">Wether to include the headers</param>
        /// <returns>The part as serialized bytes</returns>
        public byte[] ToArray(bool includeHeaders)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (includeHeaders)
                {
                    // With headers the full serialized part is produced; without them only the
                    // content stream is copied.
                    using (Stream str = GetEncodingStream())
                    {
                        CopyStream(str, ms);
                    }
                }
                else
                {
                    Stream decoder = GetContentEncodingStream();
                    try
                    {
                        CopyStream(decoder, ms);
                    }
                    finally
                    {
                        if (decoder != null)
                            decoder.Dispose();
                    }
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the message as a string
        /// </summary>
        /// <param name="encode">Wether to encode the string as per specifications</param>
        /// <param name="includeHeaders">Wether to include the headers</param>
        /// <param name="baseMessage">The message that the part belongs to if applicable</param>
        /// <returns>The part as a serialized string</returns>
        public string ToString(bool encode, bool includeHeaders, MailMessage baseMessage)
        {
            if (encode)
            {
                // Any byte above 127 in the serialized form becomes '?' under ASCII decoding.
                return Encoding.ASCII.GetString(ToArray(includeHeaders));
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                if (includeHeaders)
                {
                    sb.AppendLine(Headers.ToString(encode));
                }
                // The first matching type wins, so the order of these checks decides which branch
                // a part takes.
                if (this is Textpart)
                {
                    sb.Append((this as Textpart).Content);
                }
                else if (this is Attachment)
                {
                    sb.Append("FileName: " + (this as Attachment).FileName);
                }
                else if (this is Messagepart)
                {
                    sb.Append((this as Messagepart).Content.ToString(encode, includeHeaders, baseMessage));
                }
                else if (this is Resource)
                {
                    sb.Append("Resource ContentId: " + (this as Resource).ContentId);
                }
                else if (this is Multipart)
                {

                    sb.Append((this as Multipart).Parts.ToString(includeHeaders, baseMessage));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns a copy of the part
        /// </summary>
        /// <returns>A copy of the part</returns>
        public abstract object Clone();

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources
        /// </summary>
        /// <param name="disposing">Indicates if an explicit disposal is in progress, about to invoke the destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) 
                return;

            // Runs exactly once, for this part only.
            for (Part p = this; p != null; p = null)
            {
                p.Clear();
                // Headers become null after disposal, so members using Headers cannot be used
                // after this.
                p.Headers = null;
            }

            // The stream may be shared with another part through ShareBodyStream.
            if (bodyStream != null)
            {
                bodyStream.Dispose();
            }

            bodyStream = null;

            disposed = true;
        }


        /// <summary>
        /// Gets the length of the part in bytes.
        /// </summary>
        public abstract long Length { get; }

        /// <summary>
        /// Gets the decoding stream for the part
        /// </summary>
        /// <returns>A stream to read from</returns>
        public abstract Stream GetContentEncodingStream();
    }
}
