using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Briderix.Snmp
{
	/// <summary>
	/// Holds RFC-1910 authentication and privacy context values such as encryption keys and algorithms.
	/// </summary>
	[ Serializable() ]
	public class User
	{
		/// <summary>
		/// Authentication key derived from the engine ID and AuthenticationPassword.
		/// </summary>
		private byte[] m_AuthenticationKey;

		/// <summary>
		/// Privacy key derived from the engine ID and PrivacyPassword.
		/// </summary>
		private byte[] m_PrivacyKey;

		/// <summary>
		/// Engine ID that the cached keys were localized for.
		/// </summary>
		[NonSerialized]
		private byte[] m_KeyEngineId;

		/// <summary>
		/// Gets or sets the user's authentication password.
		/// </summary>
		/// <value>An authentication password.</value>
		private string m_AuthenticationPassword;
		
		/// <summary>
		/// Gets or sets the user's authentication protocol.
		/// </summary>
		/// <value>An AuthenticationProtocol enumerated value.</value>
		private AuthenticationProtocol m_AuthenticationProtocol;

		/// <summary>
		/// Gets or sets the user's privacy password.
		/// </summary>
		/// <value>A privacy password.</value>
		private string m_PrivacyPassword;
		
		/// <summary>
		/// Gets or sets the user's privacy protocol.
		/// </summary>
		/// <value>A PrivacyProtocol enumerated value.</value>
		private PrivacyProtocol m_PrivacyProtocol;

		/// <summary>
		/// Gets or sets the authoritative engine ID of the principal. This is usually the SNMP Agent's EngineID. 
		/// </summary>
		/// <remarks>The authoritative engine ID (authEngineId) is defined by RFC 2274 as: "the snmpEngineID of the 
		/// authoritative SNMP engine involved in the exchange of a message. For retrievals, the receiver of the 
		/// retrieval request is authoritative. For notifications it is the sender of the notification which is 
		/// authoritative."</remarks>
		public byte [] EngineId { get; set; }

		/// <summary>
		/// The name of this user.
		/// </summary>
		public string Name;

		/// <summary>
		/// Constructs a user to be used by an agent.
		/// </summary>
		public User( byte [] engineId, string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol ) : this( name, authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol )
		{
			if ( engineId == null )
				throw new ArgumentNullException( "engineId" );

			this.EngineId = engineId;
		}

		/// <summary>
		/// Constructs a user to be used by a principal. 
		/// </summary>
		/// <remarks> If an authentication protocol is used (that is, it is not AuthenticationProtocol.None), an 
		/// engineID must be explicitly specified before making a request. This engineId is usually the agent's 
		/// engineId.
		/// If the privacy protocol isn't PrivacyProtocol.None, the user is marked as being in SecurityLevel.AuthPriv. 
		/// If it is PrivacyProtocol.None (but authentication protocol isn't AuthenticationProtocol.None), the user is 
		/// marked as being in SecurityLevel.AuthOnly. 
		/// </remarks>
		/// <exception cref="System.ArgumentException">If the security level implied by the protocol combination is 
		/// not compatible with the authentication or privacy passwords supplied.</exception>
		public User( string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol )
		{
			// The default engineId is an empty array
			EngineId = new byte [ 0 ];
			// Setting through the properties rather than the fields runs the setters, so the
			// cached keys start out null.
			Name = name;
			AuthenticationPassword = authenticationPassword;
			AuthenticationProtocol = authenticationProtocol;
			PrivacyPassword = privacyPassword;
			PrivacyProtocol = privacyProtocol;

			// Checked only after all fields are assigned, so a thrown exception leaves no
			// half-built object visible to the caller.
			if ( ( authenticationProtocol != AuthenticationProtocol.None ) && ( string.IsNullOrEmpty( authenticationPassword ) ) )
				throw new ArgumentException( "authenticationPassword must be specified if authenticationProtocol is not AuthenticationProtocol.None.", "authenticationPassword" );

			// Without privacy nothing more is required; an empty privacy password is accepted
			// here.
			if ( PrivacyProtocol == PrivacyProtocol.None )
				return;

			if ( string.IsNullOrEmpty( PrivacyPassword ) )
				throw new ArgumentException( "privacyPassword must be specified when privacyProtocol is not PrivacyProtocol.None.", "privacyPassword" );

			// Privacy keys are derived with the authentication hash, so privacy cannot stand
			// without an authentication protocol and password.
			if ( ( authenticationProtocol == AuthenticationProtocol.None ) || ( string.IsNullOrEmpty( authenticationPassword ) ) )
				throw new ArgumentException( "authenticationPassword and authenticationProtocol must be specified when a privacy protocol is in use." );
		}

		/// <summary>
		/// Constructs a user to be used by a principal with SecurityLevel.AuthOnly.
		/// </summary>
		public User( string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol ) : this( name, authenticationPassword, authenticationProtocol, string.Empty, PrivacyProtocol.None )
		{ }

		/// <summary>
		/// Constructs a user to be used by a principal with SecurityLevel.None.
		/// </summary>
		public User( string name ) : this( name, string.Empty, AuthenticationProtocol.None )
		{ }

		/// <summary>
		/// Constructs a user to be used by a principal with SecurityLevel.None. Initializes Name to string.Empty.
		/// </summary>
		public User() : this( string.Empty )
		{ }

		/// <summary>
		/// Returns a copy of the user that shares the engine ID array of this user.
		/// </summary>
		internal User ShallowCopy()
		{
			// Only the engine ID array is shared; cached keys are copied by reference too, and
			// they are never written in place, so sharing them is harmless.
			User clone = new User();
			clone.EngineId = this.EngineId;
			clone.m_AuthenticationProtocol = this.m_AuthenticationProtocol;
			clone.m_AuthenticationPassword = this.m_AuthenticationPassword;
			clone.m_AuthenticationKey = this.m_AuthenticationKey;
			clone.m_PrivacyKey = this.m_PrivacyKey;
			clone.m_PrivacyPassword = this.m_PrivacyPassword;
			clone.m_PrivacyProtocol = this.m_PrivacyProtocol;
			clone.Name = this.Name;

			return clone;
		}
		
		/// <summary>
		/// Returns a complete copy of the user.
		/// </summary>
		public User Clone()
		{
			User clone = new User();
			// The engine ID is cloned so that changes to the copy's array do not reach this user.
			clone.EngineId = ( byte [] )this.EngineId.Clone();
			clone.m_AuthenticationProtocol = this.m_AuthenticationProtocol;
			clone.m_AuthenticationPassword = this.m_AuthenticationPassword;
			clone.m_AuthenticationKey = this.m_AuthenticationKey;
			clone.m_PrivacyKey = this.m_PrivacyKey;
			clone.m_PrivacyPassword = this.m_PrivacyPassword;
			clone.m_PrivacyProtocol = this.m_PrivacyProtocol;
			clone.Name = this.Name;

			return clone;
		}

		/// <summary>
		/// Gets the user's security level. SecurityLevel.None indicates no authentication or privacy; 
		/// SecurityLevel.AuthOnly indicates authentication but no privacy; SecurityLevel.AuthPriv indicates 
		/// authentication and privacy. SecurityLevel is a calculated,  read-only value based on the values of 
		/// AuthenticationProtocol and PrivacyProtocol. "Authentication authorizes and identifies users of the 
		/// management information. Privacy protects the data exchanged between the agent and manager from disclosure." 
		/// (RFC 1910 section 2.3.1)
		/// </summary>
		public SecurityLevel SecurityLevel
		{
			get
			{
				// If neither an authentication protocol nor a privacy protocol is set...
				if ( ( AuthenticationProtocol == AuthenticationProtocol.None ) && ( PrivacyProtocol == PrivacyProtocol.None ) )
					// it's no authentication or privacy
					return SecurityLevel.None;

				if ( ( AuthenticationProtocol != AuthenticationProtocol.None ) && ( PrivacyProtocol == PrivacyProtocol.None ) )
					// Authentication without privacy
					return SecurityLevel.AuthOnly;

				// The constructors and ValidatePasswords reject privacy without authentication,
				// but the setters do not, so this combination can still arise and throws here.
				if ( ( AuthenticationProtocol != AuthenticationProtocol.None ) && ( PrivacyProtocol != PrivacyProtocol.None ) )
					// Authentication and privacy
					return SecurityLevel.AuthPriv;

				// Privacy without authentication
				throw new ArgumentException( "AuthenticationProtocol and PrivacyProtocol are set to incompatible values" );
			}
		}

		/// <summary>
		/// Gets or sets the user's authentication password.
		/// </summary>
		/// <value>A password for the authentication protocol. Since passwords are not transmitted over the wire, 
		/// there are no complexity restrictions. Passwords and keys can have zero length; thus, there doesn't have 
		/// to be an authentication password.</value>
		public string AuthenticationPassword
		{
			get
			{
				return m_AuthenticationPassword;
			}
			set
			{
				// Whenever the password is changed, invalidate the key
				if ( m_AuthenticationPassword != value )
					m_AuthenticationKey = null;
				
				m_AuthenticationPassword = value;
			}
		}

		/// <summary>
		/// Gets or sets the user's authentication protocol.
		/// </summary>
		/// <value>An AuthenticationProtocol enumerated value. Passwords are not limited to 8 or more characters - 
		/// however, longer passwords are more secure.</value>
		public AuthenticationProtocol AuthenticationProtocol
		{
			get
			{
				return m_AuthenticationProtocol;
			}
			set
			{
				// Whenever the protocol is changed, invalidate the key
				if ( m_AuthenticationProtocol != value )
					m_AuthenticationKey = null;

				m_AuthenticationProtocol = value;
			}
		}

		/// <summary>
		/// Gets or sets the user's privacy password.
		/// </summary>
		/// <value>A privacy password. Since passwords are not transmitted over the wire, there are no 
		/// complexity restrictions. Passwords and keys can have zero length, but if a privacy protocol is in use, 
		/// there must be an authentication password as well. If privacy is in use, this password cannot be null.</value>
		public string PrivacyPassword
		{
			get
			{
				return m_PrivacyPassword;
			}
			set
			{
				// Whenever the password is changed, invalidate the key
				if ( m_PrivacyPassword != value )
					m_PrivacyKey = null;
				
				m_PrivacyPassword = value;
			}
		}

		/// <summary>
		/// Gets or sets the user's privacy protocol.
		/// </summary>
		/// <value>A PrivacyProtocol enumerated value. Passwords are not limited to 8 or more characters - however, 
		/// longer passwords are more secure.</value>
		public PrivacyProtocol PrivacyProtocol
		{
			get
			{
				return m_PrivacyProtocol;
			}
			set
			{
				// Whenever the protocol is changed, invalidate the key
				if ( m_PrivacyProtocol != value )
					m_PrivacyKey = null;
				
				m_PrivacyProtocol = value;
			}
		}

		/// <summary>
		/// Ensures that the assigned security protocols have the passwords they need and are compatible.
		/// </summary>
		internal void ValidatePasswords()
		{
			// An authentication protocol needs a password
			if ( ( m_AuthenticationProtocol != AuthenticationProtocol.None ) && string.IsNullOrEmpty( m_AuthenticationPassword ) )
				throw new ArgumentException( "Authentication password is required when AuthenticationProtocol is not AuthenticationProtocol.None." );

			// A privacy protocol needs a password
			if ( ( m_PrivacyProtocol != PrivacyProtocol.None ) && string.IsNullOrEmpty( m_PrivacyPassword ) )
				throw new ArgumentException( "Privacy password is required when PrivacyProtocol is not PrivacyProtocol.None." );

			// Privacy is not allowed without authentication
			if ( ( m_AuthenticationProtocol == AuthenticationProtocol.None ) && ( m_PrivacyProtocol != PrivacyProtocol.None ) )
				throw new ArgumentException( "Privacy requires the use of authentication. AuthenticationProtocol must be set to a value other than AuthenticationProtocol.None." );
		}

		/// <summary>
		/// Returns the localized authentication key (from the user's AuthenticationPassword).
		/// </summary>
		/// <remarks>This member is thread-safe.</remarks>
		internal byte [] GetAuthenticationKey( byte [] engineId )
		{
			lock ( this )
			{
				// Keys are localized to one engine, so asking for a different engine discards both
				// cached keys and remembers a private copy of the new ID. A null engineId fails at
				// the clone.
				if ( !ByteArrayEqualityComparer.ContentEquals( engineId, this.EngineId ) )
				{
					m_AuthenticationKey = null;
					m_PrivacyKey = null;
					this.EngineId = engineId.Clone() as byte [];
				}

				if ( m_KeyEngineId == null || !ByteArrayEqualityComparer.ContentEquals( engineId, m_KeyEngineId ) )
				{
					m_AuthenticationKey = null;
					m_PrivacyKey = null;
					m_KeyEngineId = engineId.Clone() as byte [];
				}

				if ( m_AuthenticationKey == null )
				{
					switch ( AuthenticationProtocol )
					{
						case AuthenticationProtocol.Md5:
							// Encoding.Default depends on the machine's code page, so the same
							// password may yield different keys on differently configured hosts.
							m_AuthenticationKey = LocalizeKey( new MD5CryptoServiceProvider(), Encoding.Default.GetBytes( AuthenticationPassword ), engineId );
							break;
						case AuthenticationProtocol.Sha:
							m_AuthenticationKey = LocalizeKey( new SHA1CryptoServiceProvider(), Encoding.Default.GetBytes( AuthenticationPassword ), engineId );
							break;
						default:
							// Reached for AuthenticationProtocol.None, so a user without
							// authentication has no key.
							throw new InvalidOperationException( "User.AuthenticationProtocol not set to a valid AuthenticationProtocol." );
					}
				}

				return m_AuthenticationKey;
			}
		}

		/// <summary>
		/// Returns the localized privacy key (from the user's PrivacyPassword).
		/// </summary>
		/// <remarks>This member is thread-safe.</remarks>
		internal byte[] GetPrivacyKey( byte [] engineId )
		{
			lock ( this )
			{
				if ( !ByteArrayEqualityComparer.ContentEquals( engineId, this.EngineId ) )
				{
					m_AuthenticationKey = null;
					m_PrivacyKey = null;
					this.EngineId = engineId.Clone() as byte [];
				}

				if ( m_KeyEngineId == null || !ByteArrayEqualityComparer.ContentEquals( engineId, m_KeyEngineId ) )
				{
					m_AuthenticationKey = null;
					m_PrivacyKey = null;
					m_KeyEngineId = engineId.Clone() as byte [];
				}

				if ( m_PrivacyKey == null )
				{
					// The switch is on the authentication protocol on purpose: the privacy key
					// uses the authentication hash, whatever the privacy protocol.
					switch ( AuthenticationProtocol )
					{
						case AuthenticationProtocol.Md5:
							m_PrivacyKey = BuildPrivacyKey( new MD5CryptoServiceProvider(), engineId );
							break;
						case AuthenticationProtocol.Sha:
							m_PrivacyKey = BuildPrivacyKey( new SHA1CryptoServiceProvider(), engineId );
							break;
						default:
							throw new InvalidOperationException( "User.AuthenticationProtocol not set to a valid AuthenticationProtocol." );
					}
				}

				return m_PrivacyKey;
			}
		}

		/// <summary>
		/// Returns twice the hash size: 32 bytes for MD5, 40 for SHA-1. Throws if PrivacyPassword
		/// is null or empty, because LocalizeKey then returns null.
		/// </summary>
		internal byte [] BuildPrivacyKey( HashAlgorithm alg, byte[] engineId )
		{
			// The key localized from the privacy password is extended by the key localized from that key
			byte [] shortKeyMd5 = LocalizeKey( alg, Encoding.Default.GetBytes( PrivacyPassword ), engineId );
			// The short key itself is fed back in as the "password", so the second half depends
			// only on the first half and the engine ID.
			byte [] extendedKeyMd5 = LocalizeKey( alg, shortKeyMd5, engineId );
			byte [] longKeyMd5 = new byte [ shortKeyMd5.Length + extendedKeyMd5.Length ];

			shortKeyMd5.CopyTo( longKeyMd5, 0 );
			extendedKeyMd5.CopyTo( longKeyMd5, shortKeyMd5.Length );

			return longKeyMd5;
		}

		internal byte[] LocalizeKey( HashAlgorithm alg, byte[] password, byte[] engineId )
		{
			// Null or empty input yields a null key rather than an exception; callers caching the
			// result will recompute it on each call.
			if ( password == null )
				return null;

			if ( password.Length == 0 )
				return null;

			alg.Initialize();

            // The password is streamed in 64-byte blocks; 2^20 / 64 = 16384 blocks, cycling
            // through the password with a running counter, so a 3-byte password continues
            // mid-repeat across block boundaries.
            var keyBytes = new byte [ 64 ];
			var keyCtr = 0;
			var passwordLength = password.Length;

			// As for the details on what is being done to hash the password...
			// see RFC 3414, Appendix A.2 for details.  It says:
			// To do so, an octet string is formed by repeating the password string as many
			// times as necessary to have a string of exactly 2^20 octets.  The MD5
			// algorithm is applied to this octet string producing a 16 octet result.
			// So, here we go:
			for ( int i = 0; i < 1048576; i += 64 ) // 1048576 = 1MiB = 2^20
			{
				for ( int j = 0; j < 64; j++ )
				{
					keyBytes[ j ] = password[ keyCtr % passwordLength ];
					keyCtr++;
				}

				// Output is written back into keyBytes, which is harmless because the buffer is
				// refilled before the next block.
				alg.TransformBlock( keyBytes, 0, 64, keyBytes, 0 );
			}

			alg.TransformFinalBlock( keyBytes, 0, 0 );

			// The digest is Ku now, but we have to take the following steps:
			// Kul = MD(Ku concat localizationEngineId concat Ku) - see section 2.6 of RFC 3414
			var size = alg.HashSize / 8;
			// Layout is Ku | engineId | Ku; with MD5 (16 bytes) and a 12-byte engine ID this is 44
			// bytes.
			keyBytes = new byte [ size * 2 + engineId.Length ];
			alg.Hash.CopyTo( keyBytes, 0 );
			engineId.CopyTo( keyBytes, size );
			alg.Hash.CopyTo( keyBytes, size + engineId.Length );

			// Start a new hash
			alg.Initialize();
            
            return alg.ComputeHash( keyBytes, 0, keyBytes.Length );
		}
	}
}
