/*
 * Checks Reply, ReplyAll, each ForwardFormat and conversion from System.Net.Mail.MailMessage by
 * saving every result and opening it again, so the assertions see what a reader would get.
 * Original builds a fresh message on each call, with two To addresses, one Cc, text, HTML and one
 * attachment, so no test changes another's input.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briderix.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
	public class ReplyForwardTests
	{
		static MailMessage Original()
		{
			var message = new MailMessage("Original text", "<p>Original</p>", null,
				new List<Attachment> { new Attachment(Encoding.ASCII.GetBytes("plan"), "plan.txt") });
			message.From = "alice@example.com";
			message.To = "bob@example.com, carol@example.com";
			message.Cc = "dave@example.com";
			message.Subject = "Plans";
			return message;
		}

		/// <summary>
		/// What a reader gets: the message saved and opened again.
		/// </summary>
		static MailMessage Sent(MailMessage message)
		{
			// ToArray copies every written byte whatever the stream's position, and the new stream
			// starts at position 0 for parsing.
			var stream = new MemoryStream();
			message.Save(stream);
			return new MailMessage(new MemoryStream(stream.ToArray()));
		}

		[Fact]
		public void ReplyAndReplyAllAddressTheSenderAndOthersAndKeepTheOriginal()
		{
			MailMessage reply = Sent(Original().Reply("bob@example.com", "Agreed"));
			Assert.Equal("alice@example.com", reply.To);
			Assert.Equal("bob@example.com", reply.From);
			Assert.Equal("Re: Plans", reply.Subject);
			Assert.Equal("Agreed", reply.Text.TrimEnd());
			Assert.Equal("plan.txt", reply.Attachments.Single().FileName);

			// The replier bob is dropped from the recipients: To keeps the sender, and carol from
			// To joins dave from Cc in Cc.
			MailMessage all = Sent(Original().ReplyAll("bob@example.com", "Agreed"));
			Assert.Equal("alice@example.com", all.To);
			Assert.Equal("carol@example.com, dave@example.com", all.Cc);
		}

		[Fact]
		public void ForwardInEachFormat()
		{
			// Standard puts the new text before the original text in one body and keeps the
			// original's attachment.
			MailMessage standard = Sent(Original().Forward("bob@example.com", "erin@example.com", "FYI\r\n", ForwardFormat.Standard));
			Assert.Equal("Fwd: Plans", standard.Subject);
			Assert.Equal("erin@example.com", standard.To);
			Assert.Equal("FYI\r\nOriginal text", standard.Text.TrimEnd());
			Assert.Equal("plan.txt", standard.Attachments.Single().FileName);

			// The Attachment format sends the original as a message/rfc822 part named after its
			// subject, and that part opens to the original message.
			MailMessage attached = Sent(Original().Forward("bob@example.com", "erin@example.com", "FYI", ForwardFormat.Attachment));
			Assert.Equal("FYI", attached.Text.TrimEnd());
			Attachment eml = attached.Attachments.Single();
			Assert.Equal("Plans.eml", eml.FileName);
			Assert.Equal("message/rfc822", eml.ContentType.MediaType);
			Assert.Equal("Plans", new MailMessage(new MemoryStream(eml.ContentToArray())).Subject);

			MailMessage alternative = Sent(Original().Forward("bob@example.com", "erin@example.com", "FYI", ForwardFormat.Alternative));
			Assert.Equal("multipart/alternative", alternative.ContentType.MediaType);
			Assert.Equal("FYI", alternative.Text.TrimEnd());
			Assert.Equal("plan.txt", alternative.Attachments.Single().FileName);

			// Redirect keeps the subject with no prefix, puts the new recipient in To and clears
			// Cc to an empty string.
			MailMessage redirect = Sent(Original().Forward("bob@example.com", "erin@example.com", "FYI", ForwardFormat.Redirect));
			Assert.Equal("Plans", redirect.Subject);
			Assert.Equal("erin@example.com", redirect.To);
			Assert.Equal("", redirect.Cc);
			Assert.Equal("FYI", redirect.Text.TrimEnd());
		}

		[Fact]
		public void MessageFromSystemNetMailMessage()
		{
			var net = new System.Net.Mail.MailMessage("alice@example.com", "bob@example.com", "Hello", "Body text");
			net.CC.Add("carol@example.com");
			net.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(new byte[] { 1, 2, 3 }), "a.bin"));

			// CC and the stream attachment carry over along with sender, recipient, subject and
			// body.
			MailMessage message = Sent(new MailMessage(net));
			Assert.Equal("alice@example.com", message.From);
			Assert.Equal("bob@example.com", message.To);
			Assert.Equal("carol@example.com", message.Cc);
			Assert.Equal("Hello", message.Subject);
			Assert.Equal("Body text", message.Text.TrimEnd());
			Assert.Equal(new byte[] { 1, 2, 3 }, message.Attachments.Single().ContentToArray());
		}
	}
}
