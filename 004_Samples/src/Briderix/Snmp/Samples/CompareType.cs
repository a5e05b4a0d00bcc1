namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// How a watched value is compared with its limit.
	/// </summary>
	public enum CompareType { None, LessThan, GreaterThan, Equal, NotEqual }
}
