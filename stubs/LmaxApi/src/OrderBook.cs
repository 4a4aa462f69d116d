// Stand-in replacement for the venue's client library (Com.Lmax.Api): instruments and order books.
using System;
using System.Collections.Generic;

namespace Com.Lmax.Api.OrderBook
{
    public sealed class PricePoint
    {
        public PricePoint(decimal price, decimal quantity)
        {
            Price = price;
            Quantity = quantity;
        }

        public decimal Price { get; private set; }
        public decimal Quantity { get; private set; }
    }

    /// <summary>
    /// One instrument as the venue lists it: asset class is CURRENCY, INDEX, COMMODITY or RATE.
    /// </summary>
    public sealed class Instrument
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        public string AssetClass { get; set; }
        public string Currency { get; set; }
        public decimal TickSize { get; set; }
        public decimal ContractSize { get; set; }
    }

    /// <summary>
    /// The book of one instrument at one moment; price lists are best first, the time is in
    /// milliseconds since 1970 (UTC). The daily figures are null until the venue has them.
    /// </summary>
    public sealed class OrderBookEvent
    {
        public long InstrumentId { get; set; }
        public long Timestamp { get; set; }
        public List<PricePoint> BidPrices { get; set; }
        public List<PricePoint> AskPrices { get; set; }
        public bool HasLastTradedPrice { get; set; }
        public decimal LastTradedPrice { get; set; }
        public decimal? DailyHigh { get; set; }
        public decimal? DailyLow { get; set; }
        public decimal? PreviousClose { get; set; }
    }
}
