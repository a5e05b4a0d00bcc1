/*
 * Builds and parses SNMPv3 messages, keeping the header, the security parameters and the scoped
 * PDU of one message together in one object. EncodeMessage chooses the security level from the
 * engine values known so far, writes the message, then adds the digest and, for AuthPriv, encrypts
 * the scoped PDU. DecodeMessage does the reverse on a parsed Sequence: it fills in the engine
 * values, looks up the user, sets ReportFlag or DecodingException for anything that fails, and
 * then checks the digest and decrypts. Authenticate and the Encrypt/Decrypt helpers all take their
 * keys from User for the current EngineId, so EngineId, EngineBoots and EngineTime must be set
 * before they are called.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net;
using Briderix.Snmp.SimpleType;
using System.Xml.Serialization;

namespace Briderix.Snmp
{
	/// <summary>
	/// Holds the SNMPv3 message security parameters.
	/// </summary>
	[Serializable()]
	public class Security
	{
		/// <summary>
		/// Set from the second header field when a message is decoded.
		/// </summary>
		int m_MaxMsgSize;

		/// <summary>
		/// The PDU to send, or the PDU taken from the last decoded message. EncodeMessage works on
		/// a deep copy, so this object is left unchanged.
		/// </summary>
		internal Pdu Pdu;

		/// <summary>
		/// Message identifier.
		/// </summary>
		public int Id;

		/// <summary>
		/// SNMP Engine ID.
		/// </summary>
		public byte[] EngineId = new byte[0];

		/// <summary>
		/// User credentials.
		/// </summary>
		public User User = new User();

		/// <summary>
		/// Context Engine ID.
		/// </summary>
		public byte[] ContextId = new byte[0];

		/// <summary>
		/// Context name.
		/// </summary>
		public byte[] ContextName = new byte[0];

		/// <summary>
		/// Initializes a new instance of the <see cref="Security"/> class.
		/// </summary>
		public Security()
		{
			// A new instance starts unauthenticated and with no report pending.
			this.Level = SecurityLevel.None;
			this.ReportFlag = Snmp.ReportType.None;
		}

		/// <summary>
		/// Engine time and boots are left out of both binary and XML serialization, and only
		/// assembly code can set them.
		/// </summary>
		[NonSerialized()]
		int engineTime;
		/// <summary>
		/// Part of the Engine Identification information.
		/// </summary>
		[XmlIgnore()]
		public int EngineTime
		{
			get { return this.engineTime; }
			internal set { this.engineTime = value; }
		}

		[NonSerialized()]
		int engineBoots;
		/// <summary>
		/// Part of the Engine Identification information.
		/// </summary>
		[XmlIgnore()]
		public int EngineBoots
		{
			get { return this.engineBoots; }
			internal set { this.engineBoots = value; }
		}

		/// <summary>
		/// Security level (i.e. NoAuthNoPriv). Defualt is None.
		/// </summary>
		public SecurityLevel Level { get; set; }

		/// <summary>
		/// Converts the SNMP Engine ID from a byte array to a printable/loggable string ("00-00-08-1C-2A").
		/// </summary>
		/// <param name="bytes">The byte buffer.</param>
		/// <returns>String representation of the SNMP ID.</returns>
		public static string ToHexString(byte[] bytes)
		{
			// Gives upper-case hex pairs joined by '-', the format ParseHexString reads back. For
			// example {0x00, 0x08} becomes "00-08", and an empty array becomes an empty string.
			return BitConverter.ToString(bytes);
		}

		/// <summary>
		/// Parses SNMP Engine IDs provided as hex numbers.
		/// </summary>
		/// <param name="hexString">SNMP Engine Id's text value, e.g. 00-4A-AF-BD-02.</param>
		/// <returns>SNMP Engine Id as Byte Array.</returns>
		public static byte[] ParseHexString(string hexString)
		{
			// Each piece between dashes becomes one byte in base 16, so "00-4A-AF" gives {0x00,
			// 0x4A, 0xAF}. A piece that is not valid hex, or is larger than FF, makes
			// Convert.ToByte throw.
			string[] hexNumbers = hexString.Split(new char[] { '-' });
			byte[] returnValue = new byte[hexNumbers.Length];
			for (int i = 0; i < returnValue.Length; i++)
			{
				returnValue[i] = Convert.ToByte(hexNumbers[i], 16);
			}

			return returnValue;
		}

		/// <summary>
		/// Gets the authentication provider.
		/// </summary>
		/// <param name="type">Requested authentication type.</param>
		/// <returns>Authentication Algorithm.</returns>
		internal static HashAlgorithm CreateHashAlgorithm(AuthenticationProtocol type)
		{
			// Only Md5 and Sha map to an algorithm. Any other value, None included, throws.
			if (type == AuthenticationProtocol.Md5)
			{
				return new MD5CryptoServiceProvider();
			}
			else if (type == AuthenticationProtocol.Sha)
			{
				return new SHA1CryptoServiceProvider();
			}
			else
			{
				throw new NotImplementedException("Unknown AuthenticationProtocol: " + type.ToString());
			}
		}

		/// <summary>
		/// Serializes the message. Note that it overwrites Level, and can overwrite ContextId, as
		/// side effects.
		/// </summary>
		internal byte[] EncodeMessage(bool encrypted)
		{
			// The encrypted argument sets the value-4 bit. The security-level bits are ORed in
			// further down.
			byte[] flags = new byte[1] { (encrypted ? (byte)4 : (byte)0) };
			User current = this.User;
			if (current != null) { current.ValidatePasswords(); }

			// The copy lets the variable list be cleared for discovery messages without emptying
			// the caller's PDU.
			Pdu pdu = this.Pdu.DeepCopy() as Pdu;
			// An unknown engine id means this is a discovery request, so it is sent
			// unauthenticated and with no variables.
			if (this.EngineId.Length == 0)
			{
				this.Level = Snmp.SecurityLevel.None;
				(pdu.Values[3] as VariableCollection).Clear();
			}
			else if (this.EngineBoots == 0 && this.EngineTime == 0 && this.User.AuthenticationProtocol != AuthenticationProtocol.None)
			{
				// The engine id is known but boots and time are still zero. The message is sent
				// authenticated without privacy and with no variables, so that the peer replies
				// with its current engine boots and time.
				this.Level = Snmp.SecurityLevel.AuthOnly;
				(pdu.Values[3] as VariableCollection).Clear();
			}
			else
			{
				this.Level = this.User.SecurityLevel;
			}
			// AuthOnly sets bit value 1 and AuthPriv sets bit value 3, both below the value-4 bit
			// set earlier.
			if (this.Level == Snmp.SecurityLevel.AuthOnly) { flags[0] |= 1; }
			else if (this.Level == Snmp.SecurityLevel.AuthPriv) { flags[0] |= 3; }
			// With no context engine id given, the engine id array itself is reused, and the
			// instance keeps it for later calls.
			if (this.ContextId.Length == 0) { this.ContextId = this.EngineId; }

			// Layout: a fixed integer 3, the header (message id, maximum size 65535, flags, a
			// fixed integer 3), the encoded security parameters, then the scoped PDU or its
			// ciphertext.
			Sequence container = new Sequence();
			container.AddValue(new Integer(3));
			Sequence header = new Sequence();
			header.AddValue(new Integer(this.Id));
			header.AddValue(new Integer(65535));
			header.AddValue(new OctetString(flags));
			header.AddValue(new Integer(3));
			container.AddValue(header);
			Sequence security = new Sequence();
			security.AddValue(new OctetString(this.EngineId));
			security.AddValue(new Integer(this.EngineBoots));
			security.AddValue(new Integer(this.EngineTime));
			security.AddValue(new OctetString((this.EngineId.Length == 0 ? string.Empty : this.User.Name)));
			// The digest field is reserved as 12 bytes and later replaced by 12 digest bytes. The
			// encoded length therefore stays the same between computing the digest and inserting
			// it.
			security.AddValue(new OctetString(new byte[(this.Level == Snmp.SecurityLevel.None ? 0 : 12)]));
			security.AddValue(new OctetString(new byte[0]));
			// The security parameters are stored as an OctetString holding their own encoding, so
			// any change to security means re-encoding it into container[2].
			OctetString secParams = new OctetString(security.Encode());
			container.AddValue(secParams);
			Sequence pduTail = new Sequence();
			pduTail.AddValue(new OctetString(this.ContextId));
			pduTail.AddValue(new OctetString(this.ContextName));
			pduTail.AddValue(pdu);
			switch (this.Level)
			{
				case SecurityLevel.None:
					container.AddValue(pduTail);
					break;
				// The digest covers the whole encoded message with a zeroed digest field. Only the
				// first 12 bytes of the HMAC result are kept.
				case SecurityLevel.AuthOnly:
					container.AddValue(pduTail);
					byte[] undigested = new byte[12];
					byte[] containerArr = container.Encode();
					byte[] digest = Authenticate(this.User.GetAuthenticationKey(this.EngineId), containerArr, containerArr.Length, undigested);
					byte[] authParam = new byte[12];
					Array.Copy(digest, 0, authParam, 0, 12);
					security[4] = new OctetString(authParam);
					container[2] = new OctetString(security.Encode());
					break;
				// The scoped PDU is encrypted first. EncryptData fills param with the salt it
				// used, and that salt must be written into the privacy parameters before the
				// digest is taken, because the digest covers them.
				case SecurityLevel.AuthPriv:
					byte[] param = null;
					byte[] data = pduTail.Encode();
					byte[] cipherLoad = EncryptData(data, ref param);
					OctetString cipherText = new OctetString(cipherLoad);
					container.AddValue(cipherText);
					// Re-encoding here puts the salt into the bytes that are then hashed. Without
					// it, the digest would not match the message actually sent.
					security[5] = new OctetString(param);
					container[2] = new OctetString(security.Encode());
					byte[] pdu2Digest = container.Encode();
					byte[] digest2 = Authenticate(this.User.GetAuthenticationKey(this.EngineId), pdu2Digest, pdu2Digest.Length, null);
					byte[] authParam2 = new byte[12];
					Array.Copy(digest2, 0, authParam2, 0, 12);
					security[4] = new OctetString(authParam2);
					container[2] = new OctetString(security.Encode());
					break;
				default:
					break;
			}
			return container.Encode();
		}

		/// <summary>
		/// Fills this instance from a received message. seq must already be parsed, while buffer
		/// and count are the raw bytes the digest is checked against. requestInfo is non-null when
		/// the message answers one of our requests.
		/// </summary>
		internal void DecodeMessage(Sequence seq, byte[] buffer, int count, IPEndPoint source, Security requestInfo, SnmpBase inst)
		{
			Sequence encodedHeader = (Sequence)seq[1];
			this.Id = ((Integer)encodedHeader[0]).Value;
			this.m_MaxMsgSize = ((Integer)encodedHeader[1]).Value;
			byte[] flags = ((OctetString)encodedHeader[2]).Value;

			// The flags octet is masked with the AuthPriv value and matched to None, AuthOnly or
			// AuthPriv. If nothing matches, Level keeps its previous value.
			if ((flags[0] & (byte)SecurityLevel.AuthPriv) == (byte)SecurityLevel.None) { this.Level = SecurityLevel.None; }
			else if ((flags[0] & (byte)SecurityLevel.AuthPriv) == (byte)SecurityLevel.AuthOnly) { this.Level = SecurityLevel.AuthOnly; }
			else if ((flags[0] & (byte)SecurityLevel.AuthPriv) == (byte)SecurityLevel.AuthPriv) { this.Level = SecurityLevel.AuthPriv; }

			byte[] secParams = ((OctetString)seq[2]).Value;

			int index = 0;
			// The security parameters arrive as an octet string and are parsed as a Sequence of
			// their own.
			Sequence security = new Sequence(secParams, ref index, inst.Mib);
			this.EngineId = ((OctetString)security[0]).Value;
			this.EngineBoots = ((Integer)security[1]).Value;
			this.EngineTime = ((Integer)security[2]).Value;
			byte[] b = ((OctetString)security[3]).Value; // decimal byte values as ascii encoded username
			// The user name is decoded with the system default encoding.
			string username = System.Text.Encoding.Default.GetString(b, 0, b.Length);
			this.User = null;

			Engine eng;
			// For a response, the requesting user is reused, and the sender's engine id, boots and
			// time are cached against its endpoint for later requests.
			if (requestInfo != null)
			{
				this.User = requestInfo.User;
				if (inst.Security.EngineCache.TryGetValue(source, out eng))
				{
					eng.Boots = this.EngineBoots;
					eng.Id = this.EngineId;
					eng.Time = this.EngineTime;
				}
				else
				{
					inst.Security.EngineCache[source] = new Engine(this.EngineId, this.EngineBoots, this.EngineTime);
				}
			}
			else if (this.EngineId.Length == 0)
			{
				ReportFlag = Snmp.ReportType.UnknownEngineId;
			}
			else if (ByteArrayEqualityComparer.ContentEquals(this.EngineId, inst.Security.AuthoritativeEngine.Id))
			{
				// The message is addressed to the local authoritative engine, so the user must be
				// registered there.
				if (inst.Security.AuthoritativeEngine.Users.TryGetValue(username, out this.User))
				{
					// Unauthenticated messages skip the time check. Otherwise boots must match
					// exactly and times may differ by at most 150. For example, a local time of
					// 1000 against a received 1200 differs by 200, which gives NotInTimeWindow.
					if ((this.Level != SecurityLevel.None) && ((this.EngineBoots != inst.Security.AuthoritativeEngine.Boots) || (Math.Abs(inst.Security.AuthoritativeEngine.Time - this.EngineTime) > 150)))
					{
						ReportFlag = Snmp.ReportType.NotInTimeWindow;
					}
				}
				else
				{
					ReportFlag = Snmp.ReportType.UnknownUsername;
				}
			}
			else if (inst is Manager)
			{
				// A manager receiving from a foreign engine looks up a trap user by engine id and
				// name. The result may be null.
				this.User = inst.Security.TrapUsers.FindUser(this.EngineId, username);
			}
			else if (inst is Agent)
			{
				ReportFlag = Snmp.ReportType.UnknownEngineId;
				this.User = new User(username);
				return; // failed!
			}

			bool userFound = true;
			// When no user was found, a user with only a name is created so later code can read
			// its name. userFound records that it has no credentials.
			if (this.User == null)
			{
				userFound = false;
				this.User = new User(username);
			}

			byte[] digest = ((OctetString)security[4]).Value;
			byte[] val = ((OctetString)security[5]).Value;

			// A found user whose configured level differs from the message's level is reported
			// only if no earlier report was set.
			if (userFound && this.User.SecurityLevel != this.Level && this.ReportFlag == Snmp.ReportType.None)
			{
				ReportFlag = Snmp.ReportType.UnsupportedSecurityLevel;
			}

			switch (this.Level)
			{
				case SecurityLevel.None:
					Sequence pdu = (Sequence)seq[3];
					this.ContextId = ((OctetString)pdu[0]).Value;
					this.ContextName = ((OctetString)pdu[1]).Value;
                    this.Pdu = (Pdu)pdu[2];
                    break;
				// The scoped PDU is read before the digest is checked, so Pdu is set even when
				// authentication fails.
				case SecurityLevel.AuthOnly:
					if (!userFound)
					{
						DecodingException = new DecodingException(ErrorCode.MissingUserCredentials, "Missing user credentials. See DecodingException.Username for the required user name.", null, buffer, 0, source, this.Id, username);
						this.ReportFlag = Snmp.ReportType.UnknownUsername;
						return;
					}
					Sequence pdu1 = (Sequence)seq[3];
					this.ContextId = ((OctetString)pdu1[0]).Value;
					this.ContextName = ((OctetString)pdu1[1]).Value;
					this.Pdu = (Pdu)pdu1[2];
					// The digest is checked over the first count bytes of the raw buffer, not over
					// a re-encoding.
					if (!VerifyAuthentication(buffer, count, digest))
					{
						this.ReportFlag = Snmp.ReportType.AuthenticationFailed;
						return;
					}
					break;
				case SecurityLevel.AuthPriv:
					// Without credentials nothing can be decrypted. Only DecodingException is set
					// here, and ReportFlag is left as it is.
					if (!userFound)
					{
						DecodingException = new DecodingException(ErrorCode.MissingUserCredentials, "Missing user credentials. See DecodingException.Username for the required user name.", null, buffer, 0, source, this.Id, username);
						return;
					}
					// A failed digest only sets the report flag, and decryption is still
					// attempted.
					bool authenticated = VerifyAuthentication(buffer, count, digest);
					if (!authenticated)
					{
						this.ReportFlag = ReportType.AuthenticationFailed;
					}
					OctetString cipherText = (OctetString)seq[3];

					try
					{
						byte[] clearText = DecryptData(cipherText.Value, cipherText.m_Length, val);
						// Plaintext that is empty or does not start with the Sequence tag is taken
						// as a wrong privacy key. This DecodingException is rethrown by the catch
						// below.
						if(clearText.Length == 0 || clearText[0] != (byte)PduTag.Sequence)
						{
							throw new DecodingException(ErrorCode.DecryptionFailed, "Failed to decrypt encrypted PDU using the configured privacy password.",  buffer, 0, source, this.Id, username);
						}
						index = 0;
						Sequence scopedPduData1 = new Sequence(clearText, ref index, inst.Mib);
						this.ContextId = ((OctetString)scopedPduData1[0]).Value;
						this.ContextName = ((OctetString)scopedPduData1[1]).Value;
						this.Pdu = (Pdu)scopedPduData1[2];
					}
					catch(DecodingException)
					{
						// A DecodingException propagates to the caller. Any other failure is
						// recorded instead of thrown.
						throw;
					}
					catch(Exception e)
					{
						// DecryptionFailed is reported only when no earlier report, such as an
						// authentication failure, is pending.
						if(this.ReportFlag == ReportType.None)
						{
							this.ReportFlag = ReportType.DecryptionFailed;
						}
						this.DecodingException = new DecodingException(ErrorCode.DecryptionFailed, "Unknown decryption failure.", e, buffer, 0, source, this.Id, this.User.Name);
					}
					break;
				default:
					// Reached only when Level is none of the three handled values. An earlier
					// DecodingException is kept.
					if (this.DecodingException == null)
					{
						this.DecodingException = new DecodingException(ErrorCode.InvalidSecurityFlag, "The Message contains an invalid set of Security Flags", buffer, index, source, this.Id, this.User.Name);
					}
					break;
			}
		}

		/// <summary>
		/// Most recent error detected when parsing the SNMP message.
		/// </summary>
		[XmlIgnore()]
		public DecodingException DecodingException { get; private set; }

		/// <summary>
		/// DecodeMessage only ever assigns non-None values, and the constructor starts it at None.
		/// </summary>
		public ReportType ReportFlag { get; set; }

		/// <summary>
		/// HMAC built by hand: the key is zero-padded to 64 bytes and XORed with 0x36 and 0x5C for
		/// the inner and outer pads. The result is hash(opad + hash(ipad + message)). The full hash
		/// is returned, and callers keep 12 bytes.
		/// </summary>
		byte[] Authenticate(byte[] authKey, byte[] buffer, int count, byte[] digestPosition)
		{
			// CopyTo needs the authentication key to fit in 64 bytes. Shorter keys are padded with
			// zeros.
			byte[] key = new byte[64];
			authKey.CopyTo(key, 0);
			byte[] k1 = new byte[64];
			byte[] ipad = k1;
			for (int i = 0; i < 64; i++)
			{
				ipad[i] = (byte)(key[i] ^ 0x36);
			}
			byte[] k2 = new byte[64];
			byte[] opad = k2;
			for (int i = 0; i < 64; i++)
			{
				opad[i] = (byte)(key[i] ^ 0x5C);
			}
			// The inner input is the 64-byte inner pad followed by the first count bytes of
			// buffer.
			byte[] result = new byte[64 + count];
			ipad.CopyTo(result, 0);
			System.Array.Copy(buffer, 0, result, ipad.Length, count);

			// When given the received digest, the first 12-byte run in the copied input that
			// equals it is zeroed. The HMAC is then recomputed over the message as the sender
			// hashed it. The caller's buffer is not modified.
			if (digestPosition != null)
			{
				// section 7.2.7.1 requires to performance wipe-then-set message security digest.
				for (int i = 0; i < result.Length - 12; i++)
				{
					int x;
					for (x = 0; x < 12; x++)
					{
						if (result[i + x] != digestPosition[x])
						{
							break;
						}
					}
					if (x == 12)
					{
						for (x = 0; x < 12; x++)
						{
							result[i + x] = 0;
						}
						break;
					}
				}
			}

			// Every protocol except Sha goes through CreateHashAlgorithm, which throws for
			// anything other than Md5.
			if (this.User.AuthenticationProtocol != AuthenticationProtocol.Sha)
			{
				HashAlgorithm hash = CreateHashAlgorithm(this.User.AuthenticationProtocol);
				var firstHashValue = hash.ComputeHash(result);
				result = new byte[(firstHashValue.Length + opad.Length)];
				opad.CopyTo(result, 0);
				firstHashValue.CopyTo(result, opad.Length);
				return hash.ComputeHash(result);
			}
			else
			{
				// Same inner/outer structure as the branch above, but each hash runs through a
				// calculator opened from the Registry.Sha1 digest factory. Data is written to its
				// stream, the stream is closed, and the value is read with Next.
				CryptoProvider.Initialize(true);
				var digestFactory = CryptoProvider.CreateFactory<IValueSource<Registry.RegistryKey>>(Registry.Sha1);
				var calculator = digestFactory.Open();
				System.IO.Stream stream = calculator.Source;
				stream.Write(result, 0, result.Length);
				stream.Close();
				byte[] firstHashValue = calculator.Next().ToArray();
				result = new byte[(firstHashValue.Length + opad.Length)];
				opad.CopyTo(result, 0);
				firstHashValue.CopyTo(result, opad.Length);
				calculator = digestFactory.Open();
				stream = calculator.Source;
				stream.Write(result, 0, result.Length);
				stream.Close();
				return calculator.Next().ToArray();
			}
		}

		/// <summary>
		/// Rejects salts that are not exactly 8 bytes before choosing a cipher from the user's
		/// privacy protocol. Only the byte count encryptedMessageDataLength is requested to be
		/// decrypted.
		/// </summary>
		internal byte[] DecryptData(byte[] encryptedMessageData, int encryptedMessageDataLength, byte[] param)
		{
			if (param == null || param.Length != 8)
			{
				throw new ArgumentException("Privacy parameters must be 8 bytes long.", "param");
			}
			switch (this.User.PrivacyProtocol)
			{
				case PrivacyProtocol.Des:
					return DecryptDes(encryptedMessageData, encryptedMessageDataLength, param);
				case PrivacyProtocol.TripleDes:
					return DecryptTripleDes(encryptedMessageData, encryptedMessageDataLength, param);
				case PrivacyProtocol.Aes128:
					return DecryptAes(encryptedMessageData, encryptedMessageDataLength, param, 128);
				case PrivacyProtocol.Aes192:
					return DecryptAes(encryptedMessageData, encryptedMessageDataLength, param, 192);
				case PrivacyProtocol.Aes256:
					return DecryptAes(encryptedMessageData, encryptedMessageDataLength, param, 256);
                case PrivacyProtocol.None:
                    throw new InvalidOperationException("Unable to Decrypt with PrivacyProtocol set to None.");
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// param may be null. Each cipher helper then creates the salt and hands it back through
		/// the ref argument, so the caller can send it.
		/// </summary>
		internal byte[] EncryptData(byte[] unencryptedScopedPdu, ref byte[] param)
		{
			switch (this.User.PrivacyProtocol)
			{
				case PrivacyProtocol.Des:
					return EncryptDes(unencryptedScopedPdu, ref param);
				case PrivacyProtocol.TripleDes:
					return EncryptTripleDes(unencryptedScopedPdu, ref param);
				case PrivacyProtocol.Aes128:
					return EncryptAes(unencryptedScopedPdu, ref param, 128);
				case PrivacyProtocol.Aes192:
					return EncryptAes(unencryptedScopedPdu, ref param, 192);
				case PrivacyProtocol.Aes256:
					return EncryptAes(unencryptedScopedPdu, ref param, 256);
                case PrivacyProtocol.None:
                    throw new InvalidOperationException("Unable to Encrypt with PrivacyProtocol set to None!");
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// The first 8 bytes of the privacy key are the DES key. The next 8 bytes, XORed with the
		/// received salt, form the CBC IV.
		/// </summary>
		internal byte[] DecryptDes(byte[] payloadData, int payloadSize, byte[] param) // as specified in RFC3414
		{
			DES des = new DESCryptoServiceProvider();
			byte[] key = this.User.GetPrivacyKey(this.EngineId);
			byte[] desKey = new byte[8];
			Array.Copy(key, 0, desKey, 0, 8);
			byte[] r1 = new byte[8];
			Array.Copy(key, 8, r1, 0, 8);
			for (int i = 0; i < 8; i++)
			{
				r1[i] = (byte)(r1[i] ^ param[i]);
			}
			des.Key = desKey;
			des.IV = r1;
			des.Mode = CipherMode.CBC;
			// Zero padding means any trailing zero bytes stay in the output. The caller's BER
			// parse reads only the lengths it declares.
			des.Padding = PaddingMode.Zeros;
			ICryptoTransform trans = des.CreateDecryptor();
			System.IO.MemoryStream output = new System.IO.MemoryStream();
			CryptoStream crypto = new CryptoStream(output, trans, CryptoStreamMode.Write);
			crypto.Write(payloadData, 0, payloadSize);
			crypto.FlushFinalBlock();
			crypto.Close();
			return output.ToArray();
		}

		/// <summary>
		/// Mirrors DecryptDes. A missing or wrongly sized salt is replaced by 8 random bytes, and
		/// the caller sees them through param.
		/// </summary>
		internal byte[] EncryptDes(byte[] payload, ref byte[] param)
		{
			DES des = new DESCryptoServiceProvider();
			byte[] key = this.User.GetPrivacyKey(this.EngineId);
			byte[] desKey = new byte[8];
			Array.Copy(key, 0, desKey, 0, 8);
			byte[] iv = new byte[8];
			Array.Copy(key, 8, iv, 0, 8);
			RNGCryptoServiceProvider rng;
			if (param == null || param.Length != 8)
			{
				param = new byte[8];
				rng = new RNGCryptoServiceProvider();
				rng.GetBytes(param);
			}
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ param[i]);
			}
			des.Key = desKey;
			des.IV = iv;
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.Zeros;
			ICryptoTransform trans = des.CreateEncryptor();
			System.IO.MemoryStream output = new System.IO.MemoryStream();
			CryptoStream crypto = new CryptoStream(output, trans, CryptoStreamMode.Write);
			crypto.Write(payload, 0, payload.Length);
			crypto.FlushFinalBlock();
			crypto.Close();

			byte[] result = output.ToArray();

			return result;
		}

        /// <summary>
        /// The key is the first bits/8 bytes of the privacy key, for example 16 bytes for 128. The
        /// IV is boots and time as 4 bytes each, then the 8-byte salt.
        /// </summary>
        internal byte[] DecryptAes(byte[] payloadData, int payloadSize, byte[] param, int bits) // as specified in RFC3826
		{
            CryptoProvider.Initialize(true);

            byte[] key = this.User.GetPrivacyKey(this.EngineId);
            byte[] ekey = new byte[bits / 8];
            Array.Copy(key, 0, ekey, 0, bits / 8);
            var bek = new AesCipher.KeyBytes(ekey);
            var aes = CryptoProvider.CreateService<IGenericCodecFactory>(bek);
            // BitConverter bytes are read in reverse order. On a little-endian machine this puts
            // the most significant byte first, so boots = 1 gives 00 00 00 01.
            byte[] salt = BitConverter.GetBytes(this.EngineBoots);
            byte[] time = BitConverter.GetBytes(this.EngineTime);
            byte[] iv = new byte[16]
            {
                salt[3],salt[2],salt[1],salt[0],
                time[3],time[2],time[1],time[0],
                param[0],param[1],param[2],param[3],param[4],param[5],param[6],param[7]
            };
            var o = new System.IO.MemoryStream(payloadData);
            var p = AesCipher.CipherFactory.WithIV(iv);
            var q = aes.CreateForward<AesCipher.CipherSpec>(p);
            var s = q.Open(o).Source;
            var r = new System.IO.MemoryStream();
            using (s)
            {
                s.CopyTo(r);
            }

            return r.ToArray();
		}

		/// <summary>
		/// Uses the same key and IV layout as DecryptAes, with a random salt when param is missing
		/// or not 8 bytes. The ciphertext is written into o and returned once the stream is
		/// disposed.
		/// </summary>
		internal byte[] EncryptAes(byte[] buffer, ref byte[] param, int bits) // as specified in RFC3826
		{
            CryptoProvider.Initialize(true);

            byte[] key = this.User.GetPrivacyKey(this.EngineId);
            byte[] ekey = new byte[bits / 8];
            Array.Copy(key, 0, ekey, 0, bits / 8);
            RNGCryptoServiceProvider rng;
            if (param == null || param.Length != 8)
            {
                param = new byte[8];
                rng = new RNGCryptoServiceProvider();
                rng.GetBytes(param);
            }
            var bek = new AesCipher.KeyBytes(ekey);
            var aes = CryptoProvider.CreateService<IGenericCodecFactory>(bek);
            byte[] salt = BitConverter.GetBytes(this.EngineBoots);
            byte[] time = BitConverter.GetBytes(this.EngineTime);
            byte[] iv = new byte[16]
            {
                salt[3],salt[2],salt[1],salt[0],
                time[3],time[2],time[1],time[0],
                param[0],param[1],param[2],param[3],param[4],param[5],param[6],param[7]
            };
            var o = new System.IO.MemoryStream();
            var p = AesCipher.CipherFactory.WithIV(iv);
            var q = aes.CreateBackward<AesCipher.CipherSpec>(p);
            var s = q.Open(o).Source;
            using (s)
            {
                s.Write(buffer, 0, buffer.Length); //Encrypting message
            }

            return o.ToArray();
        }

		/// <summary>
		/// Uses the first 24 bytes of the privacy key as the key and bytes 24 to 31, XORed with the
		/// salt, as the IV. The privacy key must therefore be at least 32 bytes long.
		/// </summary>
		internal byte[] DecryptTripleDes(byte[] payloadData, int payloadSize, byte[] param) // as specified in http://tools.ietf.org/html/draft-reeder-snmpv3-usm-3desede-00
		{
			TripleDES des = new TripleDESCryptoServiceProvider();
			byte[] key = this.User.GetPrivacyKey(this.EngineId);
			byte[] desKey = new byte[24];
			Array.Copy(key, 0, desKey, 0, desKey.Length);
			byte[] r1 = new byte[8];
			// The 8-byte pre-IV starts right after the 24 key bytes.
			Array.Copy(key, 24, r1, 0, 8);
			for (int i = 0; i < 8; i++)
			{
				r1[i] = (byte)(r1[i] ^ param[i]);
			}
			des.BlockSize = 64;
			des.Key = desKey;
			des.IV = r1;
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.Zeros;
			ICryptoTransform trans = des.CreateDecryptor();
			System.IO.MemoryStream output = new System.IO.MemoryStream();
			CryptoStream crypto = new CryptoStream(output, trans, CryptoStreamMode.Write);
			crypto.Write(payloadData, 0, payloadSize);
			crypto.FlushFinalBlock();
			crypto.Close();
			return output.ToArray();
		}

		internal byte[] EncryptTripleDes(byte[] payload, ref byte[] param)// as specified in http://tools.ietf.org/html/draft-reeder-snmpv3-usm-3desede-00 and Net-SNMP's eventual implementation thereof: http://www.net-snmp.org/docs/readmes/3DES_COMPATIBILITY
		{
			TripleDES des = new TripleDESCryptoServiceProvider();
			byte[] key = this.User.GetPrivacyKey(this.EngineId);
			byte[] desKey = new byte[24];
			Array.Copy(key, 0, desKey, 0, desKey.Length);
			byte[] iv = new byte[8];
			Array.Copy(key, 24, iv, 0, 8);
			RNGCryptoServiceProvider rng;
			// A new salt gets random bytes 0 to 3, and bytes 4 to 7 are overwritten with
			// engineBoots in BitConverter byte order.
			if (param == null || param.Length != 8)
			{
				param = new byte[8];
				rng = new RNGCryptoServiceProvider();
				rng.GetBytes(param);
				byte[] engineBoots = BitConverter.GetBytes(this.engineBoots);
				Array.Copy(engineBoots, 0, param, 4, 4);
			}
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ param[i]);
			}
			des.BlockSize = 64;
			des.Key = desKey;
			des.IV = iv;
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.Zeros;
			ICryptoTransform trans = des.CreateEncryptor();
			System.IO.MemoryStream output = new System.IO.MemoryStream();
			CryptoStream crypto = new CryptoStream(output, trans, CryptoStreamMode.Write);
			crypto.Write(payload, 0, payload.Length);
			crypto.FlushFinalBlock();
			crypto.Close();
			byte[] result = output.ToArray();
			return result;
		}

		/// <summary>
		/// Kept only as a view of ReportFlag, so it changes whenever ReportFlag does.
		/// </summary>
		[Obsolete("Check ReportType == ReportType.AuthenticationFailed instead. This property will be removed in future releases.")]
		public bool AuthenticationFailed
		{
			get
			{
				return this.ReportFlag == ReportType.AuthenticationFailed;
			}
		}

		/// <summary>
		/// Returns false for no user, for the None protocol, or for a digest that is not 12 bytes.
		/// Otherwise it recomputes the HMAC over buffer with the received digest zeroed and
		/// compares the first 12 bytes.
		/// </summary>
		internal bool VerifyAuthentication(byte[] buffer, int count, byte[] digest)
		{
			User current = this.User;
			if(current == null) { return false; }

			switch (this.User.AuthenticationProtocol)
			{
				case AuthenticationProtocol.None:
					return false;
				default:
					if (digest == null || digest.Length != 12)
					{
						return false;
					}
					byte[] result = Authenticate(this.User.GetAuthenticationKey(this.EngineId), buffer, count, digest);
					// The XORed differences are ORed across all 12 bytes without stopping at the
					// first mismatch, so any difference leaves diff non-zero.
					int diff = 0;
					for (int i = 0; i < 12; i++)
					{
						diff |= result[i] ^ digest[i];
					}
					if (diff != 0)
					{
						return false;
					}
					break;
			}
			return true;
		}

		/// <summary>
		/// EngineId is cloned and User is shallow-copied. ContextId, ContextName and Pdu are shared
		/// with the original, and ReportFlag and DecodingException are not copied.
		/// </summary>
		internal Security Copy()
		{
			Security newSecurity = new Security();
			newSecurity.ContextId = this.ContextId;
			newSecurity.ContextName = this.ContextName;
			newSecurity.EngineId = this.EngineId.Clone() as byte[];
			newSecurity.EngineTime = this.EngineTime;
			newSecurity.EngineBoots = this.EngineBoots;
			newSecurity.Id = this.Id;
			newSecurity.Level = this.Level;
			newSecurity.Pdu = this.Pdu;
			newSecurity.User = this.User.ShallowCopy();
			return newSecurity;
		}
	}
}
