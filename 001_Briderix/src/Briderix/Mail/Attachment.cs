/*
 * Represents a file attachment whose body lives in one of two places: a file on disk, reached
 * through a FileInfo-typed Content that hides the inherited byte array, or the inherited byte
 * array itself. The file also holds a message/rfc822 part that wraps a whole MailMessage. When a
 * part with no body yet is read, GetContentStream either returns a memory stream (when the static
 * DecodeToMemory is set) or creates a uniquely named file under the shared Attachments directory,
 * records it in tempFilePath and returns a write stream to it. Only that recorded file is treated
 * as owned: replacing Content or disposing deletes it, and cloning copies it so each clone has its
 * own file. Both classes clone through a header-copy constructor, then a copy method that ends in
 * Resource.CopyFrom.
 */
using System;
using System.IO;

namespace Briderix.Mail
{
    public class Attachment : Resource
    {
        bool isDisposed = false;
        /// <summary>
        /// Shared by every Attachment; when true, GetContentStream on an empty attachment returns
        /// the inherited in-memory stream instead of creating a file.
        /// </summary>
        private static bool decodeToMemory = false;
        /// <summary>
        /// Path of the file this part created for itself in GetContentStream, or a clone's copy of
        /// it; empty when the part has recorded no such file. cleanup deletes the current file only
        /// when it matches this path.
        /// </summary>
        internal string tempFilePath = string.Empty;
        private FileInfo filePath = null;
        /// <summary>
        /// Defaults to an Attachments folder under the working directory as it is when the class is
        /// first used; changing it affects only files created afterwards.
        /// </summary>
        private static string attachmentDirectory = Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Attachments");
        
        public static string Directory
        {
            get
            {
                return attachmentDirectory;
            }
            set
            {
                attachmentDirectory = value;
            }
        }

        /// <summary>
        /// The attachment's name is the last segment of the path.
        /// </summary>
        public Attachment(string filePath) : this(filePath, System.IO.Path.GetFileName(filePath))
        {
        }

        /// <summary>
        /// The chained default constructor creates the ContentDisposition before FileName is set on
        /// it here; the media type comes from the extension of fileName, not of filePath.
        /// </summary>
        public Attachment(string filePath, string fileName) : this()
        {
            this.Content = new FileInfo(filePath);
            this.ContentType = new ContentType(GetMediaTypeFromExtension(fileName));
            this.ContentDisposition.FileName = fileName;
        }

        public Attachment(byte[] content, string fileName) : this()
        {
            base.Content = content;
            this.ContentType = new ContentType(GetMediaTypeFromExtension(fileName));
            this.ContentDisposition.FileName = fileName;
        }

        /// <summary>
        /// Defaults for new attachments: a fresh disposition that is not inline, and Base64
        /// transfer encoding. The header-dictionary constructor skips these, so parsed or copied
        /// headers are kept as they are.
        /// </summary>
        internal Attachment()
        {
            this.ContentDisposition = new ContentDisposition();
            this.TransferEncoding = TransferEncoding.Base64;
            ContentDisposition.Inline = false;
        }

        

        internal Attachment(HeaderDictionary dictionary) : base(dictionary)
        {
        }

        /// <summary>
        /// Headers are copied first, then CopyAttachmentFrom copies the body, giving the clone its
        /// own copy of a temporary file so disposing one part does not delete the other's file.
        /// </summary>
        public override object Clone()
        {
            Attachment clonedPart = new Attachment(base.Headers.Copy());
            clonedPart.CopyAttachmentFrom(this);
            return clonedPart;
        }
        internal void CopyAttachmentFrom(Attachment part)
        {
            if (part.Content != null)
            {
                
                // A temporary file is copied so each part owns its own file; any other file is shared
                // through a new FileInfo for the same path.
                if (part.tempFilePath != string.Empty && part.Content.FullName == part.tempFilePath && File.Exists(part.tempFilePath))
                {
                    // The copy keeps the temporary file's extension under a random name in the
                    // same folder; on a name clash the retry uses a plain random name, which
                    // carries GetRandomFileName's own extension instead.
                    string copyPath = Path.Combine(Path.GetDirectoryName(part.tempFilePath), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(part.tempFilePath));
                    while (File.Exists(copyPath))
                    {
                        copyPath = Path.Combine(Path.GetDirectoryName(part.tempFilePath), Path.GetRandomFileName());
                    }
                    File.Copy(part.tempFilePath, copyPath);
                    this.Content = new FileInfo(copyPath);
                    this.tempFilePath = copyPath;
                }
                else
                {
                    // A file the part did not create is referenced again, not copied, and cleanup
                    // leaves it alone in both parts.
                    this.Content = new FileInfo(part.Content.FullName);
                }
            }
            // When no copy was made, the clone still records the source's temporary path; cleanup
            // deletes it only if the clone's Content also points at that path.
            if (part.tempFilePath != string.Empty && this.tempFilePath == string.Empty)
            {
                this.tempFilePath = part.tempFilePath;
            }
            // Also shares the inherited byte content and body stream through Resource.CopyFrom.
            base.CopyFrom(part);
        }

