/*
 * Checks MailMessage's MIME writing and reading. One test builds a message with text, HTML, a
 * nested message and base64 and uuencoded attachments, saves it, checks the raw text, then opens
 * it and compares each part. The others parse hand-written messages by writing their bytes into
 * the stream from GetEncodingStream, covering encoded words, folding, nested multiparts, each
 * transfer encoding and loose but allowed syntax. The last checks that a cloned attachment keeps
 * its content once the original is disposed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Briderix.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
	public class MimeTests
	{
		[Fact]
		public void MessageWithTextHtmlAndAttachmentsSavesToFileAndOpensEqual()
		{
			// Values 0 to 299 cast to byte wrap, so 256 becomes 0 and 299 becomes 43: the
			// attachment holds every byte value, some twice.
			byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			var inner = new MailMessage { From = "carol@example.com", To = "alice@example.com", Subject = "Inner", Text = "Inner text" };
			var message = new MailMessage("Grüße aus Berlin\r\nline2", "<p>Hello <b>world</b></p>", null,
				new List<Attachment> { new Attachment(data, "data.bin") });
			message.Parts.Add(new Messagepart(inner, "inner.eml"));
			// Longer than the 45 bytes one uuencoded line carries, so the encoded body takes more
			// than one line.
			var uu = new Attachment(Encoding.ASCII.GetBytes("uuencoded `content` of more than forty-five bytes, to span lines"), "uu.txt");
			uu.TransferEncoding = TransferEncoding.Uuencode;
			message.Attachments.Add(uu);
			message.From = "Zoë <alice@example.com>";
			message.To = "bob@example.com";
			message.Cc = "carol@example.com";
			message.Subject = "Round trip über alles";
			message.Priority = Priority.High;

			string path = Path.GetTempFileName();
			message.Save(path);
			string text = File.ReadAllText(path, Encoding.ASCII);
			// No UTF-8 byte order mark, quoted-printable encoded, may appear anywhere, and the
			// pattern matches any line feed not preceded by a carriage return.
			Assert.DoesNotContain("=EF=BB=BF", text);
			Assert.DoesNotMatch("[^\r]\n", text);
			// Priority.High is written as X-Priority 2, and the subject's ü forces an encoded word
			// after its plain words.
			Assert.Contains("X-Priority: 2\r\n", text);
			Assert.Contains("Subject: Round trip =?", text);
			Assert.Contains("\r\nbegin 0666 uu.txt\r\n", text);

			var opened = new MailMessage();
			opened.Open(path);
			File.Delete(path);
			// The display name comes back quoted, so From is compared with that form rather than
			// the string that was set.
			Assert.Equal("\"Zoë\" <alice@example.com>", opened.From);
			Assert.Equal(message.To, opened.To);
			Assert.Equal(message.Cc, opened.Cc);
			Assert.Equal(message.Subject, opened.Subject);
			Assert.Equal(Priority.High, opened.Priority);
			// Dates are compared in the R format, which drops the fractions of a second a Date
			// header cannot carry.
			Assert.Equal(message.Date.ToString("R"), opened.Date.ToString("R"));
			Assert.Equal("Grüße aus Berlin\r\nline2", opened.Text);
			// The HTML sits alone in a multipart/related part, which is written collapsed and closed
			// with a line break.
			Assert.Equal("<p>Hello <b>world</b></p>", opened.Html.TrimEnd());
			// The nested message stays in Parts as a Messagepart rather than among Attachments.
			Assert.Equal(new[] { "data.bin", "uu.txt" }, opened.Attachments.Select(a => a.FileName));
			Assert.Equal(data, opened.Attachments[0].ContentToArray());
			Assert.Equal(uu.ContentToArray(), opened.Attachments[1].ContentToArray());
			MailMessage openedInner = opened.Parts.OfType<Messagepart>().Single().Content;
			Assert.Equal("Inner", openedInner.Subject);
			Assert.Equal("Inner text", openedInner.Text.TrimEnd());
			Assert.Empty(opened.GetDecodingExceptions(true));
		}

		/// <summary>
		/// Exercises, in order: an encoded word in From, To and Subject folded onto continuation
		/// lines, a preamble, a multipart/alternative nested in multipart/mixed, quoted-printable
		/// with a soft break and a boundary string in mid-line that must not split the part, 8bit
		/// UTF-8 HTML, a base64 attachment named in RFC 2231 form, a uuencoded attachment and an
		/// epilogue.
		/// </summary>
		const string Received =
			"From: =?utf-8?B?SsO8cmdlbg==?= <juergen@example.com>\r\n" +
			"To: bob@example.com,\r\n" +
			"\tcarol@example.com\r\n" +
			"Subject: =?iso-8859-1?Q?Gr=FC=DFe?= aus\r\n" +
			" Berlin\r\n" +
			"MIME-Version: 1.0\r\n" +
			"Content-Type: multipart/mixed; boundary=\"outer\"\r\n" +
			"\r\n" +
			"This is a preamble.\r\n" +
			"--outer\r\n" +
			"Content-Type: multipart/alternative; boundary=\"inner\"\r\n" +
			"\r\n" +
			"--inner\r\n" +
			"Content-Type: text/plain; charset=iso-8859-1\r\n" +
			"Content-Transfer-Encoding: quoted-printable\r\n" +
			"\r\n" +
			"Gr=FC=DFe, a soft=\r\n" +
			" break and --inner inside a line.\r\n" +
			"--inner\r\n" +
			"Content-Type: text/html; charset=utf-8\r\n" +
			"Content-Transfer-Encoding: 8bit\r\n" +
			"\r\n" +
			"<p>Grüße</p>\r\n" +
			"--inner--\r\n" +
			"--outer\r\n" +
			"Content-Type: application/octet-stream\r\n" +
			"Content-Disposition: attachment; filename*=utf-8''%C3%BCber.bin\r\n" +
			"Content-Transfer-Encoding: base64\r\n" +
			"\r\n" +
			"AAEC/f7/\r\n" +
			"--outer\r\n" +
			"Content-Type: application/octet-stream\r\n" +
			"Content-Disposition: attachment; filename=\"uu.txt\"\r\n" +
			"Content-Transfer-Encoding: uuencode\r\n" +
			"\r\n" +
			"begin 644 uu.txt\r\n" +
			"M=75E;F-O9&5D('!A>6QO860L(# Q,C,T-38W.#D@=VET:\"!S;VUE(&UO<F4@\r\n" +
			"A8GET97,@=&\\@<&%S<R!F;W)T>2UF:79E(&)Y=&5S(2$*\r\n" +
			"`\r\n" +
			"end\r\n" +
			"--outer--\r\n" +
			"epilogue\r\n";

		[Fact]
		public void OpensEncodedWordsFoldedHeadersNestedPartsAndEveryTransferEncoding()
		{
			// Fed one byte at a time, so every boundary and line break is split between writes.
			var message = new MailMessage();
			using (Stream stream = message.GetEncodingStream())
				foreach (byte b in Encoding.UTF8.GetBytes(Received))
					stream.Write(new[] { b }, 0, 1);

			Assert.Equal("\"Jürgen\" <juergen@example.com>", message.From);
			Assert.Equal("bob@example.com, carol@example.com", message.To);
			Assert.Equal("Grüße aus Berlin", message.Subject);
			// The soft break joins soft= with the next line, which starts with a space, giving
			// soft break; --inner in mid-line stays text.
			Assert.Equal("Grüße, a soft break and --inner inside a line.", message.Text);
			Assert.Equal("<p>Grüße</p>", message.Html);
			Assert.Equal(new[] { "über.bin", "uu.txt" }, message.Attachments.Select(a => a.FileName));
			Assert.Equal(new byte[] { 0, 1, 2, 253, 254, 255 }, message.Attachments[0].ContentToArray());
			Assert.Equal("uuencoded payload, 0123456789 with some more bytes to pass forty-five bytes!!\n",
				Encoding.ASCII.GetString(message.Attachments[1].ContentToArray()));
			Assert.Empty(message.GetDecodingExceptions(true));
		}

		/// <summary>Parameters with no space after their ';', delimiter lines with trailing white
		/// space and a soft line break ending in a bare line feed, all of which RFC 2045/2046 allow.</summary>
		const string Unspaced =
			"From: alice@example.com\r\n" +
			"MIME-Version: 1.0\r\n" +
			"Content-Type: multipart/mixed;charset=us-ascii;boundary=\"b\"\r\n" +
			"\r\n" +
			"--b\r\n" +
			"Content-Type: text/plain;format=flowed;charset=iso-8859-1\r\n" +
			"Content-Transfer-Encoding: quoted-printable\r\n" +
			"\r\n" +
			"Gr=FC=DFe, a soft=\nbreak\r\n" +
			"--b \t\r\n" +
			"Content-Type: application/octet-stream\r\n" +
			"Content-Disposition: attachment;filename=\"a.bin\"\r\n" +
			"Content-Transfer-Encoding: base64\r\n" +
			"\r\n" +
			"AAECAw==\r\n" +
			"--b-- \r\n";

		/// <summary>
		/// Text.Length serves as the byte count because ASCII gives one byte per character; the
		/// texts passed here hold only ASCII.
		/// </summary>
		static MailMessage Open(string text)
		{
			var message = new MailMessage();
			using (Stream stream = message.GetEncodingStream())
				stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
			return message;
		}

		[Fact]
		public void OpensUnspacedParametersPaddedDelimitersAndBareLineFeedSoftBreaks()
		{
			MailMessage message = Open(Unspaced);
			// Here the line after the soft break starts with no space, so soft and break join as
			// softbreak.
			Assert.Equal("Grüße, a softbreak", message.Text);
			Assert.Equal("a.bin", message.Attachments.Single().FileName);
			Assert.Equal(new byte[] { 0, 1, 2, 3 }, message.Attachments[0].ContentToArray());
		}

		[Fact]
		public void CloneOfADecodedAttachmentOutlivesTheOriginal()
		{
			MailMessage message = Open(Unspaced);
			// The copy is taken before the original is disposed and must still yield the four
			// decoded bytes afterwards.
			var copy = (Attachment)message.Attachments[0].Clone();
			message.Attachments[0].Dispose();
			Assert.Equal(new byte[] { 0, 1, 2, 3 }, copy.ContentToArray());
			copy.Dispose();
		}
	}
}
