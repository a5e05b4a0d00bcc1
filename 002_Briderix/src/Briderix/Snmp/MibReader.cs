/*
 * Splits MIB text into tokens once, in the constructor, then reads them front to back through
 * position using recursive-descent methods. ReadModule is called while Peek is not null. Each call
 * reads one module: the header, EXPORTS and IMPORTS, then assignments until END. ReadAssignment
 * turns each assignment into a MibModel definition or a TextualConvention of the Module. Clause
 * values and types are kept as text rebuilt by ReadUntil, so tests in MibNodes.Parse such as
 * StartsWith("SEQUENCE OF") or "[APPLICATION " depend on its spacing. Errors are FormatExceptions,
 * most naming a line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Briderix.Snmp
{
	/// <summary>
	/// Reads the text of SMIv1/SMIv2 MIB modules into the MibModel definitions of a Module.
	/// </summary>
	internal class MibReader
	{
		/// <summary>
		/// One lexical unit; Line is the line it starts on, even for a string that spans several
		/// lines.
		/// </summary>
		struct Token
		{
			public string Text;
			public int Line;
			/// <summary>
			/// True only for double-quoted strings, whose Text is stored without the quotes;
			/// ReadUntil uses it so brackets inside a description never change the nesting depth.
			/// </summary>
			public bool Quoted;
		}

		readonly List<Token> tokens = new List<Token>();
		/// <summary>
		/// Index of the next token; it only moves forward, so the reader makes a single pass.
		/// </summary>
		int position;

		/// <summary>
		/// The clauses read by ReadClauses; any other word ends them.
		/// </summary>
		static readonly string[] Clauses = { "SYNTAX", "UNITS", "ACCESS", "MAX-ACCESS", "STATUS", "DESCRIPTION", "REFERENCE", "INDEX", "AUGMENTS", "DEFVAL", "OBJECTS", "VARIABLES", "ENTERPRISE", "DISPLAY-HINT", "LAST-UPDATED", "ORGANIZATION", "CONTACT-INFO", "REVISION" };

		/// <summary>
		/// Tokenizes everything up front, counting lines as it goes; "SIZE (0..255)" gives SIZE, (,
		/// 0, .., 255 and ), because a number stops at the dot and two dots form one token.
		/// </summary>
		public MibReader(string text)
		{
			int line = 1;
			for (int i = 0; i < text.Length; )
			{
				char c = text[i];
				if (c == '\n')
					line++;
				if (char.IsWhiteSpace(c))
				{
					i++;
					continue;
				}
				Token token = new Token { Line = line };
				int start = i;
				if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
				{
					// A comment runs to the end of the line (a second "--" on the line is taken as part of it, as
					// MIB files draw lines of dashes).
					while (i < text.Length && text[i] != '\n')
						i++;
					continue;
				}
				if (c == '"')
				{
					// The string ends at the next double quote, with no escapes; newlines inside
					// it are counted afterwards so later tokens keep correct line numbers.
					int end = text.IndexOf('"', i + 1);
					if (end == -1)
						throw new FormatException("Line " + line + ": the string is not closed.");
					token.Text = text.Substring(i + 1, end - i - 1);
					token.Quoted = true;
					foreach (char s in token.Text)
						if (s == '\n')
							line++;
					i = end + 1;
				}
				else if (c == '\'')
				{
					// 'ff'H, '0101'B
					int end = text.IndexOf('\'', i + 1);
					if (end == -1)
						throw new FormatException("Line " + line + ": the quoted value is not closed.");
					// end + 2 also takes the H or B suffix letter; Math.Min keeps Substring in
					// range when the quote closes at the very end of the text.
					i = end + 2;
					token.Text = text.Substring(start, Math.Min(i, text.Length) - start);
				}
				else if (text.Length > i + 2 && text.Substring(i, 3) == "::=")
				{
					// Matched before single characters so the assignment operator is one token
					// rather than :, : and =.
					token.Text = "::=";
					i += 3;
				}
				else if (text.Length > i + 1 && text.Substring(i, 2) == "..")
				{
					token.Text = "..";
					i += 2;
				}
				else if (char.IsLetterOrDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
				{
					// A word holds letters, digits, underscores and single hyphens (mib-2,
					// read-only); a hyphen followed by another hyphen ends the word so a trailing
					// comment is still cut off.
					i++;
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || (text[i] == '-' && !(i + 1 < text.Length && text[i + 1] == '-'))))
						i++;
					token.Text = text.Substring(start, i - start);
				}
				else
				{
					// Any other character, such as { } ( ) , ; [ ], becomes a one-character token.
					token.Text = c.ToString();
					i++;
				}
				tokens.Add(token);
			}
		}

		/// <summary>
		/// The next word, or null at the end of the text.
		/// </summary>
		public string Peek()
		{
			return position < tokens.Count ? tokens[position].Text : null;
		}

		string Next()
		{
			return NextToken().Text;
		}

		Token NextToken()
		{
			if (position >= tokens.Count)
				throw new FormatException("The text ends inside a module.");
			return tokens[position++];
		}

		/// <summary>
		/// Line of the next token, or of the last one once all are read.
		/// </summary>
		int Line
		{
			get { return tokens[Math.Min(position, tokens.Count - 1)].Line; }
		}

		void Expect(string text)
		{
			// Taken before Next so the message gives the line of the token found.
			int line = Line;
			string found = Next();
			if (found != text)
				throw new FormatException("Line " + line + ": expected " + text + " but found " + found + ".");
		}

		/// <summary>
		/// Reads one module: "NAME DEFINITIONS ::= BEGIN ... END".
		/// </summary>
		public Module ReadModule()
		{
			Module module = new Module(Next());
			if (Peek() == "{")
				ReadBraces();
			Expect("DEFINITIONS");
			// Skips words such as IMPLICIT TAGS between DEFINITIONS and ::=.
			while (Peek() != "::=")
				Next();
			Next();
			Expect("BEGIN");
			if (Peek() == "EXPORTS")
				while (Next() != ";")
				{
				}
			if (Peek() == "IMPORTS")
			{
				Next();
				List<string> names = new List<string>();
				while (Peek() != ";")
				{
					// Names gather until FROM, then each maps to the module after it, so "a, b
					// FROM X-MIB" records a and b; a name imported twice keeps the later module.
					string name = Next();
					if (name == ",")
						continue;
					if (name != "FROM")
					{
						names.Add(name);
						continue;
					}
					string from = Next();
					foreach (string imported in names)
						module.ImportedModuleNames[imported] = from;
					names.Clear();
					// An object identifier may follow the source module name; it is skipped.
					if (Peek() == "{")
						ReadBraces();
				}
				Next();
			}
			while (Peek() != "END")
				ReadAssignment(module);
			Next();
			return module;
		}

		void ReadAssignment(Module module)
		{
			// Read before the name, so errors and the stored Line point at the assignment's first
			// word.
			int line = Line;
			string name = Next();
			string macro = Next();
			// ::= right after the name marks a type assignment; both forms land in
			// TextualConventions, plain types (SEQUENCE entry types included) with a null hint, so
			// ResolveType can follow either by name.
			if (macro == "::=")
			{
				// A type: "Name ::= TEXTUAL-CONVENTION ... SYNTAX ..." or "Name ::= type".
				if (Peek() == "TEXTUAL-CONVENTION")
				{
					Next();
					Dictionary<string, string> clauses = ReadClauses();
					if (!clauses.ContainsKey("SYNTAX"))
						throw new FormatException("Line " + line + ": the textual convention " + name + " has no SYNTAX.");
					string hint;
					clauses.TryGetValue("DISPLAY-HINT", out hint);
					module.TextualConventions[name] = new TextualConvention(clauses["SYNTAX"], hint);
				}
				else
					module.TextualConventions[name] = new TextualConvention(ReadType(), null);
				return;
			}
			if (macro == "MACRO")
			{
				// Macro definitions are skipped up to the first END token.
				while (Next() != "END")
				{
				}
				return;
			}
			if (macro == "OBJECT" && Peek() == "IDENTIFIER")
			{
				Next();
				Expect("::=");
				module.Identifiers.Add(ReadValue(new MibModel.Identifier { Name = name, Line = line }));
				return;
			}
			switch (macro)
			{
				case "OBJECT-TYPE":
				{
					Dictionary<string, string> clauses = ReadClauses();
					MibModel.ObjectDefinition definition = new MibModel.ObjectDefinition { Name = name, Line = line };
					definition.Syntax = Clause(clauses, "SYNTAX");
					// SMIv2 MAX-ACCESS wins over SMIv1 ACCESS.
					definition.Access = clauses.ContainsKey("MAX-ACCESS") ? clauses["MAX-ACCESS"] : Clause(clauses, "ACCESS");
					definition.Status = Clause(clauses, "STATUS");
					definition.Description = Clause(clauses, "DESCRIPTION");
					definition.Units = Clause(clauses, "UNITS");
					definition.Reference = Clause(clauses, "REFERENCE");
					definition.Index = Clause(clauses, "INDEX");
					definition.Augments = Clause(clauses, "AUGMENTS");
					definition.DefVal = Clause(clauses, "DEFVAL");
					if (definition.Syntax.Length == 0)
						throw new FormatException("Line " + line + ": the OBJECT-TYPE " + name + " has no SYNTAX.");
					Expect("::=");
					module.Objects.Add(ReadValue(definition));
					return;
				}
				case "NOTIFICATION-TYPE":
				{
					Dictionary<string, string> clauses = ReadClauses();
					MibModel.NotificationDefinition definition = new MibModel.NotificationDefinition { Name = name, Line = line };
					definition.Objects = Clause(clauses, "OBJECTS");
					definition.Status = Clause(clauses, "STATUS");
					definition.Description = Clause(clauses, "DESCRIPTION");
					definition.Reference = Clause(clauses, "REFERENCE");
					Expect("::=");
					module.Notifications.Add(ReadValue(definition));
					return;
				}
				case "TRAP-TYPE":
				{
					Dictionary<string, string> clauses = ReadClauses();
					MibModel.TrapDefinition trap = new MibModel.TrapDefinition { Name = name, Line = line };
					trap.Enterprise = Clause(clauses, "ENTERPRISE");
					trap.Variables = Clause(clauses, "VARIABLES");
					trap.Description = Clause(clauses, "DESCRIPTION");
					Expect("::=");
					int number;
					// A TRAP-TYPE value is a bare number, not a braced object identifier.
					if (!int.TryParse(Next(), out number))
						throw new FormatException("Line " + line + ": the TRAP-TYPE " + name + " has no number.");
					trap.Number = number;
					module.Traps.Add(trap);
					return;
				}
				case "MODULE-IDENTITY":
				case "OBJECT-IDENTITY":
				{
					Dictionary<string, string> clauses = ReadClauses();
					MibModel.Identifier identifier = new MibModel.Identifier { Name = name, Line = line };
					identifier.Status = Clause(clauses, "STATUS");
					// Only OBJECT-IDENTITY keeps its description; MODULE-IDENTITY is read here
					// just for STATUS.
					if (macro == "OBJECT-IDENTITY")
						identifier.Description = Clause(clauses, "DESCRIPTION");
					Expect("::=");
					module.Identifiers.Add(ReadValue(identifier));
					return;
				}
				case "OBJECT-GROUP":
				case "NOTIFICATION-GROUP":
				case "MODULE-COMPLIANCE":
				case "AGENT-CAPABILITIES":
				{
					MibModel.GroupDefinition group = new MibModel.GroupDefinition { Name = name, Line = line };
					// These macros carry clauses ReadClauses does not read, so words are skipped
					// one by one up to ::=; only STATUS and the first DESCRIPTION are kept, which
					// for MODULE-COMPLIANCE is the module's own.
					while (Peek() != "::=")
					{
						string clause = Next();
						if (clause == "STATUS")
							group.Status = Next();
						else if (clause == "DESCRIPTION" && group.Description.Length == 0)
							group.Description = Normalize(Next());
					}
					Next();
					module.Groups.Add(ReadValue(group));
					return;
				}
			}
			throw new FormatException("Line " + line + ": " + name + " " + macro + " is not a MIB definition.");
		}

		/// <summary>
		/// A missing clause reads as an empty string, so text fields filled from clauses are never
		/// null.
		/// </summary>
		static string Clause(Dictionary<string, string> clauses, string name)
		{
			string value;
			return clauses.TryGetValue(name, out value) ? value : string.Empty;
		}

		/// <summary>
		/// Reads clauses (SYNTAX type, STATUS word, DESCRIPTION "text", INDEX { ... }) while the next word is one.
		/// </summary>
		Dictionary<string, string> ReadClauses()
		{
			Dictionary<string, string> clauses = new Dictionary<string, string>();
			// Array.IndexOf finds no match for null, so the loop also stops at the end of the
			// text.
			while (Array.IndexOf(Clauses, Peek()) != -1)
			{
				string clause = Next();
				string value;
				switch (clause)
				{
					case "SYNTAX":
						value = ReadType();
						break;
					case "INDEX":
					case "AUGMENTS":
					case "DEFVAL":
					case "OBJECTS":
					case "VARIABLES":
						// The value is the text inside the braces: INDEX { ifIndex } gives
						// "ifIndex".
						value = ReadBraces();
						break;
					case "DESCRIPTION":
						value = Normalize(Next());
						break;
					default:
						value = Next();
						break;
				}
				// A repeated clause keeps its first value; in MODULE-IDENTITY the module's
				// DESCRIPTION comes before those of its REVISIONs.
				if (!clauses.ContainsKey(clause))
					clauses[clause] = value;
			}
			return clauses;
		}

		/// <summary>
		/// Descriptions are kept on one line, with runs of white space as one space.
		/// </summary>
		static string Normalize(string text)
		{
			return string.Join(" ", text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// Reads a type and returns it as text, e.g. "INTEGER { up(1), down(2) }", "OCTET STRING (SIZE (0..255))",
		/// "SEQUENCE OF IfEntry", "[APPLICATION 1] IMPLICIT INTEGER (0..4294967295)".
		/// </summary>
		string ReadType()
		{
			int line = Line;
			string word = Next();
			string text;
			switch (word)
			{
				case "[":
					// ReadUntil joins APPLICATION and its number with one space, giving the
					// "[APPLICATION 1]" prefix ResolveType matches.
					text = "[" + ReadUntil("]") + "]";
					if (Peek() == "IMPLICIT" || Peek() == "EXPLICIT")
						text += " " + Next();
					return text + " " + ReadType();
				case "SEQUENCE":
					if (Peek() == "OF")
					{
						Next();
						return "SEQUENCE OF " + ReadType();
					}
					// Inline SEQUENCE and CHOICE keep their members as text; no constraint is read
					// after them.
					return "SEQUENCE { " + ReadBraces() + " }";
				case "CHOICE":
					return "CHOICE { " + ReadBraces() + " }";
				case "OCTET":
					Expect("STRING");
					text = "OCTET STRING";
					break;
				case "OBJECT":
					Expect("IDENTIFIER");
					text = "OBJECT IDENTIFIER";
					break;
				default:
					// Any other type is one name such as Integer32; a number or punctuation here
					// is an error.
					if (!char.IsLetter(word[0]))
						throw new FormatException("Line " + line + ": expected a type but found " + word + ".");
					text = word;
					break;
			}
			// Named numbers or bits come before a constraint, as in INTEGER { up(1), down(2) }
			// (0..3); at most one of each is read.
			if (Peek() == "{")
				text += " { " + ReadBraces() + " }";
			if (Peek() == "(")
			{
				Next();
				text += " (" + ReadUntil(")") + ")";
			}
			return text;
		}

		/// <summary>
		/// Reads "{ ... }" and returns what is inside, nested braces included.
		/// </summary>
		string ReadBraces()
		{
			Expect("{");
			return ReadUntil("}");
		}

		/// <summary>
		/// Returns the words up to the closing one (nested brackets included) as text, and reads past it.
		/// </summary>
		string ReadUntil(string close)
		{
			StringBuilder text = new StringBuilder();
			// Every bracket kind raises depth alike, and the closing word ends reading only at
			// depth zero.
			int depth = 0;
			string previous = null;
			while (true)
			{
				Token token = NextToken();
				string word = token.Text;
				if (!token.Quoted && (word == "{" || word == "(" || word == "["))
					depth++;
				else if (!token.Quoted && (word == "}" || word == ")" || word == "]"))
				{
					if (depth == 0 && word == close)
						return text.ToString();
					depth--;
				}
				// Quotes are put back so strings inside DEFVAL or other braces survive as text.
				if (token.Quoted)
					word = "\"" + word + "\"";
				// up(1), SIZE (0..255), { a, b }
				bool space = previous != null && previous != "(" && previous != ".." && word != ")" && word != "," && word != ".."
					&& !(word == "(" && char.IsLower(previous[0]));
				// For { up(1), down(2) }: no space after ( or .., none before ), comma or .., and
				// none before ( after a lowercase word, giving "up(1), down(2)"; "SIZE (" keeps
				// its space because SIZE is uppercase.
				if (space)
					text.Append(' ');
				text.Append(word);
				previous = word;
			}
		}

		/// <summary>
		/// Reads an OBJECT IDENTIFIER value: { parent 1 2 }, { iso org(3) dod(6) 1 } or { 1 3 6 }.
		/// </summary>
		T ReadValue<T>(T definition) where T : MibModel.Identifier
		{
			Expect("{");
			// Only the first word may be a bare name, the parent: { iso org(3) dod(6) 1 } gives
			// parent iso and arcs 3, 6, 1, while { iso(1) org(3) } gives no parent and arcs 1, 3.
			for (bool first = true; Peek() != "}"; first = false)
			{
				int line = Line;
				string word = Next();
				int arc;
				if (int.TryParse(word, out arc))
				{
					definition.Arcs.Add(arc);
					continue;
				}
				if (Peek() == "(")
				{
					Next();
					if (!int.TryParse(Next(), out arc))
						throw new FormatException("Line " + line + ": expected a number after " + word + "(.");
					Expect(")");
					definition.Arcs.Add(arc);
					continue;
				}
				if (!first || !char.IsLetter(word[0]))
					throw new FormatException("Line " + line + ": " + word + " cannot stand inside the value of " + definition.Name + ".");
				definition.Parent = word;
			}
			Next();
			return definition;
		}
	}
}
