using System;
using System.Runtime.InteropServices;
namespace bc_api
{
    /// <summary>
    /// One real-time price record, as OnPriceChangedDelegate hands them over: sequential with
    /// Pack = 1, so the field order is the layout COM clients marshal against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("0F3D7C52-8B1E-4A6D-9C25-5E7B1A4F9D3C")]
    [ComVisible(true)]
    public struct BCRTData
    {
        [MarshalAs(UnmanagedType.BStr)] public string m_Contract;
        public Double m_Last;
        public Int32 m_LastVol;
        public Double m_Ask;
        public Int32 m_AskVol;
        public Double m_Bid;
        public Int32 m_BidVol;
        public Double m_Open;
        public Double m_High;
        public Double m_Low;
        public Double m_Prev;
        public Int32 m_TotalVol;
        public DateTime m_LastTime;
        public Int32 m_OpenInt;
        public DateTime m_LastTimeLocal;
        public Double m_Change;
        public Double m_ChangePercent;
        public Boolean m_RTTick;
    }
}
