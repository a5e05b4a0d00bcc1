/// <summary>
/// Stateless helpers that pull values out of raw IMAP response text. They extract text between
/// tokens, literal sizes and contents, balanced parenthesis groups, quoted name/value pairs and
/// single protocol tokens, and they format IMAP dates and mail addresses from address structures.
/// Failures are reported as an empty string, -1, false or null, though some methods throw on a
/// malformed number. GetToken returns the unread remainder, so callers can read tokens one after
/// another.
/// </summary>
internal class ImapParser {
    internal ImapParser() { }

    ///////////////////////////////////////////////////////////////////////////
    // data extraction services
    ///////////////////////////////////////////////////////////////////////////
    public static string ExtractValue(
        string buf,
        string starttoken,
        string endtoken) {
        // Returns the text between the first starttoken and the next endtoken, falling back to the
        // next ')'. For '(UID 42 FLAGS ())' with 'UID ' and ' ' it returns '42'. A missing start
        // token or no end returns ''.
        int start = 0;
        int end = 0;
        start = buf.IndexOf(starttoken);
        if (start == -1) {
            return "";
        }
        end = buf.IndexOf(endtoken, start + starttoken.Length);
        if (end == -1) {
            end = buf.IndexOf(")", start + starttoken.Length);
        }
        if (end == -1) {
            return "";
        }
        return (buf.Substring(start + starttoken.Length, end - (start + starttoken.Length)));
    }

    // this is a special case for tags that are embedded into the
    // body and return the exact amount of body text as its size
    public static string ExtractValueBySize(
        string buf,
        string starttoken,
        string endtoken) {
        string retval = "";
        int start, end;
        int size = 0;
        string temp;
        // The loop runs at most once, and each break leaves retval empty. For '... {5}\r\nHello)'
        // with tokens '{' and '}', size is 5, dataStart lands after '}' and the CRLF, and the
        // result is 'Hello'.
        while (true) {
            byte[] data = Briderix.Mail.Part.EncodingMap["default"].GetBytes(buf);

            // locate token
            start = buf.IndexOf(starttoken);
            if (start == -1) {
                break;
            }

            // find next end of tag to establish beginning of data
            end = buf.IndexOf(endtoken, start + starttoken.Length);
            if (end == -1) {
                end = buf.IndexOf(")", start + starttoken.Length);
            }
            if (end == -1) {
                break;// can't figure out, get out
            }

            // extract data
            temp = buf.Substring(
                start + starttoken.Length,
                end - (start + starttoken.Length));
            // int.Parse throws FormatException when the text between the tokens is not a number;
            // nothing here catches it.
            size = int.Parse(
                temp,
                Briderix.Mail.Imap.InvariantFormat());

            // Adds endtoken.Length plus the 2 characters of the CRLF after a literal announcement;
            // the size check keeps Substring inside buf.
            int dataStart = end + endtoken.Length + 2;
            if (size < 0 || size > buf.Length - dataStart) {
                break;// size does not fit the available data
            }

            retval += buf.Substring(
                dataStart,
                size);

            break;
        }
        return retval;
    }

    /// <summary>
    /// Parses the number between starttoken and the next endtoken, e.g. 5 from '{5}', and returns
    /// -1 when either token is missing. Unlike ExtractValue there is no fallback to ')', and
    /// non-numeric text makes int.Parse throw.
    /// </summary>
    public static int ExtractSizeOfValue(
        string buf,
        string starttoken,
        string endtoken) {
        byte[] data = Briderix.Mail.Part.EncodingMap["default"].GetBytes(buf);
        int start = buf.IndexOf(starttoken);
        int end;
        if (start != -1) {
            end = buf.IndexOf(endtoken, start + starttoken.Length);
            if (end != -1) {

                // extract data
                string temp = buf.Substring(
                    start + starttoken.Length,
                    end - (start + starttoken.Length));
                return int.Parse(
                    temp,
                    Briderix.Mail.Imap.InvariantFormat());
            }
        }
        return -1;
    }

