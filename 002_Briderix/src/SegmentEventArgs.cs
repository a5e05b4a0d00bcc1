/*
 * Event arguments that carry a text segment with an address and user state; ToString returns the
 * segment's decoded text.
 */
using Briderix.Snmp;

internal class SegmentEventArgs : UserStateEventArgs {
    public TextSegment Segment { get; private set; }
    internal SegmentEventArgs(TextSegment text, string address, object userState) : base(address, userState) {Segment = text;}
    public override string ToString() {return Segment.ToString();}
}
