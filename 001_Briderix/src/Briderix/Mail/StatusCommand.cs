/*
 * Queries a mailbox's status. Of the items asked for, only the MESSAGES count is read: when it
 * differs from the local count, the local message list is repopulated to that size. The mailbox is
 * returned on OK, and null otherwise.
 */
using System;

namespace Briderix.Mail {
	internal class StatusCommand : ImapMailboxCommand {
		public StatusCommand(Mailbox box) : base("STATUS", box) {}

		public override bool ProcessData(ImapResponse data) {
			ImapResponseKind s = data.Kind;
			if (s == ImapResponseKind.Untagged) {
				// Parsing starts at the first "(" of the untagged line. A line with no "(" or no
				// MESSAGES value is not claimed.
				int num = data.Explanation.IndexOf("(");
				if (num != -1) {
					string _res = data.Explanation.Substring(num);
					string _msg = ImapCommand.ExtractValue(_res, "MESSAGES");
					if (_msg.Length > 0) {
						int _val = int.Parse(_msg, Imap.InvariantFormat());
						if (mailbox.Count != _val)
							mailbox.PopulateMessages(_val);
						return true;
					}
				}
			}
			return false;
		}
		protected override object BuildResult() {
			if (Response.Status == ImapStatus.Ok)
				return mailbox;
			else
				return null;
		}
		protected override string GetArgumentText() {
			return "STATUS " + this.FormatMailboxName(mailbox.FullName) + " (MESSAGES RECENT UIDNEXT UIDVALIDITY UNSEEN)";
		}
	}
}
