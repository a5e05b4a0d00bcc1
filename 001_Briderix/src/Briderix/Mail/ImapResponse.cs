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
        /// For LIST and LSUB lines, this replaces the encoded mailbox name at the end of the line
        /// with its decoded form.
        /// </summary>
        string UnFixIndecesInMailboxList(string orig) {
            do {
                if (orig.Length < 5) {
                    return orig;
                }
                // Assumes the line starts with "* ", so the command name is at offset 2.
                string command = orig.Substring(2, 4).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                if (command.CompareTo("LIST") != 0 && command.CompareTo("LSUB") != 0) {
                    return orig;// not relevant
                }
                string source;
                int pos;
                // A quote three characters from the end means the line ends with a quoted name
                // followed by CRLF, so the closing quote and CRLF are cut off before the search.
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
                // Replace changes every occurrence of the encoded name in the line, not just the
                // trailing one.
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
        public string Operation {
            get {
                return op;
            }
        }
    }
}
