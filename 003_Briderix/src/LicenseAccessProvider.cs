/*
 * Static entry points that report license state without throwing. They return a fixed contract
 * version of 3, the developer license file path or null if loading or validation fails, and the
 * machine hash if a product key validates or 0 if it does not.
 */
using Briderix.Common;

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
                return (new DeveloperLicense(System.Reflection.Assembly.GetExecutingAssembly())).GetLicenseFilePath();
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
                new ProductLicense(productLicense);
                return LicenseManager.GetMachineHash();
            }
            catch
            {
                return 0;
            }
        }
    }
}
