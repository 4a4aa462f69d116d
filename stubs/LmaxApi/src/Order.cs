// Stand-in replacement for the venue's client library (Com.Lmax.Api): orders and executions.
using System;

namespace Com.Lmax.Api.Order
{
    public enum OrderType
    {
        MARKET_ORDER,
        LIMIT_ORDER_CHART,
        STOP_ORDER_CHART,
        LIMIT_ORDER_MOBILE_TRADER,
        MARKET_WITH_PROTECTION_ORDER,
        MARKET_ORDER_PRICE_WITH_PROTECTION_NOT_AVAILABLE,
        ORDER_TYPE_CHART_SWIPE,
        ORDER_TYPE_MOBILE_TRADER1,
        ORDER_TYPE_MOBILE_TRADER2,
        ORDER_TYPE_MOBILE_TRADER3,
    }

    /// <summary>
    /// An order as the venue reports it; the quantity is signed, positive for a buy.
    /// </summary>
    public sealed class Order
    {
        public long InstructionId { get; set; }
        public string OrderId { get; set; }
        public long InstrumentId { get; set; }
        public long AccountId { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal FilledQuantity { get; set; }
        public decimal CancelledQuantity { get; set; }
        public OrderType OrderType { get; set; }
    }

    /// <summary>
    /// A fill at Price or a cancel (CancelledQuantity) of an order.
    /// </summary>
    public sealed class Execution
    {
        public Order Order { get; set; }
        public decimal Price { get; set; }
        public decimal CancelledQuantity { get; set; }
    }
}