    /// <summary>
    /// Reads parenthesis groups one after another with GetParenGroup and returns true once there
    /// are two or more, as in '("TEXT" ...)("IMAGE" ...)'. Counting stops at the first failure,
    /// including any non-space character between groups.
    /// </summary>
    public static bool HasMultipleParts(string s) {
        // look for 2 sets of parenthesis, which would still be a single
        // part if there space were removed
        int start = 0;
        int count = 0;
        string group = "";
        while (start != -1) {
            start = GetParenGroup(s, ref group);
            if (start == -1) {
                break;
            }
            // The returned offset is just past the closing paren, so s now starts right after the
            // group just counted.
            s = s.Substring(start);
            count++;
        }
        if (count > 1) {
            return true;
        }
        return false;
    }

    // returns new start position, and place group (parens)
    // into sub-string
    public static int GetParenGroup(string s, ref string group) {
        try {
            int start = 0;
            int len = s.Length;
            if (len < 3) {
                group = "";
                return -1;
            }

            // find start of paren group
            for (start = 0; start < s.Length && s[start] != '('; start++) {
                // make sure we have some whitespace
                // to legitimately separate paren groups
                if (s[start] != ' ') {
                    return -1;
                }
            }
            if (start >= s.Length) {
                group = "";
                return -1;
            }

            // create a new string starting at the left paren,
            // then see if we find another
            string sub = s.Substring(start);
            int i = 0;
            int parenCount = 0;
            bool inQuote = false;
            bool escaped = false;
            do {
                // see if any character is escaped
                if (sub[i] == '\\') {
                    escaped = !escaped;// inverts state, to account for double backslashes
                } else {
                    // skip ahead inline ips
                    if (!inQuote && !escaped &&
                        sub[i] == '{') {
                        // calculate skip
                        int rightBrace = sub.IndexOf("}", i + 1);
                        if (rightBrace == -1) {
                            group = "";
                            return -1;
                        }
                        string section = sub.Substring(1 + i, rightBrace - (1 + i));
                        int size = System.Convert.ToInt32(section);// size
                        // Rejects sizes that run past the end of sub. A non-numeric size makes
                        // Convert.ToInt32 throw, and the catch below turns that into -1.
                        if (size < 0 || size > sub.Length - i) {
                            group = "";
                            return -1;
                        }
                        int crlf = 2; // crlf after literal size
                        int crlf2 = 2; // crlf at end of literal
                        int skip = rightBrace - (1 + i); // right brace and size
                        // Moves past '{', the digits, '}', the CRLF and the data. For
                        // '{3}\r\nabc)' at i = 0 this gives 0 + 3 + 2 + 2 + 1 = 8, the ')' after
                        // 'abc', which the checks below then examine.
                        i = i + size + crlf + crlf2 + skip;
                    }
                    if (sub[i] == '\"' && !escaped) {
                        inQuote = !inQuote;
                    }
                    if (sub[i] == '(' & !inQuote) {
                        parenCount++;
                    }
                    if (sub[i] == ')' & !inQuote) {
                        parenCount--;
                    }
                    // Any non-backslash character ends the escape, so a backslash affects only the
                    // character right after it.
                    escaped = false;
                }
                i++;
            } while (parenCount > 0 && i < sub.Length);
            if (parenCount == 0) {
                // good
                group = sub.Substring(0, i);
                return start + i;
            }
        } catch (System.Exception e) {
            // Exceptions, such as an index past the end after a literal skip, are written to the
            // console and end in -1.
            System.Console.WriteLine(e.Message);
        }
        return -1;
    }

    /// <summary>
    /// Reads quoted strings in pairs as key and value, so '("CHARSET" "UTF-8" "NAME" "a.txt")' adds
    /// CHARSET and NAME. It stops silently at the first unmatched quote and keeps the pairs already
    /// added. Hashtable.Add throws ArgumentException on a key that is already present.
    /// </summary>
    public static void ParseFields(string s, System.Collections.Hashtable fields) {
        int i = 0;
        do {
            // skip beginning left paren
            if (s[0] == '(') {
                i = 1;
            }

            // find quote
            for (; i < s.Length; ) {
                int start = s.IndexOf(
                    "\"",
                    i);
                if (start == -1) {
                    return;
                }
                int end = s.IndexOf(
                    "\"",
                    start + 1);
                if (end == -1) {
                    return; // invalid data
                }

                // we should have a complete element here
                // value is the same by default
                string element = s.Substring(
                    start + 1,
                    end - (start + 1));

                // locate end of element, if any
                i = end + 1;
                int valueStart = s.IndexOf(
                    "\"",
                    i);
                if (valueStart == -1) {
                    return;
                }
                int valueEnd = s.IndexOf(
                    "\"",
                    valueStart + 1);
                if (valueEnd == -1) {
                    return;
                }
                string elementValue = s.Substring(
                    valueStart + 1,
                    valueEnd - (valueStart + 1));

                // add field to hashtable regardless of whether
                // or not value exists
                fields.Add(element, elementValue);

                // set start of next parse to end of last element
                i = valueEnd + 1;
            }
        } while (false);
    }

