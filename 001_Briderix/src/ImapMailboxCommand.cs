/*
 * Base for commands that name a mailbox. The name-based constructors search the session's
 * Mailboxes, or a given collection, for an exact path match. When nothing matches they create a
 * new Mailbox for the session, and an empty name leaves mailbox null. GetArgumentText renders the
 * command name followed by the encoded, quoted mailbox name, and subclasses use the protected
 * mailbox field.
 */
using Briderix.Mail;

// base class for commands that act on a mailbox
internal class ImapMailboxCommand : ImapCommand {
    protected Mailbox mailbox;
    string mBox;
    public ImapMailboxCommand(
        string name,
        string mailboxName,
        Imap imap)
        : base(name, imap) {
        // For a null or empty name, mailbox stays null and MailboxName is never assigned, so it
        // reads null.
        if (string.IsNullOrEmpty(mailboxName)) {
            mailbox = null;
        } else {
            MailboxName = mailboxName;
            if (imap.Mailboxes != null) {
                foreach (Mailbox mbox in imap.Mailboxes) {
                    // Paths are compared with case-sensitive ordinal equality, so 'inbox' does not
                    // match a listed 'INBOX' and gets a new Mailbox instead.
                    if (mbox.mailboxPath == mailboxName) {
                        mailbox = mbox;
                        break;
                    }
                }
            }
            if (mailbox == null) {
                // The new Mailbox is not added to any collection here; it only carries the path.
                mailbox = new Mailbox(Session);
                mailbox.mailboxPath = mailboxName;
            }
        }
    }

    public ImapMailboxCommand(
        string name,
        string mailboxName,
        Imap imap,
        MailboxCollection boxes)
        : base(name, imap) {
        if (mailboxName == null || mailboxName.Length == 0) {
            mailbox = null;
        } else {
            MailboxName = mailboxName;
            if (boxes != null) {
                foreach (Mailbox mbox in boxes) {
                    if (mbox.mailboxPath == mailboxName) {
                        mailbox = mbox;
                        break;
                    }
                }
            }
            if (mailbox == null) {
                mailbox = new Mailbox(Session);
                mailbox.mailboxPath = mailboxName;
            }
        }
    }

    public ImapMailboxCommand(
        string name,
        Mailbox box)
        : base(name, box.Imap) {
        if (box == null) {
            MailboxName = "";
            return;
        }
        // MailboxName copies the path once, so later changes to box.mailboxPath do not show up in
        // it.
        MailboxName = box.mailboxPath;
        mailbox = box;
    }

    // encodes the mailbox name and quotes it for transmission
    internal string FormatMailboxName(string s) {
        return QuoteString(Session.EncodeMailboxName(s));
    }
    protected override string GetArgumentText() {
        // Formats mailbox.FullName, not MailboxName, so the sent name comes from the Mailbox
        // object.
        return Name + " " + FormatMailboxName(mailbox.FullName);
    }

    public string MailboxName {
        get {
            return mBox;
        }
        set {
            mBox = value;
        }
    }

}
