namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// The kind of value a watched variable holds, as far as comparing it goes.
	/// </summary>
	public enum ValueType { Unknown, Int32, UInt32, UInt64, String }
}
