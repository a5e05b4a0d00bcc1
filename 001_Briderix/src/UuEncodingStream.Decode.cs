/// <summary>
/// The decoding half of <see cref="UuEncodingStream"/>.
/// </summary>
internal partial class UuEncodingStream
{
	/// <summary>
	/// Decodes one group of 4 characters into 3 bytes. Each character carries 6 bits as
	/// (c - 32) &amp; 63; a group cut short at the end of the line counts its missing characters as 0.
	/// </summary>
	internal void UuDecodeChunk(byte[] source, int sourceIndex, byte[] destination, int destinationIndex)
	{
		int[] c = new int[4];
		for (int i = 0; i < 4; i++)
			c[i] = sourceIndex + i < source.Length ? (source[sourceIndex + i] - 32) & 63 : 0;
		destination[destinationIndex] = (byte)((c[0] << 2) | (c[1] >> 4));
		destination[destinationIndex + 1] = (byte)((c[1] << 4) | (c[2] >> 2));
		destination[destinationIndex + 2] = (byte)((c[2] << 6) | c[3]);
	}
}
