/// <summary>
/// Holds the product id table that LicenseManager.ProductUrl builds once and reuses.
/// </summary>
internal static class MediaTypeRegistry
{
	internal static System.Collections.Generic.Dictionary<System.String, System.Int32> ProductIds;
}
