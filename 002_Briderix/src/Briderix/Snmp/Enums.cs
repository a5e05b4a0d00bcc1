using System;

namespace Briderix.Snmp
{
	/// <summary>
	/// BER tag bytes of the SNMP types and PDUs; each value is the byte written on the wire.
	/// </summary>
	internal enum PduTag : byte
	{
		Integer = 0x02,
		OctetString = 0x04,
		Empty = 0x05,
		ObjectIdentifier = 0x06,
		Sequence = 0x30,
		SetOf = 0x31,
		IpAddress = 0x40,
		Counter = 0x41,
		Gauge = 0x42,
		TimeTicks = 0x43,
		Opaque = 0x44,
		NsapAddress = 0x45,
		Counter64 = 0x46,
		UInteger = 0x47,
		NoSuchObject = 0x80,
		NoSuchInstance = 0x81,
		EndOfMibView = 0x82,
		GetRequest = 0xA0,
		Get = GetRequest,
		GetNextRequest = 0xA1,
		GetNext = GetNextRequest,
		Response = 0xA2,
		SetRequest = 0xA3,
		Trap = 0xA4,
		GetBulkRequest = 0xA5,
		InformRequest = 0xA6,
		Trap2 = 0xA7,
		Report = 0xA8
	}

	/// <summary>
	/// SNMP version as encoded in the message header.
	/// </summary>
	public enum SnmpVersion
	{
		One = 0,
		Two = 1,
		Three = 3,
		V1 = One,
		V2 = Two,
		V3 = Three
	}

	/// <summary>
	/// The kind of fault found while decoding a message.
	/// </summary>
	public enum ErrorCode
	{
		IncompleteMessage,
		InvalidLength,
		InvalidIdEncoding,
		InvalidSecurityFlag,
		TagNotSupported,
		DecryptionFailed,
		MissingUserCredentials
	}

	/// <summary>
	/// The error-status of a response PDU (RFC 3416).
	/// </summary>
	public enum ErrorStatus
	{
		NoError = 0,
		TooBig = 1,
		NoSuchName = 2,
		BadValue = 3,
		ReadOnly = 4,
		GenereralError = 5,
		NoAccess = 6,
		WrongType = 7,
		WrongLength = 8,
		WrongEncoding = 9,
		WrongValue = 10,
		NoCreation = 11,
		InconsistentValue = 12,
		ResourceUnavailable = 13,
		CommitFailed = 14,
		UndoFailed = 15,
		AuthorizationError = 16,
		NotWritable = 17,
		InconsistentName = 18
	}

	/// <summary>
	/// The usmStats counter a report message carries, or the report a received SNMPv3 message calls for.
	/// </summary>
	public enum ReportType
	{
		None,
		UnsupportedSecurityLevel,
		NotInTimeWindow,
		UnknownUsername,
		UnknownEngineId,
		EngineId = UnknownEngineId,
		AuthenticationFailed,
		DecryptionFailed
	}

	/// <summary>
	/// SNMPv3 security level; the values are the auth and priv bits of msgFlags.
	/// </summary>
	public enum SecurityLevel
	{
		None = 0,
		AuthOnly = 1,
		AuthPriv = 3
	}

	/// <summary>
	/// SNMPv3 authentication protocol.
	/// </summary>
	public enum AuthenticationProtocol
	{
		None,
		Md5,
		Sha
	}

	/// <summary>
	/// SNMPv3 privacy protocol.
	/// </summary>
	public enum PrivacyProtocol
	{
		None,
		Des,
		TripleDes,
		Aes128,
		Aes192,
		Aes256
	}

	/// <summary>
	/// Whether a message was created here, sent or received.
	/// </summary>
	public enum DeliveryStatus
	{
		None,
		Sent,
		Received
	}

	/// <summary>
	/// The kind of a MIB node.
	/// </summary>
	public enum Usage
	{
		Object,
		TableColumn,
		Table,
		TableRow,
		NotificationType
	}

	/// <summary>
	/// MAX-ACCESS of a MIB object.
	/// </summary>
	public enum Access
	{
		NotAccessible,
		ReadOnly,
		ReadWrite,
		ReadCreate,
		WriteOnly,
		AccessibleForNotify
	}

	/// <summary>
	/// STATUS of a MIB definition.
	/// </summary>
	public enum Status
	{
		Mandatory,
		Current,
		Optional,
		Deprecated,
		Obsolete
	}

	/// <summary>
	/// Language of the source code generated from MIB files.
	/// </summary>
	public enum Language
	{
		CSharp,
		VisualBasic,
		Cpp
	}

	/// <summary>
	/// The generic SNMPv1 traps, by their MIB names.
	/// </summary>
	public enum TrapName
	{
		coldStart,
		warmStart,
		linkDown,
		linkUp,
		authenticationFailure,
		egpNeighborLoss
	}
}
