/*
 * Emulates stop orders locally by holding them per symbol and checking each real-time tick against
 * their stop prices. push_stop_order files an order under its symbol ID, keyed by its MC_ID. OnRT
 * checks only that symbol's orders, removes the ones that trigger and returns their MC_IDs so the
 * caller can act on them. CancelStopOrder searches every symbol and removes the first order with
 * the given MC_ID. The outer dictionary is locked before any per-symbol collection is touched.
 */
using System;
using System.Collections.Generic;
using ATPluginInterfaceInterop;

namespace LMAX.TradingPlugin
{
    class StopOrderEmulator
    {
        public void push_stop_order(SActiveOrder order)
        {
            // Orders that are not stop orders are silently ignored.
            if (order.IsStopOrder())
            {
                lock (m_symbols)
                {
                    long symid = order.SymbolID;
                    SStopCol scol;
                    // A collection is created on the first stop order seen for a symbol. Entries
                    // stay in the dictionary after their orders are gone.
                    if (!m_symbols.TryGetValue(symid, out scol))
                    {
                        scol = new SStopCol();
                    }
                    // Pushing an MC_ID that is already held for this symbol replaces the earlier
                    // stop.
                    scol.push_stop_order(new SStopInfo(order.Order3, order.MC_ID));
                    m_symbols[symid] = scol;
                }
            }
        }

        public bool CancelStopOrder(int mc_id)
        {
            lock (m_symbols)
            {
                foreach (var pair in m_symbols)
                {
                    // Stops at the first symbol holding this MC_ID and reports false if none holds
                    // it.
                    if (pair.Value.CancelOrder(mc_id))
                    {
                        m_symbols[pair.Key] = pair.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list when the tick's instrument has no stop orders.
        /// </summary>
        public List<int> OnRT(LMAX.Common.RTTick tick)
        {
            lock (m_symbols)
            {
                SStopCol scol;
                if (m_symbols.TryGetValue(tick.InstrumentID, out scol))
                {
                    var exec_orders = scol.OnRT(tick);
                    if (exec_orders.Count > 0)
                        m_symbols[tick.InstrumentID] = scol;
                    return exec_orders;
                }
            }

            return new List<int>();
        }

        /// <summary>
        /// Snapshot of one stop: which quote side to watch, the trigger price and the MC_ID it
        /// reports.
        /// </summary>
        struct SStopInfo
        {
            LMAX.Common.FieldType m_price_field;
            decimal m_stop_price;
            int m_mc_id;

            public SStopInfo(MTPA_SOrder3 order, int mc_id)
            {
                // Buy stops watch the bid, while every other action, not only sell, watches the
                // ask.
                if (order.Action == MTPA_OrdrActn.OA_BUY)
                    m_price_field = LMAX.Common.FieldType.BID;
                else
                   m_price_field = LMAX.Common.FieldType.ASK;

                m_stop_price = (decimal)order.StopPrice;
                m_mc_id = mc_id;
            }

            /// <summary>
            /// Triggers only on a tick of the watched side. LAST ticks never trigger. A buy stop at
            /// 1.2500 fires on a bid of 1.2500 or 1.2501. A sell stop at 1.2500 fires on an ask of
            /// 1.2500 or 1.2499.
            /// </summary>
            public bool is_executed(LMAX.Common.RTTick tick)
            {
                if (tick.Data.Field == m_price_field)
                {
                    switch (m_price_field)
                    {
                        case LMAX.Common.FieldType.BID:
                            if (tick.Data.Price >= m_stop_price)
                                return true;
                            break;
                        case LMAX.Common.FieldType.ASK:
                            if (tick.Data.Price <= m_stop_price)
                                return true;
                            break;
                    }
                }

                return false;
            }

            public int MC_ID { get { return m_mc_id; } }
        }

        /// <summary>
        /// Stop orders of one symbol, keyed by MC_ID.
        /// </summary>
        class SStopCol
        {
            public void push_stop_order(SStopInfo stop)
            {
                lock (m_stop_col)
                {
                    m_stop_col[stop.MC_ID] = stop;
                }
            }

            void ErsaseExecOrders(List<int> exec)
            {
                foreach (int i in exec)
                {
                    m_stop_col.Remove(i);
                }
            }

            public List<int> OnRT(LMAX.Common.RTTick tick)
            {
                var exec_orders = new List<int>();

                lock (m_stop_col)
                {
                    foreach (SStopInfo info in m_stop_col.Values)
                    {
                        if (info.is_executed(tick))
                            exec_orders.Add(info.MC_ID);
                    }

                    // Removal happens after the loop because removing from the dictionary while
                    // enumerating its Values would throw.
                    ErsaseExecOrders(exec_orders);
                }

                return exec_orders;
            }

            public bool CancelOrder(int mc_id)
            {
                return m_stop_col.Remove(mc_id);
            }

            Dictionary<int, SStopInfo> m_stop_col = new Dictionary<int, SStopInfo>();
        }

        Dictionary<long, SStopCol> m_symbols = new Dictionary<long, SStopCol>();
    }
}
