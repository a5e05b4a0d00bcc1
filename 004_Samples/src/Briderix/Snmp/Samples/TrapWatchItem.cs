using System;

namespace Briderix.Snmp.Samples
{
	/// <summary>
	/// Defines the configuration of a Trap Watch Item; a means of filtering trap messages performed by the SnmpManager.
	/// </summary>
	[Serializable()]
	public class TrapWatchItem
	{
		#region Member Variables
		//Transient Property
		[NonSerialized()]
		public object Tag;
		#endregion

		#region Construction/Destruction
		/// <summary>
		/// Creates a new setting with the isVersionOne flag set to true and generic/specific trap values set to 0.
		/// </summary>
		public TrapWatchItem()
		{
			// These defaults match the form's starting state, which is SNMPv1 with generic entry
			// 0.
			IsVersionOne = true;
			// An empty OID keeps TrapOid non-null for items that never pass through the form.
			TrapOid = string.Empty;
			SendEmail = false;
			DisplayTrap = false;
			// The generic and specific trap numbers are set by the form only for SNMPv1 items.
			// SNMPv2+ items keep 0 for both.
			GenericTrap = 0;
			SpecificTrap = 0;
		}
		#endregion

		#region Public Interface
		/// <summary>
		/// Get/set the flag indicating that this setting is selecting trap type V1 based filtering, false indicates V2 based filtering.
		/// </summary>
		public bool IsVersionOne { get; set; }

		/// <summary>
		/// Get/set the specific trap required for the filter to match.
		/// </summary>
		public int SpecificTrap { get; set; }

		/// <summary>
		/// Get/set the enterprise OID required for the filter to match for V1 filters, or the trap OID required for all other filter types.
		/// </summary>
		public string TrapOid { get; set; }

		/// <summary>
		/// Get/set the generic trap matched by the filter.
		/// </summary>
		public int GenericTrap { get; set; }

		/// <summary>
		/// Get/set a value indicating whether messages matching this filter setting should trigger the email service.
		/// </summary>
		public bool SendEmail { get; set; }

		/// <summary>
		/// Get/set a value indicating whether the message will be displayed in the Incoming Trap screen, or silently decoded.
		/// </summary>
		public bool DisplayTrap { get; set; }
		#endregion
	}
}
