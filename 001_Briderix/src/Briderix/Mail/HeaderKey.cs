using System;
using System.Collections.Generic;
using System.Text;

namespace Briderix.Mail
{
	/// <summary>
	/// Enumerates the standard header keys defined by various RFCs
	/// </summary>
	public class HeaderKey
	{
		/// <summary>
		/// Defines the language which the sender prefers (rfc4021)
		/// </summary>
		public const string AcceptLanguage = "Accept-Language";

		/// <summary>
		/// Used to say that a message did not result from human direct action (rfc3834/rfc5436)
		/// </summary>
		public const string AutoSubmitted = "Auto-Submitted";

		/// <summary>
		/// An address this email is being sent to, but not seen on the message
		/// </summary>
		public const string Bcc = "Bcc";

		/// <summary>
		/// A comma separated list of addresses that are to receive the message
		/// </summary>
		public const string Cc = "Cc";

		/// <summary>
		/// Reveals some information about the contents of the message, or the absence of contents
		/// </summary>
		public const string Comments = "Comments";

		/// <summary>
		/// Used in conjunction with Content-ID in situations where a message has multiple parts
		/// </summary>
		public const string ContentDescription = "Content-Description"; //RFC 2045

		/// <summary>
		/// Identifies a part of a multipart message
		/// </summary>
		public const string ContentDisposition = "Content-Disposition";

		/// <summary>
		/// Identifies a part of a multipart message
		/// </summary>
		public const string ContentId = "Content-ID";

		/// <summary>
		/// Languages that may be used in the Content message body
		/// </summary>
		public const string ContentLanguage = "Content-Language"; //RFC 3282

		/// <summary>
		/// MD5 (a hash function)'s value for the content of the mail message
		/// </summary>
		public const string ContentMD5 = "Content-MD5";

		/// <summary>
		/// The encoding type of the Content message body
		/// </summary>
		public const string ContentTransferEncoding = "Content-Transfer-Encoding";

		/// <summary>
		/// Defines the media type of the attached data or some surrogate for it
		/// </summary>
		public const string ContentType = "Content-Type";

		/// <summary>
		/// Denotes the creation date of the message, when the Sender generated it.
		/// This may be different than the Received header date
		/// </summary>
		public const string Date = "Date";

		/// <summary>
		/// Messages may be composed for future (i.e., prospective) sending
		/// </summary>
		public const string DeferredDelivery = "Deferred-Delivery";

		/// <summary>
		/// Indicates a requirement for a delivery status notification, which can be a success or failure report
		/// </summary>
		public const string DeliveryReport = "Delivery-Report";

		/// <summary>
		/// Advises the recipient user agent as to what the receiving user agent has been configured to do regarding sending a message disposition notification to the specified recipients
		/// </summary>
		public const string DispositionNotificationOptions = "Disposition-Notification-Options";

		/// <summary>
		/// Used when the sender of a message would like a Message Disposition Notification (MDN) sent to them when the recipient of the message accesses it
		/// </summary>
		public const string DispositionNotificationTo = "Disposition-Notification-To";

		/// <summary>
		/// If a message is encrypted by the user agent, the agent is required to insert an encrypted header instead of the original header field
		/// </summary>
		public const string Encrypted = "Encrypted";

		/// <summary>
		/// The email address, and optionally the name, of the author(s)
		/// </summary>
		public const string From = "From";

		/// <summary>
		/// The message ID's of the email(s), memo(s) or other resource(s) to which this message is a reply
		/// </summary>
		public const string InReplyTo = "In-Reply-To";

		/// <summary>
		/// Words or phrases that summarize the message content
		/// </summary>
		public const string Keywords = "Keywords";

		/// <summary>
		/// Defines the time the message has been queued for final delivery
		/// </summary>
		public const string LatestDeliveryTime = "Latest-Delivery-Time";

		/// <summary>
		/// A link to the web-archived mailing list (for discussion lists)
		/// </summary>
		public const string ListArchive = "List-Archive";

		/// <summary>
		/// A link to a resource with instructions on how to interface with the mailing list server
		/// </summary>
		public const string ListHelp = "List-Help";

		/// <summary>
		/// Defines an ID for a list in a persistent fashion
		/// </summary>
		public const string ListID = "List-ID";

		/// <summary>
		/// The e-mail address of the person responsible for maintaining the mailing list
		/// </summary>
		public const string ListOwner = "List-Owner";

		/// <summary>
		/// A link to a resource which may be used to post messages to a mailing list (e.g., an e-mail address)
		/// </summary>
		public const string ListPost = "List-Post";

		/// <summary>
		/// A link to a resource with instructions on how to subscribe to a mailing list
		/// </summary>
		public const string ListSubscribe = "List-Subscribe";

		/// <summary>
		/// A link to a resource with instructions on how to unsubscribe from a mailing list
		/// </summary>
		public const string ListUnsubscribe = "List-Unsubscribe";

		/// <summary>
		/// A field that is defined within the Profile Document for the Internet Message service, which is a type of RFC 1891 DSN
		/// </summary>
		public const string MessageContext = "Message-Context";

		/// <summary>
		/// A unique ID for this message. Usually built out of the sender's host name and a timestamp
		/// </summary>
		public const string MessageID = "Message-ID";

		/// <summary>
		/// A full version code for the MIME specification used
		/// </summary>
		public const string MimeVersion = "MIME-Version";

		/// <summary>
		/// Used in an Internet Message, defined within the Profile Document, which is a type of a RFC 1891 DSN
		/// </summary>
		public const string OriginalMessageID = "Original-Message-ID";

		/// <summary>
		/// Indicates the email address to which NDN's are to be sent when it is known that the address in the 5321.From register can not receive messages
		/// </summary>
		public const string OriginatorReturnAddress = "Originator-Return-Address";

		/// <summary>
		/// A dot formatted text file path for the message route
		/// </summary>
		public const string Path = "Path";

		/// <summary>
		/// Used to priortise senders
		/// </summary>
		public const string Priority = "Priority";

		/// <summary>
		/// A record of all the servers the message has passed through to its final recipient(s)
		/// </summary>
		public const string Received = "Received";

		/// <summary>
		/// A list of message ID's of other email(s), memo(s) or other resource(s) which are being referenced in this message
		/// </summary>
		public const string References = "References";

		/// <summary>
		/// An email address where replies to this message should be sent
		/// </summary>
		public const string ReplyTo = "Reply-To";

		/// <summary>
		/// The email address to contact when the message is undeliverable
		/// </summary>
		public const string ReturnPath = "Return-Path";

		/// <summary>
		/// Represents a mechanism for receiving acknowledgment that a recipient has received the email message
		/// </summary>
		public const string ReturnReceiptTo = "Return-Receipt-To";

		/// <summary>
		/// The entity that sent the email
		/// </summary>
		public const string Sender = "Sender";

		/// <summary>
		/// Used inside by some webservers
		/// </summary>
		public const string Status = "Status";

		/// <summary>
		/// A brief summary of the topic of the message
		/// </summary>
		public const string Subject = "Subject";

		/// <summary>
		/// The primary recipient address or addresses
		/// </summary>
		public const string To = "To";

		/// <summary>
		/// As precedence, but on a scale of 1-5
		/// </summary>
		public const string XPriority = "X-Priority";
	}
}
