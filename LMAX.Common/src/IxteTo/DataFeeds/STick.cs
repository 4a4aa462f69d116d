using System.Runtime.InteropServices;

namespace IxteTo.DataFeeds
{
    /// <summary>
    /// tick as the host reads it: Date is the OLE day, Time the seconds of the day, Status the BarStatus bits
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct STick
    {
        public int Date;
        public int Time;
        public double Price;
        public float Volume;
        public int Status;
    }
}
