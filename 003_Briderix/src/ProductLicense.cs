/*
 * Parses and validates a dash-separated product key with at least four parts: product name,
 * version text, edition and checksum. Parsing fills the protected fields first. Then the name must
 * start with the build configuration name, the version must match the product assembly's version
 * where that check applies, and the checksum must equal a hash of the first three parts.
 * ComputeHexHash is a repeated CRC-32 digest that DeveloperLicense also uses for its machine-bound
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;
using Briderix.Common;
using Briderix;

internal class ProductLicense : LicenseKeyBase
{
    private static int ChecksumSize = 3;
    private static ulong DigestRotations = 10;

    protected string ProductName;
    protected string VersionText;
    protected int MajorVersion;
    protected int MinorVersion;
    protected string Edition;
    protected string Checksum;

    /// <summary>
    /// Throws LicenseFormatException or LicenseVerificationException when the key is malformed or
    /// does not match.
    /// </summary>
    internal ProductLicense(string productLicenseText)
        : base(productLicenseText)
    {
        ValidateProductLicense(productLicenseText);
    }

    protected ProductLicense()
    {
    }

    internal string GetProductName()
    {
        return ProductName;
    }

    internal bool ProductNameEndsWithP()
    {
        return ProductName.EndsWith("P");
    }

    internal string GetVersionText()
    {
        return VersionText;
    }

    internal int GetMajorVersion()
    {
        return MajorVersion;
    }

    internal int GetMinorVersion()
    {
        return MinorVersion;
    }

    internal string GetEdition()
    {
        return Edition;
    }

    internal string GetChecksum()
    {
        return Checksum;
    }

    protected virtual string[] ValidateProductLicense(string text)
    {
        string[] lsecs = SplitKeyParts(text);
        string editionName = LicenseManager.GetBuildConfiguration();
        if (ProductName.StartsWith(editionName, StringComparison.OrdinalIgnoreCase))
        {
            Version currentVersion = LicenseManager.ProductAssembly.GetName().Version;
            // The match is skipped when the assembly's major version is 1 or its minor version is
            // 0, for example 1.5 or 2.0. An assembly at 2.3 needs a key whose version is 2.3.
            if (currentVersion.Major != 1 && currentVersion.Minor != 0)
            {
                if (currentVersion.Major != MajorVersion || currentVersion.Minor != MinorVersion)
                {
                    throw new LicenseVerificationException("The product license is for another version of the product.");
                }
            }
            if (Checksum != ComputeChecksum())
            {
                throw new LicenseVerificationException("The product license is invalid.");
            }
        }
        else
        {
            throw new LicenseVerificationException("The product license is for another product.(" + ProductName + " vs. " + editionName + ")");
        }
        return lsecs;
    }

    protected virtual string BuildLicenseKey()
    {
        return GenerateKeyPrefix() + "-" + Checksum;
    }

    /// <summary>
    /// Fewer than four parts throws LicenseFormatException that lists each part. Extra parts are
    /// returned for subclasses. For PROD-2.3-STD-abc123 this sets ProductName to PROD, major 2,
    /// minor 3, edition STD and checksum abc123.
    /// </summary>
    protected string[] SplitKeyParts(string text)
    {
        string[] secs = text.Split('-');
        if (secs.Length < 4)
        {
            StringBuilder lstr = new StringBuilder();
            for (int index = 0; index < secs.Length; index++)
            {
                lstr.Append("Part [").Append(index).Append("] :");
                lstr.AppendLine(secs[index]);
            }
            string tstr = lstr.ToString();
            lstr = null;
            throw new LicenseFormatException(string.Format("The product license key is not long enough.\r\n Product License: {0}\r\n{1}", text, tstr));
        }
        ProductName = secs[0];
        VersionText = secs[1];
        MajorVersion = DecodeVersion(VersionText, 0);
        MinorVersion = DecodeVersion(VersionText, 1);
        Edition = secs[2];
        Checksum = secs[3];
        return secs;
    }

    private string GenerateKeyPrefix()
    {
        return ProductName + "-" + VersionText + "-" + Edition;
    }

    /// <summary>
    /// Any parse failure, such as a missing component or non-numeric text, gives 0. For version
    /// text "2" the minor version becomes 0.
    /// </summary>
    private int DecodeVersion(string vtext, int vindex)
    {
        int value;
        try
        {
            string[] segs = vtext.Split('.');
            value = int.Parse(segs[vindex]);
        }
        catch
        {
            value = 0;
        }
        return value;
    }

    protected string ComputeChecksum()
    {
        string prefix = GenerateKeyPrefix();
        byte[] prefixText = Encoding.ASCII.GetBytes(prefix);
        return ComputeHexHash(prefixText);
    }

    /// <summary>
    /// Runs the CRC pass DigestRotations (10) times. Each pass starts from the same seed and writes
    /// its per-byte state into scopy, which is then copied back over the input, so the caller's
    /// array is overwritten. The first ChecksumSize (3) bytes become six lowercase hex digits, low
    /// nibble first: byte 0x4B gives "b4".
    /// </summary>
    protected string ComputeHexHash(byte[] digest)
    {
        uint[] crcTable;

        crcTable = new uint[256];
        Crc32Build(crcTable);
        byte[] scopy = new byte[digest.Length];
        uint checksum = 0xAF23537E;
        for (ulong i = 0; i < DigestRotations; i++)
        {
            Crc32Calc(checksum, digest, scopy, crcTable);
            scopy.CopyTo(digest, 0);
        }
        string result = "";
        for (int i = 0; i < ChecksumSize; i++)
        {
            result += ToHex((byte)(scopy[i] % 16));
            result += ToHex((byte)(scopy[i] / 16));
        }
        return result;
    }

    /// <summary>
    /// Builds the usual reflected CRC-32 lookup table for polynomial 0xEDB88320.
    /// </summary>
    private void Crc32Build(uint[] crcTable)
    {
        uint crc;
        for (uint i = 0; i < 256; i++)
        {
            crc = i;
            for (uint j = 8; j > 0; j--)
            {
                if ((crc & 1) == 1)
                {
                    crc = (crc >> 1) ^ 0xEDB88320;
                }
                else
                {
                    crc >>= 1;
                }
            }
            crcTable[i] = crc;
        }
    }

    /// <summary>
    /// After each byte, the low 8 bits of the running CRC are stored into digest in reverse order.
    /// The state after the first byte goes to the last position.
    /// </summary>
    private uint Crc32Calc(uint crc, byte[] bytes, byte[] digest, uint[] crcTable)
    {
        crc = crc ^ 0xFFFFFFFF;
        for (uint i = 0; i < bytes.Length; i++)
        {
            crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            digest[bytes.Length - (int)i - 1] = (byte)(crc % 256);
        }
        return crc ^ 0xFFFFFFFF;
    }


    /// <summary>
    /// Maps 0–9 to '0'–'9' and 10–15 to 'a'–'f'; for example 10 + 87 = 97, which is 'a'.
    /// </summary>
    private char ToHex(byte value)
    {
        if (value < 10)
        {
            return (char)(value + 48);
        }
        return (char)(value + 87);
    }
}
