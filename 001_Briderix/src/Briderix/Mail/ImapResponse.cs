/*
 * Turns one line received from an IMAP server into a response object. The constructor first
 * decodes a mailbox name on LIST and LSUB lines through the owning Imap session. It then splits
 * off the tag and sorts the line into continuation, untagged or tagged. Finally it reads an
 * optional message number, the operation word, a NO or BAD status, an optional bracketed response
 * code and a trailing literal size. The read-only properties expose these pieces.
 */
using System;

namespace Briderix.Mail {
    public class ImapResponse {
        internal int sequenceNumber;
        string response = string.Empty;
        ImapResponseKind type = ImapResponseKind.Status;
        ImapStatus status;
        ImapCode code;
        string body = "";
        string codeElement = "";
        string tag = "";
        internal string text;
        string op;
        internal bool isComplete;
        Imap srv;
        internal ImapResponse()
            : base() { }
        /// <summary>
        /// Parses one response line as read from the server (with its CRLF): "TAG OK [CODE value]
        /// text", "* 23 EXISTS", "* CAPABILITY ...", "+ base64". A line that ends with a literal
        /// announcement "{n}" sets isComplete, with the literal's length in sequenceNumber; the n
        /// bytes follow on the connection. The line after a literal that the session holds for a
        /// FETCH is a continuation as well.
        /// </summary>
        internal ImapResponse(string line, Imap imap)
            : base() {
            // srv must be set first, because UnFixIndecesInMailboxList on the next line calls
            // srv.DecodeMailboxName.
            srv = imap;
            // text keeps the whole line with its CRLF, after any LIST or LSUB mailbox name has
            // been decoded; ToString returns it.
            text = UnFixIndecesInMailboxList(line);
            string rest = text.TrimEnd(Imap.CrLfChars);
            tag = NextWord(ref rest);
            // For a continuation, Status, Code and Value keep their defaults, Operation stays
            // null, and Explanation holds everything after the first word.
            if (tag == Imap.ContinuationMarker || imap._buffered.Length > 0) {
                type = ImapResponseKind.Continuation;
                response = rest.Trim();
                return;
            }
            if (tag == Imap.UntaggedMarker)
                type = ImapResponseKind.Untagged;
            // For '* 23 EXISTS' word is '23': the number stays in Value and the next word becomes
            // op, 'EXISTS'. For 'a1 OK done' word is 'OK', and Value also holds it in its received
            // case.
            string word = NextWord(ref rest);
            body = word;
            op = word.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            int number;
            // NumberStyles.None accepts digits only, so a word such as '+5' is not taken as a
            // message number.
            if (int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number))
                op = NextWord(ref rest).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // Only NO and BAD set Status; OK, PREAUTH, BYE and data responses leave it at the
            // enum's default value.
            switch (op) {
                case "NO":
                    status = ImapStatus.No;
                    break;
                case "BAD":
                    status = ImapStatus.Bad;
                    break;
            }
            // For 'a1 OK [UIDNEXT 4392] done', element is 'UIDNEXT 4392', name becomes 'UIDNEXT',
            // CodeValue '4392' and rest ' done'. Without a closing bracket the whole remainder is
            // taken as the code and rest becomes empty.
            if ((op == "OK" || op == "NO" || op == "BAD" || op == "PREAUTH" || op == "BYE") && rest.StartsWith("[")) {
                int end = rest.IndexOf(']');
                if (end == -1)
                    end = rest.Length;
                string element = rest.Substring(1, Math.Max(end - 1, 0));
                string name = NextWord(ref element);
                codeElement = element;
                try {
                    // Hyphens are removed and case is ignored, so 'READ-ONLY' is looked up as
                    // 'READONLY'; a name with no matching member gives ImapCode.None.
                    code = (ImapCode)Enum.Parse(typeof(ImapCode), name.Replace("-", ""), true);
                } catch (ArgumentException) {
                    code = ImapCode.None;
                }
                rest = end < rest.Length ? rest.Substring(end + 1) : string.Empty;
            }
            response = rest.Trim();
            if (response.EndsWith("}")) {
                int start = response.LastIndexOf('{');
                // When the text between the last '{' and the final '}' is not plain digits,
                // TryParse resets sequenceNumber to 0 and isComplete stays false.
                if (start != -1 && int.TryParse(response.Substring(start + 1, response.Length - start - 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sequenceNumber))
                    isComplete = true;
            }
        }

        /// <summary>
        /// Takes the text up to the next space off the front of s.
        /// </summary>
        static string NextWord(ref string s) {
            // Skips leading spaces and consumes only one space after the word. For 'OK  done' it
            // returns 'OK' and leaves ' done', whose extra space the next call trims. An empty s
            // returns an empty word.
            s = s.TrimStart(' ');
            int space = s.IndexOf(' ');
            string word = space == -1 ? s : s.Substring(0, space);
            s = space == -1 ? string.Empty : s.Substring(space + 1);
            return word;
        }
        /// <summary>
        /// Characters 2 to 5 must spell LIST or LSUB, as in '* LIST (...) "/" name'; any other line
        /// is returned unchanged.
        /// </summary>
        string UnFixIndecesInMailboxList(string orig) {
            do {
                if (orig.Length < 5) {
                    return orig;
                }
                string command = orig.Substring(2, 4).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                if (command.CompareTo("LIST") != 0 && command.CompareTo("LSUB") != 0) {
                    return orig;// not relevant
                }
                string source;
                int pos;
                // The line still ends in CRLF, so index Length-3 is the last character before it.
                // A quote there marks a quoted name, which runs from the previous quote up to that
                // closing quote. Otherwise the name is the text after the last space.
                if (orig[orig.Length - 3] == '"') {
                    source = orig.Substring(0, orig.Length - 3);
                    pos = source.LastIndexOf("\"");
                } else {
                    source = orig;
                    pos = orig.LastIndexOf(" ");
                }
                if (pos == -1) {
                    return orig;
                }
                string folder = source.Substring(pos + 1);
                if (folder.Length == 0) {
                    return orig;
                }
                // Replace swaps every occurrence of the encoded text in the line, not only the
                // final one, for the decoded name.
                orig = orig.Replace(folder, srv.DecodeMailboxName(folder));
            } while (false);
            return orig;
        }

        public override string ToString() {
            return text;
        }
        public ImapStatus Status {
            get {
                return status;
            }
        }
        internal ImapResponseKind Kind {
            get {
                return type;
            }
        }
        public ImapCode Code {
            get {
                return code;
            }
        }
        /// <summary>
        /// Trimmed text left after the tag, the operation word and any bracketed code; for a
        /// continuation it is everything after the first word.
        /// </summary>
        public string Explanation {
            get {
                return response;
            }
        }

        public string Tag {
            get {
                return tag;
            }
        }

        public string Value {
            get {
                return body;
            }
        }

        public string CodeValue {
            get {
                return codeElement;
            }
        }
        /// <summary>
        /// Upper-cased with the invariant culture, so callers compare it against 'EXPUNGE' or 'OK'
        /// without case handling.
        /// </summary>
        public string Operation {
            get {
                return op;
            }
        }
    }
}
