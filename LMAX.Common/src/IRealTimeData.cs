/*
 * Subscription contract for three feeds: real-time ticks, depth of market and status line. Each
 * subscription pairs a request with a callback sink, and each unsubscribe call takes the same
 * request and sink pair that was registered. The extra Boolean overloads of SubscribeToRT pass
 * further options alongside that pair.
 */
using System;

namespace LMAX.Common
{
    /// <summary>
    /// user access to real time data
    /// </summary>
    public interface IRealTimeData
    {
        void SubscribeToRT ( RTDataRequest _request, TOnRealTime _sink );
        void SubscribeToRT ( RTDataRequest _request, TOnRealTime _sink, Boolean _dont_fire_cur_state );
        void SubscribeToRT ( RTDataRequest _request, TOnRealTime _sink, Boolean _dont_fire_cur_state, Boolean _high_priority );
        void UnSubscribeFromRT ( RTDataRequest _request, TOnRealTime _sink );

        void SubscribeDOM ( DomRequest _request, TOnDOM _sink );
        void UnSubscribeDOM ( DomRequest _request, TOnDOM _sink );

        void SubscribeSL ( StatusLineRequest _request, TOnStatusLine _sink );
        void UnSubscribeSL ( StatusLineRequest _request, TOnStatusLine _sink );
    }
}
