namespace Briderix
{
    /// <summary>
    /// Marked serializable so the exception can cross serialization boundaries like its base.
    /// </summary>
    [System.Serializable()]
	internal class LicensePluginException : Briderix.BriderixLicenseException
	{
		/// <summary>
		/// Carries the caller's text unchanged as the message.
		/// </summary>
		internal LicensePluginException(string message) : base(message)
		{
			// Any plugin License exceptions are internal by definition.
		}
	}
}
