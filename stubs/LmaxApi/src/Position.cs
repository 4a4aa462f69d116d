// Stand-in replacement for the venue's client library (Com.Lmax.Api): positions.
using System;

namespace Com.Lmax.Api.Position
{
    public sealed class PositionEvent
    {
        public long AccountId { get; set; }
        public long InstrumentId { get; set; }
        public decimal OpenQuantity { get; set; }
        public decimal OpenCost { get; set; }
    }
}
