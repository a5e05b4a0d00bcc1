using System;
using System.Xml.Serialization;

namespace Briderix.Snmp
{
	/// <summary>
	/// Base class for various primitive types.
	/// </summary>
    [Serializable]
    [XmlInclude(typeof(SimpleType.Nsap))]
    [XmlInclude(typeof(SimpleType.Integer))]
    [XmlInclude(typeof(SimpleType.UInteger))]
    [XmlInclude(typeof(SimpleType.Counter64))]
    [XmlInclude(typeof(SimpleType.Empty))]
    [XmlInclude(typeof(SimpleType.EndOfMibView))]
    [XmlInclude(typeof(SimpleType.Gauge))]
    [XmlInclude(typeof(SimpleType.Id))]
    [XmlInclude(typeof(SimpleType.Counter))]
    [XmlInclude(typeof(SimpleType.IpAddress))]
    [XmlInclude(typeof(SimpleType.NoSuchInstance))]
    [XmlInclude(typeof(SimpleType.NoSuchObject))]
    [XmlInclude(typeof(SimpleType.OctetString))]
    [XmlInclude(typeof(SimpleType.Opaque))]
    [XmlInclude(typeof(SimpleType.TimeTicks))]
    public abstract class SimpleTaggedType : TaggedType
	{
		/// <summary>
		/// Instantiates a member of the SimpleType family based on a serialized representation in the form 
		/// [length][value]. 
		/// </summary>
		/// <param name="input">The byte array containing the value to create an object representation of.</param>
		/// <param name="offset">The offset at which the first data byte will be found.</param>
		internal SimpleTaggedType( byte [] input, ref int offset )
		{
			// Reads the length field and advances offset past it, leaving offset at the first
			// value byte for the derived constructor.
			this.DecodeLength( input, ref offset );
		}

		/// <summary>
		/// Constructs a simple type.
		/// </summary>
		internal SimpleTaggedType()
		{ }

		/// <summary>
		/// Returns a byte array of the object's value, without the tag and length bytes.
		/// </summary>
		/// <returns>The byte array containing the encoded value.</returns>
		public byte[] ToArray()
		{
			// Don't include tag and length bytes in return value
			byte [] in_array = this.Encode();

			// One tag byte and one length byte
			int offset = 2;

			// Longer encodings carry additional length bytes
			if ( in_array.Length > 130 )
			{
				// The low bits of the first length byte give the number of additional length bytes.
				offset += in_array[1] & 0x7F;
			}

			byte [] out_array = new byte [ in_array.Length - offset ];
			Array.Copy( in_array, offset, out_array, 0, out_array.Length );
				
			return out_array;
		}
	}
}
