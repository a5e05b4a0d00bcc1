using System;
using System.IO;

/// <summary>
/// Replaces each occurrence of one byte sequence by another in the bytes read from, or written
/// to, an inner stream (dot-stuffing for SMTP DATA, its undoing for POP3, '`' for ' ' in uuencoded
/// lines). Bytes that may begin the sequence are held until the next bytes show whether they do.
/// </summary>
internal class DelimitedReadStream : Stream
{
	private byte[] find;
	private byte[] replace;
	private Stream inner;
	private int matched;
	private byte[] block;
	/// <summary>
	/// Replaced bytes read from the inner stream that the caller has not taken yet.
	/// </summary>
	private MemoryStream readBuffer = new MemoryStream();
	private bool ended;

	/// <param name="blockSize">The number of bytes read from the inner stream at a time; 0 for the default (4096).</param>
	internal DelimitedReadStream(byte[] find, byte[] replace, Stream inner, int blockSize)
	{
		this.find = find;
		this.replace = replace;
		this.inner = inner;
		this.block = new byte[blockSize > 0 ? blockSize : 4096];
	}

	private void Replace(byte[] buffer, int offset, int count, Stream output)
	{
		MemoryStream pass = new MemoryStream(count + replace.Length);
		for (int i = offset; i < offset + count; i++)
		{
			byte b = buffer[i];
			if (b == find[matched])
			{
				if (++matched == find.Length)
				{
					pass.Write(replace, 0, replace.Length);
					matched = 0;
				}
				continue;
			}
			int k = BoundaryWriter.Unmatched(find, matched, b);
			pass.Write(find, 0, Math.Min(k, matched));
			if (k > matched)
				pass.WriteByte(b);
			matched = matched + 1 - k;
		}
		output.Write(pass.GetBuffer(), 0, (int)pass.Length);
	}

	/// <summary>
	/// Passes on the bytes held as a possible start of the sequence: the data has ended.
	/// </summary>
	private void Release(Stream output)
	{
		output.Write(find, 0, matched);
		matched = 0;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		while (readBuffer.Position == readBuffer.Length && !ended)
		{
			readBuffer.SetLength(0);
			int read = inner.Read(block, 0, block.Length);
			if (read == 0)
			{
				ended = true;
				Release(readBuffer);
			}
			else
				Replace(block, 0, read, readBuffer);
			readBuffer.Position = 0;
		}
		return readBuffer.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		Replace(buffer, offset, count, inner);
	}

	public override void Flush()
	{
		Release(inner);
		inner.Flush();
	}

	public override bool CanRead
	{
		get { return inner.CanRead; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return inner.CanWrite; }
	}

	public override long Length
	{
		get { throw new NotSupportedException(); }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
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
