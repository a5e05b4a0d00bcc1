/*
 * Enforces licensing for the components in this library. CheckLicense is the entry point and
 * receives a component type. It records that type's assembly in ProductAssembly, which the product
 * name, version, build configuration and developer-license lookups all read afterwards. At design
 * time it only saves a runtime key, and only while an assembly named "lc" is loaded. At run time,
 * FindLicenseKey searches embedded .licenses resources (the entry assembly, then every loaded
 * assembly, then a PowerShell fallback) and caches the result in CachedLicenseKey.
 * AuthenticateLicense then judges that key as a trial or product key, and a pass stamps
 * LastCheckTicks so run-time checks within the next day return early. Trial dates live in a
 * per-user registry value reached through reflection, and user-facing text goes through Message.
 */
using Briderix;

namespace Briderix.Common
{
	internal class LicenseManager
	{
		/// <summary>
		/// Subkey under HKEY_CURRENT_USER that InstallTrialKey writes and ReadTrialKeyDate reads.
		/// The value inside it is named by GetProductVersionString, so each major.minor product
		/// version keeps its own trial key.
		/// </summary>
		private const System.String RegistryKeyPath = @"SOFTWARE\Briderix\PowerTCP\License";
		internal const System.String SupportContactText = "\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.";
		internal const System.String TrialUrl = "http://vendor.example/trial";
		/// <summary>
		/// Once this is non-null, FindLicenseKey skips all of its searches. AuthenticateLicense
		/// reads this field directly rather than taking a value returned to it.
		/// </summary>
		internal static System.String CachedLicenseKey = null;
		/// <summary>
		/// DateTime ticks of the last fully successful AuthenticateLicense. It stays zero until
		/// then, so the first run-time check always verifies.
		/// </summary>
		internal static System.Int64 LastCheckTicks;
		/// <summary>
		/// The assembly of the component type last checked: it names the product, its version,
		/// build configuration and developer license.
		/// </summary>
		internal static System.Reflection.Assembly ProductAssembly = typeof(LicenseManager).Assembly;
		/// <summary>
		/// Incremented once the design-time key has been saved. Any non-zero value makes later
		/// design-time CheckLicense calls return immediately.
		/// </summary>
		private static System.Int32 DesignTimeCheckCount;
		#region Contructor

		private LicenseManager()
		{
			// Private constructor to block constructor calls.
		}

		#endregion

		#region Authentication Methods

		/// <summary>
		/// ProductAssembly is set first because every product name, version and developer-license
		/// lookup that follows reads it. Under the interop helper context the license is verified
		/// at once, and control still falls through to the later branches. A successful
		/// verification there stamps LastCheckTicks, so the run-time branch then returns early
		/// instead of verifying a second time.
		/// </summary>
		internal static void CheckLicense(System.Type type)
		{
			LicenseManager.ProductAssembly = type.Assembly;
			//
			// Allow User Control preview and In-Place activation in VS.NET 2005
			//
			bool isInteropHelper = false;
			// ReflectedType is non-null only when the context's class is nested in another type.
			// The guard keeps the name comparison from dereferencing null, and the comparison
			// ignores case.
			if (System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType != null)
			{
				isInteropHelper = System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenSEINTEROPHELPER", System.StringComparison.OrdinalIgnoreCase);
			}

			if (isInteropHelper)
			{
				LicenseManager.VerifyLicense(type);
			}

			// Altova Visual Integration and other IDEs use WinForms Designers.
			if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
			{
				if (LicenseManager.DesignTimeCheckCount > 0)
				{
					// We already know the license is verified.
					return;
				}

				// A design-time key is saved only when a loaded assembly's full name begins with
				// "lc,". If none matches, the method returns without counting, so the next
				// design-time call scans the assemblies again.
				foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.FullName.StartsWith("lc,", System.StringComparison.OrdinalIgnoreCase))
					{
						// The console listener exists only while the key is generated, so trace
						// output from that step reaches the console. Removing it afterwards leaves
						// the shared Trace.Listeners collection as it was.
						System.Diagnostics.ConsoleTraceListener listener = new System.Diagnostics.ConsoleTraceListener();
						System.Diagnostics.Trace.Listeners.Add(listener);
						// The counter is raised before the key is saved, so later design-time
						// calls skip the scan even if saving throws.
						LicenseManager.DesignTimeCheckCount++;
						LicenseManager.SaveDesignTimeLicenseKey();
						System.Diagnostics.Trace.Listeners.Remove(listener);
						return;
					}
				}
				return;
			}

