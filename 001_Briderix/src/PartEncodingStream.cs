/*
 * Streams a multipart resource in both directions. Reading joins the preamble, each part's encoded
 * body and the boundary lines into one byte sequence. Writing parses raw bytes back into parts
 * through a state machine: a BoundaryWriter collects bytes until its limit sequence, then the
 * state chooses the next writer. The preamble is taken up to the first boundary, and each part's
 * bytes flow into a PartContentStream until an interim boundary. The rest of that boundary's line
 * then decides whether a part ends, the message ends, or the match was false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Briderix.Mail;

/// <summary>
/// A custom stream implementation for reading multipart resources
/// </summary>
internal class PartEncodingStream : ContentStreamBase
{

	/// <summary>
	/// Tells Write what the writer that just filled was looking for.
	/// </summary>
	private enum BoundaryState
	{
		FirstPartBoundary,
		PartBoundary,
		Crlf
	}

	/// <summary>
	/// Boundary bytes are rebuilt from the content type on every access, so they always follow the
	/// current Boundary value.
	/// </summary>
	private byte[] FIRST_BOUNDARY
	{
		get
		{
			string line = "--" + multipart.ContentType.Boundary + "\r\n";
			return Encoding.ASCII.GetBytes(line);
		}
	}

	private byte[] INTERIM_BOUNDARY
	{
		get
		{
			string line = "\r\n--" + multipart.ContentType.Boundary;
			return Encoding.ASCII.GetBytes(line);
		}
	}

	private byte[] CLOSING_BOUNDARY
	{
		get
		{
			string line = "\r\n--" + multipart.ContentType.Boundary + "--";
			return Encoding.ASCII.GetBytes(line);
		}
	}

	private Multipart multipart;
	private List<Stream> streams;

	/// <summary>
	/// current receives incoming bytes, and next holds the part being built. They are the same
	/// writer except while the line after a boundary is read.
	/// </summary>
	private BoundaryWriter current;
	private BoundaryWriter next;
	private BoundaryState status;

	public PartEncodingStream(Multipart part)
	{
		multipart = part;

		MemoryStream buffer = new MemoryStream();
		current = new BoundaryWriter(buffer, FIRST_BOUNDARY);

		status = BoundaryState.FirstPartBoundary;
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// The stream list is built on the first Read, so parts added after construction are still
		// included.
		if (streams == null)
		{
			streams = new List<Stream>();

			if (!string.IsNullOrEmpty(multipart.Parts.Text))
				streams.Add(new MemoryStream(ASCIIEncoding.ASCII.GetBytes(multipart.Parts.Text)));

			foreach (Part item in multipart.Parts)
			{
				// Each part is preceded by an interim boundary line, and the closing boundary
				// follows the last part. With no parts, only the preamble is produced.
				streams.Add((Stream)WriteBoundary(false));
				streams.Add(item.GetEncodingStream());
			}

			if (multipart.Parts.Count > 0)
				streams.Add((Stream)WriteBoundary(true));
		}

		int totalRead = 0;
		// Reads from the head stream until count is met, and a stream returning 0 is closed and
		// dropped, so one call can span several parts. A short result means every stream is
		// exhausted.
		while (streams.Count > 0 && count > totalRead)
		{
			int read = streams[0].Read(buffer, offset + totalRead, count - totalRead);
			totalRead += read;
			totalBytes += read;
			if (read == 0)
			{
				streams[0].Close();
				streams.RemoveAt(0);
			}
		}

		return totalRead;
	}

	internal MemoryStream WriteBoundary(bool last)
	{
		// For example, boundary "b1" with last set gives "\r\n--b1--\r\n".
		MemoryStream result = new MemoryStream();
		result.Write(INTERIM_BOUNDARY, 0, INTERIM_BOUNDARY.Length);
		if (last)
			result.Write(new byte[] { (byte)'-', (byte)'-' }, 0, 2);
		result.Write(ImapSyntax.CrLf, 0, 2);
		result.Position = 0;
		return result;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// After the closing boundary or a Flush, current is null and further input is dropped.
		if (this.current == null)
			return;

		this.totalBytes += count;

		while (count > 0)
		{
			int r = this.current.WriteToLimit(buffer, offset, count);

			offset = offset + r;
			count = count - r;

			// WriteToLimit returns how many bytes it took. Once the writer stops accepting, its
			// limit was met, the state picks the next writer, and the loop feeds it the remaining
			// bytes.
			if (!this.current.CanWrite)
			{
				switch (this.status)
				{
					case BoundaryState.FirstPartBoundary:
						// Everything before the first boundary becomes the preamble text, with
						// trailing whitespace removed.
						string str = Encoding.ASCII.GetString((this.current.input as MemoryStream).ToArray());
						this.multipart.Parts.Text = str.TrimEnd();

						// Only the first part of a multipart/signed gets a PartContentStream built
						// with true.
						if (multipart.ContentType.MediaType.Equals("multipart/signed", StringComparison.OrdinalIgnoreCase)
								&& multipart.Parts.Count == 0)
						{
							// We're about to write out the signed part, not the signature
							this.current = this.next = new BoundaryWriter(new PartContentStream(true), this.INTERIM_BOUNDARY);
						}
						else
						{
							
							// Normal Multipart
							this.current = this.next = new BoundaryWriter(new PartContentStream(false), this.INTERIM_BOUNDARY);
						}
						status = BoundaryState.PartBoundary;
						break;

					case BoundaryState.Crlf:
						var input = (this.current.input as MemoryStream).ToArray();
						// Spaces and tabs after a boundary are ignored.
						var t = Encoding.ASCII.GetString(input).TrimEnd(' ', '\t');
						// Nothing but whitespace between the boundary and CRLF ends the current part
						// and starts a new one.
						if (t.Length == 0)
						{
							// An empty rest of line after the boundary ends the current part
							this.next.Flush();
							this.next.Close();

							this.multipart.Parts.Add((this.next.input as PartContentStream).GetPart());

							if (multipart.ContentType.MediaType.Equals("multipart/signed", StringComparison.OrdinalIgnoreCase)
									&& multipart.Parts.Count == 0)
							{
								// We're about to write out the signed part, not the signature
								this.current = this.next = new BoundaryWriter(new PartContentStream(true), this.INTERIM_BOUNDARY);
							}
							else
							{
								
								// Normal Multipart
								this.current = this.next = new BoundaryWriter(new PartContentStream(false), this.INTERIM_BOUNDARY);
							}
							status = BoundaryState.PartBoundary;
						}
						else
						{
							// "--" marks the closing boundary: the last part is stored and parsing
							// stops.
							if (t == "--")
							{
								this.next.Flush();
								this.next.Close();
								this.multipart.Parts.Add((this.next.input as PartContentStream).GetPart());
								this.current = null;
								return;
							}
							else
							{
								// Anything else means the boundary text belonged to the body, so
								// the boundary, the rest of the line and a CRLF are written back
								// into the current part before it continues.
								this.next.input.Write(this.INTERIM_BOUNDARY, 0, this.INTERIM_BOUNDARY.Length);
								this.next.input.Write(input, 0, input.Length);
								this.next.input.Write(ImapSyntax.CrLf, 0, 2);

								// Pump up the buffer
								this.next.Reset();
								this.current = this.next;
								status = BoundaryState.PartBoundary;
							}
						}
						break;

					case BoundaryState.PartBoundary:
						// After a boundary match, the rest of the line up to CRLF is collected to
						// judge what kind of boundary it was.
						this.current = new BoundaryWriter(new MemoryStream(), ImapSyntax.CrLf);
						status = BoundaryState.Crlf;
						break;
				}
			}
		}
	}

	public override void Flush()
	{
		// A pending part exists only after the first boundary. Here it is finished and added,
		// covering input that ends without a closing boundary, and a null part is skipped.
		if (this.current != null && this.next != null)
		{
			this.next.Flush();
			this.next.Close();

			Part p = (this.next.input as PartContentStream).GetPart();
			if (p != null)
				this.multipart.Parts.Add(p);
			this.current = null;
		}

		base.Flush();
	}
}
