/*
 * Runs an IMAP EXPUNGE on a mailbox and returns the untagged EXPUNGE responses it receives. With
 * bClearAll set, PrepareExecution first selects the mailbox. It then runs a StoreCommand with
 * ImapFlags.Deleted over every message, so the expunge empties the mailbox.
 */
using System.Collections.Generic;
using Briderix.Mail;

internal class ImapExpungeCommand : ImapSelectedMailboxCommand {
    bool isClear;
    List<ImapResponse> resps = new List<ImapResponse>();
    public ImapExpungeCommand(
        Mailbox box,
        bool bClearAll)
        : base("EXPUNGE", box) {
        isClear = bClearAll;
    }

    internal override void PrepareExecution() {
        do {
            base.PrepareExecution();
        } while (false);
        if (isClear) {
            StoreCommand cmd = new StoreCommand(
                mailbox.ToArray(),
                mailbox,
                true,
                ImapFlags.Deleted);
            cmd.Execute();
        }
    }

    /// <summary>
    /// Claims only untagged EXPUNGE lines by returning true; every other response returns false.
    /// </summary>
    public override bool ProcessData(ImapResponse data) {
        do {
            if (data.Kind != ImapResponseKind.Untagged) {
                break;
            }

            if (data.Operation == "EXPUNGE") {
                resps.Add(data);
                return true;
            }
        } while (false);
        return false;
    }
    /// <summary>
    /// Holds one entry per untagged EXPUNGE received, in arrival order; the array is empty when
    /// nothing arrived.
    /// </summary>
    protected override object BuildResult() {
        return resps.ToArray();
    }
}
