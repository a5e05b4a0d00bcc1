namespace Briderix
{
    /// <summary>
    /// Marked serializable so the exception can cross serialization boundaries like its base.
    /// </summary>
    [System.Serializable()]
	internal class DeveloperLicenseNotFoundException : Briderix.BriderixLicenseException
	{
		/// <summary>
		/// The missing path is appended to the message as given, even when it is null or empty.
		/// </summary>
		internal DeveloperLicenseNotFoundException(string filepath) : base("The license file could not be found: " + filepath)
		{
			// Any Developer License exceptions are internal by definition.
		}
	}
}
