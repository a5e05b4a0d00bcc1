/*
 * Defines the IMAP command objects that a session sends to the server, plus the message classes
 * that start fetch, copy and store commands. Each command builds its wire text as a tag, its
 * argument text and CRLF, and runs through InternalExecute. That method ends any pending IDLE,
 * holds the session's SyncRoot while the command is the PendingCommand, sends the text and lets
 * the session handle the reply. It then calls BuildResult, which subclasses override to turn what
 * ProcessData gathered from untagged lines into a return value. Session state such as
 * Capabilities, Delimiter, Mailboxes and CurrentMailbox is shared by the commands and updated as
 * replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Briderix.Mail;
using Briderix.Sockets;

/// <summary>
/// Base command: holds the name, a tag taken from the session when the command is built, and a
/// fresh response object that the session fills while the command runs.
/// </summary>
class ImapCommand
    {
        /// <summary>
        /// Characters that make QuoteString wrap its result in quotes before any check for
        /// non-ASCII characters.
        /// </summary>
        private static char[] SpecialCharacters = {'(', ')', '{', ' ', ']', '"', '\\', '%', '*'};
        /// <summary>
        /// Session this command runs on; used for tagging, encoding, sending and the shared locks.
        /// </summary>
        internal Briderix.Mail.Imap Session;

        /// <summary>
        /// Raw bytes that a literal-capable command sends after the server's continuation; null
        /// when there is no literal.
        /// </summary>
        protected byte[] LiteralData = null;

        private string name;
        private string tag;
        private Briderix.Mail.ImapResponse response;

        /// <summary>
        /// The tag is drawn from the session at construction, so building a command uses up a tag
        /// even if it is never executed.
        /// </summary>
        public ImapCommand(string name, Briderix.Mail.Imap imap)
        {
            Name = name;
            Session = imap;
            Tag = Session.NextTag();
            Response = new Briderix.Mail.ImapResponse();
        }

        /// <summary>
        /// Default argument text is the bare command name, e.g. "NOOP"; subclasses override it to
        /// add arguments.
        /// </summary>
        protected virtual string GetArgumentText()
        {
            return Name;
        }
        /// <summary>
        /// Always returns a quoted string or throws. For example, a"b becomes a\"b after escaping
        /// and, since it holds a quote, returns as "a\"b" in quotes; an empty or null input gives a
        /// pair of quotes.
        /// </summary>
        public string QuoteString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "\"\"";
            }

            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again.
            string escaped = s.Replace("\\", "\\\\");
            escaped = escaped.Replace("\"", "\\\"");

            // When a special character is present the string is returned quoted here, and the
            // non-ASCII check below does not run.
            if (escaped.IndexOfAny(ImapCommand.SpecialCharacters) != -1)
            {
                return ("\"" + escaped + "\"");
            }
            // Non-ASCII characters are rejected only when the session encodes as ASCII; with any
            // other encoding they pass through inside the quotes.
            foreach (char ch in escaped)
            {
                if ((ch > '\x007f') && (Session.Encoding == Encoding.ASCII))
                {
                    throw new ArgumentException("UTF8 support not enabled or not available; UNICODE character(s) specified: <" + s + ">");
                }
            }
            return ("\"" + escaped + "\"");
        }
        /// <summary>
        /// Strips one surrounding pair of quotes only when both ends are quotes, then undoes the
        /// escaping. For example, "x\"y" in quotes becomes x\"y and then x"y.
        /// </summary>
        public string UnQuoteString(string s)
        {
            if (s.StartsWith("\""))
            {
                if (s.EndsWith("\""))
                {
                    s = s.Remove(0, 1);
                    s = s.Remove(s.LastIndexOf("\""), 1);
                }
            }

            // Doubled backslashes are restored first, then escaped quotes.
            s = s.Replace(@"\\", @"\");
            s = s.Replace("\\\"", "\"");
            return s;
        }
        /// <summary>
        /// Returns the space-delimited word that follows name. For example, data "UIDNEXT 42 x"
        /// with name "UIDNEXT" gives startIndex 7, finds the next space at 10 and returns "42". It
        /// returns an empty string when name is missing or when no space follows the value.
        /// </summary>
        public static string ExtractValue(string data, string name)
        {
            int startIndex = data.IndexOf(name);
            if (startIndex == -1)
            {
                return "";
            }
            startIndex += name.Length;
            // The search starts one character past the name to skip the separating space; the
            // substring starts there too.
            int index = data.IndexOf(" ", startIndex + 1);
            if (index == -1)
            {
                return "";
            }
            return data.Substring(startIndex + 1, index - (startIndex + 1));
        }

        /// <summary>
        /// Hook run inside the session lock just before the command text is sent; subclasses use it
        /// for setup or checks that may throw.
        /// </summary>
        internal virtual void PrepareExecution()
        {
        }

        /// <summary>
        /// Called for server data while the command is pending; returns true when the data was
        /// consumed. The base command consumes nothing.
        /// </summary>
        public virtual bool ProcessData(Briderix.Mail.ImapResponse data)
        {
            return false;
        }

        /// <summary>
        /// Default result is the response object itself.
        /// </summary>
        protected virtual object BuildResult()
        {
            return Response;
        }
        /// <summary>
        /// Wire form of the command, e.g. a command tagged A1 named NOOP gives "A1 NOOP" followed
        /// by CRLF.
        /// </summary>
        public override string ToString()
        {
            return (Tag + " " + GetArgumentText() + "\r\n");
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            protected set
            {
                this.name = value;
            }
        }
        public string Tag
        {
            get
            {
                return this.tag;
            }
            protected set
            {
                this.tag = value;
            }
        }
        public Briderix.Mail.ImapResponse Response
        {
            get
            {
                return this.response;
            }
            set
            {
                this.response = value;
            }
        }
        public object Execute()
        {
            return InternalExecute();
        }
        /// <summary>
        /// The session's CommandCounter counts commands currently inside this method, including
        /// this one, and is decremented in the outer finally even on exceptions.
        /// </summary>
        public virtual object InternalExecute()
        {
            try
            {
                Session.CommandCounter++;

                // Any running IDLE is ended under the Mailboxes lock before this command takes
                // SyncRoot, so the server sees DONE before the new command.
                lock (Session.Mailboxes)
                {
                    if (Session.PendingCommand != null)
                    {
                        IdleCommand x = Session.PendingCommand as IdleCommand;
                        if (x != null)
                        {
                            Session.PendingCommand = null;
                            x.Deactivate();
                        }
                    }
                }

                lock (Session.SyncRoot)
                {
                    try
                    {
                        Session.PendingCommand = this;

                        // An IDLE started while another command is also executing is dropped and
                        // returns null without sending anything.
                        if (this is IdleCommand && Session.CommandCounter > 1)
                        {
                            return null;
                        }

                        // Preparation runs after PendingCommand is set, so an exception there
                        // still clears PendingCommand in the finally.
                        PrepareExecution();

                        string s = ToString();
                        object obj3 = null;

                        if (s != null)
                        {
                            // The text is sent, then the session processes the reply for this
                            // command before the result is built from the collected data.
                            Session.SendRaw(s);

                            Session.HandleCommandResponse(this);

                            obj3 = BuildResult();
                        }

                        return obj3;
                    }
                    finally
                    {
                        // Clearing PendingCommand here means no command stays pending after it
                        // returns or throws.
                        Session.PendingCommand = null;
                    }
                }
            }
            finally
            {
                Session.CommandCounter--;
            }
        }
    }


class CloseCommand : ImapCommand
{
    public CloseCommand(Briderix.Mail.Imap imap)
        : base("CLOSE", imap)
    {
    }

    /// <summary>
    /// The selected mailbox is reset once the reply has been handled, whatever status the server
    /// returned.
    /// </summary>
    protected override object BuildResult()
    {
        object obj2 = base.BuildResult();

        // Close() resets our currently selected mailbox on the server.
        Session.CurrentMailbox = null;

        return this.Response;
    }
}

class NoopCommand : ImapCommand
{
    public NoopCommand(Briderix.Mail.Imap imap)
        : base("NOOP", imap)
    {
    }
}

/// <summary>
/// Puts the connection into IDLE; the command stays active until Deactivate sends DONE.
/// </summary>
class IdleCommand : ImapCommand
    {
        /// <summary>
        /// Receive timeout in effect before IDLE, restored by Deactivate or when the capability
        /// check fails.
        /// </summary>
        private int savedReceiveTimeout;

        public IdleCommand(Briderix.Mail.Imap imap)
            : base("IDLE", imap)
        {
        }

        /// <summary>
        /// Ends IDLE by writing DONE straight to the connection and puts back the saved receive
        /// timeout.
        /// </summary>
        public void Deactivate()
        {
            Session.Connection.Write("DONE\r\n");
            Session.Connection.SocketOption.ReceiveTimeout = savedReceiveTimeout;
        }

        internal override void PrepareExecution()
        {
            // Save the receive timeout here and restore it later in Deactivate.

            int value = Session.Connection.SocketOption.ReceiveTimeout;
            this.savedReceiveTimeout = value;

            // The timeout is set to zero before the capability check, so every failure path must
            // restore savedReceiveTimeout.
            Session.Connection.SocketOption.ReceiveTimeout = 0;

            // A server without idle support would reject the command.
            bool foundCapability = false;
            // Matches IDLE case-insensitively against the session's capability list, which
            // CapabilityCommand stores in upper case.
            foreach (string capability in Session.Capabilities)
            {
                if (capability.Equals("IDLE", StringComparison.OrdinalIgnoreCase))
                {
                    foundCapability = true;
                }
            }

            if (!foundCapability)
            {
                Session.Connection.SocketOption.ReceiveTimeout = savedReceiveTimeout;
                throw new NotSupportedException(Briderix.Mail.strings.IdleNotSupported);
            }
        }
    }

/// <summary>
/// LOGIN sends whatever text is placed in CommandText instead of a built argument list.
/// </summary>
class LoginCommand : ImapCommand
{
    public LoginCommand(Briderix.Mail.Imap imap)
        : base("LOGIN", imap)
    {
    }

    internal string CommandText;

    protected override string GetArgumentText()
    {
        return this.CommandText;
    }

    /// <summary>
    /// Skips the base execution sequence entirely; the authenticator receives this command and its
    /// return value is the result.
    /// </summary>
    public override object InternalExecute()
    {
        return ImapAuthenticator.Authenticate(this);
    }
    
    internal override void PrepareExecution()
    {

    }
}

class LogoutCommand : ImapCommand
{
    public LogoutCommand(Briderix.Mail.Imap imap)
        : base("LOGOUT", imap)
    {
    }
    
    /// <summary>
    /// Closes the selected mailbox before logging out; any exception from the close is swallowed so
    /// the logout itself is still sent.
    /// </summary>
    internal override void PrepareExecution()
    {
        try
        {
            if (Session.CurrentMailbox != null)
            {
                CloseCommand c = new CloseCommand(Session);
                c.Execute();
            }
        }
        catch
        {
        }        
    }
}

class StartTlsCommand : ImapCommand
{
    public StartTlsCommand(Briderix.Mail.Imap imap)
        : base("STARTTLS", imap)
    {
    }
}

/// <summary>
/// Refreshes the session's capability list from the server's untagged CAPABILITY reply.
/// </summary>
class CapabilityCommand : ImapCommand
    {
        public CapabilityCommand(Briderix.Mail.Imap imap)
            : base("CAPABILITY", imap)
        {
        }

        internal override void PrepareExecution()
        {

        }

        /// <summary>
        /// The list is cleared only when a CAPABILITY line arrives, so if none arrives the old
        /// entries stay.
        /// </summary>
        public override bool ProcessData(Briderix.Mail.ImapResponse data)
        {
            if ((data.Kind == ImapResponseKind.Untagged) && (data.Operation == "CAPABILITY"))
            {
                this.Session.Capabilities.Clear();
                // Splits on spaces and NUL characters and drops empty entries; e.g. "IMAP4rev1
                // idle" is stored as IMAP4REV1 and IDLE.
                string[] strArray = data.Explanation.Split(new char[] { ' ', '\0' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string capability in strArray)
                {
                    this.Session.Capabilities.Add(capability.ToUpper(CultureInfo.InvariantCulture).Trim());
                }
                return true;
            }
            return false;
        }
    }

/// <summary>
/// Lists or subscribes-lists mailboxes, parses each untagged line into a Mailbox, and on success
/// stores them under the parent or in the session.
/// </summary>
class ListCommand : ImapCommand
    {
        /// <summary>
        /// When true and no parent is set, a successful listing replaces the session's whole
        /// mailbox list.
        /// </summary>
        protected bool PopulateMailboxes;
        protected List<Briderix.Mail.Mailbox> FoundMailboxes = new List<Briderix.Mail.Mailbox>();

        internal Briderix.Mail.Mailbox ParentMailbox;
        private string searchTerm;
        private bool subscribed;
        private string reference;
        /// <summary>
        /// Group 1 is the attribute list inside the parentheses, group 2 the delimiter (NIL, one
        /// character, or two such as an escaped backslash) with optional quotes, and group 3 the
        /// rest of the line as the mailbox name.
        /// </summary>
        private static Regex ListResponsePattern = new Regex("[(](.*)[)][ ][\"]?(\\bNIL\\b|.|..)[\"]?[ ](.*)");

        public ListCommand(Briderix.Mail.Imap imap, bool populateImap)
            : base("LIST", imap)
        {
            this.Reference = string.Empty;
            this.SearchTerm = "%";
            this.PopulateMailboxes = populateImap;
        }

        /// <summary>
        /// Listing under a parent uses the parent's path as the reference, so only its sublevels
        /// are listed; PopulateMailboxes stays false.
        /// </summary>
        public ListCommand(Briderix.Mail.Mailbox parent)
            : base("LIST", parent.Imap)
        {
            this.Reference = string.Empty;
            this.SearchTerm = "%";
            this.ParentMailbox = parent;
            if (this.ParentMailbox != null)
            {
                this.Reference = this.ParentMailbox.mailboxPath;
            }
        }

        /// <summary>
        /// With reference INBOX, delimiter '/' and term "%", the text is LIST "INBOX/" "%"; an LSUB
        /// prefix is used when Subscribed is set.
        /// </summary>
        protected override string GetArgumentText()
        {
            string str = "";
            if (Subscribed)
            {
                str = str + "LSUB ";
            }
            else
            {
                str = str + "LIST ";
            }

            string str1 = Session.EncodeMailboxName(Reference);

            // A non-empty reference gets the delimiter appended; in the backslash branch
            // QuoteString doubles the added backslash.
            if (Reference.Length > 0)
            {
                if (Session.Delimiter.Equals('\\'))
                {
                    // There is no robust way to put a backslash at the end of the reference
                    str = str + QuoteString(str1 + @"\") + " " + QuoteString(this.SearchTerm);
                }
                else
                {
                    // Append the delimiter to the reference
                    str = str + QuoteString(str1 + Session.Delimiter) + " " + QuoteString(this.SearchTerm);
                }
            }
            else
            {
                str = str + QuoteString(str1) + " " + QuoteString(this.SearchTerm);
            }
            return str;
        }

        public override bool ProcessData(Briderix.Mail.ImapResponse data)
        {
            if (data.Kind == ImapResponseKind.Untagged)
            {
                // A listing of an empty mailbox name carries the hierarchy delimiter.
                if (data.Explanation.IndexOf("\"\"") != -1)
                {
                    // The delimiter is taken as the character after the first quote; e.g.
                    // (\Noselect) "/" "" yields '/'. This check runs before the operation is
                    // checked.
                    int index = data.Explanation.IndexOf("\"");
                    Session.Delimiter = data.Explanation[index + 1];
                    return true;
                }

                Briderix.Mail.Mailbox item = null;

                // Lines other than LIST or LSUB are left for other handlers.
                if ((data.Operation != "LIST") & (data.Operation != "LSUB"))
                {
                    return false;
                }

                Match match = ListResponsePattern.Match(data.Explanation);
                if (match.Success == false)
                {
                    return false;
                }
                // For (\HasNoChildren) "/" "INBOX/Sent" the name group is the quoted path,
                // unquoted here to INBOX/Sent.
                string mailboxName = UnQuoteString(match.Groups[3].Value);

                // If the mailbox exists already - get information from cache
                item = Session.Mailboxes[mailboxName];
                // A mailbox not found in the session collection is created under the parent when
                // there is one, otherwise directly under the session.
                if (item == null)
                {
                    if (ParentMailbox != null)
                    {
                        item = new Briderix.Mail.Mailbox(ParentMailbox);
                    }
                    else
                    {
                        item = new Briderix.Mail.Mailbox(Session);
                    }
                    item.mailboxPath = mailboxName;
                }

                // Don't add our parent to the list.
                if (ParentMailbox != null && item.mailboxPath == ParentMailbox.mailboxPath)
                {
                    return true;
                }

                // Attributes are upper-cased and matched as substrings of the whole attribute
                // text.
                string str2 = match.Groups[1].Value.ToUpper(CultureInfo.InvariantCulture);

                // Is Mailbox a Marked?
                if (str2.IndexOf("UNMARKED") != -1)
                {
                    // UNMARKED is tested first because MARKED is a substring of it.
                    item.isMarked = false;
                }
                else if (str2.IndexOf("MARKED") != -1)
                {
                    item.isMarked = true;
                }

                // Is Mailbox a NoInferior?
                if (str2.IndexOf("NOINFERIORS") != -1)
                {
                    item.hasNoSublevels = true;
                }

                // Is Mailbox a NoSelect?
                if (str2.IndexOf("NOSELECT") != -1)
                {
                    item.isNotSelectable = true;
                }

                // Is Mailbox has no children?
                if (str2.IndexOf("HASNOCHILDREN") != -1)
                {
                    item.autoRefresh = false;
                }

                // Is Mailbox has children?
                if (str2.IndexOf("HASCHILDREN") != -1)
                {
                    item.autoRefresh = true;
                }

                // extract the delimiter, if present
                if (string.IsNullOrEmpty(match.Groups[2].Value) == false && match.Groups[2].Value != "NIL")
                {
                    // A delimiter reported on any line updates the session, so later commands use
                    // the latest value seen.
                    char ch = match.Groups[2].Value[0];
                    if (Session.Delimiter != ch)
                    {
                        Session.Delimiter = ch;
                    }
                }

                // Mailboxes are collected in reply order and only published by BuildResult.
                this.FoundMailboxes.Add(item);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only an OK status publishes the list and returns an array; any other status returns null
        /// and leaves existing lists unchanged.
        /// </summary>
        protected override object BuildResult()
        {
            Briderix.Mail.ImapStatus status = this.Response.Status;
            if (status == Briderix.Mail.ImapStatus.Ok)
            {
                Briderix.Mail.Mailbox parent = this.ParentMailbox;
                if (parent != null)
                {
                    parent.Mailboxes.Clear();
                    parent.Mailboxes.AddRange(this.FoundMailboxes.ToArray());
                }
                else
                {
                    bool flag = this.PopulateMailboxes;
                    if (flag)
                    {
                        Session.Mailboxes.Clear();
                        Session.Mailboxes.AddRange(this.FoundMailboxes);
                    }
                }
                return this.FoundMailboxes.ToArray();
            }
            return null;
        }

        public string SearchTerm
        {
            get
            {
                return this.searchTerm;
            }
            set
            {
                this.searchTerm = value;
            }
        }
        public bool Subscribed
        {
            get
            {
                return this.subscribed;
            }
            set
            {
                this.subscribed = value;
            }
        }
        public string Reference
        {
            get
            {
                return this.reference;
            }
            set
            {
                this.reference = value;
            }
        }
        public List<Briderix.Mail.Mailbox> Mailboxes
        {
            get
            {
                return this.FoundMailboxes;
            }
        }
    }


/// <summary>
/// Sends a command that may carry a literal and returns every response seen, ending with the tagged
/// one.
/// </summary>
class LiteralCommand : ImapCommand
{
    public LiteralCommand(string command, Briderix.Mail.Imap imap)
        : base(command, imap)
    {
    }

    public LiteralCommand(string command, byte[] buffer, Briderix.Mail.Imap imap)
        : base(command, imap)
    {
        LiteralData = buffer;
    }

    /// <summary>
    /// Every response handed to ProcessData, kept in arrival order.
    /// </summary>
    internal List<Briderix.Mail.ImapResponse> Responses = new List<Briderix.Mail.ImapResponse>();

    /// <summary>
    /// A continuation carrying the session's continuation marker triggers sending the literal
    /// bytes.
    /// </summary>
    public override bool ProcessData(Briderix.Mail.ImapResponse data)
    {
        this.Responses.Add(data);
        if (data.Kind == ImapResponseKind.Continuation && data.Tag == Briderix.Mail.Imap.ContinuationMarker)
        {
            Session.SendRawBytes(LiteralData, 0, LiteralData.Length);
            return true;
        }

        return false;
    }

    /// <summary>
    /// With 123 bytes of literal data the text becomes the name followed by " {123}", announcing
    /// the literal's length.
    /// </summary>
    protected override string GetArgumentText()
    {
        string str = "";

        str = str + Name;

        if (LiteralData != null)
        {
            str = str + " {" + LiteralData.Length + "}";
        }
        return str;
    }

    /// <summary>
    /// The final response is appended last, so the array ends with the command's completion.
    /// </summary>
    protected override object BuildResult()
    {
        this.Responses.Add(this.Response);
        return this.Responses.ToArray();
    }
}
namespace Briderix.Mail
{
    /// <summary>
    /// Common message data with defaults of an empty message, size 0, empty Uid and Id 0.
    /// </summary>
    public abstract class MessageBase
    {
        private int id;
        private long size;
        private object tag;
        private MailMessage message;
        private string uid;

        internal MessageBase()
        {
            this.Message = new MailMessage();
            this.Size = 0L;
            this.Tag = null;
            this.Uid = "";
            // Id 0 is what ImapMessage treats as an expunged message.
            this.Id = 0;
        }

        public int Id
        {
            get
            {
                return this.id;
            }
            internal set
            {
                this.id = value;
            }
        }
        public long Size
        {
            get
            {
                return this.size;
            }
            internal set
            {
                this.size = value;
            }
        }
        public object Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }
        public MailMessage Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }
        public string Uid
        {
            get
            {
                return this.uid;
            }
            internal set
            {
                this.uid = value;
            }
        }
    }
}






namespace Briderix.Mail
{
    /// <summary>
    /// Message in a mailbox whose flag properties are filled by the library; fetching, copying and
    /// flag updates each run a command immediately.
    /// </summary>
    public class ImapMessage : MessageBase
    {
        private bool answered;
        private DateTime date;
        private bool deleted;
        private bool draft;
        private bool flagged;
        private ImapMessageInfo info;
        private Mailbox mailbox;
        private bool recent;
        private bool seen;

        internal ImapMessage(Mailbox mailbox)
        {
            this.Mailbox = mailbox;
            this.Info = ImapMessageInfo.Empty;
            this.Answered = false;
            this.Flagged = false;
            this.Draft = false;
            this.Recent = false;
            this.Seen = false;
            this.Deleted = false;
        }

        public bool Answered
        {
            get
            {
                return this.answered;
            }
            internal set
            {
                this.answered = value;
            }
        }
        /// <summary>
        /// Runs a copy command at once; server errors surface from Execute.
        /// </summary>
        public void CopyTo(Mailbox destination)
        {
            ImapCopyCommand bs = new ImapCopyCommand(this, destination);
            bs.Execute();
        }
        public DateTime Date
        {
            get
            {
                return this.date;
            }
            internal set
            {
                this.date = value;
            }
        }
        public bool Deleted
        {
            get
            {
                return this.deleted;
            }
            internal set
            {
                this.deleted = value;
            }
        }
        public bool Draft
        {
            get
            {
                return this.draft;
            }
            internal set
            {
                this.draft = value;
            }
        }
        public bool Flagged
        {
            get
            {
                return this.flagged;
            }
            internal set
            {
                this.flagged = value;
            }
        }
        /// <summary>
        /// Each Get overload refuses Id 0 with a ProtocolException before creating a fetch command.
        /// </summary>
        public void Get()
        {
            if (this.Id == 0)
            {
                throw new ProtocolException(strings.MessageExpunged);
            }
            FetchCommand bu = new FetchCommand(this);
            bu.Execute();
        }
        public void Get(ImapMessageInfo sections)
        {
            if (this.Id == 0)
            {
                throw new ProtocolException(strings.MessageExpunged);
            }
            FetchCommand bu = new FetchCommand(this, sections);
            bu.Execute();
        }
        public void Get(Stream destination, ImapMessageInfo sections)
        {
            if (this.Id == 0)
            {
                throw new ProtocolException(strings.MessageExpunged);
            }
            FetchCommand bu = new FetchCommand(this, sections);
            // Fetched data is directed to the caller's stream instead of only the message.
            bu.TargetStream = destination;
            bu.Execute();
        }
        /// <summary>
        /// Fetches the part's content, then returns the part's encoding stream over it; peek is
        /// passed through to the fetch command.
        /// </summary>
        public Stream GetPart(Part part, bool peek)
        {
            if (this.Id == 0)
            {
                throw new ProtocolException(strings.MessageExpunged);
            }
            new FetchCommand(this, part, peek).Execute();
            return part.GetEncodingStream();
        }
        public ImapMessageInfo Info
        {
            get
            {
                return this.info;
            }
            internal set
            {
                this.info = value;
            }
        }
        public Mailbox Mailbox
        {
            get
            {
                return this.mailbox;
            }
            internal set
            {
                this.mailbox = value;
            }
        }
        public bool Recent
        {
            get
            {
                return this.recent;
            }
            internal set
            {
                this.recent = value;
            }
        }

        public bool Seen
        {
            get
            {
                return this.seen;
            }
            internal set
            {
                this.seen = value;
            }
        }
        /// <summary>
        /// Sets or clears the given flags; returns null when the command's result is not an
        /// ImapResponse.
        /// </summary>
        public ImapResponse Update(bool set, ImapFlags flags)
        {
            StoreCommand bw = new StoreCommand(this, set, flags);
            return (bw.Execute() as ImapResponse);
        }
    }
}
