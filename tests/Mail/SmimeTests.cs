/*
 * Tests S/MIME signing and encryption of MailMessage with a throwaway certificate. The fixture
 * runs openssl in a temp folder to make a self-signed RSA key and certificate, packs them into a
 * password-protected PKCS#12 file and loads it; xUnit shares one fixture across the test class.
 * Each test builds the same message, secures it, round-trips it through Save and the
 * stream-reading constructor, then decodes it and checks the content, signer or subject. The
 * detached case also writes the signed message into the fixture's folder so the openssl command
 * line can verify it there.
 */
using System;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Briderix.Mail;
using Xunit;

namespace Briderix.Tests.Mail
{
	/// <summary>
	/// A self-signed certificate and key for alice@example.com, made by openssl in a temp folder.
	/// </summary>
	public class SmimeCertificate : IDisposable
	{
		internal readonly Briderix.Tests.Sockets.Host folder = new Briderix.Tests.Sockets.Host();
		public readonly X509Certificate2 Certificate;

		public SmimeCertificate()
		{
			// -nodes leaves key.pem unencrypted, so the following pkcs12 export can read it
			// without a passphrase.
			folder.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Alice/emailAddress=alice@example.com -keyout key.pem -out cert.pem");
			// Mono reads PKCS#12 only with these older algorithms.
			folder.Run("openssl", "pkcs12 -export -inkey key.pem -in cert.pem -out alice.p12 -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
			Certificate = new X509Certificate2(Path.Combine(folder.Dir, "alice.p12"), "test", X509KeyStorageFlags.Exportable);
		}

		public void Dispose()
		{
			folder.Dispose();
		}
	}

	public class SmimeTests : IClassFixture<SmimeCertificate>
	{
		readonly X509Certificate2 certificate;
		readonly SmimeCertificate fixture;

		public SmimeTests(SmimeCertificate fixture)
		{
			this.fixture = fixture;
			certificate = fixture.Certificate;
		}

		static MailMessage Message()
		{
			return new MailMessage { From = "alice@example.com", To = "alice@example.com", Subject = "Secret", Text = "Signed and sealed\r\n" };
		}

		static MailMessage Sent(MailMessage message)
		{
			var stream = new MemoryStream();
			message.Save(stream);
			// The saved bytes are parsed again from a fresh stream, so the checks see what a
			// receiver would read rather than the sender's in-memory object.
			return new MailMessage(new MemoryStream(stream.ToArray()));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void SignedMessageDecodesToItsContentAndSigner(bool detached)
		{
			MailMessage message = Message();
			message.SecureSign(certificate, X509IncludeOption.EndCertOnly, DigestAlgorithm.Sha256, detached, false);

			MailMessage received = Sent(message);
			// Detached signing must come back as SignedDetached and opaque signing as Signed.
			Assert.Equal(detached ? SecureEncoding.SignedDetached : SecureEncoding.Signed, received.SecureEncoding);
			SignerInfoCollection signers = received.SecureDecode(null, false);
			signers[0].CheckSignature(true);
			Assert.Equal(certificate.Thumbprint, signers[0].Certificate.Thumbprint);
			// Once decoded, the message no longer counts as secure and Text holds the unwrapped
			// body.
			Assert.False(received.IsSecure);
			Assert.Equal("Signed and sealed", received.Text.TrimEnd());
			if (detached)
			{
				string signed = Path.Combine(fixture.folder.Dir, "signed.eml");
				message.Save(signed);
				// The micalg parameter names the digest the signature was made with.
				Assert.Contains("micalg=sha-256", File.ReadAllText(signed));
				// -noverify skips building a chain for the self-signed certificate, so openssl
				// checks only the signature against the signed content.
				fixture.folder.Run("openssl", "smime -verify -noverify -in signed.eml -out verified.txt");
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void EncryptedMessageDecryptsWithTheRecipientsKey(bool includeHeaders)
		{
			MailMessage message = Message();
			message.SecureEncrypt(new X509Certificate2Collection(certificate), EncryptingAlgorithm.TripleDes, includeHeaders);

			MailMessage received = Sent(message);
			Assert.Equal(SecureEncoding.Encrypted, received.SecureEncoding);
			// The serialized encrypted message must not show any of the body text.
			Assert.DoesNotContain("sealed", received.ToString(true, true, null));
			received.SecureDecode(new X509Certificate2Collection(certificate), false);
			Assert.Equal("Signed and sealed", received.Text.TrimEnd());
			// The subject has to survive decoding in both cases, whether or not the headers were
			// placed inside the encrypted part.
			Assert.Equal("Secret", received.Subject);
		}
	}
}
