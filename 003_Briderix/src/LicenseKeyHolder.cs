/*
 * Wraps a license key string that must be non-empty when supplied, throwing LicenseFormatException
 * otherwise; GetKey and ToString both return the stored string unchanged.
 */
using Briderix.Sockets;

internal class LicenseKeyHolder
{
    protected string licenseKey;

    internal LicenseKeyHolder()
    {
    }

    internal LicenseKeyHolder(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            licenseKey = key;
            return;
        }

        throw new LicenseFormatException("The license key can not be null or empty.");
    }

    internal string GetKey()
    {
        return licenseKey;
    }

    public override string ToString()
    {
        return licenseKey;
    }
}
