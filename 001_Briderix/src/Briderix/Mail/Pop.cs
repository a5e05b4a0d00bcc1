/*
 * Drives a POP3 session over the TcpBase held by the base class. Connect opens the socket and
 * reads the greeting and the CAPA list. Authenticate can upgrade the link with STLS, then logs in
 * through PopAuthenticator and fills Messages from STAT, LIST and UIDL. Close sends the pending
 * DELE commands and QUIT. Each PopMessage keeps a reference back to this object and calls
 * RetrieveMessage, which streams RETR or TOP data into a caller's stream and raises Progress.
 * Connect, Authenticate, Close, Dispose and RetrieveMessage each take the SyncRoot lock, so only
 * one of them uses the shared connection at a time, and Messages is filled only by Authenticate,
 * after Connect.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Briderix.Sockets;

namespace Briderix.Mail
{
    [System.ComponentModel.ToolboxItem(true)]
    [System.ComponentModel.LicenseProvider(typeof(LicenseProvider))]
    public class Pop : MailBase
    {
        /// <summary>
        /// Backing delegate for Progress, changed only through the compare-and-swap loops in the
        /// event accessors.
        /// </summary>
        private EventHandler<PopProgressEventArgs> progress;
        /// <summary>
        /// Set at the end of the first Dispose so that later calls return at once.
        /// </summary>
        private bool disposed;
        private PopMessageCollection messages;

        public Pop()
        {
            Messages = new PopMessageCollection();
            Session = new MailSession();
        }

        [Description ("TCP connection used for server communications.")]
        [DesignerSerializationVisibility (DesignerSerializationVisibility.Content)]
        public TcpBase Connection
        {
            get
            {
                return transport;
            }
        }

        /// <summary>
        /// Gives 995 for implicit encryption and 110 otherwise, the standard POP3S and POP3 ports;
        /// Connect uses it only when the configured port is 0.
        /// </summary>
        public static int GetDefaultPort(MailSession session)
        {
            if (session.Security.Encrypt == Encrypt.Implicit)
            {
                return 995;
            }
            else
            {
                return 110;
            }
        }

        protected virtual void OnProgress(PopProgressEventArgs e)
        {
            Raise(progress, e, false);
        }

        [Description ("Raised repeatedly while a message is being retrieved.")]
        [Category ("Progress")]
        public event EventHandler<PopProgressEventArgs> Progress
        {
            add
            {
                // Subscribes without a lock: the handler is combined with the current delegate and
                // stored only if no other thread changed it in between, otherwise the loop retries
                // with the value CompareExchange returned.
                EventHandler<PopProgressEventArgs> handler = progress;
                EventHandler<PopProgressEventArgs> comparand;
                do
                {
                    comparand = handler;
                    EventHandler<PopProgressEventArgs> value2 = (EventHandler<PopProgressEventArgs>)Delegate.Combine (comparand, value);
                    handler = Interlocked.CompareExchange<EventHandler<PopProgressEventArgs>> (ref progress, value2, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                // Same retry loop built on Delegate.Remove; removing a handler that was never
                // added leaves the list as it was.
                EventHandler<PopProgressEventArgs> handler = progress;
                EventHandler<PopProgressEventArgs> comparand;
                do
                {
                    comparand = handler;
                    EventHandler<PopProgressEventArgs> value2 = (EventHandler<PopProgressEventArgs>)Delegate.Remove (comparand, value);
                    handler = Interlocked.CompareExchange<EventHandler<PopProgressEventArgs>> (ref progress, value2, comparand);
                }
                while (handler != comparand);
            }
        }

        [Browsable (false)]
        public PopMessageCollection Messages
        {
            get
            {
                return messages;
            }
            private set
            {
                messages = value;
            }
        }

        [Category ("Behavior")]
        [DesignerSerializationVisibility (DesignerSerializationVisibility.Content)]
        [Description ("Specifies connection, authentication and behavior configuration.")]
        public MailSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
            }
        }

        /// <summary>
        /// When disposing, each message's content is disposed, and a failure on one message does
        /// not stop the rest. The list is then emptied and dropped, and the attachment directory is
        /// deleted, with any error such as a missing or non-empty directory ignored.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (SyncRoot)
            {
                if (disposed)
                {
                    return;
                }
                if (disposing)
                {
                    foreach (PopMessage message in Messages)
                    {
                        try
                        {
                            message.Message.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    Messages.Clear();
                    Messages = null;
                    try
                    {
                        Directory.Delete (Attachment.Directory);
                    }
                    catch
                    {
                    }
                }
                base.Dispose (disposing);
                // The flag is set only after base.Dispose returns, so an exception there leaves
                // disposal open to another attempt.
                disposed = true;
            }
        }

        /// <summary>
        /// Deletion is sent only here: each message flagged Deleted gets a DELE just before QUIT,
        /// which is when a POP3 server applies deletions. If one DELE is refused, the remaining
        /// commands are skipped and the error is swallowed, but the finally block still clears
        /// capabilities and closes the socket.
        /// </summary>
        public void Close()
        {
            if (Connection.State != ConnectionState.Closed)
            {
                lock (SyncRoot)
                {
                    try
                    {
                        try
                        {
                            foreach (PopMessage message in Messages)
                            {
                                if (message.Deleted)
                                {
                                    this.SendCommand ("DELE " + message.Id);
                                }
                            }
                            this.SendCommand ("QUIT");
                            // Drains whatever the server sends after QUIT until it closes its
                            // side.
                            Connection.ReadToEnd();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    finally
                    {
                        base.Capabilities.Clear();
                        Connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A bodyLines of -1 fetches the whole message with RETR, any other value sends TOP with
        /// that line count, so message 3 with 10 lines sends TOP 3 10. Info records which was done,
        /// and Progress fires once at the start, after each block and once more with done set.
        /// </summary>
        internal void RetrieveMessage(PopMessage msg, Stream buffer, int bodyLines)
        {
            lock (SyncRoot)
            {
                try
                {
                    msg.BodyLines = bodyLines;
                    if (bodyLines == -1)
                    {
                        msg.Info = PopMessageInfo.Message;
                    }
                    else
                    {
                        msg.Info = PopMessageInfo.BodyLines;
                    }
                    string str = (bodyLines == -1) ? string.Format("RETR {0}\r\n", msg.Id) : string.Format("TOP {0} {1}\r\n", msg.Id, bodyLines);
                    Connection.Write (str);
                    // Consumes the status line before the data; a reply other than "+OK" is raised as an error.
                    string status = Connection.ReadToDelimiter (ProtocolConstants.CommandDelimiter).ToString().Trim();
                    if (!status.StartsWith ("+OK"))
                    {
                        throw new ProtocolException (string.Format (strings.RequestResponseException, str.Trim(), status));
                    }
                    this.OnProgress (new PopProgressEventArgs (msg, 0L, msg.Size, false));
                    // The two sequences are CR LF with two dots and CR LF with one dot, the
                    // doubled and single line-start dots of POP3 byte-stuffing, given to the
                    // stream that wraps the caller's buffer.
                    Stream output = new DelimitedReadStream (new byte[] { 13, 10, 0x2e, 0x2e }, new byte[] { 13, 10, 0x2e }, buffer, 0);
                    // The writer is given CR LF . CR LF, the POP3 end-of-data line; once it
                    // reports CanWrite false, the loop below stops reading.
                    BoundaryWriter stream2 = new BoundaryWriter (output, new byte[] { 13, 10, 0x2e, 13, 10 });
                    byte[] buffer2 = new byte[this.Session.BlockSize];
                    Data data = Connection.Read (buffer2);
                    Exception writeError = null;
                    while ((data != null) && stream2.CanWrite)
                    {
                        try
                        {
                            stream2.WriteToLimit (data.Buffer, 0, data.Count);
                            // The total is the larger of bytes written and the LIST size, so
                            // current never exceeds total; when Size is 0, 4096 bytes written
                            // reports 4096 of 4096.
                            this.OnProgress (new PopProgressEventArgs (msg, buffer.Length, Math.Max (buffer.Length, msg.Size), false));
                        }
                        catch (Exception ex)
                        {
                            // After a write failure the error is kept and output goes to a
                            // throwaway MemoryStream, so the rest of the reply is still read off
                            // the connection up to the end marker before the error is thrown, and
                            // the next command does not read leftover message data.
                            writeError = ex;
                            stream2.Output = new MemoryStream();
                        }
                        if (stream2.CanWrite)
                        {
                            data = Connection.Read (buffer2);
                        }
                    }
                    if (writeError != null)
                    {
                        throw writeError;
                    }
                    // A null read means the connection ended before the end marker arrived.
                    if (data == null)
                    {
                        throw new ProtocolException (strings.ServerClosed);
                    }
                    // A final CR LF goes straight to the output, past the boundary writer, before
                    // the flush.
                    stream2.Output.Write (new byte[] { 13, 10 }, 0, 2);
                    stream2.Flush();
                    this.OnProgress (new PopProgressEventArgs (msg, buffer.Length, Math.Max (buffer.Length, msg.Size), true));
                }
                catch (DataException exception)
                {
                    // The DataException is unwrapped so callers get the underlying error when
                    // there is one.
                    throw (exception.InnerException == null) ? exception : exception.InnerException;
                }
            }
        }

        /// <summary>
        /// The configured port is saved first and restored in the finally block, so a session left
        /// at port 0 picks its default again from the current Encrypt setting on every connect.
        /// </summary>
        public void Connect()
        {
            lock (SyncRoot)
            {
                int port = Session.RemoteEndPoint.Port;
                try
                {
                    try
                    {
                        Connection.SynchronizingObject = SynchronizingObject;
                        if (Session.RemoteEndPoint.Port == 0)
                        {
                            Session.RemoteEndPoint.Port = GetDefaultPort (Session);
                        }
                        Connection.Connect (Session);
                        // With implicit encryption Authenticate2 runs before the greeting is read;
                        // with explicit encryption it runs later, after STLS in Authenticate.
                        if (Session.Security.Encrypt == Encrypt.Implicit)
                        {
                            Authenticate2();
                        }
                        Data data = Connection.ReadToDelimiter (ProtocolConstants.CommandDelimiter);
                        if (data == null)
                        {
                            throw new ProtocolException (strings.ServerClosed);
                        }
                        // The trimmed greeting is kept and later passed to PopAuthenticator in
                        // Authenticate.
                        ServerGreeting = data.ToString().Trim();
                        base.Capabilities.Clear();
                        // CAPA is not validated, so a server that answers -ERR leaves Capabilities
                        // empty instead of making Connect fail.
                        string[] strArray = this.SendCommands ("CAPA", false);
                        foreach (string text in strArray)
                        {
                            base.Capabilities.Add (text.ToUpper (CultureInfo.InvariantCulture).Trim());
                        }
                        return;
                    }
                    catch (DataException exception)
                    {
                        throw (exception.InnerException == null) ? exception : exception.InnerException;
                    }
                }
                finally
                {
                    Session.RemoteEndPoint.Port = port;
                }
            }
        }

        /// <summary>
        /// With explicit encryption, a failure in STLS or Authenticate2 closes the connection
        /// before rethrowing. getSizes and getUids each add one round trip, LIST and UIDL
        /// respectively, during Stat.
        /// </summary>
        public void Authenticate(bool getSizes, bool getUids)
        {
            lock (SyncRoot)
            {
                if (Session.Security.Encrypt == Encrypt.Explicit)
                {
                    try
                    {
                        this.SendCommand("STLS");
                        Authenticate2();
                        // Capabilities are read again because a server may advertise a different
                        // list once the channel is secured.
                        this.SerializeCapa();
                    }
                    catch (Exception)
                    {
                        this.Close();
                        throw;
                    }
                }
                PopAuthenticator.Authenticate (this, ServerGreeting);
                this.SerializeCapa();
                this.Stat(getSizes, getUids);
            }
        }

        /// <summary>
        /// Capabilities are replaced only when CAPA returned at least one line, so a refused CAPA
        /// keeps the previous list.
        /// </summary>
        private void SerializeCapa()
        {
            string[] capabilities = this.SendCommands("CAPA", false);
            if (capabilities.Length > 0)
            {
                Capabilities.Clear();
                foreach (string capability in capabilities)
                {
                    Capabilities.Add(capability.ToUpper(CultureInfo.InvariantCulture).Trim());
                }
            }
        }

        /// <summary>
        /// After a +OK status line, each trimmed line is collected until a line holding a single
        /// dot. The while runs at most once because its body returns. Any other status gives an
        /// empty array when validate is false and a ProtocolException when it is true.
        /// </summary>
        private string[] SendCommands(string command, bool validate)
        {
            try
            {
                List<string> list = new List<string>();
                byte[] buffer = Connection.Encoding.GetBytes(command + "\r\n");
                Data data = Connection.Write(buffer);
                string str = Connection.ReadToDelimiter(ProtocolConstants.CommandDelimiter).ToString().Trim();
                string item = str;
                while (item.StartsWith ("+OK"))
                {
                    item = Connection.ReadToDelimiter (ProtocolConstants.CommandDelimiter).ToString().Trim();
                    while (item != ".")
                    {
                        list.Add (item);
                        item = Connection.ReadToDelimiter (ProtocolConstants.CommandDelimiter).ToString().Trim();
                    }
                    return list.ToArray();
                }
                if (!validate)
                {
                    return list.ToArray();
                }
                throw new ProtocolException (string.Format (strings.RequestResponseException, command, item));
            }
            catch (DataException exception)
            {
                throw (exception.InnerException == null) ? exception : exception.InnerException;
            }
        }

        /// <summary>
        /// Returns the trimmed status line. A reply not starting with '+' throws in every case;
        /// with validate it must also start with '+OK', so validate false additionally accepts
        /// replies such as a bare '+'.
        /// </summary>
        internal string SendRequest (string command, bool validate)
        {
            try
            {
                byte[] buffer = Connection.Encoding.GetBytes(command + "\r\n");
                Data data = Connection.Write(buffer);
                string str = Connection.ReadToDelimiter(ProtocolConstants.CommandDelimiter).ToString().Trim();
                if (!str.StartsWith ("+") || (validate && !str.StartsWith ("+OK")))
                {
                    throw new ProtocolException (string.Format (strings.RequestResponseException, command, str));
                }
                return str;
            }
            catch (DataException exception)
            {
                throw (exception.InnerException == null) ? exception : exception.InnerException;
            }
        }

        internal string SendCommand(string command)
        {
            return this.SendRequest(command, true);
        }

        /// <summary>
        /// Index 1 of the split STAT reply is the message count and index 2 the mailbox size, so
        /// for fields +OK, 3 and 1200 the list is rebuilt with ids 1 to 3 and totalSize 1200;
        /// earlier entries are discarded.
        /// </summary>
        private void Stat(bool getSizes, bool getUids)
        {
            string text = this.SendCommand("STAT");
            string[] strArray = text.Split (ProtocolConstants.FieldDelimiter);
            PopMessageCollection memos = Messages;
            long num = long.Parse (strArray[2], NumberStyles.Integer);
            memos.totalSize = num;
            long num2 = long.Parse (strArray[1], NumberStyles.Integer);
            Messages.Clear();
            for (int i = 1; i <= num2; i++)
            {
                Messages.Add (new PopMessage (this, i));
            }
            if (getSizes)
            {
                // Each LIST line is a 1-based number and a size, so "2 512" sets Messages[1].Size
                // to 512; numbers above the STAT count are skipped.
                foreach (string text2 in this.SendCommands ("LIST", true))
                {
                    strArray = text2.Split (ProtocolConstants.FieldDelimiter);
                    int index = int.Parse (strArray[0], NumberStyles.Integer) - 1;
                    if (index < Messages.Count)
                    {
                        Messages[index].Size = long.Parse (strArray[1]);
                    }
                }
            }
            if (getUids)
            {
                // UIDL lines map to messages the same way and store the unique id string.
                foreach (string text3 in this.SendCommands ("UIDL", true))
                {
                    strArray = text3.Split (ProtocolConstants.FieldDelimiter);
                    int num5 = int.Parse (strArray[0], NumberStyles.Integer) - 1;
                    if (num5 < Messages.Count)
                    {
                        Messages[num5].Uid = strArray[1];
                    }
                }
            }
        }
    }
}
