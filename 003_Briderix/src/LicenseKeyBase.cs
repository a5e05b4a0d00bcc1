/// <summary>
/// Holds a license key string for derived key types. The keyed constructor rejects null or empty
/// input with a format exception, the parameterless one leaves the key null, and GetLicenseKey and
/// ToString both return the stored value.
/// </summary>
internal class LicenseKeyBase : System.Object
{
	/// <summary>
	/// The license key.
	/// </summary>
	protected System.String licenseKey;

	#region Constructors

	internal LicenseKeyBase() : base()
	{
	}

	internal LicenseKeyBase(System.String key)
	{
		if (System.String.IsNullOrEmpty(key))
		{
			throw new Briderix.LicenseFormatException("The license key can not be null or empty.");
		}
		licenseKey = key;
	}
	#endregion

	#region Properties and Indexers
	internal System.String GetLicenseKey()
	{
		return this.licenseKey;
	}
	#endregion

	#region Methods

	/// <summary>
	/// Returns the license key.
	/// </summary>
	public override System.String ToString()
	{
		return this.licenseKey;
	}
	#endregion
}
