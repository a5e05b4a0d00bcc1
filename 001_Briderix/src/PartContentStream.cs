/*
 * Streams a mail part as headers, then encoded content, in either direction. The first Read picks
 * a header stream, flattening a MIME message with no parts or a chain of single-child multiparts
 * so it is read without a multipart wrapper, and reading moves to the content stream when the
 * headers run out. Write passes bytes through a BoundaryWriter until the headers end, then builds
 * or reshapes the part from them and sends the remaining bytes to its body stream. Flush creates a
 * part when writing never got past the headers.
 */
using System;
using System.IO;

internal class PartContentStream : ContentStreamBase
{
    private Briderix.Mail.Part part;
    /// <summary>
    /// Exists only with the makeMemory constructor; it receives every written byte and becomes the
    /// bodyStream of a part built in Write.
    /// </summary>
    private MemoryStream bodyBuffer;
    private bool includeBcc;
    /// <summary>
    /// Set when a flattened text part's content lacks a trailing CR LF and its encoding is neither
    /// Base64 nor quoted-printable.
    /// </summary>
    private bool appendCrLf;
    private Briderix.Mail.Part source;
    private long length;
    internal PartContentStream(Briderix.Mail.Part part, bool includeBcc) : this(part)
    {
        this.includeBcc = includeBcc;
    }
    internal PartContentStream(Briderix.Mail.Part part)
    {
        this.part = part;
    }
    internal PartContentStream(bool makeMemory)
    {
        part = null;
        if (makeMemory)
        {
            bodyBuffer = new MemoryStream();
        }
    }
    internal Briderix.Mail.Part GetPart()
    {
        return part;
    }
    /// <summary>
    /// Once any byte has been written, the written count is returned instead of the part's own
    /// length.
    /// </summary>
    public override long Length
    {
        get
        {
            if (length > 0)
            {
                return length;
            }
            return part.Length;
        }
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (innerStream == null)
        {
            source = part;
            Briderix.Mail.MailMessage msg = source as Briderix.Mail.MailMessage;
            Briderix.Mail.HeaderDictionary head;
            if (msg != null && !msg.IsMime)
            {
                innerStream = source.Headers.OpenStreamWithBcc(includeBcc);
            }
            else if (source is Briderix.Mail.MailMessage && (source as Briderix.Mail.MailMessage).Parts.Count == 0)
            {
                // A MIME message with no parts is read as a text part whose content is just CR LF,
                // under a copy of its headers set to text/plain.
                source = new Briderix.Mail.Textpart ("\r\n");
                head = part.Headers.Copy();
                head.ContentType = new Briderix.Mail.ContentType ("text/plain");
                innerStream = head.OpenStreamWithBcc(includeBcc);
            }
            else if (source is Briderix.Mail.Multipart && (source as Briderix.Mail.Multipart).Parts.Count == 1)
            {
                // Descends through nested multiparts that each hold one child, so multipart,
                // multipart, text part ends at the text part; that part's content type, transfer
                // encoding and disposition then replace the ones in a copy of the outer headers.
                while (source is Briderix.Mail.Multipart && (source as Briderix.Mail.Multipart).Parts.Count == 1)
                {
                    source = (source as Briderix.Mail.Multipart).Parts[0];
                }
                Briderix.Mail.Textpart tp2;
                Briderix.Mail.HeaderDictionary headers = part.Headers.Copy();
                headers.ContentType = source.ContentType;
                if (source is Briderix.Mail.Resource)
                {
                    headers.TransferEncoding = (source as Briderix.Mail.Resource).TransferEncoding;
                }
                if (source is Briderix.Mail.Attachment)
                {
                    headers.ContentDisposition = (source as Briderix.Mail.Attachment).ContentDisposition;
                }
                innerStream = headers.OpenStreamWithBcc(includeBcc);
                if (source is Briderix.Mail.Textpart)
                {
                    tp2 = source as Briderix.Mail.Textpart;
                    if (tp2.TransferEncoding != Briderix.Mail.TransferEncoding.Base64 && tp2.TransferEncoding != Briderix.Mail.TransferEncoding.QuotedPrintable && tp2.Content != null && (!tp2.Content.EndsWith ("\r\n")))
                    {
                        appendCrLf = true;
                    }
                }
            }
            else
            {
                innerStream = source.Headers.OpenStreamWithBcc(includeBcc);
            }
        }
        int i = 0;
        while (i < count)
        {
            int read = innerStream.Read(buffer, offset + i, count - i);
            processed += read;
            i += read;
            if (read != 0)
            {
                continue;
            }
            // Zero bytes from the header stream means the headers are done, so reading goes on
            // from the content stream; zero bytes from the content stream ends the call with fewer
            // than count bytes.
            if (!(innerStream is HeaderStream))
            {
                break;
            }
            innerStream = source.GetContentEncodingStream();
            if (appendCrLf)
            {
                // The CR LF is written onto the end of the content stream itself, and the position
                // is then reset so reading starts from the beginning.
                innerStream.Position = innerStream.Length;
                innerStream.Write(new byte[]{13, 10}, 0, 2);
                innerStream.Position = 0;
            }
        }
        return i;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        length = length + count;
        if (bodyBuffer != null)
        {
            bodyBuffer.Write(buffer, offset, count);
        }
        int handled = 0;
        int i;
        if (innerStream == null)
        {
            // Writing into an existing message disposes and removes its parts and marks it
            // non-MIME before its headers are parsed again up to the first blank line.
            if (part is Briderix.Mail.MailMessage)
            {
                for (i = 0; i < (part as Briderix.Mail.MailMessage).Parts.Count; i++)
                {
                    (part as Briderix.Mail.MailMessage).Parts[i].Dispose();
                    (part as Briderix.Mail.MailMessage).Parts[i] = null;
                }
                (part as Briderix.Mail.MailMessage).Clear();
                (part as Briderix.Mail.MailMessage).IsMime = false;
                innerStream = new BoundaryWriter (part.Headers.OpenStream(), ImapSyntax.CrLfCrLf);
            }
            else if (count > 0 && buffer[offset] == 13)
            {
                innerStream = new BoundaryWriter ((new Briderix.Mail.HeaderDictionary()).OpenStream(), ImapSyntax.CrLf);
            }
            else
            {
                innerStream = new BoundaryWriter ((new Briderix.Mail.HeaderDictionary()).OpenStream(), ImapSyntax.CrLfCrLf);
            }
        }
        if (innerStream is BoundaryWriter)
        {
            BoundaryWriter stream = (innerStream as BoundaryWriter);
            // handled is the count of bytes the boundary writer accepted, so a 100-byte write
            // whose headers end at byte 40 leaves 60 bytes for the body stream.
            handled = stream.WriteToLimit(buffer, offset, count);
            if (!stream.CanWrite)
            {
                HeaderStream _mStream = (stream.Output as HeaderStream);
                _mStream.Write(ImapSyntax.CrLf, 0, 2);
                _mStream.Flush();
                if (part is Briderix.Mail.MailMessage)
                {
                    Briderix.Mail.MailMessage _mm = (part as Briderix.Mail.MailMessage);
                    if (_mm.ContentType == null)
                    {
                        innerStream = new MultipartBodyStream (_mm.Parts);
                    }
                    else if (!_mm.ContentType.MediaType.StartsWith ("multipart", StringComparison.OrdinalIgnoreCase))
                    {
                        Briderix.Mail.HeaderDictionary h = new Briderix.Mail.HeaderDictionary();
                        h.ContentType = _mm.Headers.ContentType;
                        h.ContentDisposition = _mm.Headers.ContentDisposition;
                        h.TransferEncoding = _mm.Headers.TransferEncoding;
                        Briderix.Mail.Part newPart = h.CreateBodyPart();
                        _mm.InitializeContentType("multipart/mixed");
                        _mm.Headers.ContentDisposition = null;
                        _mm.Headers.TransferEncoding = Briderix.Mail.TransferEncoding.None;
                        _mm.Headers.Update();
                        _mm.Parts.Add(newPart);
                        innerStream = newPart.GetContentEncodingStream();
                    }
                    else
                    {
                        innerStream = new PartEncodingStream (_mm);
                    }
                }
                else
                {
                    // A standalone part is built from the parsed headers, with bodyBuffer as its
                    // body, and the body is written through its encoding stream.
                    part = _mStream.headersReference.CreateBodyPart();
                    part.bodyStream = bodyBuffer;
                    if (part is Briderix.Mail.MailMessage)
                    {
                        innerStream = part.GetEncodingStream();
                    }
                    else
                    {
                        innerStream = part.GetContentEncodingStream();
                    }
                }
            }
        }
        // While the headers are still being parsed the BoundaryWriter has taken what it can; once
        // a body stream is in place, the bytes past handled go to it.
        if (!(innerStream is BoundaryWriter))
        {
            innerStream.Write(buffer, offset + handled, count - handled);
        }
        processed += count;
    }
    /// <summary>
    /// An existing part is left alone. Otherwise a part is built from the headers parsed so far, or
    /// an empty Textpart is made when nothing was written.
    /// </summary>
    public override void Flush()
    {
        base.Flush();
        if (part != null)
        {
            return;
        }
        BoundaryWriter stream = innerStream as BoundaryWriter;
        if (stream != null)
        {
            HeaderStream mStream = stream.Output as HeaderStream;
            part = mStream.headersReference.CreateBodyPart();
            return;
        }
        if (innerStream == null)
        {
            part = new Briderix.Mail.Textpart();
        }
    }
}
