/*
 * Decides at runtime whether the component may run, using a key from embedded .licenses resources,
 * a developer license, or a 30-day trial start time kept in the current user's registry.
 * CheckLicense is the entry point. At design time under the license compiler it saves a runtime
 * key into the license context. Otherwise it calls VerifyLicense, which finds a key through
 * GetLicenseStringKeyValue and judges it in GenerateExceptionInfo. The found key is cached in
 * CachedLicenseKey and the time of the last passing check in LastValidatedTicks, both static and
 * shared by every caller in the AppDomain. Problems are reported through Trace, an optional
 * message box and thrown license exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Briderix;
using Briderix.Snmp;

internal class TrialLicense
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER, opened by reflection; each product major.minor version keeps
    /// its trial license in a separate value named by GetProductVersionString.
    /// </summary>
    const string LicenseRegistryKey = "SOFTWARE\\Briderix\\PowerTCP\\License";
    internal const string SupportContactMessage = "\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.";
    internal const string TrialUrl = "http://vendor.example/trial";
    /// <summary>
    /// Set once a search finds a key; while it is non-null, GetLicenseStringKeyValue skips every
    /// search and later checks reuse it.
    /// </summary>
    internal static string CachedLicenseKey;
    /// <summary>
    /// Ticks of the last check that finished without throwing; it starts at 0, so the first runtime
    /// call always verifies.
    /// </summary>
    internal static long LastValidatedTicks;

    /// <summary>
    /// Counts design-time key saves, so only the first one in the process runs.
    /// </summary>
    private static int TraceListenerConsoleCount;

    private TrialLicense()
    {
    }

    /// <summary>
    /// 判断是否需要验证 License
    /// </summary>
    /// <param name="targetType"></param>
    internal static void CheckLicense(Type targetType)
    {
        var mode = LicenseManager.UsageMode;
        // 设计时: 由 lc.exe 编译 licenses 时保存运行时 License Key, 只做一次
        if (mode == LicenseUsageMode.Designtime)
        {
            // After one save, every later design-time call returns at once.
            if (TraceListenerConsoleCount > 0)
                return;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // A loaded assembly whose full name begins with "lc," marks the license compiler
                // process; without one, a design-time call does nothing.
                if (assembly.FullName.StartsWith("lc,", StringComparison.OrdinalIgnoreCase))
                {
                    // The console listener is attached only around EraseLicenseKey, so the trace
                    // messages written while the runtime key is generated reach the compiler's
                    // console and nothing after.
                    var listener = new ConsoleTraceListener();
                    Trace.Listeners.Add(listener);

                    TraceListenerConsoleCount++;
                    EraseLicenseKey();
                    Trace.Listeners.Remove(listener);
                    break;
                }
            }
            return;
        }

        // 864,000,000,000 ticks at 100 ns each is 86,400 seconds, one day; a call within that span
        // of the last passing check returns without verifying, e.g. a pass at 09:00 covers calls
        // until 09:00 the next day.
        var now = DateTime.Now;
        // 10 天检测一次
        if (((now.Ticks - LastValidatedTicks) < 864000000000L))
            return;
        // Any license failure throws out of here and leaves LastValidatedTicks unchanged, so the
        // next call checks again.
        VerifyLicense(targetType);
    }

    // 在注册表中写入试用 License
    private static DateTime RefreshLicense()
    {
        try
        {
            // The trial key encodes its start time, which is now.
            var license = TrialLicenseCodec.CreateTrialLicense(DateTime.Now);

            // The registry types are reached by reflection; if Type.GetType cannot resolve them,
            // the null result throws inside the try and the method returns tick 0 like any other
            // failure.
            var field = Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
            var currentUser = field.GetValue(null);

            var methodInfo = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("CreateSubKey", new[] { typeof(string) });
            // CreateSubKey opens the key, or creates it if absent.
            var registryKey = methodInfo.Invoke(currentUser, new object[] { LicenseRegistryKey });

            var methodInfoSetValue = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("SetValue", new[] { typeof(string), typeof(string) });
            // The value is stored under the product version name, so a new major.minor version
            // starts a separate trial.
            methodInfoSetValue.Invoke(registryKey, new object[] { GetProductVersionString(), license });

            var close = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("Close");
            close.Invoke(registryKey, null);

            var message = new StringBuilder();
            message.Append(ThankYouMessage);
            message.Append("A free trial license key has been installed and will expire in 30 days. ");
            message.Append(PurchaseMessage);

            // Modal Info message: besides tracing it, a message box is attempted.
            WriteLicenseMessage(message.ToString(), TraceLevel.Info, true);
            // The returned time is the new trial start that callers count 30 days from.
            return DateTime.Now;
        }
        catch
        {
            // Tick 0 is the "no trial start" marker that RetreiveLicenseValidationTime and
            // GetRuntimeLicenseKey test for.
            return new DateTime(0);
        }
    }

    // 从注册表读取试用 License 的开始时间
    private static DateTime GetLastValidationLicenseTime()
    {
        try
        {
            string licenseKey = null;
            var field = Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
            var currentUser = field.GetValue(null);
            // currentUser.OpenSubKey(LicenseRegistryKey)
            var methodInfo = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("OpenSubKey", new[] { typeof(string) });
            // A missing key makes OpenSubKey give null; the later invoke on it then fails, and the
            // catch returns tick 0.
            var registryKey = methodInfo.Invoke(currentUser, new object[] { LicenseRegistryKey });

            // registryKey.GetValue(GetProductVersionString())
            var methodInfoGetValue = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("GetValue", new[] { typeof(string) });
            // The "as string" cast turns a value of another type into null, which is handled like
            // a missing value.
            licenseKey = methodInfoGetValue.Invoke(registryKey, new object[] { GetProductVersionString() }) as string;

            var close = Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("Close");
            close.Invoke(registryKey, null);
            // Only a value that is present is decoded to a start time; anything else yields tick
            // 0.
            if (licenseKey != null)
                return TrialLicenseCodec.ParseTrialLicense(licenseKey);
            return new DateTime(0);
        }
        catch (Exception)
        {
            return new DateTime(0);
        }
    }

    // 读取试用开始时间, 没有记录时可选择重新写入
    private static DateTime RetreiveLicenseValidationTime(bool refresh)
    {
        var validationTime = GetLastValidationLicenseTime();
        // Only an absent or unreadable start, with refresh set, writes a new trial; a stored
        // start, however old, is returned unchanged, so re-reading never resets it.
        if (validationTime.Ticks == 0 && refresh)
            return RefreshLicense();
        return validationTime;
    }

    // 保存运行时 License Key
    private static void EraseLicenseKey()
    {
        // Stores the key from GetRuntimeLicenseKey against LicensedComponent in the current
        // license context; an expired trial makes GetRuntimeLicenseKey throw, and that exception
        // leaves this method.
        LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(LicensedComponent), GetRuntimeLicenseKey());
    }

    // 基本检查
    private static void VerifyLicense(Type targetType)
    {
        // The search fills both of these: licInfo gets the file name of an assembly whose
        // .licenses resources were read, and refresh is set only when the key came from a loaded
        // assembly other than the entry one.
        var refresh = false;

        var licInfo = string.Empty;
        GetLicenseStringKeyValue(targetType, ref refresh, ref licInfo);
        // Judges CachedLicenseKey, which the search just filled, and throws on failure.
        GenerateExceptionInfo(targetType, refresh, licInfo);

    }

    // 从程序集中获取 License
    private static string GetLicenseKeyFromAssembly(Type targetType, Assembly assembly, ref string licFileName)
    {
        try
        {
            // GetAssemblyPath needs a usable code base; an assembly without one throws here and
            // the catch returns null.
            var assemblyFileinfo = new FileInfo(GetAssemblyPath(assembly));
            var resourceStreams = GetLicenseStreams(assemblyFileinfo.Name, assembly);
            foreach (var stream in resourceStreams)
            {
                // Set as soon as any .licenses stream is seen, even one with no matching key, so
                // licFileName can name an assembly that gave no key.
                licFileName = assemblyFileinfo.Name;
                // Streams are tried in resource order, and the first one that yields a key wins.
                var result = ParseLicenseKey(targetType, assemblyFileinfo.Name, stream);
                if (result != null)
                    return result;
            }
        } // 任何异常都 捕获
        catch
        {
        }
        return null;
    }

    private static string GetLicenseKeyFromCallingApps(Type targetType, ref string licFileName)
    {
        // Walks every loaded assembly, the entry assembly included, and returns the first key
        // found; licFileName is left as set by the last assembly examined that had a .licenses
        // resource.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++)
        {
            var assembly = assemblies[i];
            var licString = GetLicenseKeyFromAssembly(targetType, assembly, ref licFileName);
            if (licString != null)
                return licString;
        }
        return null;
    }

    private static string ParseLicenseKey(Type targetType, string assemblyName, Stream stream)
    {
        // 二进制解析器, 只允许 .licenses 资源中的类型
        var bf = new BinaryFormatter();
        // The binder limits deserialization to object[], Hashtable and string; any other type
        // stops with a SerializationException, which the caller's catch turns into "no key".
        bf.Binder = new LicenseResourceBinder();
        // A stream whose root is not an object[] leaves info null, and the index below then throws
        // into the caller's catch.
        object[] info = bf.Deserialize(stream) as object[];

        // 索引1 必须是 Hashtable
        if (!(info[1] is Hashtable))
            throw new LicenseException(targetType, null, "Expected serialized Hashtable not found.");
        // Keys are cast to string as they are enumerated; the first key whose text contains
        // LicensedComponent's full name supplies the license, and Hashtable enumeration order
        // decides between several matches.
        var hash = info[1] as Hashtable;
        foreach (string key in hash.Keys)
        {
            if (key.Contains(typeof(LicensedComponent).FullName))
            {
                var licenseKey = hash[key] as string;
                return licenseKey;
            }
        }
        return null;
    }

    private sealed class LicenseResourceBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Types are matched by full name only; the assembly name is not checked.
            if (typeName == typeof(object[]).FullName)
                return typeof(object[]);
            if (typeName == typeof(Hashtable).FullName)
                return typeof(Hashtable);
            if (typeName == typeof(string).FullName)
                return typeof(string);
            throw new SerializationException("Unexpected type in license resource: " + typeName);
        }
    }

    /// <summary>
    /// Returns false as soon as a loaded assembly's name starts with any listed prefix (web host,
    /// ASP.NET compiled code, web services, Azure role runtime, Visual Studio test tools, NUnit),
    /// and true otherwise; GetLicenseStringKeyValue stores the result in refresh, which decides
    /// whether GenerateExceptionInfo calls IsPremium.
    /// </summary>
    private static bool IsAspNet
    {
        get
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];
                // 根据程序集命名 来判断是不是 Web 或测试环境
                if (assembly.FullName.StartsWith("webdev.webhost", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("app_web", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("app_code", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("app_global", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("system.web.services", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("microsoft.windowsazure.serviceruntime", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("microsoft.visualstudio.qualitytools.", StringComparison.OrdinalIgnoreCase)
                    || assembly.FullName.StartsWith("nunit.core", StringComparison.OrdinalIgnoreCase)) // Needed for Unit testing
                    return false;
            }
            return true;
        }
    }

    private static string GetLicenseStringKeyValue(Type targetType, ref bool refresh, ref string licInfo)
    {
        // The entry assembly is searched first; it can be null, for instance when the process was
        // started from unmanaged code.
        if (CachedLicenseKey == null)
        {
            var entryAssembly = Assembly.GetEntryAssembly();

            // 先从程序入口的 License 资源中查找
            if (entryAssembly != null)
                CachedLicenseKey = GetLicenseKeyFromAssembly(targetType, entryAssembly, ref licInfo);
        }
        // 当没有获得 License 时, 查找所有已加载的程序集
        if (CachedLicenseKey == null)
        {
            // Only a key found among the other loaded assemblies sets refresh; a key from the
            // entry assembly leaves it false.
            CachedLicenseKey = GetLicenseKeyFromCallingApps(targetType, ref licInfo);
            if (CachedLicenseKey != null)
                refresh = IsAspNet;
        }
        if (CachedLicenseKey == null)
        {
            // Last resort under a PowerShell host: a runtime key is generated directly, which
            // throws when the trial has expired.
            CachedLicenseKey = GetPowerShellLicenseKey();
        }

        // The result also stays in CachedLicenseKey, which GenerateExceptionInfo reads.
        return CachedLicenseKey;
    }

    private static void LogWarningMessageAndThrowException(string message, int traceType)
    {
        try
        {
            // Windows Forms is loaded by full strong name, and MessageBox and its two enums are
            // found by simple type name; any failure, such as the assembly not loading, ends in
            // the empty catch and no box is shown.
            var assembly = Assembly.Load("System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Type type = null, type2 = null, type3 = null;
            foreach (var type4 in assembly.GetTypes()) // 循环程序集中的 类型
            {
                if (type4.Name == "MessageBox")
                    type = type4;
                else if (type4.Name == "MessageBoxButtons")
                    type2 = type4;
                else if (type4.Name == "MessageBoxIcon")
                    type3 = type4;
            }
            // MessageBox.Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            var methodInfo = type.GetMethod("Show", new Type[] { typeof(string), typeof(string), type2, type3 });
            if (methodInfo != null)
            {
                // Passes 0 for the buttons argument and traceType for the icon argument, with the
                // product name as caption.
                methodInfo.Invoke(null, new object[] { message, ProductName(), 0, traceType });
            }

        }
        catch (Exception)
        {
            // This will happen in Silverlight
        }
    }

    // 输出跟踪信息, 必要时显示提示框
    public static void WriteLicenseMessage(string message, TraceLevel traceLevel, bool modal)
    {
        // Error and Info messages can show a box when modal is set; Warning only traces, and other
        // levels do nothing.
        switch (traceLevel)
        {
            case TraceLevel.Error:
                Trace.TraceError(message);
                if (modal)
                    LogWarningMessageAndThrowException(message, 0x10);
                break;
            case TraceLevel.Warning:
                Trace.TraceWarning(message);
                break;
            case TraceLevel.Info:
                Trace.TraceInformation(message);
                if (modal)
                    LogWarningMessageAndThrowException(message, 0x40);
                break;
        }
    }

    // 使用开发者 License 生成运行时 Key, 否则使用试用 License
    internal static string GetRuntimeLicenseKey()
    {
        // Both branches start with the thank-you sentence.
        var message = new StringBuilder();
        message.Append(ThankYouMessage);
        try
        {
            // A DeveloperLicense that constructs without throwing counts as valid, and its key is
            // returned as is; any exception switches to the trial path.
            var license = new DeveloperLicense(Assembly.GetExecutingAssembly());
            message.Append("Accessing DeveloperLicense. Runtime License key (" + license.GetKeyValue() + ") generated.");
            WriteLicenseMessage(message.ToString(), TraceLevel.Info, false);
            return license.GetKeyValue();
        }
        catch (Exception)    // Not a valid developer license key. Trial or expiration case.
        {
            // With refresh true, a missing trial start is written as now, so the first run for a
            // user begins a trial with 30 days left.
            var expiresAt = RetreiveLicenseValidationTime(true);
            if (expiresAt.Ticks == 0) // Only primary person using the product will be able to create evaluation.
            {
                // If writing also failed, the start is taken as 23 days ago, leaving 30 - 23 = 7
                // days.
                var now = DateTime.Now;
                expiresAt = now.Subtract(new TimeSpan(23, 0, 0, 0));
            }

            // Usage is the time since the trial start, e.g. 12 days. Negative usage (a start in
            // the future) and more than 30 days both count as expired and throw.
            var totalUsage = DateTime.Now.Subtract(expiresAt);
            if (totalUsage.TotalDays < 0 || totalUsage.TotalDays > 30)
            {
                message.Append("Your free 30-day trial period has expired. A developer license is required to continue using this product. ");
                message.Append(PurchaseMessage);
                WriteLicenseMessage(message.ToString(), TraceLevel.Error, true);
                throw new BriderixLicenseException(message.ToString());
            }
            // Encodes the trial start held in expiresAt; GenerateExceptionInfo later decodes it
            // and adds 30 days.
            var evalString = TrialLicenseCodec.CreateTrialLicense(expiresAt);

            // The cast truncates, so 12.6 days used shows 30 - 12 = 18 days remaining.
            message.Append("Your free 30-day trial period has " + (30 - (int)totalUsage.TotalDays) + " day(s) remaining. ");
            message.Append(PurchaseMessage);
            WriteLicenseMessage(message.ToString(), TraceLevel.Info, false);
            return evalString;
        }
    }

    internal static string GetPowerShellLicenseKey()
    {
        // Any loaded assembly named like a PowerShell host triggers key generation; otherwise null
        // is returned and no key is found.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length; i++)
        {
            var assembly = assemblies[i];
            if (assembly.FullName.StartsWith("powershell_ise", StringComparison.OrdinalIgnoreCase)
                || assembly.FullName.StartsWith("microsoft.powershell.consolehost", StringComparison.OrdinalIgnoreCase))
            {
                var licString = GetRuntimeLicenseKey();
                return licString;
            }
        }
        return null;
    }

    internal static string PurchaseMessage
    {
        get
        {
            // Built on each read, so PurchaseUrl is re-evaluated every time.
            return "Visit " + PurchaseUrl + " to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.";
        }
    }

    internal static string ThankYouMessage
    {
        get
        {
            return "Thank you for using " + ProductName() + ". ";
        }
    }

    internal static String PurchaseUrl
    {
        get
        {
            // The build configuration string of this assembly selects a product page.
            var configuration = GetBuildConfiguration();
            if (configuration != null)
            {
                // Configuration codes map to an index; codes that share a page (3010 and 3011,
                // 3550 and 3555) reach the same return. A null or unlisted configuration gives the
                // general site.
                var productsToUrl = new Dictionary<string, int>(10)
                {
                    {"3010", 0},
                    {"3011", 1},
                    {"3020", 2},
                    {"3030", 3},
                    {"3040", 4},
                    {"3080", 5},
                    {"3122", 6},
                    {"3130", 7},
                    {"3550", 8},
                    {"3555", 9},
                };

                int value;
                if (productsToUrl.TryGetValue(configuration, out value))
                {
                    switch (value)
                    {
                        case 0:
                        case 1: // sockets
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

    private static bool TryCreateLicenseKey()
    {
        try
        {
            // Reports only whether a DeveloperLicense can be built for this assembly; the object
            // itself is discarded.
            var developerLicense = new DeveloperLicense(Assembly.GetExecutingAssembly());
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 检查 License 并生成提示信息
    private static void GenerateExceptionInfo(Type targetType, bool refresh, string licenseString)
    {
        var message = new StringBuilder();
        // When no source gave a key, an Error box is attempted and a BriderixLicenseException is
        // thrown.
        if (CachedLicenseKey == null)
        {
            message.Append("No license found. Please add the line \"" + GetLicxEntry(targetType) + "\" to the top level project's licenses.licx file and recompile. Refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");
            message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");

            WriteLicenseMessage(message.ToString(), TraceLevel.Error, true);
            throw new BriderixLicenseException(message.ToString());
        }
        // Keys starting with TRIAL carry a start time; all others are treated as product keys.
        if (CachedLicenseKey.StartsWith("TRIAL"))
        {
            var expiresAt = TrialLicenseCodec.ParseTrialLicense(CachedLicenseKey);
            // diff is the time left until the start plus 30 days, e.g. a start 10 days ago gives
            // 20. Below 0 means expired and above 30 means a future start; both throw a
            // LicenseException.
            var days30 = expiresAt.AddDays(30);
            var diff = days30.Subtract(DateTime.Now);
            if (diff.TotalDays < 0 || diff.TotalDays > 30)
            {
                message.AppendLine(ThankYouMessage + "Your free 30-day trial license has expired.");
                message.AppendLine();
                message.Append(PurchaseMessage);
                WriteLicenseMessage(message.ToString(), TraceLevel.Error, true);
                throw new LicenseException(targetType, null, message.ToString());
            }
            else
                message.Append(ThankYouMessage);
            // The cast truncates, so 19.9 days left shows 19; the count is traced as a Warning
            // with no box.
            message.Append(string.Format("Your free 30-day trial license has {0} day(s) remaining.", ((int)diff.TotalDays).ToString("D")));
            WriteLicenseMessage(message.ToString(), TraceLevel.Warning, false);
        }
        else
        {
            var test = new ProductLicense(CachedLicenseKey);
            // The premium test runs only when refresh is set, that is, when the key came from a
            // non-entry assembly and IsAspNet found none of its listed hosts.
            if (refresh && !test.IsPremium())
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                // 程序的总入口
                if (entryAssembly != null)
                {
                    var fileinfo = new FileInfo(GetAssemblyPath(entryAssembly));
                    // When the current license context's type is nested in a type named
                    // licenseinterophelper, the message asks for a License.Set call; otherwise it
                    // asks for a licx entry.
                    if (LicenseManager.CurrentContext.GetType().ReflectedType != null && LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenseinterophelper", StringComparison.OrdinalIgnoreCase))
                        message.Append("License.Set(String licenseKey) must be called before using this product. A free 30-day trial license key is available at http://vendor.example/trial or a developer license can be purchased at " + PurchaseUrl + ".");
                    else
                    {
                        message.Append("The project creating " + fileinfo.Name + " does not contain a licenses.licx with an entry for " + ProductName());
                        message.Append(". Please add the line \"" + GetLicxEntry(targetType) + "\" to that project's licenses.licx file. ");
                        message.Append("If this is not possible, an Extended Distribution License is required to distribute " + ProductName());
                        message.Append(" with " + licenseString + ".");
                        message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");
                    }
                }
                else
                {
                    // With no entry assembly, the message names the file held in licenseString.
                    message.Append("The developer license found in ");
                    message.Append(licenseString);
                    message.Append(" is not an Extended Distribution License, which is required to distribute ");
                    message.Append(ProductName());
                    message.Append(" with your developed interface (API).");
                    message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");
                }
                // If a developer license exists here, the message is only traced; otherwise it is
                // thrown as a LicensePluginException.
                if (TryCreateLicenseKey())
                    WriteLicenseMessage(message.ToString(), TraceLevel.Info, false);
                else
                    throw new LicensePluginException(message.ToString());

            }
        }
        // Runs for every key that passed the checks above.
        VerifyDotNetFramework();

        var now = DateTime.Now;
        // Recorded last, so only a fully passing check starts the one-day skip in CheckLicense.
        LastValidatedTicks = now.Ticks;
    }

    // CLR 主版本号为 5 或更高时抛出异常
    private static void VerifyDotNetFramework()
    {
        // Only the major version counts: .NET Framework 4.x reports 4 and passes, while a runtime
        // reporting 5 or higher throws PlatformNotSupportedException.
        var version = Environment.Version.Major;
        if (version < 5)
            return;
        var errorMessage = ProductName() + " not compatible with CLR version " + Environment.Version.ToString() + ".\r\n\r\nPlease visit www.vendor.example or email sales@vendor.example to obtain the latest version of this product. Subscription holders may upgrade their product by logging into the Briderix Customer Center (www.vendor.example/CustomerCenter) or by calling Briderix at 555.010.0100.";
        throw new PlatformNotSupportedException(errorMessage);
    }

    // licenses.licx 中的条目: 类型全名, 程序集名
    internal static string GetLicxEntry(Type type)
    {
        var fileinfo = new FileInfo(GetAssemblyPath(Assembly.GetExecutingAssembly()));
        // Drops the last four characters of the file name, e.g. "Briderix.dll" becomes "Briderix",
        // and joins it to the type's full name with ", ".
        return type.FullName + ", " + fileinfo.Name.Substring(0, fileinfo.Name.Length - 4);
    }

    // 获取程序集 描述 : Asm.Product
    internal static string ProductName()
    {
        // Reads this assembly's AssemblyProduct value, which appears in every message and in the
        // registry value name.
        var productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
        return productAttribute.Product;
    }

    // 产品名 + 主版本.次版本
    internal static string GetProductVersionString()
    {
        var verion = Assembly.GetExecutingAssembly().GetName().Version;
        return ProductName() + " " + verion.Major + "." + verion.Minor;
    }

    // 程序集文件的本地路径
    internal static string GetAssemblyPath(Assembly assembly)
    {
        // EscapedCodeBase is a file URI, and LocalPath unescapes it into a file system path.
        var file = new Uri(assembly.EscapedCodeBase);
        return file.LocalPath;
    }

    // 获取程序集 配置 : AssemblyConfiguration
    internal static string GetBuildConfiguration()
    {
        // Read by PurchaseUrl to pick the product page.
        var configuration = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyConfigurationAttribute));
        return configuration.Configuration;
    }

    // 从程序集文件获取 .licenses 资源
    private static List<Stream> GetLicenseStream(FileInfo fileinfo)
    {
        // Loads the assembly from the file path before reading its resources.
        var currentAssembly = Assembly.LoadFrom(fileinfo.FullName);
        return GetLicenseStreams(fileinfo.Name, currentAssembly);
    }

    // 从特定的程序集获取 .licenses 资源
    internal static List<Stream> GetLicenseStreams(string fileName, Assembly currentAssembly)
    {
        var list = new List<Stream>();
        try
        {
            var resources = currentAssembly.GetManifestResourceNames();
            foreach (var r in resources)
            {
                // Only resource names ending in .licenses, in any case, are kept; the streams are
                // returned open for the caller.
                if (!r.EndsWith(".licenses", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(currentAssembly.GetManifestResourceStream(r));
            }
        }
        catch { }
        // After any error while listing, the streams collected so far are returned.
        return list;
    }

    // 由计算机名计算哈希值
    internal static uint GetMachineHash()
    {
        try
        {
            // 获取 当前 系统的 MachineName: 全大写
            var hostName = Environment.MachineName.Trim().ToUpper();
            // HashAlgorithm.Create() with no name returns the platform's default hash algorithm.
            using (var hash = HashAlgorithm.Create())
            {
                var hashBytes = hash.ComputeHash(Encoding.UTF8.GetBytes(hostName));
                // The first four digest bytes are packed big-endian, so bytes 0x12 0x34 0x56 0x78
                // give 0x12345678.
                var hashCode = ((uint)hashBytes[0] << 24) + ((uint)hashBytes[1] << 16) + ((uint)hashBytes[2] << 8) + hashBytes[3];
                return hashCode;
            }
        }
        catch { } // Ignore exception
        // Any failure yields this fixed value instead of a hash.
        return 123456789;
    }
}
