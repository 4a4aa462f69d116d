/*
 * Copies raw bytes between unmanaged memory and managed byte arrays with Marshal.Copy, and skips
 * the copy when the length is zero.
 */
namespace IxteTo.DataFeeds
{
    /// <summary>
    /// raw memory copies between arrays of plain structs and bytes
    /// </summary>
    public static unsafe class Packer
    {
        public static byte[] _Some2Bytes(byte* _src, int _elem_size, int _count)
        {
            // Size is elements times element size, e.g. 3 elements of 16 bytes give 48.
            byte[] res = new byte[_elem_size * _count];
            if (0 < res.Length)
                System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)_src, res, 0, res.Length);
            return res;
        }

        public static void memcpy(byte[] _src, byte* _dst)
        {
            if (0 < _src.Length)
                System.Runtime.InteropServices.Marshal.Copy(_src, 0, (System.IntPtr)_dst, _src.Length);
        }
    }
}
