/*
 * Logs an IMAP session in. Authenticate picks a mechanism from the session's Authentication
 * setting and hands the LoginCommand to one helper. That helper writes the tagged command and any
 * challenge replies on the session connection, and parses server lines into data.Response.
 * Authenticate then reads further lines until one carries data.Tag, applies each line to the
 * session, and turns a BAD or NO result into ProtocolException. The helpers and Authenticate share
 * state only through the LoginCommand's Tag, CommandText, Response and Session fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Text;
using Briderix.Mail;
using Briderix.Sockets;
using strings = Briderix.Mail.strings;

internal class ImapAuthenticator : AuthenticatorBase
{
	/// <summary>
	/// The constructor is private and every member is static, so the class is never instantiated.
	/// </summary>
	ImapAuthenticator()
	{
	}

	/// <summary>
	/// Returns the tagged completion line once it is neither BAD nor NO. A DataException raised on
	/// the way is rethrown as its inner exception when it has one.
	/// </summary>
	internal static ImapResponse Authenticate(LoginCommand data)
	{
		try
		{
			#region Authenticate
			// Values not listed below throw InvalidOperationException, with the value and "IMAP"
			// filled into the message.
			switch (data.Session.Session.Authentication)
			{
				case Authentication.Auto:
					Auto(data);
					break;

				case Authentication.ClearText:
					ClearText(data);
					break;

				case Authentication.CramMD5:
					CramMD5(data);
					break;

				case Authentication.GssApi:
					GssApi(data);
					break;

				case Authentication.Login:
					Login(data);
					break;

				case Authentication.Ntlm:
					Ntlm(data);
					break;

				case Authentication.Plain:
					Plain(data);
					break;
					
				case Authentication.OAuth2:
					OAuth2(data);
					break;

				default:
					throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, strings.MailInvalidAuthentication, data.Session.Session.Authentication.ToString(), "IMAP"));
			}
			#endregion

			#region Process
			// Untagged or continuation lines (one for each literal) can arrive before the tagged
			// completion, so each is applied to the session and lines are read up to the real result.
			while (data.Response.Tag != data.Tag)
			{
				// Untagged and continuation lines are applied without being checked for status.
				// Only the tagged line decides success.
				data.Session.ApplyResponse(data.Response, false);

				data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
			}

			// The whole response text goes into the failure message, so the server's reason
			// reaches the caller.
			if (data.Response.Status == ImapStatus.Bad || data.Response.Status == ImapStatus.No)
			{
				throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, data.Response));
			}

			data.Session.ApplyResponse(data.Response, false);
			#endregion

			return data.Response;
		}
		catch (DataException error)
		{
			// Rethrowing the inner exception lets callers see the socket or protocol error itself
			// rather than the wrapper.
			throw error.InnerException != null ? error.InnerException : error;
		}
	}

	/// <summary>
	/// The preference order is CRAM-MD5, LOGIN, PLAIN, GSSAPI, then NTLM, with the plain LOGIN
	/// command as fallback. A server advertising both AUTH=PLAIN and AUTH=LOGIN therefore gets
	/// LOGIN. OAuth2 is never chosen here.
	/// </summary>
	static void Auto(LoginCommand data)
	{
		if (data.Session.Capabilities.Contains("AUTH=CRAM-MD5"))
		{
			CramMD5(data);
		}
		else if (data.Session.Capabilities.Contains("AUTH=LOGIN"))
		{
			Login(data);
		}
		else if (data.Session.Capabilities.Contains("AUTH=PLAIN"))
		{
			Plain(data);
		}
		else if (data.Session.Capabilities.Contains("AUTH=GSSAPI"))
		{
			GssApi(data);
		}
		else if (data.Session.Capabilities.Contains("AUTH=NTLM"))
		{
			Ntlm(data);
		}
		else
		{
			ClearText(data);
		}
	}

	/// <summary>
	/// Each credential goes as a quoted string when every character is at most 127. Otherwise it
	/// goes as a literal "{n}\r\n" followed by the text. For "josé" with a UTF-8 session encoding,
	/// n is 5 because é takes two bytes.
	/// </summary>
	static void ClearText(LoginCommand data)
	{
		string authenticationString = "LOGIN ";

		if (data.Session.Session.Username.All(c => c <= 127))
		{
			authenticationString += data.QuoteString(data.Session.Session.Username) + " ";
		}
		else
		{
			// The literal count is in bytes of the encoding the command is written in.
			authenticationString += "{" + data.Session.Encoding.GetByteCount(data.Session.Session.Username).ToString(CultureInfo.InvariantCulture) + "}\r\n" + data.Session.Session.Username + " ";
		}

		if (data.Session.Session.Password.All(c => c <= 127))
		{
			authenticationString += data.QuoteString(data.Session.Session.Password);
		}
		else
		{
			authenticationString += "{" + data.Session.Encoding.GetByteCount(data.Session.Session.Password).ToString(CultureInfo.InvariantCulture) + "}\r\n" + data.Session.Session.Password;
		}

		// The command is written in one piece, literals included, without waiting between parts.
		// Any continuation lines the server sends are consumed by the loop in Authenticate.
		data.CommandText = authenticationString;

		data.Session.Connection.Write(String.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", data.Tag, authenticationString));
	}
		
	static void CramMD5(LoginCommand data)
	{
		LoginCommand newData = data;

		newData.CommandText = "AUTHENTICATE CRAM-MD5";

		// Write
		Data authenticationCommand = data.Session.Connection.Write(String.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", data.Tag, "AUTHENTICATE CRAM-MD5"));

		// Read
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

		// The first reply should be a continuation whose Explanation carries the challenge.
		// ComputeCramMd5Response answers it with the username and password. The answer line is
		// untagged, and Authenticate reads the tagged result.
		if (data.Response.Status == ImapStatus.Bad || data.Response.Status == ImapStatus.No)
		{
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, data.Response));
		}

		// Write
		data.Session.Connection.Write(AuthenticatorBase.ComputeCramMd5Response(data.Response.Explanation, data.Session.Session.Username, data.Session.Session.Password) + "\r\n");
	}
		
	static void Login(LoginCommand data)
	{
		LoginCommand newData = data;

		newData.CommandText = "AUTHENTICATE LOGIN";

		// Write
		Data request = data.Session.Connection.Write(String.Format(CultureInfo.InvariantCulture, "{0} {1}\r\n", data.Tag, "AUTHENTICATE LOGIN"));

		// Read
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

		// FromBase64String throws FormatException if the prompt is not valid base64.
		string explanation = Encoding.ASCII.GetString(Convert.FromBase64String(data.Response.Explanation));

		#region Process
		// Spaces are removed before matching, so a prompt "User Name:" becomes "UserName:" and
		// still matches USERNAME.
		explanation = explanation.Replace(" ", "");

		// The username is sent as base64 of the "default" encoding's bytes. The next prompt is
		// then decoded the same way.
		if (explanation.IndexOf("USERNAME", StringComparison.OrdinalIgnoreCase) > -1)
		{
			// Write
			data.Session.Connection.Write(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(data.Session.Session.Username)) + "\r\n");

			// Read
			data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

			explanation = Encoding.ASCII.GetString(Convert.FromBase64String(data.Response.Explanation));
		}

		// If no password prompt is found, nothing more is sent and the last read line stays in
		// data.Response.
		if (explanation.IndexOf("PASSWORD", StringComparison.OrdinalIgnoreCase) > -1)
		{
			// Write
			data.Session.Connection.Write(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(data.Session.Session.Password)) + "\r\n");

			// Read
			data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
		}
		#endregion
	}
		
	/// <summary>
	/// The SSPI package and the IMAP mechanism name are both NTLM.
	/// </summary>
	static void Ntlm(LoginCommand data)
	{
		SasCore(data, "NTLM", "NTLM");
	}

	/// <summary>
	/// The SSPI package used is Negotiate, while the server is told GSSAPI.
	/// </summary>
	static void GssApi(LoginCommand data)
	{
		SasCore(data, "Negotiate", "GSSAPI");
	}

	/// <summary>
	/// Builds the XOAUTH2 initial response: "user=", the username, a \x01 separator, "auth=Bearer "
	/// with Password as the token, then two more separators. The result is base64 of the UTF-8
	/// bytes, sent on the AUTHENTICATE line itself.
	/// </summary>
	static void OAuth2(LoginCommand data) {
		string oauthStr = String.Format(CultureInfo.InvariantCulture, "user={0}{1}auth=Bearer {2}{1}{1}", data.Session.Session.Username, "\x01", data.Session.Session.Password);
		string encodedOAuthStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(oauthStr));
		data.CommandText = String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}\r\n", data.Tag, "AUTHENTICATE XOAUTH2", encodedOAuthStr);
		data.Session.Connection.Write(data.CommandText);
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
		// A continuation here signals failure. Its text is base64 JSON describing the error. An
		// empty line ends the exchange, the tagged reply is read, and the JSON is appended to it
		// in the thrown message. Without a continuation, the reply is left for Authenticate.
		if(data.Response.Kind == ImapResponseKind.Continuation) {
			string json = Encoding.ASCII.GetString(Convert.FromBase64String(data.Response.Explanation));
			data.Session.Connection.Write("\r\n");
			data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
			data.Response = new ImapResponse(String.Format("{0} OAuth2 JSON: {1}\r\n", data.Response.ToString().TrimEnd(), json), data.Session);
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, data.Response));
		}
	} 

	/// <summary>
	/// The UnmanagedCode assert is attempted, and any exception from it is ignored. CommandText
	/// starts with a space because it is appended straight after the tag.
	/// </summary>
	[SecuritySafeCritical]
	static void SasCore(LoginCommand data, string securityPackage, string ntlmSecurityPackage)
	{
		try
		{
			new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
		}
		catch
		{
		}


		LoginCommand newData = data;

		newData.CommandText = " AUTHENTICATE " + ntlmSecurityPackage;

		#region Process
		// Write
		Data authenticationCommand = data.Session.Connection.Write(data.Tag + data.CommandText + "\r\n");

		// Read
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
			
		// The SSPI exchange runs only when the server answers AUTHENTICATE with a continuation.
		// Any other reply goes straight to the status check below.
		if (data.Response.Kind == ImapResponseKind.Continuation)
		{
			#region Initialize
			// An empty SPN, or one without '/', is replaced by "IMAP/" plus the remote host name
			// or address. For example, "mailhost" becomes "IMAP/<host>", while "imap/mailhost" is
			// kept as given.
			string spn = data.Session.Session.ServicePrincipleName;
			if (String.IsNullOrEmpty(spn))
			{
				spn = "IMAP/" + data.Session.Session.RemoteEndPoint.HostNameOrAddress;
			}
			else if (spn.IndexOf('/') == -1)
			{
				spn = "IMAP/" + data.Session.Session.RemoteEndPoint.HostNameOrAddress;
			}

			SspiContextHandle credentials;
			SspiContextHandle context;
			// Creates the credential and context handles that are released after the loop.
			string response = AuthenticatorBase.GenerateAuthToken(securityPackage, data.Session.Session.Domain, data.Session.Session.Username, data.Session.Session.Password, spn, out credentials, out context);
			#endregion

			// Write
			data.Session.SendRaw(response + "\r\n");

			// Read
			data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

			// Each continuation's challenge is answered with the next token from ProcessChallenge,
			// until the server sends a non-continuation line.
			while (data.Response.Kind == ImapResponseKind.Continuation)
			{
				response = AuthenticatorBase.ProcessChallenge(data.Response.Explanation, ref credentials, ref context);

				// Write
				data.Session.SendRaw(response + "\r\n");

				// Read
				data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

				// An empty token while the server has not said NO means the context is complete.
				// The next line is then the security layer challenge, answered through
				// GenerateResponseToken.
				if (response.Length == 0 && data.Response.Status != ImapStatus.No)
				{
					// Security layer negotiation
					response = AuthenticatorBase.GenerateResponseToken(data.Response.Explanation, ref context);

					// Write
					data.Session.SendRaw(response + "\r\n");

					// Read
					data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
				}
			}

			// The handles are released only when the exchange finishes without an exception.
			SspiHandleHelper.DeleteSecurityContext(ref context);
			SspiHandleHelper.FreeCredentialsHandle(ref credentials);
		}
		#endregion
			
		// Any status other than OK fails, including BAD and NO.
		if (data.Response.Status != ImapStatus.Ok)
		{
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, data.Response));
		}
	}
		
	/// <summary>
	/// PLAIN is sent without an initial response. The client waits for the continuation, then sends
	/// the line from BuildPlainCredentials with the authorization identity, username and password,
	/// and reads the next line.
	/// </summary>
	static void Plain(LoginCommand data)
	{
		LoginCommand newData = data;

		newData.CommandText = " AUTHENTICATE PLAIN";

		#region Current
		string us = data.Tag + " AUTHENTICATE PLAIN\r\n";

		// Write
		data.Session.SendRaw(us);

		// Read
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);

		if (data.Response.Status == ImapStatus.Bad || data.Response.Status == ImapStatus.No)
		{
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, data.Response.ToString()));
		}

		// Write
		data.Session.Connection.Write(AuthenticatorBase.BuildPlainCredentials(data.Session.Session.AuthorizationIdentity, data.Session.Session.Username, data.Session.Session.Password) + "\r\n");

		// Read
		data.Response = new ImapResponse(data.Session.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString(), data.Session);
		#endregion
	}
}
