/*
 * Loads a developer license file, decrypts it, and checks that it matches this product, version
 * and computer. The constructor looks for the file through an AssemblyFoldersEx registry entry,
 * read by reflection, and otherwise beside the executing assembly. It reads a header up to the
 * first blank line, takes the text between the BEGIN and END LICENSE DATA markers, and decrypts it
 * with Triple DES. The result must hold three lines: the license key, an encrypted payload and a
 * Base64 DSA signature. The key must pass the base checks and a machine check, the payload must
 * decrypt to the licensee and the same key, and the signature must verify against the payload.
 */
using System;
using System.Reflection;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Briderix;
using Briderix.Snmp;

/// <summary>
/// This is an internal class that checks the product license on the local machine.
/// </summary>
internal class DeveloperLicense : ProductLicense, ITransformProvider
{
    #region Public License File Block Signatures
    const string BeginFileSignature = "BEGIN LICENSE DATA";
    const string EndFileSignature = "END LICENSE DATA";
    #endregion
    #region Public Members
    /// <summary>
    /// The fifth key part, which must equal a checksum of the first four parts combined with this
    /// machine's hash.
    /// </summary>
    protected string MachineKey;
    protected string FileName;
    protected string FullPath;
    /// <summary>
    /// The file's lines before the first blank line, each ending in CRLF.
    /// </summary>
    protected string Header;
    protected string Licensee;
    protected string Signature;
    /// <summary>
    /// The second line of the decrypted block, which is still encrypted and Base64-encoded.
    /// </summary>
    protected string Payload;
    #endregion

    internal DeveloperLicense() { }
    /// <summary>
    /// Creates a new instance of the DeveloperLicense object
    /// </summary>
    /// <param name="assembly">The assembly to reference to attempt to determine the license file
    /// associated with the assembly.</param>
    internal DeveloperLicense(Assembly assembly)
    {
        string licenseFile = null;
        // When no file is found, LocateLicenseFile returns null and InitializeLicense throws
        // DeveloperLicenseNotFoundException.
        licenseFile = LocateLicenseFile();
        InitializeLicense(licenseFile);
        // Composes name-version-edition-hash-machinekey from the parsed fields; after a [DARTCOM]
        // header, those fields are still unset.
        KeyValue = ComposeLicenseKey();
    }
    internal static string LocateLicenseFile()
    {
        
        //Look for a valid license file
        string tempProductName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        // The assembly name needs at least two dot-separated parts; A.B.C gives
        // A.B.developer.dartlic.
        string[] parts = tempProductName.Split(new[] { '.' });
        string tempLicenseFileName = parts[0] + "." + parts[1] + ".developer" + ".dartlic";
        //check in the registry
        #region Registry based license
        try
        {
            string an = "Briderix " + TrialLicense.GetProductVersionString();
            // The registry types are reached by reflection, so any failure in this block,
            // including their absence, falls through to the search beside the assembly.
            Type type = Type.GetType("Microsoft.Win32.Registry");
            var field = type.GetField("LocalMachine");
            var ob = field.GetValue(null);
            Type rKey = Type.GetType("Microsoft.Win32.RegistryKey");
            var method = rKey.GetMethod("OpenSubKey", new[] { typeof(string) });
            object theRootIdentity=null;
            // An 8-byte pointer means a 64-bit process, which reads the Wow6432Node path.
            if ( IntPtr.Size == 8)
            {
                theRootIdentity = method.Invoke(ob, new object[] { "SOFTWARE\\Wow6432Node\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx\\" + an });
            }
            else
            {
                theRootIdentity = method.Invoke(ob, new object[] { "SOFTWARE\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx\\" + an });
            }

            if (theRootIdentity != null)
            {
                var method2 = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("GetValue", new[] {typeof (string)});
                // The key's default value is taken as a folder; an empty value leaves iv empty,
                // and File.Exists then returns false.
                string iv = method2.Invoke(theRootIdentity, new object[] { "" }) as string;
                if (!string.IsNullOrEmpty(iv))
                    iv = System.IO.Path.Combine(iv,tempLicenseFileName);

                if (File.Exists(iv))
                    return iv;
            }
        }
        catch (Exception)
        {
        }
        #endregion

        //check near the dll that calling it
        string licenseFileFullPath = TrialLicense.GetAssemblyPath(Assembly.GetExecutingAssembly());
        // Without an assembly path, no file can be located.
        if (!string.IsNullOrEmpty(licenseFileFullPath))
            licenseFileFullPath = Path.Combine(Path.GetDirectoryName(licenseFileFullPath), tempLicenseFileName);
        else
            return null;

        if (File.Exists(licenseFileFullPath))
        {
            return licenseFileFullPath;
        }
        return null;
            }
    internal string GetMachineKey()
    {
        return MachineKey;
    }
    internal string GetFileName()
    {
        return FileName;
    }
    internal string GetFullPath()
    {
        return FullPath;
    }
    /// <summary>
    /// Initializes a new DeveloperLicense Object 
    /// </summary>
    /// <param name="licenseFileName">Uses the specified license file name</param>
    void InitializeLicense(string licenseFileName)
    {
        if (string.IsNullOrEmpty(licenseFileName))
            throw new DeveloperLicenseNotFoundException(licenseFileName);
        FileInfo fileInfo = new FileInfo(licenseFileName);
        if ((fileInfo.Exists))
        {
            FileName = fileInfo.Name;
        }
        else
        {
            throw new DeveloperLicenseNotFoundException(licenseFileName);
        }
        FullPath = fileInfo.FullName;
        // FullPath and FileName are set before the file is read, so they are available even when
        // parsing throws.
        using (Stream fileReadStream = new FileStream(fileInfo.FullName,FileMode.Open,FileAccess.Read))
        {
            InitializeLicense(fileReadStream);
        }

    }
    

