using System;
using System.Net;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Defines a Ping Watch Item: a host pinged every Interval seconds.
	/// </summary>
	[Serializable()]
	public class PingWatchItem
	{
		#region Member Variables
		//Transient Property
		[NonSerialized()]
		public object Tag;
		#endregion

		#region Construction/Destruction
		public PingWatchItem(IPAddress targetAddress)
		{
			TargetAddress = targetAddress;
			Timeout = 1000;
			Interval = 60;
			SendEmail = true;
		}
		#endregion

		#region Public Interface
		public IPAddress TargetAddress { get; set; }

		/// <summary>
		/// Get/set the time to wait for the echo, in milliseconds.
		/// </summary>
		public int Timeout { get; set; }

		/// <summary>
		/// Get/set the time between two pings, in seconds.
		/// </summary>
		public int Interval { get; set; }

		public bool SendEmail { get; set; }
		#endregion
	}
}
