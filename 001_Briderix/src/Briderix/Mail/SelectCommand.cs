/*
 * Runs SELECT, or EXAMINE when select is false, on a mailbox. PrepareExecution saves the
 * previously selected mailbox and makes the target current. With SELECT it throws if an existing
 * mailbox is not selectable. ProcessData claims the untagged status lines a select returns.
 * BuildResult records the path and writability on OK, and on failure restores the previous mailbox
 * as current.
 */
using System;

namespace Briderix.Mail {
	internal class SelectCommand : ImapMailboxCommand {
		internal bool select;
		internal Mailbox previousMailbox;

		public SelectCommand(string mailboxName, bool select, Imap imap) : base(select ? "SELECT" : "EXAMINE", mailboxName, imap) {
			this.select = select;
		}
		public SelectCommand(string mailboxName, bool select, Imap imap, MailboxCollection boxes) : base(select ? "SELECT" : "EXAMINE", mailboxName, imap, boxes) {
			this.select = select;
		}
		public SelectCommand(Mailbox box, bool select) : base(select ? "SELECT" : "EXAMINE", box) {
			// Clears the first-unseen index before the server's reply comes in.
			box.firstUnseenIndex = 0;
			this.select = select;
		}

		internal override void PrepareExecution() {
			previousMailbox = Session.SelectedMailbox;
			Session.CurrentMailbox = mailbox;
			if (select) {
				// A null mailbox passes this check without error.
				if (mailbox != null) {
					if (mailbox.Selectable)
						return;
				} else
					return;
				throw new InvalidOperationException(string.Format(strings.MailboxUnselectable, mailbox.mailboxPath));
			}
		}
		public override bool ProcessData(ImapResponse data) {
			bool result = false;
			ImapResponseKind num = data.Kind;
			if (num == ImapResponseKind.Untagged) {
				switch(data.Operation) {
					case "FLAGS":
					case "EXISTS":
					case "RECENT":
						result = true;
						break;
				}
				// Untagged lines are also claimed by their bracketed response code, as well as by
				// the operation name.
				switch (data.Code) {
					case ImapCode.PermanentFlags:
					case ImapCode.ReadOnly:
					case ImapCode.ReadWrite:
					case ImapCode.UidNext:
					case ImapCode.UidValidity:
					case ImapCode.Unseen:
						result = true;
						break;
				}
			}
			return result;
		}
		protected override object BuildResult() {
			switch (Response.Status) {
				case ImapStatus.Ok:
					// The path is taken from the command's mailbox name.
					mailbox.mailboxPath = MailboxName;
					// Writability follows the tagged OK's code. A reply carrying neither READ-ONLY
					// nor READ-WRITE leaves isWritable unchanged.
					switch (Response.Code) {
						case ImapCode.ReadOnly:
							mailbox.isWritable = false;
							break;
					}
					if( Response.Code == ImapCode.ReadWrite ) {
						mailbox.isWritable = true;
					}
					break;
				default:
					Session.CurrentMailbox = previousMailbox;
					break;
			}
			return Response;
		}
	}
}
