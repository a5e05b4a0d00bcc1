namespace Briderix.Mail {
	internal class SubscribeCommand : ImapMailboxCommand {
		public SubscribeCommand(Mailbox box) : base("SUBSCRIBE", box) {}

		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					// On success, the mailbox is recorded as subscribed.
					mailbox.isSubscribed = true;
					break;
			}
			return Response;
		}
	}
}
