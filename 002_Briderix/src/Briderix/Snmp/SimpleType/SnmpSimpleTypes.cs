using System;
using System.Linq;
using System.Text;

namespace Briderix.Snmp.SimpleType
{
	/// <summary>
	/// This is a class that defines a SNMP Id.
	/// </summary>
	/// 


	[Serializable]
	public class Id : Opaque
	{
		/// <summary>
		/// The tag selects the ASN.1 object identifier type when this value is written or read.
		/// </summary>
		internal override PduTag Tag
		{
			get
			{
				return PduTag.ObjectIdentifier;
			}
		}

		internal Id()
		{
		}

		/// <summary>
        /// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Id"/> class using a SNMP encoded identifier.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
		internal Id(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// 	<para>Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Id"/> class using a <see cref="System.String"/> that is a dotted-decimal ("."-encoded) ID.</para>
		/// </summary>
		/// <param name="id"></param>
		public Id(string id)
			: base(EncodeId(id))
		{
		}

		/// <summary>
        /// <para>Converts the value of <see cref="Briderix.Snmp.SimpleType.Id"/> instance to its equivalent <see cref="System.String"/> representation.</para>
		/// 	
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return DecodeId(Value);
		}

		/// <summary>
		/// Reverses EncodeId; the first encoded component packs the first two arcs as
		/// first*40+second, so 43 decodes to "1.3".
		/// </summary>
		private static string DecodeId(byte[] id)
		{
			int i = 0;

			// decode the first component, which holds the first two parts of the object identifier.
			uint value = DecodeIdComponentValue(id, ref i);
			// Values of 80 or more all belong under arc 2, so 2.100 is stored as 180 and decodes
			// back to "2.100" rather than "4.20".
			uint first = Math.Min(2, value / 40);
			string result = first + "." + (value - first * 40);

			// Every remaining component is read in turn until the bytes run out; an empty array
			// still yields "0.0" because the component reader stops at the end.
			while (i < id.Length)
			{
				result += "." + DecodeIdComponentValue(id, ref i);
			}

			return result;
		}

		/// <summary>
		/// Turns a dotted string into base-128 components, each with the high bit set on every byte
		/// except its last.
		/// </summary>
		private static byte[] EncodeId(string id)
		{
			byte[] oid;

			try
			{
				// Empty entries are dropped, so ".1.3." and "1..3" split the same as "1.3", but
				// the round-trip check below then rejects them because the text differs.
				string[] ids = id.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries);
				
				// At most 128 components are accepted.
				if (ids.Length > 128)
					throw new ArgumentException("OID component count of " + ids.Length + " exceeds maximum value of 128.");

				if (ids.Length < 2)
					throw new ArgumentException("OID component count of " + ids.Length + " is below minimum value of 2. '0.0' is the minimum value that may be encoded.");

				// The first arc must be 0, 1 or 2, and under 0 or 1 the second arc cannot exceed
				// 39 so the packed value stays unambiguous.
				switch (ids[0])
				{
					case "2" :
						break;

					case "0" :
					case "1" :
						if (Convert.ToUInt32(ids[1]) <= 39)
							break;
						else
							throw new ArgumentException("Second OID component (" + ids[1] + ") must be 39 or less for a value of 0 or 1 for the first OID component.");

					default :
						throw new ArgumentException("First OID component (" + ids[0] + ") must be a 0, 1, or 2.");
				}

				UInt32[] idValues;
				// One slot fewer than the arcs because the first two share a single packed
				// component.
				idValues = new UInt32[ids.Length - 1];

				// For "1.3.6" this gives 1*40+3 = 43.
				idValues[0] = (UInt32)Convert.ToUInt32(ids[0]) * (byte)40 + (UInt32)Convert.ToUInt32(ids[1]);

				for (int i = 2; i < ids.Length; i++)
				{
					idValues[i - 1] = Convert.ToUInt32(ids[i]);
				}

				int oidLength = 0;
				UInt32 value;

				#region Calculate the length of the encoded id values.
				// The first pass only counts bytes: one per component plus one for each further 7
				// bits, so 300 takes two bytes.
				int j = 0;
				while (j < idValues.Length)
				{
					value = idValues[j];
					oidLength++; // There is always at least one byte per ID component.

					while ((value >>= 7) != 0) // We take the 7 lowest bits of the value.
					{
						// This component of the id requires more than one byte.
						oidLength++;
					}
					++j;
				}
				#endregion 

				oid = new byte[oidLength];

				// Components are written from the end backwards, so each byte group comes out most
				// significant first; 300 becomes 0x82 0x2C.
				int k = idValues.Length - 1;
				while (k >= 0)
				{
					oid[--oidLength] = (byte)(idValues[k] & 0x7F);

					// This loop shifts the stored component values in place; the array is not used
					// after this.
					while ((idValues[k] >>= 7) != 0)
					{
						oid[--oidLength] = (byte)(idValues[k] & 0x7F | 0x80); // We take the 7 lowest bits of the value for the first 7 bits of this byte.
					}

					k--;
				}

				// Decoding the result and comparing with the input rejects strings that parse but
				// would not reproduce the same text, such as leading zeros or extra dots.
				if (DecodeId(oid) != id)
				{
					throw new ArgumentException("Id string does not encode/decode properly.");
				}
			}
			catch (Exception error)
			{
				// Every failure, including the checks above and number parsing errors, is rethrown
				// as an ArgumentException wrapping the cause.
				throw new ArgumentException("Id string <" + id + "> cannot be encoded.", error);
			}

