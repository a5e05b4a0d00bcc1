/*
 * Creates a mailbox on the server under a parent mailbox, or at the session's top level when the
 * parent is null. The local Mailbox object is built first. It is added to the target collection,
 * which is then re-sorted, only after an OK reply.
 */
using System;

namespace Briderix.Mail {
	internal class CreateCommand : ImapMailboxCommand {
		private MailboxCollection targetCollection;

		public CreateCommand(string mailboxName, Mailbox parent, Imap imap) : base("CREATE", mailboxName, imap) {
			if (parent != null) {
				targetCollection = parent.Mailboxes;
				mailbox = new Mailbox(parent);
			} else {
				targetCollection = Session.Mailboxes;
				mailbox = new Mailbox(Session);
			}
			mailbox.mailboxPath = mailboxName;
		}

		protected override string GetArgumentText() {
			return "CREATE " + FormatMailboxName(mailbox.FullName);
		}
		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					// On any status other than OK the new Mailbox is discarded and the result is
					// null.
					targetCollection.Add(mailbox);
					targetCollection.Sort();
					break;
				default:
					return null;
			}
			return mailbox;
		}
	}
}
