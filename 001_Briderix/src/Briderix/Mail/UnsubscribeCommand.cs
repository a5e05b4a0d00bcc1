namespace Briderix.Mail {
	internal class UnsubscribeCommand : ImapMailboxCommand {
		public UnsubscribeCommand(Mailbox box) : base("UNSUBSCRIBE", box) {}

		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					// On success, the mailbox is recorded as not subscribed.
					mailbox.isSubscribed = false;
					break;
			}
			return Response;
		}
	}
}
