using System.IO;
using Briderix.Mail;

/// <summary>
/// A Stream class that is used internally in the <see cref="Resource"/>
/// </summary>
internal class ResourceContentStream : WrappedStream {

	/// <summary>
	/// Part that is being written to/read from... Needed for storing the stream data (which may not all get stored during a write)
	/// </summary>
	internal Resource resource;

	/// <summary>
	/// Initializes a new instance of the ResourceContentStream class.
	/// </summary>
	/// <param name="part"></param>
	/// <param name="innerStream"></param>
	public ResourceContentStream(Resource part, Stream innerStream) : base(innerStream) {
		// Flush writes the collected bytes back to this resource when the inner stream is a
		// MemoryStream.
		resource = part;
	}

	/// <summary>
	/// When overridden in a derived class, writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
	/// </summary>
	/// <param name="buffer"></param>
	/// <param name="offset"></param>
	/// <param name="count"></param>
	public override void Write(byte[] buffer, int offset, int count) {
		base.Write(buffer, offset, count);
	}

	/// <summary>
	/// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
	/// </summary>
	public override void Flush() {
		base.Flush();
		// Setting content to MemoryStream
		if(InnerStream is MemoryStream)
			resource.Content = ((MemoryStream)InnerStream).ToArray();
	}

	/// <summary>
	/// Closes the current stream and releases any OS resources associated with this stream. This does not release MemoryStream data.
	/// </summary>
	public override void Close() {
		// A MemoryStream is left open so its bytes can still be read after Close.
		if(!(InnerStream is MemoryStream))
			InnerStream.Close();
	}
}
