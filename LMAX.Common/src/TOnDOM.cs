/*
 * Callback that receives depth-of-market data as a raw byte array.
 */
namespace LMAX.Common
{
    public delegate void TOnDOM ( byte[] data );
}
