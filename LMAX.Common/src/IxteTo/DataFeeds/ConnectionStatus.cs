/*
 * Connection status values, numbered upward from zero for offline.
 */
namespace IxteTo.DataFeeds
{
    ///<summary>
    /// статус соединения
    ///</summary>
    public enum ConnectionStatus
    {
        eCS_OFFLINE = 0,
        eCS_ONLINE,
        eCS_CONNECTING,
        eCS_No_SYMBOL,
    }
}
