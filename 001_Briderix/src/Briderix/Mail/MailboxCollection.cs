using System;
using System.Collections.Generic;

namespace Briderix.Mail
{
	/// <summary>
	/// Collection of mailboxes.
	/// </summary>
	public class MailboxCollection: List<Mailbox>
	{
		internal Mailbox parentMailbox;
		internal Imap imapClient;

		internal MailboxCollection(Imap imap)
		{
			imapClient = imap;
		}

		internal MailboxCollection(Mailbox mailbox)
		{
			imapClient		= mailbox.Imap;
			parentMailbox	= mailbox;
		}

		/// <summary>
		/// Creates a new mailbox with the specified name.
		/// </summary>
		/// <param name="name">Name of the mailbox to create.</param>
		public Mailbox Add(string name)
		{
			string path = "";

			// Child mailboxes are created under the parent's full path, joined with the server's
			// hierarchy delimiter.
			if(parentMailbox != null)
				path = path + parentMailbox.mailboxPath + imapClient.Delimiter;

			path += name;

			return (Mailbox) new CreateCommand(path, parentMailbox, imapClient).Execute();
		}

		/// <summary>
		/// Gets a mailbox based on its name.
		/// </summary>
		public Mailbox this[string name]
		{
			get	
			{
				foreach(Mailbox mailbox in this)
				{
					// A name can match as a full path or, for a child collection, as a path
					// relative to the parent. If neither matches, the tree is walked one segment
					// at a time.
					if(mailbox.mailboxPath.Equals(name))
						return mailbox;

					if (null != parentMailbox)
					{
						string absoluteName = parentMailbox.mailboxPath + imapClient.Delimiter + name;

						if(mailbox.mailboxPath.Equals(absoluteName))
							return mailbox;
					}
				}

				List<Mailbox> mailboxes = this;
				return FindByPath(name, ref mailboxes);
			}
		}

		internal Mailbox FindByPath(string path, ref List<Mailbox> mailboxes)
		{
			// Splits into at most two parts: the first segment and the rest. For example, with '/'
			// as the delimiter, "a/b/c" becomes "a" and "b/c".
			string[] parts = path.Split(new char[] { imapClient.Delimiter }, 2);

			if(parts.Length > 1)
			{
				Mailbox mailbox = mailboxes.Find(m => m.Name.Equals(parts[0]));

				if(mailbox == null || mailbox.Mailboxes.Count == 0)
					return null;

				List<Mailbox> children = mailbox.Mailboxes;
				return FindByPath(parts[1], ref children);
			}

			return mailboxes.Find(m => m.Name.Equals(path));
		}

		/// <summary>
		/// Refreshes the mailbox tree.
		/// </summary>
		public void Refresh()
		{
			if(parentMailbox != null)
			{
				// When autoRefresh is false on the parent, the child list is not refreshed.
				if(parentMailbox.autoRefresh)
					new ListCommand(parentMailbox).Execute();
			}
			else
			{
				new ListCommand(imapClient, true).Execute();
			}
		}

		/// <summary>
		/// Removes a mailbox.
		/// </summary>
		/// <param name="value">Mailbox to remove.</param>
		/// <remarks>Any nested mailboxes will not be removed. The server may or may not allow for
		/// mailboxes to be removed without removing child mailboxes, if this happens, you will
		/// get a runtime error from the server.</remarks>
		public void Remove(Mailbox value)
		{
			DeleteCommand command = new DeleteCommand(value, this);
			command.Execute();
		}

		internal void RemoveMailbox(Mailbox value)
		{
			// The collection is kept sorted after a removal, using the path order from
			// Mailbox.CompareTo.
			base.Remove(value);
			this.Sort();
		}

		/// <summary>
		/// Not supported; use the Add method instead.
		/// </summary>
		public void Insert(int index, Mailbox item)
		{
			// Inserting at a position would bypass the server CREATE that Add performs.
			throw new InvalidOperationException(strings.UseAdd);
		}
	}
}
