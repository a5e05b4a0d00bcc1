/*
 * Builds client responses for SASL-style authentication: CRAM-MD5 and PLAIN strings are computed
 * directly, while Negotiate, NTLM and GSSAPI tokens come from SSPI through SspiHandleHelper. For
 * SSPI, GenerateAuthToken acquires an outbound credential handle, creates the security context and
 * returns the first base64 token. ProcessChallenge then feeds each base64 server challenge into
 * that same credential and context pair, and GenerateResponseToken unwraps a server message and
 * wraps a reply with the context. The credential and context handles are state the caller carries
 * between these calls by ref, so they must come from GenerateAuthToken first. Every SSPI status is
 * passed through CheckStatus.
 */
#region Using Directives

using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Globalization;
using System.Security.Cryptography;

#endregion

/// <summary>
/// Holds only static helpers and nested SSPI types; the public constructor does nothing.
/// </summary>
internal class AuthenticatorBase
{
	public AuthenticatorBase()
	{
	}

	/// <summary>
	/// Passed as the credential use to AcquireCredentialsHandle, so the handle is for the client
	/// (outbound) side of the exchange.
	/// </summary>
	private const Int32 SECPKG_CRED_OUTBOUND = 2;
	/// <summary>
	/// Package names a caller can pass as description, which both AcquireOutgoingCredential
	/// overloads forward as the package name argument of AcquireCredentialsHandle.
	/// </summary>
	internal const String NegotiatePackageName = "Negotiate";
	internal const String NtlmPackageName = "NTLM";
	internal const String GssapiPackageName = "GSSAPI";

	/// <summary>
	/// Computes a CRAM-MD5 reply. The base64 challenge is decoded and hashed with HMAC-MD5 keyed by
	/// the ASCII password, then the text "username hexdigest" is base64-encoded. A challenge that
	/// is not valid base64 throws FormatException before any hashing.
	/// </summary>
	protected static String ComputeCramMd5Response(String challenge, String username, String password)
	{
		Byte[] challengeBytes = Convert.FromBase64String(challenge);
		Byte[] hashBytes;
		String message;
		String result;

		using (HMACMD5 hmac = new HMACMD5(Encoding.ASCII.GetBytes(password)))
		{
			hashBytes = hmac.ComputeHash(challengeBytes);

			// The MD5 digest is 16 bytes, so the message is the username, one space, then 32
			// lowercase hex characters. InvariantCulture keeps the format independent of the
			// thread culture.
			message = String.Format(CultureInfo.InvariantCulture, "{0} {1}", username, BytesToString(hashBytes));
			result = Convert.ToBase64String(Encoding.ASCII.GetBytes(message));
		}

		return result;
	}
	/// <summary>
	/// Builds a SASL PLAIN message: authorization identity, NUL, username, NUL, password, all
	/// UTF-8, then base64. A null or empty authorizationIdentity writes nothing before the first
	/// NUL, so for user a and password b the bytes are 00 61 00 62, encoded as AGEAYg==.
	/// </summary>
	protected static String BuildPlainCredentials(String authorizationIdentity, String username, String password)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			// Both strings are encoded before anything is written, so a null username or password
			// throws ArgumentNullException and no partial message is produced.
			Byte[] usernameBytes = Encoding.UTF8.GetBytes(username);
			Byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

			if (!String.IsNullOrEmpty(authorizationIdentity))
			{
				Byte[] authorizationIdentityBytes = Encoding.UTF8.GetBytes(authorizationIdentity);
				stream.Write(authorizationIdentityBytes, 0, authorizationIdentityBytes.Length);
			}

			stream.WriteByte(0);
			stream.Write(usernameBytes, 0, usernameBytes.Length);
			stream.WriteByte(0);
			stream.Write(passwordBytes, 0, passwordBytes.Length);

