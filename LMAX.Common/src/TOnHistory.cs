/*
 * Callback receiving a block of history bytes and a completion flag.
 */
namespace LMAX.Common
{
    public delegate void TOnHistory(byte[] data,bool _complete);
}
