/*
 * Wraps the licensing library: returns a fixed contract version, the running assembly's developer
 * license text, or an activation code, turning any exception into null or zero.
 */
using Licensing;
using System.Reflection;
namespace Briderix.Common
{
	internal class LicenseAccessProvider
	{
		internal static int GetContractVersion()
		{
			return 3;
		}
		internal static string GetDeveloperLicense()
		{
			try
			{
				return new DeveloperLicense(Assembly.GetExecutingAssembly()).GetLicenseText();
			}
			catch
			{
				return null;
			}
		}
		internal static uint GenerateActivationCode(string productLicense)
		{
			try
			{
				// The constructed license object is discarded; if construction throws, no
				// activation code is read and zero is returned.
				new ProductLicense(productLicense);
				return LicenseManager.GetActivationCode();
			}
			catch
			{
				return 0u;
			}
		}
	}
}
