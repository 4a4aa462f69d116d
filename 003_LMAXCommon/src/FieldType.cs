using System;

namespace LMAX.Common
{
    [Flags]
    public enum FieldType
    {
        BID = 0X01,
        ASK = 0X02,
        TRADE = 0X04
    }
}
