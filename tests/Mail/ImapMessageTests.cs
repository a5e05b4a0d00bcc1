/*
 * Two tests check how the client reads and changes messages. The first fetches each kind of
 * message information and records progress events. The second searches, sets flags, copies,
 * appends and expunges. Each test logs in as its own fixture user, messages or store, so each
 * starts from the three seeded INBOX messages whatever the other tests change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Briderix.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// The collection gives every class in it one ImapDovecot, started once and passed to each
	/// constructor, so dovecot is not restarted for each test.
	/// </summary>
	[Collection("ImapDovecot")]
	public class ImapMessageTests
	{
		readonly ImapDovecot dovecot;

		public ImapMessageTests(ImapDovecot dovecot)
		{
			this.dovecot = dovecot;
		}

		[Fact]
		public void FetchesEachKindOfInformationWithProgress()
		{
			var imap = Login("messages");
			var progress = new List<ImapProgressEventArgs>();
			imap.Progress += (sender, e) => progress.Add(e);
			Mailbox inbox = imap.Select("INBOX");
			Assert.Equal(3, inbox.Count);
			// Dovecot sends the subject with quotes as a literal inside the envelope.
			var third = inbox[2];
			third.Get(ImapMessageInfo.Envelope);
			// The seeded subject is an encoded word followed by a quoted "Third"; it must come
			// back decoded, with the quotes kept.
			Assert.Equal("Grüße \"Third\"", third.Message.Subject);
			Assert.Equal("\"Alice Example\" <alice@example.com>", third.Message.From);
			Assert.Equal("bob@example.com", third.Message.To);
			Assert.Equal("dave@example.com", third.Message.Cc);

			// The default fetch: flags, UID, internal date and the whole message.
			ImapMessage[] all = inbox.Get();
			Assert.Equal(new[] { "First", "Second", "Grüße \"Third\"" }, all.Select(m => m.Message.Subject));
			Assert.Equal("Hello Bob,\r\nthe first message.\r\n", all[0].Message.Text);
			Assert.True(all[2].Flagged && all[2].Seen && !all[0].Flagged);
			Assert.Equal(new[] { "1", "2", "3" }, all.Select(m => m.Uid));
			Assert.Contains(progress, p => p.Final && p.Message == all[1] && p.Position == p.Length);

			ImapMessage second = inbox[1];
			second.Get(ImapMessageInfo.Envelope | ImapMessageInfo.Flags | ImapMessageInfo.Size | ImapMessageInfo.Structure);
			Assert.Equal("Second", second.Message.Subject);
			Assert.Equal("carol@example.com", second.Message.From);
			// Seed writes the message with CRLF line ends, so the byte length of the maildir file,
			// found by its name prefix, must equal the size the server reports.
			Assert.Equal(new FileInfo(Directory.GetFiles(dovecot.Dir + "/home/messages/Maildir/cur", "1000000002*")[0]).Length, second.Size);
			Assert.Equal(2, second.Message.Parts.Count);
			var attachment = (Attachment)second.Message.Parts[1];
			// With true the part comes back still encoded and with its own header, so the base64
			// text follows the blank line.
			Stream encoded = second.GetPart(attachment, true);
			Assert.Contains("\r\n\r\nAAECAwQFBgcICQ==", new StreamReader(encoded).ReadToEnd());
			Assert.Equal(Enumerable.Range(0, 10).Select(i => (byte)i), attachment.ContentToArray());

			// A fresh MailMessage makes the next assertion depend on the Header fetch alone, not
			// on what the envelope fetch above filled in.
			third.Message = new MailMessage();
			third.Get(ImapMessageInfo.Header);
			Assert.Equal("<Third@example.com>", third.Message.Headers["Message-ID"].Body);
			var whole = new MemoryStream();
			third.Get(whole, ImapMessageInfo.Message);
			Assert.EndsWith("\r\n\r\nThird body.\r\n", Encoding.ASCII.GetString(whole.ToArray()));
			Assert.Equal(new[] { "1", "2" }, inbox.Get(0, 2, ImapMessageInfo.Uid | ImapMessageInfo.Date).Select(m => m.Uid));
			imap.Close();
		}

		[Fact]
		public void SearchesStoresFlagsCopiesAppendsAndExpunges()
		{
			var imap = Login("store");
			Mailbox inbox = imap.Select("INBOX");
			Assert.Equal(new[] { 2 }, inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "Second") }).Select(m => m.Id));
			// Messages 1 and 3 are both from alice, but the third was seeded seen (FS in its file
			// name), so only 1 matches.
			Assert.Equal(new[] { 1 }, inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.From, "alice"), new ImapSearchParameter(ImapCriterion.NotSeen, null) }).Select(m => m.Id));
			Assert.Empty(inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Subject, "Nothing") }));
			// All criteria must hold together: only the third message has a Cc to dave and the
			// Flagged flag.
			Assert.Equal(new[] { 3 }, inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Cc, "dave"), new ImapSearchParameter(ImapCriterion.SentSince, "1-Jan-2024"),
				new ImapSearchParameter(ImapCriterion.Flagged, null), new ImapSearchParameter(ImapCriterion.Larger, "10") }).Select(m => m.Id));
			Assert.Equal(new[] { 2 }, inbox.Search(new[] { new ImapSearchParameter(ImapCriterion.Body, "the attachment") }).Select(m => m.Id));

			Assert.Equal(ImapStatus.Ok, inbox[0].Update(true, ImapFlags.Flagged | ImapFlags.Answered).Status);
			Assert.Equal(ImapStatus.Ok, inbox.Update(new[] { inbox[2] }, false, ImapFlags.Flagged).Status);
			inbox.Get(inbox.ToArray(), ImapMessageInfo.Flags);
			// Message 1 gained Flagged and the third, seeded flagged, lost it, so only the first
			// is flagged now.
			Assert.Equal(new[] { true, false, false }, inbox.Select(m => m.Flagged));
			Assert.True(inbox[0].Answered);

			Mailbox archive = imap.Mailboxes["Archive"];
			inbox[0].CopyTo(archive);
			Assert.Equal(ImapStatus.Ok, inbox.Copy(inbox[1], inbox[2], archive).Status);
			Mailbox sent = imap.Mailboxes["Sent"];
			sent.Add(new MailMessage { From = "bob@example.com", To = "alice@example.com", Subject = "Reply", Text = "Thanks" });
			sent.Add(new MemoryStream(Encoding.ASCII.GetBytes(ImapDovecot.Message("Raw", "bob@example.com", "\r\nRaw body.\r\n"))), ImapFlags.Flagged, new DateTime(2024, 2, 3));

			// Get on a mailbox that is not selected selects it first. The internal date is read whatever the machine's culture.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// ar-SA uses a non-Gregorian calendar by default, so the internal date must not be
			// read with the current culture; the finally restores the thread's culture for later
			// tests.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("ar-SA");
			try { Assert.Equal(new[] { "Reply", "Raw" }, sent.Get().Select(m => m.Message.Subject)); }
			finally { Thread.CurrentThread.CurrentCulture = culture; }
			Assert.Equal(new[] { false, true }, sent.Select(m => m.Flagged));
			Assert.Equal(new DateTime(2024, 2, 3), sent[1].Date.Date);

			Assert.Equal(3, archive.Get().Length);
			// Marking the first two copies deleted leaves the third, whose Message-ID is checked
			// after Purge removes two.
			archive.Update(0, 2, true, ImapFlags.Deleted);
			Assert.Equal(2, archive.Purge().Length);
			Assert.Equal("<Third@example.com>", archive.Single().Message.Headers["Message-ID"].Body);
			archive.Clear();
			Assert.Empty(imap.Select("Archive"));
			imap.Close();
		}

		Imap Login(string user)
		{
			var imap = dovecot.Client(user);
			imap.Connect();
			imap.Authenticate();
			return imap;
		}
	}
}
