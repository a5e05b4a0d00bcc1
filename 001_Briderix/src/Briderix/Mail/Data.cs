/*
 * Wraps a slice of a byte array together with how to read it. Segment holds the array, the start
 * offset and the length, and Data adds a text encoding, an optional delimiter and a direction.
 * ToString decodes exactly Count bytes starting at Offset with the stored encoding, so a Data can
 * point into a larger shared buffer instead of owning its own copy.
 */
using System;
using System.Text;

namespace Briderix.Mail
{
    public class Segment
    {
        private byte[] buffer;
        private int offset;
        private int count;

        public byte[] Buffer 
        { 
            get { return buffer; }
        }

        public int Offset
        {
            get { return offset; }
        }

        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// Stores the array reference as given, with no bounds checks. An offset or count outside
        /// the array only surfaces later, for example when Data.ToString decodes it.
        /// </summary>
        public Segment(byte[] buffer, int offset, int count)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
        }
    }

    public class Data : Segment
    {
        private DataDirection direction;
        private Encoding encoding;
        private byte[] delimiter;

        public DataDirection Direction
        {
            get { return direction; }
            private set { direction = value; }
        }

        public Encoding Encoding
        {
            get { return encoding; }
            private set { encoding = value; }
        }

        public byte[] Delimiter
        {
            get { return delimiter; }
            private set { delimiter = value; }
        }

        /// <summary>
        /// Uses the encoding stored under the "default" key of Part.EncodingMap, no delimiter and
        /// the In direction.
        /// </summary>
        internal Data(byte[] buffer, int offset, int count)
            : this(buffer, offset, count, Part.EncodingMap["default"])
        {
        }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding)
            : this(buffer, offset, count, encoding, null, DataDirection.In)
        {
        }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding, byte[] delimiter, DataDirection direction)
            : base(buffer, offset, count)
        {
            Encoding = encoding;
            Delimiter = delimiter;
            Direction = direction;
        }

        public override string ToString()
        {
            return Encoding.GetString(Buffer, Offset, Count);
        }
    }

}
