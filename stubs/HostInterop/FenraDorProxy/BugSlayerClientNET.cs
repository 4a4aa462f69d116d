// Stand-in for the crash-report client (BugSlayerClientNET): a plain stand-in that reports
// nothing; nothing here collects or sends crash data.
namespace BugSlayerClientNET
{
    public static class BSClientNET
    {
        public static void Activate()
        {
        }
    }
}
