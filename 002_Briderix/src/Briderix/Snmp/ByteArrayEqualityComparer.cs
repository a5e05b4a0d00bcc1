/*
 * Compares byte arrays by content so they can serve as dictionary keys. ContentEquals is true only
 * when both arrays are non-null, equal in length and equal byte for byte. A null on either side
 * gives false, even null against null.
 */
using System;
using System.Collections.Generic;

namespace Briderix.Snmp
{
    [Serializable]
    class ByteArrayEqualityComparer : EqualityComparer<byte[]>
    {
        public override bool Equals(byte[] x, byte[] y)
        {
            return ContentEquals(x, y);
        }

        internal static bool ContentEquals(byte[] a, byte[] b)
        {
            if (a != null)
            {
                if (b != null)
                {
                    if (a.Length == b.Length)
                    {
                        for (int j = 0; j < a.Length; j++)
                        {
                            if (a[j] != b[j])
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        public override int GetHashCode(byte[] obj)
        {
            // The hash is the sum of the bytes, e.g. {1,2,3} gives 6. Equal contents always hash
            // alike, while reordered bytes collide.
            int num = 0;
            for (int g = 0; g < obj.Length; g++)
            {
                num += obj[g];
            }

            return num;
        }
    }
}
