/*
 * Passes a name, and optionally a mode, straight to the AlgorithmModeWrapper constructors.
 */
using Org.BouncyCastle.Fips.Crypto;

internal class NamedAlgorithm : AlgorithmModeWrapper
{
    internal NamedAlgorithm(string name) : base(name)
    {
    }

    internal NamedAlgorithm(string name, AlgorithmMode mode) : base(name, mode)
    {
    }
}
