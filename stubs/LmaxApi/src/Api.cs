// Stand-in replacement for the venue's client library (Com.Lmax.Api): only the members this
// project calls, with an in-process stand-in for the venue behind them.
using System;

namespace Com.Lmax.Api
{
    public enum ProductType
    {
        CFD_DEMO,
        CFD_LIVE,
    }

    public enum TimeInForce
    {
        GoodForDay,
        FillOrKill,
        GoodTilCancelled,
        ImmediateOrCancel,
    }
}
