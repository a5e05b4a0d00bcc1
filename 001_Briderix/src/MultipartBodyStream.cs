using System.Collections.Generic;
using System.IO;
using Briderix.Mail;

/// <summary>
/// The body of a message that is not MIME: reading gives the content of its parts one after
/// another; writing collects the body into a text part.
/// </summary>
internal class MultipartBodyStream : ContentStreamBase
{
	private MultipartContent parts;
	private Queue<Stream> streams;

	internal MultipartBodyStream(MultipartContent parts)
	{
		this.parts = parts;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (streams == null)
		{
			streams = new Queue<Stream>();
			foreach (Part part in parts)
				streams.Enqueue(part.GetContentEncodingStream());
		}

		int total = 0;
		while (streams.Count > 0 && total < count)
		{
			int read = streams.Peek().Read(buffer, offset + total, count - total);
			total += read;
			if (read == 0)
				streams.Dequeue().Close();
		}
		position += total;
		return total;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (innerStream == null)
		{
			Textpart text = new Textpart();
			parts.Add(text);
			innerStream = text.GetContentEncodingStream();
		}
		innerStream.Write(buffer, offset, count);
		position += count;
	}
}
