/*
 * Translates orders between the host's MTPA_SOrder3 records and the Com.Lmax.Api order and
 * placement types, and tracks each live order under an integer MC id drawn from a shared counter.
 * OrderUtils holds the stateless mappings. SActiveOrder holds one order plus a small mode machine
 * that turns a modify request into a cancel and then a re-place, keeping the earlier fields so it
 * can fall back to them. OrderTable keeps the id-to-order dictionary under one lock and passes
 * orders and real-time ticks to a StopOrderEmulator. Broker updates enter through
 * OrderTable.OnAOState, and the eModeAction it hands back tells the caller whether to cancel or
 * place next; when the emulator reports ids for a tick, OnRTTick converts those orders to market
 * and places them.
 */
using System;
using System.Collections.Generic;
using LMAX.Common;

namespace LMAX.TradingPlugin
{
    using ATPluginInterfaceInterop;

    using Com.Lmax.Api;

    /// <summary>
    /// Static helpers only; the one piece of shared state is the id counter next_mc_order_id.
    /// </summary>
    public struct OrderUtils
    {
        /// <summary>
        /// Maps the host category to the API category; any category other than limit, market or
        /// stop throws, so ParamsFromOrder fails for it too.
        /// </summary>
        public static OrderCategory CategoryFromOrder(MTPA_SOrder3 Order)
        {

            switch (Order.Category)
            {
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit:
                    return OrderCategory.Limit;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket:
                    return OrderCategory.Market;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryStop:
                    return OrderCategory.Stop;
                default:
                    throw new Exception("Unsupported Order Category");
            }
        }

        /// <summary>
        /// Only buy and sell map; any other host action throws.
        /// </summary>
        public static OrderAction ActionFromOrder(MTPA_SOrder3 Order)
        {
            switch (Order.Action)
            {
                case MTPA_OrdrActn.MTPA_OrdrActnBuy:
                    return OrderAction.BUY;
                case MTPA_OrdrActn.MTPA_OrdrActnSell:
                    return OrderAction.SELL;
                default:
                    throw new Exception("Unsupported Order Action");
            }
        }

        /// <summary>
        /// Picks the price the API order needs: market carries none (0), stop uses StopPrice and
        /// limit uses LimitPrice. The value goes through decimal before ParamsFromPricedOrder casts
        /// it back to double.
        /// </summary>
        public static decimal PriceFromOrder(MTPA_SOrder3 Order)
        {
            switch (Order.Category)
            {
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket:
                    return 0;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryStop:
                    return (decimal)Order.StopPrice;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit:
                    return (decimal)Order.LimitPrice;
                default:
                    throw new Exception("Unsupported Order Category");
            }
        }

        public static bool IsMarketOrder(MTPA_SOrder3 Order)
        {
            return Order.Category == MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket;
        }

        public static bool IsStopOrder(MTPA_SOrder3 Order)
        {
            return Order.Category == MTPA_OrdrCtgry.MTPA_OrdrCtgryStop;
        }

        /// <summary>
        /// Time in force follows the category, not the host's TIFType: market and stop become
        /// fill-or-kill, limit good-til-cancelled. TIFType is consulted only for categories outside
        /// these three, and an unlisted TIF there throws NotSupportedException.
        /// </summary>
        public static TimeInForce TIFFromOrder(MTPA_SOrder3 Order)
        {
            switch (Order.Category)
            {
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket:
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryStop:
                    return TimeInForce.FillOrKill;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit:
                    return TimeInForce.GoodTilCancelled;
                default:
                    switch (Order.TIFType)
                    {
                        case MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceGTC:
                            return TimeInForce.GoodTilCancelled;
                        case MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceIOC:
                            return TimeInForce.ImmediateOrCancel;
                        case MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceFOK:
                            return TimeInForce.FillOrKill;
                        default:
                            throw new NotSupportedException(string.Format("Unsuppported TIF: {0}", Order.TIFType));
                    }
            }
        }

