namespace Briderix.Mail
{
	using System.ComponentModel;
	using System;
	using System.Globalization;
	using System.Collections.Generic;
	using System.Text;
	using System.IO;
	using Briderix.Sockets;

	/// <summary>
	/// Encapsulates an IMAP session
	/// </summary>
	[LicenseProvider(typeof(LicenseProvider))]
	[ToolboxItem(true)]
	public class Imap : MailBase
	{

		
		#region Internal Members

		internal const string ContinuationMarker = "+";
		internal const string UntaggedMarker = "*";
		internal const char DefaultDelimiter = '/';
		internal const string LineTerminator = "\r\n";
		internal static char[] CrLfChars = new[] { (char)13, (char)10 };
		internal static char[] SpecialChars = new[] { ' ', '(', ']' };

		private const string TagBase = "A";

		#endregion

		#region Fields (Internal)

		internal Mailbox CurrentMailbox;
		internal ImapCommand PendingCommand;
		internal Int32 PendingBytes;
		internal Stream MessageStream;
		internal ImapMessage CurrentMessage;
		internal volatile int CommandCounter;

		#endregion

		#region Fields (Private)

			int _tagIndex;
			System.EventHandler<ImapProgressEventArgs> _progress;
			System.EventHandler<ImapAlertEventArgs> _alert;
			System.EventHandler<ImapUpdateEventArgs> _update;
			bool _disposed;
			private MailboxCollection _mailboxes;
			private char _delim;
			internal string _buffered = "";
			System.Text.Encoding _mailboxNameEncoding;
		#endregion

		#region Construction


		/// <summary>
		/// Initializes a new instance of the <see cref="Imap"/> class.
		/// </summary>
		public Imap()
		{
			Mailboxes = new MailboxCollection(this);
			MailboxNameEncoding = new ImapUTF7();
			Delimiter = DefaultDelimiter;
			Session = new ImapSession();
			base.Encoding = System.Text.Encoding.ASCII;
		}

		#endregion

		#region Internal Methods

		internal string NextTag()
		{
			_tagIndex++;
			return Imap.TagBase + _tagIndex.ToString(InvariantFormat());
		}

		internal static IFormatProvider InvariantFormat()
		{
			return (IFormatProvider)System.Globalization.CultureInfo.InvariantCulture.GetFormat(typeof(System.Globalization.NumberFormatInfo));
		}




		#endregion

		#region Properties (Public)

