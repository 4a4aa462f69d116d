/*
 * Callback receiving the previous and the new connection state, in that order.
 */
namespace LMAX.Common
{
    public delegate void TConnectionStateChanged(
        ConnectionState _old_state,
        ConnectionState _new_state);
}