    void InitializeLicense(Stream rightsData)
    {
        using (StreamReader reader = new StreamReader(rightsData))
        {
            //Load the header of the license file.
            Header = TrimText(reader);
            // A [DARTCOM] header ends loading with no block parsed and no validation done.
            if (Header.StartsWith("[DARTCOM]"))
                return;
            //Remove the license block signatures from the license file.
            string rightsText = GetLicenseBlock(reader);
            //Decrypt the license block
            string rightsLicense = DecryptLicenseBlock(rightsText, CreateDecryptTransform(false));
            //Parse license contents.
            ParseLicenseData(rightsLicense);
        }
    }
    string[] ParseLicenseData(string licenseText)
    {
        string ls = licenseText.Replace("\r", "");
        var parts = ls.Split(new[] { '\n' });
        // Fewer than three lines throws, and any extra lines are ignored.
        if (parts.Length < 3)
            throw new LicenseFormatException("The developer license data is not long enough.");
        string licenseKey = parts[0];
        //Check that the license is valid.
        ValidateLicense(licenseKey);
        Payload = parts[1];
        ParseLicenseRawData(Payload, licenseKey);
        Signature = parts[2];
        //Verify the signature data against the payload
        VerifySignatureData(Payload, Signature);
        return parts;
    }

    private string TrimText(TextReader rightsData)
    {
        // Collects lines until it reaches a blank or whitespace-only line or the end of the
        // stream.
        string result = "";
        while (true)
        {
            string line = rightsData.ReadLine();
            if (line == null || line.Trim().Length == 0)
                break;
            result += line + "\r\n";
        }
        return result;
    }

