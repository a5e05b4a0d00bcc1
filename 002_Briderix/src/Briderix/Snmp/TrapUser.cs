using System;
using System.Linq;

namespace Briderix.Snmp
{
	/// <summary>
	/// SNMP v3 User for use with SNMP Trap Agent.  USE CLASS User instead from v4.9.4.0 onwards.
	/// </summary>
	[Serializable]
	[Obsolete("Use User class instead.")]
	public class TrapUser:User
	{
		/// <summary>
		/// Creates a new SNMP v3 user 
		/// </summary>
		/// <param name="engineId">The unique SNMP Agent Engine ID to use for encrypting communications with this user and the Agent.</param>
		/// <param name="name">The name of this user.</param>
		/// <param name="authenticationPassword">The password to be associated with this user for authentication purposes from new v4.9.10.0</param>
		/// <param name="authenticationProtocol">The authentication protocol to use for this user.</param>
		/// <param name="privacyPassword">The password to be associated with this user for privacy purposes from new v4.9.10.0</param>
		/// <param name="privacyProtocol">The privacy protocol to use for this user.</param>
		public TrapUser(byte[] engineId, string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol) : base(engineId, name, authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol)
		{

		}
	}
}
