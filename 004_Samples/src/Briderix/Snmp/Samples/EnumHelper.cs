/*
 * Maps compare-type values to and from the display strings used in pick lists, and classifies
 * value types as numerical.
 */
using System;

namespace Briderix.Snmp.Samples
{
	internal class EnumHelper
	{
		private const string LessThanString = "Less than (<)";
		private const string GreaterThanString = "Greater than (>)";
		private const string EqualString = "Equal to (=)";
		private const string NotEqualString = "Not Equal to (!=)";

		/// <summary>
		/// All four operators suit numerical values, while the string list offers only the equality
		/// tests.
		/// </summary>
		public static string[] AllCompareTypesStrings = new string[] { LessThanString, GreaterThanString, EqualString, NotEqualString };
		public static string[] StringCompareTypesStrings = new string[] { EqualString, NotEqualString };

		#region Public Methods

		/// <summary>
		/// Only UInt32, UInt64 and Int32 count as numerical, and every other value returns false.
		/// </summary>
		public static bool IsValueTypeNumerical(ValueType valueType)
		{
			switch (valueType)
			{
				case ValueType.UInt32:
				case ValueType.UInt64:
				case ValueType.Int32:
					return true;
				default:
					return false;
			}
		}

		public static string ConvertCompareTypeToString(CompareType compareType)
		{
			switch (compareType)
			{
				case CompareType.Equal:
					return EqualString;
				case CompareType.NotEqual:
					return NotEqualString;
				case CompareType.GreaterThan:
					return GreaterThanString;
				case CompareType.LessThan:
					return LessThanString;
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// This is the inverse of ConvertCompareTypeToString. Null, empty or unmatched text,
		/// including the empty string returned for an unknown type, gives CompareType.None.
		/// </summary>
		public static CompareType ConvertStringToCompareType(string s)
		{
			switch (s)
			{
				case "":
				case null:
					break;
				case EqualString:
					return CompareType.Equal;
				case NotEqualString:
					return CompareType.NotEqual;
				case GreaterThanString:
					return CompareType.GreaterThan;
				case LessThanString:
					return CompareType.LessThan;
			}

			return CompareType.None;
		}
		#endregion
	}
}
