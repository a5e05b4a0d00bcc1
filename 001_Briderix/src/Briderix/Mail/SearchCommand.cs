using System;
using Briderix.Sockets;
using System.Collections.Generic;

namespace Briderix.Mail {
	internal class SearchCommand : ImapSelectedMailboxCommand {
		internal ImapSearchParameter[] searchTerms;
		internal List<ImapMessage> foundMessages = new List<ImapMessage>();

		public SearchCommand(Mailbox box, ImapSearchParameter[] searchterms) : base("SEARCH", box, false) {
			this.searchTerms = searchterms;
		}

		protected override string GetArgumentText() {
			string e = "SEARCH";
			foreach(ImapSearchParameter m in this.searchTerms) {
				switch (m.Criterion) {
					case ImapCriterion.Bcc:
					case ImapCriterion.Body:
					case ImapCriterion.Cc:
					case ImapCriterion.From:
					case ImapCriterion.Subject:
					case ImapCriterion.Text:
					case ImapCriterion.To:
						// Backslashes are doubled before quoting so text criteria reach the server
						// unaltered.
						string p = m.Parameter.Replace("\\", "\\\\");
						m.Parameter = this.QuoteString(p);
						break;
				}
				e += " ";
				e += m.ToString(Imap.InvariantFormat());
			}
			return e;
		}
		public override bool ProcessData(ImapResponse data) {
			ImapResponseKind num = data.Kind;
			if (num == ImapResponseKind.Untagged) {
				if (data.Operation == "SEARCH") {
					string ids = data.Explanation;
					string[] _uidlist = ids.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					foreach(string _id in _uidlist) {
						// Untagged SEARCH results are read as 1-based sequence numbers into the
						// mailbox.
						int id = int.Parse(_id, Imap.InvariantFormat());
						// Zero and numbers beyond the local message count cannot be mapped to a
						// message and raise ProtocolException.
						if (id == 0)
							throw new ProtocolException(strings.MessageSequence0);
						ImapMessage show = null;
						if (mailbox.Count < id)
							throw new ProtocolException(strings.NoMatch);
						show = mailbox[id-1];
						this.foundMessages.Add(show);
					}
					return true;
				}
			}
			return false;
		}
		protected override object BuildResult() {
			switch (Response.Status) {
				case ImapStatus.Ok:
					return this.foundMessages.ToArray();
				default:
					throw new ProtocolException(Response.Explanation);
			}
		}
	}
}
