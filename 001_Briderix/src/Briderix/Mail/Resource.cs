/*
 * Base part for content held as a byte array, with MIME header accessors and the choice of
 * transfer encoder. Constructors take bytes or a stream, which is read fully into memory, and an
 * optional name that sets the content type from its extension; they also set Base64 transfer
 * encoding. When the part is written, GetContentEncodingStream picks an encoder by transfer
 * encoding and feeds it from the virtual GetContentStream. This way subclasses supply their own
 * raw body while the choice of encoding stays here. Length gives a size estimate from the byte
 * count, and Clone copies the headers while sharing the byte array.
 */
using System;
using System.IO;

namespace Briderix.Mail
{
    public class Resource : Part 
    {
        
        /// <summary>
        /// Raw, unencoded body; null means no content.
        /// </summary>
        private byte[] contentBytes = null;
  
        public Resource() : base() 
        {
        }

        public Resource(byte[] content)
        {
            
            // With no name, the content type is not set; only Base64 and the bytes are.
            this.res_init(content, null);
        }

        public Resource(byte[] content, string name)
        {
            
            this.res_init(content, name);
        }

        /// <summary>
        /// The source is read through Part.CopyStream into a memory buffer and only the resulting
        /// array is kept; the source stream is not disposed here.
        /// </summary>
        public Resource(System.IO.Stream content, string name)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Part.CopyStream(content, ms);
                this.res_init(ms.ToArray(), name);
            }
        }
        /// <summary>
        /// A non-empty name sets both the media type, looked up by extension, and the content
        /// type's Name; Base64 is set even when no name is given.
        /// </summary>
        private void res_init(byte[] c, string fileName)
        {
            if (!string.IsNullOrEmpty(fileName)) 
            {
                this.ContentType = new ContentType(GetMediaTypeFromExtension(fileName));
                this.ContentType.Name = fileName;
            }
            this.TransferEncoding = TransferEncoding.Base64;

            this.Content = c;
        }
        internal Resource(HeaderDictionary dictionary) : base(dictionary)
        {
        }

        /// <summary>
        /// Drops the byte content before the base part clears its own state.
        /// </summary>
        public override void Clear()
        {
            this.Content = null;
            base.Clear();
        }

        public string ContentId
        {
            get
            {
                return base.Headers.ContentId;
            }
            set
            {
                base.Headers.ContentId = value;
            }
        }

        /// <summary>
        /// Estimated encoded size. For Base64 the byte count grows by four thirds plus one per 38
        /// bytes: 300 bytes give 400 + 7 = 407 plus the header length. Other encodings add the raw
        /// byte count. The byte arithmetic is done in int before it is added to the header length.
        /// </summary>
        public override long Length
        {
            get
            {
                long count;
              
                try
                {
                    int length = this.Content == null ? 0 : this.Content.Length;

                    if (this.TransferEncoding == TransferEncoding.Base64) {
                        count = base.Headers.Length + (length * 4) / 3 + length / 38;
                    } else {
                        count = base.Headers.Length + length;
                    }
                }
                catch (Exception )
                {
                    // Any exception while measuring falls back to the header length alone.
                    count = base.Headers.Length;
                }
               
                
                
                return count;
            }
        }

        public override object Clone()
        {
            // The clone gets copied headers but the same byte array object, so changes to the
            // array's elements show in both parts.
            Resource clonedResource = new Resource(base.Headers.Copy());
            clonedResource.CopyFrom(this);
            return clonedResource;
        }

        /// <summary>
        /// Assigns the array reference, then lets Part share its body stream with the source;
        /// subclasses call this last in their own copy methods.
        /// </summary>
        internal void CopyFrom(Resource resource)
        {
            this.Content = resource.Content;
            base.ShareBodyStream(resource);
        }

        /// <summary>
        /// Reads and writes straight through to the header dictionary, so it reflects parsed or
        /// copied headers.
        /// </summary>
        public ContentDisposition ContentDisposition
        {
            get
            {
                return Headers.ContentDisposition;
            }
            set
            {
                Headers.ContentDisposition = value;
            }
        }

        /// <summary>
        /// Also backed by the header dictionary; the choice of encoder in GetContentEncodingStream
        /// depends on it.
        /// </summary>
        public TransferEncoding TransferEncoding
        {
            get
            {
                return Headers.TransferEncoding;
            }
            set
            {
                Headers.TransferEncoding = value;
            }
        }

        /// <summary>
        /// An rfc822 part whose disposition is present and not attachment is passed through
        /// unencoded, whatever its transfer encoding; a Messagepart built from a message is inline
        /// and takes this branch. Otherwise Base64, quoted-printable and uuencode get their
        /// encoders, while None, SevenBit and any other value pass the bytes through. Each encoder
        /// reads from the virtual GetContentStream, so a subclass override decides which bytes are
        /// encoded.
        /// </summary>
        public override Stream GetContentEncodingStream()
        {
            
            if (this.ContentType != null && ContentType.MediaType.ToLowerInvariant() == "message/rfc822"
                && this.ContentDisposition != null && this.ContentDisposition.DispositionType.ToLowerInvariant() != "attachment") 
            {
                return new ResourceContentStream(this, GetContentStream());
            }
            switch(this.TransferEncoding)
            {
                case TransferEncoding.Base64:
                    return new Base64EncodingStream(this, GetContentStream());
                case TransferEncoding.None:
                case TransferEncoding.SevenBit:
                    return new ResourceContentStream(this, GetContentStream());
                case TransferEncoding.QuotedPrintable:
                    return new QuotedPrintableStream(this, GetContentStream());
                case TransferEncoding.Uuencode :
                    return new UuEncodingStream(this, GetContentStream());
                default:
                    
                    return new ResourceContentStream(this, GetContentStream());
            }
        }

        /// <summary>
        /// Subclasses hide this with Content properties of other types; code in this class, such as
        /// CopyFrom and Length, always uses the byte array.
        /// </summary>
        public byte[] Content
        {
            get
            {
                return this.contentBytes;
            }
            set
            {
                this.contentBytes = value;
            }
        }
        /// <summary>
        /// Wraps the array without copying it; when there is no content, an empty expandable stream
        /// is returned.
        /// </summary>
        public virtual Stream GetContentStream()
        {
            if (this.Content == null)
            {
                return new MemoryStream();
            }
            return new MemoryStream(this.Content);
        }

        /// <summary>
        /// Returns a fresh copy of the raw body: a memory stream is copied out by ToArray, and any
        /// other stream is read fully into a temporary buffer. The source stream is disposed either
        /// way.
        /// </summary>
        public byte[] ContentToArray()
        {

            using(Stream sourceStream = GetContentStream())
            {

                if( sourceStream is MemoryStream)
                {
                    return (sourceStream as MemoryStream).ToArray();
                }
                MemoryStream ms = new MemoryStream();;
                try
                {
                    CopyStream(sourceStream, ms);
                    return ms.ToArray();
                }
                finally
                {
                    if (ms != null)
                    {
                        ms.Dispose();
                    }
                }
                
            }
        }

        /// <summary>
        /// Matches only on the extension, made case-insensitive by upper-casing under the invariant
        /// culture; a null path, a missing extension or one not listed gives
        /// application/octet-stream. For example, Report.Pdf becomes PDF and maps to
        /// application/pdf. The method reads no instance state.
        /// </summary>
        public string GetMediaTypeFromExtension(string path)
        {
            if (path != null)
            {
                string s = path.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                string extension = Path.GetExtension(s);
                // The extension comes back with its leading dot, which is stripped before the
                // lookup.
                if (extension != null && extension.StartsWith("."))
                {
                    extension = extension.Substring(1);
                }
                if (extension != null)
                {
                    switch (extension)
                    {
                        case "HTML":
                        case "HTM":
                            return "text/html";
                        case "XML":
                        case "WSDL":
                        case "WSML":
                            return "text/xml";
                        case "CSS":
                            return "text/css";
                        case "RTF":
                        case "MCW":
                            return "application/msword";
                        case "WAV":
                            return "audio/microsoft-wav";
                        case "WRI":
                            return "application/microsoft-group";
                        case "ZIP":
                            return "application/zip";
                        case "PDF":
                            return "application/pdf";
                        case "PS":
                        case "EPS":
                            return "application/postscript";
                        case "GIF":
                            return "image/gif";
                        case "JPG":
                        case "JFIF":
                            return "image/jpg";
                        case "TIF":
                        case "TIFF":
                            return "image/tiff";
                        case "MPG":
                        case "MPEG":
                            return "video/mpeg";
                        case "MOV":
                        case "QT":
                            return "video/quicktime";
                        case "HPX":
                            return "application/mac-binhex40";
                        case "WP":
                        case "WP5":
                            return "application/wordperfect5.1";
                        case "WCP":
                            return "audio/vnd.qcelp";
                        case "ARC":
                        case "GZ":
                        case "ART":
                            return "application/x-gzip";
                        case "EXE":
                        case "DLL":
                            return "application/X-msdownload";
                        case "P7S":
                            return "application/pkcs7-signature";
                        case "P7M":
                            return "application/pkcs7-mime";
                        case "DOC":
                        case "DOT":
                            return "application/msword";
                        case "DOCX":
                            return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        case "DOTX":
                            return "application/vnd.openxmlformats-officedocument.wordprocessingml.template";
                        case "DOCM":
                            return "application/vnd.ms-word.document.macroEnabled.12";
                        case "DOTM":
                            return "application/vnd.ms-word.template.macroEnabled.12";
                        case "XLS":
                        case "XLT":
                        case "XLA":
                            return "application/vnd.ms-excel";
                        case "XLSX":
                            return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        case "XLTX":
                            return "application/vnd.openxmlformats-officedocument.spreadsheetml.template";
                        case "XLSM":
                            return "application/vnd.ms-excel.sheet.macroEnabled.12";
                        case "XLTM":
                            return "application/vnd.ms-excel.template.macroEnabled.12";
                        case "XLAM":
                            return "application/vnd.ms-excel.addin.macroEnabled.12";
                        case "XLSB":
                            return "application/vnd.ms-excel.sheet.binary.macroEnabled.12";
                        case "PPT":
                        case "POT":
                        case "PPS":
                        case "PPA":
                            return "application/vnd.ms-powerpoint";
                        case "PPTX":
                            return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                        case "POTX":
                            return "application/vnd.openxmlformats-officedocument.presentationml.template";
                        case "PPSX":
                            return "application/vnd.openxmlformats-officedocument.presentationml.slideshow";
                        case "PPAM":
                            return "application/vnd.ms-powerpoint.addin.macroEnabled.12";
                        case "PPTM":
                        case "POTM":
                            return "application/vnd.ms-powerpoint.presentation.macroEnabled.12";
                        case "PPSM":
                            return "application/vnd.ms-powerpoint.slideshow.macroEnabled.12";
                        case "TXT":
                        case "LST":
                        case "LOG":
                        case "ASM":
                        case "BAS":
                        case "BAT":
                        case "C":
                        case "CMD":
                        case "CP":
                        case "CPP":
                        case "HPP":
                        case "ASP":
                        case "FAQ":
                        case "FOR":
                        case "H":
                        case "FRM":
                        case "M3":
                        case "INI":
                        case "ME":
                        case "MAK":
                        case "MET":
                        case "OUT":
                        case "P":
                        case "PAS":
                        case "PRN":
                        case "TX8":
                            return "text/plain";
                    }
                }
            }
            return "application/octet-stream";
        }
    }
}
