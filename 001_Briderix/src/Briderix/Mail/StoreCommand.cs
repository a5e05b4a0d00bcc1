/*
 * Adds or removes flags on messages of the selected mailbox. The messages may be given as one
 * message, a first-to-last range or an explicit list. PrepareExecution marks a lone message as the
 * session's current message and refuses an empty mailbox. GetArgumentText builds the +FLAGS or
 * -FLAGS command, and BuildResult clears the current message again.
 */
using System;

namespace Briderix.Mail {
	internal class StoreCommand : ImapSelectedMailboxCommand {
		private ImapMessage[] messages;
		private bool addFlags;
		private ImapFlags flags;
		private bool isRange = false;
		private bool silent = false;

		public StoreCommand(ImapMessage message, bool set, ImapFlags flags) : base("STORE", message.Mailbox) {
			this.messages = new ImapMessage[]{message};
			// True adds the flags (+FLAGS); false removes them (-FLAGS).
			this.addFlags = set;
			this.flags = flags;
		}
		public StoreCommand(ImapMessage start, ImapMessage end, bool set, ImapFlags flags) : base("STORE", start.Mailbox) {
			this.messages = new ImapMessage[]{start, end};
			this.addFlags = set;
			this.flags = flags;
			this.isRange = true;
		}
		public StoreCommand(ImapMessage[] msglist, Mailbox source, bool set, ImapFlags flags) : base("STORE", source) {
			this.messages = msglist;
			this.addFlags = set;
			this.flags = flags;
		}

		internal override void PrepareExecution() {
			if (messages != null) {
				if (messages.Length == 1) {
					// Only a single-message store sets CurrentMessage; ranges and lists leave it
					// as it is.
					Session.CurrentMessage = messages[0];
				}
			}
			base.PrepareExecution();
			// Checked after the base preparation; a mailbox with zero messages throws
			// InvalidOperationException.
			if (mailbox.Count <= 0)
				throw new InvalidOperationException(strings.MailboxEmpty);
		}
		protected override string GetArgumentText() {
			string e = "";
			if (AllHaveUids(messages))
				e = "UID ";
			e += "STORE ";
			if (isRange) {
				if (AllHaveUids(messages)) {
					e += messages[0].Uid;
					e += ":";
					e += messages[messages.Length-1].Uid;
				} else {
					e += messages[0].Id;
					e += ":";
					e += messages[messages.Length-1].Id;
				}
			} else
				e += BuildMessageSet(messages);
			// For example, setting Deleted|Seen silently on a range with UIDs 4 and 9 gives "UID
			// STORE 4:9 +FLAGS.SILENT (\Deleted \Seen)". With no flags set the list is empty:
			// "()".
			e += addFlags ? " +" : " -";
			e += "FLAGS";
			if (silent)
				e += ".SILENT";
			e += " (";
			string m = "";
			if ((flags & ImapFlags.Answered)== ImapFlags.Answered) {
				if (m.Length > 0)
					m += " ";
				m += "\\Answered";
			}
			if ((flags & ImapFlags.Deleted)== ImapFlags.Deleted) {
				if (m.Length > 0)
					m += " ";
				m += "\\Deleted";
			}
			if ((flags & ImapFlags.Draft)== ImapFlags.Draft) {
				if (m.Length > 0)
					m += " ";
				m += "\\Draft";
			}
			if ((flags & ImapFlags.Flagged)== ImapFlags.Flagged) {
				if (m.Length > 0)
					m += " ";
				m += "\\Flagged";
			}
			if ((flags & ImapFlags.Seen)== ImapFlags.Seen) {
				if (m.Length > 0)
					m += " ";
				m += "\\Seen";
			}
			if (m.Length > 0)
				e += m;
			e += ")";
			// The finished command text is passed through the session's mailbox-name encoding
			// before it is returned.
			return Session.EncodeMailboxName(e);
		}

		public bool Silent { get { return this.silent; } set { silent = value; } }

		public override bool ProcessData(ImapResponse data) {
			ImapResponseKind num = data.Kind;
			// Claims the untagged FETCH lines the server sends back with updated flags.
			if (num == ImapResponseKind.Untagged && data.Operation == "FETCH")
				return true;
			return false;
		}
		protected override object BuildResult() {
			// The response is returned whatever its status. The finally block clears
			// CurrentMessage after the return value has been taken.
			try {
				return Response;
			} finally {
				if (Session.CurrentMessage != null)
					Session.CurrentMessage = null;
			}
		}
	}
}
