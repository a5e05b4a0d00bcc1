/*
 * Defines a serializable license exception whose message names a missing license file, plus a
 * class with only an empty constructor.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace Briderix.Sockets
{
    [Serializable]
    internal class LicenseNotFoundException : BriderixLicenseException
    {
        /// <summary>
        /// The given path is appended unchanged after a fixed message prefix.
        /// </summary>
        internal LicenseNotFoundException(string path)
            : base("The license file could not be found: " + path)
        {
        }
    }

    internal class EmbeddedLicense
    {
        public EmbeddedLicense()
        {
        }
    }
}
