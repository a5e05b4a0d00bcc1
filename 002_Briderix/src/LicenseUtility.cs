/*
 * Wraps license lookups so that failures become null or zero: the developer license path, and a
 * product key check that returns the machine hash only if the key validates.
 */
using System;
using System.Reflection;

internal class LicenseUtility {
    internal static int GetLicenseVersion() {
        return 3;
    }
    internal static string GetDeveloperLicensePath() {
        try {
            return new DeveloperLicense(Assembly.GetExecutingAssembly()).GetFullPath();
        }
        catch {
            return null;
        }
    }
    internal static UInt32 ValidateProductLicense(string dkey) {
        try {
            new ProductLicense(dkey);
            return TrialLicense.GetMachineHash();
        }
        catch {
            return 0;
        }
    }
}