			return oid;
		}

		/// <summary>
		/// Reads one base-128 component starting at offset and leaves offset on the next component;
		/// bytes with the high bit set continue the value.
		/// </summary>
		private static uint DecodeIdComponentValue(byte[] data, ref int offset)
		{
			uint result;

			try
			{
				result = 0;

				while ((offset < data.Length) && ((data[offset] & ((byte)0x80)) != 0))
				{
					// There are more octets than just this one.
					result |= (byte)(data[offset++] & ((byte)0x7F));
					// The shift runs after each continuation byte so the next 7 bits land below;
					// more than five bytes overflow the uint silently.
					result <<= 7;
				}

				// If the data ends on a continuation byte, the partial value is returned without a
				// final byte.
				if (offset < data.Length)
				{
					// This is the last of the component's octets.
					result |= (byte)(data[offset++] & ((byte)0x7F));
				}
			}
			catch (Exception error)
			{
				// Any failure is reported as an invalid Id encoding, carrying the data and the
				// position reached.
				throw new DecodingException(ErrorCode.InvalidIdEncoding, "Unable to decode Id.", error, data, offset);
			}

			return result;
		}

		/// <summary>
		/// The copy goes through the dotted string, so it re-runs all encoding checks.
		/// </summary>
		internal override TaggedType DeepCopy() { return new Id(ToString()); }		
	}

	/// <summary>
	/// This is a base class that defines a basic type of an unsigned integer.
	/// </summary>
	[Serializable]
	public abstract class UIntegerBase : SimpleTaggedType
	{
		internal UIntegerBase()
		{
		}

		/// <summary>
		/// The base reads the header; the content bytes are then taken big-endian, so 0x01 0x00
		/// gives 256.
		/// </summary>
		internal UIntegerBase(byte[] data, ref int offset)
			: base(data, ref offset)
		{
			Value = 0;

			// A zero length leaves the value at 0.
			if (m_Length > 0)
			{
				for (int i = 0; i < m_Length; i++)
				{
					Value <<= 8;
					Value |= (long)data[offset++];
				}
			}
		}

		/// <summary>
		/// Creates an instance of an unsigned integer using a <see cref="System.Int64"/> value.
		/// </summary>
		/// <param name="value"></param>
		public UIntegerBase(long value)
		{
			// Values outside 0 to 4294967295 throw here, so every instance starts within the
			// UInt32 range.
			Value = System.Convert.ToUInt32(value); // Will throw an error if value is out of bounds as a UInt32.
		}

		/// <summary>
		/// Creates an instance of an unsigned integer using a <see cref="System.String"/> value.
		/// </summary>
		/// <param name="value"></param>
		public UIntegerBase(string value)
		{
			Value = System.Convert.ToUInt32(value); // Will throw an error if value is out of bounds as a UInt32.
		}

		/// <summary>
		/// Writes the content bytes low byte first and the header last, which suits an encoding
		/// built from the end backwards.
		/// </summary>
		internal override void WriteTo(System.IO.MemoryStream encoding)
		{
			UInt32 higherBits;
			UInt32 encoded;

			// Any value of 128 or more takes all four bytes, so 200 is written as four octets, not
			// two.
			higherBits = System.Convert.ToUInt32(Value >> 7);
			// Value is a settable long, so this conversion throws if it was set outside the UInt32
			// range after construction.
			encoded = System.Convert.ToUInt32(Value); // Will throw an error if value is out of bounds as a UInt32.

			int encodedOctets = 1;

			encoding.WriteByte((byte)encoded);
			encoded >>= 8;

			// Values above seven bits are written with four octets.
			while ((higherBits != 0) && (encodedOctets < 4))
			{
				encoding.WriteByte((byte)encoded);
				encoded >>= 8;
				encodedOctets++;
			}

			// The header goes after the content and carries the number of content bytes written.
			WriteHeader(encoding, encodedOctets);
		}

		/// <summary>
		/// 	<para>The current value for the <see cref="Briderix.Snmp.SimpleType.UIntegerBase"/>.</para>
		/// </summary>
		public long Value { get; set; }

		/// <summary>
		/// 	<para>Converts the value of <see cref="Briderix.Snmp.SimpleType.UIntegerBase"/> class instance to its equivalent <see cref="System.String"/> representation.</para>
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Value.ToString();
		}
	}
	
	/// <summary>
	/// This is a class that defines an unsigned integer that monotonically increases.
	/// </summary>
	[Serializable]
	public class Counter : UIntegerBase
	{		
		/// <summary>
		/// The tag marks this value as a Counter when encoded.
		/// </summary>
		internal override PduTag Tag
		{
			get { return PduTag.Counter; }
		}

		/// <summary>
		/// Hidden so a Counter always starts from a checked value or decoded data.
		/// </summary>
		private Counter() // Disallow parameterless creation.
		{
		}

		internal Counter(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Counter"/> class.
		/// </summary>
		/// <param name="count"></param>
		public Counter(long count)
			: base(count)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Counter"/> class using a string.
		/// </summary>
		/// <param name="count"></param>
		public Counter(string count)
			: base(count)
		{
		}

		/// <summary>
		/// The copy runs through the long constructor, so an out-of-range Value throws here.
		/// </summary>
		internal override TaggedType DeepCopy() { return new Counter(Value); }
	}

	/// <summary>
	/// This is a base class that defines a basic type of an unsigned integer utilizing a very limited display hint.
	/// </summary>
	[Serializable]
	public abstract class UIntegerBaseDisplayHint : UIntegerBase
	{
		internal UIntegerBaseDisplayHint()
			: base()
		{
		}

		internal UIntegerBaseDisplayHint(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of an unsigned integer using a <see cref="System.Int64"/> value.
		/// </summary>
		/// <param name="value"></param>
		public UIntegerBaseDisplayHint(long value)
			: base(value)
		{
		}

		/// <summary>
		/// Creates an instance of an unsigned integer using a <see cref="System.String"/> value.
		/// </summary>
		/// <param name="value"></param>
		public UIntegerBaseDisplayHint(string value)
			: base(value)
		{
		}

		/// <summary>
		///	This method provides for presentation formatting (a display hint) to be applied to the value of the <see cref="Briderix.Snmp.SimpleType.UIntegerBaseDisplayHint"/>.
		/// </summary>
		/// <param name="displayHint"> 
		/// <see cref="Briderix.Snmp.SimpleType.UIntegerBaseDisplayHint.ToString(string)"/> provides for the following format specifiers, processed in the following order:
		/// <list type="bullet">
		///		<listheader>
		///			<description>format specifier</description>
		///			<description>description</description>
		///		</listheader>
		///		<item>
		///			<description>"D-N"</description>
		///			<description>interpret the value as a decimal integer with N significant decimal digits.
		///				<para>For example, value 12345 displayhint "d-2" converts to "123.45".</para>
		///			</description>
		///		</item>
		///		<item>
		///			<description>"X"</description>
		///			<description>interpret the value as a hexadecimal integer.
		///				<para>For example, value 12345 displayhint "x" converts to "3039".</para>
		///			</description>
		///		</item>
		///		<item>
		///			<description>"O"</description>
		///			<description>interpret the value as an octal integer.
		///				<para>For example, value 12345 displayhint "o" converts to "30071".</para>
		///			</description>
		///		</item>
		///		<item>
		///			<description>"B"</description>
		///			<description>interpret the value as a binary integer.
		///				<para>For example, value 12345 displayhint "b" converts to "11000000111001".</para>
		///			</description>
		///		</item>
		///	</list>
		///	If a display hint is not declared for value, then presentation format defaults to simple decimal format.
		///	For example, value 12345 with no display hint is presented as literally as "12345".
		/// </param>
		/// <returns></returns>
		public string ToString(string displayHint)
		{
			// Only the lower-case hints "x", "o" and "b" match; "X" and the others fall through to
			// the decimal rules below.
			switch (displayHint)
			{
				case "x" :
					return Value.ToString("x");
				case "o" :
					return (System.Convert.ToString(Value, 8));
				case "b" :
					return (System.Convert.ToString(Value, 2));
			}

			string absoluteValue;
			int decimalDigits;

			// For "d-2", 12345 becomes "123.45" and 5 becomes "0.05".
			if (displayHint.StartsWith("d-"))
			{
				if (displayHint.Length > 2)
				{
					// A non-numeric suffix such as "d-x" throws a FormatException from this
					// conversion.
					decimalDigits = System.Convert.ToInt32(displayHint.Substring(2));
					// Leading zeros give the point a digit before it, so "d-5" on 12345 gives "0.12345".
					absoluteValue = Value.ToString().PadLeft(decimalDigits + 1, '0');
					return absoluteValue.Insert((absoluteValue.Length - decimalDigits), ".");
				}
			}

			return Value.ToString(); // Return absolute decimal value.
		}
	}

	/// <summary>
	/// This is a class that defines an unsigned integer representing a value that increases and decreases.
	/// </summary>
	[Serializable]
	public class Gauge : UIntegerBaseDisplayHint
	{
		/// <summary>
		/// The tag marks this value as a Gauge when encoded.
		/// </summary>
		internal override PduTag Tag
		{
			get { return PduTag.Gauge; }
		}

		private Gauge() // Disallow parameterless creation.
		{
		}

		internal Gauge(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Gauge"/> class.
		/// </summary>
		/// <param name="value"></param>
		public Gauge(long value)
			: base(value)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Gauge"/> class using a string.
		/// </summary>
		/// <param name="value"></param>
		public Gauge(string value)
			: base(value)
		{
		}

		internal override TaggedType DeepCopy() { return new Gauge(Value); }
	}

	/// <summary>
	/// This is a class that defines an unsigned integer used for time.
	/// </summary>
	[Serializable]
	public class TimeTicks : UIntegerBaseDisplayHint
	{
		/// <summary>
		/// The tag marks this value as TimeTicks when encoded.
		/// </summary>
		internal override PduTag Tag
		{
			get { return PduTag.TimeTicks; }
		}

		internal TimeTicks()
		{
		}

		internal TimeTicks(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.TimeTicks"/> class.
		/// </summary>
		/// <param name="ticks"></param>
		public TimeTicks(long ticks)
			: base(ticks)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.TimeTicks"/> class using a string.
		/// </summary>
		/// <param name="ticks"></param>
		public TimeTicks(string ticks)
			: base(ticks)
		{
		}

		internal override TaggedType DeepCopy() { return new TimeTicks(Value); }
	}

	/// <summary>
	/// This type is the same as type <see cref="Briderix.Snmp.SimpleType.Opaque"/>, except that its value is always 
	/// an NSAP address
	/// </summary>
	[Serializable]
	public class Nsap : Opaque
	{
		/// <summary>
		/// The tag marks these bytes as an NSAP address, while the bytes themselves are stored as
		/// in Opaque.
		/// </summary>
		internal override PduTag Tag { get { return PduTag.NsapAddress; } }
		private Nsap() { }
		
		internal Nsap(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Provides a new instance of <see cref="Briderix.Snmp.SimpleType.Nsap"/> with an NSAP value as a byte array 
		/// </summary>
		/// <param name="nsap">byte array NSAP value</param>
		public Nsap(byte[] nsap)
			: base(nsap)
		{
		}


		/// <summary>
		/// Provides a new instance of <see cref="Briderix.Snmp.SimpleType.Nsap"/> with an NSAP encoded as a string
		/// </summary>
		/// <param name="value">string encoded NSAP</param>
		public Nsap(string value)
			: base(Encoding.Default.GetBytes(value))
		{
		}

		internal override TaggedType DeepCopy() { return new Nsap(Value); }
	}

	/// <summary>
	/// This type indicates a 64 bit count type of an unsigned integer that monotonically increases.
	/// </summary>
	[Serializable]
	public class Counter64 : SimpleTaggedType
	{
		internal override PduTag Tag
		{
			get { return PduTag.Counter64; }
		}

		private Counter64() // Disallow parameterless creation.
		{
		}

		/// <summary>
		/// Content bytes are taken big-endian; more than eight bytes push the high ones out of the
		/// ulong.
		/// </summary>
		internal Counter64(byte[] data, ref int offset)
			: base(data, ref offset)
		{
			Value = 0;

			if (m_Length > 0)
			{
				for (int i = 0; i < m_Length; i++)
				{
					Value <<= 8;
					Value |= (ulong)data[offset++];
				}
			}
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Counter64"/> class using a Long Unsigned value.
		/// </summary>
		/// <param name="count"></param>
		public Counter64(ulong count)
		{
			Value = count;
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.Counter64"/> class using a string.
		/// </summary>
		/// <param name="count"></param>
		public Counter64(string count)
		{
			Value = System.Convert.ToUInt64(count);
		}

		/// <summary>
		/// As in UIntegerBase, any value of 128 or more is written as all eight bytes, low byte
		/// first, before the header.
		/// </summary>
		internal override void WriteTo(System.IO.MemoryStream encoding)
		{
			UInt64 higherBits;
			UInt64 encoded;

			higherBits = Value >> 7;
			encoded = Value; 

			int encodedOctets = 1;

			encoding.WriteByte((byte)encoded);
			encoded >>= 8;

			// Values above seven bits are written with eight octets.
			while ((higherBits != 0) && (encodedOctets < 8))
			{
				encoding.WriteByte((byte)encoded);
				encoded >>= 8;
				encodedOctets++;
			}

			WriteHeader(encoding, encodedOctets);
		}

		/// <summary>
		/// 	<para>The current value for the <see cref="Briderix.Snmp.SimpleType.Counter64"/>.</para>
		/// </summary>
		public ulong Value;

		/// <summary>
		/// 	<para>Converts the value of <see cref="Briderix.Snmp.SimpleType.Counter64"/> class instance to its equivalent <see cref="System.String"/> representation.</para>
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Value.ToString();
		}

		internal override TaggedType DeepCopy() { return new Counter64(Value); }
	}

	/// <summary>
	/// This is a class that defines an unsigned integer value.
	/// </summary>
	[Serializable]
	public class UInteger : UIntegerBaseDisplayHint
	{
		private UInteger() // Disallow parameterless creation.
		{
		}

		/// <summary>
		/// The tag marks this value as an unsigned integer when encoded.
		/// </summary>
		internal override PduTag Tag
		{
			get { return PduTag.UInteger; }
		}

		internal UInteger(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.UInteger"/> class.
		/// </summary>
		/// <param name="value"></param>
		public UInteger(long value)
			: base(value)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.UInteger"/> class using a string.
		/// </summary>
		/// <param name="value"></param>
		public UInteger(string value)
			: base(value)
		{
		}

		internal override TaggedType DeepCopy() { return new UInteger(Value); }
	}

	/// <summary>
	/// This is a class that defines an error situation that represents no object for a variable binding.
	/// </summary>
	[Serializable]
	public class NoSuchObject : SimpleTaggedType
	{
		/// <summary>
		/// This marker has no content, so only the tag and an empty header take part.
		/// </summary>
		internal override PduTag Tag
		{
			get { return PduTag.NoSuchObject; }
		}

		internal NoSuchObject(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.NoSuchObject"/> class.
		/// </summary>
		public NoSuchObject()
		{
		}


		/// <summary>
		/// The copy carries only the type, since there is no value.
		/// </summary>
		internal override TaggedType DeepCopy() { return new NoSuchObject(); }
	}

	/// <summary>
	/// This is a class that defines an error situation that represents no instance for an object for a variable binding.
	/// </summary>
	[Serializable]
	public class NoSuchInstance : SimpleTaggedType
	{
		internal override PduTag Tag
		{
			get { return PduTag.NoSuchInstance; }
		}

		internal NoSuchInstance(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.NoSuchInstance"/> class.
		/// </summary>
		public NoSuchInstance()
		{
		}

		/// <summary>
		/// The copy carries only the type, since there is no value.
		/// </summary>
		internal override TaggedType DeepCopy() { return new NoSuchInstance(); }
	}
	

	/// <summary>
	/// This is a class that defines an error situation that represents an end of mib view.
	/// </summary>
	[Serializable]
	public class EndOfMibView : SimpleTaggedType
	{
		internal override PduTag Tag
		{
			get { return PduTag.EndOfMibView; }
		}

		internal EndOfMibView(byte[] data, ref int offset)
			: base(data, ref offset)
		{
		}

		/// <summary>
		/// Creates an instance of the <see cref="Briderix.Snmp.SimpleType.EndOfMibView"/> class.
		/// </summary>
		public EndOfMibView()
		{
		}

		/// <summary>
		/// The copy carries only the type, since there is no value.
		/// </summary>
		internal override TaggedType DeepCopy() { return new EndOfMibView(); }
	}

	/// <summary>
	/// This is a class that defines a SNMP IP address defined by a dotted-decimal set of numbers (e.g., 127.0.0.1)
	/// </summary>
	[Serializable]
	public class IpAddress : Opaque
	{
		internal override PduTag Tag
		{
			get
			{
				return PduTag.IpAddress;
			}
		}

		private IpAddress()
		{
		}

		/// <summary>
		/// A wrong length does not throw while decoding; the error is kept in m_DecodingException.
		/// </summary>
		internal IpAddress(byte[] data, ref int offset)
			: base(data, ref offset)
		{
			if (Value.Length != 4)
			{
				m_DecodingException = new DecodingException(ErrorCode.InvalidLength, data, offset);
			}
		}

		/// <summary>
		/// 	<para>Creates an instance of the <see cref="Briderix.Snmp.SimpleType.IpAddress"/> class using a <see cref="System.String"/> that is a dotted-decimal encoded IP address.</para>
		/// </summary>
		/// <param name="address"></param>
		public IpAddress(string address)
			: base(EncodeIpAddress(address))
		{
		}

		private static byte[] EncodeIpAddress(string value)
		{
			byte[] ip = new byte[4];

			string[] addressComponent = value.Split('.');

			try
			{
				for (int i = 0; i < 4; i++)
				{
					// Each part must fit in a byte, 0 to 255.
					ip[i] = Convert.ToByte(addressComponent[i]);
				}
			}
			catch (Exception error)
			{
				throw new ArgumentException("address: IP Address format must be of type xxx.xxx.xxx.xxx.", error);
			}

			return ip;
		}

		/// <summary>
		/// 	<para>Converts the value of <see cref="Briderix.Snmp.SimpleType.IpAddress"/> class instance to its equivalent <see cref="System.String"/> representation.</para>
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			int length = Value.Length;

			// A decoded address of the wrong length throws when it is shown.
			if (length != 4)
				throw new DecodingException(ErrorCode.InvalidLength, Value, 0);

			return Value[0].ToString() + "." + Value[1].ToString() + "." + Value[2].ToString() + "." + Value[3].ToString();
		}

		/// <summary>
		/// The copy goes through the dotted string, so it fails for the same lengths ToString
		/// rejects.
		/// </summary>
		internal override TaggedType DeepCopy() { return new IpAddress(ToString()); }
	}
}
