/*
 * Wraps a license key string and rejects a null or empty key with a LicenseFormatException; the
 * parameterless constructor leaves the key null, and GetKeyValue and ToString then both return
 * null.
 */
using Briderix;
using Briderix.Snmp;

internal class RuntimeLicense
{
    protected string KeyValue;

    internal RuntimeLicense()
    {
    }

    internal RuntimeLicense(string charstringKey)
    {
        if (string.IsNullOrEmpty(charstringKey))
            throw new LicenseFormatException("The license key can not be null or empty.");
        KeyValue = charstringKey;
    }

    internal string GetKeyValue()
    {
        return KeyValue;
    }

    public override string ToString()
    {
        return KeyValue;
    }
}