			// Skip the run-time check if we've done the verification process within the past day.
			// This is a general performance enhancement for larger projects.
			System.DateTime now = System.DateTime.Now;
			// 864000000000 ticks is one day: 10,000,000 ticks per second times 86,400 seconds. A
			// check nine hours after the last success differs by 324,000,000,000 ticks, which is
			// below the limit, so the method returns without verifying.
			if (now.Ticks - LicenseManager.LastCheckTicks < 864000000000l)
			{
				return;
			}

			LicenseManager.VerifyLicense(type);
		}

		/// <summary>
		/// Writes a trial key built from the current time, shows an information box, and returns
		/// the current time as the trial start. Any failure in key creation, registry access or the
		/// message returns a DateTime of tick 0, which callers read as "no trial date".
		/// </summary>
		private static System.DateTime InstallTrialKey()
		{
			// Attempt to save registry file (install trial key)
			try
			{
				// The key is built before any registry access, so a failure here also lands in the
				// catch and yields tick 0.
				System.String key = TrialKey.CreateTrialKey(System.DateTime.Now);

				// Dynamic access to the Registry.CurrentUser property for partially trusted applications.
				System.Reflection.FieldInfo field = System.Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
				object currentUser = field.GetValue(null);

				// Dynamic access to the RegistryKey.CreateSubKey(string) method for partially trusted applications.
				System.Reflection.MethodInfo createSubKey = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("CreateSubKey", new System.Type[] { typeof(System.String) });
				// CreateSubKey opens the subkey when it already exists, and SetValue replaces an
				// existing value, so a reinstall overwrites the old trial key in place.
				object registryKey = createSubKey.Invoke(currentUser, new object[] { LicenseManager.RegistryKeyPath });

				// Dynamic access to the RegistryKey.SetValue(string, string) method for partially trusted applications.
				System.Reflection.MethodInfo setValue = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("SetValue", new System.Type[] { typeof(System.String), typeof(System.String) });
				setValue.Invoke(registryKey, new object[] { LicenseManager.GetProductVersionString(), key });

				// Dynamic access to the RegistryKey.Close() method for partially trusted applications.
				System.Reflection.MethodInfo close = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("Close");
				close.Invoke(registryKey, null);

				System.Text.StringBuilder message = new System.Text.StringBuilder();
				message.Append(LicenseManager.ThankYouMessage);
				message.Append("A free trial license key has been installed and will expire in 30 days. ");
				message.Append(LicenseManager.PurchaseMessage);
				LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Info, true);
				// The returned time is read after the modal message box closes, so it can lie
				// slightly later than the time encoded in the stored key.
				return System.DateTime.Now;
			}
			catch
			{
				// Don't let registry write errors stop the program's authentication process.
				return new System.DateTime(0);
			}
		}

		/// <summary>
		/// Returns the date parsed from the stored trial key, or tick 0 when the value is absent.
		/// When the subkey is missing, OpenSubKey yields null and the GetValue invoke throws, which
		/// the catch also turns into tick 0.
		/// </summary>
		private static System.DateTime ReadTrialKeyDate()
		{
			try
			{
				System.String value = null;

				// Dynamic access to the Registry.CurrentUser property for partially trusted applications.
				System.Reflection.FieldInfo field = System.Type.GetType("Microsoft.Win32.Registry").GetField("CurrentUser");
				object currentUser = field.GetValue(null);

				// Dynamic access to the RegistryKey.OpenSubKey(string) method for partially trusted applications.
				System.Reflection.MethodInfo openSubKey = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("OpenSubKey", new System.Type[] { typeof(System.String) });
				object registryKey = openSubKey.Invoke(currentUser, new object[] { LicenseManager.RegistryKeyPath });

				// Dynamic access to the RegistryKey.GetValue(String) method for partially trusted applications.
				System.Reflection.MethodInfo getValue = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("GetValue", new System.Type[] { typeof(System.String) });
				value = getValue.Invoke(registryKey, new object[] { LicenseManager.GetProductVersionString() }) as System.String;

				// Dynamic access to the RegistryKey.Close() method for partially trusted applications.
				System.Reflection.MethodInfo close = System.Type.GetType("Microsoft.Win32.RegistryKey").GetMethod("Close");
				close.Invoke(registryKey, null);
				if (value == null)
				{
					return new System.DateTime(0);
				}
				else
				{
					// GetRuntimeLicenseKey counts the 30 trial days from the date returned here.
					return TrialKey.ParseTrialExpiry(value);
				}
			}
			catch (System.Exception)
			{
				// Don't let registry read errors stop the program's authentication process.
				return new System.DateTime(0);
			}
		}

		/// <summary>
		/// Tick 0 means no readable trial key. With allowAltTrialKeys true, a new key is installed
		/// and its start time returned. With false, or when the install fails, tick 0 is passed on.
		/// </summary>
		private static System.DateTime GetTrialStartDate(System.Boolean allowAltTrialKeys)
		{
			System.DateTime trialDate = LicenseManager.ReadTrialKeyDate();
			if (trialDate.Ticks == 0 && allowAltTrialKeys)
			{
				// Invalid registry -- reinstall
				return LicenseManager.InstallTrialKey();
			}
			return trialDate;
		}

		/// <summary>
		/// The key is saved under LicensedComponent rather than the checked component's type, so
		/// one saved key serves every component. ReadLicenseFromResource later looks for entries
		/// naming that same type.
		/// </summary>
		private static void SaveDesignTimeLicenseKey()
		{
			// This is used to eliminate dependency of ComponentModel.Design.Runtime.DesigntimeLicenseContext within this assembly.
			System.ComponentModel.LicenseManager.CurrentContext.SetSavedLicenseKey(typeof(LicensedComponent), LicenseManager.GetRuntimeLicenseKey());
		}

		/// <summary>
		/// FindLicenseKey's return value is not used here. It fills CachedLicenseKey, which
		/// AuthenticateLicense reads itself. checkRedistribution starts false and turns true only
		/// for a key found by the whole-domain scan outside the excluded environments.
		/// licenseSource names the file examined.
		/// </summary>
		private static void VerifyLicense(System.Type type)
		{
			System.Boolean checkRedistribution = false;
			System.String licenseSource = System.String.Empty;
			LicenseManager.FindLicenseKey(type, ref checkRedistribution, ref licenseSource);

			// Authenticate the constructed license key.
			LicenseManager.AuthenticateLicense(type, checkRedistribution, licenseSource);
		}

		/// <summary>
		/// Any failure, including the LicenseException from a malformed resource, is swallowed and
		/// ends the search of this assembly with null, so the caller moves on. licenseSource is set
		/// before each read, so it names the last file examined whether or not a key came from it.
		/// </summary>
		private static System.String FindLicenseInAssembly(System.Type type, System.Reflection.Assembly assembly, ref System.String licenseSource)
		{
			try
			{
				System.IO.FileInfo file = new System.IO.FileInfo(LicenseManager.GetAssemblyPath(assembly));
				
				System.Collections.Generic.List<System.IO.Stream> streams = LicenseManager.GetLicenseResourceStreams(file.Name, assembly);

				foreach (System.IO.Stream stream in streams)
				{
					licenseSource = file.Name;
					System.String key = LicenseManager.ReadLicenseFromResource(type, file.Name, stream);
					if (key != null)
					{
						return key;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		private static System.String FindLicenseInAppDomain(System.Type type, ref System.String licenseSource)
		{
			// Assemblies are tried in GetAssemblies order, and the first one yielding a key wins.
			foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				System.String key = LicenseManager.FindLicenseInAssembly(type, assembly, ref licenseSource);
				if (key != null)
				{
					return key;
				}
			}
			return null;
		}

		/// <summary>
		/// If deserialization yields something other than an object array, or an array with fewer
		/// than two elements, the content[1] access throws. FindLicenseInAssembly catches that, the
		/// same as the LicenseException.
		/// </summary>
		private static System.String ReadLicenseFromResource(System.Type type, System.String fileName, System.IO.Stream stream)
		{
			// The embedded license object (.licenses) is a serialized System.Object array.
			// Its second element is a System.Collections.Hashtable holding the license keys associated with an assembly.
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			// The binder limits the stream to a few mscorlib types and throws for any other.
			// Returning null from BindToType lets the formatter resolve an allowed type itself.
			formatter.Binder = new LicenseResourceBinder();
			object[] content = formatter.Deserialize(stream) as object[];

			// Validate the name of the hashtable object type.
			if (!(content[1] is System.Collections.Hashtable))
			{
				throw new System.ComponentModel.LicenseException(type, null, "Expected serialized Hashtable not found.");
			}

			System.Collections.Hashtable licenses = content[1] as System.Collections.Hashtable;

			// Entries match when they contain LicensedComponent's full name as a substring, and
			// the first match returns. Hashtable key order is unspecified, so when several entries
			// match, which one wins is not fixed. A non-string value gives null, and the caller
			// then tries the next stream.
			foreach (System.String entry in licenses.Keys)
			{
				if (entry.Contains(typeof(LicensedComponent).FullName))
				{
					System.String key = licenses[entry] as System.String;
					return key;
				}
			}
			return null;
		}

		/// <summary>
		/// The accepted names are the object array, Hashtable, string and comparer types that make
		/// up a .licenses stream. A null or non-mscorlib assembly name is rejected.
		/// </summary>
		private sealed class LicenseResourceBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override System.Type BindToType(System.String assemblyName, System.String typeName)
			{
				if (assemblyName != null && assemblyName.StartsWith("mscorlib,", System.StringComparison.OrdinalIgnoreCase)
					&& (typeName == "System.Collections.Hashtable" || typeName == "System.String" || typeName == "System.Object[]" || typeName == "System.OrdinalComparer"))
				{
					return null;
				}
				throw new System.Runtime.Serialization.SerializationException("Unexpected type in license resource: " + typeName);
			}
		}

		/// <summary>
		/// Returns false as soon as any loaded assembly's name starts with one of the listed
		/// prefixes, which cover web development hosts, compiled web application code, web services
		/// and test runners. Otherwise it returns true.
		/// </summary>
		private static System.Boolean IsRedistributionCheckRequired
		{
			get
			{
				// Check to see if executing within a web server development environment.
				foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.FullName.StartsWith("webdev.webhost", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_web", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_code", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("app_global", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("system.web.services", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("microsoft.windowsazure.serviceruntime", System.StringComparison.OrdinalIgnoreCase) || assembly.FullName.StartsWith("microsoft.visualstudio.qualitytools.", System.StringComparison.OrdinalIgnoreCase))
					{
						return false; // Executing Open-Source Web Server (.NET Development Server) environment.
					}

					if (assembly.FullName.StartsWith("nunit.core", System.StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// The stages run from cheapest to most costly: the entry assembly, then every loaded
		/// assembly, then the PowerShell fallback. GetEntryAssembly can be null, for example when
		/// the process is started from unmanaged code, and then only the later stages run. Only a
		/// key found by the whole-domain scan sets checkRedistribution, and a key already cached
		/// leaves licenseSource empty.
		/// </summary>
		private static System.String FindLicenseKey(System.Type type, ref System.Boolean checkRedistribution, ref System.String licenseSource)
		{
			// The license key is cached after it has been found.
			if (CachedLicenseKey == null)
			{
				// Search the entry assembly for the license
				System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
				if (entryAssembly != null)
				{
					CachedLicenseKey = LicenseManager.FindLicenseInAssembly(type, entryAssembly, ref licenseSource);
				}
			}

			// Search more thoroughly (costly)
			if (CachedLicenseKey == null)
			{
				// This scan includes the entry assembly again, so a resource that failed to read
				// there is read a second time.
				CachedLicenseKey = LicenseManager.FindLicenseInAppDomain(type, ref licenseSource);
				if (CachedLicenseKey != null)
				{
					checkRedistribution = LicenseManager.IsRedistributionCheckRequired;
				}
			}

			// Allow runtime (End-User) installation of trial key for evaluation purposes.
			if (CachedLicenseKey == null)
			{
				// This can throw when the trial period has expired, because GetRuntimeLicenseKey
				// is called inside.
				CachedLicenseKey = LicenseManager.GetPowerShellLicenseKey();
			}

			return CachedLicenseKey;
		}

		#endregion
		#region Message Methods

		/// <summary>
		/// The caption is the product name, and the buttons argument 0 asks for a plain OK button.
		/// Any failure, such as a missing Windows Forms assembly or a process with no desktop, is
		/// swallowed silently.
		/// </summary>
		private static void ShowMessageBox(System.String message, System.Int32 icon)
		{
			try
			{
				// Execute the Windows.Forms.MessageBox dynamically.
				// This allows for Console and ASP applications to execute this method without
				// a dependancy on the System.Windows.Forms assembly.
				System.Reflection.Assembly formsAssembly = System.Reflection.Assembly.Load("System.Windows.Forms, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
				System.Type messageBoxType = null;
				System.Type buttonsType = null;
				System.Type iconType = null;
				// Dynamic access to the MessageBox for Partially Trusted applications.
				foreach (System.Type candidate in formsAssembly.GetTypes())
				{
					// Types are matched by simple name across the whole assembly, so when names
					// repeat, the last one found wins.
					if (candidate.Name == "MessageBox")
					{
						messageBoxType = candidate;
					}
					else if (candidate.Name == "MessageBoxButtons")
					{
						buttonsType = candidate;
					}
					else if (candidate.Name == "MessageBoxIcon")
					{
						iconType = candidate;
					}
				}

				// If MessageBox was not found, messageBoxType is null and this call throws, which
				// the catch absorbs.
				System.Reflection.MethodInfo show = messageBoxType.GetMethod("Show", new System.Type[] { typeof(System.String), typeof(System.String), buttonsType, iconType });
				if (show != null)
				{
					show.Invoke(null, new object[] { message, LicenseManager.GetProductName(), 0, icon });
				}
			}
			catch (System.Exception)
			{
				// Could not display message box.
			}
		}

		/// <summary>
		/// Only Error and Info can produce a message box, and only when showMessageBox is true.
		/// Warning and any other level do nothing, and no level writes a trace or a log entry.
		/// </summary>
		public static void Message(System.String message, System.Diagnostics.TraceLevel level, System.Boolean showMessageBox)
		{
			switch (level)
			{
				case System.Diagnostics.TraceLevel.Error:
					if (showMessageBox)
					{
						LicenseManager.ShowMessageBox(message, 16); // MessageBoxIcon.Error
					}
					break;
				case System.Diagnostics.TraceLevel.Info:
					if (showMessageBox)
					{
						LicenseManager.ShowMessageBox(message, 64); //MessageBoxIcon.Information
					}
					break;
				case System.Diagnostics.TraceLevel.Warning:
					// Unhandled.
					break;
			}
		}
		#endregion

		#region License Processing Methods

		/// <summary>
		/// If a developer license can be constructed for ProductAssembly, its key is returned.
		/// Otherwise a trial key is produced from the registry trial start date, or an error box is
		/// shown and an exception thrown once the 30 days are over.
		/// </summary>
		internal static System.String GetRuntimeLicenseKey()
		{
			System.Text.StringBuilder message = new System.Text.StringBuilder();
			message.Append(LicenseManager.ThankYouMessage);

			try
			{
				// Check if the signature can be found - an exception is thrown if it's not.
				DeveloperLicense developerLicense = new DeveloperLicense(LicenseManager.ProductAssembly);

				// Return the VerifiedLicense
				message.Append("Accessing DeveloperLicense. Runtime License key (" + developerLicense.GetLicenseKey() + ") generated.");
				LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Info, false);
				return developerLicense.GetLicenseKey();
			}
			catch (System.Exception)
			{
				// Tick 0 here means the registry could be neither read nor written. The start is
				// then set 23 days back, so elapsed becomes 23 and the user is told 30 - 23 = 7
				// days remain.
				System.DateTime trialStart = LicenseManager.GetTrialStartDate(true);
				if (trialStart.Ticks == 0)
				{
					trialStart = System.DateTime.Now.Subtract(new System.TimeSpan(23, 0, 0, 0));
				}

				System.TimeSpan elapsed = System.DateTime.Now.Subtract(trialStart);
				// A negative elapsed time means the stored start lies in the future, for example
				// after the clock was set back. That case is treated like an expired trial.
				if (elapsed.TotalDays < 0 || elapsed.TotalDays > 30)
				{
					// We're evaluation period has expired.
					message.Append("Your free 30-day trial period has expired. A developer license is required to continue using this product. ");
					message.Append(LicenseManager.PurchaseMessage);
					LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Error, true);

					throw new BriderixLicenseException(message.ToString());
				}

				System.String key = TrialKey.CreateTrialKey(trialStart);

				// The days are truncated before subtracting. An elapsed time of 12.6 days reports
				// 30 - 12 = 18, and exactly 30.0 days passes the check above and reports 0.
				message.Append("Your free 30-day trial period has " + (30 - (System.Int32)elapsed.TotalDays).ToString() + " day(s) remaining. ");
				message.Append(LicenseManager.PurchaseMessage);
				LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Info, false);
				return key;
			}
		}

		/// <summary>
		/// Returns null unless a PowerShell host assembly is loaded. A null result makes
		/// AuthenticateLicense report a missing license.
		/// </summary>
		internal static System.String GetPowerShellLicenseKey()
		{
			foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				if (     assembly.FullName.StartsWith("powershell_ise", System.StringComparison.OrdinalIgnoreCase)
					  || assembly.FullName.StartsWith("microsoft.powershell.consolehost", System.StringComparison.OrdinalIgnoreCase))
				{
					// Executing within a Powershell context -- issue a temporary license until registry is loaded.
					return LicenseManager.GetRuntimeLicenseKey();
				}
			}
			return null;
		}

		/// <summary>
		/// Maps the build configuration string of ProductAssembly to an index through the table
		/// shared on MediaTypeRegistry.ProductIds, then to a product page. A configuration not in
		/// the table falls through to the general site. The table is built on first use and reused
		/// by later calls.
		/// </summary>
		internal static System.String ProductUrl
		{
			get
			{
				System.String key;
				if ((key = LicenseManager.GetBuildConfiguration()) != null)
				{
					System.Collections.Generic.Dictionary<System.String, System.Int32> dictionary = MediaTypeRegistry.ProductIds;
					if (dictionary == null)
					{
						System.Collections.Generic.Dictionary<System.String, System.Int32> hashtable = new System.Collections.Generic.Dictionary<System.String, System.Int32>(10);
						hashtable.Add("3010", 0);
						hashtable.Add("3011", 1);
						hashtable.Add("3020", 2);
						hashtable.Add("3030", 3);
						hashtable.Add("3040", 4);
						hashtable.Add("3080", 5);
						hashtable.Add("3122", 6);
						hashtable.Add("3130", 7);
						hashtable.Add("3550", 8);
						hashtable.Add("3555", 9);
						MediaTypeRegistry.ProductIds = hashtable;
					}

					System.Int32 val;
					if (MediaTypeRegistry.ProductIds.TryGetValue(key, out val))
					{
						// Indexes 0 and 1 share one page, and so do 8 and 9.
						switch (val)
						{
							case 0:
							case 1:
								{
									return "https://vendor.example/products/powertcp-sockets-for-net";
								}

							case 2:
								{
									return "https://vendor.example/products/powertcp-emulation-for-net";
								}

							case 3:
								{
									return "https://vendor.example/products/powertcp-ftp-for-net";
								}

							case 4:
								{
									return "https://vendor.example/products/powertcp-mail-for-net";
								}

							case 5:
								{
									return "https://vendor.example/products/powertcp-telnet-for-net";
								}

							case 6:
								{
									return "https://vendor.example/products/powertcp-zip-compression-for-net";
								}

							case 7:
								{
									return "https://vendor.example/products/powertcp-ssh-and-sftp-for-net";
								}

							case 8:
							case 9:
								{
									return "https://vendor.example/products/powersnmp-for-net";
								}
						}
					}
				}

				return "https://vendor.example";
			}
		}

		internal static System.String PurchaseMessage
		{
			get
			{
				return "Visit " + LicenseManager.ProductUrl + " to purchase a Developer License, or contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.";
			}
		}

		internal static System.String ThankYouMessage
		{
			get
			{
				// The product name comes from ProductAssembly, so it reflects the component type
				// passed to the latest CheckLicense.
				return "Thank you for using " + LicenseManager.GetProductName() + ". ";
			}
		}

		/// <summary>
		/// Checks if a Developer License is installed.
		/// </summary>
		private static System.Boolean IsDeveloperLicenseInstalled()
		{
			// Constructing the license is the whole test: the object is discarded, and any
			// exception counts as no developer license installed.
			try
			{
				new DeveloperLicense(LicenseManager.ProductAssembly);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// A missing key shows an error box and throws. A key starting with "TRIAL" is checked
		/// against its 30-day window. Any other key is parsed as a ProductLicense and, when
		/// required, checked for redistribution. LastCheckTicks is stamped only after all of these
		/// and the CLR check pass, so any exception leaves the next call to verify again.
		/// </summary>
		private static void AuthenticateLicense(System.Type type, System.Boolean checkRedistribution, System.String licenseSource)
		{
			System.Text.StringBuilder message = new System.Text.StringBuilder();

			// No license key was found.
			if (CachedLicenseKey == null)
			{
				// This is the same nested-context test CheckLicense uses. Under that context the
				// user is told to set a key in code rather than edit licenses.licx.
				System.Boolean isInteropHelper = System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType != null
					&& System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenSEINTEROPHELPER", System.StringComparison.OrdinalIgnoreCase);

				if (isInteropHelper)
				{
					message.Append("License.Set(String licenseKey) must be called before using this product. A free 30-day trial license key is available at http://vendor.example/trial or a developer license can be purchased at " + LicenseManager.ProductUrl + ".");
				}
				else
				{
					message.Append("No license found. Please add the line \"" + LicenseManager.GetLicxEntry(type) + "\" to the top level project's licenses.licx file and recompile. Refer to the 'Licensing and Trial Operation' topic of the help documentation for further assistance.");
				}
				message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");
				LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Error, true);
				throw new BriderixLicenseException(message.ToString());
			}

			if (CachedLicenseKey.StartsWith("TRIAL"))
			{
				// Trial License -- valid for 30 days from the date held in the key.
				System.DateTime trialStart = TrialKey.ParseTrialExpiry(CachedLicenseKey);
				// If the trial started 10.5 days ago, trialEnd lies 19.5 days ahead and "19
				// day(s)" is reported. A remaining time above 30 means the start date lies in the
				// future, which is rejected like an expiry.
				System.DateTime trialEnd = trialStart.AddDays(30);
				System.TimeSpan remaining = trialEnd.Subtract(System.DateTime.Now);

				if (remaining.TotalDays < 0 || remaining.TotalDays > 30)
				{
					message.AppendLine(LicenseManager.ThankYouMessage + "Your free 30-day trial license has expired.");
					message.AppendLine();
					message.Append(LicenseManager.PurchaseMessage);
					LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Error, true);
					throw new System.ComponentModel.LicenseException(type, null, message.ToString());
				}
				else
				{
					message.Append(LicenseManager.ThankYouMessage);
					message.Append(string.Format("Your free 30-day trial license has {0} day(s) remaining.", ((System.Int32)(remaining.TotalDays)).ToString("D")));
					// Message ignores the Warning level, so a valid trial passes without any
					// visible notice.
					LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Warning, false);
				}
			}
			else
			{
				ProductLicense license = new ProductLicense(CachedLicenseKey);

				// The redistribution rule applies only to a key found outside the entry assembly
				// in a non-excluded environment, and only when ProductNameEndsWithP is false.
				if (checkRedistribution && !license.ProductNameEndsWithP())
				{
					System.Reflection.Assembly entryAssembly = System.Reflection.Assembly.GetEntryAssembly();

					if (entryAssembly != null)
					{
						System.IO.FileInfo entryFile = new System.IO.FileInfo(LicenseManager.GetAssemblyPath(entryAssembly));

						// VS.NET 2005 Windows Form Interop will execute the following box if the user refreshes the designer
						// This happens from right-click -> "Licenses"
						//
						if (System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType != null && System.ComponentModel.LicenseManager.CurrentContext.GetType().ReflectedType.Name.Equals("licenSEINTEROPHELPER", System.StringComparison.OrdinalIgnoreCase))
						{
							message.Append("License.Set(String licenseKey) must be called before using this product. A free 30-day trial license key is available at http://vendor.example/trial or a developer license can be purchased at " + LicenseManager.ProductUrl + ".");
						}
						else
						{
							message.Append("The project creating " + entryFile.Name + " does not contain a licenses.licx with an entry for " + LicenseManager.GetProductName());
							message.Append(". Please add the line \"" + LicenseManager.GetLicxEntry(type) + "\" to that project's licenses.licx file. ");

							message.Append("If this is not possible, an Extended Distribution License is required to distribute " + LicenseManager.GetProductName());
							message.Append(" with " + licenseSource + ".");
							message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");
						}
					}
					else
					{
						message.Append("The developer license found in ");
						message.Append(licenseSource);
						message.Append(" is not an Extended Distribution License, which is required to distribute ");
						message.Append(LicenseManager.GetProductName());
						message.Append(" with your developed interface (API).");
						message.Append("\n\nFor more information contact Briderix at support@vendor.example, sales@vendor.example or 555.010.0100.");
					}

					// When a developer license is installed on this machine, the problem is only
					// passed to Message at Info level without a box and authentication continues.
					// Without one, LicensePluginException stops it.
					if (LicenseManager.IsDeveloperLicenseInstalled())
					{
						if (message.Length > 0)
						{
							LicenseManager.Message(message.ToString(), System.Diagnostics.TraceLevel.Info, false);
						}
					}
					else
					{
						// No developer license is installed on this machine.
						throw new LicensePluginException(message.ToString()); 
					}
				}
			}

			// Check that the runtime version is supported.
			LicenseManager.CheckClrVersion();
			System.DateTime now = System.DateTime.Now;
			LastCheckTicks = now.Ticks;
		}

		/// <summary>
		/// Only runtime versions 2.0 and 4.0 pass. Environment.Version reports 2.0 for .NET
		/// Framework 2.0 to 3.5 and 4.0 for all 4.x releases, so newer runtimes that report other
		/// numbers get PlatformNotSupportedException.
		/// </summary>
		private static void CheckClrVersion()
		{
			if (System.Environment.Version.Major == 2 && System.Environment.Version.Minor == 0)
			{
				return;
			}

			if (System.Environment.Version.Major == 4 && System.Environment.Version.Minor == 0)
			{
				return;
			}

			System.String message = LicenseManager.GetProductName() + " not compatible with CLR version " + System.Environment.Version.ToString() + ".\r\n\r\nPlease visit www.vendor.example or email sales@vendor.example to obtain the latest version of this product. Subscription holders may upgrade their product by logging into the Briderix Customer Center (www.vendor.example/CustomerCenter) or by calling Briderix at 555.010.0100.";
			throw new System.PlatformNotSupportedException(message);
		}

		/// <summary>
		/// Returns the licx line "FullTypeName, AssemblyName". The last four characters of the file
		/// name are dropped, assuming an extension such as ".dll", so type A.B.Widget in
		/// Widgets.dll gives "A.B.Widget, Widgets".
		/// </summary>
		internal static System.String GetLicxEntry(System.Type type)
		{
			System.IO.FileInfo file = new System.IO.FileInfo(LicenseManager.GetAssemblyPath(type.Assembly));
			return type.FullName + ", " + file.Name.Substring(0, file.Name.Length - 4);
		}

		internal static System.String GetProductName()
		{
			System.Reflection.AssemblyProductAttribute productAttribute = (System.Reflection.AssemblyProductAttribute)System.Attribute.GetCustomAttribute(LicenseManager.ProductAssembly, typeof(System.Reflection.AssemblyProductAttribute));
			return productAttribute.Product;
		}

		internal static System.String GetProductVersionString()
		{
			System.Version version = LicenseManager.ProductAssembly.GetName().Version;
			return LicenseManager.GetProductName() + " " + version.Major + "." + version.Minor;
		}
		#endregion

		#region File Methods

		internal static System.String GetAssemblyPath(System.Reflection.Assembly assembly)
		{
			return new System.Uri(assembly.EscapedCodeBase).LocalPath;
		}

		internal static System.String GetBuildConfiguration()
		{
			System.Reflection.AssemblyConfigurationAttribute configurationAttribute = (System.Reflection.AssemblyConfigurationAttribute)System.Attribute.GetCustomAttribute(LicenseManager.ProductAssembly, typeof(System.Reflection.AssemblyConfigurationAttribute));
			return configurationAttribute.Configuration;
		}
		
		private static System.Collections.Generic.List<System.IO.Stream> GetLicenseStreamsFromFile(System.IO.FileInfo file)
		{
			// Loads the assembly at the given path through Assembly.LoadFrom and then collects its
			// license streams the same way as for an already loaded assembly.
			return LicenseManager.GetLicenseResourceStreams(file.Name, System.Reflection.Assembly.LoadFrom(file.FullName));
		}

		/// <summary>
		/// Collects every manifest resource whose name ends in ".licenses", ignoring case. If
		/// enumeration fails partway, the streams gathered so far, possibly none, are returned.
		/// </summary>
		internal static System.Collections.Generic.List<System.IO.Stream> GetLicenseResourceStreams(System.String fileName, System.Reflection.Assembly assembly)
		{
			System.Collections.Generic.List<System.IO.Stream> streams = new System.Collections.Generic.List<System.IO.Stream>();
			try
			{
				// Manifest Resources for Assembly
				foreach (System.String resourceName in assembly.GetManifestResourceNames())
				{
					if (resourceName.EndsWith(".licenses", System.StringComparison.OrdinalIgnoreCase))
					{
						streams.Add(assembly.GetManifestResourceStream(resourceName));
					}
				}
			}
			catch
			{
			}
			return streams;
		}
		#endregion
		#region Hardware-Lock Methods

		/// <summary>
		/// The machine name is trimmed and upper-cased before hashing, so "host1 " and "HOST1" give
		/// the same result. Any failure returns one fixed constant, which every failing machine
		/// then shares.
		/// </summary>
		internal static System.UInt32 GetMachineHash()
		{
			// Returns a unique UInt32 that is hardware dependent.
			try
			{
				// MachineName should not be case-dependent.
				System.String machineName = System.Environment.MachineName.Trim().ToUpper();
				using (System.Security.Cryptography.HashAlgorithm checksum = System.Security.Cryptography.HashAlgorithm.Create())
				{
					// The first four hash bytes form a big-endian value: bytes 0x12, 0x34, 0x56,
					// 0x78 give 0x12345678.
					System.Byte[] hash = checksum.ComputeHash(System.Text.Encoding.UTF8.GetBytes(machineName));

					// Convert the first four bytes of the checksum value into a 32-bit integer.
					return ((System.UInt32)hash[0] << 24) + ((System.UInt32)hash[1] << 16) + ((System.UInt32)hash[2] << 8) + (System.UInt32)hash[3];
				}
			}
			catch
			{
				return 123456789;
			}
		}
		#endregion
	}
}
