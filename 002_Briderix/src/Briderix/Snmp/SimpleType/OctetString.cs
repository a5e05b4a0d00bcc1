using System;
using System.Text;
using System.Xml.Serialization;

namespace Briderix.Snmp.SimpleType
{
	/// <summary>
	/// Represents a string of bytes - usually ASCII, but could be anything. May contain nonprintable control 
	/// characters. Lengths can vary from zero to n bytes.
	/// </summary>
	[Serializable()]
	public class OctetString : Opaque
	{
		#region TaggedType Override

		internal override PduTag Tag
		{ get { return PduTag.OctetString; } }

		#endregion

		#region Constructors

		private OctetString()
		{ }

		/// <summary>
		/// Instantiates a member of the SimpleType family based on a serialized representation in the form 
		/// [tag][length][value].
		/// </summary>
		/// <param name="input">The byte array containing the value to create an object representation of.</param>
		/// <param name="offset">The index location in the byte array you want to start decoding.</param>
		internal OctetString( byte[] input, ref int offset ) : base( input, ref offset )
		{ }

		/// <summary>
		/// Constructs an OctetString from an array of unsigned bytes.
		/// </summary>
		public OctetString( byte [] value ) : base( value )
		{ }

		/// <summary>
		/// Constructs an OctetString from a string.
		/// </summary>
		public OctetString(string value) : base( value )
		{ }

		#endregion

		internal override TaggedType DeepCopy()
		{
			return new OctetString( Value );
		}

		/// <summary>
		/// Converts the value of this octet string to a string representation using the RFC 2579 Textual Conventions 
		/// Display Hint property. 
		/// </summary>
		public string ToString( string displayHint )
		{
			var valueIdx = 0;
			var hintIdx = 0;
			string separator = "";
			string terminator = "";
			string output = "";
			var done = false;
			int repeat = 1;
			int specStart;
			string tempDigits;
			int tempLength;
			char tempPositional;
			byte[] tempArr;
			string tempString;

			try
			{
				while ( valueIdx < Value.Length ) 
				{
					// Remembered so that, once the hint is used up, the last spec is repeated for
					// the rest of the value.
					specStart = hintIdx;
					if ( !done ) 
						repeat = 1;

					if ( displayHint[ hintIdx ] == '*' ) 
					{
						if ( !done ) 
						{
							// A leading '*' takes the repeat count from the next value byte, but
							// only on the first pass through a spec.
							repeat = System.Convert.ToInt32( Value[ valueIdx ] );
							valueIdx++;
						}
						hintIdx++;
					}

					tempDigits = "";
					while ( isDigit( displayHint[ hintIdx ] ) ) 
					{
						tempDigits += displayHint[ hintIdx ];
						hintIdx++;
					}

					tempLength = System.Convert.ToInt32( tempDigits );
					// Clamped to the value length; a missing digit string gives
					// Convert.ToInt32("") an exception, which the catch turns into plain text
					// output.
					tempLength = Math.Min( tempLength, Value.Length );

					tempPositional = displayHint[ hintIdx ];
					hintIdx++;

					separator = "";
					if ( displayHint.Length > hintIdx && !isDigit( displayHint[ hintIdx ] ) && displayHint[ hintIdx ] != '*' ) 
					{
						char tempChar = displayHint[ hintIdx ];
						separator = tempChar.ToString();
						hintIdx++;
					}

					terminator = "";
					if ( displayHint.Length > hintIdx && !isDigit( displayHint[ hintIdx ] ) && displayHint[ hintIdx ] != '*' ) 
					{
						terminator = displayHint[ hintIdx ].ToString();
						hintIdx++;
					}
					
					for ( int i = 0 ; i < repeat ; i++ ) 
					{
						// Too few bytes left for a full chunk ends the scan instead of emitting a
						// short chunk.
						if ( ( valueIdx+tempLength ) > Value.Length ) 
						{
							valueIdx = Value.Length;
							continue;
						}
						
						tempArr = new byte[ tempLength ];
						Array.Copy( Value, valueIdx, tempArr, 0, tempLength );
						valueIdx += tempLength;
						output += ConvertValue( tempArr, tempPositional );
						output += separator;
					}

					if ( terminator != "" ) 
						output = output.Substring( 0, output.Length - 1 ) + terminator;

					if ( hintIdx == displayHint.Length ) 
					{
						hintIdx = specStart;
						done = true;
					}
				}

				if ( terminator.Length > 0 && output.EndsWith( terminator ) ) 
					output = output.Substring( 0, output.Length - 1 );
				
				if ( separator.Length > 0 && output.EndsWith( separator ) ) 
					output = output.Substring( 0, output.Length - 1 );

				tempString = output;
			}
			catch 
			{
				tempString = this.ToString();
			}

			return tempString;
		}
		
		/// <summary>
		/// Checks to see if a char is a digit, useful for evaluations in parsing.
		/// </summary>
		private bool isDigit( char checkDigit )
		{
			return checkDigit > 47 && checkDigit < 58;
		}
		
		/// <summary>
		/// This function converts a byte array and a DisplayHintPositional to a string interpretation of the array.
		/// </summary>
		private string ConvertValue( byte[] inVal, char type )
		{
			switch ( type ) 
			{
				case 'X':
				case 'x':
					return byte2hex( inVal );

				case 'D':
				case 'd':
					return bytes2Decimal( inVal );

				case 'o':
				case 'O':
					return bytes2Octal( inVal );

				default:
					return Encoding.Default.GetString( inVal );
			}
		}

		private static string byte2hex( byte[] inVal ) 
		{
			StringBuilder outVal = new StringBuilder( inVal.Length * 2 );
			foreach ( byte val in inVal ) 
				outVal.AppendFormat( "{0:x2}", val );
			
			return outVal.ToString();
		}

		private static string bytes2Decimal( byte[] inVal ) 
		{
			return bytes2decimal( inVal ).ToString();
		}

		private static string bytes2Octal( byte[] inVal ) 
		{
			return Convert.ToString( bytes2decimal( inVal ), 8 );
		}

		private static long bytes2decimal( byte[] inVal ) 
		{
			long val2 = 0;
			int pos = 0;
			
			for ( int count = inVal.Length-1 ; count >= 0 ; --count ) 
			{
				// Big-endian; inputs over eight bytes shift past the 64-bit range and lose their
				// high bytes.
				val2 += ( long )inVal[ count ] << pos * 8;
				pos++;
			}
			
			return val2;
		}
	}
}
