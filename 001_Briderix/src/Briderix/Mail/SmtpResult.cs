using System.Collections.Generic;
using System.Net.Mail;

namespace Briderix.Mail
{
	/// <summary>
	/// The outcome of an SMTP send: the server's reply to each recipient and the number of bytes sent.
	/// </summary>
	public class SmtpResult
	{
		private List<Recipient> recipients;
		private long sentLength;

		internal SmtpResult(List<Recipient> recipients, long sentLength)
		{
			this.recipients = recipients;
			this.sentLength = sentLength;
		}

		/// <summary>
		/// Gets the recipients with the server's reply to each RCPT TO command.
		/// </summary>
		public List<Recipient> Recipients
		{
			get { return recipients; }
		}

		/// <summary>
		/// Gets the number of message bytes sent.
		/// </summary>
		public long SentLength
		{
			get { return sentLength; }
			internal set { sentLength = value; }
		}
	}

	/// <summary>
	/// A recipient of a sent message and the server's reply to its RCPT TO command.
	/// </summary>
	public class Recipient
	{
		private MailAddress address;
		private Response response;

		internal Recipient(MailAddress address, Response response)
		{
			this.address = address;
			this.response = response;
		}

		/// <summary>
		/// Gets the recipient's address.
		/// </summary>
		public MailAddress Address
		{
			get { return address; }
		}

		/// <summary>
		/// Gets the server's reply to the RCPT TO command; 250 means the recipient was accepted.
		/// </summary>
		public Response Response
		{
			get { return response; }
		}
	}

	/// <summary>
	/// Delivery Status Notification (RFC 3461) options sent with the MAIL FROM and RCPT TO commands
	/// when the server offers DSN.
	/// </summary>
	public class DeliveryStatusNotification
	{
		private DeliveryNotificationOptions options;
		private bool returnMessage;
		private string envelopeID = string.Empty;

		/// <summary>
		/// Gets or sets the events that are reported (NOTIFY=); None sends no DSN parameters.
		/// </summary>
		public DeliveryNotificationOptions Options
		{
			get { return options; }
			set { options = value; }
		}

		/// <summary>
		/// Gets or sets whether a notification returns the full message (RET=FULL) or its headers only (RET=HDRS).
		/// </summary>
		public bool ReturnMessage
		{
			get { return returnMessage; }
			set { returnMessage = value; }
		}

		/// <summary>
		/// Gets or sets the envelope identifier (ENVID=); empty sends none.
		/// </summary>
		public string EnvelopeID
		{
			get { return envelopeID; }
			set { envelopeID = value == null ? string.Empty : value; }
		}
	}

	/// <summary>
	/// Progress of a message being sent.
	/// </summary>
	public class SmtpProgressEventArgs : ProgressEventArgs
	{
		private MailMessage message;

		internal SmtpProgressEventArgs(MailMessage message, long position, long length, bool final) : base(position, length, final)
		{
			this.message = message;
		}

		/// <summary>
		/// Gets the message being sent, or null when an encoded stream is sent.
		/// </summary>
		public MailMessage Message
		{
			get { return message; }
		}
	}
}
