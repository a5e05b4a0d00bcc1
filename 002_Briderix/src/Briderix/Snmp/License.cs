/*
 * Defines an exception for a missing license file and an empty EmbeddedLicense class with only a
 * parameterless constructor.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Briderix.Snmp
{
	[Serializable]
	class LicenseNotFoundException : BriderixLicenseException
	{
		/// <summary>
		/// The given path is appended to the fixed message as-is.
		/// </summary>
		internal LicenseNotFoundException(string path) : base("The license file could not be found: " + path)
		{
		}
	}

	class EmbeddedLicense
	{
       public EmbeddedLicense()
	   {
	   }
	}
}