    string GetLicenseBlock(TextReader rightsData)
    {
        string result = "";
        // Skips blank lines; at the end of the stream result becomes null, and the next check
        // rejects that.
        while (result != null && result.Trim().Length == 0)
            result = rightsData.ReadLine();
        // The begin marker may appear anywhere within its line.
        if (string.IsNullOrEmpty(result) || result.IndexOf(BeginFileSignature) < 0)
            throw new LicenseFormatException("The license block does not begin properly.");

        var stringBuilder = new StringBuilder();
        while (true)
        {
            string s1 = rightsData.ReadLine();
            if (s1 == null)
                throw new LicenseFormatException("The license block does not terminate properly.");
            if (s1.IndexOf(EndFileSignature) >= 0)
                break;
            // Lines are joined without separators, so the Base64 block can be wrapped over several
            // lines.
            stringBuilder.Append(s1);
        }
        if (stringBuilder.Length != 0)
            return stringBuilder.ToString();
        throw new LicenseFormatException("The license block was empty.");
    }
    protected override string ComposeLicenseKey()
    {
        // Adds the machine key as a fifth part after the base four.
        return base.ComposeLicenseKey() + "-" + MachineKey;
    }
    protected override string[] ValidateLicense(string licenseKey)
    {
        var baseResult = base.ValidateLicense(licenseKey);
        if (baseResult.Length < 5)
            throw new LicenseFormatException(string.Format("The developer license key is not long enough. \r\n Key: {0}", licenseKey));
        MachineKey = baseResult[4];
        // Only an object of exactly this type runs the machine check. For A-1.2-E-h-m, m must
        // equal the checksum of A-1.2-E-h followed by the machine hash bytes.
        if (this.GetType()==typeof(DeveloperLicense))
            if (MachineKey != GenerateAnalysisKey(TrialLicense.GetMachineHash()))
                throw new LicenseVerificationException(
                    "The developer license key will not work for the current computer.");

        return baseResult;
    }
    void ParseLicenseRawData(string rawData, string licenseKey)
    {
        //Decrypt the license payload.
        string rightsLicenseProductName = DecryptLicenseBlock(rawData, ((ITransformProvider)this).CreateDecryptTransform(false));
        //Get the licensee and the license key.
        string[] data = rightsLicenseProductName.Replace("\r", "").Split(new[] { '\n' });
        Licensee = data[0];
        string digitalSignatureFile = data[1];
        //Check that the license keys match.
        if (licenseKey != digitalSignatureFile)
            throw new LicenseVerificationException("The license contents do not match the license key.");
    }
    void VerifySignatureData(string signData,string key)
    {
        //Get Raw Bytes for hashing.
        byte[] data = Encoding.ASCII.GetBytes(signData);

        //Generate a new SHA1 Hash.
        using (SHA1 sha = new SHA1CryptoServiceProvider())
        {
            //Generate the actual hashed signature.
            byte[] signDataBytes = sha.ComputeHash(data);

            //Load the Public Key
            using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider())
            {
                //Create a new deformatter to handle DSA.
                var deformatter = new DSASignatureDeformatter(dsa);
                // The deformatter refers to dsa, so importing the parameters after creating it
                // still makes it verify with this public key.
                dsa.ImportParameters(GetPublicKey());

                //Load the signature into a byte array.
                byte[] signedBytes = Convert.FromBase64String(key);

                //Verify the data against the hashed data and the signature
                if (deformatter.VerifySignature(signDataBytes, signedBytes))
                    return;
                // Reached when the signature does not match the SHA-1 hash of the payload's ASCII
                // bytes.
                throw new LicenseVerificationException("The license contents are not properly digitally signed.");
            }
        }
    }
    /// <summary>
    /// Generates a checksum of the license key combined with the machine value.
    /// </summary>
    /// <param name="var"></param>
    /// <returns></returns>
    private string GenerateAnalysisKey(uint var)
    {
        //Gets the license key as bytes for crc32 generation.
        string tempSKey = base.ComposeLicenseKey();
        
        int sLen = tempSKey.Length;
        // Leaves room for four bytes of the machine hash after the ASCII key.
        byte[] tKey = new byte[sLen + 4];
        
        int i = 0;
        while (i < (sLen))
        {
            tKey[i] = Encoding.ASCII.GetBytes(tempSKey)[i];
            i++;
        }
        // The hash is appended least significant byte first, so 0x01020304 adds 04 03 02 01.
        tKey[sLen + 0] = (byte)((var % 256));
        tKey[sLen + 1] = (byte)((var / 256 % 256));
        tKey[sLen + 2] = (byte)((var / 65536 % 256));
        tKey[sLen + 3] = (byte)((var / 16777216 % 256));
        // Returns six hex characters, the same form as the key's hash part.
        return ComputeCrc32Hex(tKey);
    }
    
    DSAParameters GetPublicKey()
    {
        // Builds the DSA public key from embedded Base64 values; BitConverter reads Counter in the
        // platform's byte order.
        DSAParameters PublicKey = new DSAParameters();
        PublicKey.G = Convert.FromBase64String("fT4S7TboeNaJ317XpKS6Ipwjti2hF+A4IfPikh3scd9/bPkv/qNuXiuLxfmMhFVQbqN5wXbDbzi/RoNVUUoB9fhnOcnONS+DUZbPxn2VnJzy5pwsepA6Bs/UT5znVMGZyNhWHJYNSrUasRxeCV8fykMFO+KSjP9nCfU6hPpyCnw=");
        PublicKey.Y = Convert.FromBase64String("S+7RCynSNC8YHaHWuXH34RH1Mq+dVVP/6wMiI8TBP+1onjNdjWYyXduBm4Mzt9bxGmcDjSrGkUfaaz71B8bGdxtXkeQu8RB7VrFiMumudaaa7QTCBZ49yBNCXP+DjUezJuB8V5MEgZieNGbMc4tNatfDSCPPR6w3pgFupkzUQR0=");
        PublicKey.Q = Convert.FromBase64String("xUBwiOFlZEtRGfR4ky/6cPNPHnE=");
        PublicKey.P = Convert.FromBase64String("gC5LjDDKZcYPdoAlOUCb/5fzDgZcZSFCDXFagYXzTzZJCeIAXzmf9LpK4Sn7S01+I2FuQWRhJrUHbPOSsvi4Tsfnrf7fjIoTASHCqwhk5h/hykId1P8c8WpvrKeeQTusYkC24bN5E+6UzYUq/aE3ioYA29z/aK6tZiaEOKwwXJc=");
        PublicKey.J = Convert.FromBase64String("pluCpwod+DXk4lGYH+OLRG7UGXXRb0/784OX2f6cqYzmFmCrsltyMqkoy9ich3O4XrFGALiFfLgPfDFwNDT4NpcGdiLyQa083ymvfvgFSufi0RKH4J7YybGqnod5m6X+v72NGQDj8TTgANz2");
        PublicKey.Seed = Convert.FromBase64String("b1whegm9T1RbzE0EU07ktH0IZpw=");
        PublicKey.Counter = BitConverter.ToInt16(Convert.FromBase64String("Aio="), 0);
        return PublicKey;
    }

    /// <summary>
    /// The private CreateDecryptTransform forwards here, so the file block and the payload use one
    /// key and IV.
    /// </summary>
    ICryptoTransform ITransformProvider.CreateDecryptTransform(bool encrypt)
    {
        using (var tdes = new TripleDESCryptoServiceProvider())
        {
            byte[] decryptKey = Encoding.ASCII.GetBytes("LICENSE_KEY_PLH!");
            byte[] decryptIv = Encoding.ASCII.GetBytes("IV_PLHDR");
            return encrypt ? tdes.CreateEncryptor(decryptKey, decryptIv) : tdes.CreateDecryptor(decryptKey, decryptIv);
        }
    }

    string DecryptLicenseBlock(string rawLicenseData, ICryptoTransform decryptStream)
    {
        try
        {
            // Bad Base64, decryption errors and padding errors all surface as the same
            // LicenseVerificationException.
            using (var ms = new MemoryStream(Convert.FromBase64String(rawLicenseData)))
            {
                using (var cs = new CryptoStream(ms, decryptStream, CryptoStreamMode.Read))
                {
                    // The buffer is sized by the Base64 text length, which is always larger than
                    // the plaintext.
                    byte[] decryptedBytes = new byte[rawLicenseData.Length];
                    int byteLength = cs.Read(decryptedBytes, 0, decryptedBytes.Length);
                    return new ASCIIEncoding().GetString(decryptedBytes, 0, byteLength);
                }
            }
        }
        catch (Exception)
        {
            throw new LicenseVerificationException("The license contents is corrupt and could not be decrypted.");
        }
    }
    ICryptoTransform CreateDecryptTransform(bool encrypt)
    {
        return ((ITransformProvider)this).CreateDecryptTransform(encrypt);
    }

}
internal interface ITransformProvider
{
    ICryptoTransform CreateDecryptTransform(bool encrypt);
}
