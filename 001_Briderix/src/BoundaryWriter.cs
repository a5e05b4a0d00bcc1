using System;
using System.IO;

/// <summary>
/// Passes written bytes on to its output until a boundary sequence has been written, then takes
/// no more (CanWrite is false) until Reset. The boundary itself is not passed on; bytes that may
/// begin it are held until the next bytes show whether they do.
/// </summary>
internal class BoundaryWriter : Stream
{
	/// <summary>
	/// The stream the bytes before the boundary go to.
	/// </summary>
	internal Stream input;
	private byte[] boundary;
	/// <summary>
	/// How many bytes of the boundary have been seen and are held.
	/// </summary>
	private int matched;
	private bool found;

	internal BoundaryWriter(Stream output, byte[] boundary)
	{
		this.input = output;
		this.boundary = boundary;
	}

	internal Stream Output
	{
		get { return input; }
		set { input = value; }
	}

	/// <summary>
	/// Writes bytes up to and including the end of the boundary.
	/// </summary>
	/// <returns>The number of bytes taken from the buffer; fewer than count when the boundary ends inside it.</returns>
	internal int WriteToLimit(byte[] buffer, int offset, int count)
	{
		byte[] pass = new byte[count + boundary.Length];
		int passed = 0;
		int i = 0;
		while (i < count && !found)
		{
			byte b = buffer[offset + i++];
			if (b == boundary[matched])
			{
				found = ++matched == boundary.Length;
				continue;
			}
			// The held bytes and b do not make the boundary: pass bytes on until what is left
			// could again be its start.
			int k = Unmatched(boundary, matched, b);
			int n = Math.Min(k, matched);
			Buffer.BlockCopy(boundary, 0, pass, passed, n);
			passed += n;
			if (k > matched)
				pass[passed++] = b;
			matched = matched + 1 - k;
		}
		if (passed > 0)
			input.Write(pass, 0, passed);
		return i;
	}

	/// <summary>
	/// For held bytes pattern[0..matched) followed by a byte b that does not continue them:
	/// the number of leading bytes of that sequence that cannot be part of the pattern. The
	/// remaining bytes are a shorter start of the pattern.
	/// </summary>
	internal static int Unmatched(byte[] pattern, int matched, byte b)
	{
		int n = matched + 1;
		for (int k = 1; k < n; k++)
		{
			int j = 0;
			while (j < n - k && (k + j < matched ? pattern[k + j] : b) == pattern[j])
				j++;
			if (j == n - k)
				return k;
		}
		return n;
	}

	/// <summary>
	/// Takes bytes again, looking for the next boundary.
	/// </summary>
	internal void Reset()
	{
		found = false;
		matched = 0;
	}

	public override bool CanRead
	{
		get { return false; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return !found; }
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

	public override void Write(byte[] buffer, int offset, int count)
	{
		WriteToLimit(buffer, offset, count);
	}

	/// <summary>
	/// Input has ended: bytes held as a possible start of the boundary were data after all.
	/// </summary>
	public override void Flush()
	{
		if (!found && matched > 0)
		{
			input.Write(boundary, 0, matched);
			matched = 0;
		}
		input.Flush();
	}

	public override void Close()
	{
		input.Close();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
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
