/*
 * Pairs a serializable syntax string with a display hint for a textual convention.
 */
using System;

namespace Briderix.Snmp
{
	[Serializable]
	internal struct TextualConvention
	{
		public string DisplayHint;
		public string Syntax;
		
		public TextualConvention(string syn, string dsphint)
		{
			this = new TextualConvention();
			this.Syntax = syn;
			this.DisplayHint = dsphint;
		}
	}
}
