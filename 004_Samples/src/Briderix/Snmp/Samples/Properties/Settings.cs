/*
 * Holds the program's user-scoped settings on top of ApplicationSettingsBase, which loads and
 * saves the values by property name. Each property reads or writes the base indexer under its own
 * name and casts the stored object to the property's type. All callers share the one synchronized
 * instance from Default, so a value set anywhere is seen everywhere but reaches disk only when
 * Save is called. Most settings are strings whose default is empty, so an empty value means
 * nothing has been stored yet.
 */
namespace Briderix.Snmp.Samples.Properties
{
	/// <summary>
	/// The program's user settings, kept per user in user.config. Each Save() writes them all.
	/// </summary>
	internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so that reads and writes through its indexer are locked,
		/// which lets timer or listener threads and the UI thread use it together; the instance is
		/// created once, when the class is first used.
		/// </summary>
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		/// <summary>
		/// Every caller gets this same instance, so two forms that change different settings and
		/// each call Save do not overwrite each other's values.
		/// </summary>
		public static Settings Default
		{
			get { return defaultInstance; }
		}

		/// <summary>
		/// The empty default means a first run finds an empty string here, not null, so readers
		/// should test for empty before decoding.
		/// </summary>
		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string AgentDictionaryBase64
		{
			// The key must match the property name exactly; a different key would read and write a
			// separate setting.
			get { return ((string)(this["AgentDictionaryBase64"])); }
			set { this["AgentDictionaryBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string NetworkDeviceListBase64
		{
			get { return ((string)(this["NetworkDeviceListBase64"])); }
			set { this["NetworkDeviceListBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string VariableWatchItemsBase64
		{
			get { return ((string)(this["VariableWatchItemsBase64"])); }
			set { this["VariableWatchItemsBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string PingWatchItemsBase64
		{
			get { return ((string)(this["PingWatchItemsBase64"])); }
			set { this["PingWatchItemsBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string TrapWatchItemsBase64
		{
			get { return ((string)(this["TrapWatchItemsBase64"])); }
			set { this["TrapWatchItemsBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string SmtpSessionBase64
		{
			get { return ((string)(this["SmtpSessionBase64"])); }
			set { this["SmtpSessionBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string ManagerSessionSecurityBase64
		{
			get { return ((string)(this["ManagerSessionSecurityBase64"])); }
			set { this["ManagerSessionSecurityBase64"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("0.0.0.0")]
		public string ListenerLocalAddress
		{
			get { return ((string)(this["ListenerLocalAddress"])); }
			set { this["ListenerLocalAddress"] = value; }
		}

		/// <summary>
		/// 162 is the standard SNMP trap port; on many systems binding to a port below 1024 needs
		/// extra rights.
		/// </summary>
		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("162")]
		public int ListenerLocalPort
		{
			// The cast works because the settings provider converts the stored text to int from
			// the property's declared type.
			get { return ((int)(this["ListenerLocalPort"])); }
			set { this["ListenerLocalPort"] = value; }
		}

		/// <summary>
		/// The default text "False" is converted to the bool false on first read.
		/// </summary>
		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool ListenerUseDualMode
		{
			get { return ((bool)(this["ListenerUseDualMode"])); }
			set { this["ListenerUseDualMode"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string ToAddress
		{
			get { return ((string)(this["ToAddress"])); }
			set { this["ToAddress"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string FromAddress
		{
			get { return ((string)(this["FromAddress"])); }
			set { this["FromAddress"] = value; }
		}

		/// <summary>
		/// The least time between two alert e-mails, in seconds.
		/// </summary>
		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("60")]
		public int EmailRateLimiter
		{
			get { return ((int)(this["EmailRateLimiter"])); }
			set { this["EmailRateLimiter"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string CsvLogFilePath
		{
			get { return ((string)(this["CsvLogFilePath"])); }
			set { this["CsvLogFilePath"] = value; }
		}

		/// <summary>
		/// The date of the first start, as text; empty until then.
		/// </summary>
		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string FirstUse
		{
			get { return ((string)(this["FirstUse"])); }
			set { this["FirstUse"] = value; }
		}

		[global::System.Configuration.UserScopedSetting()]
		[global::System.Configuration.DefaultSettingValue("")]
		public string LicenseKey
		{
			get { return ((string)(this["LicenseKey"])); }
			set { this["LicenseKey"] = value; }
		}
	}
}
