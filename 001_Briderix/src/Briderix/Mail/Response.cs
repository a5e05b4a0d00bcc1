using System;
using System.Globalization;

namespace Briderix.Mail
{
	/// <summary>
	/// Server response object.
	/// </summary>
	public class Response
	{
		/// <summary>
		/// The server response's result code.
		/// </summary>
		public int Code
		{
			// The first three characters must be a numeric reply code; shorter or non-numeric text
			// throws.
			get { return int.Parse(m_Response.Substring(0, 3), CultureInfo.InvariantCulture); }
		}

		/// <summary>
		/// The text portion of the server responses without the response code.
		/// </summary>
		public string Text
		{
			get
			{
				string num1  = m_Response.Substring(0, 3); // response code.
				// Assumes there is a separator at index 3; a reply shorter than four characters
				// throws.
				string text  = m_Response.Substring(4);

				// A '-' after the code marks a multi-line reply. The code prefix is removed from
				// each line so that only the text is left.
				if(m_Response.Substring(3, 1) == "-")
				{
					text = text.Replace(num1 + "-", "");	// multiline response.
					text = text.Replace(num1 + " ", "");

					if(text.EndsWith(num1 + "\r\n"))
						text = text.Replace(num1 + "\r\n", "");
				}

				// Line breaks become spaces, and the two replacements after this reduce most runs
				// of spaces to one.
				text = text.Replace("\r\n", " ");

				// replaces any duplicate space returned.
				text = text.Replace("   ", " ");
				text = text.Replace("  ", " ");

				return text;
			}
		}

		/// <summary>
		/// Returns a string representation of the current response to the server.
		/// </summary>
		/// <returns>A string representation of the response to the server.</returns>
		public override string ToString()
		{
			return m_Response;
		}

		internal Response(string response)
		{
			m_Response	= response;
		}

		string m_Response;
	}
}
