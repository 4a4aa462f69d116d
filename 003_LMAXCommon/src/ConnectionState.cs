namespace LMAX.Common
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
        ReConnecting,
    }
}
