namespace Briderix.Mail {
	internal class SubscribeCommand : ImapMailboxCommand {
		public SubscribeCommand(Mailbox box) : base("SUBSCRIBE", box) {}

		protected override object BuildResult() {
			switch(Response.Status) {
				case ImapStatus.Ok:
					// On success, hasNoChildren is set true here.
					mailbox.hasNoChildren = true;
					break;
			}
			return Response;
		}
	}
}
