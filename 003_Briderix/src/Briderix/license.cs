/*
 * Defines the license exception chain: BriderixLicenseException is the public base,
 * LicenseInvalidException prefixes each message with the developer license path, and
 * LicenseFormatException adds fixed text, giving "path: The license is not in a proper format:
 * detail".
 */
#region Using Directives

using System;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Reflection.Emit;
using System.Security;

using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Net.NetworkInformation;

#endregion

namespace Briderix
{
	[Serializable()]
	public class BriderixLicenseException : Exception
	{
		internal BriderixLicenseException(String message)
			: base(message)
		{
		}
		internal BriderixLicenseException(String message, Exception inner)
			: base(message, inner)
		{
		}
	}
}

namespace Briderix
{
	[Serializable()]
	internal abstract class LicenseInvalidException : BriderixLicenseException
	{
		/// <summary>
		/// The path is looked up when the exception is built, so constructing one calls
		/// FindDeveloperLicensePath.
		/// </summary>
		internal LicenseInvalidException(String message)
			: base(DeveloperLicense.FindDeveloperLicensePath() + ": " + message)
		{
		}
	}
}

namespace Briderix
{
	[Serializable()]
	internal class LicenseFormatException : LicenseInvalidException
	{
		internal LicenseFormatException(String message)
			: base("The license is not in a proper format: " + message)
		{
		}
	}
}
