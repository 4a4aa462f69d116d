/*
 * Two packed, sequential bar layouts. SBarEx is SBar with OpenInterest inserted before Status, so
 * they differ byte for byte. With Pack = 1, SBar is 76 bytes with Status at offset 72. SBarEx is
 * 80 bytes with OpenInterest at 72 and Status at 76.
 */
using System.Runtime.InteropServices;

namespace IxteTo.DataFeeds
{
    /// <summary>
    /// bar as the host reads it
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SBar
    {
        public int Date;
        public int Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public float TotalTicks;
        public float UpTicks;
        public float DownTicks;
        public float UnchangedTicks;
        public float TotalVolume;
        public float UpVolume;
        public float DownVolume;
        public float UnchangedVolume;
        public int Status;
    }

    /// <summary>
    /// bar with open interest
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SBarEx
    {
        public int Date;
        public int Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public float TotalTicks;
        public float UpTicks;
        public float DownTicks;
        public float UnchangedTicks;
        public float TotalVolume;
        public float UpVolume;
        public float DownVolume;
        public float UnchangedVolume;
        public float OpenInterest;
        public int Status;
    }
}
