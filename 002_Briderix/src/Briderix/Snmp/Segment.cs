using System;

namespace Briderix.Snmp {
    /// <summary>
    /// Encapsulates a segment of a byte array. Similar to ArraySegment, but doesn't enforce array bounds.
    /// </summary>
    public class Segment {
        public byte[] Buffer { get { return buffer;} }
        public int Offset { get { return offset; } }
        public int Count { get { return count; } }
        /// <summary>
        /// Offset and count are stored unchecked, so callers must keep them within the buffer;
        /// nothing fails until the bytes are read.
        /// </summary>
        public Segment(byte[] buffer, int offset, int count) {this.buffer = buffer; this.offset = offset; this.count = count;}
        private byte[] buffer;
        private int offset;
        private int count;
    }
}
