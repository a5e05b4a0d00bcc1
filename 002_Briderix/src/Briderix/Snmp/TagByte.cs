using System;
using System.Linq;

namespace Briderix.Snmp
{
	/// <summary>
	/// BER encoding tag
	/// </summary>
	internal enum TagByte : int
	{
		/// <summary>
		/// Uninitialized data type
		/// </summary>
		Uninitialized = 0,

		/// <summary>
		/// An SNMP constructed type.
		/// </summary>
		Constructed = 0x20,

		/// <summary>
		/// An SNMP application type.
		/// </summary>
		Application = 0x40,

		/// <summary>
		/// An SNMP context-specific type.
		/// </summary>
		ContextSpecific = 0x80,

		#region primitive types
		/// <summary>
		/// An ASN.1 signed integer 
		/// </summary>
		Int = 2,

		/// <summary>
		/// An ASN.1 octet string.
		/// </summary>
		OctetString = 4,

		/// <summary>
		/// An ASN.1 NULL primitive. 
		/// </summary>
		Null = 5,

		/// <summary>
		/// An ASN.1 object identifier. 
		/// </summary>
		Id = 6,
		#endregion

		#region constructed types
		/// <summary>
		/// <para>An ASN.1 sequence. </para>
		/// <para>In SNMP works as SEQUENCE (UNIVERSAL 16)</para>
		/// </summary>
		Sequence = Constructed | 16,

		/// <summary>
		/// <para>An ASN.1 set of items.</para>
		/// <para>In SNMP works as SET OF (UNIVERSAL 17)</para>
		/// </summary>
		SetOf = Constructed | 17,
		#endregion

		#region ASN.1 application tags
		/// <summary>
		/// <para>An SNMP IP Address type item composed of four octets.</para>
		/// <para>In SNMP works as IpAddress (APPLICATION 0)</para>
		/// <para><b><u>Important.</u></b><i>When decoding an SNMP message it's very important to note that the IpAddress type value will be encoded as an octet.  You will need to manually convert the octet value to an IpAddress type value.</i></para>
		/// </summary>
		IpAddress = Application | 0,

		/// <summary>
		/// <para>An SNMP counter type item (UInt32) which can only increase in value.</para>
		/// <para>In SNMP works as Counter32 (APPLICATION 1)</para>
		/// </summary>
		Counter = Application | 1,

		/// <summary>
		/// <para>An SNMP Unsigned32 or Gauge type item (UInt32) which can only increase or decrease in value within a bounded range.</para>
		/// <para>In SNMP works as Gauge32 (APPLICATION 2)</para>
		/// </summary>
		GaugeOrUnsigned32 = Application | 2,

		/// <summary>
		/// <para>An SNMP TimeTicks type item (UInt32) which is the time interval in hundredths of a second (100ths).</para>
		/// <para>In SNMP works as TimeTicks (APPLICATION 3)</para>
		/// <para><b><u>Important.</u></b><i>When decoding an SNMP message you should convert incoming TimeTick type values using the ToTimespan method of the returned data object.</i></para>
		/// </summary>
		TimeTicks = Application | 3,

		/// <summary>
		/// <para>An SNMP Opaque type item (OctetString) which can be used to provide access to non standard or proprietry ASN types from an SNMP enabled device.</para>
		/// <para>In SNMP works as Opaque (APPLICATION 4)</para>
		/// <para><b><u>Important.</u></b><i>When decoding an SNMP message it's very important to note that Opaque type values can be string or octet values.  You will need to manually convert the  opaque value to a string value or to cast the opaque value to an OctetString data type.</i></para>
		/// </summary>
		Opaque = Application | 4,

		/// <summary>
		/// <para>An SNMP NsapAddress type item (OctetString) which is network address made up of octet (byte) values.  An NSAP address can be up to 20 octets.</para>
		/// <para>In SNMP works as NsapAddress (APPLICATION 5)</para>
		/// <para><b><u>Important.</u></b><i>When decoding an SNMP message it's very important to note that an NsapAddress type value will be encoded as an octet and may span over multiple lines.  You will need to concatenate the value and manually convert the octet value to an NSAP address value.</i></para>
		/// </summary>
		NsapAddress = Application | 5,

		/// <summary>
		/// <para>An SNMP Counter64 type item (UInt64) which can only increase in value.</para>
		/// <para>In SNMP works as Counter64 (APPLICATION 6)</para>
		/// </summary>
		Counter64 = Application | 6,

		/// <summary>
		/// <para>Added in v4.9.8.0</para>
		/// <para>An SNMP Uinteger32 type item (UInt32) which is an alias for the old UInteger type value.</para>
		/// <para>In SNMP works as Uinteger32 (APPLICATION 7)</para>
		/// </summary>
		UInteger32 = Application | 7,

		#endregion

		// From RFC3416, A.1 Tag values.
		/// <summary>
		/// Get PDU
		/// </summary>
		Get = ContextSpecific | Constructed | 0,

		/// <summary>
		/// Get-next PDU
		/// </summary>
		GetNext = ContextSpecific | Constructed | 1,

		/// <summary>
		/// Response PDU
		/// </summary>
		Response = ContextSpecific | Constructed | 2,

		/// <summary>
		/// Set PDU
		/// </summary>
		Set = ContextSpecific | Constructed | 3,

		/// <summary>
		/// Trap PDU
		/// </summary>
		Trap = ContextSpecific | Constructed | 4,

		/// <summary>
		/// GetBulk PDU
		/// </summary>
		GetBulk = ContextSpecific | Constructed | 5,

		/// <summary>
		/// Inform PDU
		/// </summary>
		Inform = ContextSpecific | Constructed | 6,

		/// <summary>
		/// SNMPv2c Trap PDU
		/// </summary>
		Trap2 = ContextSpecific | Constructed | 7,

		/// <summary>
		/// SNMP Report PDU
		/// </summary>
		Report = ContextSpecific | Constructed | 8,

		// From RFC3416 4.2.1.3, VarBind processing errors
		/// <summary>
		/// Used in the result of GetOID(s) if OID does not exist.
		/// </summary>
		NoSuchObject = ContextSpecific | 0,

		/// <summary>
		/// Used in the result of GetOID(s) if OID instance does not exist.
		/// </summary>
		NoSuchInstance = ContextSpecific | 1,

		/// <summary>
		/// Used in the result of GetBulk if the OID is greater than the largest OID in the MIB.
		/// </summary>
		EndOfMibView = ContextSpecific | 2,
	}
}
