using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Briderix.Snmp.SimpleType
{
	/// <summary>
	/// Represents an opaque object.
	/// </summary>
	[Serializable()]
	public class Opaque : SimpleTaggedType
	{
		#region TaggedType Override

		internal override PduTag Tag
		{ get { return PduTag.Opaque; } }

		#endregion

		#region Constructors

		internal Opaque()
		{ }

		/// <summary>
		/// Instantiates a member of the SimpleType family based on a serialized representation in the form 
		/// [tag][length][value].
		/// </summary>
		/// <param name="input">The byte array containing the value to create an object representation of.</param>
		/// <param name="offset">The index location in the byte array you want to start decoding.</param>
		internal Opaque( byte[] input, ref int offset ) : base ( input, ref offset )
		{
			// Guards against a length field that runs past the input, which Array.Copy would
			// otherwise reject with a less specific exception.
			if ( m_Length < 0 || m_Length > input.Length - offset )
				throw new ArgumentException( "The encoded length exceeds the remaining input.", "input" );

			Value = new byte[m_Length];
			Array.Copy( input, offset, Value, 0, m_Length );
			offset += m_Length;
		}

		/// <summary>
		/// Constructs an Opaque from an array of bytes.
		/// </summary>
		public Opaque( byte [] value )
		{
			if ( value == null )
				throw new ArgumentNullException();

			// The array is kept by reference, so DeepCopy and callers share it with this object.
			Value = value;
		}

		/// <summary>
		/// Constructs an Opaque from a string.
		/// </summary>
		public Opaque( string value )
		{
			Value = Encoding.Default.GetBytes( value );
		}

		#endregion

		/// <summary>
		/// The value of this opaque.
		/// </summary>
		public byte [] Value;

		/// <summary>
		/// Returns a string representation of the value of this opaque object's. It may contain unprintable 
		/// characters such as ASCII EOT.
		/// </summary>
		public override string ToString()
		{
			return Encoding.Default.GetString( Value, 0, Value.Length );
		}

		/// <summary>
		/// Converts the value of this opaque to a hex string representation.
		/// </summary>
		public string ToHexString( string delimiter )
		{
			// For an empty value the capacity formula goes negative by one delimiter length;
			// StringBuilder rejects a negative capacity, so it is held at zero.
			StringBuilder output = new StringBuilder( Math.Max( 0, Value.Length*2 + delimiter.Length*( Value.Length-1 ) ) );
			for ( int i = 0; i < Value.Length ; ++i )
			{
				output.Append( hexDigits[ Value[ i ] >> 4 ] );
				output.Append( hexDigits[ Value[ i ] & 0xF ] );
				
				if ( i != Value.Length-1 )
					output.Append( delimiter );
			}

			return output.ToString();
		}
		
		private static char[] hexDigits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };

		/// <summary>
		/// Writes the encoded value of this object to the output stream.
		/// </summary>
		internal override void WriteTo( MemoryStream output )
		{
			// Written last byte first, matching the reversed order in which the stream is built
			// before the header.
			for ( int counter = Value.Length-1 ; counter >= 0 ; output.WriteByte( Value[ counter-- ] ) ) ;
			
			// Write the header
			WriteHeader( output, Value.Length );
		}
		
		internal override TaggedType DeepCopy()
		{
			return new Opaque( Value );
		}
	}
}
