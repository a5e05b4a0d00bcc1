/*
 * Pairs an algorithm name with a mode and passes both to the CipherData base constructor.
 */
using Org.BouncyCastle.Fips.Crypto;

internal class AlgorithmModeWrapper : CipherData
{
    /// <summary>
    /// Without a given mode, AlgorithmMode.NONE is used.
    /// </summary>
    internal AlgorithmModeWrapper(string name) : base(name, AlgorithmMode.NONE)
    {
    }

    internal AlgorithmModeWrapper(string name, AlgorithmMode mode) : base(name, mode)
    {
    }
}
