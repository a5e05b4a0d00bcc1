/// <summary>
/// Allocates a buffer sized by the digest's wf() result, has wj fill it from offset 0 and returns
/// it; UpdateAndFinal first passes the given input range to wi.
/// </summary>
internal static class DigestHelper {
    internal static byte[] DoFinal(Digest a) {
        byte[] array = new byte[a.wf()];
        a.wj(array, 0);
        return array;
    }

    internal static byte[] UpdateAndFinal(Digest a, byte[] b, int e, int o) {
        a.wi(b, e, o);
        return DoFinal(a);
    }
}
