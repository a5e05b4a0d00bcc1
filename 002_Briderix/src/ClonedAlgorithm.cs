/*
 * Passes a name, or another instance's bkh, with a mode to CipherData; the one-argument
 * constructor uses AlgorithmMode.NONE.
 */
using Org.BouncyCastle.Fips.Crypto;

internal class ClonedAlgorithm : CipherData
{
    internal ClonedAlgorithm(string name) : base(name, AlgorithmMode.NONE)
    {
    }

    internal ClonedAlgorithm(string name, AlgorithmMode mode) : base(name, mode)
    {
    }

    internal ClonedAlgorithm(ClonedAlgorithm algorithm, AlgorithmMode mode) : base(algorithm.bkh, mode)
    {
    }
}
