/*
 * Splits a dash-separated license key into product name, version, edition and hash, then checks
 * the key against the running build. The product name must begin with the build configuration
 * string, the version parts must match in the cases checked below, and the hash must equal a
 * checksum recomputed from the other fields. The constructor calls the virtual ValidateLicense, so
 * a subclass override runs too. A key with fewer than four parts throws LicenseFormatException,
 * and any mismatch throws LicenseVerificationException.
 */
using System;
using System.Text;
using System.Reflection;
using Briderix;
using Briderix.Snmp;

/// <summary>
/// This is an internal license class that verifies the basic license formatting and the license checksum.
/// </summary>
internal class ProductLicense : RuntimeLicense
{
    /// <summary>
    /// ParseLicenseKey fills these fields from key parts 0 to 3; until a key is parsed they stay
    /// null or zero.
    /// </summary>
    protected string ProductName;
    protected string ProductVersion;
    protected int MajorVersion;
    protected int MinorVersion;
    protected string Edition;
    protected string Hash;

    internal ProductLicense(string licenseKey) : base(licenseKey)
    {
        ValidateLicense(licenseKey);
    }
    protected ProductLicense () { }
    internal string GetProductName()
    {
        return ProductName;
    }
    internal bool IsPremium()
    {
        return ProductName.EndsWith("P");
    }
    internal string GetProductVersion()
    {
        return ProductVersion;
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
    internal string GetHash()
    {
        return Hash;
    }
    protected virtual string[] ValidateLicense(string licenseKey)
    {
        // Parsing must come first because every check below reads the fields it sets, and
        // subclasses read extra parts from the returned array.
        var a = ParseLicenseKey(licenseKey);
        string b = TrialLicense.GetBuildConfiguration();

        if (!ProductName.StartsWith(b, StringComparison.OrdinalIgnoreCase))
            throw new LicenseVerificationException("The product license is for another product.(" + ProductName + " vs. " + b + ")");

        //Check the version of the executing assembly and the license key.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName()
            .Version;
        // Versions are compared only when the assembly major is not 1 and its minor is not 0; an
        // assembly at 1.x or x.0 accepts any license version.
        if (version.Major != 1 && version.Minor != 0)
        {
            //Check the major and minor version number.
            if (version.Major != MajorVersion)
                throw new LicenseVerificationException("The product license is for another version of the product.");
            if (version.Minor != MinorVersion)
                throw new LicenseVerificationException("The product license is for another version of the product.");
        }

        //Check that the checksum is valid.
        string hk = ComputeChecksum();
        // Editing the name, version or edition changes the recomputed checksum, so the stored hash
        // no longer matches.
        if (Hash == hk)
            return a;
        throw new LicenseVerificationException("The product license is invalid.");
    }
    protected virtual string ComposeLicenseKey()
    {
        return GetTempDigitalSignatureString() + "-" + Hash;
    }
    protected string[] ParseLicenseKey(string licenseKey)
    {
        // Only the count is checked, and parts past index 3 stay in the returned array; a dash
        // inside a field shifts every later field.
        var parts = licenseKey.Split(new[] { '-' });
        if (parts.Length < 4)
        {
            var a = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
                     {
                    a.Append("Part [").Append(i).AppendLine("] :" + parts[i]);
                }
                var err = a.ToString();
                a = null;

                throw new LicenseFormatException(string.Format("The product license key is not long enough.\r\n Product License: {0}\r\n{1}",
                                                                licenseKey,err));
            }
            
                ProductName = parts[0];
                ProductVersion = parts[1];
                // The version part is split on dots, so 2.5 gives major 2 and minor 5, and 3 gives
                // major 3 and minor 0.
                MajorVersion = GetVersionInfoPart(ProductVersion, 0);
                MinorVersion = GetVersionInfoPart(ProductVersion, 1);
                Edition = parts[2];
                Hash = parts[3];

            return parts;
        }
        private string GetTempDigitalSignatureString()
        {
            return ProductName + "-" +
                   ProductVersion + "-" +
                   Edition;
        }
        private int GetVersionInfoPart(string s, int part)
        {
            try
            {
                var parts = s.Split(new[] { '.' });
                return int.Parse(parts[part]);
            }
            catch
            {
                return 0;
            }
        }
        protected string ComputeChecksum()
        {
            //Convert the license key string into bytes for CRC32 generation.
            byte[] bytes = Encoding.ASCII.GetBytes(GetTempDigitalSignatureString());
            // Only the ASCII bytes of name-version-edition feed the checksum; the stored hash is
            // left out.
            return ComputeCrc32Hex(bytes);
        }
        protected string ComputeCrc32Hex(byte[] bytes)
        {
            //Setup the internal fields needed for the CRC32 generation.
            var bai = new byte[bytes.Length];
            // crc32Code is the caller's array, so each round overwrites the input bytes with the
            // previous round's output.
            var crc32Code = bytes;
            ulong[] crcTable = new ulong[256];

            //Generate the CRC32 code.
            ulong ecode = 0xAF23537EUL;
            //Setup the CRC32 code table
            GenerateCrc32CodeTable(crcTable);
            ulong l;
            //Generate the crc32 of the new license
            for (l = 0UL; l < Crc32Rounds; l++)
            {
                // Each round writes the running CRC's low bytes into bai, and the copy feeds them
                // back in; Crc32Rounds sets the number of rounds to ten.
                Crc32(ecode, crc32Code, bai, crcTable);
                bai.CopyTo(crc32Code, 0);
            }
            //Generate the string representation of the CRC32 hex code.
            string analysisKey = "";
            int i = 0;
            // Only the first Crc32Length bytes are rendered, so the result is six characters long.
            while (i < Crc32Length)
            {
                // Each byte is written low nibble first, so 0x3A becomes "a3".
                analysisKey += GetAsciiHexChar((byte)(bai[i] % 16));
                analysisKey += GetAsciiHexChar((byte)(bai[i] / 16));
                i++;
            }
            return analysisKey;
        }
        private static int Crc32Length = 3;
        private static ulong Crc32Rounds = 10UL;

        private void GenerateCrc32CodeTable(ulong[] crcCode32)
        {
            ulong ul;
            // Builds the reflected CRC-32 table for 0xEDB88320: each byte value is shifted right
            // eight times, and the polynomial is XORed in whenever the dropped bit is 1.
            for (ulong i = 0; i < 256UL; i++)
            {
                ulong ulCrc = i;
                for (ul = 0UL; ul < 8UL; ul++)
                {
                    if (ulCrc % 2UL == 1L)
                        ulCrc = 0xEDB88320UL ^ ulCrc >> 1;
                    else
                        ulCrc >>= 1;
                }
                crcCode32[i] = ulCrc;
            }
        }

        private ulong Crc32(ulong id, byte[] bytes, byte[] outcom, ulong[] crcCode32)
        {
            ulong ulCrc;
            ulCrc = id ^ 0xffffffffUL;
            uint j = 0;
            while (j < bytes.Length)
            {
                ulCrc = crcCode32[(ulCrc ^ bytes[j]) % 256UL] ^ ulCrc >> 8;
                // Stores the running CRC's low byte after each input byte, filling outcom from its
                // end backwards; ComputeCrc32Hex uses these bytes, not the return value.
                outcom[bytes.Length - j - 1] = (byte)(ulCrc % 256UL);
                j++;
            }
            return ulCrc ^ 0xffffffffUL;
        }

        private char GetAsciiHexChar(byte a)
        {
            // 48 is '0' and 87 plus 10 is 'a', so 0 to 9 map to digits and 10 to 15 map to a to f.
            return a < 10 ? (char)(a + 48) : (char)(a + 87);
        }
}
