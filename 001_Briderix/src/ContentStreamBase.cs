using System;
using System.IO;

/// <summary>
/// Base of the streams that serialize a part on read and parse one on write. They move forward
/// only; Flush and Close pass on to the stream currently in use.
/// </summary>
internal abstract class ContentStreamBase : Stream
{
	/// <summary>
	/// The stream currently read from or written to (headers, then body).
	/// </summary>
	internal Stream innerStream;
	/// <summary>
	/// Bytes collected or built by the stream itself.
	/// </summary>
	internal MemoryStream writeStream;
	internal long position;
	/// <summary>
	/// Bytes passed through so far.
	/// </summary>
	internal long processed;
	internal long totalBytes;

	public override bool CanRead
	{
		get { return true; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return true; }
	}

	/// <summary>
	/// The number of bytes read or written so far, unless a derived stream knows its length.
	/// </summary>
	public override long Length
	{
		get { return totalBytes; }
	}

	public override long Position
	{
		get { return position; }
		set { throw new NotSupportedException(); }
	}

	public override void Flush()
	{
		if (innerStream != null)
			innerStream.Flush();
	}

	/// <summary>
	/// Closes the stream in use too, so a part's file is released once it has been read or written.
	/// </summary>
	public override void Close()
	{
		if (innerStream != null)
			innerStream.Close();
		base.Close();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
}
