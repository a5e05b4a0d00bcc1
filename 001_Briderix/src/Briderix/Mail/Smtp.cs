/*
 * Implements an SMTP client component that sends mail messages or pre-encoded streams, either
 * through one configured server or directly to each recipient domain's mail exchanger. The public
 * Send overloads parse the sender and recipient addresses. innerSendStream then takes SyncRoot,
 * makes sure a connection is open and authenticated, and picks goPipeline or goStream from the
 * PIPELINING capability and AutoPipeline. Both paths build MAIL FROM and RCPT TO commands with
 * optional BODY, SIZE and DSN parameters, then hand the content to innerSend, which uses BDAT
 * chunks when CHUNKING is offered and DATA otherwise. Capabilities from the latest EHLO drive
 * these choices, so Connect and then Authenticate must precede any transaction, and Close clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using Briderix.Sockets;
using IPEndPoint = Briderix.Sockets.IPEndPoint;
using Dns = System.Net.Dns;

namespace Briderix.Mail
{
    [ToolboxItem(true)]
    [System.ComponentModel.LicenseProvider(typeof(System.ComponentModel.LicenseProvider))]
    public class Smtp : MailBase
    {
        /// <summary>
        /// Invocation list behind the Progress event; it is changed only through the
        /// compare-and-exchange loops in the event accessors.
        /// </summary>
        private EventHandler<SmtpProgressEventArgs> progress;
        private System.ComponentModel.Container components;
        /// <summary>
        /// Set once by Dispose so that later calls return without repeating the base disposal.
        /// </summary>
        private bool disposed;
        private DeliveryStatusNotification dsn;
        private int serverTimeout;
        private bool sendDirectToMx;

        /// <summary>
        /// Hands the event to the base Raise helper along with e.Final, which this class sets to
        /// true only on the report made after the whole message has been written.
        /// </summary>
        protected virtual void OnProgress(SmtpProgressEventArgs e)
        {
            Raise(progress, e, e.Final);
        }

        /// <summary>
        /// Occurs repeatedly as a message is being sent.
        /// </summary>
        [Category("Progress"), Description("Raised repeatedly while a message is being sent.")]
        public event EventHandler<SmtpProgressEventArgs> Progress
        {
            // Lock-free subscription: it reads the current delegate, builds the combined one and
            // stores it only if the field still holds the value read. If another thread changed
            // the field in between, the loop retries with the new value, so no handler is lost.
            add
            {
                EventHandler<SmtpProgressEventArgs> previous;
                do
                {
                    previous = progress;
                } while (previous != Interlocked.CompareExchange<EventHandler<SmtpProgressEventArgs>>(ref progress, previous + value, previous));
            }
            // Same retry loop as add, storing the delegate with this handler removed.
            remove
            {
                EventHandler<SmtpProgressEventArgs> previous;
                do
                {
                    previous = progress;
                } while (previous != Interlocked.CompareExchange<EventHandler<SmtpProgressEventArgs>>(ref progress, previous - value, previous));
            }
        }

        public Smtp()
        {
            DnsServerTimeout = 3000;
            DeliveryStatusNotification = new DeliveryStatusNotification();
            SendDirectToMx = false;
            // Must precede the AutoPipeline and AutoSize assignments below, because their setters
            // write into Session.
            Session = new SmtpSession();
            AutoPipeline = true;
            AutoSize = true;

            // Looking up the empty host name resolves the local machine. Any failure is ignored,
            // and the machine name is used instead.
            try
            {
                HelloName = Dns.GetHostEntry("").HostName;
            }
            catch
            {
                // We don't really care of name resolution fails here      
            }

            if (String.IsNullOrEmpty(HelloName))
            {
                HelloName = System.Environment.MachineName.Trim();
            }
        }

        /// <summary>
        /// The TCP Connection object.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("TCP connection used for server communications.")]
        public TcpBase Connection
        {
            // Returns the transport held by the base class; every command and message byte in this
            // class is written and read through it.
            get { return transport; }
        }

        /// <summary>
        /// Gets the default port used for the connection in mail messages.
        /// </summary>
        public static int GetDefaultPort(SmtpSession session)
        {
            // Implicit TLS gives 465 whatever UseSubmissionPort says; otherwise the result is 587
            // for submission or 25. Connect uses this only when the session port is 0.
            switch (session.Security.Encrypt)
            {
                case Encrypt.Implicit:
                    return 465;

                default:
                    if (session.UseSubmissionPort)
                    {
                        return 587;
                    }
                    else
                    {
                        return 25;
                    }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether commands should be pipelined when supported by the server.
        /// Defaults to true.
        /// </summary>
        [Category("Behavior"), DefaultValue(true), Description("Used command pipelining if the server supports it.")]
        public bool AutoPipeline
        {
            // Stored on Session, so assigning a new Session replaces this setting along with it.
            get { return Session.AutoPipeline; }
            set { Session.AutoPipeline = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the message length should be announced before sending the message, when available.
        /// Defaults to true.
        /// </summary>
        [Category("Behavior"), DefaultValue(true), Description("Announces the message size before sending.")]
        public bool AutoSize
        {
            get { return Session.AutoSize; }
            set { Session.AutoSize = value; }
        }

        /// <summary>
        /// Gets or sets the Delivery Status Notification options sent with the MAIL FROM and RCPT TO commands.
        /// </summary>
        [Category("Behavior"), Description("Delivery Status Notification settings")]
        public DeliveryStatusNotification DeliveryStatusNotification
        {
            get { return dsn; }
            set { dsn = value; }
        }

        /// <summary>
        /// Gets or sets the length of time in milliseconds to wait for a response from the DNS server.
        /// </summary>
        [Category("Behavior"), DefaultValue(3000), Description("Domain Name Server Timeout")]
        public int DnsServerTimeout
        {
            // Applied as the receive timeout of the DNS socket in findMxRecord; the SMTP
            // connection does not use it.
            get { return serverTimeout; }
            set { serverTimeout = value; }
        }

        /// <summary>
        /// Gets or sets the hostname to use in the EHLO/HELO command.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string HelloName { get; set; }

        /// <summary>
        /// Builds a MailMessage from the four strings and sends it through the header-driven
        /// overload.
        /// </summary>
        public SmtpResult Send(string toAddress, string fromAddress, string subject, string text)
        {
            MailMessage message = new MailMessage
            {
                To = toAddress,
                From = fromAddress,
                Subject = subject,
                Text = text
            };

            return Send(message);
        }

        public SmtpResult Send(MailMessage message)
        {
            return Send(message, null, null);
        }

        /// <summary>
        /// When fromAddress is empty, the sender is parsed from the raw body of the From header.
        /// When recipientAddresses is empty, the recipients are gathered from To, Cc and Bcc. An
        /// explicit argument replaces the headers entirely, and with neither argument nor From
        /// header, from stays null.
        /// </summary>
        public SmtpResult Send(MailMessage message, string fromAddress, string recipientAddresses)
        {
            System.Net.Mail.MailAddress from = null;

            try
            {
                if (String.IsNullOrEmpty(fromAddress))
                {
                    if (message.Headers.ContainsKey("From"))
                    {
                        string s = message.Headers["From"].RawBody;
                        from = new System.Net.Mail.MailAddress(s);
                    }
                }
                else
                {
                    from = new System.Net.Mail.MailAddress(fromAddress);
                }
            }
            catch (FormatException)
            {
                // Reports the parse failure against the From field.
                throw new FormatException(String.Format(strings.CouldntParseAddress, "From"));
            }

            // MailAddressCollection.Add parses a comma-separated list, so one header or argument
            // may add several addresses.
            System.Net.Mail.MailAddressCollection recipients = new System.Net.Mail.MailAddressCollection();
            if (string.IsNullOrEmpty(recipientAddresses))
            {
                // type follows the header being parsed so the catch below can name the one that
                // failed, for example Cc when its raw body holds a malformed address.
                string type = "To";
                try
                {
                    if (message.Headers.ContainsKey(type))
                    {
                        string s = message.Headers[type].RawBody;
                        if (!string.IsNullOrEmpty(s))
                        {
                            recipients.Add(s);
                        }
                    }

                    type = "Cc";
                    if (message.Headers.ContainsKey(type))
                    {
                        string s = message.Headers[type].RawBody;
                        if (!string.IsNullOrEmpty(s))
                        {
                            recipients.Add(s);
                        }
                    }

                    // Bcc addresses get RCPT TO commands just like To and Cc ones.
                    type = "Bcc";
                    if (message.Headers.ContainsKey(type))
                    {
                        string s = message.Headers[type].RawBody;
                        if (!string.IsNullOrEmpty(s))
                        {
                            recipients.Add(s);
                        }
                    }
                }
                catch (FormatException)
                {
                    throw new FormatException(String.Format(strings.CouldntParseAddress, type));
                }
            }
            else
            {
                try
                {
                    recipients.Add(recipientAddresses);
                }
                catch (FormatException)
                {
                    throw new FormatException(strings.InvalidRecipientParameter);
                }
            }

            // The message is encoded into a fresh stream here, and its BitEncoding selects the
            // BODY parameter of MAIL FROM.
            return innerSendStream(message, message.GetEncodingStream(), from, recipients, message.BitEncoding);
        }

        public SmtpResult Send(Stream encodedMessage, string fromAddress, string recipientAddresses)
        {
            // Treats the stream as seven-bit, so MAIL FROM carries no BODY parameter.
            return Send(encodedMessage, fromAddress, recipientAddresses, TransferEncoding.SevenBit);
        }

        /// <summary>
        /// For content that is already encoded, the stream is sent as it is, so bitEncoding must
        /// describe it. Address parse errors in this overload propagate as the plain
        /// FormatException.
        /// </summary>
        public SmtpResult Send(Stream encodedMessage, string fromAddress, string recipientAddresses, TransferEncoding bitEncoding)
        {
            switch (bitEncoding)
            {
                case TransferEncoding.SevenBit:
                case TransferEncoding.EightBit:
                case TransferEncoding.Binary:
                    break;

                default:
                    throw new ArgumentException("Value must be TranferEncoding.SevenBit, TransferEncoding.EightBit or TransferEncoding.Binary", "bitEncoding");
            }

            System.Net.Mail.MailAddress from = new System.Net.Mail.MailAddress(fromAddress);
            System.Net.Mail.MailAddressCollection recipients = new System.Net.Mail.MailAddressCollection();
            recipients.Add(recipientAddresses);

            // message is null here, so a direct-to-MX send spanning several domains rewinds this
            // stream through Position, which needs a seekable stream.
            return innerSendStream(null, encodedMessage, from, recipients, bitEncoding);
        }

        /// <summary>
        /// Gets or sets a value indicating whether mail should be sent directly to each recipient's mail exchange (MX) server.
        /// </summary>
        [Category("Behavior"), Description("When true, Send methods deliver mail directly to each recipient's mail exchange (MX) server."), DefaultValue(false)]
        public bool SendDirectToMx
        {
            get { return sendDirectToMx; }
            set { sendDirectToMx = value; }
        }

        /// <summary>
        /// A SmtpSession configuration object containing connection and authentication details as well as various other configurations.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("Specifies connection, authentication and behavior configuration."), Category("Behavior")]
        public SmtpSession Session
        {
            // The base field may hold another session type; the as cast then yields null.
            get { return session as SmtpSession; }
            set { session = value; }
        }

        /// <summary>
        /// Transmits the message content, in BDAT chunks when chunking is available, otherwise dot-stuffed after a DATA command.
        /// </summary>
        /// <param name="message">The message being sent, reported in progress events.</param>
        /// <param name="encodedMessage">A stream containing the message that should be sent.</param>
        /// <param name="chunkPending">True while no BDAT chunk marked LAST has been sent; a chunk that fills the buffer is then followed by "BDAT 0 LAST" if no data is left.</param>
        private long innerSend(MailMessage message, Stream encodedMessage, bool chunkPending)
        {
            // Chunking path: each buffer of up to ChunkSize bytes goes out as one BDAT command,
            // written in BlockSize pieces. Each chunk waits for its 250 reply before the next one
            // is read.
            if (UseChunking)
            {
                long total = 0;
                byte[] buffer = new byte[Session.ChunkSize];
                long messageSize = encodedMessage.Length;
                OnProgress(new SmtpProgressEventArgs(message, 0, messageSize, false));
                int bytesRead;
                string command;
                // With ChunkSize 4096, a 10000-byte stream gives BDAT 4096, BDAT 4096, BDAT 1808
                // LAST. An 8192-byte stream gives two full chunks, then a read returning 0 while
                // chunkPending is still true, which yields BDAT 0 LAST, after which both
                // conditions fail.
                while ((bytesRead = encodedMessage.Read(buffer, 0, buffer.Length)) != 0 || chunkPending)
                {
                    command = "BDAT " + bytesRead.ToString();
                    // A full buffer may be followed by more data, so it leaves the transaction
                    // open; any shorter read, including zero, closes it with LAST.
                    chunkPending = bytesRead == buffer.Length;
                    if (!chunkPending)
                        command += " LAST";

                    command += "\r\n";

                    Connection.Write(command);

                    int maxLength = bytesRead;
                    int offset = 0;

                    while (maxLength > 0)
                    {
                        int length = Math.Min(Session.BlockSize, maxLength);
                        Connection.Write(buffer, offset, length);
                        total += length;
                        // Math.Max keeps the reported total from falling below the bytes already
                        // written if more is read than the initial Length.
                        OnProgress(new SmtpProgressEventArgs(message, total, Math.Max(total, messageSize), false));
                        maxLength -= length;
                        offset += length;
                    }

                    // The reply is checked against the BDAT command text, which then appears in
                    // any error.
                    confirmResponse(250, command);
                }
                OnProgress(new SmtpProgressEventArgs(message, total, total, true));

                return total;
            }
            else
            {
                // DATA path: the content is read through a DelimitedReadStream built from the LF
                // and CR LF constants. total counts the bytes that stream yields, which can exceed
                // encodedMessage.Length, hence the Math.Max below.
                Stream dotStuffed = new DelimitedReadStream(ProtocolConstants.LfBytes, ProtocolConstants.CrLfBytes, encodedMessage, Session.BlockSize);
                int read;
                int total = 0;
                byte[] buffer = new byte[Session.BlockSize];
                long messageSize = encodedMessage.Length;
                OnProgress(new SmtpProgressEventArgs(message, 0, messageSize, false));
                while ((read = dotStuffed.Read(buffer, 0, buffer.Length)) != 0)
                {
                    Connection.Write(buffer, 0, read);
                    total += read;
                    OnProgress(new SmtpProgressEventArgs(message, total, Math.Max(total, messageSize), false));
                }

                // Terminates the DATA body; the single 250 reply that follows is the server's
                // answer for the whole message.
                Connection.Write(ProtocolConstants.CrLfDotCrLf, 0, ProtocolConstants.CrLfDotCrLf.Length);

                confirmResponse(250, "DATA");
                OnProgress(new SmtpProgressEventArgs(message, total, total, true));
                return total;
            }
        }

        /// <summary>
        /// Moves the first recipient, and any others in the same domain, to the ordered collection,
        /// then connects to the first mail exchange host of that domain.
        /// </summary>
        private void findMxRecord(System.Net.Mail.MailAddress from, System.Net.Mail.MailAddressCollection recipientAddresses, System.Net.Mail.MailAddressCollection ordered)
        {
            // unordered is the caller's collection, not a copy: recipients moved to ordered are
            // removed from it, and innerSendStream loops until it is empty. It must hold at least
            // one address.
            System.Net.Mail.MailAddressCollection unordered = recipientAddresses;
            ordered.Add(unordered[0]);
            unordered.RemoveAt(0);

            // Move any additional recipients from the same domain to the new collection
            for (int i = unordered.Count - 1; i >= 0; i--)
            {
                if (unordered[i].Host.Equals(ordered[0].Host, System.StringComparison.OrdinalIgnoreCase))
                {
                    ordered.Add(unordered[i]);
                    unordered.RemoveAt(i);
                }
            }

            // A new DNS client is created per domain, and the host is converted to its ASCII form
            // first so internationalized domains can be queried.
            DnsClient dns = new DnsClient(new DnsServerLocator(), new IPEndPoint());
            dns.Socket.ReceiveTimeout = DnsServerTimeout;
            System.Globalization.IdnMapping mapping = new System.Globalization.IdnMapping();
            MxHostEntry[] mx = dns.GetMxHostEntries(mapping.GetAscii(ordered[0].Host));

            // Only the first MX entry returned is used, and the configured port is left as it is.
            Session.RemoteEndPoint.HostNameOrAddress = mx[0].HostName;

            // Close sends QUIT on any open connection, so cleanConnect always finds it closed. It
            // then dials the new host, secures the connection and logs in again.
            Close();
            cleanConnect();
        }

        /// <summary>
        /// Connects and authenticates only when the connection is closed. An open connection is
        /// reused as it is, with the capabilities from its earlier EHLO.
        /// </summary>
        private void cleanConnect()
        {
            switch (Connection.State)
            {
                case ConnectionState.Closed:
                    Connect();
                    Authenticate();
                    break;
            }
        }

        /// <summary>
        /// Any existing connection is dropped first. A port of 0 is replaced by the default for
        /// this attempt only and restored in the finally block, so Session keeps 0 and the default
        /// is worked out again if the security settings change.
        /// </summary>
        public void Connect()
        {
            int oldPort = Session.RemoteEndPoint.Port;
            try
            {
                Connection.Close();
                Connection.SynchronizingObject = SynchronizingObject;
                if (Session.RemoteEndPoint.Port == 0)
                {
                    Session.RemoteEndPoint.Port = GetDefaultPort(Session);
                }

                Connection.Connect(Session);
                // Authenticate2 runs before the greeting is read, because an implicit TLS server
                // sends its greeting only once the channel is secured.
                if (Session.Security.Encrypt == Encrypt.Implicit)
                {
                    Authenticate2();
                }

                confirmResponse(220, string.Empty);

                // EHLO runs here, so Capabilities reflects this server before any send decision is
                // made.
                getCapabilities();
            }
            finally
            {
                Session.RemoteEndPoint.Port = oldPort;
            }
        }

        /// <summary>
        /// Must follow Connect, which has already read the greeting and capabilities.
        /// </summary>
        public void Authenticate()
        {
            switch (Session.Security.Encrypt)
            {
                case Encrypt.Explicit:
                    // The server answers STARTTLS with 220 when it agrees. EHLO is repeated after
                    // Authenticate2 because SMTP discards capabilities announced before STARTTLS.
                    // A failure of that second EHLO is ignored, leaving Capabilities as they were
                    // before it.
                    RequestResponsePair cmd = SendCommand("STARTTLS");
                    switch (cmd.Response.Code)
                    {
                        case 220:
                            Authenticate2();
                            try
                            {
                                getCapabilities();
                            }
                            catch (Exception) { }

                            break;

                        default:
                            Close();
                            ThrowProtocolError(cmd);
                            break;
                    }

                    break;
            }

            // Login happens only when a mechanism is chosen and a user name is set, and it runs
            // through SmtpAuthenticator.
            if (Session.Authentication != Authentication.None
                && !string.IsNullOrEmpty(Session.Username))
            {
                SmtpAuthenticator.Authenticate(this);
            }
        }

        /// <summary>
        /// Reads a complete reply: a line whose fourth character is a hyphen is a continuation
        /// line, so 250-host followed by 250 OK is joined into one Response. Any read failure
        /// becomes a ProtocolException, the type the send paths catch in order to issue RSET.
        /// </summary>
        private Response readResponse()
        {
            try
            {
                string responseText = string.Empty;
                string line;
                do
                {
                    line = Connection.ReadToDelimiter(ProtocolConstants.CrLf).ToString();
                    responseText += line;
                } while (line.Length > 3 && line[3] == '-');
                return new Response(responseText);
            }
            catch (DataException e)
            {
                // For a DataException the inner cause is kept when present; otherwise the
                // exception itself is kept.
                throw new ProtocolException(strings.Unterminated, (e.InnerException != null) ? e.InnerException : e);
            }
            catch (Exception e)
            {
                throw new ProtocolException(strings.Unterminated, e);
            }
        }

        /// <summary>
        /// Always throws, with a message naming both the request and the response.
        /// </summary>
        internal void ThrowProtocolError(RequestResponsePair cmd)
        {
            throw new ProtocolException(String.Format(strings.RequestResponseException, cmd.Request, cmd.Response));
        }

        /// <summary>
        /// Reads a full reply and throws when its code differs; request serves only to label the
        /// error.
        /// </summary>
        private void confirmResponse(int confirmationCode, string request)
        {
            Response response = readResponse();

            while (response.Code != confirmationCode)
            {
                this.ThrowProtocolError(new RequestResponsePair(request, response));
            }
        }

        /// <summary>
        /// Reads exactly one line, so any further lines of a multi-line reply are left for the next
        /// read. Used for pipelined replies and RSET.
        /// </summary>
        private Response readSingleResponse()
        {
            try
            {
                return new Response(Connection.ReadToDelimiter(ProtocolConstants.CrLf).ToString().Trim());
            }
            catch (DataException e)
            {
                throw new ProtocolException(strings.Unterminated, (e.InnerException != null) ? e.InnerException : e);
            }
        }

        private Response readSingleResponse(int confirmationCode, string request)
        {
            Response response = readSingleResponse();

            while (response.Code != confirmationCode)
            {
                this.ThrowProtocolError(new RequestResponsePair(request, response));
            }

            return response;
        }

        /// <summary>
        /// Issue the EHLO command, and Extract the capabilities reported by the response.
        /// Falls back to HELO when EHLO is not accepted.
        /// </summary>
        /// <returns>The response to the EHLO command.</returns>
        private Response getCapabilities()
        {
            RequestResponsePair cmd = SendCommand("EHLO " + HelloName);
            Response response = cmd.Response;
            if (response.Code == 250)
            {
                string responseText = response.ToString();

                if (responseText.IndexOf("250-") != -1)
                {
                    responseText = responseText.Substring(4);
                    responseText = responseText.Replace("250-", "@").Replace("250 ", "@");
                    string[] parts = responseText.Split('@');

                    ServerGreeting = parts[0];

                    Capabilities.Clear();
                    for (int i = 1; i < parts.Length; i++)
                    {
                        Capabilities.Add(parts[i].ToUpper(System.Globalization.CultureInfo.InvariantCulture).Trim());
                    }
                }
            }
            else
            {
                // Any EHLO code other than 250 falls back to HELO, which must return 250.
                // Capabilities is not touched on this path.
                cmd = SendCommandExpecting("HELO " + HelloName, 250);

                ServerGreeting = cmd.Response.ToString();
            }

            return response;
        }

        /// <summary>
        /// Binary content needs CHUNKING and BINARYMIME with a positive ChunkSize. Eight-bit
        /// content needs either that or 8BITMIME. Anything else throws InvalidOperationException
        /// before a command is sent.
        /// </summary>
        private string encodingString(TransferEncoding encoding)
        {
            bool binaryMime = Capabilities.Contains("CHUNKING")
                && Capabilities.Contains("BINARYMIME")
                && Session.ChunkSize > 0;

            if (!binaryMime)
            {
                if (encoding == TransferEncoding.Binary)
                {
                    throw new InvalidOperationException("Binary message requires chunking, but either the server doesn't support CHUNKING and BINARYMIME, or AutoChunk is false.");
                }
                else if (encoding == TransferEncoding.EightBit
                    && !Capabilities.Contains("8BITMIME"))
                {
                    throw new InvalidOperationException("8BIT message requires either 8BITMIME or CHUNKING, but either the server doesn't support it or AutoChunk is false.");
                }
            }

            // Reached only when the checks above passed, so EightBit without 8BITMIME means both
            // CHUNKING and BINARYMIME are available.
            if (encoding == TransferEncoding.Binary)
            {
                return "BINARYMIME";
            }
            else if (encoding == TransferEncoding.EightBit)
            {
                if (Capabilities.Contains("8BITMIME"))
                {
                    return "8BITMIME";
                }
                else
                {
                    return "BINARYMIME";
                }
            }

            // SevenBit needs no BODY parameter.
            return String.Empty;
        }

        /// <summary>
        /// Builds MAIL FROM without a line terminator, which SendCommand or goPipeline appends. The
        /// local part is used unchanged, and only the domain is converted with IdnMapping.
        /// </summary>
        private string encodeAddress(Stream message, System.Net.Mail.MailAddress from, TransferEncoding encoding)
        {
            StringBuilder request = new StringBuilder();
            request.Append("MAIL FROM:");

            IdnMapping mapping = new System.Globalization.IdnMapping();

            string s = from.User + "@" + mapping.GetAscii(from.Host);

            request.Append("<" + s + ">");

            string ext = encodingString(encoding);

            if (!string.IsNullOrEmpty(ext))
            {
                request.Append(" BODY=" + ext);
            }

            // SIZE is announced when any capability starts with SIZE, such as SIZE 1000. The value
            // is the stream's Length, read before any byte is sent.
            if (AutoSize && message != null)
            {
                foreach (string scanForSize in Capabilities)
                {
                    if (scanForSize.StartsWith("SIZE"))
                    {
                        request.Append(" SIZE=");
                        request.Append(message.Length);
                        break;
                    }
                }
            }

            // RET and ENVID are added only when the server offers DSN and some notification option
            // is set; ENVID is xtext encoded by EncodeEnvelopeId.
            if (Capabilities.Contains("DSN") && message != null && DeliveryStatusNotification.Options != System.Net.Mail.DeliveryNotificationOptions.None)
            {
                request.Append(" RET=");
                if (DeliveryStatusNotification.ReturnMessage)
                {
                    request.Append("FULL");
                }
                else
                {
                    request.Append("HDRS");
                }

                if (DeliveryStatusNotification.EnvelopeID.Length > 0)
                {
                    request.Append(" ENVID=");
                    request.Append(EncodeEnvelopeId(DeliveryStatusNotification.EnvelopeID));
                }
            }

            return request.ToString();
        }

        /// <summary>
        /// Never stands alone. Other flags are joined in the fixed order FAILURE, SUCCESS, DELAY,
        /// so OnFailure plus Delay gives FAILURE,DELAY. A value with none of these flags throws,
        /// and encodeRecipient calls this only when Options is not None.
        /// </summary>
        private string encodeDeliveryNotificationOptions()
        {
            StringBuilder result = new StringBuilder();
            switch (DeliveryStatusNotification.Options)
            {
                case DeliveryNotificationOptions.Never:
                    return "NEVER";
                default:
                    if ((DeliveryStatusNotification.Options & DeliveryNotificationOptions.OnFailure) != 0)
                    {
                        result.Append("FAILURE");
                    }

                    if ((DeliveryStatusNotification.Options & DeliveryNotificationOptions.OnSuccess) != 0)
                    {
                        if (result.Length > 0)
                            result.Append(",");
                        result.Append("SUCCESS");
                    }

                    if ((DeliveryStatusNotification.Options & DeliveryNotificationOptions.Delay) != 0)
                    {
                        if (result.Length > 0)
                            result.Append(",");
                        result.Append("DELAY");
                    }

                    if (result.Length == 0)
                    {
                        throw new InvalidEnumArgumentException(String.Empty, (int)DeliveryStatusNotification.Options,
                            DeliveryStatusNotification.Options.GetType());
                    }
                    break;
            }
            return result.ToString();
        }

        /// <summary>
        /// Constructs a RCPT TO request containing any optional ESMTP parameters requested.
        /// </summary>
        /// <param name="recipient">The recipient path.</param>
        /// <returns>The complete RCPT TO request.</returns>
        private string encodeRecipient(System.Net.Mail.MailAddress recipient)
        {
            // Unlike MAIL FROM, this request ends with CR LF, because both send paths write it
            // straight to the connection.
            StringBuilder request = new StringBuilder();
            request.Append("RCPT TO:");

            IdnMapping mapping = new System.Globalization.IdnMapping();

            string s = recipient.User + "@" + mapping.GetAscii(recipient.Host);

            request.Append("<" + s + ">");

            // ORCPT repeats the ASCII form of the address, xtext encoded.
            if (Capabilities.Contains("DSN") && DeliveryStatusNotification.Options != DeliveryNotificationOptions.None)
            {
                request.Append(" NOTIFY=");
                request.Append(encodeDeliveryNotificationOptions());
                request.Append(" ORCPT=rfc822;");
                request.Append(EncodeEnvelopeId(s));
            }
            request.Append("\r\n");

            return request.ToString();
        }

        private bool UseChunking
        {
            // Evaluated against the current Capabilities on every read, so it follows the server
            // that last answered EHLO; a ChunkSize of 0 turns BDAT off.
            get { return Capabilities.Contains("CHUNKING") && Session.ChunkSize > 0; }
        }

        /// <summary>
        /// Sends a message by issuing a MAIL FROM command followed by a RCPT TO command for each message recipient.
        /// The message content is sent after the MAIL FROM command has been accepted.
        /// </summary>
        private SmtpResult goStream(MailMessage message, Stream encodedMessage, System.Net.Mail.MailAddress from, System.Net.Mail.MailAddressCollection recipients, TransferEncoding encoding)
        {
            // Each step waits for its reply. RCPT replies are recorded per recipient without
            // checking their codes, so a rejected recipient appears in the result instead of
            // stopping the send; only the MAIL FROM and DATA replies are enforced.
            List<Recipient> results = new List<Recipient>();
            string request = null;
            try
            {
                request = encodeAddress(encodedMessage, from, encoding);
                RequestResponsePair confirm = SendCommandExpecting(request, 250);
                foreach (System.Net.Mail.MailAddress recipient in recipients)
                {
                    Connection.Write(encodeRecipient(recipient));
                    results.Add(new Recipient(recipient, readResponse()));
                }

                // With chunking no DATA command is sent, because innerSend opens the body with
                // BDAT.
                if (!UseChunking)
                {
                    SendCommandExpecting("DATA", 354);
                }

                // Send the actual message.
                long sent = innerSend(message, encodedMessage, true);

                return new SmtpResult(results, sent);
            }
            catch (ProtocolException)
            {
                resetToAfterAuthentication();
                throw;
            }
        }

        /// <summary>
        /// Writes MAIL FROM, every RCPT TO and either DATA or the first BDAT chunk without waiting.
        /// It then reads the replies in the same order: one for MAIL, one per recipient and one for
        /// DATA or BDAT.
        /// </summary>
        private SmtpResult goPipeline(MailMessage message, Stream encodedMessage, System.Net.Mail.MailAddress from, System.Net.Mail.MailAddressCollection recipients, TransferEncoding encoding)
        {
            List<Recipient> results = new List<Recipient>();
            long sent = 0;
            Response response = null;
            bool noneAccepted = true;
            string command = null;

            command = encodeAddress(encodedMessage, from, encoding);

            Connection.Write(command + "\r\n");

            foreach (System.Net.Mail.MailAddress recipient in recipients)
            {
                Connection.Write(encodeRecipient(recipient));
            }

            string commandData = "DATA\r\n";
            if (!UseChunking)
            {
                Connection.Write(commandData);
            }
            else
            {
                // The first chunk travels inside the pipeline. A read shorter than ChunkSize means
                // the whole message fits, so the command is marked LAST; for example, a 1500-byte
                // message with ChunkSize 4096 gives BDAT 1500 LAST.
                byte[] buffer = new byte[Session.ChunkSize];
                OnProgress(new SmtpProgressEventArgs(message, 0, encodedMessage.Length, false));
                int length = encodedMessage.Read(buffer, 0, buffer.Length);
                commandData = "BDAT " + length.ToString();
                if (length < buffer.Length)
                    commandData += " LAST";

                commandData += "\r\n";
                Connection.Write(commandData);

                int maxLength = length;
                int offset = 0;

                while (maxLength > 0)
                {
                    int size = Math.Min(Session.BlockSize, maxLength);
                    Connection.Write(buffer, offset, size);
                    maxLength -= size;
                    offset += size;
                    sent += size;
                    OnProgress(new SmtpProgressEventArgs(message, sent, encodedMessage.Length, false));
                }
            }

            try
            {
                response = readSingleResponse();

                foreach (System.Net.Mail.MailAddress recipient in recipients)
                {
                    Response result = readSingleResponse();
                    // One accepted recipient is enough to go on, and the others keep their
                    // rejection replies in results.
                    if (result.Code == 250)
                    {
                        noneAccepted = false;
                    }
                    results.Add(new Recipient(recipient, result));
                }

                if (UseChunking)
                {
                    readSingleResponse(250, commandData);
                }
                else
                {
                    readSingleResponse(354, commandData);
                }

                // By this point the DATA or first BDAT reply has been accepted, so abandoning the
                // send still means ending that transaction before the reset in the catch.
                if (response.Code != 250 || noneAccepted)
                {
                    if (!UseChunking)
                    {
                        // The accepted DATA ends at once with an empty message, whose reply is read
                        // here so that the reset below reads its own.
                        Connection.Write(new byte[] { 46, 13, 10 });
                        readSingleResponse();
                    }

                    if (response.Code != 250)
                    {
                        ThrowProtocolError(new RequestResponsePair(command, response));
                    }
                    else
                    {
                        throw new ProtocolException(strings.NoValidRecipients);
                    }
                }

                // Continues after the first chunk: chunkPending is true unless that chunk already
                // carried LAST. On the DATA path no command carries LAST, and innerSend sends the
                // whole body.
                sent += innerSend(message, encodedMessage, !commandData.EndsWith(" LAST\r\n"));
            }
            catch (ProtocolException e)
            {
                resetToAfterAuthentication();
                throw new PipelineSendException(strings.PipelineSendFailed, results, e);
            }

            return new SmtpResult(results, sent);
        }

        /// <summary>
        /// Clears the mail transaction while keeping the connection and login. Every error is
        /// swallowed so the caller sees the original failure.
        /// </summary>
        private void resetToAfterAuthentication()
        {
            try
            {
                const string cmd = "RSET\r\n";
                Connection.Write(cmd);

                readSingleResponse(250, cmd);
            }
            catch { }
        }

        /// <summary>
        /// Sends a mail message. This method will issue the MAIL FROM, RCPT TO and DATA commands to send a mail message to a server.
        /// </summary>
        /// <param name="message">The message being sent, or null when sending a pre-encoded stream.</param>
        /// <param name="encodedMessage">A stream containing the encoded message.</param>
        /// <param name="from">The sender address.</param>
        /// <param name="recipients">The recipient addresses.</param>
        /// <param name="encoding">The transfer encoding of the message.</param>
        private SmtpResult innerSendStream(MailMessage message, Stream encodedMessage, System.Net.Mail.MailAddress from, System.Net.Mail.MailAddressCollection recipients, TransferEncoding encoding)
        {
            SmtpResult result = new SmtpResult(new List<Recipient>(), 0);
            // Holding SyncRoot for the whole transaction stops other threads from interleaving
            // commands; the nested lock in SendCommand on the same object is re-entrant.
            lock (SyncRoot)
            {
                if (SendDirectToMx)
                {
                    // A copy, because findMxRecord empties the collection it is given and the
                    // caller's recipients must stay intact.
                    System.Net.Mail.MailAddressCollection unordered = new System.Net.Mail.MailAddressCollection();
                    foreach (var address in recipients)
                    {
                        unordered.Add(address);
                    }
                    do
                    {
                        System.Net.Mail.MailAddressCollection ordered = new System.Net.Mail.MailAddressCollection();
                        findMxRecord(from, unordered, ordered);
                        SmtpResult pass;
                        if (Capabilities.Contains("PIPELINING") && AutoPipeline)
                        {
                            pass = goPipeline(message, encodedMessage, from, ordered, encoding);
                        }
                        else
                        {
                            pass = goStream(message, encodedMessage, from, ordered, encoding);
                        }
                        foreach (var recipient in pass.Recipients)
                        {
                            result.Recipients.Add(recipient);
                        }
                        result.SentLength += pass.SentLength;
                        // The next domain's pass sends the message from its start.
                        if (unordered.Count > 0)
                        {
                            // A MailMessage is encoded again, while a raw stream is rewound, which
                            // needs a seekable stream.
                            if (message != null) encodedMessage = message.GetEncodingStream();
                            else encodedMessage.Position = 0;
                        }
                    } while (unordered.Count > 0);
                }
                else
                {
                    // Relay mode reuses an open connection, so all recipients go to the configured
                    // server in one transaction.
                    cleanConnect();

                    if (Capabilities.Contains("PIPELINING") && AutoPipeline)
                    {
                        result = goPipeline(message, encodedMessage, from, recipients, encoding);
                    }
                    else
                    {
                        result = goStream(message, encodedMessage, from, recipients, encoding);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// QUIT and reading to the end are tried only on an open connection, and any error is
        /// ignored. Capabilities is cleared in every case, so the next connection starts from its
        /// own EHLO.
        /// </summary>
        public void Close()
        {
            if (Connection.State != ConnectionState.Closed)
            {
                try
                {
                    SendCommand("QUIT");
                    Connection.ReadToEnd();
                }
                catch { }
            }
            Capabilities.Clear();
            Connection.Close();
        }

        /// <summary>
        /// xtext encoding: '+', '=' and characters outside '!' to '~' become '+' followed by two
        /// uppercase hex digits, so "a b=c" becomes a+20b+3Dc. Characters above 255 throw.
        /// </summary>
        internal string EncodeEnvelopeId(string text)
        {
            string ret = "";

            foreach (char c in text)
            {
                if (c > 255)
                {
                    throw new InvalidEnumArgumentException("The vtext encoding does not accept non-ascii characters");
                }

                if (c == '+' || c == '=' || c < '!' || c > '~')
                {
                    ret += "+";
                    ret += System.Convert.ToByte(c).ToString("X2");
                }
                else
                {
                    ret += c;
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends a request to the server.
        /// </summary>
        /// <param name="request">The command to send, without the line terminator.</param>
        /// <returns>The request together with the server's response.</returns>
        internal RequestResponsePair SendCommand(string request)
        {
            // Appends CR LF and reads the full reply while holding SyncRoot, so a concurrent
            // caller cannot slip a command between the write and the read.
            lock (SyncRoot)
            {
                Connection.Write(request + "\r\n");
                return new RequestResponsePair(request, readResponse());
            }
        }

        /// <summary>
        /// Throws ProtocolException when the reply code differs from responseCode; otherwise
        /// returns the pair.
        /// </summary>
        internal RequestResponsePair SendCommandExpecting(string request, int responseCode)
        {
            RequestResponsePair transaction = SendCommand(request);
            if (transaction.Response.Code != responseCode)
            {
                this.ThrowProtocolError(transaction);
            }
            return transaction;
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// The flag makes repeated calls return at once, and the base class is disposed only on the
        /// disposing path.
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
                    base.Dispose(disposing);
                }

                disposed = true;
            }
        }
    }
}
