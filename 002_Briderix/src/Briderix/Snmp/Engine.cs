using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// An SNMPv3 engine: its id, boots and time (seconds since StartTime).
	/// </summary>
	[Serializable]
	public class Engine
	{
		/// <summary>
		/// The snmpEngineID.
		/// </summary>
		public byte[] Id;

		/// <summary>
		/// The snmpEngineBoots.
		/// </summary>
		public int Boots;

		/// <summary>
		/// The moment at which Time was zero.
		/// </summary>
		public DateTime StartTime;

		/// <summary>
		/// Creates an engine whose time starts at the given value and then advances in seconds.
		/// </summary>
		public Engine(byte[] id, int boots, int time)
		{
			Id = id;
			Boots = boots;
			Time = time;
		}

		/// <summary>
		/// The snmpEngineTime: seconds since StartTime. Setting it moves StartTime.
		/// </summary>
		public int Time
		{
			get { return (int)(DateTime.Now - StartTime).TotalSeconds; }
			set { StartTime = DateTime.Now.AddSeconds(-value); }
		}
	}
}