    /// <summary>
    /// Stores only the first pair of quoted strings, e.g. '"NAME" "a.txt"' sets fields["NAME"] to
    /// 'a.txt'. The indexer overwrites an existing key instead of throwing. False means fewer than
    /// four quotes were found, and fields is left unchanged.
    /// </summary>
    public static bool ParseNVP(string data, System.Collections.Hashtable fields) {
        int pos = data.IndexOf("\"");
        if (pos == -1) {
            return false;
        }
        int pos2 = data.IndexOf("\"", pos + 1);
        if (pos2 == -1) {
            return false;
        }
        string key = data.Substring(pos + 1, pos2 - (pos + 1));

        // now get data value
        int pos3 = data.IndexOf("\"", pos2 + 1);
        if (pos3 == -1) {
            return false;
        }
        int pos4 = data.IndexOf("\"", pos3 + 1);
        if (pos4 == -1) {
            return false;
        }
        string value = data.Substring(pos3 + 1, pos4 - (pos3 + 1));

        fields[key] = value;
        return true;
    }

    /// <summary>
    /// Reads one token from the front of data and returns what follows it. Quoted strings give
    /// their inner text with backslashes kept, parenthesised groups keep their parens and literals
    /// give their data. Atoms run to the next space, and NIL in any case becomes an empty token. An
    /// unterminated quote or literal, or an atom with no space after it, gives an empty token and
    /// an empty remainder.
    /// </summary>
    public static string GetToken(string data, ref string token) {
        // string representations that should appear and disappear as though
        // they were constants
        data = data.TrimStart(null);// make sure it doesn't start with whitespace
        string quote = "\"";
        string space = " ";
        string leftQuote = "(";
        string rightQuote = ")";
        string leftCurly = "{";
        string rightCurly = "}";

        if (data.StartsWith(quote)) {
            int pos = -1;
            int startPos = 1;

            // look for unescaped quotes
            while (pos == -1 && startPos < data.Length) {
                pos = data.IndexOf(quote, startPos);
                if (pos == -1) {
                    break;
                }
                // A quote preceded by one backslash is escaped, and the search resumes after it; a
                // quote preceded by two backslashes closes the string.
                if (pos > 0) {
                    if (data[pos - 1] == '\\') {
                        if (pos > 1) {
                            if (data[pos - 2] != '\\') {
                                startPos = pos + 1;
                                pos = -1;
                            }
                        }
                    }
                }
            }

            if (pos == -1) {
                token = "";
                return "";
            }
            token = data.Substring(1, pos - 1);
            return data.Substring(pos + quote.Length);
        }
        if (data.StartsWith(leftQuote)) {
            int pos = GetParenGroup(data, ref token);
            // pos is just past ')', and one more character, normally the separating space, is
            // skipped. If no group is found pos is -1, so the whole trimmed data is returned.
            return data.Substring(System.Math.Min(pos + rightQuote.Length, data.Length));
        }
        if (data.StartsWith(leftCurly)) {
            // literal
            int pos = data.IndexOf(rightCurly, leftCurly.Length);
            if (pos == -1) {
                token = "";
                return "";
            }
            // For '{5}\r\nhello rest', pos is 2 and size 5. The token 'hello' starts at pos + 3,
            // after '}' and the CRLF, and ' rest' is returned. A non-numeric size makes
            // Convert.ToInt32 throw here.
            int size = System.Convert.ToInt32(
                data.Substring(1, pos - 1));
            if (size < 0 || size > data.Length - (pos + 3)) {
                token = "";
                return "";
            }
            token = data.Substring(
                pos + 3,
                size);
            return data.Substring(
                pos + size + 3);
        }

        // find next space
        int next = data.IndexOf(space);
        if (next == -1) {
            token = "";
            return "";
        }
        token = data.Substring(0, next);
        // check for NIL
        if (token.Equals("NIL", System.StringComparison.OrdinalIgnoreCase)) {
            token = "";
        }
        return data.Substring(next + space.Length);
    }

