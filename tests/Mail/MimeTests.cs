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
		public void MessageWithTextHtmlAndAttachmentSavesAndOpensEqual()
		{
			byte[] data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			var message = new MailMessage("Hello world\r\nline2", "<p>Hello <b>world</b></p>", null,
				new List<Attachment> { new Attachment(data, "data.bin") });
			message.From = "Alice <alice@example.com>";
			message.To = "bob@example.com";
			message.Subject = "Round trip";

			var saved = new MemoryStream();
			message.Save(saved);
			string text = Encoding.ASCII.GetString(saved.ToArray());
			Assert.DoesNotContain("=EF=BB=BF", text);
			Assert.DoesNotMatch("[^\r]\n", text);

			var opened = new MailMessage(new MemoryStream(saved.ToArray()));
			Assert.Equal(message.From, opened.From);
			Assert.Equal(message.To, opened.To);
			Assert.Equal(message.Subject, opened.Subject);
			Assert.Equal(message.Date.ToString("R"), opened.Date.ToString("R"));
			Assert.Equal("Hello world\r\nline2", opened.Text);
			// The HTML sits alone in a multipart/related part, which is written collapsed and closed
			// with a line break.
			Assert.Equal("<p>Hello <b>world</b></p>", opened.Html.TrimEnd());
			Assert.Equal("data.bin", opened.Attachments.Single().FileName);
			Assert.Equal(data, opened.Attachments.Single().ContentToArray());
			Assert.Empty(opened.GetDecodingExceptions(true));
		}
	}
}
