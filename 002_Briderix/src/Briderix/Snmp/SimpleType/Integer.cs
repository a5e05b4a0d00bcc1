using System;
using System.IO;
using System.Xml.Serialization;

namespace Briderix.Snmp.SimpleType
{
	/// <summary>
	/// Represents the ASN.1 type Integer.
	/// </summary>
	[Serializable()]
	public class Integer : SimpleTaggedType
	{
		#region TaggedType Override

		internal override PduTag Tag
		{ get { return PduTag.Integer; } }

		#endregion

		#region Constructors

		internal Integer()
		{ }

		/// <summary>
		/// Instantiates a member of the SimpleType family based on a serialized representation in the form 
		/// [tag][length][value].
		/// </summary>
		/// <param name="input">The byte array containing the value to create an object representation of.</param>
		/// <param name="offset">The index location in the byte array you want to start decoding.</param>
		internal Integer( byte[] input, ref int offset ) : base( input, ref offset )
		{
			Value = 0;

			for ( int i = 0; i < m_Length; i++ ) 
			{
				// The first octet carries the sign
				if ( i == 0 ) 
					Value = ( sbyte )input [ offset++ ];
				else
					Value = ( Value << 8 ) | input [ offset++ ];
			}
		}

		/// <summary>
		/// Constructs an Integer from a decimal string.
		/// </summary>
		public Integer( string value )
		{
			Value = Convert.ToInt32( value );
		}

		/// <summary>
		/// Constructs an Integer from an int.
		/// </summary>
		public Integer( int value )
		{
			Value = value;
		}

		#endregion

		/// <summary>
		/// The value of this integer.
		/// </summary>
		public int Value;

		/// <summary>
		/// Writes the encoded value of this object to the output stream.
		/// </summary>
		internal override void WriteTo( MemoryStream output )
		{
			var value = Value;
			var length = 1;

			// The bits of the magnitude above the lowest seven tell how many more octets are needed
			var magnitude = value < 0 ? -value : value;
			var remaining = ( uint )magnitude >> 7;

			// Octets are written least significant first, up to four of them
			output.WriteByte( ( byte )value );

			while ( remaining != 0 && length < 4 )
			{
				output.WriteByte( ( byte )( value >>= 8 ) );
				length++;
				remaining >>= 8;
			}

			WriteHeader( output, length );
		}
	
		public override string ToString()
		{
			return this.Value.ToString();
		}

		/// <summary>
		/// Converts an integer using the right-aligned decimal insertion described in the MIB-II Display Hint.
		/// </summary>
		public string ToString( string displayHint )
		{
			switch ( displayHint )
			{
				case "b": // binary digits
					return System.Convert.ToString( Value, 2 );
				case "o": // octal digits
					return System.Convert.ToString( Value, 8 );
				case "x": // hexadecimal digits
					return Value.ToString( "x" );
				default:
					if ( displayHint.StartsWith( "d-" ) && ( displayHint.Length > 2 ) )
					{
						// "d-2" on 12345 gives "123.45". When the value has fewer digits than the
						// places, it is padded with leading zeros; a minus sign is kept in front.
						int decimalPlace = System.Convert.ToInt32( displayHint.Substring( 2 ) );
						var theString = Math.Abs( ( long )Value ).ToString();
						var sign = Value < 0 ? "-" : "";
						theString = theString.PadLeft( decimalPlace + 1, '0' );
						return sign + theString.Insert( theString.Length-decimalPlace, "." );
					}

					return Value.ToString();
			}
		}
		
		internal override TaggedType DeepCopy()
		{
			return new Integer( Value );
		}
	}
}
