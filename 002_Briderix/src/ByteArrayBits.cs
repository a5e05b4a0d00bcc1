/*
 * Treats byte arrays as big-endian bit strings and gives bitwise operations, ordering comparisons,
 * prefix-mask creation and decoding, and increment or decrement with carry. The bitwise helpers
 * and increment/decrement return new arrays and leave their input unchanged. CreateMask and
 * GetPrefixLength are inverses for well-formed masks: a mask built from a bit count decodes back
 * to that count. The ordering checks compare unsigned bytes from the most significant end.
 */
using System;
using System.Linq;

/// <summary>
/// 二进制串的位运算与比较
/// </summary>
internal static class ByteArrayBits
{
    #region 位运算

    /// <summary>
    /// 取反
    /// </summary>
    /// <param name="bytes">二进制串</param>
    internal static byte[] Invert(byte[] bytes)
    {
        // The input is cloned first, so the caller's array is not modified.
        var result = (byte[])bytes.Clone();
        for (var i = 0; i < result.Length; i++)
            result[i] = (byte)~result[i];
        return result;
    }

    /// <summary>
    /// [按位与]运算
    /// </summary>
    /// <param name="source">源</param>
    /// <param name="mask">掩码</param>
    internal static byte[] BitwiseAnd(byte[] source, byte[] mask)
    {
        var result = (byte[])source.Clone();
        // The loop runs over the length of source, so mask must be at least that long; any extra
        // mask bytes are ignored.
        for (var i = 0; i < source.Length; i++)
            result[i] &= mask[i];
        return result;
    }

    /// <summary>
    /// [按位或]运算
    /// </summary>
    /// <param name="source">源</param>
    /// <param name="mask">掩码</param>
    internal static byte[] BitwiseOr(byte[] source, byte[] mask)
    {
        var result = (byte[])source.Clone();
        for (var i = 0; i < source.Length; i++)
            result[i] |= mask[i];
        return result;
    }
    #endregion

    #region 比较
    /// <summary>
    /// [是否小于或等于]操作
    /// </summary>
    /// <param name="source">源</param>
    /// <param name="value">比较值</param>
    /// <param name="offset">偏移量</param>
    internal static bool CompareLessOrEqualChecked(byte[] source, byte[] value, int offset = 0)
    {
        // These checks require offset to point inside both arrays before the unchecked comparison
        // runs.
        if (source == null) throw new ArgumentNullException("A");
        if (value == null) throw new ArgumentNullException("B");
        if (offset < 0) throw new ArgumentException("offset must be greater than or equal 0.", "offset");
        if (source.Length <= offset || value.Length <= offset) throw new ArgumentException("offset must be less than length of A and B.", "offset");

        return CompareLessOrEqual(source, value, offset);
    }

    /// <summary>
    /// [是否小于或等于]操作
    /// </summary>
    internal static bool CompareLessOrEqual(byte[] source, byte[] value, int offset = 0)
    {
        // Compares byte by byte from offset over the shorter of the two lengths, and the first
        // differing byte decides. Example: {1,2,3} against {1,5}: at index 1, 2 differs from 5 and
        // 2 <= 5, so the result is true.
        var sourceLength = source.Length;
        var valueLength = value.Length;
        var count = sourceLength;
        if (sourceLength != valueLength)
            count = sourceLength > valueLength ? valueLength : sourceLength;

        for (var i = offset; i < count; i++)
        {
            if (source[i] != value[i])
                return source[i] <= value[i];
        }

        // This is reached when the compared range is equal or empty, whatever the two lengths are.
        return true;
    }

    /// <summary>
    /// [是否大于或等于]操作
    /// </summary>
    /// <param name="source">源</param>
    /// <param name="value">比较值</param>
    /// <param name="offset">偏移量</param>
    internal static bool CompareGreaterOrEqualChecked(byte[] source, byte[] value, int offset = 0)
    {
        if (source == null) throw new ArgumentNullException("A");
        if (value == null) throw new ArgumentNullException("B");
        if (offset < 0) throw new ArgumentException("offset must be greater than or equal 0.", "offset");
        if (source.Length <= offset || value.Length <= offset) throw new ArgumentException("offset must be less than length of A and B.", "offset");

        return CompareGreaterOrEqual(source, value, offset);
    }

    /// <summary>
    /// [是否大于或等于]操作
    /// </summary>
    internal static bool CompareGreaterOrEqual(byte[] source, byte[] value, int offset = 0)
    {
        // Uses the same walk as CompareLessOrEqual, but the first differing byte must be the
        // larger one.
        var sourceLength = source.Length;
        var valueLength = value.Length;
        var count = sourceLength;
        if (sourceLength != valueLength)
            count = sourceLength > valueLength ? valueLength : sourceLength;

        for (var i = offset; i < count; i++)
        {
            if (source[i] != value[i])
                return source[i] >= value[i];
        }

        return true;
    }

