/*
 * Defines a small exception hierarchy: a general security failure with empty, message and
 * message-plus-inner forms, and a signature failure deriving from it so one catch handles both.
 */
using System;

namespace Org.BouncyCastle.Fips.Security {
    [Serializable]
    internal class GeneralSecurityException : Exception {
        public GeneralSecurityException() { }
        public GeneralSecurityException(string a) : base(a) { }
        public GeneralSecurityException(string a, Exception b) : base(a, b) { }
    }

    [Serializable]
    internal class InvalidSignatureException : GeneralSecurityException {
        public InvalidSignatureException(string a) : base(a) { }
    }
}
