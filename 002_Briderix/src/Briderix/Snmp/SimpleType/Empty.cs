using System;
using System.Xml.Serialization;

namespace Briderix.Snmp.SimpleType
{
	/// <summary>
	/// Represents an empty value.
	/// </summary>
	[Serializable()]
	public class Empty : SimpleTaggedType
	{
		#region TaggedType Override

		internal override PduTag Tag
		{ get { return PduTag.Empty; } }

		#endregion
		
		#region Constructors

		/// <summary>
		/// Instantiates a member of the SimpleType family based on a serialized representation in the form 
		/// [tag][length][value].
		/// </summary>
		/// <param name="input">The byte array containing the value to create an object representation of.</param>
		/// <param name="offset">The index location in the byte array you want to start decoding.</param>
		internal Empty( byte[] input, ref int offset ) : base ( input, ref offset )
		{ }

		public Empty()
		{ }

		#endregion

		internal override TaggedType DeepCopy()
		{
			return new Empty();
		}

		public override string ToString()
		{
			return string.Empty;
		}
	}
}
