namespace Briderix.Mail
{
	[System.Diagnostics.DebuggerNonUserCode]
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	internal class strings
	{
		private static System.Resources.ResourceManager resourceMan;
		private static System.Globalization.CultureInfo resourceCulture;

		internal strings()
		{
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Briderix.Mail.strings", typeof(strings).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string AppendingIncompatibleArchive
		{
			get { return ResourceManager.GetString("AppendingIncompatibleArchive", resourceCulture); }
		}

		internal static string AppendingIncompatibleFull
		{
			get { return ResourceManager.GetString("AppendingIncompatibleFull", resourceCulture); }
		}

		internal static string AuthenticationFailed
		{
			get { return ResourceManager.GetString("AuthenticationFailed", resourceCulture); }
		}

		internal static string BadHeader
		{
			get { return ResourceManager.GetString("BadHeader", resourceCulture); }
		}

		internal static string BadParent
		{
			get { return ResourceManager.GetString("BadParent", resourceCulture); }
		}

		internal static string BadPart
		{
			get { return ResourceManager.GetString("BadPart", resourceCulture); }
		}

		internal static string CouldntParseAddress
		{
			get { return ResourceManager.GetString("CouldntParseAddress", resourceCulture); }
		}

		internal static string DnsException
		{
			get { return ResourceManager.GetString("DnsException", resourceCulture); }
		}

		internal static string ExplicitNotSupported
		{
			get { return ResourceManager.GetString("ExplicitNotSupported", resourceCulture); }
		}

		internal static string Http200NotReceived
		{
			get { return ResourceManager.GetString("Http200NotReceived", resourceCulture); }
		}

		internal static string IdleNotSupported
		{
			get { return ResourceManager.GetString("IdleNotSupported", resourceCulture); }
		}

		internal static string ImapInvalidAuthentication
		{
			get { return ResourceManager.GetString("ImapInvalidAuthentication", resourceCulture); }
		}

		internal static string InvalidMonth
		{
			get { return ResourceManager.GetString("InvalidMonth", resourceCulture); }
		}

		internal static string InvalidRecipientParameter
		{
			get { return ResourceManager.GetString("InvalidRecipientParameter", resourceCulture); }
		}

		internal static string ListEntryInvalid
		{
			get { return ResourceManager.GetString("ListEntryInvalid", resourceCulture); }
		}

		internal static string ListEntryNoMonth
		{
			get { return ResourceManager.GetString("ListEntryNoMonth", resourceCulture); }
		}

		internal static string ListingApr
		{
			get { return ResourceManager.GetString("ListingApr", resourceCulture); }
		}

		internal static string ListingAug
		{
			get { return ResourceManager.GetString("ListingAug", resourceCulture); }
		}

		internal static string ListingDec
		{
			get { return ResourceManager.GetString("ListingDec", resourceCulture); }
		}

		internal static string ListingFeb
		{
			get { return ResourceManager.GetString("ListingFeb", resourceCulture); }
		}

		internal static string ListingJan
		{
			get { return ResourceManager.GetString("ListingJan", resourceCulture); }
		}

		internal static string ListingJul
		{
			get { return ResourceManager.GetString("ListingJul", resourceCulture); }
		}

		internal static string ListingJun
		{
			get { return ResourceManager.GetString("ListingJun", resourceCulture); }
		}

		internal static string ListingMar
		{
			get { return ResourceManager.GetString("ListingMar", resourceCulture); }
		}

		internal static string ListingMay
		{
			get { return ResourceManager.GetString("ListingMay", resourceCulture); }
		}

		internal static string ListingNov
		{
			get { return ResourceManager.GetString("ListingNov", resourceCulture); }
		}

		internal static string ListingOct
		{
			get { return ResourceManager.GetString("ListingOct", resourceCulture); }
		}

		internal static string ListingSep
		{
			get { return ResourceManager.GetString("ListingSep", resourceCulture); }
		}

		internal static string ListingTotal
		{
			get { return ResourceManager.GetString("ListingTotal", resourceCulture); }
		}

		internal static string MailboxAddImapMessage
		{
			get { return ResourceManager.GetString("MailboxAddImapMessage", resourceCulture); }
		}

		internal static string MailboxEmpty
		{
			get { return ResourceManager.GetString("MailboxEmpty", resourceCulture); }
		}

		internal static string MailboxRemove
		{
			get { return ResourceManager.GetString("MailboxRemove", resourceCulture); }
		}

		internal static string MailboxRemoveAt
		{
			get { return ResourceManager.GetString("MailboxRemoveAt", resourceCulture); }
		}

		internal static string MailboxUnselectable
		{
			get { return ResourceManager.GetString("MailboxUnselectable", resourceCulture); }
		}

		internal static string MailInvalidAuthentication
		{
			get { return ResourceManager.GetString("MailInvalidAuthentication", resourceCulture); }
		}

		internal static string MessageExpunged
		{
			get { return ResourceManager.GetString("MessageExpunged", resourceCulture); }
		}

		internal static string MessageSequence0
		{
			get { return ResourceManager.GetString("MessageSequence0", resourceCulture); }
		}

		internal static string MissingDigitalSignature
		{
			get { return ResourceManager.GetString("MissingDigitalSignature", resourceCulture); }
		}

		internal static string MissingReference
		{
			get { return ResourceManager.GetString("MissingReference", resourceCulture); }
		}

		internal static string ModifierRequired
		{
			get { return ResourceManager.GetString("ModifierRequired", resourceCulture); }
		}

		internal static string MultipartSignedError
		{
			get { return ResourceManager.GetString("MultipartSignedError", resourceCulture); }
		}

		internal static string NoApop
		{
			get { return ResourceManager.GetString("NoApop", resourceCulture); }
		}

		internal static string NoCertificate
		{
			get { return ResourceManager.GetString("NoCertificate", resourceCulture); }
		}

		internal static string NoFrom
		{
			get { return ResourceManager.GetString("NoFrom", resourceCulture); }
		}

		internal static string NoMailboxSelected
		{
			get { return ResourceManager.GetString("NoMailboxSelected", resourceCulture); }
		}

		internal static string NoMatch
		{
			get { return ResourceManager.GetString("NoMatch", resourceCulture); }
		}

		internal static string NoRecipients
		{
			get { return ResourceManager.GetString("NoRecipients", resourceCulture); }
		}

		internal static string NoSigningCertificate
		{
			get { return ResourceManager.GetString("NoSigningCertificate", resourceCulture); }
		}

		internal static string NotAttachment
		{
			get { return ResourceManager.GetString("NotAttachment", resourceCulture); }
		}

		internal static string NotAuthenticated
		{
			get { return ResourceManager.GetString("NotAuthenticated", resourceCulture); }
		}

		internal static string NoValidRecipients
		{
			get { return ResourceManager.GetString("NoValidRecipients", resourceCulture); }
		}

		internal static string OnePartOnly
		{
			get { return ResourceManager.GetString("OnePartOnly", resourceCulture); }
		}

		internal static string ParentOfChildNotFound
		{
			get { return ResourceManager.GetString("ParentOfChildNotFound", resourceCulture); }
		}

		internal static string PassiveRequired
		{
			get { return ResourceManager.GetString("PassiveRequired", resourceCulture); }
		}

		internal static string PathCannotAbsolute
		{
			get { return ResourceManager.GetString("PathCannotAbsolute", resourceCulture); }
		}

		internal static string PipelineSendFailed
		{
			get { return ResourceManager.GetString("PipelineSendFailed", resourceCulture); }
		}

		internal static string PopInvalidAuthentication
		{
			get { return ResourceManager.GetString("PopInvalidAuthentication", resourceCulture); }
		}

		internal static string ReadToCountInnerException
		{
			get { return ResourceManager.GetString("ReadToCountInnerException", resourceCulture); }
		}

		internal static string ReadToCountSocketClosed
		{
			get { return ResourceManager.GetString("ReadToCountSocketClosed", resourceCulture); }
		}

		internal static string ReadToDelimiterInnerException
		{
			get { return ResourceManager.GetString("ReadToDelimiterInnerException", resourceCulture); }
		}

		internal static string ReadToDelimiterSocketClosed
		{
			get { return ResourceManager.GetString("ReadToDelimiterSocketClosed", resourceCulture); }
		}

		internal static string ReadToEndInnerException
		{
			get { return ResourceManager.GetString("ReadToEndInnerException", resourceCulture); }
		}

		internal static string RequestResponseException
		{
			get { return ResourceManager.GetString("RequestResponseException", resourceCulture); }
		}

		internal static string SearchTermNull
		{
			get { return ResourceManager.GetString("SearchTermNull", resourceCulture); }
		}

		internal static string SeekingExceptionText
		{
			get { return ResourceManager.GetString("seekingExceptionText", resourceCulture); }
		}

		internal static string SentCommandFailed
		{
			get { return ResourceManager.GetString("SentCommandFailed", resourceCulture); }
		}

		internal static string ServerClosed
		{
			get { return ResourceManager.GetString("ServerClosed", resourceCulture); }
		}

		internal static string SmtpInvalidAuthentication
		{
			get { return ResourceManager.GetString("SmtpInvalidAuthentication", resourceCulture); }
		}

		internal static string Socks4IdInvalid
		{
			get { return ResourceManager.GetString("Socks4IdInvalid", resourceCulture); }
		}

		internal static string Socks4NoIdentd
		{
			get { return ResourceManager.GetString("Socks4NoIdentd", resourceCulture); }
		}

		internal static string Socks4RequestFailed
		{
			get { return ResourceManager.GetString("Socks4RequestFailed", resourceCulture); }
		}

		internal static string Socks5AddressTypeNotSupported
		{
			get { return ResourceManager.GetString("Socks5AddressTypeNotSupported", resourceCulture); }
		}

		internal static string Socks5AuthenticationFailed
		{
			get { return ResourceManager.GetString("Socks5AuthenticationFailed", resourceCulture); }
		}

		internal static string Socks5CommandNotSupported
		{
			get { return ResourceManager.GetString("Socks5CommandNotSupported", resourceCulture); }
		}

		internal static string Socks5ConnectionNotAllowed
		{
			get { return ResourceManager.GetString("Socks5ConnectionNotAllowed", resourceCulture); }
		}

		internal static string Socks5ConnectionRefused
		{
			get { return ResourceManager.GetString("Socks5ConnectionRefused", resourceCulture); }
		}

		internal static string Socks5GeneralFailure
		{
			get { return ResourceManager.GetString("Socks5GeneralFailure", resourceCulture); }
		}

		internal static string Socks5HostUnreachable
		{
			get { return ResourceManager.GetString("Socks5HostUnreachable", resourceCulture); }
		}

		internal static string Socks5NetworkUnreachable
		{
			get { return ResourceManager.GetString("Socks5NetworkUnreachable", resourceCulture); }
		}

		internal static string Socks5TtlExpired
		{
			get { return ResourceManager.GetString("Socks5TTLExpired", resourceCulture); }
		}

		internal static string Socks5UnassignedError
		{
			get { return ResourceManager.GetString("Socks5UnassignedError", resourceCulture); }
		}

		internal static string Socks5UserPassRejected
		{
			get { return ResourceManager.GetString("Socks5UserPassRejected", resourceCulture); }
		}

		internal static string Socks5UserPassRequired
		{
			get { return ResourceManager.GetString("Socks5UserPassRequired", resourceCulture); }
		}

		internal static string StoreTypeReplaceRequired
		{
			get { return ResourceManager.GetString("StoreTypeReplaceRequired", resourceCulture); }
		}

		internal static string UnableToParseResponse
		{
			get { return ResourceManager.GetString("UnableToParseResponse", resourceCulture); }
		}

		internal static string UnexpectedEof
		{
			get { return ResourceManager.GetString("UnexpectedEOF", resourceCulture); }
		}

		internal static string Unterminated
		{
			get { return ResourceManager.GetString("Unterminated", resourceCulture); }
		}

		internal static string UseAdd
		{
			get { return ResourceManager.GetString("UseAdd", resourceCulture); }
		}

		internal static string UuencodeMissingFilename
		{
			get { return ResourceManager.GetString("UuencodeMissingFilename", resourceCulture); }
		}

		internal static string ValueNullOrEmpty
		{
			get { return ResourceManager.GetString("ValueNullOrEmpty", resourceCulture); }
		}
	}
}