    /// <summary>
    /// 比较是否相等（长度必须相等）
    /// </summary>
    internal static bool ArrayEquals(byte[] left, byte[] right)
    {
        if (left == null || right == null)
            return false;
        if (left.Length != right.Length)
            return false;

        // Zip pairs the bytes one to one, and the length check above ensures every pair is
        // compared.
        return left.Zip(right, (x, y) => x == y).All((equal) => equal);
    }
    #endregion

    /// <summary>
    /// 生成匹配数据
    /// </summary>
    /// <param name="byteLength">字节长度</param>
    /// <param name="bitLength">位的长度</param>
    internal static byte[] CreateMask(int byteLength, int bitLength)
    {
        // Example: byteLength 4 and bitLength 20 give 2 full bytes and a remainder of 4, so the
        // result is {255,255,240,0}. bitLength must not exceed byteLength * 8, or the indexing
        // below goes past the end of the array.
        var result = new byte[byteLength];

        var fullBytes = bitLength / 8;

        var remainder = bitLength % 8;

        var count = fullBytes;
        for (var i = 0; i < count; i++)
        {
            result[i] = 255;
        }

        //处理余数部分
        if (remainder <= 0) return result;
        // The range sets the low 8 - remainder bits, and inverting them leaves the top remainder
        // bits set. For a remainder of 4, ~(1|2|4|8) is cast to byte and gives 240.
        result[fullBytes] = (byte)~Enumerable.Range(1, 8 - remainder)
            .Select((n) => 1 << (n - 1))
            .Aggregate((x, y) => x | y);

        return result;
    }

    /// <summary>
    /// 二进制转化整数值
    /// </summary>
    /// <param name="bytes">二进制数</param>
    /// <returns>为空时，说明此二进制不正确。</returns>
    internal static int? GetPrefixLength(byte[] bytes)
    {
        if (bytes == null) throw new ArgumentNullException("bytes");

        // Leading 255 bytes count 8 bits each. The first other byte must be one of the contiguous
        // high-bit patterns. Example: {255,255,240,0} gives 16 + 4 = 20. An empty array gives 0.
        var index = 0;

        //跳过全1的
        while (index < bytes.Length && bytes[index] == 255)
            index++;

        var result = 8 * index;

        //如果是最后一位
        if (index >= bytes.Length)
            return result;
        switch (bytes[index])
        {
            case 0: break;
            case 128: result += 1; break;
            case 192: result += 2; break;
            case 224: result += 3; break;
            case 240: result += 4; break;
            case 248: result += 5; break;
            case 252: result += 6; break;
            case 254: result += 7; break;
            default: return null;
        }

        //之后必须全为0
        if (bytes.Skip(index + 1).Any((value) => value != 0))
            return null;

        return result;
    }

    /// <summary>
    /// 最后一个与下面的数字加一
    /// </summary>
    internal static byte[] Increment(byte[] bytes)
    {
        if (bytes == null) throw new ArgumentNullException("bytes");

        // The last byte below 255 takes the +1, and every byte after it was 255, so those are
        // zeroed as the carry. Example: {1,255,255} becomes {2,0,0}. An all-255 array or an empty
        // array finds no such byte and throws OverflowException.
        var index = Array.FindLastIndex(bytes, (value) => value < 255);

        if (index < 0) throw new OverflowException();

        return bytes.Take(index)
            .Concat(new[] { (byte)(bytes[index] + 1) })
            .Concat(new byte[bytes.Length - index - 1])
            .ToArray();
    }

    /// <summary>
    /// 最后一个与下面的数字减一
    /// </summary>
    internal static byte[] Decrement(byte[] bytes)
    {
        if (bytes == null) throw new ArgumentNullException("bytes");

        // An empty array also satisfies All, so it throws OverflowException too.
        if (bytes.All((value) => value == 0))
            throw new OverflowException();

        var result = new byte[bytes.Length];
        var source = bytes;
        Array.Copy(source, result, bytes.Length);

        // Borrow from the end: trailing zero bytes become 255 until the first nonzero byte is
        // decremented. Example: {2,0,0} becomes {1,255,255}.
        for (var i = result.Length - 1; i >= 0; i--)
        {
            if (result[i] > 0)
            {
                result[i]--;
                break;
            }

            result[i] = 255;
        }

        return result;
    }
}
