/*
 * Logs a POP3 session in. Authenticate either uses the session's Authentication setting or, for
 * Auto, chooses a mechanism from the CAPA capabilities and the server greeting. It then calls one
 * helper, which talks through the Pop object's SendCommand and SendRequest. The greeting is passed
 * through because APOP hashes the angle-bracketed timestamp inside it. Challenge-answering helpers
 * read "+ " lines with SendRequest(..., false) and strip the two-character prefix before base64
 * decoding. A DataException is rethrown as its inner exception when one exists.
 */
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Security.Cryptography;
using System.Security.Permissions;
using Briderix.Mail;
using Briderix.Sockets;
using strings = Briderix.Mail.strings;

internal class PopAuthenticator : AuthenticatorBase
{
	PopAuthenticator()
	{
	}

	internal static void Authenticate(Pop e, string greeting)
	{
		try
		{
			#region Authenticate
			Authentication authentication = e.Session.Authentication;
			if (authentication == Authentication.Auto)
			{
				#region Identify
				Authentication supported = Authentication.ClearText;
				// Only the first capability starting with "SASL" is inspected, because the break
				// after the checks leaves the loop even when none of them matched. Inside that
				// line CRAM-MD5 wins over LOGIN, PLAIN, GSSAPI and NTLM, so "SASL PLAIN LOGIN"
				// yields Login.
				foreach (string feature in e.Capabilities)
				{
					if (feature.StartsWith("SASL", StringComparison.OrdinalIgnoreCase))
					{
						if (feature.IndexOf("CRAM-MD5", StringComparison.OrdinalIgnoreCase) != -1)
						{
							supported = Authentication.CramMD5;
							break;
						}
						else if (feature.IndexOf("LOGIN", StringComparison.OrdinalIgnoreCase) != -1)
						{
							supported = Authentication.Login;
							break;
						}
						else if (feature.IndexOf("PLAIN", StringComparison.OrdinalIgnoreCase) != -1)
						{
							supported = Authentication.Plain;
							break;
						}
						else if (feature.IndexOf("GSSAPI", StringComparison.OrdinalIgnoreCase) != -1)
						{
							supported = Authentication.GssApi;
							break;
						}
						else if (feature.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) != -1)
						{
							supported = Authentication.Ntlm;
							break;
						}

						break;
					}
				}

				// With no SASL mechanism found, a greeting containing both '<' and '>', such as
				// "+OK <123.456@host>", switches to APOP. The order of the brackets is only
				// checked inside Apop.
				if (supported == Authentication.ClearText)
				{
					if (greeting.Contains("<"))
					{
						if (greeting.Contains(">"))
						{
							supported = Authentication.Apop;
						}
					}
				}
				#endregion

				#region Invoke
				switch (supported)
				{
					case Authentication.Apop:
						PopAuthenticator.Apop(e, greeting);
						break;

					case Authentication.ClearText:
						PopAuthenticator.ClearText(e);
						break;

					case Authentication.CramMD5:
						PopAuthenticator.CramMD5(e);
						break;

					case Authentication.GssApi:
						PopAuthenticator.GssApi(e);
						break;

					case Authentication.Login:
						PopAuthenticator.Login(e);
						break;

					case Authentication.Ntlm:
						PopAuthenticator.Ntlm(e);
						break;

					case Authentication.Plain:
						PopAuthenticator.Plain(e);
						break;
					
					case Authentication.OAuth2:
						PopAuthenticator.OAuth2(e);
						break;

					default:
						throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, strings.MailInvalidAuthentication, supported.ToString(), "POP"));
				}
				#endregion
			}
			else
			{
				#region Invoke
				// Values not listed below throw InvalidOperationException naming the value and
				// "POP".
				switch (authentication)
				{
					case Authentication.Apop:
						PopAuthenticator.Apop(e, greeting);
						break;

					case Authentication.ClearText:
						PopAuthenticator.ClearText(e);
						break;

					case Authentication.CramMD5:
						PopAuthenticator.CramMD5(e);
						break;

					case Authentication.GssApi:
						PopAuthenticator.GssApi(e);
						break;

					case Authentication.Login:
						PopAuthenticator.Login(e);
						break;

					case Authentication.Ntlm:
						PopAuthenticator.Ntlm(e);
						break;

					case Authentication.Plain:
						PopAuthenticator.Plain(e);
						break;

					case Authentication.OAuth2:
						PopAuthenticator.OAuth2(e);
						break;

					default:
						throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, strings.MailInvalidAuthentication, authentication.ToString(), "POP"));
				}
				#endregion
			}
			#endregion
		}
		catch (DataException error)
		{
			throw error.InnerException != null ? error.InnerException : error;
		}
	}

	/// <summary>
	/// The digest is the lowercase hex MD5 of the bracketed timestamp, brackets included, followed
	/// by the password, encoded as ASCII. ProtocolException is thrown when either bracket is
	/// missing.
	/// </summary>
	static void Apop(Pop e, string greeting)
	{
		int lower = greeting.IndexOf("<", StringComparison.Ordinal);
		int upper = -1;

		if (lower != upper)
		{
			// The search for '>' starts at the '<' position, so a '>' earlier in the greeting is
			// skipped.
			upper = greeting.IndexOf(">", lower, StringComparison.Ordinal);

			if (upper != -1)
			{
				string apop = greeting.Substring(lower, upper - lower + 1);
				apop += e.Session.Password;

				// Compute the MD5 hash
				using (MD5 md5 = new MD5CryptoServiceProvider())
				{
					byte[] apopByte = Encoding.ASCII.GetBytes(apop);
					byte[] md5Hash = md5.ComputeHash(apopByte);

					// Convert md5 hash
					string auth = string.Empty;

					// Each of the 16 hash bytes gives two lowercase hex digits, for example 0x0A
					// becoming "0a", producing 32 characters.
					for (int i = 0; i < md5Hash.Length; i++)
					{
						auth += md5Hash[i].ToString("x2", CultureInfo.InvariantCulture);
					}

					e.SendCommand(String.Concat("APOP ", e.Session.Username, " ", auth));
				}
			}
			else
			{
				throw new ProtocolException(strings.NoApop);
			}
		}
		else
		{
			throw new ProtocolException(strings.NoApop);
		}
	}
		
	static void ClearText(Pop e)
	{
		// USER and PASS go as two separate commands, with the password in plain text.
		e.SendCommand(String.Format(CultureInfo.InvariantCulture, "USER {0}", e.Session.Username));
		e.SendCommand(String.Format(CultureInfo.InvariantCulture, "PASS {0}", e.Session.Password));
	}
		
	static void CramMD5(Pop e)
	{
		string challenge = e.SendRequest("AUTH CRAM-MD5", false);

		// Substring(2) drops the "+ " prefix, leaving the base64 challenge for
		// ComputeCramMd5Response.
		e.SendCommand(AuthenticatorBase.ComputeCramMd5Response(challenge.Substring(2), e.Session.Username, e.Session.Password));
	}
		
	static void Login(Pop e)
	{
		string request = e.SendRequest("AUTH LOGIN", false);

		#region Current
		// The loop body runs once, since both paths end in break. The username is answered with
		// SendRequest, which expects another challenge. The password is answered with SendCommand
		// as the final step. If the first prompt is not USERNAME, the username step is skipped.
		while (true)
		{
			string challenge = Encoding.ASCII.GetString(Convert.FromBase64String(request.Substring(2)));

			challenge = challenge.Replace(" ", "");

			#region Username
			if (challenge.StartsWith("USERNAME", StringComparison.OrdinalIgnoreCase))
			{
				request = e.SendRequest(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(e.Session.Username)), false);

				challenge = Encoding.ASCII.GetString(Convert.FromBase64String(request.Substring(2)));
			}
			#endregion
				
			#region Password
			if (challenge.StartsWith("PASSWORD", StringComparison.OrdinalIgnoreCase))
			{
				request = e.SendCommand(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(e.Session.Password)));

				break;
			}
			#endregion
				
			break;
		}
		#endregion
	}
		
	static void Ntlm(Pop e)
	{
		SasCore(e, "NTLM", "NTLM");
	}

	static void GssApi(Pop e)
	{
		SasCore(e, "Negotiate", "GSSAPI");
	}

	/// <summary>
	/// A reply starting "+OK", in any case, is success. Otherwise the text after the first
	/// character is base64 JSON; FromBase64String ignores the leading space. An empty line ends the
	/// exchange and the final line is read. ProtocolException carries both.
	/// </summary>
	static void OAuth2(Pop e) {
		string oauthStr = String.Format(CultureInfo.InvariantCulture, "user={0}{1}auth=Bearer {2}{1}{1}", e.Session.Username, "\x01", e.Session.Password);
		string encodedOAuthStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(oauthStr));
		string response = e.SendRequest("AUTH " + "XOAUTH2" + " " + encodedOAuthStr, false);
		if(response.ToLowerInvariant().StartsWith("+ok")) {
			return;
		}
		string json = Encoding.ASCII.GetString(Convert.FromBase64String(response.Substring(1)));
		e.Connection.Write("\r\n");
		response = e.Connection.ReadToDelimiter(ImapSyntax.CrLf).ToString();
		throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, String.Format("{0} OAuth2 JSON: {1}\r\n", response, json)));
	}

	/// <summary>
	/// The UnmanagedCode assert is attempted, and any failure of it is ignored.
	/// </summary>
	[SecuritySafeCritical]
	static void SasCore(Pop e, string securityPackage, string ntlmSecurityPackage)
	{
		try
		{
			new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
		}
		catch
		{
		}            

		
		string response = e.SendRequest("AUTH " + ntlmSecurityPackage, false);

		#region Initialize
		// Only an empty SPN is replaced, by "POP/" plus the remote host name or address. A value
		// without '/' is kept as given.
		string spn = e.Session.ServicePrincipleName;
		if (String.IsNullOrEmpty(spn))
		{
			spn = "POP/" + e.Session.RemoteEndPoint.HostNameOrAddress;
		}

		SspiContextHandle credentials;
		SspiContextHandle context;
		response = e.SendRequest(AuthenticatorBase.GenerateAuthToken(securityPackage, e.Session.Domain, e.Session.Username, e.Session.Password, spn, out credentials, out context), false);
		#endregion

		#region Current
		// Each "+ " line carries a challenge for ProcessChallenge. The loop ends on the first
		// reply without that prefix, and no success check follows here.
		while (response.StartsWith("+ ", StringComparison.Ordinal))
		{
			string metadata = AuthenticatorBase.ProcessChallenge(response.Substring(2), ref credentials, ref context);

			response = e.SendRequest(metadata, false);

			// An empty token followed by another challenge means the security layer step, answered
			// with GenerateResponseToken.
			if (metadata.Length == 0 && response.StartsWith("+ ", StringComparison.Ordinal))
			{
				metadata = AuthenticatorBase.GenerateResponseToken(response.Substring(2), ref context);

				response = e.SendRequest(metadata, false);
			}
		}
		#endregion

		// The handles are released only when the loop ends without an exception.
		SspiHandleHelper.DeleteSecurityContext(ref context);
		SspiHandleHelper.FreeCredentialsHandle(ref credentials);
	}
		
	static void Plain(Pop e)
	{
		// PLAIN waits for the server's "+ " prompt, then sends the credentials from
		// BuildPlainCredentials as a final command.
		e.SendRequest("AUTH PLAIN", false);
		
		e.SendCommand(AuthenticatorBase.BuildPlainCredentials(e.Session.AuthorizationIdentity, e.Session.Username, e.Session.Password));
	}
}
