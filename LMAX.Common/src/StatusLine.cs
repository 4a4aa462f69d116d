/*
 * Snapshot of one order-book event: the time, the day's high and low, the previous close, the last
 * trade and the first bid and ask levels.
 */
using System;
using Com.Lmax.Api.OrderBook;

namespace LMAX.Common
{
    /// <summary>
    /// the day's figures and the top of the book of an instrument
    /// </summary>
    [Serializable]
    public struct StatusLine
    {
        public StatusLine(OrderBookEvent bookEvent) : this()
        {
            Time = Utils.Time_t2DateTime(bookEvent.Timestamp);
            // Missing values become 0, so a 0 here cannot be told apart from a real zero price.
            DailyHigh = bookEvent.DailyHigh ?? 0;
            DailyLow = bookEvent.DailyLow ?? 0;
            PrevClose = bookEvent.PreviousClose ?? 0;
            Last = bookEvent.HasLastTradedPrice ? bookEvent.LastTradedPrice : 0;
            // An empty side leaves BestBid or BestAsk at default, whose Field is 0, so
            // Tick.IsEmpty reports true for it.
            if (0 < bookEvent.BidPrices.Count)
                BestBid = new Tick(FieldType.BID, bookEvent.BidPrices[0]);
            if (0 < bookEvent.AskPrices.Count)
                BestAsk = new Tick(FieldType.ASK, bookEvent.AskPrices[0]);
        }

        public DateTime Time { get; private set; }
        public decimal DailyHigh { get; private set; }
        public decimal DailyLow { get; private set; }
        public decimal PrevClose { get; private set; }
        public decimal Last { get; private set; }
        public Tick BestBid { get; private set; }
        public Tick BestAsk { get; private set; }
    }
}
