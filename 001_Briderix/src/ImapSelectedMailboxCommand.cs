/*
 * Base for commands that work on the currently selected mailbox. Before execution it makes sure
 * the session has this mailbox selected with the wanted access, and it runs a SelectCommand only
 * when that is not already the case. It also provides helpers that turn message arrays into a
 * comma-separated UID or sequence-number set. By default the command text is just its name.
 */
using Briderix.Mail;

// this class takes care of selects and the like
internal abstract class ImapSelectedMailboxCommand : ImapMailboxCommand {
    /// <summary>
    /// Requested access: true asks for a writable selection, and the two-argument constructor keeps
    /// true.
    /// </summary>
    internal bool writeAccess = true;
    public ImapSelectedMailboxCommand(
        string name,
        Mailbox box,
        bool write)
        : base(name, box) {
        writeAccess = write;
    }

    public ImapSelectedMailboxCommand(
        string name,
        Mailbox box)
        : base(name, box) { }

    /// <summary>
    /// Returns just the name, e.g. 'EXPUNGE', because the target is the selected mailbox;
    /// ImapCopyCommand overrides this to add its arguments.
    /// </summary>
    protected override string GetArgumentText() {
        return Name;
    }

    internal override void PrepareExecution() {
        base.PrepareExecution();
        do {
            Mailbox sel = Session.SelectedMailbox;
            if (sel != null) {
                // The current selection is reused only when it Equals this mailbox and its
                // ReadOnly flag is the opposite of writeAccess, e.g. ReadOnly false with
                // writeAccess true. Any other case, including no selection, executes a
                // SelectCommand first.
                if (Session.SelectedMailbox.Equals(mailbox)) {
                    if (Session.SelectedMailbox.ReadOnly != writeAccess) {
                        break;// no need to select again
                    }
                }
            }
            SelectCommand cmd = new SelectCommand(mailbox, writeAccess);
            cmd.Execute();
        } while (false);
    }

    // builds a comma separated list of message uids or ids
    protected string BuildMessageSet(ImapMessage[] msgs) {
        // UIDs 7, 9 and 12 give '7,9,12'. If any message lacks a UID, sequence Ids are used for
        // all of them. An empty array gives ''.
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        bool useUid = AllHaveUids(msgs);
        bool separate = false;
        foreach (ImapMessage msg in msgs) {
            if (separate) {
                sb.Append(",");
            } else {
                separate = true;
            }
            if (useUid) {
                sb.Append(msg.Uid);
            } else {
                sb.Append(msg.Id);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns false for an empty array, so callers fall back to sequence Ids; Uid is a string, and
    /// an empty one counts as missing.
    /// </summary>
    protected bool AllHaveUids(ImapMessage[] msgs) {
        if (msgs.Length == 0) {
            return false;
        }
        foreach (ImapMessage msg in msgs) {
            if (msg.Uid.Length == 0) {
                return false;
            }
        }
        return true;
    }

}
