/*
 * Represents one IMAP SEARCH criterion with an optional argument and renders it as search-key
 * text. The Not* criteria become the protocol's UN-prefixed keys. Every other criterion uses its
 * enum name in upper case. The parameter is appended after one space when it is non-empty.
 */
namespace Briderix.Mail {
    public class ImapSearchParameter {
        ImapCriterion criterion;
        string parameter;
        public ImapSearchParameter()
            : base() { }

        public ImapSearchParameter(ImapCriterion criterion, string parameter) : base() {
            Criterion = criterion;
            Parameter = parameter;
        }

        public ImapCriterion Criterion {
            get {
                return criterion;
            }
            set {
                criterion = value;
            }
        }

        public string Parameter {
            get {
                return parameter;
            }
            set {
                parameter = value;
            }
        }
        /// <summary>
        /// NotKeyword with Parameter '$Junk' gives 'UNKEYWORD $Junk', and with a null or empty
        /// Parameter just 'UNKEYWORD'. The parameter is appended as given, with no quoting or case
        /// change, because upper-casing happens before it is added.
        /// </summary>
        public override string ToString() {
            string buf = internalCriterionToString(null);
            buf = buf.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            do {
                if (Parameter == null) {
                    break;
                }
                if (Parameter.Length > 0) {
                    buf = buf +
                        " " +
                        Parameter;
                }
            } while (false);
            return buf;
        }

        /// <summary>
        /// Produces the same text as ToString(), because every branch of internalCriterionToString
        /// already returns upper case; being virtual, a subclass can replace it.
        /// </summary>
        public virtual string ToString(System.IFormatProvider provider) {
            string buf = internalCriterionToString(provider);
            do {
                if (Parameter == null) {
                    break;
                }
                if (Parameter.Length > 0) {
                    buf = buf +
                        " " +
                        Parameter;
                }
            } while (false);
            return buf;
        }
        /// <summary>
        /// A criterion not listed here must have an enum name whose upper-case form is the IMAP
        /// search key itself, since that form is returned as the key.
        /// </summary>
        string internalCriterionToString(System.IFormatProvider provider) {
            switch (Criterion) {
                case ImapCriterion.NotAnswered:
                    return "UNANSWERED";
                case ImapCriterion.NotDeleted:
                    return "UNDELETED";
                case ImapCriterion.NotDraft:
                    return "UNDRAFT";
                case ImapCriterion.NotFlagged:
                    return "UNFLAGGED";
                case ImapCriterion.NotKeyword:
                    return "UNKEYWORD";
                case ImapCriterion.NotSeen:
                    return "UNSEEN";
                default:
                    return Criterion.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            }

        }
    }
}
