/*
 * Adds a read-only remote IP endpoint, set at construction, to a text segment.
 */
using System.Net;
using System.Text;

internal class EndpointSegment : TextSegment {
   internal readonly IPEndPoint RemoteEndPoint;
   internal EndpointSegment(byte[] buffer, int offset, int count, Encoding encoding, IPEndPoint endPoint) : base(buffer, offset, count, encoding) {RemoteEndPoint = endPoint;}
}
