/*
 * Renames a mailbox. The selected mailbox is cleared first, and the new name is sent in quoted
 * form after the session encodes it. On an OK reply the mailbox takes the new path, and it is
 * detached from its parent if the part before the last delimiter has changed.
 */
using System;

namespace Briderix.Mail {
	internal class RenameCommand : ImapMailboxCommand {
		private string newName;

		public RenameCommand(Mailbox box, string newName) : base("RENAME", box) {
			this.newName = newName;
		}

		internal override void PrepareExecution() {
			Session.SelectedMailbox = null;
			base.PrepareExecution();
		}
		protected override string GetArgumentText() {
			return "RENAME " + this.FormatMailboxName(mailbox.FullName) + " " + this.QuoteString(Session.EncodeMailboxName(newName));
		}
		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					if (mailbox.parentMailbox != null) {
						// Compares the old and new paths up to the last delimiter. With "/" as the
						// delimiter, "Inbox/Work" becomes "Inbox/Jobs" with the parent unchanged,
						// but becomes "Archive/Jobs" with the mailbox removed from the parent. A
						// name with no delimiter compares as a whole.
						int num = mailbox.mailboxPath.LastIndexOf(Session.Delimiter);
						string x = "";
						if (num != -1)
							x = mailbox.mailboxPath.Substring(0, num);
						else
							x = mailbox.mailboxPath;
						num = newName.LastIndexOf(Session.Delimiter);
						string y = "";
						if (num != -1)
							y = newName.Substring(0, num);
						else
							y = newName;
						if (x != y) {
							mailbox.parentMailbox.Mailboxes.RemoveMailbox(mailbox);
							mailbox.parentMailbox = null;
						}
					}
					mailbox.mailboxPath = newName;
					break;
				default:
					return null;
			}
			return mailbox;
		}
	}
}
