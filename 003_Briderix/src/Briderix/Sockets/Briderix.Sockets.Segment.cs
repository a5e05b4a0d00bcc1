namespace Briderix.Sockets
{
	using System;
	using System.Text;

	/// <summary>
	/// Defines an indexed block of data within a byte array.
	/// </summary>
	/// <remarks>The framework avoids allocation heavy memory copies.</remarks>
	/// <example>
	/// using System;
	/// using Briderix.Sockets;
	/// 
	/// class Program
	/// {
	///		static void Main(string[] args)
	///		{
	///			Segment segment = new Segment(new byte[] {0x30,0x31,0x32}, 0, 3);
	///		}
	/// }
	/// </example>
	public class Segment
	{
		/// <summary>
		/// Gets the byte array containing the indexed segment.
		/// </summary>
		public byte[] Buffer { get { return _Buffer; } }
		/// <summary>
		/// Gets the zero based value of the first byte in the Segment.
		/// </summary>
		public int Offset { get { return _Offset; } }
		/// <summary>
		/// Gets the length of the Segment.
		/// </summary>
		public int Count { get { return _Count; } }

		/// <summary>
		/// Creates a Segment that represents an indexed location and length within a byte array.
		/// </summary>
		/// <param name="buffer">The byte array that contains the segment.</param>
		/// <param name="offset">The zero-based offset of the Segment.</param>
		/// <param name="count">The length of the Segment.</param>
		public Segment (byte[] buffer, int offset, int count)
		{
			// The array is kept by reference, not copied, so later changes to it show through the
			// segment.
			_Buffer = buffer;
			// Offset and count are not checked against the buffer. The caller must keep Offset +
			// Count within the array, e.g. offset 0 and count 3 over a 3-byte array.
			_Offset = offset;
			_Count = count;
		}

		private byte[] _Buffer;
		private	int _Offset;
		private int _Count;
	}

	/// <summary>
	/// A Segment with an encoding, a delimiter and a direction.
	/// </summary>
	/// <remarks>The framework avoids allocation heavy memory copies.</remarks>
	public class Data : Segment
	{
		/// <summary>
		/// Gets the direction of the message (Inbound/Outbound).
		/// </summary>
		public DataDirection Direction { get { return _Direction; } private set { _Direction = value; } }
		/// <summary>
		/// Gets the character encoding of the text to be read or written.
		/// </summary>
		public Encoding Encoding { get { return _Encoding; } private set { _Encoding = value; } }
		/// <summary>
		/// Gets the delimiter of the data within the buffer.
		/// </summary>
		public byte[] Delimiter { get { return _Delimiter; } private set { _Delimiter = value; } }

		/// <summary>
		/// With no encoding given, Encoding.Default is used, which depends on the platform.
		/// </summary>
		internal Data(byte[] buffer, int offset, int count) : this(buffer, offset, count, Encoding.Default)
		{
		}
		/// <summary>
		/// Defaults to no delimiter and inbound direction.
		/// </summary>
		internal  Data(byte [] buffer, int offset, int count, Encoding encoding) : this(buffer, offset, count, encoding, null, DataDirection.In)
		{
		}
		internal Data(byte [] buffer, int offset, int count, Encoding encoding, byte[] delimiter, DataDirection direction) : base(buffer, offset, count)
		{
			Encoding = encoding;
			Delimiter = delimiter;
			Direction = direction;
		}

		/// <summary>
		/// Returns a human-readable string containing message contents encoded using the Encoding.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Decodes only Count bytes from Offset. Over {0x30,0x31,0x32} with offset 1 and count
			// 2, the first byte is skipped.
			return Encoding.GetString(Buffer, Offset, Count);
		}

		private DataDirection _Direction;
		private Encoding _Encoding;
		private byte[] _Delimiter;
	}
}
