using System.Reflection;

namespace Briderix.Common
{
    // DO NOT ALTER NOR DELETE THIS CLASS
    internal class LicenseAccessProvider
    {
        // DO NOT ALTER NOR DELETE THIS METHOD
        // This method will retrieve the current client's contract version.
        internal static int GetContractVersion()
        {
            return 3;
        }

        // DO NOT ALTER NOR DELETE THIS METHOD
        // This method will retrieve the current client's license.
        internal static string GetDeveloperLicense()
        {
            try
            {
                // Any failure reading the licence, such as an unreadable or absent licence, is
                // swallowed so callers always get null instead of an exception.
                return new Licensing.AssemblyLicenseReader(System.Reflection.Assembly.GetExecutingAssembly()).ReadLicense();
            }
            catch { }
            return null;            
        }

        // DO NOT ALTER NOR DELETE THIS METHOD
        // This method set the temporary licence key and then return the  temporary activation code.
        internal static uint GenerateActivationCode(string productLicense)
        {
            try
            {
                // Constructing the licence is kept for its side effect of setting the temporary
                // key before the code is read.
                new Licensing.ProductLicense(productLicense);
                return LicenseManager.GetActivationCode();
            }
            catch { }
            // Zero is returned whenever the licence is rejected or the code cannot be produced.
            return 0;
        }
    }
}
