internal class PowerTcp {
	
    internal PowerTcp() {
    }

	/// <summary>
	/// Strings are looked up in the Briderix.Sockets.Strings resources of this assembly.
	/// </summary>
	static System.Resources.ResourceManager _ResourceManager = new System.Resources.ResourceManager("Briderix.Sockets.Strings", typeof(PowerTcp).Assembly);
		
	internal static string GetLocalizedString(string key)
	{
		try
		{
			// A missing key gives null from GetString; only an exception falls back to the key.
			return _ResourceManager.GetString(key, System.Globalization.CultureInfo.CurrentCulture);

		}
		catch
		{
			// If the resource cannot be read, then we return the key itself.
			return (key);
		}
	}
}
