namespace Briderix.Snmp
{
	/// <summary>
	/// The MIB nodes the program asks for by name.
	/// </summary>
	public enum NodeName
	{
		SysDescr,
		SysName,
		IP_IP_ADDRESS_TABLE_IP_ADDRESS_TABLE_ENTRY_IP_AD_ENT_ADDR,
		IP_IP_ADDR_TABLE_IP_ADDR_ENTRY_IP_AD_ENT_ADDR
	}
}
