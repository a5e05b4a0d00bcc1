/*
 * Defines SNMP request messages: a base class gives each request one identifier, used for both the
 * message and its security header, and the Get and GetNext variants differ only in the PDU tag
 * they report.
 */
using System;
using System.Security.Cryptography;

namespace Briderix.Snmp
{
	#region "Message Helpers"

	[Serializable()]
	public class RequestMessage : StandardMessage
	{
		internal RequestMessage() : base()
		{
			// Both ids are set to the same value because responses are matched on Security.Id for
			// version 3 and on Id otherwise.
			this.Security.Id = this.Id = NextRequestId();
		}

		private static int NextRequestId()
		{
			var bytes = new byte[4];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			// Masking the sign bit keeps the id non-negative; for example 0xFFFFFFFB (-5) becomes
			// 0x7FFFFFFB.
			return BitConverter.ToInt32(bytes, 0) & 0x7FFFFFFF;
		}

		internal RequestMessage(int identity) : base()
		{
			this.Security.Id = this.Id = identity;
		}

		internal static int s_NextId = 1;

	}

	[Serializable()]
	public class GetMessage : RequestMessage
	{
		public GetMessage() : base()
		{
		}

		internal GetMessage(int identity) : base(identity)
		{

		}

		internal override PduTag PduType
		{
			get
			{
				return PduTag.Get;
			}
		}
	}

	[Serializable()]
	public class GetNextMessage : RequestMessage
	{
		public GetNextMessage() : base()
		{
		}

		internal GetNextMessage(int identity) : base(identity)
		{

		}

		internal override PduTag PduType
		{
			get
			{
				return PduTag.GetNext;
			}
		}
	}
	#endregion
}
