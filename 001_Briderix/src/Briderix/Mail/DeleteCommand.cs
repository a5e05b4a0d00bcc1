/*
 * Deletes a mailbox. The session's selected mailbox is cleared first. On an OK reply the mailbox
 * is removed from the given parent collection, and the response is returned whatever its status.
 */
namespace Briderix.Mail {
	internal class DeleteCommand : ImapMailboxCommand {
		private MailboxCollection parentCollection;

		public DeleteCommand(Mailbox box, MailboxCollection parent) : base("DELETE", box) {
			parentCollection = parent;
		}

		internal override void PrepareExecution() {
			Session.SelectedMailbox = null;
			base.PrepareExecution();
		}
		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					parentCollection.RemoveMailbox(mailbox);
					break;
			}
			return Response;
		}

		/// <summary>
		/// Can be swapped after construction; BuildResult uses whichever collection is set when the
		/// reply arrives.
		/// </summary>
		public MailboxCollection ParentCollection { get { return parentCollection; } set { parentCollection = value; } }
	}
}