			return Convert.ToBase64String(stream.ToArray());
		}
	}

	/// <summary>
	/// Turns bytes into lowercase hex with no separators: {0xAB, 0x01} becomes "AB-01" from
	/// BitConverter, then "AB01", then "ab01".
	/// </summary>
	private static String BytesToString(Byte[] data)
	{
		String output = BitConverter.ToString(data);

		output = output.Replace("-", "");

		return output.ToLowerInvariant();
	}
	/// <summary>
	/// Throws when the status is a failure code (high bit set).
	/// </summary>
	private static void CheckStatus(SecurityStatus status)
	{
		// Only the high bit is tested, so informational codes such as SEC_I_CONTINUE_NEEDED
		// (0x00090312) pass just like SEC_OK, while SEC_E_LOGON_DENIED (0x8009030C) throws.
		if (((UInt32)status & 0x80000000) != 0)
		{
			throw new AuthenticationException(String.Format(CultureInfo.InvariantCulture, "SSPI call failed with status {0}.", status));
		}
	}
	/// <summary>
	/// Explicit-credential overload: the filled AuthIdentity is passed by ref as the auth data with
	/// no principal name, so the package uses the given user, domain and password.
	/// </summary>
	[SecuritySafeCritical]
	private static SecurityStatus AcquireOutgoingCredential(String description, ref AuthIdentity credential, out SspiContextHandle handle)
	{
		return SspiHandleHelper.AcquireCredentialsHandle(null, description, SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref credential, IntPtr.Zero, IntPtr.Zero, out handle, IntPtr.Zero);
	}
	/// <summary>
	/// Default overload: IntPtr.Zero is passed for the auth data, so the package uses the
	/// credentials of the current logon session.
	/// </summary>
	[SecuritySafeCritical]
	private static SecurityStatus AcquireOutgoingCredential(String description, out SspiContextHandle handle)
	{
		return SspiHandleHelper.AcquireCredentialsHandle(null, description, SECPKG_CRED_OUTBOUND, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out handle, IntPtr.Zero);
	}
	/// <summary>
	/// First-leg call: there is no existing context or input token, and serverName is the target
	/// name. ISC_REQ_ALLOCATE_MEMORY lets the package allocate the output token. The returned
	/// context flags are discarded.
	/// </summary>
	[SecuritySafeCritical]
	private static SecurityStatus InitializeOutgoingSecurityContext(ref SspiContextHandle credentials, String serverName, out SspiContextHandle context, out SecurityBufferDescriptor outputBuffer)
	{
		uint outputFlags;

		return SspiHandleHelper.InitializeSecurityContext(ref credentials, IntPtr.Zero, serverName, ContextFlags.ISC_REQ_ALLOCATE_MEMORY | ContextFlags.ISC_REQ_EXTENDED_ERROR | ContextFlags.ISC_REQ_INTEGRITY, 0, 0, IntPtr.Zero, 0, out context, out outputBuffer, out outputFlags, IntPtr.Zero);
	}
	/// <summary>
	/// Later-leg call: the existing context is passed as both the current and the new context
	/// handle, so it is updated in place, and the server token goes in as input. No target name is
	/// passed on these legs.
	/// </summary>
	[SecuritySafeCritical]
	private static SecurityStatus InitializeOutgoingSecurityContext(ref SspiContextHandle credentials, ref SspiContextHandle context, ref SecurityBufferDescriptor inputBuffer, out SecurityBufferDescriptor outputBuffer)
	{
		uint outputFlags;

		return SspiHandleHelper.InitializeSecurityContext(ref credentials, ref context, null, ContextFlags.ISC_REQ_ALLOCATE_MEMORY | ContextFlags.ISC_REQ_EXTENDED_ERROR | ContextFlags.ISC_REQ_INTEGRITY, 0, 0, ref inputBuffer, 0, ref context, out outputBuffer, out outputFlags, IntPtr.Zero);
	}

	/// <summary>
	/// Starts an SSPI exchange and returns the first token in base64. A null or empty username
	/// selects the current logon's credentials; otherwise domain, username and password are passed
	/// explicitly. Both out handles must be kept and passed to ProcessChallenge and
	/// GenerateResponseToken.
	/// </summary>
	protected static String GenerateAuthToken(String description, String domain, String username, String password, String serverName, out SspiContextHandle credentials, out SspiContextHandle context)
	{
		credentials.LowPart = IntPtr.Zero;
		credentials.HighPart = IntPtr.Zero;

		AuthIdentity securityInfo = new AuthIdentity();

		if (String.IsNullOrEmpty(username))
		{
			CheckStatus(AcquireOutgoingCredential(description, out credentials));
		}
		else
		{
			securityInfo.Domain = domain;
			// These lengths are .NET character counts, not byte counts.
			securityInfo.DomainLength = domain.Length;
			securityInfo.User = username;
			securityInfo.UserLength = username == null ? 0 : username.Length;
			securityInfo.Password = password;
			securityInfo.PasswordLength = password == null ? 0 : password.Length;
			securityInfo.Flags = 2;

			CheckStatus(AcquireOutgoingCredential(description, ref securityInfo, out credentials));
		}

		using (SecurityBufferCollection outputCollection = new SecurityBufferCollection())
		{
			// The single Token buffer starts null. After the call, Decode fills entry 0 with the
			// token the package produced, and that token is read back as the result.
			outputCollection.Add(new SecurityBuffer(BufferType.Token, null));

			SecurityBufferDescriptor outputBuffer = outputCollection.Encode();

			// CheckStatus accepts continue codes, so a package that needs more legs returns its
			// first token here instead of throwing.
			CheckStatus(InitializeOutgoingSecurityContext(ref credentials, serverName, out context, out outputBuffer));

			outputCollection.Decode(ref outputBuffer);

			return Convert.ToBase64String(outputCollection[0].Buffer);
		}
	}
	
	/// <summary>
	/// Handles one server challenge: the base64 token goes in a Token input buffer, the context
	/// advances, and the next client token comes back in base64. It can be called once per
	/// challenge with the same handle pair each time.
	/// </summary>
	internal static String ProcessChallenge(String challengeData, ref SspiContextHandle credentials, ref SspiContextHandle context)
	{
		using (SecurityBufferCollection input = new SecurityBufferCollection(), output = new SecurityBufferCollection())
		{
			input.Add(new SecurityBuffer(BufferType.Token, Convert.FromBase64String(challengeData)));
			output.Add(new SecurityBuffer(BufferType.Token, null));

			SecurityBufferDescriptor inputBuffer = input.Encode();
			SecurityBufferDescriptor outputBuffer = output.Encode();

			CheckStatus(InitializeOutgoingSecurityContext(ref credentials, ref context, ref inputBuffer, out outputBuffer));

			output.Decode(ref outputBuffer);
			
			return Convert.ToBase64String(output[0].Buffer);
		}
	}
	/// <summary>
	/// Unwraps the server's final message with DecryptMessage (stream in, data out). It then wraps
	/// that data with EncryptMessage, unencrypted, and returns the token followed by the data, in base64.
	/// </summary>
	[SecuritySafeCritical]
	internal static String GenerateResponseToken(String challengeData, ref SspiContextHandle context)
	{
		using (SecurityBufferCollection input = new SecurityBufferCollection())
		{
			// DecryptMessage reads the whole server message from the Stream buffer and points the
			// Data buffer at the unwrapped payload. That is why the Data buffer starts null and is
			// read as input[1] only after Decode.
			input.Add(new SecurityBuffer(BufferType.Stream, Convert.FromBase64String(challengeData)));
			input.Add(new SecurityBuffer(BufferType.Data, null));

			SecurityBufferDescriptor inputBuffer = input.Encode();

			CheckStatus(SspiHandleHelper.DecryptMessage(ref context, ref inputBuffer, 0, IntPtr.Zero));

			input.Decode(ref inputBuffer);

			using (SecurityBufferCollection output = new SecurityBufferCollection())
			{
				// The token and padding buffers are preallocated at 100 bytes each for
				// EncryptMessage to write into.
				output.Add(new SecurityBuffer(BufferType.Token, new Byte[100]));
				// The unwrapped server payload is wrapped back unchanged as the data of this
				// reply.
				output.Add(new SecurityBuffer(BufferType.Data, input[1].Buffer));
				output.Add(new SecurityBuffer(BufferType.Padding, new Byte[100]));

				SecurityBufferDescriptor outputBuffer = output.Encode();
				
				// 0x80000001 (SECQOP_WRAP_NO_ENCRYPT) wraps the data without encrypting it.
				SecurityStatus status = SspiHandleHelper.EncryptMessage(ref context, 0x80000001, ref outputBuffer, 0);

				CheckStatus(status);

				output.Decode(ref outputBuffer);
				
				// Only the token and the data are joined; the padding buffer is left out. For a
				// 12-byte token and 4-byte data the result is 16 bytes, with the data starting at
				// offset 12.
				Byte[] result = new Byte[output[0].Buffer.Length + output[1].Buffer.Length];

				Array.Copy(output[0].Buffer, 0, result, 0, output[0].Buffer.Length);
				Array.Copy(output[1].Buffer, 0, result, output[0].Buffer.Length, output[1].Buffer.Length);

				return Convert.ToBase64String(result);
			}
		}
	}

	/// <summary>
	/// Several names share a value (ISC_REQ_DELEGATE and ISC_RET_DELEGATE are both 1), so turning a
	/// value back into a name can give either one. This class requests only ALLOCATE_MEMORY,
	/// EXTENDED_ERROR and INTEGRITY.
	/// </summary>
	[Flags]
	internal enum ContextFlags : uint
	{
		ISC_REQ_DELEGATE = 0x00000001,
		ISC_REQ_MUTUAL_AUTH = 0x00000002,
		ISC_REQ_REPLAY_DETECT = 0x00000004,
		ISC_REQ_SEQUENCE_DETECT = 0x00000008,
		ISC_REQ_CONFIDENTIALITY = 0x00000010,
		ISC_REQ_USE_SESSION_KEY = 0x00000020,
		ISC_REQ_PROMPT_FOR_CREDS = 0x00000040,
		ISC_REQ_USE_SUPPLIED_CREDS = 0x00000080,
		ISC_REQ_ALLOCATE_MEMORY = 0x00000100,
		ISC_REQ_USE_DCE_STYLE = 0x00000200,
		ISC_REQ_DATAGRAM = 0x00000400,
		ISC_REQ_CONNECTION = 0x00000800,
		ISC_REQ_CALL_LEVEL = 0x00001000,
		ISC_REQ_EXTENDED_ERROR = 0x00004000,
		ISC_REQ_STREAM = 0x00008000,
		ISC_REQ_INTEGRITY = 0x00010000,
		ISC_REQ_IDENTIFY = 0x00020000,
		ISC_REQ_NULL_SESSION = 0x00040000,
		ISC_RET_DELEGATE = 0x00000001,
		ISC_RET_MUTUAL_AUTH = 0x00000002,
		ISC_RET_REPLAY_DETECT = 0x00000004,
		ISC_RET_SEQUENCE_DETECT = 0x00000008,
		ISC_RET_CONFIDENTIALITY = 0x00000010,
		ISC_RET_USE_SESSION_KEY = 0x00000020,
		ISC_RET_USED_COLLECTED_CREDS = 0x00000040,
		ISC_RET_USED_SUPPLIED_CREDS = 0x00000080,
		ISC_RET_ALLOCATED_MEMORY = 0x00000100,
		ISC_RET_USED_DCE_STYLE = 0x00000200,
		ISC_RET_DATAGRAM = 0x00000400,
		ISC_RET_CONNECTION = 0x00000800,
		ISC_RET_INTERMEDIATE_RETURN = 0x00001000,
		ISC_RET_CALL_LEVEL = 0x00002000,
		ISC_RET_EXTENDED_ERROR = 0x00004000,
		ISC_RET_STREAM = 0x00008000,
		ISC_RET_INTEGRITY = 0x00010000,
		ISC_RET_IDENTIFY = 0x00020000,
		ISC_RET_NULL_SESSION = 0x00040000,
		ASC_REQ_DELEGATE = 0x00000001,
		ASC_REQ_MUTUAL_AUTH = 0x00000002,
		ASC_REQ_REPLAY_DETECT = 0x00000004,
		ASC_REQ_SEQUENCE_DETECT = 0x00000008,
		ASC_REQ_CONFIDENTIALITY = 0x00000010,
		ASC_REQ_USE_SESSION_KEY = 0x00000020,
		ASC_REQ_ALLOCATE_MEMORY = 0x00000100,
		ASC_REQ_USE_DCE_STYLE = 0x00000200,
		ASC_REQ_DATAGRAM = 0x00000400,
		ASC_REQ_CONNECTION = 0x00000800,
		ASC_REQ_CALL_LEVEL = 0x00001000,
		ASC_REQ_EXTENDED_ERROR = 0x00008000,
		ASC_REQ_STREAM = 0x00010000,
		ASC_REQ_INTEGRITY = 0x00020000,
		ASC_REQ_LICENSING = 0x00040000,
		ASC_REQ_IDENTIFY = 0x00080000,
		ASC_REQ_ALLOW_NULL_SESSION = 0x00100000,
		ASC_RET_DELEGATE = 0x00000001,
		ASC_RET_MUTUAL_AUTH = 0x00000002,
		ASC_RET_REPLAY_DETECT = 0x00000004,
		ASC_RET_SEQUENCE_DETECT = 0x00000008,
		ASC_RET_CONFIDENTIALITY = 0x00000010,
		ASC_RET_USE_SESSION_KEY = 0x00000020,
		ASC_RET_ALLOCATED_MEMORY = 0x00000100,
		ASC_RET_USED_DCE_STYLE = 0x00000200,
		ASC_RET_DATAGRAM = 0x00000400,
		ASC_RET_CONNECTION = 0x00000800,
		ASC_RET_CALL_LEVEL = 0x00002000,
		ASC_RET_THIRD_LEG_FAILED = 0x00004000,
		ASC_RET_EXTENDED_ERROR = 0x00008000,
		ASC_RET_STREAM = 0x00010000,
		ASC_RET_INTEGRITY = 0x00020000,
		ASC_RET_LICENSING = 0x00040000,
		ASC_RET_IDENTIFY = 0x00080000,
		ASC_RET_NULL_SESSION = 0x00100000,
	}
	/// <summary>
	/// Error codes (SEC_E_*) have the high bit set and informational ones (SEC_I_*) do not, which
	/// is the split CheckStatus relies on. SEC_E_CONTEXT_EXPIRED and SEC_I_CONTEXT_EXPIRED differ
	/// only in that bit.
	/// </summary>
	internal enum SecurityStatus : uint
	{
		SEC_OK = 0x00000000,
		SEC_E_INSUFFICIENT_MEMORY = 0x80090300,
		SEC_E_INVALID_HANDLE = 0x80090301,
		SEC_E_UNSUPPORTED_FUNCTION = 0x80090302,
		SEC_E_TARGET_UNKNOWN = 0x80090303,
		SEC_E_INTERNAL_ERROR = 0x80090304,
		SEC_E_SECPKG_NOT_FOUND = 0x80090305,
		SEC_E_NOT_OWNER = 0x80090306,
		SEC_E_CANNOT_INSTALL = 0x80090307,
		SEC_E_INVALID_TOKEN = 0x80090308,
		SEC_E_CANNOT_PACK = 0x80090309,
		SEC_E_QOP_NOT_SUPPORTED = 0x8009030A,
		SEC_E_NO_IMPERSONATION = 0x8009030B,
		SEC_E_LOGON_DENIED = 0x8009030C,
		SEC_E_UNKNOWN_CREDENTIALS = 0x8009030D,
		SEC_E_NO_CREDENTIALS = 0x8009030E,
		SEC_E_MESSAGE_ALTERED = 0x8009030F,
		SEC_E_OUT_OF_SEQUENCE = 0x80090310,
		SEC_E_NO_AUTHENTICATING_AUTHORITY = 0x80090311,
		SEC_I_CONTINUE_NEEDED = 0x00090312,
		SEC_I_COMPLETE_NEEDED = 0x00090313,
		SEC_I_COMPLETE_AND_CONTINUE = 0x00090314,
		SEC_I_LOCAL_LOGON = 0x00090315,
		SEC_E_BAD_PKGID = 0x80090316,
		SEC_E_CONTEXT_EXPIRED = 0x80090317,
		SEC_I_CONTEXT_EXPIRED = 0x00090317,
		SEC_E_INCOMPLETE_MESSAGE = 0x80090318,
		SEC_E_INCOMPLETE_CREDENTIALS = 0x80090320,
		SEC_I_INCOMPLETE_CREDENTIALS = 0x00090320,
		SEC_E_BUFFER_TOO_SMALL = 0x80090321,
		SEC_I_RENEGOTIATE = 0x00090321,
		SEC_E_WRONG_PRINCIPAL = 0x80090322,
		SEC_I_NO_LSA_CONTEXT = 0x00090323,
		SEC_E_TIME_SKEW = 0x80090324,
		SEC_E_UNTRUSTED_ROOT = 0x80090325,
		SEC_E_ILLEGAL_MESSAGE = 0x80090326,
		SEC_E_CERT_UNKNOWN = 0x80090327,
		SEC_E_CERT_EXPIRED = 0x80090328,
		SEC_E_ENCRYPT_FAILURE = 0x80090329,
		SEC_E_DECRYPT_FAILURE = 0x80090330,
		SEC_E_ALGORITHM_MISMATCH = 0x80090331,
		SEC_E_SECURITY_QOS_FAILED = 0x80090332,
		SEC_E_UNFINISHED_CONTEXT_DELETED = 0x80090333,
		SEC_E_NO_TGT_REPLY = 0x80090334,
		SEC_E_NO_IP_ADDRESSES = 0x80090335,
		SEC_E_WRONG_CREDENTIAL_HANDLE = 0x80090336,
		SEC_E_CRYPTO_SYSTEM_INVALID = 0x80090337,
		SEC_E_MAX_REFERRALS_EXCEEDED = 0x80090338,
		SEC_E_MUST_BE_KDC = 0x80090339,
		SEC_E_STRONG_CRYPTO_NOT_SUPPORTED = 0x8009033A,
		SEC_E_TOO_MANY_PRINCIPALS = 0x8009033B,
		SEC_E_NO_PA_DATA = 0x8009033C,
		SEC_E_PKINIT_NAME_MISMATCH = 0x8009033D,
		SEC_E_SMARTCARD_LOGON_REQUIRED = 0x8009033E,
		SEC_E_SHUTDOWN_IN_PROGRESS = 0x8009033F,
		SEC_E_KDC_INVALID_REQUEST = 0x80090340,
		SEC_E_KDC_UNABLE_TO_REFER = 0x80090341,
		SEC_E_KDC_UNKNOWN_ETYPE = 0x80090342,
		SEC_E_UNSUPPORTED_PREAUTH = 0x80090343,
		SEC_E_DELEGATION_REQUIRED = 0x80090345,
		SEC_E_BAD_BINDINGS = 0x80090346,
		SEC_E_MULTIPLE_ACCOUNTS = 0x80090347,
		SEC_E_NO_KERB_KEY = 0x80090348,
		SEC_E_CERT_WRONG_USAGE = 0x80090349,
		SEC_E_DOWNGRADE_DETECTED = 0x80090350,
		SEC_E_SMARTCARD_CERT_REVOKED = 0x80090351,
		SEC_E_ISSUING_CA_UNTRUSTED = 0x80090352,
		SEC_E_REVOCATION_OFFLINE_C = 0x80090353,
		SEC_E_PKINIT_CLIENT_FAILURE = 0x80090354,
		SEC_E_SMARTCARD_CERT_EXPIRED = 0x80090355,
		SEC_E_NO_S4U_PROT_SUPPORT = 0x80090356,
		SEC_E_CROSSREALM_DELEGATION_FAILURE = 0x80090357,
	}
}
