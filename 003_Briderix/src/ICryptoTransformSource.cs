/// <summary>
/// Supplies an ICryptoTransform whose direction is chosen by the encryption flag.
/// </summary>
internal interface ICryptoTransformSource
{
	System.Security.Cryptography.ICryptoTransform CreateTransform(bool encryption);
}
