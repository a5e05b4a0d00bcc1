namespace Briderix
{
    /// <summary>
    /// Marked serializable so the exception can cross serialization boundaries like its base.
    /// </summary>
    [System.Serializable()]
	internal class LicenseVerificationException : Briderix.LicenseInvalidException
	{
		/// <summary>
		/// The message always begins with the fixed verification prefix, followed by the caller's
		/// detail.
		/// </summary>
		internal LicenseVerificationException(string message) : base("The license could could not be verified: " + message)
		{
			// Any verification License exceptions are internal by definition.
		}
	}
}
