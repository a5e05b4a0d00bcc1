using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace Briderix.Mail
{
	/// <summary>
	/// Mail Box implementation.
	/// </summary>
	public class Mailbox: List<ImapMessage>, IComparable
	{
		/// <summary>
		/// Equality, hash and sort order are all based on mailboxPath. Changing the path while the
		/// mailbox is in a hashed or sorted collection leaves that collection inconsistent.
		/// </summary>
		internal Mailbox parentMailbox;
		internal int recentCount;
		internal int firstUnseenIndex;
		internal MailboxCollection parentMailboxes;
		internal bool isWritable;
		internal bool isNotSelectable;
		internal bool hasNoSublevels;
		internal bool isMarked;
		internal bool isSubscribed;
		internal uint uidValidity;
		internal uint uidNext;
		internal ulong highestModSeq;
		private Imap m_Imap;
		private object m_Object;
		private MailboxCollection m_Mailboxes;
		internal string mailboxPath = "";
		internal bool autoRefresh = true;

		internal Mailbox(Imap imap)
		{
			this.Imap		= imap;
			parentMailboxes	= imap.Mailboxes;
			// Every mailbox starts with an empty child collection that points back to it as the
			// parent.
			Mailboxes		= new MailboxCollection(this);
		}

		internal Mailbox(Mailbox parent) : this(parent.Imap)
		{
			parentMailbox = parent;
		}

		/// <summary>
		/// Compares the full names of two mailboxes, ignoring case.
		/// </summary>
		public int CompareTo(object obj)
		{
			Mailbox other = obj as Mailbox;

			// A non-mailbox compares as equal (0) instead of throwing.
			if(other == null)
				return 0;

			// The sort ignores case, but Equals compares the paths exactly with case. So two paths
			// that differ only in case sort as equal yet are not Equals.
			return string.Compare(mailboxPath, other.mailboxPath, true, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified object is a mailbox with the same full name.
		/// </summary>
		public override bool Equals(object obj)
		{
			Mailbox other = obj as Mailbox;

			if(other == null)
				return false;

			return mailboxPath == other.mailboxPath;
		}

		/// <summary>
		/// Returns the hash code of the mailbox's full name.
		/// </summary>
		public override int GetHashCode()
		{
			return mailboxPath.GetHashCode();
		}

		/// <summary>
		/// Gets the first unseen message.
		/// </summary>
		/// <value>First unseen message in the mailbox.</value>
		public ImapMessage FirstUnseen
		{
			// firstUnseenIndex is a 1-based message number; 0 means the server reported no unseen
			// message.
			get { return firstUnseenIndex == 0 ? null : this[firstUnseenIndex - 1]; }
		}

		public string FullName
		{
			get { return mailboxPath; }
			// Setting the name sends RENAME to the server; the local path is not assigned here.
			set { new RenameCommand(this, value).Execute(); }
		}

		/// <summary>
		/// Returns all of the messages from the mailbox.
		/// </summary>
		public ImapMessage[] Get()
		{
			new FetchCommand(this).Execute();
			return ToArray();
		}

		/// <summary>
		/// Gets from the server the requested section of the provided collecition.
		/// </summary>
		/// <param name="messages">Destination array where the fetched messages are stored.</param>
		/// <param name="sections">Sections of the messages to fetch.</param>
		public ImapMessage[] Get(ImapMessage[] messages, ImapMessageInfo sections)
		{
			new FetchCommand(messages, this, sections).Execute();
			return messages;
		}

		public ImapMessage[] Get(int startIndex, int length, ImapMessageInfo sections)
		{
			// startIndex is a 0-based list index. The range covers length messages, so length must
			// be at least 1 and the range must stay inside the list.
			FetchCommand m_Command = new FetchCommand(
				this[startIndex],
				this[startIndex + length - 1],
				sections
			);

			// If the server reports a failure, an empty array is returned instead of throwing.
			if(((ImapResponse)m_Command.Execute()).Status == ImapStatus.Ok)
			{
				ImapMessage[] result = new ImapMessage[length];

				for(int i=0; i<length; i++)
					result[i] = this[i + startIndex];
			
				return result;
			}
			else
				return new ImapMessage[]{};
		}

		/// <summary>
		/// IMAP4 / IMAP4rev1 / Multipurpose Internet Mail Extensions session.
		/// </summary>
		public Imap Imap
		{
			get { return m_Imap; }
			internal set { m_Imap = value; }
		}

		/// <summary>
		/// Actual name of the mailbox.
		/// </summary>
		public string Name
		{
			get
			{
				// The name is the last segment of the path after the delimiter, or the whole path
				// if there is no delimiter.
				int index = mailboxPath.LastIndexOf(this.Imap.Delimiter);
				return (index == -1 ? mailboxPath : mailboxPath.Substring(index + 1));
			}
			set
			{
				string name = "";

				// Renaming keeps the mailbox under its current parent. The value given is only the
				// final segment of the path.
				if(parentMailbox != null)
					name = parentMailbox.mailboxPath + this.Imap.Delimiter + value;
				else
					name = value;

				new RenameCommand(this, name).Execute();
			}
		}

		/// <summary>
		/// Parent mailbox.
		/// </summary>
		public Mailbox Parent
		{
			get { return parentMailbox; }
		}

		/// <summary>
		/// Indicates whether the mailbox is read only.
		/// </summary>
		public bool ReadOnly
		{
			get { return !isWritable; }
		}
		
		/// <summary>
		/// Returns the number of recent messages.
		/// </summary>
		public int Recent
		{
			get { return recentCount; }
		}

		/// <summary>
		/// Use the Add method of the Mailbox instead.
		/// </summary>
		/// <param name="message">Message to append.</param>
		/// <remarks>Use the Add method.</remarks>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Add(ImapMessage message)
		{
			throw new InvalidOperationException(strings.MailboxAddImapMessage); 
		}
		
		/// <summary>
		/// Adds to the local list only, with no server command. The public Add(ImapMessage) always
		/// throws.
		/// </summary>
		internal void AddMessage(ImapMessage message)
		{
			base.Add(message);
		}

		/// <summary>
		/// Appends an encoded message to the mailbox.
		/// </summary>
		/// <param name="encodedMessage">Stream containing the encoded message.</param>
		/// <param name="flags">Flags to set on the appended message.</param>
		/// <param name="date">Internal date of the appended message.</param>
		public void Add(Stream encodedMessage, ImapFlags flags, DateTime date)
		{
			AppendCommand command = new AppendCommand(encodedMessage, this, flags, date);
			command.Execute();
		}

		/// <summary>
		/// Appends a message to the mailbox.
		/// </summary>
		/// <param name="message">Message to append.</param>
		public void Add(MailMessage message)
		{
			AppendCommand command = new AppendCommand(message, this);
			command.Execute();
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Remove(ImapMessage message)
		{
			throw new InvalidOperationException(strings.MailboxRemove);
		}

		/// <summary>
		/// Not supported.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void RemoveAt(int index)
		{
			throw new InvalidOperationException(strings.MailboxRemoveAt);
		}

		internal ImapMessage RemoveMessageAt(int offset)
		{
			ImapMessage m_Temporary = this[offset];
			// The removed message is given Id 0, and the messages after it are renumbered, because
			// ids are 1-based positions in the list.
			m_Temporary.Id = 0;

			base.RemoveAt(offset);

			for(int i=offset; i<this.Count; i++)
				this[i].Id = i + 1;

			return m_Temporary;
		}
		
		/// <summary>
		/// Whether or not this mailbox is selectable.
		/// </summary>
		public bool Selectable
		{
			get { return !isNotSelectable; }
		}
		
		/// <summary>
		/// Whether or not nested mailboxes are allowed.
		/// </summary>
		public bool SublevelsAllowed
		{
			get { return !hasNoSublevels; }
		}

		/// <summary>
		/// Whether or not this mailbox has been marked as changed.
		/// </summary>
		public bool Marked
		{
			get { return isMarked; }
		}

		/// <summary>
		/// Clears all messages from the mailbox.
		/// </summary>
		public void Clear()
		{
			// Clear and Purge both run the expunge command and differ only in the flag passed to
			// it.
			new ImapExpungeCommand(this, true).Execute();
		}

		/// <summary>
		/// Purges the messages in the mailbox without removing them.
		/// </summary>
		public ImapResponse[] Purge()
		{
			return (ImapResponse[]) new ImapExpungeCommand(this, false).Execute();
		}

		/// <summary>
		/// Gets or sets user-defined data associated with the mailbox.
		/// </summary>
		public object Tag
		{
			get { return m_Object; }
			set { m_Object = value; }
		}

		/// <summary>
		/// MailBoxes collection associated with the current mailbox.
		/// </summary>
		public MailboxCollection Mailboxes
		{
			get { return m_Mailboxes; }
			private set { m_Mailboxes= value; }
		}

		public ImapResponse Subscribe()
		{
			return (ImapResponse)new SubscribeCommand(this).Execute();
		}

		public ImapResponse Unsubscribe()
		{
			return (ImapResponse)new UnsubscribeCommand(this).Execute();
		}

		internal bool AllMessagesHaveUid
		{
			get
			{
				// An empty mailbox counts as false, so an empty list does not count as fully
				// identified by UID.
				if(Count == 0)
					return false;

				foreach(ImapMessage message in this)
				{
					if(message.Uid.Length == 0)
						return false;
				}

				return true;
			}
		}
		
		/// <summary>
		/// Updates the remote flags of the specified collection of messages with the ones specified.
		/// </summary>
		/// <param name="messages">Collection of message to update.</param>
		/// <param name="set">Whether or not to set (true) or remove (false) the specified flags.</param>
		/// <param name="flags">Flags to set or remove.</param>
		public ImapResponse Update(ImapMessage[] messages, bool set, ImapFlags flags)
		{
			return (ImapResponse) new StoreCommand(messages, this, set, flags).Execute();
		}

		/// <summary>
		/// Updates the remote flags of the specified collection of messages with the ones specified.
		/// </summary>
		/// <param name="startIndex">First message to update.</param>
		/// <param name="length">Number of messages to increment.</param>
		/// <param name="set">Whether or not to set (true) or remove (false) the specified flags.</param>
		/// <param name="flags">Flags to set or remove.</param>
		public ImapResponse Update(int startIndex, int length, bool set, ImapFlags flags)
		{
			return (ImapResponse) new StoreCommand(this[startIndex], this[startIndex + length - 1], set, flags).Execute();
		}

		/// <summary>
		/// Copies the specified messages to the destination mailbox provided.
		/// </summary>
		/// <param name="messages">Messages to be copied.</param>
		/// <param name="destination">Mailbox where to copy the messages to.</param>
		public ImapResponse Copy(ImapMessage[] messages, Mailbox destination)
		{
			return (ImapResponse) new ImapCopyCommand(messages, this, destination).Execute();
		}

		/// <summary>
		/// Copies the specified sequence of messages to the destination mailbox provided.
		/// </summary>
		/// <param name="first">First message to be copied.</param>
		/// <param name="last">Last message in the sequence of messages to be copied.</param>
		/// <param name="destination">Mailbox where to copy the messages to.</param>
		public ImapResponse Copy(ImapMessage first, ImapMessage last, Mailbox destination)
		{
			return (ImapResponse) new ImapCopyCommand(first, last, destination).Execute();
		}
		
		/// <summary>
		/// Searches this instance of a mailbox for specific criteria.
		/// </summary>
		/// <param name="criteria">Clauses of the criteria.</param>
		public ImapMessage[] Search(ImapSearchParameter[] criteria)
		{
			return (ImapMessage[]) new SearchCommand(this, criteria).Execute();
		}

		/// <summary>
		/// The local list is rebuilt with count placeholder messages numbered 1..count.
		/// </summary>
		internal void PopulateMessages(int count)
		{
			base.Clear();

			for(int i=1; i <= count; i++)
			{
				ImapMessage message = new ImapMessage(this);
				message.Id = i; 
				AddMessage(message);
			}
		}

		internal bool IsInSameHierarchy(string path)
		{
			// Only paths that contain the delimiter have a root. The own path must contain the
			// delimiter too, otherwise the result is false.
			int index = path.IndexOf(this.Imap.Delimiter);

			if(index == -1)
				return false;

			string root		= path.Substring(0, index);
			int ownIndex	= mailboxPath.IndexOf(this.Imap.Delimiter);

			return ownIndex != -1 && root == mailboxPath.Substring(0, ownIndex);
		}
	}
}