        /// <summary>
        /// Deletes the current file only if it is the recorded temporary file and still exists;
        /// files supplied by callers are left on disk.
        /// </summary>
        void cleanup()
        {
            if (this.filePath != null)
            {
                if ( File.Exists(this.tempFilePath))
                {
                    if (this.filePath.FullName == this.tempFilePath)
                    {
                        this.filePath.Delete();
                    }
                }
            }
        }

        public FileInfo Content 
        {
            get 
            {
                return this.filePath;
            }
            // Replacing Content first deletes a temporary file held by the old value, so that
            // file's data is gone after the assignment.
            set 
            {
                this.cleanup();
                this.filePath = value;
            }
        }
        /// <summary>
        /// Prefers the disposition file name, then the content type name, else empty; the setter
        /// writes whichever of the two headers exists.
        /// </summary>
        public string FileName
        {
            get
            {
                if (this.ContentDisposition != null && !string.IsNullOrEmpty(this.ContentDisposition.FileName))
                {
                    return this.ContentDisposition.FileName;
                }
                if (this.ContentType != null && !string.IsNullOrEmpty(this.ContentType.Name))
                {
                    return this.ContentType.Name;
                }
                return string.Empty;
            }
            set
            {
                if (this.ContentDisposition != null)
                {
                    this.ContentDisposition.FileName = value;
                }
                if (this.ContentType != null)
                {
                    this.ContentType.Name = value;
                }
            }
        }

        /// <summary>
        /// Three cases: with no file and no bytes it returns a writable target for incoming
        /// content; with a file, a read stream over it; otherwise the inherited stream over the
        /// byte array. Resource.GetContentEncodingStream calls this to get the raw body it encodes.
        /// </summary>
        public override Stream GetContentStream()
        {
            if (this.Content == null && base.Content == null)
            {
                if (DecodeToMemory)
                {
                    return base.GetContentStream();
                }
                string path = Path.GetRandomFileName();
                try
                {
                    // The random name takes the extension of the attachment's name after invalid
                    // path characters are removed, so a name of report.pdf gives a random stem
                    // ending in .pdf. Any exception here leaves the bare random name.
                    if (this.ContentDisposition != null && !string.IsNullOrEmpty(this.ContentDisposition.FileName))
                    {
                        path = Path.ChangeExtension(path, Path.GetExtension(string.Join("", this.ContentDisposition.FileName.Split(Path.GetInvalidPathChars()))));
                    }
                    else if (this.ContentType != null && !string.IsNullOrEmpty(this.ContentType.Name))
                    {
                        path = Path.ChangeExtension(path, Path.GetExtension(string.Join("", this.ContentType.Name.Split(Path.GetInvalidPathChars()))));
                    }
                }
                catch
                {
                }
                if (!System.IO.Directory.Exists(Attachment.Directory))
                {
                    System.IO.Directory.CreateDirectory(Attachment.Directory);
                }
                string str2 = Path.Combine(Attachment.Directory, path);
                // A clashing name is replaced by a plain random name, dropping the chosen
                // extension.
                while (File.Exists(str2))
                {
                    str2 = Path.Combine(Attachment.Directory, Path.GetRandomFileName());
                }
                // Content is set before tempFilePath, so cleanup in the setter compares against
                // the old recorded path; the caller owns the returned write stream.
                this.Content = new FileInfo(str2);
                this.tempFilePath = str2;
                return this.Content.OpenWrite();
            }
            if (this.Content != null)
            {
                try
                {
                    return this.Content.OpenRead();
                }
                catch (UnauthorizedAccessException exception)
                {
                    // Both exceptions are rethrown with a message about quarantine, keeping the
                    // original as the inner exception.
                    throw new UnauthorizedAccessException("Could not open file. Antivirus software may have quarantined this attachment.", exception);
                }
                catch (FileNotFoundException exception2)
                {
                    throw new FileNotFoundException("File not found. Antivirus software may have quarantined this attachment.", exception2);
                }
            }
            return base.GetContentStream();
        }