        /// <summary>
        /// Market placement uses the OrderPlaceParams constructor that takes no price.
        /// </summary>
        private static OrderPlaceParams ParamsFromMarketOrder(long acc_id, long instrument_id, MTPA_SOrder3 Order)
        {
            return new OrderPlaceParams(acc_id, instrument_id, CategoryFromOrder(Order),
                                        ActionFromOrder(Order), Order.Quantity, TIFFromOrder(Order));
        }

        private static OrderPlaceParams ParamsFromPricedOrder(long acc_id, long instrument_id, MTPA_SOrder3 Order)
        {
            return new OrderPlaceParams(acc_id, instrument_id, CategoryFromOrder(Order),
                                        ActionFromOrder(Order), Order.Quantity, (double)PriceFromOrder(Order),
                                        TIFFromOrder(Order));
        }

        /// <summary>
        /// Market orders take the price-less constructor; stop and limit go through PriceFromOrder.
        /// Example: a host stop with StopPrice 1.2345 yields stop params with price 1.2345 and
        /// FillOrKill.
        /// </summary>
        public static OrderPlaceParams ParamsFromOrder(long acc_id, long instrument_id, MTPA_SOrder3 Order)
        {
            if (IsMarketOrder(Order))
                return ParamsFromMarketOrder(acc_id, instrument_id, Order);

            return ParamsFromPricedOrder(acc_id, instrument_id, Order);
        }

        /// <summary>
        /// Anything that is not BUY becomes sell.
        /// </summary>
        public static MTPA_OrdrActn ActionFromOrder(OrderAction order_act)
        {
            return (order_act == OrderAction.BUY) ? MTPA_OrdrActn.MTPA_OrdrActnBuy : MTPA_OrdrActn.MTPA_OrdrActnSell;
        }
        public static MTPA_OrdrCtgry CategoryFromOrder(OrderCategory order_cat)
        {
            switch (order_cat)
            {
                case OrderCategory.Market:
                    return MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket;
                case OrderCategory.Limit:
                    return MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit;
                case OrderCategory.Stop:
                    return MTPA_OrdrCtgry.MTPA_OrdrCtgryStop;
                default:
                    throw new ArgumentOutOfRangeException("order_cat");
            }
        }
        /// <summary>
        /// Non-limit orders get 0; for a limit order with no price, Nullable .Value throws
        /// InvalidOperationException.
        /// </summary>
        public static double LimitPriceFromOrder(Order order)
        {
            return (order.Category == OrderCategory.Limit) ? (double)order.Price.Value : 0;
        }
        /// <summary>
        /// A stop order with no price falls back to the average fill price; non-stop orders get 0.
        /// </summary>
        public static double StopPriceFromOrder(Order order)
        {
            return (order.Category == OrderCategory.Stop) ? (order.Price.HasValue ? (double)order.Price.Value : order.FilledPriceD) : 0;
        }
        /// <summary>
        /// Same category rule as TIFFromOrder, expressed in host terms, so records built here carry
        /// the TIF that placement would send.
        /// </summary>
        public static MTPA_OrdrTimeInForce CalcTIF(OrderCategory order_cat)
        {
            switch (order_cat)
            {
                case OrderCategory.Market:
                case OrderCategory.Stop:
                    return MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceFOK;
                case OrderCategory.Limit:
                    return MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceGTC;
                default:
                    throw new ArgumentOutOfRangeException("order_cat");
            }
        }
        /// <summary>
        /// Both LimitPrice and StopPrice get the one Price; which of them is read later depends on
        /// Category. The remaining fields get fixed values.
        /// </summary>
        public static MTPA_SOrder3 SOrder3FromParams(OrderPlaceParams _params)
        {
            MTPA_SOrder3 res = new MTPA_SOrder3();

            res.Action = ActionFromOrder(_params.Action);
            res.Category = CategoryFromOrder(_params.Category);
            res.LimitPrice = _params.Price;
            res.StopPrice = _params.Price;
            res.Quantity = _params.Conracts;
            res.ReplacedOrderID = -1;
            res.tag = 0;
            res.TIFGTDDate = new DateTime();
            res.TIFType = CalcTIF(_params.Category);
            res.Type = MTPA_OrdrType.MTPA_Ordr;

            return res;
        }
        /// <summary>
        /// Same layout as SOrder3FromParams but built from a broker order, with the price split by
        /// category through LimitPriceFromOrder and StopPriceFromOrder.
        /// </summary>
        public static MTPA_SOrder3 SOrder3FromOrder(Order order)
        {
            MTPA_SOrder3 res = new MTPA_SOrder3();

            res.Action = ActionFromOrder(order.Action);
            res.Category = CategoryFromOrder(order.Category);
            res.LimitPrice = LimitPriceFromOrder(order);
            res.StopPrice = StopPriceFromOrder(order);
            res.Quantity = (int)order.Quantity;
            res.ReplacedOrderID = -1;
            res.tag = 0;
            res.TIFGTDDate = new DateTime();
            res.TIFType = CalcTIF(order.Category);
            res.Type = MTPA_OrdrType.MTPA_Ordr;

            return res;
        }