		/// <summary>
		/// Gets the TCP connection being used for server communications.
		/// </summary>
		[Description("TCP connection used for server communications.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public TcpBase Connection
		{
			get { return transport; }
		}

		/// <summary>
		/// Gets the default IMAP TCP port for the specifeid session's security setting.
		/// </summary>
		/// <param name="session">The session from which to return a default value.</param>
		/// <returns>Default TCP port number.</returns>
		public static Int32 GetDefaultPort(MailSession session)
		{
			return session.Security.Encrypt == Encrypt.Implicit ? 993 : 143;
		}

		/// <summary>
		/// Gets a collection of <see cref="Mailbox"/> objects representing relational hierarchy of top-level mailboxes on the server.
		/// </summary>
		[Browsable(false)]
		public MailboxCollection Mailboxes
		{
			get { return _mailboxes; }
			private set { _mailboxes = value; }
		}

		/// <summary>
		/// Gets a simple list of all available <see cref="Mailbox"/> objects.
		/// </summary>
		/// <returns>A new <see cref="List&lt;Mailbox&gt;"/> containing <see cref="Mailbox"/> information.</returns>
		/// <remarks>
		/// This method is provided for convenience.
		/// This member performs a recursive operation that may take several seconds to complete.
		/// </remarks>
		public List<Mailbox> GetAllMailboxes()
		{
			List<Mailbox> mailboxes = new List<Mailbox>();
			GetMailboxes(mailboxes, Mailboxes);
			return mailboxes;
		}

		/// <summary>
		/// Value used for mailbox name recursion
		/// </summary>
		/// <param name="mailboxes">The list that receives the selectable mailboxes.</param>
		/// <param name="mbColl">The collection to refresh and walk.</param>
		private void GetMailboxes(List<Mailbox> mailboxes, MailboxCollection mbColl)
		{
			mbColl.Refresh();
			foreach (Mailbox m in mbColl)
			{
				if (m.Selectable) mailboxes.Add(m);
				GetMailboxes(mailboxes, m.Mailboxes);
			}
		}


		/// <summary>
		/// Gets or sets the session parameters to use when connecting to IMAP servers.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Specifies connection, authentication and behavior configuration.")]
		[System.ComponentModel.Category("Behavior")]
		public ImapSession Session
		{
			get { return session as ImapSession; }
			set { session = value; }
		}

		/// <summary>
		/// Gets or sets the encoding used to convert mailbox names stored on the server to .NET strings.
		/// </summary>
		/// <remarks>
		/// The default encoding is <see cref="ImapUTF7"/>, as specified in the applicable RFCs.
		/// You should only change this encoding if you are connecting to a non-standard server that is not compatible.
		/// </remarks>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public System.Text.Encoding MailboxNameEncoding
		{
			get { return _mailboxNameEncoding; }
			set { _mailboxNameEncoding = value; }
		}

		internal string DecodeMailboxName(string value)
		{
			if (MailboxNameEncoding == null) return value;
			byte[] bom = Encoding.ASCII.GetBytes(value);
			return MailboxNameEncoding.GetString(bom);
		}

		internal string EncodeMailboxName(string value)
		{
			if (MailboxNameEncoding == null) return value;
			byte[] bom = MailboxNameEncoding.GetBytes(value);
			return System.Text.Encoding.ASCII.GetString(bom);
		}

		/// <summary>
		/// Gets the currently selected mailbox if one is selected, otherwise <b>null</b>.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Mailbox SelectedMailbox
		{
			get { return CurrentMailbox; }
			set
			{
				if (CurrentMailbox == value) return;
				if (value == null)
				{
					new CloseCommand(this).Execute();
				}
				else
				{
					new SelectCommand(value, true).Execute();
				}
			}
		}

		/// <summary>
		/// Selects the specified mailbox on the server.
		/// </summary>
		/// <param name="mailboxPath">The path to select.</param>
		/// <returns>A new <see cref="Mailbox"/> instance.</returns>
		public Mailbox Select(string mailboxPath) 
		{
			Mailbox mb = new Mailbox(this) { mailboxPath = mailboxPath };
			SelectedMailbox = mb;
			return mb;
		}

		/// <summary>
		/// Gets the hierarchy delimiter used in mailbox names.
		/// </summary>
		[Browsable(false)]
		public char Delimiter 
		{ 
			get { return _delim; }
			internal set { _delim = value; }
		}

		/// <summary>
		/// Total number of commands issued to the server.
		/// </summary>
		[Browsable(false)]
		public int CommandCount
		{
			get { return CommandCounter; }

		}
		#endregion

		#region Methods (Public)

		/// <summary>
		/// Opens a TCP connection to the server.
		/// </summary>
		/// <collaboration>Call Authenticate method to continue session.</collaboration>
		public void Connect()
		{
			int port = Session.RemoteEndPoint.Port;
			try
			{
				if (MailboxNameEncoding == null)
				{
					base.Encoding = Connection.Encoding;
					MailboxNameEncoding = new ImapUTF7();
				}
				Close();
				CurrentMailbox = null;
				PendingCommand = null;
				CommandCounter = 0;
				_tagIndex = 0;
				_buffered = "";

				Connection.SynchronizingObject = SynchronizingObject;

				//get appropriate default port
				if (Session.RemoteEndPoint.Port == 0) Session.RemoteEndPoint.Port = GetDefaultPort(Session);
				Mailboxes.Clear();
				Connection.Connect(Session);

				//immediately begin encryption negotigation if implicit encryption enabled
				if (Session.Security.Encrypt == Encrypt.Implicit) Authenticate2();


				Data data = Connection.ReadToDelimiter(ProtocolConstants.CrLf);
				if (data == null) throw new ProtocolException(strings.ServerClosed);
				ServerGreeting = data.ToString().Trim();

				ImapResponse response = new ImapResponse(ServerGreeting, this);
				ApplyResponse(response, false);

				//if no capabilities were in the greeting, request explicitly
				if (Capabilities.Count == 0) RequestCapabilities();
			}
			catch (DataException dx)
			{
				throw dx.InnerException != null ? dx.InnerException : dx;
			}
			finally
			{
				Session.RemoteEndPoint.Port = port;
			}
		}

		void RequestCapabilities()
		{
			CapabilityCommand cap = new CapabilityCommand(this);
			cap.Execute();
		}

		/// <summary>
		/// Authenticates to the server with the established credentials.
		/// </summary>
		/// <collaboration>Call Authenticate method to continue session.</collaboration>
		public void Authenticate()
		{
			try
			{				
				if (Session.Security.Encrypt == Encrypt.Explicit)
				{
					StartTlsCommand cmd = new StartTlsCommand(this);
					cmd.Execute();
					Authenticate2();
					RequestCapabilities();
				}

				LoginCommand cmd2 = new LoginCommand(this);
				cmd2.Execute();

				RequestCapabilities();

				try
				{
					if (Session.AutoUtf8)
					{
						if (this.Capabilities.Contains("UTF8=ACCEPT") || Capabilities.Contains("UTF8=ONLY"))//utf8 extension has been implemented by this server!
						{
							LiteralCommand cmd = new LiteralCommand("ENABLE UTF8=ACCEPT", this);
							var r = (ImapResponse[])cmd.Execute();
							if (r[0].Value == "ENABLED")
							{
								base.Encoding = System.Text.Encoding.UTF8;//default to UTF-8
								_mailboxNameEncoding = null;//same encoding used for mailbox names as well
							}

						}
					}
				}
				catch
				{
				}

				//retrieve all mailboxes immediately if this is configured for the session
				if (Session.PopulateMailboxTree) GetAllMailboxes();
			}
			catch (DataException dx)
			{
				throw dx.InnerException != null ? dx.InnerException : dx;
			}
		}

		/// <summary>
		/// Keeps the connection active.
		/// </summary>
		/// <returns>An <see cref="ImapResponse"/> value indicating the result of the Idle operation.</returns>
		/// <remarks>
		/// The idle operation can only be executed while a mailbox is selected.
		/// </remarks>
		public ImapResponse Idle()
		{
			if (CurrentMailbox == null) throw new InvalidOperationException(strings.NoMailboxSelected);
			return new IdleCommand(this).Execute() as ImapResponse;
		}

		/// <summary>
		/// Terminates the current connection to the server and closes the TCP socket.
		/// </summary>
		/// <returns>An <see cref="ImapResponse"/> value indicating the result of the operation.</returns>
		public ImapResponse Close()
		{
			Capabilities.Clear();
			if (Connection.State != ConnectionState.Closed)
			{
				LogoutCommand cmd = new LogoutCommand(this);
				ImapResponse response = (ImapResponse)cmd.Execute();
				if (response.Status == ImapStatus.Ok)
				{
					Connection.Close();
				}

				if (MessageStream != null)
				{
					MessageStream.Flush();
					MessageStream = null;
				}

				return response;
			}
			return null;
		}

		/// <summary>
		/// Cancels a suspended transaction and/or keeps the connection alive by issueing a NOOP command to the server.
		/// </summary>
		/// <returns>An <see cref="ImapResponse"/> value indicating the result of the Noop operation.</returns>
		public ImapResponse Noop()
		{
			NoopCommand cmd = new NoopCommand(this);
			return (ImapResponse)cmd.Execute();
		}

		/// <summary>
		/// Transmits a command to the server for which the returned results are unknown.
		/// </summary>
		/// <param name="command">The command to transmit.</param>
		/// <returns>An <see cref="ImapResponse"/> collection containing the results of the command.</returns>
		/// <remarks>
		/// The entire command string must be passed in the <paramref name="command"/> parameter, including the command verb.
		/// You can use this method to execute commands that are not defined in Briderix.Mail.
		/// <para>
		/// Note that the command can potentially upset the object state and cause instability due to the unknown nature of the
		/// returned results. You should avoid performing Idle operations in a monitor by passing commands that expect large
		/// amounts of return data, or terminate connections because these actions will terminate the monitor
		/// </para>
		/// </remarks>
		public ImapResponse[] Invoke(string command)
		{
			LiteralCommand cmd = new LiteralCommand(command, this);
			return (ImapResponse[])cmd.Execute();
		}

		/// <summary>
		/// Transmits a command to the server for which the returned results are unknown.
		/// </summary>
		/// <param name="command">The command to transmit.</param>
		/// <param name="data">The data to send to the server if an active file stream exists.</param>
		/// <returns>An <see cref="ImapResponse"/> collection containing the results of the command.</returns>
		/// <remarks>
		/// The entire command string must be passed in the <paramref name="command"/> parameter, including the command verb.
		/// You can use this method to execute commands that are not defined in Briderix.Mail.
		/// <para>
		/// Note that the command can potentially upset the object state and cause instability due to the unknown nature of the
		/// returned results. You should avoid performing Idle operations in a monitor by passing commands that expect large
		/// amounts of return data, or terminate connections because these actions will terminate the monitor
		/// </para>
		/// </remarks>
		/// <example>
		/// This code demonstrates how to dynamically issue mailbox management commands after connecting with <b>Imap</b>:
		/// <code>
		/// using(Imap imap = new Imap()){
		/// 	imap.Session.RemoteEndPoint.HostName = "imap.example";
		/// 	imap.Session.Credentials = new NetworkCredential("user", "pass");
		/// 	
		/// 	imap.Connect();
		/// 	imap.Authenticate();
		/// 	
		/// 	ImapResponse[] responses = imap.Invoke("SELECT INBOX");
		/// 	if(responses[0].Status == ImapStatus.Ok){
		/// 		Console.WriteLine("It worked");
		/// 	}
		/// 	
		/// 	imap.Close();
		/// }
		/// </code>
		/// </example>
		public ImapResponse[] Invoke(string command, Byte[] data)
		{
			LiteralCommand cmd = new LiteralCommand(command, data, this);
			return (ImapResponse[])cmd.Execute();
		}			

		/// <summary>
		/// Retrieves a listing of all available mailboxs.
		/// </summary>
		/// <returns>A new <see cref="Mailbox"/> array containing mailbox information.</returns>
		public Mailbox[] List()
		{
			return List(String.Empty, "%", false);
		}

		/// <summary>
		/// Retrieves a listing of specific mailboxes.
		/// </summary>
		/// <param name="directory">The subfolder to search.</param>
		/// <param name="searchTerm">The name of the mailbox(es) for which to search. Use <c>%</c> and <c>*</c> for wildcard search terms.</param>
		/// <param name="subscribedOnly">If <b>true</b> only retrieves subscribed mailboxes, otherwise retrieves all available mailboxes.</param>
		/// <returns>A new <see cref="Mailbox"/> array containing mailbox information.</returns>
		public Mailbox[] List(string directory, string searchTerm, bool subscribedOnly)
		{
			ListCommand cmd = new ListCommand(this, false) { Reference = directory, SearchTerm = searchTerm, Subscribed = subscribedOnly };
			return (Mailbox[])cmd.Execute();
		}

		#endregion

		#region Methods (Protected)

		/// <summary>
		/// Throws the <see cref="Progress"/> event.
		/// </summary>
		/// <param name="e">Argument passed to the <see cref="Progress"/> event</param>
		protected virtual void OnProgress(ImapProgressEventArgs e)
		{
			RaiseEvent(_progress, e, e.Final);
		}

		/// <summary>
		/// Throws the <see cref="Alert"/> event
		/// </summary>
		/// <param name="e">Argument passed to the <see cref="Alert"/> event</param>
		protected virtual void OnAlert(ImapAlertEventArgs e)
		{
			RaiseEvent(_alert, e, false);
		}

		/// <summary>
		/// Throws the <see cref="Update"/> event.
		/// </summary>
		/// <param name="e">Argument passed to the <see cref="Update"/> event.</param>
		protected virtual void OnUpdate(ImapUpdateEventArgs e)
		{
			RaiseEvent(_update, e, false);
		}

		#endregion

		#region Events (Public)

		/// <summary>
		/// Occurs when data is being uploaded to or downloaded from the server.
		/// </summary>
		/// <example>
		/// This code demonstrates how to display a simple downloaded progress message in a console using <see cref="Progress"/>:
		/// <code>
		/// 		void Connection_Progress(object sender, ProgressEventArgs e){
		/// 			bool uploading = (sender is SmtpMail);
		/// 			string message = (uploading ? "Uploaded {0} bytes of {1}" : "Downloaded {0} bytes of {1}");
		/// 			Console.WriteLine(String.Format(message, e.Bytes, e.TotalBytes));
		/// 		}
		/// </code>
		/// </example>
		[System.ComponentModel.Category("Progress")]
		public event System.EventHandler<ImapProgressEventArgs> Progress
		{
			add
			{
				System.EventHandler<ImapProgressEventArgs> oldHandler = _progress;
				System.EventHandler<ImapProgressEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapProgressEventArgs>)System.Delegate.Combine(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapProgressEventArgs>>(ref _progress, newHandler, oldHandler)) != (object)oldHandler);

			}
			remove
			{
				System.EventHandler<ImapProgressEventArgs> oldHandler = _progress;
				System.EventHandler<ImapProgressEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapProgressEventArgs>)System.Delegate.Remove(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapProgressEventArgs>>(ref _progress, newHandler, oldHandler)) != (object)oldHandler);

			}
		}
		
		/// <summary>
		/// Occurs when the server sends a service message or warning.
		/// </summary>
		[System.ComponentModel.Category("Progress")]
		public event System.EventHandler<ImapAlertEventArgs> Alert
		{
			add
			{
				System.EventHandler<ImapAlertEventArgs> oldHandler = _alert;
				System.EventHandler<ImapAlertEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapAlertEventArgs>)System.Delegate.Combine(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapAlertEventArgs>>(ref _alert, newHandler, oldHandler)) != (object)oldHandler);

			}
			remove
			{
				System.EventHandler<ImapAlertEventArgs> oldHandler = _alert;
				System.EventHandler<ImapAlertEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapAlertEventArgs>)System.Delegate.Remove(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapAlertEventArgs>>(ref _alert, newHandler, oldHandler)) != (object)oldHandler);

			}
		}

		/// <summary>
		/// Occurs when data is retrieved from the server.
		/// </summary>
		/// <remarks>
		/// <para>The <see cref="ImapMessage"/> objects in the collection represent
		/// messages that were already downloaded during this session.</para>
		/// <para>
		/// The <see cref="ImapUpdateEventArgs.Command"/> member gets the <see cref="ImapResponse"/> sent by the server.
		/// The contents of this value can be compared against the various <see cref="ImapStateChange"/> and
		/// <see cref="ImapFlagChange"/> enumerations to determine whether information changed on the state of the mailbox.
		/// </para>
		/// </remarks>
		[System.ComponentModel.Category("Progress")]
		public event System.EventHandler<ImapUpdateEventArgs> Update
		{
			add
			{
				System.EventHandler<ImapUpdateEventArgs> oldHandler = _update;
				System.EventHandler<ImapUpdateEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapUpdateEventArgs>)System.Delegate.Combine(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapUpdateEventArgs>>(ref _update, newHandler, oldHandler)) != (object)oldHandler);

			}
			remove
			{
				System.EventHandler<ImapUpdateEventArgs> oldHandler = _update;
				System.EventHandler<ImapUpdateEventArgs> newHandler;
				do
				{
					newHandler = (System.EventHandler<ImapUpdateEventArgs>)System.Delegate.Remove(oldHandler, value);
				} while ((object)(oldHandler = System.Threading.Interlocked.CompareExchange<EventHandler<ImapUpdateEventArgs>>(ref _update, newHandler, oldHandler)) != (object)oldHandler);

			}
		}


		#endregion

		#region Methods (Internal)

		internal void SendRaw(string data)
		{
			Connection.Write(data);
		}

		internal ImapResponse SendRawBytes(byte[] Data, int offset, int count)
		{
			Connection.Write(Data, offset, count);
			return null;
		}

		#endregion

		#region Methods (Private)	

		internal void HandleCommandResponse(object item)
		{
			try
			{
				ImapCommand command = item as ImapCommand;
				Data data = Connection.ReadToDelimiter(ProtocolConstants.CrLf);
				ImapResponse response = null;
				if (data != null) response = new ImapResponse(data.ToString(), this);

				while (response != null && response.Tag != command.Tag)
				{
					//if this is a literal command, read the trailing literal and parse a new response from its contents
					if (command is ListCommand && response.isComplete)
					{
						byte[] bytes = new byte[response.sequenceNumber];
						data = Connection.ReadToCount(bytes, 0, bytes.Length);
						ExtractLiteralSize(ref response.text);
						response = new ImapResponse(response.text + data.ToString(), this);	

						//must read another delimiter because each literal is two distinct responses
						//usually followed by a close parenthesis
						Connection.ReadToDelimiter(ProtocolConstants.CrLf);
					}

					bool consumed = command.ProcessData(response);			
					ApplyResponse(response, consumed);

					if(command is FetchCommand && CurrentMessage != null)
					{
						FetchCommand fetch = command as FetchCommand;
						ImapMessageInfo itags = ImapMessageInfo.Message | ImapMessageInfo.Structure | ImapMessageInfo.Header;
						if ((fetch.infoFlags & itags) != 0)
						{
							CurrentMessage.Info &= ~itags;
							CurrentMessage.Info &= ~ImapMessageInfo.Preview;
						}
						CurrentMessage.Info |= ((FetchCommand)command).infoFlags;						
					}

					if(MessageStream != null)//ie, this data was not handled by the command
					{
						int read = 0;

						byte[] pbuf = new byte[Math.Min(Session.BlockSize, PendingBytes)];
						OnProgress(new ImapProgressEventArgs(CurrentMessage, 0, PendingBytes, read == PendingBytes));
						data = Connection.Read(pbuf, 0, Math.Min(Session.BlockSize, PendingBytes - read));
						while (data != null && read < PendingBytes)
						{

							MessageStream.Write(pbuf, 0, data.Count);

							read += data.Count;
							if (read == PendingBytes) MessageStream.Flush();
							OnProgress(new ImapProgressEventArgs(CurrentMessage, read, PendingBytes, read == PendingBytes));

							if (read < PendingBytes)
							{
								data = Connection.Read(pbuf, 0, Math.Min(Session.BlockSize, PendingBytes - read));
							}
						}

						if (MessageStream is PartContentStream || MessageStream is ResourceContentStream) MessageStream.Close();
						MessageStream = null;
						PendingBytes = 0;
						data = Connection.ReadToDelimiter(ProtocolConstants.CrLf);
						ProcessFetchLine(data.ToString());
					}
					else
					{
						data = Connection.ReadToDelimiter(ProtocolConstants.CrLf);
					}
					if (data != null) response = new ImapResponse(data.ToString(), this);
					else break;
				}
				if(data == null) return;

				command.Response = response;
				if(command.Response.Status == ImapStatus.Bad)
				{
					throw new ProtocolException(string.Format(strings.RequestResponseException, command.ToString(), command.Response.ToString()));
				}
				if(command.Response.Status == ImapStatus.No)
				{
					throw new ProtocolException(string.Format(strings.RequestResponseException, command.ToString(), command.Response.ToString()));//for no stateuses
				}
			}
			catch (DataException dx)
			{
				throw dx.InnerException != null ? dx.InnerException : dx;
			}
		}

		bool ExtractLiteralSize(ref String TextString)
		{
			string temp = TextString.Trim();
			if(!temp.EndsWith("}")) return false;

			try
			{
				int x = temp.LastIndexOf("{") + 1;
				if (x > -1)
				{
					Convert.ToInt32(temp.Substring(x, temp.Length - 1 - x));
					TextString = temp.Substring(0, x - 1);
					return true;
				}
			}
			catch
			{}
			return false;
		}

		internal void ApplyResponse(ImapResponse response, bool consumed)
		{
			//update internal state of various members
			if (response.Kind == ImapResponseKind.Continuation && MessageStream == null)
			{
				ProcessFetchLine(response.ToString());
			}
			else if (response.Kind == ImapResponseKind.Untagged || response.Code == ImapCode.Capability)
			{
				switch(response.Operation)
				{
					case "CAPABILITY":
						String[] parts = response.Explanation.Split(ProtocolConstants.SpaceChars, StringSplitOptions.RemoveEmptyEntries);
						Capabilities.Clear();
						foreach(string capability in parts) Capabilities.Add(capability.ToUpper(CultureInfo.InvariantCulture).Trim());
						break;
					case "EXPUNGE":
						if(CurrentMailbox == null) return;
						Int32 expunge = Int32.Parse(response.Value, InvariantFormat());
						ImapMessage message = CurrentMailbox.RemoveMessageAt(expunge - 1);
						if(!consumed) OnUpdate(new ImapUpdateEventArgs(response, new []{message}));
						break;
					case "EXISTS":
						List<ImapMessage> appended = new List<ImapMessage>();
						if(CurrentMailbox == null) return;
						Int32 exists = Int32.Parse(response.Value, InvariantFormat());
						Int32 count = CurrentMailbox.Count;
						if(count != exists)
						{
							if(exists < count)
							{
								CurrentMailbox.PopulateMessages(exists);
							}
							else
							{
								for(Int32 p = count+1; p <= exists; p++)
								{
									ImapMessage m = new ImapMessage(CurrentMailbox);
									m.Id = p;
									appended.Add(m);
									CurrentMailbox.AddMessage(m);
								}
							}
						}
						if(!consumed) OnUpdate(new ImapUpdateEventArgs(response, appended.ToArray()));
						break;
					case "RECENT":
						if(CurrentMailbox != null) CurrentMailbox.recentCount = Int32.Parse(response.Value, InvariantFormat());
						if(!consumed) OnUpdate(new ImapUpdateEventArgs(response, null));
						break;
					case "FETCH":
						if(CurrentMailbox == null) throw new InvalidOperationException(strings.NoMailboxSelected);
						if (CurrentMessage == null)
						{
							int FetchId = Int32.Parse(response.Value, InvariantFormat());
							if ((FetchId) > CurrentMailbox.Count)
							{
								CurrentMessage = new ImapMessage(CurrentMailbox);
								CurrentMailbox.AddMessage(CurrentMessage);
							}
							else
							{
								CurrentMessage = CurrentMailbox[FetchId - 1];
							}

						}
						else if (CurrentMessage.Id != Int32.Parse(response.Value, InvariantFormat()))
						{
							if (MessageStream != null)
							{
								MessageStream.Flush();
								MessageStream = null;
							}

							// A message that is not in the mailbox yet is added below.
							CurrentMessage = null;
							foreach (ImapMessage message2 in CurrentMailbox)
							{
								if (message2.Id == Int32.Parse(response.Value, InvariantFormat()))
								{
									CurrentMessage = message2;
									break;
								}
							}

							if (CurrentMessage == null)
							{
								CurrentMessage = new ImapMessage(CurrentMailbox);
								CurrentMailbox.AddMessage(CurrentMessage);
							}

						}

						PendingBytes = 0;
						if(CurrentMessage != null) ProcessFetchLine(response.ToString());
						if(!consumed) OnUpdate(new ImapUpdateEventArgs(response, new[]{CurrentMessage}));
						break;
					default:
						
						bool shouldraise =  false;
						if(response.Code == ImapCode.Alert) OnAlert(new ImapAlertEventArgs(response.Explanation));
						if (response.Code == ImapCode.Capability)
						{
							var value = ImapParser.ExtractValue(response.ToString(), "CAPABILITY", "]");
							var caps = value.Split(ProtocolConstants.SpaceChars, StringSplitOptions.RemoveEmptyEntries);
							Capabilities.Clear();
							foreach (var capability in caps) Capabilities.Add(capability.ToUpper(CultureInfo.InvariantCulture).Trim());
						}
							
						switch(response.Code)
						{
							case ImapCode.UidValidity:
								if(CurrentMailbox != null) CurrentMailbox.uidValidity = UInt32.Parse(response.CodeValue, InvariantFormat());
								shouldraise = true;
								break;
							case ImapCode.UidNext:
								if(CurrentMailbox != null) CurrentMailbox.uidNext = UInt32.Parse(response.CodeValue, InvariantFormat());
								shouldraise = true;
								break;
							case ImapCode.ReadOnly:
								if(CurrentMailbox != null) CurrentMailbox.isWritable = false;
								shouldraise = true;
								break;
							case ImapCode.ReadWrite:
								if(CurrentMailbox != null) CurrentMailbox.isWritable = true;
								shouldraise = true;
								break;
						}
						if(!consumed)
						{
							if(shouldraise)
							{
								OnUpdate(new ImapUpdateEventArgs(response, null));
							}
						}
					break;
				}
			}

			switch(response.Code)
			{
				case ImapCode.Unseen:
					if(CurrentMailbox != null) CurrentMailbox.firstUnseenIndex = Int32.Parse(response.CodeValue, InvariantFormat());
					break;
			}
		}

		internal void ProcessFetchLine(String response)
		{
			var TagRfc822 = "RFC822 {";
			var TagInternalDate = "INTERNALDATE \"";
			var TagFlags = "FLAGS (";
			const string TagLiteralEnd = "}\r\n";

			var buffered_complete = _buffered + response;

			bool haveLiteral = false;

			if (buffered_complete.EndsWith(TagLiteralEnd))
			{
				const string TagRfc822_Header = "RFC822.HEADER {";
				Int32 rfc822_header = ImapParser.ExtractSizeOfValue(buffered_complete, TagRfc822_Header, "}");
				if (rfc822_header > 0)
				{
					if (MessageStream == null) MessageStream = CurrentMessage.Message.GetEncodingStream();
					PendingBytes = rfc822_header;
					haveLiteral = true;
				}
				Int32 rfc822_size = ImapParser.ExtractSizeOfValue(buffered_complete, TagRfc822, "}");
				if (rfc822_size > 0)
				{
					if (MessageStream == null) MessageStream = CurrentMessage.Message.GetEncodingStream();
					CurrentMessage.Size = rfc822_size;
					PendingBytes = rfc822_size;
					haveLiteral = true;
				}
				const string TagRfc822_Text = "RFC822.TEXT {";
				Int32 rfc822_text = ImapParser.ExtractSizeOfValue(buffered_complete, TagRfc822_Text, "}");
				if (rfc822_text > 0)
				{
					if ((CurrentMessage.Info & ImapMessageInfo.Header) != ImapMessageInfo.Header) CurrentMessage.Message.IsMime = false;
					if (CurrentMessage.Message.Parts.Count > 0)
					{
						for (int i = 0; i < CurrentMessage.Message.Parts.Count; i++)
						{
							CurrentMessage.Message.Parts[i].Dispose();
							CurrentMessage.Message.Parts[i] = null;
						}
						CurrentMessage.Message.Parts.Clear();
					}

					if (MessageStream == null) MessageStream = CurrentMessage.Message.GetContentEncodingStream();
					PendingBytes = rfc822_text;
					haveLiteral = true;
				}
				const string TagBodySection = "BODY[";
				var idx = buffered_complete.IndexOf(TagBodySection);
				if (idx != -1)
				{
					var idx2 = buffered_complete.IndexOf("]", idx);
					if (idx2 != -1)
					{
						var url_s = "{";
						var idx_size = buffered_complete.IndexOf(url_s, idx2);
						if (idx_size != -1)
						{
							var idx_size2 = buffered_complete.IndexOf("}", idx_size);
							if (idx_size2 != -1)
							{
								var size = buffered_complete.Substring(idx_size + url_s.Length, idx_size2 - (idx_size + url_s.Length));
								Int32 s = Int32.Parse(size, InvariantFormat());
								if (s > 0)
								{
									PendingBytes = s;
									haveLiteral = true;
								}
							}
						}

					}
				}

				const string TagRfc822_Envelope = "ENVELOPE ";
				Int32 rfc822_envelope = buffered_complete.IndexOf(TagRfc822_Envelope);
				if (rfc822_envelope != -1) { _buffered = buffered_complete; return; }
			}
			else if (_buffered.Length > 0)
			{
				var header_pos = buffered_complete.IndexOf('{');
				var size_pos = header_pos - "RFC822.HEADER ".Length;
				if (size_pos > -1 &&
					buffered_complete.Substring(size_pos).IndexOf("RFC822.HEADER", System.StringComparison.OrdinalIgnoreCase) == -1 &&
					buffered_complete.Substring(size_pos).IndexOf("RFC822.TEXT", System.StringComparison.OrdinalIgnoreCase) == -1 &&
					buffered_complete.Substring(size_pos).IndexOf("RFC822 ", System.StringComparison.OrdinalIgnoreCase) == -1 &&
					header_pos > -1)
				{
					var literal_end_pos = buffered_complete.IndexOf('}', header_pos);
					if (literal_end_pos > -1)
					{
						int size = 0;
						try
						{
							size = Convert.ToInt32(buffered_complete.Substring(header_pos + 1, literal_end_pos - header_pos - 1));
						}
						catch
						{
							size = 0;
						}
						if (buffered_complete.Length < literal_end_pos + size + 1)
						{
							_buffered = buffered_complete;
							return;
						}
					}
				}
				
			}
			_buffered = "";
			if (buffered_complete.EndsWith(TagLiteralEnd) && !haveLiteral)
			{
				_buffered = buffered_complete;
				return;
			}


			if (buffered_complete.IndexOf(TagFlags, System.StringComparison.OrdinalIgnoreCase) != -1)
			{
				CurrentMessage.Recent = false;
				CurrentMessage.Draft = false;
				CurrentMessage.Seen = false;
				CurrentMessage.Deleted = false;
				CurrentMessage.Flagged = false;
				CurrentMessage.Answered = false;
				CurrentMessage.Draft = false;
				string flags = ImapParser.ExtractValue(buffered_complete.ToUpper(CultureInfo.InvariantCulture), TagFlags.ToUpper(CultureInfo.InvariantCulture), ")");
				flags = flags.ToUpper(CultureInfo.InvariantCulture);
				if (flags.Length > 0)
				{
					if (flags.IndexOf("RECENT") != -1) CurrentMessage.Recent = true;
					if (flags.IndexOf("SEEN") != -1) CurrentMessage.Seen = true;
					if (flags.IndexOf("DELETED") != -1) CurrentMessage.Deleted = true;
					if (flags.IndexOf("FLAGGED") != -1) CurrentMessage.Flagged = true;
					if (flags.IndexOf("ANSWERED") != -1) CurrentMessage.Answered = true;
					if (flags.IndexOf("DRAFT") != -1) CurrentMessage.Draft = true;
				}
			}

			string uid = GetUid(buffered_complete);
			if (uid.Length > 0) CurrentMessage.Uid = uid;

			const string TagSize = "RFC822.SIZE ";
			string returnedsize = ImapParser.ExtractValue(buffered_complete, TagSize, " ");
			if (returnedsize.Length > 0) CurrentMessage.Size = Int64.Parse(returnedsize, Imap.InvariantFormat());

			string date = ImapParser.ExtractValue(buffered_complete, TagInternalDate, "\"");
			if (date.Length > 0) CurrentMessage.Date = DateTime.Parse(date, CultureInfo.InvariantCulture);

			const string TagBodystructure = "BODYSTRUCTURE (";
			var body_idx = buffered_complete.IndexOf(TagBodystructure);
			if (body_idx != -1)
			{
				if (CurrentMessage != null && CurrentMessage.Message.Parts.Count > 0)
				{
					for (int i = 0; i < CurrentMessage.Message.Parts.Count; i++)
					{
						CurrentMessage.Message.Parts[i].Dispose();
						CurrentMessage.Message.Parts[i] = null;
					}
					CurrentMessage.Message.Parts.Clear();
				}
				var tail = buffered_complete.Substring(body_idx + TagBodystructure.Length - 1);
				string results = "";
				ImapParser.GetParenGroup(tail, ref results);
				CurrentMessage.Message = new MailMessage(results, true);
			}

			const string TagEnvelope = "ENVELOPE ";
			var envelope_idx = buffered_complete.IndexOf(TagEnvelope);
			if (envelope_idx != -1)
			{
				var e = buffered_complete.Substring(envelope_idx + TagEnvelope.Length - 1);
				var E = "";
				var len = ImapParser.GetParenGroup(e, ref E);
				if (len > -1) E = E.Substring(1);

				CurrentMessage.Message.Subject = "";
				CurrentMessage.Message.To = String.Empty;
				CurrentMessage.Message.Cc = String.Empty;
				CurrentMessage.Message.Bcc = String.Empty;
				ParseEnvelope(E, CurrentMessage.Message);
			}


		}

		string GetUid(string value)
		{
			var UrlUid = "";
			var index = value.IndexOf("FETCH");
			Int32 count = value.Length;
			bool reverse = (index == -1);
			index++;
			Int32 paren = 0;
			Boolean quoted = false;
			while (index < count)
			{
				if (value[index] == '"')
				{
					quoted = !quoted;
					index++;
					continue;
				}
				if (value[index] == '(' && !quoted)
				{
					paren++;
					index++;
					continue;
				}
				if (value[index] == ')' && !quoted)
				{
					paren--;
					index++;
					continue;
				}
				if (index + 4 < count && value.Substring(index, 4) == "UID " && ((reverse && paren == 0) || (!reverse && paren == 1)))
				{
					var end = value.IndexOf(' ', index + 5);
					if (end == -1) end = value.IndexOf(')', index + 5);
					if (end > -1)
					{
						UrlUid = value.Substring(index + 4, end - index - 4);
					}
					break;
				}
				index++;
			}
			return UrlUid;
		}

		internal void ParseEnvelope(string part, MailMessage message)
		{
			string tmp2 = "";
			StringBuilder sb = new StringBuilder();

			var Part = ImapParser.GetToken(part, ref tmp2);
			if (!String.IsNullOrEmpty(tmp2))
			{
				try
				{
					message.Date = HeaderDictionary.ParseDate(tmp2);
				}
				catch (System.Exception)
				{
					message.Date = DateTime.MinValue;
				}
			}

			string subject = "";
			Part = ImapParser.GetToken(Part, ref subject);
			message.Subject = subject;
			bool escaped = false;
			for (int i = 0; i < message.Subject.Length; i++)
			{
				char x = message.Subject[i];
				if (x == '\\')
				{
					if (escaped)
					{
						escaped = false;
						message.Subject = message.Subject.Remove(i - 1, 1);
						i--;
					}
					else
					{
						escaped = true;
					}
				}
				else
				{
					if (escaped)
					{
						escaped = false;
						message.Subject = message.Subject.Remove(i - 1, 1);
						i--;
					}
				}
			}



			string _From = "";
			Int32 FromCount = 0;
			string FromValues = "";
			string FromItem;
			Part = ImapParser.GetToken(Part, ref _From);
			if (_From.Length > 0) _From = _From.Substring(1);
			while (FromCount > -1)
			{
				FromCount = 0;
				FromValues = "";
				FromCount = ImapParser.GetParenGroup(_From, ref FromValues);
				FromItem = ImapParser.ParseMailAddress(FromValues);
				if (FromItem != null) message.From = FromItem.ToString();
				if (FromCount != -1 && _From.Length > FromCount + 1)
				{
					_From = _From.Substring(FromCount);
				}
				else
				{
					FromCount = -1;
				}
			}

			Int32 SenderCount = 0;
			string SenderValues = "";
			string _Sender = "";
			Part = ImapParser.GetToken(Part, ref _Sender);
			if (_Sender.Length > 0) _Sender = _Sender.Substring(1);
			SenderCount = ImapParser.GetParenGroup(_Sender, ref SenderValues);
			string SenderItem = ImapParser.ParseMailAddress(SenderValues);
			message.Sender = SenderItem;

			Int32 ReplyToCount = 0;
			string ReplyToValues = "";

			string _ReplyTo = "";
			sb = new StringBuilder();
			Part = ImapParser.GetToken(Part, ref _ReplyTo);
			if (_ReplyTo.Length > 0) _ReplyTo = _ReplyTo.Substring(1);
			while (ReplyToCount > -1)
			{
				ReplyToCount = 0;
				ReplyToValues = "";
				ReplyToCount = ImapParser.GetParenGroup(_ReplyTo, ref ReplyToValues);
				string ReplyToItem = ImapParser.ParseMailAddress(ReplyToValues);
				if (ReplyToItem != null) sb.Append(ReplyToItem);
				if (ReplyToCount != -1 && _ReplyTo.Length > ReplyToCount + 1)
				{
					sb.Append(", ");
					_ReplyTo = _ReplyTo.Substring(ReplyToCount);
				}
				else
				{
					ReplyToCount = -1;
				}
			}
			message.ReplyTo = sb.ToString();
			sb = null;


			Int32 ToCount = 0;
			string ToValues = "";


			//to
			sb = new StringBuilder();

			string _To = "";
			Part = ImapParser.GetToken(Part, ref _To);
			if (_To.Length > 0) _To = _To.Substring(1);
			while (ToCount > -1)
			{
				ToCount = 0;
				ToValues = "";
				ToCount = ImapParser.GetParenGroup(_To, ref ToValues);
				string ToItem = ImapParser.ParseMailAddress(ToValues);
				if (ToItem != null) sb.Append(ToItem);
				if (ToCount != -1 && _To.Length > ToCount + 1)
				{
					sb.Append(", ");
					_To = _To.Substring(ToCount);
				}
				else
				{
					ToCount = -1;
				}
			}
			message.To = sb.ToString();
			sb = null;


			//cc
			sb = new StringBuilder();

			Int32 CcCount = 0;
			string CcValues = "";

			string _Cc = "";
			Part = ImapParser.GetToken(Part, ref _Cc);
			if (_Cc.Length > 0) _Cc = _Cc.Substring(1);
			while (CcCount > -1)
			{
				CcCount = 0;
				CcValues = "";
				CcCount = ImapParser.GetParenGroup(_Cc, ref CcValues);
				string CcItem = ImapParser.ParseMailAddress(CcValues);
				if (CcItem != null) sb.Append(CcItem);
				if (CcCount != -1 && _Cc.Length > CcCount + 1)
				{
					sb.Append(", ");
					_Cc = _Cc.Substring(CcCount);
				}
				else
				{
					CcCount = -1;
				}
			}
			message.Cc = sb.ToString();
			sb = null;

			//bcc
			sb = new StringBuilder();

			string _Bcc = "";
			Part = ImapParser.GetToken(Part, ref _Bcc);
			if (_Bcc.Length > 0) _Bcc = _Bcc.Substring(1);
			Int32 BccCount = 0;
			string BccValues = "";
			while (BccCount > -1)
			{
				BccCount = 0;
				BccValues = "";
				BccCount = ImapParser.GetParenGroup(_Bcc, ref BccValues);
				string BccItem = ImapParser.ParseMailAddress(BccValues);
				if (BccItem != null) sb.Append(BccItem);
				if (BccCount != -1 && _Bcc.Length > BccCount + 1)
				{
					sb.Append(", ");
					_Bcc = _Bcc.Substring(BccCount);
				}
				else
				{
					BccCount = -1;
				}
			}
			message.Bcc = sb.ToString();
			sb = null;


			string _InReplyTo = "";
			Part = ImapParser.GetToken(Part, ref _InReplyTo);
			message.Headers.SetValue("In-Reply-To", _InReplyTo);

			string _MessageId = "";
			ImapParser.GetToken(Part, ref _MessageId);
			message.Headers.SetValue("Message-ID", _MessageId);
		}


		#endregion

		#region Dispose
		/// <summary>
		/// Releases the resources used by this instance of the <see cref="Imap"/> object.
		/// </summary>
		/// <param name="disposing">A value that determines if the resources of this object are being disposed of forcibly or by finalizer.</param>
		protected override void Dispose(bool disposing)
		{
			lock (SyncRoot)
			{
				if (_disposed) return;

				if (disposing)
				{
					for (int i = 0; i < Mailboxes.Count; i++)
					{
						foreach (ImapMessage m in Mailboxes[i]) try { m.Message.Dispose(); }
							catch { }
						((List<Mailbox>)Mailboxes)[i] = null;
					}

					Mailboxes.Clear();
					Mailboxes = null;

					try { System.IO.Directory.Delete(Attachment.Directory); }
					catch { }
				}

				base.Dispose(disposing);
				_disposed = true;
			}
		}
		#endregion
	}
}
