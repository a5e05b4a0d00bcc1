using System;
using System.Globalization;
using System.Security;
using System.Security.Permissions;
using System.Text;
using Briderix.Mail;
using Briderix.Sockets;
using strings = Briderix.Mail.strings;

/// <summary>
/// Performs the SMTP login (AUTH, RFC 4954) using the mechanisms the EHLO reply offers.
/// </summary>
internal class SmtpAuthenticator : AuthenticatorBase
{
	SmtpAuthenticator()
	{
	}

	internal static void Authenticate(Smtp e)
	{
		try
		{
			Authentication authentication = e.Session.Authentication;
			if (authentication == Authentication.Auto)
			{
				// The mechanisms come from the "AUTH ..." (or older "AUTH=...") line of the EHLO
				// reply, in the same order of preference as for POP and IMAP. A server that offers
				// none takes mail without a login.
				string offered = null;
				foreach (string feature in e.Capabilities)
				{
					if (feature.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase))
						offered += " " + feature.Substring(4).Replace('=', ' ') + " ";
				}
				if (offered == null)
					return;

				if (offered.Contains(" CRAM-MD5 "))
					authentication = Authentication.CramMD5;
				else if (offered.Contains(" LOGIN "))
					authentication = Authentication.Login;
				else if (offered.Contains(" PLAIN "))
					authentication = Authentication.Plain;
				else if (offered.Contains(" GSSAPI "))
					authentication = Authentication.GssApi;
				else if (offered.Contains(" NTLM "))
					authentication = Authentication.Ntlm;
				else
					return;
			}

			switch (authentication)
			{
				case Authentication.CramMD5:
					CramMD5(e);
					break;

				case Authentication.Login:
					Login(e);
					break;

				case Authentication.Plain:
					Plain(e);
					break;

				case Authentication.GssApi:
					SasCore(e, "Negotiate", "GSSAPI");
					break;

				case Authentication.Ntlm:
					SasCore(e, "NTLM", "NTLM");
					break;

				case Authentication.OAuth2:
					OAuth2(e);
					break;

				default:
					throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, strings.MailInvalidAuthentication, authentication.ToString(), "SMTP"));
			}
		}
		catch (DataException error)
		{
			throw error.InnerException != null ? error.InnerException : error;
		}
	}

	/// <summary>
	/// 235 ends a successful login; anything else is reported as a failed one.
	/// </summary>
	static void Complete(RequestResponsePair reply)
	{
		if (reply.Response.Code != 235)
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, reply.Response));
	}

	static void CramMD5(Smtp e)
	{
		RequestResponsePair challenge = e.SendCommandExpecting("AUTH CRAM-MD5", 334);

		Complete(e.SendCommand(AuthenticatorBase.ComputeCramMd5Response(challenge.Response.Text.Trim(), e.Session.Username, e.Session.Password)));
	}

	static void Login(Smtp e)
	{
		e.SendCommandExpecting("AUTH LOGIN", 334);
		e.SendCommandExpecting(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(e.Session.Username)), 334);

		Complete(e.SendCommand(Convert.ToBase64String(Part.EncodingMap["default"].GetBytes(e.Session.Password))));
	}

	static void Plain(Smtp e)
	{
		e.SendCommandExpecting("AUTH PLAIN", 334);

		Complete(e.SendCommand(AuthenticatorBase.BuildPlainCredentials(e.Session.AuthorizationIdentity, e.Session.Username, e.Session.Password)));
	}

	/// <summary>
	/// The token goes with the command; a 334 reply carries base64 JSON error details, and an
	/// empty line ends the failed exchange.
	/// </summary>
	static void OAuth2(Smtp e)
	{
		string oauthStr = String.Format(CultureInfo.InvariantCulture, "user={0}{1}auth=Bearer {2}{1}{1}", e.Session.Username, "\x01", e.Session.Password);
		RequestResponsePair reply = e.SendCommand("AUTH XOAUTH2 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(oauthStr)));
		if (reply.Response.Code == 334)
		{
			string json = Encoding.ASCII.GetString(Convert.FromBase64String(reply.Response.Text.Trim()));
			reply = e.SendCommand(string.Empty);
			throw new ProtocolException(String.Format(CultureInfo.InvariantCulture, strings.AuthenticationFailed, String.Format("{0} OAuth2 JSON: {1}", reply.Response.ToString().TrimEnd(), json)));
		}
		Complete(reply);
	}

	[SecuritySafeCritical]
	static void SasCore(Smtp e, string securityPackage, string saslMechanism)
	{
		try
		{
			new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
		}
		catch
		{
		}

		e.SendCommandExpecting("AUTH " + saslMechanism, 334);

		string spn = e.Session.ServicePrincipleName;
		if (String.IsNullOrEmpty(spn))
		{
			spn = "SMTP/" + e.Session.RemoteEndPoint.HostNameOrAddress;
		}

		SspiContextHandle credentials;
		SspiContextHandle context;
		RequestResponsePair reply = e.SendCommand(AuthenticatorBase.GenerateAuthToken(securityPackage, e.Session.Domain, e.Session.Username, e.Session.Password, spn, out credentials, out context));

		// Each 334 reply is another SSPI challenge; an empty token answered by another 334 means
		// the context is complete and the server offers the security layer.
		while (reply.Response.Code == 334)
		{
			string token = AuthenticatorBase.ProcessChallenge(reply.Response.Text.Trim(), ref credentials, ref context);

			reply = e.SendCommand(token);

			if (token.Length == 0 && reply.Response.Code == 334)
			{
				reply = e.SendCommand(AuthenticatorBase.GenerateResponseToken(reply.Response.Text.Trim(), ref context));
			}
		}

		SspiHandleHelper.DeleteSecurityContext(ref context);
		SspiHandleHelper.FreeCredentialsHandle(ref credentials);

		Complete(reply);
	}
}