        /// <summary>
        /// Replaces whatever TIF the host sent with the one its category implies; every other field
        /// is kept.
        /// </summary>
        public static MTPA_SOrder3 NormalizeOrder3(MTPA_SOrder3 order3)
        {
            MTPA_SOrder3 res = order3;

            res.TIFType = CalcTIFByCategory(res.Category);

            return res;
        }
        /// <summary>
        /// Shared by every table; it starts at 1 and the post-increment returns the current value,
        /// so ids run 1, 2, 3. OrderTable uses -1 to mean not found, so ids from here start out
        /// positive.
        /// </summary>
        private static int next_mc_order_id = 1;
        public static int Get_NextMC_ID()
        {
            return next_mc_order_id++;
        }

        /// <summary>
        /// Like CalcTIF but on host categories, and an unknown category yields fill-or-kill instead
        /// of throwing.
        /// </summary>
        public static MTPA_OrdrTimeInForce CalcTIFByCategory(MTPA_OrdrCtgry category)
        {
            switch (category)
            {
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket:
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryStop:
                    return MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceFOK;
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit:
                    return MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceGTC;
                default:
                    return MTPA_OrdrTimeInForce.MTPA_OrdrTmInForceFOK;
            }

        }
    }

    /// <summary>
    /// One tracked order. m_order3 holds the current fields and m_order3old the fields from before
    /// a modify or a market conversion. m_omode decides how broker updates are handled: Default
    /// just records them, Premodified waits for the reply to the cancel of the old order, and
    /// Modified watches the re-placed one.
    /// </summary>
    public class SActiveOrder
    {
        public enum eOrderMode { eOMDefult, eOMPremodified, eOMModified };
        public enum eModeAction { eOMNone, eOMPlace, eOMCancel };
        /// <summary>
        /// True during either phase of a modify; ModifyOrder uses it to refuse a second modify.
        /// </summary>
        public bool is_modified
        {
            get
            {
                switch (m_omode)
                {
                    case eOrderMode.eOMPremodified:
                    case eOrderMode.eOMModified:
                        return true;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// Copies the requested fields from order into this one and returns what the caller must do
        /// next. The price flag copies both limit and stop price, and the quantity flag copies
        /// quantity. A stop order is edited in place, left in Default mode and returns eOMNone; any
        /// other order returns eOMCancel, and the reply to that cancel then arrives in
        /// OnPremodifiedState. If a modify is already running, nothing changes and eOMNone is
        /// returned.
        /// </summary>
        public eModeAction ModifyOrder(SActiveOrder order, MTPA_ModifiableOrderFields fFields)
        {
            eModeAction result = eModeAction.eOMNone;

            if (is_modified)
                return result;

            m_omode = eOrderMode.eOMPremodified;

            // Taken before any edit so that RestoreOldOrder and a rejected re-place can return to
            // these fields.
            m_order3old = m_order3;

            if ((fFields & MTPA_ModifiableOrderFields.MTPA_FieldLimitPrice) != 0)
            {
                m_order3.LimitPrice = order.m_order3.LimitPrice;
                m_order3.StopPrice = order.m_order3.StopPrice;
            }

            if ((fFields & MTPA_ModifiableOrderFields.MTPA_FieldQty) != 0)
                m_order3.Quantity = order.m_order3.Quantity;

            if (IsStopOrder())
            {
                m_omode = eOrderMode.eOMDefult;
                return eModeAction.eOMNone;
            }

            return eModeAction.eOMCancel;
        }
        /// <summary>
        /// Handles the broker's answer to the cancel sent for a modify. Canceled or Rejected moves
        /// to Modified and asks to place the edited order. Complete asks to place only what is
        /// still missing: a new quantity of 10 with 4 filled sets Quantity to 6 and places it; if
        /// the fills already cover the new quantity, the order ends Complete in Default mode. Any
        /// other state is ignored and Premodified stays.
        /// </summary>
        private SActiveOrder.eModeAction OnPremodifiedState(MTPA_OrdrsStatus state)
        {

            int delta_qty;

            switch (state)
            {
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusCanceled:
                    m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusPending;
                    m_omode = eOrderMode.eOMModified;
                    return eModeAction.eOMPlace;
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusComplete:
                    if ((delta_qty = m_order3.Quantity - Filled) > 0)
                    {
                        m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusPending;
                        m_omode = eOrderMode.eOMModified;
                        m_order3.Quantity = delta_qty;
                        return eModeAction.eOMPlace;
                    }
                    m_state = state;
                    m_omode = eOrderMode.eOMDefult;
                    break;
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusRejected:
                    m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusPending;
                    m_omode = eOrderMode.eOMModified;
                    return eModeAction.eOMPlace;
            }
            return eModeAction.eOMNone;
        }
        /// <summary>
        /// Abandons the modify: back to the saved fields and Default mode, with the state set to
        /// Modified.
        /// </summary>
        public void RestoreOldOrder()
        {

            m_omode = eOrderMode.eOMDefult;
            m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusModified;

            m_order3 = m_order3old;
        }
        /// <summary>
        /// Reply to the re-placed order. If it is rejected, the old order is restored and placed
        /// again once, unless the old one was a stop. A partial fill keeps the modified mode so that
        /// later updates stay on this path.
        /// </summary>
        private SActiveOrder.eModeAction OnModifiedState(MTPA_OrdrsStatus state)
        {

            switch (state)
            {
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusRejected:
                    if (m_order3old.Category == MTPA_OrdrCtgry.MTPA_OrdrCtgryStop)
                    {
                        m_omode = eOrderMode.eOMDefult;
                        m_state = state;
                        return eModeAction.eOMNone;
                    }
                    m_order3 = m_order3old;

                    m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusPending;
                    // The old order is placed as a plain one, so its own rejection ends it.
                    m_omode = eOrderMode.eOMDefult;

                    return eModeAction.eOMPlace;

                case MTPA_OrdrsStatus.MTPA_OrdrsStatusPartiallyFilled:
                    break;
                default:
                    m_omode = eOrderMode.eOMDefult;
                    m_state = state;
                    break;
            }
            return eModeAction.eOMNone;
        }

        /// <summary>
        /// No mode logic; it only records the state.
        /// </summary>
        private SActiveOrder.eModeAction OnDefaultState(MTPA_OrdrsStatus state)
        {
            m_state = state;
            return eModeAction.eOMNone;
        }
        /// <summary>
        /// Each update first refreshes the fill quantity, average price and both broker ids,
        /// whatever the mode, and then the mode picks the handler. Only in Default mode are the
        /// m_order3 fields rebuilt from the broker order, so a modify in progress keeps its edited
        /// fields.
        /// </summary>
        public eModeAction OnOrderState(Order order)
        {
            filled_qty = (int)order.FilledQuantity;
            avg_price = order.FilledPriceD;

            m_broker_id = order.OrderId;

            BrokerSpecificID = order.BrokerOrderId;

            switch (m_omode)
            {
                case eOrderMode.eOMPremodified:
                    
                    return OnPremodifiedState(order.State);
                case eOrderMode.eOMModified:
                    return OnModifiedState(order.State);
                default:                    
                    m_order3 = OrderUtils.SOrder3FromOrder(order);

                    return OnDefaultState(order.State);
            }
        }
        /// <summary>
        /// Built for a broker order that is not yet in the table; the fields come straight from it,
        /// and the symbol comes from the plugin's BrokerSymbol.
        /// </summary>
        public SActiveOrder(int mc_id,Order order, TradingPlugin _pl)
        {
            m_mc_id = mc_id;
            m_broker_id = order.OrderId;
            m_omode = eOrderMode.eOMDefult;
            m_order3 = OrderUtils.SOrder3FromOrder(order);
            m_state = order.State;
            filled_qty = (int)order.FilledQuantity;
            avg_price = order.FilledPriceD;
            m_Broker_Symbol = _pl.BrokerSymbol(order.InstrumentId);
            m_Account = order.AccountId.ToString();
            m_instrument_id = order.InstrumentId;
            BrokerSpecificID = order.BrokerOrderId;
        }

        /// <summary>
        /// Built from a host order before it is sent. It has no MC id (0) and no broker id yet;
        /// OrderTable.OnNewActiveOrder fills both in. TIF is normalized from the category, and the
        /// state starts at Modified.
        /// </summary>
        public SActiveOrder(MTPA_SOrder3 order3,string broker_symbol,string account,long instr_id)
        {
            m_mc_id = 0;
            m_broker_id = "";
            m_omode = eOrderMode.eOMDefult;
            m_order3 = OrderUtils.NormalizeOrder3(order3);
            m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatusModified;
            filled_qty = 0;
            avg_price = 0;
            m_Broker_Symbol = broker_symbol;
            m_Account = account;
            m_instrument_id = instr_id;
        }

        private MTPA_SOrder3 m_order3, m_order3old;
        private MTPA_OrdrsStatus m_state;
        private int filled_qty;
        private double avg_price;
        private string m_Broker_Symbol;
        private string m_Account;
        private eOrderMode m_omode;
        private int m_mc_id;
        private string m_broker_id;
        private long m_instrument_id;
        /// <summary>
        /// Set from each broker update, together with m_broker_id.
        /// </summary>
        public string BrokerSpecificID { get; private set; }
        public MTPA_SOrder3 Order3
        {
            get { return m_order3; }
            // The setter normalizes TIF in the same way the host-order constructor does.
            set
            {
                m_order3 = OrderUtils.NormalizeOrder3(value);
            }
        }
        /// <summary>
        /// Rebuilt from m_order3 on every read; Int64.Parse throws if m_Account is not a number.
        /// </summary>
        public OrderPlaceParams OrderPlaceParams
        {
            get
            {
                return OrderUtils.ParamsFromOrder(Int64.Parse(m_Account), m_instrument_id, m_order3);
            }
        }
        /// <summary>
        /// Switches the order to market when its stop triggers. The Modified mode routes the reply
        /// to OnModifiedState, where a rejection is not re-placed because the saved order is a
        /// stop.
        /// </summary>
        public void Convert2Market()
        {
            m_order3old = m_order3;
            m_order3.Category = MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket;
            m_omode = SActiveOrder.eOrderMode.eOMModified;
        }
        /// <summary>
        /// Leaves m_order3 and m_order3old as they are; only the mode returns to Default.
        /// </summary>
        public void CancelModify()
        {
            m_omode = eOrderMode.eOMDefult;
        }

        /// <summary>
        /// Canceled, Complete and Rejected end an order; every other state counts as live.
        /// </summary>
        public static bool IsFinalState(MTPA_OrdrsStatus state)
        {
            switch (state)
            {
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusCanceled:
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusComplete:
                case MTPA_OrdrsStatus.MTPA_OrdrsStatusRejected:
                    return true;
            }
            return false;
        }
        public bool is_final
        {
            get
            {
                return IsFinalState(m_state);
            }
        }

        public bool IsStopOrder()
        {
            return m_order3.Category == MTPA_OrdrCtgry.MTPA_OrdrCtgryStop;
        }

        /// <summary>
        /// True only for the three categories OrderUtils can map.
        /// </summary>
        public bool IsSupportedOrder()
        {
            switch (m_order3.Category)
            {
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket:
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryStop:
                case MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit:
                    return true;
            }
            return false;
        }
        public int MC_ID
        {
            set { m_mc_id = value; }
            get { return m_mc_id; }
        }
        public string BrokerID
        {
            get { return m_broker_id; }
            set { m_broker_id = value; }
        }
        public string Symbol
        {
            get
            {
                return m_Broker_Symbol;
            }
        }
        public long SymbolID
        {
            get
            {
                return m_instrument_id;
            }
        }
        public string Account
        {
            get { return m_Account; }
        }
        /// <summary>
        /// Parses m_Account on each read and throws if the account is not numeric.
        /// </summary>
        public long AccID
        {
            get
            {
                return Int64.Parse(m_Account);
            }
        }
        public MTPA_OrdrsStatus State
        {
            get { return m_state; }
            set { m_state = value; }
        }
        public int Filled { get { return filled_qty; } }
        public double FilledPriceD { get { return avg_price; } }
    }

    /// <summary>
    /// Registry of active orders keyed by MC id, with the stop emulator alongside. Every member
    /// takes the lock on m_active_orders, and the nested calls below rely on that lock being
    /// reentrant.
    /// </summary>
    class OrderTable
    {
        readonly TradingPlugin m_master;

        public OrderTable(TradingPlugin m_master)
        {
            this.m_master = m_master;
        }
        readonly Dictionary<int, SActiveOrder> m_active_orders = new Dictionary<int, SActiveOrder> ();

        /// <summary>
        /// Assigns both ids to the order, stores it under mc_id (replacing any entry with that id)
        /// and hands it to the stop emulator.
        /// </summary>
        public void OnNewActiveOrder(int mc_id, string brok_id, SActiveOrder _ao)
        {
            lock (m_active_orders)
            {
                _ao.MC_ID = mc_id;
                _ao.BrokerID = brok_id;
                m_active_orders[mc_id] = _ao;
                m_stop_emulator.push_stop_order(_ao);
            }            
        }
        public SActiveOrder ActiveOrder(int mc_id)
        {
            SActiveOrder res;
            lock(m_active_orders)
            {
                if(m_active_orders.TryGetValue(mc_id, out res))
                    return res;
            }
            return null;
        }
        /// <summary>
        /// Draws a new MC id and registers the order under it; the inner OnNewActiveOrder takes the
        /// same lock again, which Monitor allows for the thread that already holds it.
        /// </summary>
        public int OnNewActiveOrder(string brok_id, SActiveOrder _ao)
        {
            lock (m_active_orders)
            {
                int mc_id = OrderUtils.Get_NextMC_ID();
                OnNewActiveOrder(mc_id, brok_id, _ao);
                return mc_id;
            }            
        }
    
        /// <summary>
        /// Linear search by broker id. If nothing matches, a fresh MC id is returned but nothing is
        /// stored, so a second call with the same unknown id gets a different number.
        /// </summary>
        public int GetMCID(string id)
        {
            lock(m_active_orders)
            {
                foreach (var kvp in m_active_orders)
                {
                    if (kvp.Value.BrokerID == id)
                        return kvp.Value.MC_ID;
                }
                return OrderUtils.Get_NextMC_ID();
            }
        }           
        /// <summary>
        /// Edits the stored order with that MC id, not _ao itself, which only supplies the new
        /// fields. The edited order goes to the emulator again so that a changed stop price or
        /// quantity reaches it. An unknown id returns eOMNone.
        /// </summary>
        public SActiveOrder.eModeAction ModifyOrder(SActiveOrder _ao, MTPA_ModifiableOrderFields fFields)
        {
            SActiveOrder.eModeAction e = SActiveOrder.eModeAction.eOMNone;
            lock (m_active_orders)
            {
                SActiveOrder v;

                if (m_active_orders.TryGetValue(_ao.MC_ID, out v))
                {
                    e = v.ModifyOrder(_ao, fFields);
                    m_active_orders[v.MC_ID] = v;
                    m_stop_emulator.push_stop_order(v);
                }                
            }
            return e;
        }


        /// <summary>
        /// Routes one broker update by looking up its broker id. An unknown order is added under a
        /// new id with action eOMNone; a known one goes through SActiveOrder.OnOrderState, whose
        /// action is passed out. The MC id is returned in both cases.
        /// </summary>
        public int OnAOState(Order _order, out SActiveOrder.eModeAction action)
        {            
            int mc_id = -1;
            lock (m_active_orders)
            {
                foreach (var v in m_active_orders)
                {
                    if (v.Value.BrokerID == _order.OrderId)
                    {
                        mc_id = v.Key;
                        break;
                    }
                }
                if (mc_id < 0)
                {
                    mc_id = OrderUtils.Get_NextMC_ID();
                    m_active_orders[mc_id] = new SActiveOrder(mc_id, _order, m_master);
                    action = SActiveOrder.eModeAction.eOMNone;
                }
                else
                {
                    SActiveOrder _act_o = m_active_orders[mc_id];
                    action = _act_o.OnOrderState(_order);
                    m_active_orders[mc_id] = _act_o;
                }                
            }
            return mc_id;
        }
        /// <summary>
        /// Removes the order from both the emulator and the table; the result is true if either of
        /// them held it.
        /// </summary>
        public bool FinalizeOrder(int mc_id)
        {
            lock (m_active_orders)
            {
                bool res = m_stop_emulator.CancelStopOrder(mc_id);
                if (m_active_orders.Remove(mc_id) && !res)
                    res = true;
                return res;
            }            
        }
        /// <summary>
        /// The indexer throws KeyNotFoundException for an unknown id.
        /// </summary>
        public bool is_modified_mc_order(int id)
        {                        
            lock (m_active_orders)
            {
                return m_active_orders[id].is_modified;
            }
        }

        /// <summary>
        /// Asks the emulator which orders this tick triggers, then for each one converts it to
        /// market, places it at once and records the new broker id. As a market order it is sent
        /// without a price and as fill-or-kill.
        /// </summary>
        public void OnRTTick(RTTick tick, ITrading trading)
        {
            lock (m_active_orders)
            {
                var id_list = m_stop_emulator.OnRT(tick);                                
                foreach(int id in id_list)
                {
                    var o=m_active_orders[id];
                    o.Convert2Market();
                    o.BrokerID = trading.PlaceOrder(m_active_orders[id].OrderPlaceParams);
                    ReplaceAO(id, o);
                }
            }
        }
        /// <summary>
        /// Marks the order as Modified before storing it.
        /// </summary>
        public void ReplaceAO(int id, SActiveOrder _ao)
        {
            lock (m_active_orders)
            {
                _ao.State = MTPA_OrdrsStatus.MTPA_OrdrsStatusModified;
                m_active_orders[id] = _ao;
            }
        }
        
        readonly StopOrderEmulator m_stop_emulator = new StopOrderEmulator();
    }
}
