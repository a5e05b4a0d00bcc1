/*
 * Runs a ping on a thread-pool task and formats round-trip times for display.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using Briderix.Sockets;

namespace Briderix.Snmp.Samples
{
	internal class PingHelper
	{
		public static Task<Echo[]> GetEchoesAsync(IPAddress targetAddress, bool broadcast, int timeout)
		{
			return Task.Run(() =>
			{
				// Binds to the wildcard address of the target's family, so an IPv6 target uses
				// IPv6Any.
				PingSlave ping = new PingSlave(
					targetAddress.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
					broadcast ? Briderix.Sockets.Ping.Type.Broadcast : Briderix.Sockets.Ping.Type.Unicast);

				return ping.GetEchoes(targetAddress, null, 100, timeout, broadcast);
			});
		}

		public static string ConvertTimeSpanToString(TimeSpan span)
		{
			// Anything under 10,000 ticks (one millisecond) shows as "<1 ms".
			if (span.Ticks < 10000) return "<1 ms";
			else return span.TotalMilliseconds.ToString() + " ms";
		}
	}
}
