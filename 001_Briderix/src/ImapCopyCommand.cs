/*
 * Builds an IMAP COPY command that copies messages from a source mailbox into a target mailbox.
 * The constructors take one message, the two ends of a range, or an array of messages. The base
 * class selects the source mailbox, PrepareExecution then refuses an empty one, and
 * GetArgumentText writes the message set followed by the encoded target name.
 */
using Briderix.Mail;

internal class ImapCopyCommand : ImapSelectedMailboxCommand {
    ImapMessage[] msgs;
    Mailbox target;
    /// <summary>
    /// Set only by the start/end constructor; msgs then holds just the two ends, and the text uses
    /// 'first:last' instead of a comma list.
    /// </summary>
    bool useRange;
    public ImapCopyCommand(
        Mailbox source,
        Mailbox target)
        : base("COPY", source) {
        this.target = target;
    }

    public ImapCopyCommand(
        ImapMessage msg,
        Mailbox target)
        : base("COPY", msg.Mailbox) {
        this.target = target;
        msgs = new ImapMessage[] { msg };
    }

    public ImapCopyCommand(
        ImapMessage start,
        ImapMessage end,
        Mailbox target)
        : base("COPY", start.Mailbox) {
        this.target = target;
        msgs = new ImapMessage[] {
            start,
            end
        };
        useRange = true;
    }

    public ImapCopyCommand(
        ImapMessage[] msglist,
        Mailbox source,
        Mailbox target)
        : base("COPY", source) {
        msgs = msglist;
        this.target = target;
    }

    internal override void PrepareExecution() {
        do {
            base.PrepareExecution();
        } while (false);
        // Runs after the base has selected the source; a Count of 0 throws
        // InvalidOperationException.
        if (mailbox.Count > 0) {
        } else {
            throw new System.InvalidOperationException(Briderix.Mail.strings.MailboxEmpty);
        }
    }

    protected override string GetArgumentText() {
        string retval = "";
        do {
            // The UID form is used only when every message has a UID. Messages 4 and 9 with UIDs
            // 101 and 108, given as a range, produce 'UID COPY 101:108'; without UIDs they produce
            // 'COPY 4:9'. The quoted target name follows after a space.
            if (AllHaveUids(msgs)) {
                retval += "UID ";
            }
            retval += "COPY ";
            if (useRange) {
                if (AllHaveUids(msgs)) {
                    retval += msgs[0].Uid;
                    retval += ":";
                    retval += msgs[msgs.Length - 1].Uid;
                } else {
                    retval += msgs[0].Id;
                    retval += ":";
                    retval += msgs[msgs.Length - 1].Id;
                }
            } else {
                retval += BuildMessageSet(msgs);
            }
            retval = retval +
                " " +
                FormatMailboxName(target.FullName);
        } while (false);
        return retval;
    }
}
