/*
 * A Stream that passes every member on to the stream held in InnerStream: capability flags, reads,
 * writes, seeking, length, flush and close. InnerStream is an internal field, so it can be
 * assigned or swapped after construction.
 */
using System;
using System.IO;

internal class ForwardingStream : Stream
{
    internal Stream InnerStream;

    public override bool CanRead
    {
        get { return InnerStream.CanRead; }
    }
    public override bool CanSeek
    {
        get { return InnerStream.CanSeek; }
    }
    public override bool CanWrite
    {
        get { return InnerStream.CanWrite; }
    }

    public override void Close()
    {
        InnerStream.Close();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return InnerStream.Seek(offset, origin);
    }

    public override void SetLength(long length)
    {
        InnerStream.SetLength(length);
    }

    public override long Position
    {
        get { return InnerStream.Position; }
        set { InnerStream.Position = value; }
    }

    public override long Length
    {
        get { return InnerStream.Length; }
    }

    public ForwardingStream(Stream innerStream)
    {
        // A null inner stream is rejected here with NullReferenceException, not on first use.
        if (innerStream == null)
            throw new NullReferenceException();

        this.InnerStream = innerStream;
    }

    /// <summary>
    /// Leaves InnerStream null, so it must be assigned before any other member is called, because
    /// each one dereferences it.
    /// </summary>
    public ForwardingStream()
    {

    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return InnerStream.Read(buffer, offset, count);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        this.InnerStream.Write(buffer, offset, count);
    }

    public override void Flush()
    {
        this.InnerStream.Flush();
    }
}
