/// <summary>
/// The byte and character constants of the mail protocols (SMTP, POP3, IMAP) and of MIME.
/// </summary>
internal class ProtocolConstants
{
	internal static readonly byte[] CrLf = { 13, 10 };
	internal static readonly byte[] CrLfCrLf = { 13, 10, 13, 10 };
	/// <summary>
	/// Ends each command and reply line.
	/// </summary>
	internal static readonly byte[] CommandDelimiter = CrLf;
	/// <summary>
	/// Separates the fields of a POP3 reply, e.g. "+OK 3 1200".
	/// </summary>
	internal const char FieldDelimiter = ' ';
	internal static readonly char[] SpaceChars = { ' ' };
	/// <summary>
	/// A line that starts with a dot, as found in message data ("\r\n.").
	/// </summary>
	internal static readonly byte[] LfBytes = { 13, 10, 0x2e };
	/// <summary>
	/// The same line dot-stuffed for SMTP DATA ("\r\n..", RFC 5321 4.5.2).
	/// </summary>
	internal static readonly byte[] CrLfBytes = { 13, 10, 0x2e, 0x2e };
	/// <summary>
	/// Ends the data of a DATA command.
	/// </summary>
	internal static readonly byte[] CrLfDotCrLf = { 13, 10, 0x2e, 13, 10 };
}

/// <summary>
/// Same as ProtocolConstants.
/// </summary>
internal sealed class ImapSyntax : ProtocolConstants
{
}
