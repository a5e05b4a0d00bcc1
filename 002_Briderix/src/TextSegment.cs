/*
 * A byte segment that records an encoding, an optional key and a kind, and decodes its bytes with
 * that encoding in ToString. The shorter constructors default to Encoding.Default, a null key and
 * the default SegmentKind.
 */
using System;
using System.Text;
using Briderix.Snmp;

internal class TextSegment : Segment {
    internal SegmentKind Kind { get; private set; }
    internal Encoding Encoding { get; private set; }
    internal byte[] Key { get; private set; }
    internal TextSegment(byte[] buffer, int offset, int count) : this(buffer, offset, count, System.Text.Encoding.Default) {}
    internal TextSegment(byte[] buffer, int offset, int count, Encoding encoding) : this(buffer, offset, count, encoding, null, default(SegmentKind)) {}
    internal TextSegment(byte[] buffer, int offset, int count, Encoding encoding, byte[] key, SegmentKind kind) : base(buffer, offset, count) {
       Encoding = encoding; Key = key; Kind = kind;
    }
    public override string ToString() {return Encoding.GetString(Buffer, Offset, Count);}
}
