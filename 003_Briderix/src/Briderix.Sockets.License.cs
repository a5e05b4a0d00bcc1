using System;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Encapsulates license helper functions for components and controls.
/// </summary>
internal class LicenseHelper
{
	#region Properties

	/// <summary>
	/// Returns the license version.
	/// </summary>
	/// <returns></returns>
	internal static int GetLicenseVersion()
	{
		return 3;
	}

	/// <summary>
	/// Returns the path of the developer license file, or null if it could not be loaded.
	/// </summary>
	/// <returns></returns>
	internal static string GetDeveloperLicensePath()
	{
		try
		{
			// Any failure, including a throwing constructor, gives null instead of an exception.
			return (new DeveloperLicense(Assembly.GetExecutingAssembly()).GetLicenseFilePath());
		}
		catch
		{
			return (null);
		}
	}

	#endregion Properties
	#region Implementation
	/// <summary>
	/// Validates the product license key and returns the machine value, or 0 if the key is invalid.
	/// </summary>
	/// <param name="productLicense"></param>
	/// <returns></returns>
	internal static uint ValidateProductKey(string productLicense)
	{
		try
		{
			// The object is discarded; only whether the constructor throws decides the result.
			new LicenseKey(productLicense);

			return (LicenseValidator.GetMachineHash());
		}
		catch
		{
			return (0);
		}
	}
	#endregion Implementation
}

/// <summary>
/// Encapsulates functions to generate and read trial license keys.
/// </summary>
internal class TrialLicense
{

	#region Customer Information Accessors

	/// <summary>
	/// Creates a new trial license key for the passed in time.
	/// </summary>
	/// <param name="time"></param>
	/// <returns></returns>
	internal static string CreateTrialKey(DateTime time)
	{
		// Key format is "TRIAL-", the encrypted tick count, "-", then the time as text. Base64
		// never contains '-', so splitting on '-' always leaves the encrypted part intact as
		// portion 1.
		return "TRIAL-" + Encrypt(time.Ticks.ToString()) + "-" + time.ToString();
	}

	/// <summary>
	/// Gets the time stored in the trial license key.
	/// </summary>
	/// <returns></returns>
	internal static DateTime GetTrialExpiry(string licenseKey)
	{
		string key = licenseKey;

		string [] portions;

		portions = key.Split('-');

		// Only portion 1 is decoded, so the readable time after it has no effect on the result. A
		// key with no '-' throws IndexOutOfRangeException.
		DateTime expirationDate =  new DateTime(Convert.ToInt64(Decrypt(portions[1])));

		return expirationDate;
	}

	/// <summary>
	/// Encryptor and decryptor use the same key and IV, so Decrypt reverses Encrypt.
	/// </summary>
	private static ICryptoTransform CreateOne(bool encrypt)
	{
		using (TripleDESCryptoServiceProvider tdsp = new TripleDESCryptoServiceProvider())
		{
			byte[] key = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY2");
			byte[] iv = Encoding.ASCII.GetBytes("v<G(t%9p");

			if (encrypt)
			{
				return tdsp.CreateEncryptor(key, iv);
			}
			else
			{
				return tdsp.CreateDecryptor(key, iv);
			}
		}
	}

	private static string Decrypt(string val)
	{
		// Convert the text string to a block and feed it to the decryptor.

		using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(val)))
		{
			CryptoStream cryptoStream = new CryptoStream(stream, CreateOne(false), CryptoStreamMode.Read);

			// The plaintext is never longer than its Base64 text, so val.Length bytes is enough
			// room.
			byte [] plainMessage = new byte[val.Length];

			int messageLength = cryptoStream.Read(plainMessage, 0, plainMessage.Length);

			return Encoding.ASCII.GetString(plainMessage, 0, messageLength);
		}
	}
	private static string Encrypt(string val)
	{
		// Convert the text string to a block and feed it to the encryptor.

		using (MemoryStream stream = new MemoryStream())
		{
			CryptoStream cryptoStream = new CryptoStream(stream, CreateOne(true), CryptoStreamMode.Write);

			byte [] message = Encoding.ASCII.GetBytes(val);

			cryptoStream.Write(message, 0, message.Length);

			// Writes the padded final block; without it the stream would hold incomplete
			// ciphertext.
			cryptoStream.FlushFinalBlock();

			return (Convert.ToBase64String(stream.ToArray()));
		}
	}
	#endregion Customer Information Accessors
}
