/// <summary>
/// A source of the crypto transform that reads or writes the developer license file.
/// </summary>
internal interface ICipherProvider
{
	/// <summary>
	/// True asks for the encrypting transform and false for the decrypting one.
	/// </summary>
	System.Security.Cryptography.ICryptoTransform GetTransform(bool encrypt);
}
