namespace Briderix
{
    /// <summary>
    /// Marked serializable so the exception can cross serialization boundaries like its base.
    /// </summary>
    [System.Serializable()]
	internal class LicenseBadDeveloperFileException : Briderix.BriderixLicenseException
	{
		/// <summary>
		/// Keeps the load failure as the inner exception so its cause and stack survive.
		/// </summary>
		internal LicenseBadDeveloperFileException(string filepath, System.Exception e) : base("The developer license file ('" + filepath + "') could not be loaded. See the inner exception for more information.", e)
		{
			// Any Developer License exceptions are internal by definition.
		}
	}
}
