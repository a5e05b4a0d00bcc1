using System;

namespace Briderix.Mail
{
	/// <summary>
	/// The parts of an IMAP message to fetch. Envelope, Flags and Uid are written upper-cased as
	/// FETCH items.
	/// </summary>
	[Flags]
	public enum ImapMessageInfo
	{
		Empty = 0,
		Date = 1,
		Envelope = 2,
		Flags = 4,
		Header = 8,
		Message = 16,
		Preview = 32,
		Size = 64,
		Structure = 128,
		Text = 256,
		Uid = 512
	}

	/// <summary>
	/// The IMAP system flags of a message.
	/// </summary>
	[Flags]
	public enum ImapFlags
	{
		None = 0,
		Answered = 1,
		Deleted = 2,
		Draft = 4,
		Flagged = 8,
		Seen = 16
	}

	/// <summary>
	/// The status of an IMAP response: OK, NO or BAD.
	/// </summary>
	public enum ImapStatus
	{
		Ok,
		No,
		Bad
	}

	/// <summary>
	/// The kind of an IMAP response line: tagged status ("A1 OK ..."), untagged ("* ...") or
	/// continuation request ("+ ...").
	/// </summary>
	public enum ImapResponseKind
	{
		Status,
		Untagged,
		Continuation
	}

	/// <summary>
	/// The response code in brackets after an IMAP status, e.g. "[UIDNEXT 4392]".
	/// </summary>
	public enum ImapCode
	{
		None,
		Alert,
		Capability,
		PermanentFlags,
		ReadOnly,
		ReadWrite,
		UidNext,
		UidValidity,
		Unseen
	}

	/// <summary>
	/// An IMAP SEARCH key. The name is written upper-cased; the Not members are written with
	/// IMAP's UN prefix.
	/// </summary>
	public enum ImapCriterion
	{
		All,
		Answered,
		Bcc,
		Before,
		Body,
		Cc,
		Deleted,
		Draft,
		Flagged,
		From,
		Header,
		Keyword,
		Larger,
		New,
		Old,
		On,
		Recent,
		Seen,
		SentBefore,
		SentOn,
		SentSince,
		Since,
		Smaller,
		Subject,
		Text,
		To,
		Uid,
		NotAnswered,
		NotDeleted,
		NotDraft,
		NotFlagged,
		NotKeyword,
		NotSeen
	}

	/// <summary>
	/// How much of a POP message has been retrieved: all of it (RETR) or the headers and some
	/// body lines (TOP).
	/// </summary>
	public enum PopMessageInfo
	{
		Message,
		BodyLines
	}

	/// <summary>
	/// The TLS mode of a mail connection: none, explicit (STARTTLS/STLS after the greeting) or
	/// implicit (TLS from the start, on its own port).
	/// </summary>
	public enum Encrypt
	{
		None,
		Explicit,
		Implicit,
		// Same as Explicit and Implicit.
		ExplicitOnly = Explicit,
		ImplicitOnly = Implicit
	}

	/// <summary>
	/// The login technique of a mail session. Auto picks the best one the server offers.
	/// </summary>
	public enum Authentication
	{
		Auto,
		None,
		Apop,
		ClearText,
		CramMD5,
		GssApi,
		Login,
		Ntlm,
		OAuth2,
		Plain,
		// The DIGEST-MD5 and KERBEROS_V4 logins, which no authenticator here performs.
		DigestMd5,
		Kerberos4,
		// Same as CramMD5, Ntlm and GssApi (single sign-on: NTLM or GSSAPI).
		CramMd5 = CramMD5,
		Sso = Ntlm,
		SsoEncrypted = GssApi
	}

	/// <summary>
	/// The priority of a message; the number is written as the X-Priority header.
	/// </summary>
	public enum Priority
	{
		None = 0,
		Highest = 1,
		High = 2,
		Normal = 3,
		Low = 4,
		Lowest = 5
	}

	/// <summary>
	/// The Content-Transfer-Encoding of a part.
	/// </summary>
	public enum TransferEncoding
	{
		None,
		SevenBit,
		EightBit,
		Binary,
		BinaryUncoded,
		Base64,
		QuotedPrintable,
		Uuencode
	}

	/// <summary>
	/// The S/MIME state of a message.
	/// </summary>
	public enum SecureEncoding
	{
		None,
		Signed,
		SignedDetached,
		Encrypted
	}

	/// <summary>
	/// How a message is forwarded.
	/// </summary>
	public enum ForwardFormat
	{
		Standard,
		Attachment,
		Alternative,
		Redirect
	}

	/// <summary>
	/// The content encryption algorithm of an S/MIME encrypted message.
	/// </summary>
	public enum EncryptingAlgorithm
	{
		Aes128,
		Aes192,
		Aes256,
		Des,
		Rc2_40,
		Rc2_64,
		Rc2_128,
		Rc4,
		TripleDes
	}

	/// <summary>
	/// The digest algorithm of an S/MIME signature.
	/// </summary>
	public enum DigestAlgorithm
	{
		Md5,
		Sha1,
		Sha256
	}
}
