/*
 * Price-field flags, where QUOTES combines BID and ASK; every other name aliases one of these,
 * such as MidPrice for QUOTES.
 */
using System;

namespace LMAX.Common
{
    [Flags]
    public enum FieldType
    {
        BID = 0X01,
        ASK = 0X02,
        TRADE = 0X04,
        QUOTES = BID | ASK,

        Bid = BID,
        Ask = ASK,
        Trade = TRADE,
        Quotes = QUOTES,
        BEST_BID = BID,
        BEST_ASK = ASK,
        LAST = TRADE,
        MidPrice = QUOTES,
        SNAPSHOT_FULL_REFRESH = TRADE,
    }
}
