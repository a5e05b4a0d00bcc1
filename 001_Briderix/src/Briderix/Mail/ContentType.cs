namespace Briderix.Mail
{
	using System;
	using System.Collections.Specialized;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Represents a compound "type/subtype; name=value" form that gives that kind of information for a
	/// MIME attachment.
	/// </summary>
	public class ContentType: ICloneable {

		/// <summary>
		/// Gets or sets the media type for the attachment, excluding this ContentType's parameters.
		/// </summary>
		public string MediaType {
			get { return mediaType; }
			set { mediaType = value; }
		}

		/// <summary>
		/// Gets or sets the default name of the attachment.  Provides access to the "name" parameter.
		/// </summary>
		public string Name {
			// Returns null when the parameter is absent, and strips any quotes around the stored
			// value.
			get { return UnQuote(Parameters.ContainsKey(NAME) ? Parameters[NAME] : null); }
			set { Parameters[NAME] = value; }
		}

		/// <summary>
		/// Gets or sets the boundary separator for multipart sections.  Provides access to the "boundary" parameter.
		/// </summary>
		public string Boundary {
			get { return UnQuote(Parameters.ContainsKey(BOUNDARY) ? Parameters[BOUNDARY] : null); }
			set { Parameters[BOUNDARY] = value; }
		}

		/// <summary>
		/// Gets or sets the character set (code page) used by 7-bit encoded streams.
		/// </summary>
		public string CharSet {
			get { return UnQuote(Parameters.ContainsKey(CHARSET) ? Parameters[CHARSET] : null); }
			set { Parameters[CHARSET] = value; }
		}

		// Parameter names.
		const string NAME = "name";
		const string BOUNDARY = "boundary";
		const string CHARSET = "charset";

		string mediaType;
		/// <summary>
		/// Gets the dictionary of attributes that accompany the media type.
		/// </summary>
		public StringDictionary Parameters = new StringDictionary();

		/// <summary>
		/// Constructs a blank ContentType object.
		/// </summary>
		public ContentType() {
		}

		/// <summary>
		/// Constructs a ContentType object based on the string representation of a content type.
		/// </summary>
		/// <param name="body">The body of the Content-Type header.</param>
		public ContentType(string body) {
			// split the string into main type and parameters
			int posFirstSemi = body.IndexOf(';');
			// Without a semicolon the whole value is the media type and no parameters are read.
			if(posFirstSemi == -1) {
				MediaType = body;
			} else {
				// The regex needs a ';' after each value, so a trailing one is added to let the
				// last parameter match.
				body += ";";
				MediaType = body.Substring(0, posFirstSemi).Trim();
				body = body.Substring(posFirstSemi + 1);

				// Whitespace before each parameter is optional; "a=b" right after the first ';' still
				// gets a leading space.
				if(!String.IsNullOrEmpty(body) && !Char.IsWhiteSpace(body[0]))
					body = " " + body;

				StringCollection parameters = new StringCollection();

				Regex regexp = new Regex("\\s*(.*?)=(.*?);");

				MatchCollection matches = regexp.Matches(body);
				if(matches.Count > 0) {
					// match contents expects a quoted sting

					string s;
					foreach(Match match in matches) {
						s = match.Groups[2].Value.TrimStart();
						// A value that opens with a quote but lost its closing quote is given one,
						// so it is decoded as a whole quoted string.
						if(s.StartsWith("\"") && s[s.Length - 1] != '"')
							s += "\"";
						
						// StringDictionary.Add throws on a repeated parameter name. Keys are
						// stored in lower case, so "Name" and "name" collide.
						Parameters.Add(match.Groups[1].Value.Trim(), (HeaderField.DecodeWords(s)));
					}
				}

			}
		}

		/// <summary>
		/// Gets the contents of a string that might or might not be quoted.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		private string UnQuote(string s) {
			// Removes every leading and trailing quote, not just one pair. For example, "\"\"a\""
			// becomes "a".
			if(!String.IsNullOrEmpty(s)) {
				// trim leading quotes
				while(!String.IsNullOrEmpty(s) && s[0] == '"')
					s = s.Substring(1);
					
				// trim trailing quotes
				while(!String.IsNullOrEmpty(s) && s[s.Length - 1] == '"')
					s = s.Substring(0, s.Length - 1);
			}
			return s;
		}

		/// <summary>
		/// Gets the string representation of this Content-Type
		/// </summary>
		/// <returns>Returns a properly formatted and folded value for a Content-Type header field.</returns>
		public override string ToString() {
			// Parameter order follows the StringDictionary's enumeration, not the input order, and
			// keys come out in lower case.
			string s = MediaType;

			foreach(string key in Parameters.Keys)
				s += "; " + key + "=" + Parameters[key];

			return s;
		}

		#region ICloneable Members

		/// <summary>
		/// Allows you to copy the contents of a content type.
		/// </summary>
		/// <returns>Returns a copy of this ContentType object.</returns>
		public object Clone() {
			// Copies by formatting to text and parsing it again, so the copy holds only what
			// survives that round trip.
			return new ContentType(ToString());
		}

		#endregion
	}
}
