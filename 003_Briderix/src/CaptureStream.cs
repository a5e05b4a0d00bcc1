using System;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Net.Sockets;
using System.Windows.Forms;

// Stream that can capture outgoing data instead of writing it, and that returns
// appended data on reads before reading from the inner stream
internal class CaptureStream : WrappedStream
{
    // Memory stream containing the most recent data
    MemoryStream m_Stream = new MemoryStream();

    /// <summary>
    /// While true, Write stores the bytes instead of sending them.
    /// </summary>
    internal bool CaptureEnabled = false;
    /// <summary>
    /// Holds only the latest captured write; each write replaces the earlier one.
    /// </summary>
    internal byte[] CapturedBytes;

    public CaptureStream(Stream baseStream) : base(baseStream) 
    { 
    }

    /// <summary>
    /// Appends at the end of the buffer and restores the read position, so unread data stays in
    /// order before the new data.
    /// </summary>
    public void Append(byte[] buffer, int offset, int count)
    {
        long position = m_Stream.Position;

        // Append data
        m_Stream.Position = m_Stream.Length;
        m_Stream.Write(buffer, offset, count);

        m_Stream.Position = position;
    }

    public bool HasUnreadData
    {
        get
        {
            // True while appended bytes remain that Read has not yet returned.
            return m_Stream.Length != m_Stream.Position;
        }
    }

    // Returns appended data first, then reads from the inner stream
    public override int Read(byte[] buffer, int offset, int count)
    {
        // Any buffered data, even if already consumed, makes this call read from the buffer and
        // not the inner stream.
        long length = m_Stream.Length;

        if (length != 0)
        {
            // May return fewer than count bytes; the rest stay for the next call.
            count = m_Stream.Read(buffer, offset, count);
            if (m_Stream.Position == m_Stream.Length)
            {
                // Once all appended data is consumed the buffer is emptied, so later reads go to
                // the inner stream.
                m_Stream.SetLength(0); // Truncate to not fill memory when not needed
            }
        }
        else
        {
            return base.Read(buffer, offset, count);
        }

        return count;
    }

    // Captures outgoing data when enabled
    public override void Write(byte[] buffer, int offset, int count)
    {
        if (CaptureEnabled)
        {
            try
            {
                // A new array sized to count, so CapturedBytes holds exactly the written range.
                CapturedBytes = new byte[count];
                Array.Copy(buffer, offset, CapturedBytes, 0, count);
            }
            catch (Exception e)
            {
                throw (e);
            }
        }
        else
        {
            base.Write(buffer, offset, count);
        }
    }
}
