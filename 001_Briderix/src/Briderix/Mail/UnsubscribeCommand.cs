namespace Briderix.Mail {
	internal class UnsubscribeCommand : ImapMailboxCommand {
		public UnsubscribeCommand(Mailbox box) : base("UNSUBSCRIBE", box) {}

		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					// On success, hasNoChildren is set false here.
					mailbox.hasNoChildren = false;
					break;
			}
			return Response;
		}
	}
}
