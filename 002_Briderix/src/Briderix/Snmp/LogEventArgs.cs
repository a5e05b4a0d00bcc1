using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// 	<para>This <see cref="System.EventArgs"/> class provides for communication with transport classes that issue log events.</para>
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		/// <summary>
		/// 	<para>The log event data.</para>
		/// </summary>
		public readonly MessageBase Message;

		/// <summary>
		/// The message is stored as passed, not copied.
		/// </summary>
		internal LogEventArgs(MessageBase message)
		{
			Message = message;
		}
	}
}
