/*
 * Connection states; the later names are aliases for the three base values.
 */
namespace LMAX.Common
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
        ReConnecting,

        Reconnecting = ReConnecting,
        Connecting = ReConnecting,
        Online = Connected,
        Offline = Disconnected,
    }
}
