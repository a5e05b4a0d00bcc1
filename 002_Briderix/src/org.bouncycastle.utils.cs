/*
 * Static array helpers for equality, hashing, copying, resizing, slicing, and building new arrays
 * by appending, prepending, concatenating or reversing. Most methods allocate and return a fresh
 * array and leave their inputs untouched; Fill and the CopyInto overloads write into a caller's
 * array. Null handling differs by method: the equality, hash, clone, append and concatenate forms
 * accept null, while Contains, Fill, Resize, CopyRange and ToString read the input directly.
 * Equality shares a private length-then-element comparison, and every hash overload uses one
 * multiply-by-257-and-xor scheme.
 */
using System;

/// <summary>
/// Declared abstract yet holds only static members, so it is used through its type name and never
/// instantiated.
/// </summary>
internal abstract class ArrayUtilities {
    /// <summary>
    /// The same reference, including both being null, counts as equal, and exactly one null counts
    /// as unequal; otherwise lengths and elements go to HaveSameContents. Every ArrayEquals
    /// overload below follows this pattern.
    /// </summary>
    internal static bool ArrayEquals(bool[] a, bool[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    internal static bool ArrayEquals(char[] a, char[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    internal static bool ArrayEquals(byte[] a, byte[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    internal static bool ArrayEquals(short[] a, short[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    /// <summary>
    /// Unlike ArrayEquals, this does not stop at the first differing byte: it ORs the XOR of every
    /// pair into diff, so the loop runs the full length whenever the lengths match. Example: {1,2}
    /// against {1,3} gives diff = 0 | 1 = 1, so the result is false. A length mismatch returns at
    /// once, and a null argument throws because Length is read unchecked.
    /// </summary>
    internal static bool ConstantTimeEquals(byte[] a, byte[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        int diff = 0;
        while (i != 0) {
            --i;
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }

    internal static bool ArrayEquals(int[] a, int[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    [CLSCompliant(false)]
    internal static bool ArrayEquals(uint[] a, uint[] b) => object.ReferenceEquals(a, b) || a != null && b != null && HaveSameContents(a, b);

    /// <summary>
    /// Callers have already excluded null and same-reference cases. This checks length, then walks
    /// from the last index down and returns false at the first mismatch; two empty arrays compare
    /// equal.
    /// </summary>
    private static bool HaveSameContents(short[] a, short[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    private static bool HaveSameContents(bool[] a, bool[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    private static bool HaveSameContents(char[] a, char[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    private static bool HaveSameContents(byte[] a, byte[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    private static bool HaveSameContents(int[] a, int[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    private static bool HaveSameContents(uint[] a, uint[] b) {
        int i = a.Length;
        if (i != b.Length) {
            return false;
        }
        while (i != 0) {
            --i;
            if (a[i] != b[i]) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds "[e0, e1, ...]" from each element's StringBuilder.Append(object) text. An empty array
    /// gives "[]", a null element adds no text between its separators, and a null array throws. The
    /// constructor argument is only a capacity hint and does not limit the length.
    /// </summary>
    internal static string ToString(object[] a) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(91);
        stringBuilder.Append('[');
        if (a.Length > 0) {
            stringBuilder.Append(a[0]);
            for (int k = 1; k < a.Length; k++) {
                stringBuilder.Append(", ").Append(a[k]);
            }
        }
        stringBuilder.Append(']');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Seeds with length + 1, then for each element from last to first multiplies by 257 and XORs
    /// the element in; overflow wraps under the default unchecked context. Null gives 0 and an
    /// empty array gives 1. Example {2}: seed 2, 2 * 257 = 514, 514 ^ 2 = 512.
    /// </summary>
    internal static int ComputeHash(byte[] a) {
        if (a != null) {
            int num = a.Length;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= (int)a[num];
            }
            return num2;
        }
        return 0;
    }

    /// <summary>
    /// Same scheme as the byte form; each ushort widens to a non-negative int before the XOR.
    /// </summary>
    internal static int ComputeHash(ushort[] a) {
        if (a != null) {
            int num = a.Length;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= (int)a[num];
            }
            return num2;
        }
        return 0;
    }

    /// <summary>
    /// Hashes e elements starting at offset b and seeds with e + 1 rather than the array length, so
    /// the result equals the hash of a copy of just that slice. Only array indexing checks the
    /// bounds.
    /// </summary>
    internal static int ComputeHash(byte[] a, int b, int e) {
        if (a != null) {
            int num = e;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= (int)a[b + num];
            }
            return num2;
        }
        return 0;
    }

    /// <summary>
    /// Elements are XORed in directly, since they are already int.
    /// </summary>
    internal static int ComputeHash(int[] a) {
        if (a != null) {
            int num = a.Length;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= a[num];
            }
            return num2;
        }
        return 0;
    }

    /// <summary>
    /// Slice form of the int hash, with the same seeding by e + 1 as the byte slice form.
    /// </summary>
    internal static int ComputeHash(int[] a, int b, int e) {
        if (a != null) {
            int num = e;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= a[b + num];
            }
            return num2;
        }
        return 0;
    }

    [CLSCompliant(false)]
    internal static int ComputeHash(uint[] a) {
        if (a != null) {
            int num = a.Length;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= (int)a[num];
            }
            return num2;
        }
        return 0;
    }

    [CLSCompliant(false)]
    internal static int ComputeHash(uint[] a, int b, int e) {
        if (a != null) {
            int num = e;
            int num2 = num + 1;
            while (--num >= 0) {
                num2 *= 257;
                num2 ^= (int)a[b + num];
            }
            return num2;
        }
        return 0;
    }

    [CLSCompliant(false)]
    internal static int ComputeHash(ulong[] a) {
        if (a != null) {
            int num = a.Length;
            int num2 = num + 1;
            while (--num >= 0) {
                ulong num3 = a[num];
                num2 *= 257;
                num2 ^= (int)num3;
                num2 *= 257;
                num2 ^= (int)(num3 >> 32);
            }
            return num2;
        }
        return 0;
    }

    [CLSCompliant(false)]
    internal static int ComputeHash(ulong[] a, int b, int e) {
        if (a != null) {
            int num = e;
            int num2 = num + 1;
            while (--num >= 0) {
                ulong num3 = a[b + num];
                num2 *= 257;
                num2 ^= (int)num3;
                num2 *= 257;
                num2 ^= (int)(num3 >> 32);
            }
            return num2;
        }
        return 0;
    }

    /// <summary>
    /// Returns a new array with the same elements, or null for null.
    /// </summary>
    internal static byte[] Clone(byte[] a) => a == null ? null : (byte[]) a.Clone();

    /// <summary>
    /// Reuses b as the destination only when it is non-null and as long as a; otherwise it returns
    /// a fresh clone and leaves b untouched. Callers must use the return value, since it may not be
    /// b. A null source returns null even when b is supplied.
    /// </summary>
    internal static byte[] CopyInto(byte[] a, byte[] b) {
        if (a == null) {
            return null;
        }
        if (b == null || b.Length != a.Length) {
            return Clone(a);
        }
        Array.Copy(a, 0, b, 0, b.Length);
        return b;
    }

    internal static int[] Clone(int[] a) => a == null ? null : (int[]) a.Clone();

    internal static uint[] Clone(uint[] a) => a == null ? null : (uint[]) a.Clone();

    internal static long[] Clone(long[] a) => a == null ? null : (long[]) a.Clone();

    [CLSCompliant(false)]
    internal static ulong[] Clone(ulong[] a) => a == null ? null : (ulong[]) a.Clone();

    /// <summary>
    /// Same reuse rule as the byte overload: b is filled only when its length matches.
    /// </summary>
    [CLSCompliant(false)]
    internal static ulong[] CopyInto(ulong[] a, ulong[] b) {
        if (a == null) {
            return null;
        }
        if (b == null || b.Length != a.Length) {
            return Clone(a);
        }
        Array.Copy(a, 0, b, 0, b.Length);
        return b;
    }

    /// <summary>
    /// Linear scan that returns at the first match; an empty array gives false and a null array
    /// throws.
    /// </summary>
    internal static bool Contains(byte[] a, byte b) {
        for (int i = 0; a.Length > i; i++) {
            if (a[i] == b) {
                return true;
            }
        }
        return false;
    }

    internal static bool Contains(short[] a, short b) {
        for (int i = 0; a.Length > i; i++) {
            if (a[i] == b) {
                return true;
            }
        }
        return false;
    }

    internal static bool Contains(int[] a, int b) {
        for (int i = 0; a.Length > i; i++) {
            if (a[i] == b) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Writes b into every slot, walking from the end down to index 0; an empty array is left as
    /// is.
    /// </summary>
    internal static void Fill(byte[] a, byte b) {
        int num = a.Length;
        while (num > 0) {
            a[--num] = b;
        }
    }

    /// <summary>
    /// Returns a new array of length b holding the first min(b, a.Length) elements, so growing pads
    /// with default values and shrinking truncates. Example: {1,2,3} resized to 5 gives
    /// {1,2,3,0,0}, and to 2 gives {1,2}. A negative b throws at allocation.
    /// </summary>
    internal static byte[] Resize(byte[] a, int b) {
        byte[] array = new byte[b];
        Array.Copy(a, 0, array, 0, Math.Min(b, a.Length));
        return array;
    }

    internal static char[] Resize(char[] a, int b) {
        char[] array = new char[b];
        Array.Copy(a, 0, array, 0, Math.Min(b, a.Length));
        return array;
    }

    internal static int[] Resize(int[] a, int b) {
        int[] array = new int[b];
        Array.Copy(a, 0, array, 0, Math.Min(b, a.Length));
        return array;
    }

    internal static long[] Resize(long[] a, int b) {
        long[] array = new long[b];
        Array.Copy(a, 0, array, 0, Math.Min(b, a.Length));
        return array;
    }

    /// <summary>
    /// References are copied, so the result shares BigInteger objects with the input; any new slots
    /// are null.
    /// </summary>
    internal static Org.BouncyCastle.Fips.Math.BigInteger[] Resize(Org.BouncyCastle.Fips.Math.BigInteger[] a, int b) {
        Org.BouncyCastle.Fips.Math.BigInteger[] array = new Org.BouncyCastle.Fips.Math.BigInteger[b];
        Array.Copy(a, 0, array, 0, Math.Min(b, a.Length));
        return array;
    }

    /// <summary>
    /// Copies the half-open range [b, e) into a new array of length e - b. If e runs past the end,
    /// only the available elements are copied and the rest stay zero. Example: with a of length 4,
    /// b = 2 and e = 6, the result has length 4 and holds a[2], a[3], 0, 0. A start beyond a.Length
    /// makes the copy count negative, and Array.Copy throws.
    /// </summary>
    internal static byte[] CopyRange(byte[] a, int b, int e) {
        int num = GetRangeLength(b, e);
        byte[] array = new byte[num];
        Array.Copy(a, b, array, 0, Math.Min(num, a.Length - b));
        return array;
    }

    internal static int[] CopyRange(int[] a, int b, int e) {
        int num = GetRangeLength(b, e);
        int[] array = new int[num];
        Array.Copy(a, b, array, 0, Math.Min(num, a.Length - b));
        return array;
    }

    internal static long[] CopyRange(long[] a, int b, int e) {
        int num = GetRangeLength(b, e);
        long[] array = new long[num];
        Array.Copy(a, b, array, 0, Math.Min(num, a.Length - b));
        return array;
    }

    /// <summary>
    /// Same range rule as the byte form; copied slots share BigInteger references with the input,
    /// and padded slots are null.
    /// </summary>
    internal static Org.BouncyCastle.Fips.Math.BigInteger[] CopyRange(Org.BouncyCastle.Fips.Math.BigInteger[] a, int b, int e) {
        int num = GetRangeLength(b, e);
        Org.BouncyCastle.Fips.Math.BigInteger[] array = new Org.BouncyCastle.Fips.Math.BigInteger[num];
        Array.Copy(a, b, array, 0, Math.Min(num, a.Length - b));
        return array;
    }

    /// <summary>
    /// Rejects e &lt; b with an ArgumentException whose message shows both bounds; for example, 5
    /// and 3 give "5 &gt; 3". Equal bounds yield 0 and therefore an empty result.
    /// </summary>
    private static int GetRangeLength(int a, int b) {
        int num = b - a;
        if (num < 0) {
            throw new ArgumentException(string.Concat(a, " > ", b));
        }
        return num;
    }

    /// <summary>
    /// Returns a new array one element longer with b at the end. A null array is treated as empty
    /// and gives a one-element array, and the input is never modified.
    /// </summary>
    internal static byte[] Append4(byte[] a, byte b) {
        if (a == null) {
            byte[] obj = new byte[1] { b };
            return obj;
        }
        int num = a.Length;
        byte[] array = new byte[num + 1];
        Array.Copy(a, 0, array, 0, num);
        array[num] = b;
        return array;
    }

    /// <summary>
    /// Same null-as-empty append as Append4, for short elements.
    /// </summary>
    internal static short[] Append3(short[] a, short b) {
        if (a == null) {
            short[] obj = new short[1] { b };
            return obj;
        }
        int num = a.Length;
        short[] array = new short[num + 1];
        Array.Copy(a, 0, array, 0, num);
        array[num] = b;
        return array;
    }

    /// <summary>
    /// Same null-as-empty append, for int elements.
    /// </summary>
    internal static int[] Append2(int[] a, int b) {
        if (a == null) {
            int[] obj = new int[1] { b };
            return obj;
        }
        int num = a.Length;
        int[] array = new int[num + 1];
        Array.Copy(a, 0, array, 0, num);
        array[num] = b;
        return array;
    }

    /// <summary>
    /// If either side is null the other is cloned, so two nulls give null; otherwise a new array
    /// holds a's elements followed by b's. The result never aliases an input.
    /// </summary>
    internal static byte[] Concatenate(byte[] a, byte[] b) {
        if (a == null) {
            return Clone(b);
        }
        if (b == null) {
            return Clone(a);
        }
        byte[] array = new byte[a.Length + b.Length];
        Array.Copy(a, 0, array, 0, a.Length);
        Array.Copy(b, 0, array, a.Length, b.Length);
        return array;
    }

    /// <summary>
    /// Works in two passes: the first compacts the non-null arguments into array and sums their
    /// lengths, and the second copies them in order. Null entries are skipped, so {x}, null, {y,z}
    /// gives {x,y,z}. No arguments, or only nulls, yield an empty array rather than null.
    /// </summary>
    internal static byte[] ConcatenateAll(params byte[][] a) {
        int num = 0;
        int num2 = 0;
        byte[][] array = new byte[a.Length][];
        for (int i = 0; i < a.Length; i++) {
            byte[] array2 = a[i];
            if (array2 != null) {
                array[num++] = array2;
                num2 += array2.Length;
            }
        }
        byte[] array3 = new byte[num2];
        int num3 = 0;
        for (int j = 0; j < num; j++) {
            byte[] array4 = array[j];
            Array.Copy(array4, 0, array3, num3, array4.Length);
            num3 += array4.Length;
        }
        return array3;
    }

    /// <summary>
    /// Same rules as the byte overload: a null side clones the other, and otherwise a's elements
    /// come first.
    /// </summary>
    internal static int[] Concatenate(int[] a, int[] b) {
        if (a == null) {
            return Clone(b);
        }
        if (b == null) {
            return Clone(a);
        }
        int[] array = new int[a.Length + b.Length];
        Array.Copy(a, 0, array, 0, a.Length);
        Array.Copy(b, 0, array, a.Length, b.Length);
        return array;
    }

    /// <summary>
    /// Copies a one slot to the right and places b at index 0; null is treated as empty, giving
    /// {b}.
    /// </summary>
    internal static byte[] Prepend(byte[] a, byte b) {
        if (a == null) {
            byte[] obj = new byte[1] { b };
            return obj;
        }
        int num = a.Length;
        byte[] array = new byte[num + 1];
        Array.Copy(a, 0, array, 1, num);
        array[0] = b;
        return array;
    }

    internal static short[] Prepend(short[] a, short b) {
        if (a == null) {
            short[] obj = new short[1] { b };
            return obj;
        }
        int num = a.Length;
        short[] array = new short[num + 1];
        Array.Copy(a, 0, array, 1, num);
        array[0] = b;
        return array;
    }

    internal static int[] Prepend(int[] a, int b) {
        if (a == null) {
            int[] obj = new int[1] { b };
            return obj;
        }
        int num = a.Length;
        int[] array = new int[num + 1];
        Array.Copy(a, 0, array, 1, num);
        array[0] = b;
        return array;
    }

    /// <summary>
    /// Fills result from the last index backwards while reading a forwards, so {1,2,3} becomes
    /// {3,2,1}. Null returns null, and the input is left unchanged.
    /// </summary>
    internal static byte[] Reverse(byte[] a) {
        if (a == null) {
            return null;
        }
        int source = 0;
        int target = a.Length;
        byte[] result = new byte[target];
        while (--target >= 0) {
            result[target] = a[source++];
        }
        return result;
    }

    /// <summary>
    /// Same backwards fill as the byte overload, producing a new reversed int array.
    /// </summary>
    internal static int[] Reverse(int[] a) {
        if (a == null) {
            return null;
        }
        int source = 0;
        int target = a.Length;
        int[] result = new int[target];
        while (--target >= 0) {
            result[target] = a[source++];
        }
        return result;
    }
}
