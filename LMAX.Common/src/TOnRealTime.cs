/*
 * Callback receiving one or more real-time ticks as a params array.
 */
namespace LMAX.Common
{
    public delegate void TOnRealTime(params RTTick[] data);
}
