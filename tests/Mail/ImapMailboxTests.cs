/*
 * Runs one long test against the dovecot fixture as the user boxes, whose maildir is seeded with
 * INBOX, Archive, Archive/2024 and Sent and touched by no other test. The steps share one
 * connection and build on each other: the tree read at login is checked, then mailboxes are
 * selected, created, subscribed, renamed and deleted, ending with the four seeded mailboxes again.
 */
using System.IO;
using System.Linq;
using Briderix.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
	[Collection("ImapDovecot")]
	public class ImapMailboxTests
	{
		readonly ImapDovecot dovecot;

		public ImapMailboxTests(ImapDovecot dovecot)
		{
			this.dovecot = dovecot;
		}

		[Fact]
		public void ListsTheTreeSelectsCreatesRenamesSubscribesAndDeletes()
		{
			var imap = dovecot.Client("boxes");
			imap.Connect();
			// Authenticate fills the Mailboxes tree (ImapSession.PopulateMailboxTree).
			imap.Authenticate();
			Assert.Equal('/', imap.Delimiter);
			Assert.Equal(new[] { "Archive", "INBOX", "Sent" }, imap.Mailboxes.Select(m => m.FullName).OrderBy(n => n));
			Mailbox archive = imap.Mailboxes["Archive"];
			Mailbox year = archive.Mailboxes.Single();
			Assert.Equal("Archive/2024", year.FullName);
			Assert.Equal("2024", year.Name);
			Assert.Same(archive, year.Parent);
			Assert.Same(year, imap.Mailboxes["Archive/2024"]);
			Assert.Equal(new[] { "Archive", "Archive/2024", "INBOX", "Sent" }, imap.GetAllMailboxes().Select(m => m.FullName).OrderBy(n => n));
			Assert.Equal(new[] { "Archive", "INBOX", "Sent" }, imap.List().Select(m => m.FullName).OrderBy(n => n));
			// With '*' the list spans every level, so Archive/2024 makes the fourth entry, while
			// List() above gave only the three top-level names; '%' under Archive matches exactly
			// one level down.
			Assert.Equal(4, imap.List("", "*", false).Length);
			Assert.Equal("Archive/2024", imap.List("Archive", "%", false).Single().FullName);
			Assert.Same(year, archive.Mailboxes["2024"]);

			Mailbox sent = imap.Select("Sent");
			Assert.Same(sent, imap.SelectedMailbox);
			Assert.False(sent.ReadOnly);
			Assert.Empty(sent);
			Mailbox inbox = imap.Select("INBOX");
			// Of the three seeded INBOX messages only the third carries the S (seen) flag in its
			// file name, so the first message is the first unseen.
			Assert.Same(inbox[0], inbox.FirstUnseen);

			Mailbox child = archive.Mailboxes.Add("2025");
			Assert.Equal("Archive/2025", child.FullName);
			Assert.Contains("Archive/2025", archive.Mailboxes.Select(m => m.FullName));
			Mailbox projects = imap.Mailboxes.Add("Projekte & Entwürfe");
			Assert.Contains("Projekte & Entwürfe", imap.Mailboxes.Select(m => m.FullName));
			// On the wire (and in dovecot's maildir) the name is modified UTF-7 (RFC 3501 5.1.3).
			Assert.True(Directory.Exists(dovecot.Dir + "/home/boxes/Maildir/.Projekte &- Entw&APw-rfe"));

			Assert.Equal(ImapStatus.Ok, child.Subscribe().Status);
			Assert.Contains("Archive/2025", imap.List("", "*", true).Select(m => m.FullName));
			Assert.Equal(ImapStatus.Ok, child.Unsubscribe().Status);
			Assert.DoesNotContain("Archive/2025", imap.List("", "*", true).Select(m => m.FullName));

			projects.Name = "Renamed";
			Assert.Equal("Renamed", projects.FullName);
			// After Refresh, Renamed standing in place of the old name shows the rename held on
			// the server and not only in the local object.
			imap.Mailboxes.Refresh();
			Assert.Equal(new[] { "Archive", "INBOX", "Renamed", "Sent" }, imap.Mailboxes.Select(m => m.FullName).OrderBy(n => n));

			imap.Mailboxes.Remove(imap.Mailboxes["Renamed"]);
			archive.Mailboxes.Remove(child);
			// Removing both created mailboxes returns Archive to its one seeded child and the
			// account to its four seeded mailboxes, so the maildir ends as it began.
			Assert.Equal(new[] { "Archive/2024" }, archive.Mailboxes.Select(m => m.FullName));
			Assert.Equal(new[] { "Archive", "Archive/2024", "INBOX", "Sent" }, imap.GetAllMailboxes().Select(m => m.FullName).OrderBy(n => n));
			imap.Close();
		}
	}
}
