using System;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Defines a Variable Watch Item: one variable of one agent, polled every Interval seconds and compared with a limit.
	/// </summary>
	[Serializable()]
	public class VariableWatchItem
	{
		#region Member Variables
		//Transient Property
		[NonSerialized()]
		public object Tag;
		#endregion

		#region Construction/Destruction
		public VariableWatchItem()
		{
			Iid = string.Empty;
			Interval = 60;
			LimitCompareValue = string.Empty;
			SyncRoot = new object();
		}
		#endregion

		#region Public Interface
		public SnmpEntity AgentEntity { get; set; }

		public string Iid { get; set; }

		/// <summary>
		/// Get/set the polling interval in seconds.
		/// </summary>
		public int Interval { get; set; }

		public ValueType ObjectValueType { get; set; }

		public bool LimitEnabled { get; set; }

		public CompareType LimitCompareType { get; set; }

		/// <summary>
		/// Get/set the limit of a numerical variable.
		/// </summary>
		public decimal LimitCompareValueNumerical { get; set; }

		/// <summary>
		/// Get/set the limit of any other variable, compared as text.
		/// </summary>
		public string LimitCompareValue { get; set; }

		/// <summary>
		/// Gets the limit that applies to the value type, as text.
		/// </summary>
		public string LimitCompareValueAsString
		{
			get { return EnumHelper.IsValueTypeNumerical(ObjectValueType) ? LimitCompareValueNumerical.ToString() : LimitCompareValue; }
		}

		public bool SendEmail { get; set; }

		/// <summary>
		/// Gets the object to lock while the item is changed or read as a whole.
		/// </summary>
		public object SyncRoot { get; private set; }
		#endregion
	}
}
