// Stand-in for the few members of Org.BouncyCastle.Fips (the FIPS build of Bouncy Castle, which no
// package registry serves) that Briderix.Snmp's Security.cs calls: a SHA-1 digest calculator and
// AES in CFB-128 mode (RFC 3826). The work is done by System.Security.Cryptography.
using System;
using System.IO;
using System.Security.Cryptography;

internal static class CryptoProvider
{
	/// <summary>
	/// Nothing to set up: System.Security.Cryptography needs no initialisation.
	/// </summary>
	internal static void Initialize(bool approvedOnlyMode)
	{
	}

	/// <summary>
	/// A factory of digest calculators for the given algorithm (only Registry.Sha1 is called).
	/// </summary>
	internal static T CreateFactory<T>(Registry.RegistryKey algorithm) where T : class
	{
		return new DigestFactory() as T;
	}

	/// <summary>
	/// A cipher service over the given AES key.
	/// </summary>
	internal static T CreateService<T>(AesCipher.KeyBytes key) where T : class
	{
		return new AesCodecFactory(key.Value) as T;
	}

	class DigestFactory : IValueSource<Registry.RegistryKey>
	{
		public IStreamProducer<IByteSegment> Open()
		{
			return new DigestCalculator();
		}
	}

	/// <summary>
	/// Data is written to Source; Next returns the SHA-1 digest of all of it.
	/// </summary>
	class DigestCalculator : IStreamProducer<IByteSegment>, IByteSegment
	{
		readonly MemoryStream data = new MemoryStream();
		byte[] digest;

		public Stream Source { get { return data; } }

		public IByteSegment Next()
		{
			using (SHA1 sha1 = SHA1.Create())
				digest = sha1.ComputeHash(data.ToArray());
			return this;
		}

		public byte[] ToArray()
		{
			return digest;
		}
	}

	class AesCodecFactory : IGenericCodecFactory
	{
		readonly byte[] key;

		internal AesCodecFactory(byte[] key)
		{
			this.key = key;
		}

		/// <summary>
		/// Decrypts: reading Source yields the plaintext of the stream given to Open.
		/// </summary>
		public IStreamCodec<T> CreateForward<T>(T spec) where T : AesCipher.CipherSpec
		{
			return new CfbCodec<T>(key, spec.IV, false);
		}

		/// <summary>
		/// Encrypts: what is written to Source lands, encrypted, in the stream given to Open when Source is closed.
		/// </summary>
		public IStreamCodec<T> CreateBackward<T>(T spec) where T : AesCipher.CipherSpec
		{
			return new CfbCodec<T>(key, spec.IV, true);
		}
	}

	class CfbCodec<T> : IStreamCodec<T>, IStreamSegment
	{
		readonly Cfb cipher;
		Stream source;

		internal CfbCodec(byte[] key, byte[] iv, bool encrypt)
		{
			cipher = new Cfb(key, iv, encrypt);
		}

		public IStreamSegment Open(Stream stream)
		{
			if (cipher.Encrypt)
				source = new SealingStream(cipher, stream);
			else
			{
				MemoryStream input = new MemoryStream();
				stream.CopyTo(input);
				source = new MemoryStream(cipher.Transform(input.ToArray()));
			}
			return this;
		}

		public Stream Source { get { return source; } }
	}

	/// <summary>
	/// AES in CFB-128 mode over whole messages of any length.
	/// </summary>
	class Cfb
	{
		readonly byte[] key, iv;
		internal readonly bool Encrypt;

		internal Cfb(byte[] key, byte[] iv, bool encrypt)
		{
			this.key = key;
			this.iv = iv;
			Encrypt = encrypt;
		}

		/// <summary>
		/// Each block of output is the input XOR the AES encryption of the previous ciphertext block (the IV first).
		/// </summary>
		internal byte[] Transform(byte[] input)
		{
			byte[] output = new byte[input.Length];
			byte[] feedback = (byte[])iv.Clone();
			byte[] keyStream = new byte[16];
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				aes.Key = key;
				using (ICryptoTransform block = aes.CreateEncryptor())
				{
					for (int offset = 0; offset < input.Length; offset += 16)
					{
						block.TransformBlock(feedback, 0, 16, keyStream, 0);
						int count = Math.Min(16, input.Length - offset);
						for (int i = 0; i < count; i++)
							output[offset + i] = (byte)(input[offset + i] ^ keyStream[i]);
						Array.Copy(Encrypt ? output : input, offset, feedback, 0, count);
					}
				}
			}
			return output;
		}
	}

	/// <summary>
	/// Collects the plaintext and writes its encryption to the target when closed.
	/// </summary>
	class SealingStream : MemoryStream
	{
		readonly Cfb cipher;
		readonly Stream target;

		internal SealingStream(Cfb cipher, Stream target)
		{
			this.cipher = cipher;
			this.target = target;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				byte[] sealedData = cipher.Transform(ToArray());
				target.Write(sealedData, 0, sealedData.Length);
			}
			base.Dispose(disposing);
		}
	}
}

/// <summary>
/// The algorithm keys CreateFactory takes (only Sha1 is called).
/// </summary>
internal static class Registry
{
	internal sealed class RegistryKey
	{
	}

	internal static readonly RegistryKey Sha1 = new RegistryKey();
}

/// <summary>
/// AES key and parameters.
/// </summary>
internal static class AesCipher
{
	internal sealed class KeyBytes
	{
		internal readonly byte[] Value;

		internal KeyBytes(byte[] value)
		{
			Value = value;
		}
	}

	internal class CipherSpec
	{
		internal readonly byte[] IV;

		internal CipherSpec(byte[] iv)
		{
			IV = iv;
		}

		internal CipherSpec WithIV(byte[] iv)
		{
			return new CipherSpec(iv);
		}
	}

	/// <summary>
	/// The AES algorithm spec to which an IV is added.
	/// </summary>
	internal static readonly CipherSpec CipherFactory = new CipherSpec(null);
}

internal interface IValueSource<out T>
{
	IStreamProducer<IByteSegment> Open();
}

internal interface IStreamProducer<out T>
{
	Stream Source { get; }

	T Next();
}

internal interface IByteSegment
{
	byte[] ToArray();
}

internal interface IGenericCodecFactory
{
	IStreamCodec<T> CreateForward<T>(T value) where T : AesCipher.CipherSpec;

	IStreamCodec<T> CreateBackward<T>(T value) where T : AesCipher.CipherSpec;
}

internal interface IStreamCodec<out T>
{
	IStreamSegment Open(Stream stream);
}

internal interface IStreamSegment
{
	Stream Source { get; }
}
