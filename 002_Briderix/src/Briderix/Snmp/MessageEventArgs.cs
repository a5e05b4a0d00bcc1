using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// 	<para>This <see cref="System.EventArgs"/> class provides for communication with transport classes that issue message events.</para>
	/// </summary>
	public class MessageEventArgs : UserStateEventArgs
	{
		/// <summary>
		/// 	<para>The message event data.</para>
		/// </summary>
		public readonly MessageBase[] Messages;

		/// <summary>
		/// The array is stored as passed, not copied.
		/// </summary>
		internal MessageEventArgs(MessageBase[] messages, string localEndPointUri, object userToken)
			: base(localEndPointUri, userToken)
		{
			Messages = messages;
		}
	}
}
