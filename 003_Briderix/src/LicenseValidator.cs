/*
 * Decides, when a licensed component is used, whether a valid license is present, and at design
 * time supplies the key to embed. CheckLicenseUsage is the entry point; at run time it re-runs
 * validation only when a day has passed since the last success. Validation first resolves a key
 * from embedded .licenses resources (the entry assembly, then every loaded assembly, then a
 * PowerShell host fallback) into the static LicenseKey cache, then verifies it. Trial keys are
 * checked against a 30-day window, and other keys may also face a distribution check. Without a
 * developer license, GetRuntimeLicenseKey falls back to a trial whose start is kept in the current
 * user's registry; failures build a message, may show it in a message box, and throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Briderix.Sockets;

internal class LicenseValidator
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER that holds the trial key; the value name comes from
    /// GetVersionedProductName, so each product major.minor version keeps its own trial.
    /// </summary>
    private const string RegistryKeyPath = "SOFTWARE\\Briderix\\PowerTCP\\License";

    internal const string SupportContactText = "\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.555.0100.";

    internal const string TrialUrl = "http://vendor.example/trial";

    /// <summary>
    /// Cached result of ResolveLicenseKey; once it is non-null no further search happens in this
    /// process, and later validations reuse it.
    /// </summary>
    internal static string LicenseKey;

    /// <summary>
    /// Ticks of the last successful VerifyLicense; it stays 0 until then, so the first run-time
    /// check always validates.
    /// </summary>
    internal static long LastCheckTicks;

    /// <summary>
    /// Counts design-time key saves; once it is above zero, later design-time calls return at once.
    /// </summary>
    private static int designTimeCount;

    private LicenseValidator()
    {
    }

    /// <summary>
    /// A license context whose type is nested in a class named licenseinterophelper forces
    /// validation on every call; the usage-mode branch below then handles design time or the daily
    /// run-time check.
    /// </summary>
    internal static void CheckLicenseUsage(Type type)
    {
        if (LicenseManager.CurrentContext.GetType().ReflectedType != null && LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenseinterophelper", StringComparison.OrdinalIgnoreCase))
        {
            ValidateLicense(type);
        }

        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            // Only a scan that finds the "lc," assembly increments the count, so calls made
            // without that assembly loaded rescan the assemblies each time.
            if (designTimeCount > 0)
            {
                return;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly assembly = assemblies[i];
                if (assembly.FullName.StartsWith("lc,", StringComparison.OrdinalIgnoreCase))
                {
                    // The console listener is attached only while SaveDesignTimeKey runs and is
                    // removed right after, so trace output from that step goes to the console.
                    ConsoleTraceListener consoleTraceListener = new ConsoleTraceListener();
                    System.Diagnostics.Trace.Listeners.Add(consoleTraceListener);
                    designTimeCount++;
                    SaveDesignTimeKey();
                    System.Diagnostics.Trace.Listeners.Remove(consoleTraceListener);
                    break;
                }
            }
        }
        else if (DateTime.Now.Ticks - LastCheckTicks >= 864000000000L)
        {
            // 864000000000 ticks is one day (10,000,000 ticks per second times 86,400 seconds);
            // with LastCheckTicks still 0 the first call always validates.
            ValidateLicense(type);
        }
    }

    /// <summary>
    /// Creates a trial key dated now and writes it to the registry through reflection on the
    /// Microsoft.Win32 types; returns DateTime.Now on success, or the zero DateTime on any failure,
    /// which callers read as no trial start.
    /// </summary>
    private static DateTime InstallTrialKey()
    {
        try
        {
            string text = TrialLicense.CreateTrialKey(DateTime.Now);
            FieldInfo field = Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
            object value = field.GetValue(null);
            Type type = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method = type.GetMethod("CreateSubKey", new Type[1]
            {
                typeof(string)
            });
            object value2 = method.Invoke(value, new object[1] { RegistryKeyPath });
            Type type2 = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method2 = type2.GetMethod("SetValue", new Type[2]
            {
                typeof(string),
                typeof(string)
            });
            method2.Invoke(value2, new object[2] { GetVersionedProductName(), text });
            Type type3 = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method3 = type3.GetMethod("Close");
            method3.Invoke(value2, null);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(ThankYouMessage);
            stringBuilder.Append("A free trial license key has been installed and will expire in 30 days. ");
            stringBuilder.Append(PurchaseMessage);
            LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Info, display: true);
            return DateTime.Now;
        }
        catch
        {
            return new DateTime(0L);
        }
    }

    /// <summary>
    /// Opens the subkey read-only and decodes the stored value with TrialLicense.GetTrialExpiry,
    /// and callers treat that date as the trial start. A missing subkey makes the later Invoke
    /// calls throw, so a missing key, a missing value or any other failure yields the zero
    /// DateTime.
    /// </summary>
    private static DateTime ReadTrialStart()
    {
        try
        {
            string text = null;
            FieldInfo field = Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
            object value = field.GetValue(null);
            Type type = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method = type.GetMethod("OpenSubKey", new Type[1] { typeof(string) });
            object value2 = method.Invoke(value, new object[1] { RegistryKeyPath });
            Type type2 = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method2 = type2.GetMethod("GetValue", new Type[1] { typeof(string) });
            text = (method2.Invoke(value2, new object[1] { GetVersionedProductName() }) as string);
            Type type3 = Type.GetType("Microsoft.Win32.RegistryKey");
            MethodInfo method3 = type3.GetMethod("Close");
            method3.Invoke(value2, null);
            if (text == null)
            {
                return new DateTime(0L);
            }

            return TrialLicense.GetTrialExpiry(text);
        }
        catch (Exception)
        {
            return new DateTime(0L);
        }
    }

    /// <summary>
    /// Zero ticks is the not-found marker; installIfMissing decides whether a new trial is started
    /// then, and InstallTrialKey can itself return zero if the write fails.
    /// </summary>
    private static DateTime GetTrialStart(bool installIfMissing)
    {
        DateTime dateTime = ReadTrialStart();
        if (dateTime.Ticks == 0L && installIfMissing)
        {
            return InstallTrialKey();
        }

        return dateTime;
    }

    /// <summary>
    /// Stores the run-time key in the current license context under LicensedType;
    /// GetRuntimeLicenseKey may start a trial here or throw when the trial has expired.
    /// </summary>
    private static void SaveDesignTimeKey()
    {
        LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(LicensedType), GetRuntimeLicenseKey());
    }

    /// <summary>
    /// ResolveLicenseKey must run first: VerifyLicense reads the static LicenseKey field rather
    /// than a returned value, plus the distribution flag and source file name set through the ref
    /// arguments.
    /// </summary>
    private static void ValidateLicense(Type type)
    {
        bool requiresDistribution = false;
        string licenseSource = string.Empty;
        ResolveLicenseKey(type, ref requiresDistribution, ref licenseSource);
        VerifyLicense(type, requiresDistribution, licenseSource);
    }

    /// <summary>
    /// Reads each .licenses resource of the assembly in turn and returns the first key found.
    /// fileName is set before each read, so it names the assembly even when no key is found. Any
    /// exception, including from a malformed resource, is swallowed and gives null.
    /// </summary>
    private static string FindLicenseInAssembly(Type type, Assembly assembly, ref string fileName)
    {
        try
        {
            FileInfo fileInfo = new FileInfo(GetAssemblyPath(assembly));
            List<Stream> list = GetLicenseResourceStreams(fileInfo.Name, assembly);
            foreach (Stream item in list)
            {
                fileName = fileInfo.Name;
                string text3 = ReadLicenseFromStream(type, fileInfo.Name, item);
                if (text3 != null)
                {
                    return text3;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Stops at the first assembly that yields a key; fileName ends up naming the last assembly
    /// whose license resources were read.
    /// </summary>
    private static string FindLicenseInLoadedAssemblies(Type type, ref string fileName)
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        Assembly[] array = assemblies;
        foreach (Assembly assembly in array)
        {
            string text = FindLicenseInAssembly(type, assembly, ref fileName);
            if (text != null)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Expects the resource to deserialize into an object array whose second element is a
    /// Hashtable; returns the value of the first key containing LicensedType's full name, or null.
    /// Any error thrown here is caught by FindLicenseInAssembly.
    /// </summary>
    private static string ReadLicenseFromStream(Type type, string fileName, Stream stream)
    {
        BinaryFormatter binaryFormatter = new BinaryFormatter();
        object[] array = binaryFormatter.Deserialize(stream) as object[];
        object[] array2 = array;
        if (!(array2[1] is Hashtable))
        {
            throw new LicenseException(type, null, "Expected serialized Hashtable not found.");
        }

        Hashtable hashtable = array2[1] as Hashtable;
        foreach (string key in hashtable.Keys)
        {
            if (key.Contains(typeof(LicensedType).FullName))
            {
                return hashtable[key] as string;
            }
        }

        return null;
    }

    /// <summary>
    /// False when any loaded assembly's full name starts with one of the eight listed prefixes,
    /// compared case-insensitively; true otherwise.
    /// </summary>
    private static bool IsDesktopHost
    {
        get
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Assembly[] array = assemblies;
            foreach (Assembly assembly in array)
            {
                if (assembly.FullName.StartsWith("webdev.webhost", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_web", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_code", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_global", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("system.web.services", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("microsoft.windowsazure.serviceruntime", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("microsoft.visualstudio.qualitytools.", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("nunit.core", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Searches only while LicenseKey is null, in this order: entry assembly, all loaded
    /// assemblies, PowerShell host. requiresDistribution becomes true only when the loaded-assembly
    /// search finds the key on a desktop host; a key from the entry assembly, or one already
    /// cached, leaves it false.
    /// </summary>
    private static string ResolveLicenseKey(Type type, ref bool requiresDistribution, ref string licenseSource)
    {
        if (LicenseKey == null)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly != null)
            {
                LicenseKey = FindLicenseInAssembly(type, entryAssembly, ref licenseSource);
            }

            if (LicenseKey == null)
            {
                LicenseKey = FindLicenseInLoadedAssemblies(type, ref licenseSource);
                if (LicenseKey != null)
                {
                    requiresDistribution = IsDesktopHost;
                }
            }

            if (LicenseKey == null)
            {
                // This fallback goes through GetRuntimeLicenseKey, so it can start a trial or
                // throw when the trial has expired.
                LicenseKey = FindPowerShellLicense();
            }
        }

        return LicenseKey;
    }

    /// <summary>
    /// Finds MessageBox, MessageBoxButtons and MessageBoxIcon by name in System.Windows.Forms 2.0
    /// and calls Show(text, caption, buttons, icon) with the product name as caption and 0 for the
    /// buttons; any failure, such as the assembly not loading, is swallowed so callers carry on.
    /// </summary>
    private static void ShowMessageBox(string message, int icon)
    {
        try
        {
            Assembly assembly = Assembly.Load("System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Type type = null;
            Type type2 = null;
            Type type3 = null;
            if (assembly != null)
            {
                Type[] types = assembly.GetTypes();
                Type[] array = types;
                foreach (Type type4 in array)
                {
                    if (type4.Name == "MessageBox")
                    {
                        type = type4;
                    }
                    else if (type4.Name == "MessageBoxButtons")
                    {
                        type2 = type4;
                    }
                    else if (type4.Name == "MessageBoxIcon")
                    {
                        type3 = type4;
                    }
                }
            }

            MethodInfo method = type.GetMethod("Show", new Type[4]
            {
                typeof(string),
                typeof(string),
                type2,
                type3
            });
            if (method != null)
            {
                method.Invoke(null, new object[4]
                {
                    message,
                    GetProductName(),
                    0,
                    icon
                });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only Error and Info with display true do anything, showing a box with MessageBoxIcon value
    /// 16 (Error) or 64 (Information); every other call, including every Warning, has no effect.
    /// </summary>
    public static void LogLicenseMessage(string message, TraceLevel level, bool display)
    {
        switch (level)
        {
            case TraceLevel.Error:
                if (display)
                {
                    ShowMessageBox(message, 16);
                }
                break;
            case TraceLevel.Info:
                if (display)
                {
                    ShowMessageBox(message, 64);
                }
                break;
        }
    }

    /// <summary>
    /// Returns the developer license key when DeveloperLicense can be built from this assembly; its
    /// constructor throwing is taken as no developer license, and the trial path runs instead.
    /// </summary>
    internal static string GetRuntimeLicenseKey()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(ThankYouMessage);
        try
        {
            DeveloperLicense developerLicense = new DeveloperLicense(Assembly.GetExecutingAssembly());
            stringBuilder.Append("Accessing DeveloperLicense. Runtime License key (" + developerLicense.GetKey() + ") generated.");
            LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Info, display: false);
            return developerLicense.GetKey();
        }
        catch (Exception)
        {
            // installIfMissing true means a first run records today as the trial start.
            DateTime dateTime = GetTrialStart(installIfMissing: true);
            // If the start could neither be read nor written, a start 23 days back is used, which
            // leaves 7 days.
            if (dateTime.Ticks == 0L)
            {
                DateTime dateTime2 = DateTime.Now;
                dateTime = dateTime2.Subtract(new TimeSpan(23, 0, 0, 0));
            }

            TimeSpan timeSpan = DateTime.Now.Subtract(dateTime);
            // A start 10.5 days ago gives TotalDays 10.5, inside the window; a start in the future
            // gives a negative span and counts as expired, as does anything past 30 days.
            if ((timeSpan.TotalDays < 0.0) || (timeSpan.TotalDays > 30.0))
            {
                stringBuilder.Append("Your free 30-day trial period has expired. A developer license is required to continue using this product. ");
                stringBuilder.Append(PurchaseMessage);
                LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Error, display: true);
                throw new Briderix.Sockets.BriderixLicenseException(stringBuilder.ToString());
            }

            // The trial key encodes the start date, so VerifyLicense can later recompute the same
            // 30-day window from it.
            string text = TrialLicense.CreateTrialKey(dateTime);
            // Elapsed days are truncated: 10.5 elapsed becomes 10, reported as 20 day(s)
            // remaining.
            stringBuilder.Append("Your free 30-day trial period has " + (30 - (int)timeSpan.TotalDays).ToString() + " day(s) remaining. ");
            stringBuilder.Append(PurchaseMessage);
            LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Info, display: false);
            return text;
        }
    }

    /// <summary>
    /// Falls back to GetRuntimeLicenseKey only when a loaded assembly's name starts with
    /// powershell_ise or microsoft.powershell.consolehost; otherwise returns null.
    /// </summary>
    internal static string FindPowerShellLicense()
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        Assembly[] array = assemblies;
        foreach (Assembly assembly in array)
        {
            if (assembly.FullName.StartsWith("powershell_ise", StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("microsoft.powershell.consolehost", StringComparison.OrdinalIgnoreCase))
            {
                string text = GetRuntimeLicenseKey();
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up the assembly's configuration string in a ten-entry code table, built once and kept
    /// in NameIndexMap.Entries, and the resulting index picks the product page. For example "3030"
    /// gives index 3; a missing or unknown configuration falls back to the site root.
    /// </summary>
    internal static string ProductUrl
    {
        get
        {
            string text = GetBuildConfiguration();
            if (text != null)
            {
                Dictionary<string, int> dictionary;
                Dictionary<string, int> dictionary2 = NameIndexMap.Entries;
                if (dictionary2 != null)
                {
                    dictionary = NameIndexMap.Entries;
                }
                else
                {
                    dictionary2 = new Dictionary<string, int>(10);
                    dictionary2.Add("3010", 0);
                    dictionary2.Add("3011", 1);
                    dictionary2.Add("3020", 2);
                    dictionary2.Add("3030", 3);
                    dictionary2.Add("3040", 4);
                    dictionary2.Add("3080", 5);
                    dictionary2.Add("3122", 6);
                    dictionary2.Add("3130", 7);
                    dictionary2.Add("3550", 8);
                    dictionary2.Add("3555", 9);
                    dictionary = (NameIndexMap.Entries = dictionary2);
                }

                if (dictionary.TryGetValue(text, out int value))
                {
                    // Codes 3010 and 3011 share one page, as do 3550 and 3555.
                    switch (value)
                    {
                        case 0:
                        case 1:
                            return "https://vendor.example/products/powertcp-sockets-for-net";
                        case 2:
                            return "https://vendor.example/products/powertcp-emulation-for-net";
                        case 3:
                            return "https://vendor.example/products/powertcp-ftp-for-net";
                        case 4:
                            return "https://vendor.example/products/powertcp-mail-for-net";
                        case 5:
                            return "https://vendor.example/products/powertcp-telnet-for-net";
                        case 6:
                            return "https://vendor.example/products/powertcp-zip-compression-for-net";
                        case 7:
                            return "https://vendor.example/products/powertcp-ssh-and-sftp-for-net";
                        case 8:
                        case 9:
                            return "https://vendor.example/products/powersnmp-for-net";
                    }
                }
            }

            return "https://vendor.example";
        }
    }

    internal static string PurchaseMessage => "Visit " + ProductUrl + " to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555.555.0100.";

    internal static string ThankYouMessage => "Thank you for using " + GetProductName() + ". ";

    /// <summary>
    /// A DeveloperLicense constructor that completes without throwing counts as a developer
    /// license; the instance itself is discarded.
    /// </summary>
    private static bool HasDeveloperLicense()
    {
        try
        {
            new DeveloperLicense(Assembly.GetExecutingAssembly());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With a cached key, trial keys get a date check and other keys a possible distribution check;
    /// success then runs CheckClrVersion and records LastCheckTicks. With no key, an error box is
    /// shown and BriderixLicenseException is thrown.
    /// </summary>
    private static void VerifyLicense(Type type, bool requiresDistribution, string licenseSource)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (LicenseKey != null)
        {
            if (LicenseKey.StartsWith("TRIAL"))
            {
                // The decoded date is the trial start, so adding 30 days gives the expiry: a start
                // 5.2 days ago leaves 24.8 days, reported as 24. A start in the future leaves more
                // than 30 days and is rejected like an expired one.
                DateTime value = TrialLicense.GetTrialExpiry(LicenseKey);
                DateTime dateTime = value.AddDays(30.0);
                TimeSpan timeSpan = dateTime.Subtract(DateTime.Now);
                if ((timeSpan.TotalDays < 0.0) || (timeSpan.TotalDays > 30.0))
                {
                    stringBuilder.AppendLine(ThankYouMessage + "Your free 30-day trial license has expired.");
                    stringBuilder.AppendLine();
                    stringBuilder.Append(PurchaseMessage);
                    LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Error, display: true);
                    throw new LicenseException(type, null, stringBuilder.ToString());
                }

                stringBuilder.Append(ThankYouMessage);
                stringBuilder.Append(string.Format("Your free 30-day trial license has {0} day(s) remaining.", ((int)timeSpan.TotalDays).ToString("D")));
                LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Warning, display: false);
            }
            else
            {
                LicenseKey key = new LicenseKey(LicenseKey);
                // The distribution check applies only when requiresDistribution was set and the
                // key lacks what HasProSuffix looks for.
                if (requiresDistribution && !key.HasProSuffix())
                {
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        FileInfo fileInfo = new FileInfo(GetAssemblyPath(entryAssembly));
                        // The interop helper context is told to call License.Set; other hosts are
                        // told which licenses.licx line to add to the project that builds the
                        // entry assembly.
                        if (LicenseManager.CurrentContext.GetType().ReflectedType != null && LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenseinterophelper", StringComparison.OrdinalIgnoreCase))
                        {
                            stringBuilder.Append("License.Set(String licenseKey) must be called before using this product. A free 30-day trial license key is available at " + TrialUrl + " or a developer license can be purchased at " + ProductUrl + ".");
                        }
                        else
                        {
                            stringBuilder.Append("The project creating " + fileInfo.Name + " does not contain a licenses.licx with an entry for " + GetProductName());
                            stringBuilder.Append(". Please add the line \"" + GetLicenseLine(type) + "\" to that project's licenses.licx file. ");
                            stringBuilder.Append("If this is not possible, an Extended Distribution License is required to distribute " + GetProductName());
                            stringBuilder.Append(" with " + licenseSource + ".");
                            stringBuilder.Append(SupportContactText);
                        }
                    }
                    else
                    {
                        // Without an entry assembly, only the file the key was found in can be
                        // named.
                        stringBuilder.Append("The developer license found in ");
                        stringBuilder.Append(licenseSource);
                        stringBuilder.Append(" is not an Extended Distribution License, which is required to distribute ");
                        stringBuilder.Append(GetProductName());
                        stringBuilder.Append(" with your developed interface (API).");
                        stringBuilder.Append(SupportContactText);
                    }

                    // A developer license on this machine turns the failure into an Info call
                    // without display, which has no visible effect; otherwise
                    // LicensePluginException stops use.
                    if (HasDeveloperLicense())
                    {
                        LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Info, display: false);
                    }
                    else
                    {
                        throw new Briderix.Sockets.LicensePluginException(stringBuilder.ToString());
                    }
                }
            }

            // Reached for every accepted key; LastCheckTicks is set only after CheckClrVersion
            // passes, so a platform failure leaves the daily check due.
            CheckClrVersion();
            LastCheckTicks = DateTime.Now.Ticks;
            return;
        }

        // No key came from any source: the same host split picks the message, followed by an error
        // box and BriderixLicenseException.
        if (LicenseManager.CurrentContext.GetType().ReflectedType != null && LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenseinterophelper", StringComparison.OrdinalIgnoreCase))
        {
            stringBuilder.Append("License.Set(String licenseKey) must be called before using this product. A free 30-day trial license key is available at " + TrialUrl + " or a developer license can be purchased at " + ProductUrl + ".");
        }
        else
        {
            stringBuilder.Append("No license found. Please add the line \"" + GetLicenseLine(type) + "\" to the top level project's licenses.licx file and recompile. Refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");
        }

        stringBuilder.Append(SupportContactText);
        LogLicenseMessage(stringBuilder.ToString(), TraceLevel.Error, display: true);
        throw new Briderix.Sockets.BriderixLicenseException(stringBuilder.ToString());
    }

    /// <summary>
    /// Accepts only runtime major.minor 2.0, 3.0 or 4.0 as reported by Environment.Version; any
    /// other value, such as 5.0, throws PlatformNotSupportedException.
    /// </summary>
    private static void CheckClrVersion()
    {
        if (Environment.Version.Major == 2 && Environment.Version.Minor == 0)
        {
            return;
        }

        if (Environment.Version.Major == 4 && Environment.Version.Minor == 0)
        {
            return;
        }

        if (Environment.Version.Major == 3 && Environment.Version.Minor == 0)
        {
            return;
        }

        string message = GetProductName() + " not compatible with CLR version " + Environment.Version.ToString() + ".\r\n\r\nPlease visit www.vendor.example or email sales@vendor.example to obtain the latest version of this product. Subscription holders may upgrade their product by logging into the Briderix Customer Center (www.vendor.example/CustomerCenter) or by calling Briderix at 555.555.0100.";
        throw new PlatformNotSupportedException(message);
    }

    /// <summary>
    /// Builds the licenses.licx entry from the type's full name, a comma, and this assembly's file
    /// name without its last four characters: type Ns.Widget in Foo.dll gives "Ns.Widget, Foo".
    /// </summary>
    internal static string GetLicenseLine(Type type)
    {
        FileInfo fileInfo = new FileInfo(GetAssemblyPath(Assembly.GetExecutingAssembly()));
        return type.FullName + ", " + fileInfo.Name.Substring(0, fileInfo.Name.Length - 4);
    }

    /// <summary>
    /// Product name from this assembly's AssemblyProductAttribute, used in user messages and in the
    /// registry value name.
    /// </summary>
    internal static string GetProductName()
    {
        AssemblyProductAttribute assemblyProductAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
        return assemblyProductAttribute.Product;
    }

    internal static string GetVersionedProductName()
    {
        Version version = Assembly.GetExecutingAssembly().GetName().Version;
        return string.Concat(GetProductName(), " ", version.Major, ".", version.Minor);
    }

    /// <summary>
    /// EscapedCodeBase is a file URI; Uri.LocalPath converts it to a local path with the escapes
    /// undone.
    /// </summary>
    internal static string GetAssemblyPath(Assembly assembly)
    {
        return new Uri(assembly.EscapedCodeBase).LocalPath;
    }

    internal static string GetBuildConfiguration()
    {
        AssemblyConfigurationAttribute assemblyConfigurationAttribute = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyConfigurationAttribute));
        return assemblyConfigurationAttribute.Configuration;
    }

    /// <summary>
    /// Collects a stream for each manifest resource whose name ends in .licenses, case-insensitive;
    /// if listing or opening fails, the streams gathered so far are returned.
    /// </summary>
    internal static List<Stream> GetLicenseResourceStreams(string fileName, Assembly assembly)
    {
        List<Stream> list = new List<Stream>();
        try
        {
            string[] manifestResourceNames = assembly.GetManifestResourceNames();
            string[] array = manifestResourceNames;
            foreach (string text in array)
            {
                if (text.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(assembly.GetManifestResourceStream(text));
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Hashes the trimmed, upper-cased machine name as UTF-8 with the default HashAlgorithm and
    /// packs the first four bytes big-endian into a uint, so leading bytes 01 02 03 04 give
    /// 0x01020304. Any failure returns the fixed fallback value.
    /// </summary>
    internal static uint GetMachineHash()
    {
        try
        {
            string text = Environment.MachineName.Trim().ToUpper();
            string text2 = text;
            using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create())
            {
                byte[] array = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(text2));
                return ((uint)array[0] << 24) + ((uint)array[1] << 16) + ((uint)array[2] << 8) + array[3];
            }
        }
        catch
        {
            return 123456789u;
        }
    }
}