    /// <summary>
    /// Renders a DateTime as 'dd-Mon-yyyy HH:mm:ss +0000' in UTC, with day, hour, minute and second
    /// padded to two digits by hand. Day 5 of month 3 at hour 9 begins '05-Mar-' and shows '09:'.
    /// ToUniversalTime treats a DateTime of Unspecified kind as local time.
    /// </summary>
    public static string FormatDate(System.DateTime dt) {
        System.DateTime convert = dt.ToUniversalTime();
        string buf = convert.ToString(Briderix.Mail.Imap.InvariantFormat());
        do {
            string retval = "";
            if (convert.Day < 10) {
                retval += "0";
            }

            retval += convert.Day;
            retval += "-";

            switch (convert.Month) {
                case 1:
                    retval += "Jan";
                    break;
                case 2:
                    retval += "Feb";
                    break;
                case 3:
                    retval += "Mar";
                    break;
                case 4:
                    retval += "Apr";
                    break;
                case 5:
                    retval += "May";
                    break;
                case 6:
                    retval += "Jun";
                    break;
                case 7:
                    retval += "Jul";
                    break;
                case 8:
                    retval += "Aug";
                    break;
                case 9:
                    retval += "Sep";
                    break;
                case 10:
                    retval += "Oct";
                    break;
                case 11:
                    retval += "Nov";
                    break;
                case 12:
                    retval += "Dec";
                    break;
                default:
                    throw new System.FormatException(Briderix.Mail.strings.InvalidMonth);
            }
            retval += "-";
            retval += convert.Year;
            retval += " ";

            if (convert.Hour < 10) {
                retval += "0";
            }
            retval += convert.Hour;
            retval += ":";
            if (convert.Minute < 10) {
                retval += "0";
            }
            retval += convert.Minute;
            retval += ":";
            if (convert.Second < 10) {
                retval += "0";
            }
            retval += convert.Second;
            retval += " +0000"; // utc

            return retval;
        } while (false);
    }

    /// <summary>
    /// Turns an IMAP address structure '(name adl mailbox host)' into text. Name N, mailbox m and
    /// host h give '"N" m@h', and without a name just 'm@h'. Returns null for empty input, an empty
    /// or NIL host, or any exception, which includes a null addr.
    /// </summary>
    public static string ParseMailAddress(string addr) {
        try {
            if (addr.Length == 0) {
                return null;
            }
            string fromAddr = addr;
            string nickName = "";
            string system = "";
            string domain = "";
            string quote = "\"";

            // this parse assumes the envelope part of the string
            // is in fact an envelope
            addr = addr.Substring(1);
            addr = GetToken(addr, ref nickName);
            // GetToken already turns an atom NIL into '', so this only catches a quoted "NIL"
            // name, which is kept only when the whole input began with a quote.
            if (nickName == "NIL") {
                if (fromAddr.Substring(0, 1) != quote) {
                    nickName = "";
                }
            }
            // The second token, the source route, is read into system and then overwritten by the
            // mailbox name.
            addr = GetToken(addr, ref system);
            addr = GetToken(addr, ref system);
            addr = GetToken(addr, ref domain);
            if (string.IsNullOrEmpty(domain)) {
                return null;// didn't find valid mail address elements
            }
            // A mailbox part such as 'list:m' leaves only 'm' before the '@'.
            int crIndex = system.IndexOf(':');
            if (crIndex != -1) {
                // keep only the part after the colon
                system = system.Substring(crIndex + 1);
            }

            if (!string.IsNullOrEmpty(nickName)) {
                nickName = "\"" + nickName + "\" ";
            } else {
                nickName = "";
            }
            return (nickName +
                system +
                "@" +
                domain);
        } catch (System.Exception) {
            return null;
        }
    }
}
