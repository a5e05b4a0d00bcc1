/// <summary>
/// Marker type whose full name keys the saved and embedded license entries.
/// </summary>
internal class LicensedComponent
{
	public LicensedComponent() : base()
	{
	}
}
