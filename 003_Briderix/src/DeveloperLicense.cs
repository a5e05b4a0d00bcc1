/*
 * Loads and checks a per-machine developer license file on top of the product key checks in
 * ProductLicense. The file is looked for first in a folder registered in the registry and then
 * beside the product assembly. It has a plain public section that ends at the first blank line,
 * then a Base64 block between the BEGIN and END markers. That block is decrypted with TripleDES
 * and split into three lines: the key, an encrypted owner record and a DSA signature, each checked
 * in turn. The resulting license key is the product key plus the developer key.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using Briderix.Common;
using Briderix;

internal class DeveloperLicense : ProductLicense, ICipherProvider
{
    /// <summary>
    /// Both markers are matched as substrings, so surrounding text on the same line is allowed.
    /// </summary>
    private const string BeginHeader = "BEGIN LICENSE DATA";
    private const string EndHeader = "END LICENSE DATA";

    protected string DeveloperKey;
    protected string LicenseFileName;
    protected string LicenseFilePath;
    protected string LicenseText;
    protected string LicenseOwner;
    protected string Signature;
    protected string LicenseData;

    internal DeveloperLicense()
    {
    }

    /// <summary>
    /// The order matters: OpenLicenseFile fills the key parts and DeveloperKey that BuildLicenseKey
    /// joins. A missing file throws DeveloperLicenseNotFoundException from OpenLicenseFile.
    /// </summary>
    internal DeveloperLicense(Assembly assembly)
    {
        string fileName = null;
        fileName = FindDeveloperLicensePath();
        OpenLicenseFile(fileName);
        licenseKey = BuildLicenseKey();
    }

    internal static string FindDeveloperLicensePath()
    {
        string executingName = LicenseManager.ProductAssembly.GetName().Name;
        string[] namesegs = executingName.Split('.');
        // Built from the first two dot-separated parts of the product assembly name, so an
        // assembly named A.B.C gives A.B.developer.dartlic. This runs outside the try, so a name
        // with fewer than two parts throws IndexOutOfRangeException.
        string executingFileName = namesegs[0] + "." + namesegs[1] + ".developer.dartlic";

        //  Check the registered assembly folder for the license file.
        try
        {
            string fileLocation;
            string amFileName;

            amFileName = "Briderix " + LicenseManager.GetProductVersionString();
            // The registry types are reached by reflection. Any failure in this block, such as a
            // null type, a missing key or denied access, is swallowed by the catch and the search
            // moves on to the assembly folder.
            Type regType = Type.GetType("Microsoft.Win32.Registry");
            object lmObj = regType.GetField("LocalMachine").GetValue(null);
            Type rkType = Type.GetType("Microsoft.Win32.RegistryKey");
            object svrKey;
            // A process with 8-byte pointers reads the path under Wow6432Node. Any other process
            // reads the path without it.
            if (IntPtr.Size == 8)
            {
                svrKey = rkType.GetMethod("OpenSubKey", new Type[] { typeof(string) }).
                    Invoke(lmObj, new object[] { "SOFTWARE\\Wow6432Node\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx\\" + amFileName });
            }
            else
            {
                svrKey = rkType.GetMethod("OpenSubKey", new Type[] { typeof(string) }).
                    Invoke(lmObj, new object[] { "SOFTWARE\\Microsoft\\.NETFramework\\v2.0.50727\\AssemblyFoldersEx\\" + amFileName });
            }
            if (svrKey != null)
            {
                fileLocation = rkType.GetMethod("GetValue", new Type[] { typeof(string) }).Invoke(svrKey, new object[] { "" }) as string;
                if (!string.IsNullOrEmpty(fileLocation))
                {
                    fileLocation = Path.Combine(fileLocation, executingFileName);
                }
                // When the registry value was null or empty, fileLocation is still null or empty
                // and File.Exists returns false, so the search goes on to the fallback.
                if (File.Exists(fileLocation))
                {
                    return fileLocation;
                }
            }
        }
        catch (Exception)
        {
        }

        //  Fall back to the folder of the product's assembly.
        string location = LicenseManager.GetAssemblyPath(LicenseManager.ProductAssembly);
        if (!string.IsNullOrEmpty(location))
        {
            location = Path.Combine(Path.GetDirectoryName(location), executingFileName);
        }
        if (File.Exists(location))
        {
            return location;
        }

        // Null means no file was found, and OpenLicenseFile turns it into
        // DeveloperLicenseNotFoundException.
        return null;
    }

    internal string GetDeveloperKey()
    {
        return DeveloperKey;
    }

    internal string GetLicenseFileName()
    {
        return LicenseFileName;
    }

    internal string GetLicenseFilePath()
    {
        return LicenseFilePath;
    }

    /// <summary>
    /// Throws DeveloperLicenseNotFoundException for a null, empty or nonexistent path. Otherwise it
    /// records the file name and full path, then parses the opened stream, which is closed whether
    /// parsing finishes or throws.
    /// </summary>
    private void OpenLicenseFile(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            throw new DeveloperLicenseNotFoundException(fileName);
        }
        FileInfo fileInfo = new FileInfo(fileName);
        if (!fileInfo.Exists)
        {
            throw new DeveloperLicenseNotFoundException(fileName);
        }
        LicenseFileName = fileInfo.Name;
        LicenseFilePath = fileInfo.FullName;
        using (Stream lstream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
        {
            OpenLicenseFile(lstream);
        }
    }

    private void OpenLicenseFile(Stream lstream)
    {
        using (StreamReader lreader = new StreamReader(lstream))
        {
            LicenseText = ReadPublicSection(lreader);
            // A public section that starts with this fixed marker ends parsing at once. No
            // encrypted block is read and no key fields are set.
            if (LicenseText.StartsWith("[DARTCOM]"))
            {
                return;
            }
            string encryptedText = ReadEncryptedSection(lreader);
            // Both the outer block and the owner record inside it are decrypted with the same
            // transform from GetTransform.
            string privateText = Decrypt(encryptedText, CreateTransform(false));
            ParseLicenseData(privateText);
        }
    }

    /// <summary>
    /// Needs at least three lines once carriage returns are removed, and lines past the third are
    /// ignored. The checks run in this order: the key line's format, product and machine binding;
    /// then whether the owner record's second line equals the key line; then the DSA signature over
    /// the record text while it is still encrypted.
    /// </summary>
    private string[] ParseLicenseData(string content)
    {
        content = content.Replace("\r", "");
        string[] secs = content.Split('\n');
        if (secs.Length < 3)
        {
            throw new LicenseFormatException("The developer license data is not long enough.");
        }
        string keytext = secs[0];
        ValidateProductLicense(keytext);
        LicenseData = secs[1];
        DigitallyVerifySign(LicenseData, keytext);
        Signature = secs[2];
        VerifyChecksum(LicenseData, Signature);
        return secs;
    }

    /// <summary>
    /// Collects lines until the first empty or whitespace-only line, or until the end of input, and
    /// ends each collected line with CRLF. The blank line itself is read and dropped.
    /// </summary>
    private string ReadPublicSection(TextReader lreader)
    {
        string text = "";
        while (true)
        {
            string inline = lreader.ReadLine();
            if (inline == null)
            {
                break;
            }
            if (inline.Trim().Length == 0)
            {
                break;
            }
            text = text + inline + "\r\n";
        }
        return text;
    }

    /// <summary>
    /// Skips leading blank lines and requires the first non-blank line to contain the begin marker.
    /// It then joins the following lines with no separators until a line holds the end marker.
    /// Input that ends before that marker, or a block with nothing in it, raises
    /// LicenseFormatException.
    /// </summary>
    private string ReadEncryptedSection(TextReader lreader)
    {
        string text = "";

        while (text != null && text.Trim().Length == 0)
        {
            text = lreader.ReadLine();
        }
        if (string.IsNullOrEmpty(text) || text.IndexOf(BeginHeader) < 0)
        {
            throw new LicenseFormatException("The license block does not begin properly.");
        }
        StringBuilder builder = new StringBuilder();
        while (true)
        {
            string wline = lreader.ReadLine();
            if (wline == null)
            {
                throw new LicenseFormatException("The license block does not terminate properly.");
            }
            if (wline.IndexOf(EndHeader) >= 0)
            {
                break;
            }
            builder.Append(wline);
        }
        if (builder.Length == 0)
        {
            throw new LicenseFormatException("The license block was empty.");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Adds one part to the base key: base key P-V-E-C and developer key D give P-V-E-C-D.
    /// </summary>
    protected override string BuildLicenseKey()
    {
        return base.BuildLicenseKey() + "-" + DeveloperKey;
    }

    /// <summary>
    /// The base check parses parts 0 to 3, and the developer key is the fifth part.
    /// </summary>
    protected override string[] ValidateProductLicense(string text)
    {
        string[] secs = base.ValidateProductLicense(text);
        if (secs.Length < 5)
        {
            throw new LicenseFormatException(string.Format("The developer license key is not long enough. \r\n Key: {0}", text));
        }
        DeveloperKey = secs[4];
        // Only an object whose exact type is DeveloperLicense is tied to this machine. Subclasses
        // skip this comparison.
        if (GetType() == typeof(DeveloperLicense))
        {
            if (DeveloperKey != ComputeMachineChecksum(LicenseManager.GetMachineHash()))
            {
                throw new LicenseVerificationException("The developer license key will not work for the current computer.");
            }
        }
        return secs;
    }

    private void DigitallyVerifySign(string content1, string content2)
    {
        // Decrypts the owner record. Its first line is kept as LicenseOwner, and its second line
        // must equal the key line.
        string text = Decrypt(content1, ((ICipherProvider)this).GetTransform(false));
        string ltext = text.Replace("\r", "");
        string[] tsecs = ltext.Split('\n');
        LicenseOwner = tsecs[0];
        string privateChecksum = tsecs[1];
        if (content2 != privateChecksum)
        {
            throw new LicenseVerificationException("The license contents do not match the license key.");
        }
    }

    /// <summary>
    /// Hashes the ASCII bytes of the record with SHA-1 and checks the Base64 checksum as a DSA
    /// signature of that hash, using the public key from VerifyX. A mismatch throws
    /// LicenseVerificationException, and malformed Base64 throws FormatException.
    /// </summary>
    private void VerifyChecksum(string content, string checksum)
    {
        byte[] bytecontent = Encoding.ASCII.GetBytes(content);
        using (SHA1 lsha1 = new SHA1CryptoServiceProvider())
        {
            byte[] hashValue = lsha1.ComputeHash(bytecontent);
            using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider())
            {
                DSASignatureDeformatter signatureDeformatter = new DSASignatureDeformatter(dsa);
                DSACryptoServiceProvider providerConsumer = dsa;
                DSAParameters parametersConsumer = this.VerifyX;
                providerConsumer.ImportParameters(parametersConsumer);
                byte[] signedHashValue = Convert.FromBase64String(checksum);
                if (!signatureDeformatter.VerifySignature(hashValue, signedHashValue))
                {
                    throw new LicenseVerificationException("The license contents are not properly digitally signed.");
                }
            }
        }
    }

    /// <summary>
    /// Appends the 32-bit machine hash to the ASCII base key, low byte first, and hashes the result
    /// with ComputeHexHash. For example, a machine hash of 0x01020304 appends the bytes 04, 03, 02,
    /// 01.
    /// </summary>
    private string ComputeMachineChecksum(uint machineHash)
    {
        string key = base.BuildLicenseKey();
        byte[] keyBytes = Encoding.ASCII.GetBytes(key);
        byte[] buffer = new byte[key.Length + 4];
        for (int index = 0; index < key.Length; index++)
        {
            buffer[index] = keyBytes[index];
        }
        buffer[key.Length] = (byte)(machineHash % 256);
        buffer[key.Length + 1] = (byte)(machineHash / 256 % 256);
        buffer[key.Length + 2] = (byte)(machineHash / 65536 % 256);
        buffer[key.Length + 3] = (byte)(machineHash / 16777216 % 256);
        return ComputeHexHash(buffer);
    }

    /// <summary>
    /// Builds a TripleDES transform from a fixed ASCII key and IV, as an encryptor or a decryptor
    /// depending on the argument.
    /// </summary>
    ICryptoTransform ICipherProvider.GetTransform(bool encrypt)
    {
        using (TripleDESCryptoServiceProvider lservice = new TripleDESCryptoServiceProvider())
        {
            byte[] key = Encoding.ASCII.GetBytes("REPLACE_WITH_KEY");
            byte[] vc = Encoding.ASCII.GetBytes("v<G(t%9p");
            if (encrypt)
            {
                return lservice.CreateEncryptor(key, vc);
            }
            else
            {
                return lservice.CreateDecryptor(key, vc);
            }
        }
    }

    /// <summary>
    /// Decodes the Base64 text and reads the plaintext into a buffer sized by the Base64 text
    /// length, which is at least the decoded byte count. Any failure, including bad Base64 or bad
    /// padding, becomes LicenseVerificationException.
    /// </summary>
    private string Decrypt(string etext, ICryptoTransform transform)
    {
        try
        {
            using (MemoryStream mstream = new MemoryStream(Convert.FromBase64String(etext)))
            {
                using (CryptoStream cstream = new CryptoStream(mstream, transform, CryptoStreamMode.Read))
                {
                    byte[] bytes = new byte[etext.Length];
                    int count = cstream.Read(bytes, 0, bytes.Length);
                    return Encoding.ASCII.GetString(bytes, 0, count);
                }
            }
        }
        catch (Exception)
        {
            throw new LicenseVerificationException("The license contents is corrupt and could not be decrypted.");
        }
    }

    private ICryptoTransform CreateTransform(bool encrypt)
    {
        return ((ICipherProvider)this).GetTransform(encrypt);
    }

    /// <summary>
    /// Builds the DSA public key used by VerifyChecksum from fixed Base64 values. Counter is read
    /// from two decoded bytes with BitConverter.
    /// </summary>
    private DSAParameters VerifyX
    {
        get
        {
            DSAParameters params1 = new DSAParameters();
            params1.P = Convert.FromBase64String("gC5LjDDKZcYPdoAlOUCb/5fzDgZcZSFCDXFagYXzTzZJCeIAXzmf9LpK4Sn7S01+I2FuQWRhJrUHbPOSsvi4Tsfnrf7fjIoTASHCqwhk5h/hykId1P8c8WpvrKeeQTusYkC24bN5E+6UzYUq/aE3ioYA29z/aK6tZiaEOKwwXJc=");
            params1.Q = Convert.FromBase64String("xUBwiOFlZEtRGfR4ky/6cPNPHnE=");
            params1.G = Convert.FromBase64String("fT4S7TboeNaJ317XpKS6Ipwjti2hF+A4IfPikh3scd9/bPkv/qNuXiuLxfmMhFVQbqN5wXbDbzi/RoNVUUoB9fhnOcnONS+DUZbPxn2VnJzy5pwsepA6Bs/UT5znVMGZyNhWHJYNSrUasRxeCV8fykMFO+KSjP9nCfU6hPpyCnw=");
            params1.Y = Convert.FromBase64String("S+7RCynSNC8YHaHWuXH34RH1Mq+dVVP/6wMiI8TBP+1onjNdjWYyXduBm4Mzt9bxGmcDjSrGkUfaaz71B8bGdxtXkeQu8RB7VrFiMumudaaa7QTCBZ49yBNCXP+DjUezJuB8V5MEgZieNGbMc4tNatfDSCPPR6w3pgFupkzUQR0=");
            params1.J = Convert.FromBase64String("pluCpwod+DXk4lGYH+OLRG7UGXXRb0/784OX2f6cqYzmFmCrsltyMqkoy9ich3O4XrFGALiFfLgPfDFwNDT4NpcGdiLyQa083ymvfvgFSufi0RKH4J7YybGqnod5m6X+v72NGQDj8TTgANz2");
            params1.Seed = Convert.FromBase64String("b1whegm9T1RbzE0EU07ktH0IZpw=");
            byte[] bits = Convert.FromBase64String("Aio=");
            params1.Counter = BitConverter.ToInt16(bits, 0);
            return params1;
        }
    }
}