        /// <summary>
        /// Estimated encoded size, reading the file's length from disk. For Base64 it adds four
        /// thirds of the content plus one per 38 bytes: a 3,800-byte file gives 5,066 + 100 = 5,166
        /// plus the header length.
        /// </summary>
        public override long Length
        {
            get
            {
                if (this.Content != null)
                {
                    TransferEncoding encoding = this.TransferEncoding;
                    if (encoding == TransferEncoding.Base64)
                    {
                        return base.Headers.Length + this.Content.Length * 4L / 3L + this.Content.Length / 0x26L;
                    }
                    return base.Headers.Length + this.Content.Length;
                }
                return base.Length;
            }
        }

        public static bool DecodeToMemory
        {
            get
            {
                return decodeToMemory;
            }
            set
            {
                decodeToMemory = value;
            }
        }

        /// <summary>
        /// Runs once; the temporary file is deleted only when disposing is true, not on a finalizer
        /// call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    cleanup();
                }
                base.Dispose(disposing);
                this.isDisposed = true;
            }
        }

    }
    /// <summary>
    /// Wraps a whole MailMessage as a message/rfc822 part; its Content property hides the inherited
    /// byte array.
    /// </summary>
    public class Messagepart : Resource
    {
        private bool isDisposed = false;

        /// <summary>
        /// Marks the part inline with the given name in both headers and uses 7-bit transfer
        /// encoding.
        /// </summary>
        public Messagepart(MailMessage message, string fileName) : this()
        {
            this.Content = message;
            this.ContentType = new ContentType("message/rfc822");
            this.ContentType.Name = fileName;
            this.ContentDisposition = new ContentDisposition("inline");
            this.ContentDisposition.FileName = fileName;
            this.TransferEncoding = TransferEncoding.SevenBit;
        }

        /// <summary>
        /// Only the content type and transfer encoding are set; no disposition is created here.
        /// </summary>
        public Messagepart()
        {
            this.ContentType = new ContentType("message/rfc822");
            this.TransferEncoding = TransferEncoding.SevenBit;
        }

        internal Messagepart(HeaderDictionary dictionary) : base(dictionary)
        {
        }

        public override object Clone()
        {
            Messagepart clonedPart = new Messagepart(base.Headers.Copy());
            clonedPart.CopyMessageFrom(this);
            return clonedPart;
        }
        /// <summary>
        /// The message is deep-copied through MailMessage.Clone, so the clone and the source can be
        /// disposed independently.
        /// </summary>
        internal void CopyMessageFrom(Messagepart source)
        {
            this.Content = source.Content == null ? null : source.Content.Clone() as MailMessage;
            base.CopyFrom(source);
        }

        public MailMessage Content 
        {
            get;
            set;
        }
        public string FileName
        {
            get
            {
                if (this.ContentDisposition != null && !string.IsNullOrEmpty(this.ContentDisposition.FileName))
                {
                    return this.ContentDisposition.FileName;
                }
                if (this.ContentType != null && !string.IsNullOrEmpty(this.ContentType.Name))
                {
                    return this.ContentType.Name;
                }
                return string.Empty;
            }
            set
            {
                if (this.ContentDisposition != null)
                {
                    this.ContentDisposition.FileName = value;
                }
                if (this.ContentType != null)
                {
                    this.ContentType.Name = value;
                }
            }
        }

        /// <summary>
        /// With no message yet, an empty MailMessage is created and its encoding stream returned,
        /// so the part always holds a message after this call.
        /// </summary>
        public override Stream GetContentStream()
        {
            if (this.Content == null)
            {
                this.Content = new MailMessage();
                return this.Content.GetEncodingStream();
            }
            return this.Content.GetEncodingStream();
        }

        /// <summary>
        /// Header length plus the message's own Length; no transfer-encoding overhead is added.
        /// </summary>
        public override long Length
        {
            get
            {
                if (this.Content != null)
                {
                    return base.Headers.Length + this.Content.Length;
                }
                return base.Headers.Length;
            }
        } 

        /// <summary>
        /// The part owns its message and disposes it along with itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing && this.Content != null)
                {
                    this.Content.Dispose();
                }
                base.Dispose(disposing);
                isDisposed = true;
            }
        }
    }
}
