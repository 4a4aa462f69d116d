/*
 * Connects a COM host's MTPA trading interfaces to an LMAX server proxy. Host calls that place,
 * modify or cancel orders run synchronously on an active-object channel, while notifications back
 * to the host (order states, balances, currencies, positions and ticks) are queued on the same
 * channel. Initialize must come first, since it creates that channel and stores the host
 * callbacks. The proxy is built lazily from the last connection parameters and is torn down, with
 * its event handlers detached, by Connect, Disconnect and Uninitialize. An order table maps host
 * order ids to broker orders; stop orders stay in the table without being sent, and real-time
 * ticks are fed to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LMAX.Common;
using IxteTo.ActiveObject;
using System.Diagnostics;
using LMAX.Server.Proxy;
using ATPluginInterfaceInterop;

namespace LMAX.TradingPlugin
{
    /// <summary>
    /// COM class the host creates through its ProgId or Guid. AutoDual exposes the members both
    /// through IDispatch and as a vtable interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("cea19ce8-a7c1-420f-8e7e-0df67460b612")]
    [ProgId("IXROLIX.LMAXTradingPlugin.1")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class TradingPlugin : Utils.MarshalByRefObjectInfiniteLifeTime,
        MTPA_ITradingPlugin,
        MTPA_ITradingPlugin3,
        MTPA_ITradingPluginInfo,
        MTPA_ITradingPluginSymbology,
        MTPA_ITradingPluginSymbology3,
        MTPA_ITPSerializable,
        MTPA_ITraderPropertiesInfo,
        MTPA_ITradingPluginOrdersModify,
        MTPA_ITradingPluginOrders3Modify,
        MTPA_ITradingPluginInfo2
    {
        #region Fields

        /// <summary>
        /// Orders keyed by host-side id, built with this instance as its owner.
        /// </summary>
        private readonly OrderTable m_Orders;
        /// <summary>
        /// Cache from instrument id to broker symbol name, filled by Instrument_id and
        /// BrokerSymbol; a failed lookup caches null.
        /// </summary>
        private readonly Dictionary<long, string> m_id_2_symbol = new Dictionary<long, string>();
        /// <summary>
        /// Reference count of real-time subscriptions per symbol. The server is asked to subscribe
        /// only when a count goes from 0 to 1, and to unsubscribe only when it drops from 1 to 0.
        /// </summary>
        private readonly Dictionary<string, int> m_subscribed_symbols = new Dictionary<string, int>();
        /// <summary>
        /// Last position sent to the host for each position ID, so later updates can send only
        /// changed attributes.
        /// </summary>
        private readonly Dictionary<string, Position> m_positions = new Dictionary<string, Position>();

        /// <summary>
        /// Refreshed on every cash-account property query.
        /// </summary>
        private Account[] m_accounts;
        /// <summary>
        /// Host callback set in Initialize; tick data goes through this reference.
        /// </summary>
        private MTPA_HOST_ITradingPluginEvents m_adviser;
        /// <summary>
        /// Same host object cast to the version-3 events; the cast in Initialize throws
        /// InvalidCastException if the host lacks that interface.
        /// </summary>
        private MTPA_HOST_ITradingPluginEvents3 m_adviser3;
        /// <summary>
        /// Thread on which order work and all queued host notifications run.
        /// </summary>
        private ActiveObject m_channel;
        /// <summary>
        /// Null until Connect; Impl builds the proxy from it.
        /// </summary>
        private LoginParams m_conn_params; // last connection params
        /// <summary>
        /// Created on demand by Impl and reset to null by _free_impl.
        /// </summary>
        private LMAXServerProxy m_impl;
        /// <summary>
        /// Set from the login result in Connect and cleared by Disconnect.
        /// </summary>
        private bool m_is_connected;
        /// <summary>
        /// These three flags record whether the matching event handlers are attached, so they are
        /// attached once and detached only when attached.
        /// </summary>
        private bool subscribed_accounts;
        private bool subscribed_orders;
        private bool subscribed_positions;
        #endregion

        /// <summary>
        /// The order table gets this instance so it can call back into it.
        /// </summary>
        public TradingPlugin()
        {
            m_Orders = new OrderTable(this);
        }

        /// <summary>
        /// Goes through Impl, so reading it can create a proxy.
        /// </summary>
        private ITrading Trading
        {
            get { return Impl.Service.Trading; }
        }

        /// <summary>
        /// Lazily creates the proxy from m_conn_params. After _free_impl any access builds a fresh
        /// proxy, which is why UnSubscribeAll checks m_impl directly rather than going through this
        /// property.
        /// </summary>
        private LMAXServerProxy Impl
        {
            get
            {
                if (ReferenceEquals(null, m_impl))
                {
                    m_impl = new LMAXServerProxy(m_conn_params, false);
                }
                return m_impl;
            }
        }

        #region MTPA_ITradingPluginInfo Members

        /// <summary>
        /// The channel is started before the host is stored; until this runs, _async drops every
        /// notification and DoSync callers would hit a null channel.
        /// </summary>
        public void Initialize(MTPA_HOST_ITradingPluginEvents Host)
        {
            Trace.TraceInformation("Start initializing instance {0}",GetHashCode());
            m_channel = new ActiveObjectOnWindowMessages(true);
            m_channel.Start();
            m_adviser = Host;
            m_adviser3 = (MTPA_HOST_ITradingPluginEvents3) Host;
            Trace.TraceInformation("Initializing instance {0} success", GetHashCode());
        }

        /// <summary>
        /// Host references are released first, then the proxy is freed (detaching all handlers),
        /// and only then is the channel stopped and disposed, so proxy teardown happens while the
        /// channel still exists.
        /// </summary>
        public void Uninitialize()
        {
            Trace.TraceInformation("Start UNinitializing instance {0}", GetHashCode());
            Utils.FinalReleaseComRef(ref m_adviser);
            Utils.FinalReleaseComRef(ref m_adviser3);
            _free_impl();

            m_channel.Stop();
            m_channel.Dispose();
            m_channel = null;
            Trace.TraceInformation("UnInitializing instance {0} success", GetHashCode());
            
        }

        #endregion

        #region MTPA_ITradingPlugin Members

        /// <summary>
        /// Parses the connection string into LoginParams and frees any previous proxy, so the next
        /// Impl access builds one from the new parameters. A login failure is queued to the host as
        /// an alert and rethrown to the caller.
        /// </summary>
        public void Connect(object ConnectionParams)
        {
            var login_params = Utils.FromString<LoginParams>(ConnectionParams.ToString());
            m_conn_params = login_params;
            _free_impl();
            try
            {
                // The state-change handler is attached only after login, so the state reached by
                // login is reported below from IsLoggedIn rather than through the handler.
                Impl.Service.Connection.AccureLogin();
                Impl.Service.Connection.ConnectionStateChanged += Connection_ConnectionStateChanged;
                m_is_connected = Impl.Service.Connection.IsLoggedIn;
            }
            catch (Exception e)
            {
                _async(() => m_adviser.OnMessage(MTPA_MessageType.MtMsgAlert, MTPA_ErrorCodes.EcFail, e.Message));
                throw;
            }
            // Sent directly on the caller's thread, unlike handler-driven state changes, which are
            // queued.
            m_adviser3.OnConnectionState(m_is_connected ? MTPA_ConnectionState.csLoggedIn : MTPA_ConnectionState.csOffline, "Connected to LMAX");
        }

        /// <summary>
        /// Proxy connection changes are queued to the host through the channel, with an empty
        /// message.
        /// </summary>
        public void Connection_ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
        {
            _async(()=>m_adviser3.OnConnectionState(CS2MTPA_CS(_new_state), string.Empty));
        }

        /// <summary>
        /// Any state other than the three mapped ones throws; because it runs inside a queued job,
        /// the exception surfaces on the channel thread.
        /// </summary>
        private static MTPA_ConnectionState CS2MTPA_CS(ConnectionState _new_state)
        {
            switch (_new_state)
            {
                case ConnectionState.Online:
                    return MTPA_ConnectionState.csLoggedIn;
                case ConnectionState.Offline:
                    return MTPA_ConnectionState.csOffline;
                case ConnectionState.Connecting:
                    return MTPA_ConnectionState.csConnecting;
            }
            throw new NotSupportedException(string.Format("unknown connection state {0}",_new_state));
        } 

        /// <summary>
        /// Removes real-time subscriptions while the proxy still exists; _free_impl repeats this
        /// through UnSubscribeAll, where the symbol list is then already empty.
        /// </summary>
        public void Disconnect()
        {
            UnsubscribeFromRTAll();
            m_adviser3.OnConnectionState(MTPA_ConnectionState.csOffline, "Disconnected from LMAX");
            m_is_connected = false;
            _free_impl();
        }

        /// <summary>
        /// No per-trader state is kept, so creating or deleting a trader does nothing.
        /// </summary>
        public void CreateTrader(string BrokerSymbolName, int _TraderID)
        {
            
        }

        public void DeleteTrader(int _TraderID)
        {
            
        }

        /// <summary>
        /// The older order structure is rejected; hosts must use the MTPA_SOrder3 overload.
        /// </summary>
        public int PlaceOrder(int TraderId, string BrokerSymbolName, object AdditionalParams, MTPA_SOrder Order)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs synchronously on the channel, so it is serialized with placement, modification and
        /// queued notifications.
        /// </summary>
        public void CancelOrder(int TraderId, int OrderID)
        {
            m_channel.DoSync(
                () => CancelOrderImpl(TraderId, OrderID));
        }

        /// <summary>
        /// True only if Connect saw a login and the proxy still reports one; reading it creates a
        /// proxy when none exists.
        /// </summary>
        public bool IsConnected
        {
            get { return m_is_connected && Impl.Service.Connection.IsLoggedIn; }
        }        

        /// <summary>
        /// Returns the host-side order id chosen by PlaceOrderImpl, including for rejected orders.
        /// </summary>
        public int PlaceOrder(int TraderId, string BrokerSymbolName, string Account, object AdditionalParams,
                              MTPA_SOrder3 Order)
        {
            return m_channel.DoSync(() => PlaceOrderImpl(TraderId, BrokerSymbolName, Account, AdditionalParams, Order));
        }

        /// <summary>
        /// Each category attaches its event handlers once and then resends the current snapshot;
        /// any other value throws.
        /// </summary>
        public void RequestUpdates(MTPA_UpdatableItems _update_cat)
        {
            switch (_update_cat)
            {
                case MTPA_UpdatableItems.MTPA_POSITIONS:
                    ResubscribePositions();
                    break;
                case MTPA_UpdatableItems.MTPA_ACOUNTS:
                    ResubscribeAccounts();
                    break;
                case MTPA_UpdatableItems.MTPA_ORDERS:
                    ResubscribeOrders();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("_update_cat");
            }
        }

        /// <summary>
        /// The table turns a broker order update into a host id and a follow-up action. Updates
        /// whose state is still not finalized are dropped. The host is told the state, final orders
        /// are removed from the table, and an eOMPlace answer sends the order again through
        /// OrderActionRePlace.
        /// </summary>
        private void NotifyOrderImpl(Order order)
        {
            SActiveOrder.eModeAction action;
            var mcid = m_Orders.OnAOState(order, out action);
            var ao = m_Orders.ActiveOrder(mcid);
            if (ao.State == MTPA_OrdrsStatus.orsNotFinalized)
            {
                return;
            }
            string symbol = BrokerSymbol(ao.SymbolID);
            string spec_id = order.BrokerOrderId;
            // Falls back to the host id as the broker-specific id when the broker gives none.
            if (string.IsNullOrEmpty(spec_id))
            {
                spec_id = mcid.ToString();
            }
            // The same filled price is passed for both price arguments.
            m_adviser3.OnOrderState(symbol, ao.Account, mcid, ao.Order3, ao.State, ao.Filled,
                                    ao.FilledPriceD, ao.FilledPriceD, spec_id,
                                    order.RejectReason);
            if (ao.is_final)
            {
                m_Orders.FinalizeOrder(mcid);
            }
            if (action == SActiveOrder.eModeAction.eOMPlace)
            {
                OrderActionRePlace(mcid, ao);
            }

            // Keeps a subscription for every symbol with order activity; an existing one is left
            // at its current count.
            if (!m_subscribed_symbols.ContainsKey(symbol))
            {
                SubscribeToRT(symbol);
            }
        }

        /// <summary>
        /// Stop orders are only stored again; other orders are sent to the server and get the new
        /// broker id before the table entry is replaced.
        /// </summary>
        public void OrderActionRePlace(int mc_id, SActiveOrder ao)
        {
            if (!ao.IsStopOrder())
            {
                ao.BrokerID = Trading.PlaceOrder(ao.OrderPlaceParams);
            }
            m_Orders.ReplaceAO(mc_id, ao);
        }

        /// <summary>
        /// Reports an order's current state from the table without changing it; null or
        /// not-finalized orders are ignored.
        /// </summary>
        private void NotifyActiveOrderImpl(SActiveOrder ao)
        {
            if (ao == null)
            {
                return;
            }
            if (ao.State == MTPA_OrdrsStatus.orsNotFinalized)
            {
                return;
            }
            string symbol = BrokerSymbol(ao.SymbolID);
            string spec_id = ao.BrokerSpecificID;
            if (string.IsNullOrEmpty(spec_id))
            {
                spec_id = ao.MC_ID.ToString();
            }
            m_adviser3.OnOrderState(symbol, ao.Account, ao.MC_ID, ao.Order3, ao.State, ao.Filled,
                                    ao.FilledPriceD, ao.FilledPriceD, spec_id, "");
        }

        /// <summary>
        /// Builds the requested order under the existing host id and asks the table how to apply
        /// it. eOMCancel cancels the broker order; any other answer reports the table's current
        /// entry. On any exception the old order is restored, stored again and reported active with
        /// the error text.
        /// </summary>
        private void ModifyOrderImpl(int OrderID, string BrokerSymbolName, string Account, MTPA_SOrder3 Order,
                                     MTPA_ModifiableOrderFields fFields)
        {
            SActiveOrder ao = null;
            // True while ao still holds the newly built request; the catch block then swaps in the
            // table's entry before restoring it.
            bool was_changed = true;
            try
            {
                ao = new SActiveOrder(Order, BrokerSymbolName, Account, Instrument_id(BrokerSymbolName))
                    {
                        MC_ID = OrderID
                    };
                var act = m_Orders.ModifyOrder(ao, fFields);
                if (SActiveOrder.eModeAction.eOMCancel == act)
                {
                    // Cancels using the broker id held by the table, not the request's.
                    Trading.CancelOrder(m_Orders.ActiveOrder(OrderID).BrokerID);
                }
                else
                {
                    // From here ao is the table's entry, so the catch block can restore it
                    // directly.
                    was_changed = false;
                    ao = m_Orders.ActiveOrder(OrderID);
                    NotifyActiveOrderImpl(ao);
                }
            }
            catch (Exception e)
            {
                // For example, an unknown symbol makes Instrument_id throw before the table is
                // asked; was_changed is still true, so the stored order is read back and restored.
                if (was_changed)
                {
                    ao = m_Orders.ActiveOrder(OrderID);
                }
                // If the host id is not in the table, nothing is restored or reported.
                if (ao != null)
                {
                    ao.RestoreOldOrder();
                    m_Orders.OnNewActiveOrder(OrderID, ao.BrokerID, ao);
                    OnOrderState(OrderID, ao.BrokerID, MTPA_OrdrsStatus.orsActive, ao.BrokerSpecificID,
                                 BrokerSymbolName, Account, ao.Order3, e.Message);
                }
            }
        }

        /// <summary>
        /// Subscribes the symbol, builds the order and rejects unsupported categories. A stop order
        /// gets a locally generated id and is reported active at once; any other order goes to the
        /// server and the table assigns the host id. Any exception yields a fresh id that is
        /// reported rejected.
        /// </summary>
        public int PlaceOrderImpl(int TraderId, string BrokerSymbolName, string Account, object AdditionalParams,
                                  MTPA_SOrder3 Order)
        {
            try
            {
                // The subscription is taken before validation, so it stays counted even if
                // placement then fails.
                if (!m_subscribed_symbols.ContainsKey(BrokerSymbolName))
                {
                    SubscribeToRT(BrokerSymbolName);
                }
                var ao = new SActiveOrder(Order, BrokerSymbolName, Account, Instrument_id(BrokerSymbolName));
                if (!ao.IsSupportedOrder())
                {
                    var err = "Unsupported order category: " + Order.Category;
                    throw new Exception(err);
                }
                var op_params = ao.OrderPlaceParams;
                if (ao.IsStopOrder())
                {
                    // The local id doubles as broker id and broker-specific id, since nothing is
                    // sent to the server.
                    int mc_sideid = OrderUtils.Get_NextMC_ID();
                    m_Orders.OnNewActiveOrder(mc_sideid, mc_sideid.ToString(), ao);
                    OnOrderState(mc_sideid, mc_sideid.ToString(), MTPA_OrdrsStatus.orsActive,
                                 mc_sideid.ToString(),
                                 BrokerSymbolName, Account, Order, "");
                    return mc_sideid;
                }
                // The broker's order id is passed to the table, which returns the host-side id.
                var order_id = Trading.PlaceOrder(op_params);
                return m_Orders.OnNewActiveOrder(order_id, ao);
            }
            catch (Exception e)
            {
                var mc_id = OrderUtils.Get_NextMC_ID();
                // Queued on the channel rather than sent in place; the caller still receives mc_id
                // as the rejected order's id.
                _async(() => OnOrderStateMC(MTPA_OrdrsStatus.orsRejected, mc_id, BrokerSymbolName, Account, Order, e.Message));
                return mc_id;
            }
        }

        /// <summary>
        /// Currency goes to the host as a named extended attribute.
        /// </summary>
        private void NotifyCuurencyImpl(Account acc)
        {
            m_adviser3.OnAccountUpdatesEx(acc.ID, "Currency", acc.Currency);
        }

        /// <summary>
        /// Queues one job that walks all accounts later on the channel thread.
        /// </summary>
        private void NotifyAllCurrency(IEnumerable<Account> accs)
        {
            _async(() =>
                       {
                           foreach (var acc in accs)
                           {
                               NotifyCuurencyImpl(acc);
                           }
                       });
        }

        /// <summary>
        /// Sends five balance attributes, each cast to double; skipped when the version-3 host
        /// reference is null.
        /// </summary>
        private void NotifyBalanceImpl(AccountBalance balance)
        {
            if (null != m_adviser3)
            {
                m_adviser3.OnAccountUpdates(balance.ID, MTPA_AccountAttribites.aatAvailableFunds,
                                            (double) balance.Available2Trade);
                m_adviser3.OnAccountUpdates(balance.ID, MTPA_AccountAttribites.aatCashBalance,
                                            (double) balance.Balance);
                m_adviser3.OnAccountUpdates(balance.ID, MTPA_AccountAttribites.aatFloatingPL,
                                            (double) balance.UnrealisedProfitAndLoss);
                m_adviser3.OnAccountUpdates(balance.ID, MTPA_AccountAttribites.aatMargin, (double) balance.Margin);
                m_adviser3.OnAccountUpdates(balance.ID, MTPA_AccountAttribites.aatMarginRatio,
                                            (double) balance.MarginPrcnt);
            }
        }

        /// <summary>
        /// Queues one job for the whole batch of balances.
        /// </summary>
        private void NotifyAllBalances(IEnumerable<AccountBalance> accounts)
        {
            _async(() =>
                       {
                           foreach (var acc in accounts)
                           {
                               NotifyBalanceImpl(acc);
                           }
                       });
        }

        /// <summary>
        /// Subscribes the position's symbol, then sends attributes against the cached copy.
        /// Deletions come through the same path and are sent and cached like any other update.
        /// </summary>
        private void NotifyPositionImpl(Position position)
        {
            if (!m_subscribed_symbols.ContainsKey(position.Instrument.Name))
            {
                SubscribeToRT(position.Instrument.Name);
            }
            if (null != m_adviser3)
            {
                Position old;
                // Only attributes that differ from the last cached position are sent. A new position
                // sends average price, quantity and open P/L.
                if (m_positions.TryGetValue(position.ID, out old))
                {
                    // avg price
                    if (position.AvgPrice != old.AvgPrice)
                    {
                        // Example: cached AvgPrice 1.2, MP 10, OpenPL 5 and new AvgPrice 1.2, MP
                        // 12, OpenPL 7 send only quantity and open P/L.
                        m_adviser3.OnPositionUpdates2(position.Instrument.Name, position.AccountID.ToString(),
                                                      MTPA_PositionAttribites.posAvgPrice,
                                                      position.AvgPrice,
                                                      position.Instrument.Currency);
                    }
                    if (position.MP != old.MP)
                    {
                        m_adviser3.OnPositionUpdates2(position.Instrument.Name,
                                                      position.AccountID.ToString(),
                                                      MTPA_PositionAttribites.posQty,
                                                      position.MP,
                                                      position.Instrument.Currency);
                    }
                    if (position.OpenPL != old.OpenPL)
                    {
                        m_adviser3.OnPositionUpdates2(position.Instrument.Name,
                                                      position.AccountID.ToString(),
                                                      MTPA_PositionAttribites.posOpenPL,
                                                      position.OpenPL,
                                                      position.Instrument.Currency);
                    }
                }
                else
                {
                    m_adviser3.OnPositionUpdates2(position.Instrument.Name,
                                                  position.AccountID.ToString(),
                                                  MTPA_PositionAttribites.posAvgPrice,
                                                  position.AvgPrice,
                                                  position.Instrument.Currency);
                    m_adviser3.OnPositionUpdates2(position.Instrument.Name,
                                                  position.AccountID.ToString(),
                                                  MTPA_PositionAttribites.posQty,
                                                  position.MP,
                                                  position.Instrument.Currency);
                    m_adviser3.OnPositionUpdates2(position.Instrument.Name,
                                                  position.AccountID.ToString(),
                                                  MTPA_PositionAttribites.posOpenPL,
                                                  position.OpenPL,
                                                  position.Instrument.Currency);
                }
                // The cache is keyed by account and instrument.
                m_positions[position.ID] = position;
            }
        }

        /// <summary>
        /// Queues one job for the whole batch of positions.
        /// </summary>
        private void NotifyAllPositions(IEnumerable<Position> positions)
        {
            _async(() =>
                       {
                           foreach (var pos in positions)
                           {
                               NotifyPositionImpl(pos);
                           }
                       });
        }

        /// <summary>
        /// Reports an order state with zero fill values. A non-positive host id is looked up from
        /// the broker id, and an empty broker-specific id falls back to that host id.
        /// </summary>
        private void OnOrderState(int _mc_id, string brok_id, MTPA_OrdrsStatus status,
                                  string brok_spec_id,
                                  string Broker_symbol, string account,
                                  MTPA_SOrder3 order3, string msg)
        {
            if (null != m_adviser3)
            {
                var id = _mc_id;
                if (id <= 0)
                {
                    id = m_Orders.GetMCID(brok_id);
                }
                if (string.IsNullOrEmpty(brok_spec_id))
                {
                    brok_spec_id = id.ToString();
                }
                m_adviser3.OnOrderState(Broker_symbol, account,
                                        id,
                                        OrderUtils.NormalizeOrder3(order3),
                                        status, 0, 0, 0, brok_spec_id, msg);
            }
        }

        /// <summary>
        /// Reports a state for an order known only by host id, which also serves as the
        /// broker-specific id.
        /// </summary>
        private void OnOrderStateMC(MTPA_OrdrsStatus status, int mc_id, string Broker_symbol, string account,
                                    MTPA_SOrder3 order3, string msg)
        {
            if (null != m_adviser3)
            {
                m_adviser3.OnOrderState(Broker_symbol, account, mc_id, OrderUtils.NormalizeOrder3(order3), status, 0, 0, 0,
                                        mc_id.ToString(), msg);
            }
        }

        /// <summary>
        /// With exclude_finalized true, orders already in a final state are skipped. Only the
        /// snapshot from ResubscribeOrders uses this; live events forward every order.
        /// </summary>
        private void NotifyAllOrders(IEnumerable<Order> orders, bool exclude_finalized)
        {
            _async(() =>
                       {
                           foreach (var order in orders)
                           {
                               if (!exclude_finalized)
                               {
                                   NotifyOrderImpl(order);
                               }
                               else if (!order.IsFinalState)
                               {
                                   NotifyOrderImpl(order);
                               }
                           }
                       });
        }

        /// <summary>
        /// Attaches add and change handlers once and then sends every open order from the current
        /// snapshot.
        /// </summary>
        private void ResubscribeOrders()
        {
            if (!subscribed_orders)
            {
                Impl.Service.TradingData.Orders.Added += Orders_Added;
                Impl.Service.TradingData.Orders.Changed += Orders_Changed;
            }
            NotifyAllOrders(Impl.Service.TradingData.Orders.Items, true);
            subscribed_orders = true;
        }

        /// <summary>
        /// Attaches balance and account handlers once, then resends currencies followed by
        /// balances.
        /// </summary>
        private void ResubscribeAccounts()
        {
            if (!subscribed_accounts)
            {
                Impl.Service.TradingData.AccountBalance.Added += AccountBalance_Added;
                Impl.Service.TradingData.AccountBalance.Changed += AccountBalance_Changed;
                Impl.Service.TradingData.AccountBalance.Deleted += AccountBalance_Deleted;

                Impl.Service.TradingData.Accounts.Added += Accounts_Added;
                Impl.Service.TradingData.Accounts.Changed += Accounts_Changed;
                Impl.Service.TradingData.Accounts.Deleted += Accounts_Deleted;

                subscribed_accounts = true;
            }
            NotifyAllCurrency(Impl.Service.TradingData.Accounts.Items);
            NotifyAllBalances(Impl.Service.TradingData.AccountBalance.Items);
        }

        /// <summary>
        /// The position cache is cleared before the snapshot, so every position is sent in full
        /// again.
        /// </summary>
        private void ResubscribePositions()
        {
            if (!subscribed_positions)
            {
                subscribed_positions = false;
                Impl.Service.TradingData.Positions.Added += Positions_Added;
                Impl.Service.TradingData.Positions.Changed += Positions_Changed;
                Impl.Service.TradingData.Positions.Deleted += Positions_Deleted;
                subscribed_positions = true;

            }
            m_positions.Clear();
            NotifyAllPositions(Impl.Service.TradingData.Positions.Items);
        }

        /// <summary>
        /// Balance additions, changes and deletions all resend the items' values alike.
        /// </summary>
        public void AccountBalance_Deleted(params AccountBalance[] _items)
        {
            NotifyAllBalances(_items);
        }

        public void AccountBalance_Changed(params AccountBalance[] _items)
        {
            NotifyAllBalances(_items);
        }

        public void AccountBalance_Added(params AccountBalance[] _items)
        {
            NotifyAllBalances(_items);
        }

        public void Orders_Deleted(params Order[] _items)
        {
            NotifyAllOrders(_items, false);
        }

        /// <summary>
        /// Live order events pass final orders too, so the host sees fills and cancels.
        /// </summary>
        public void Orders_Changed(params Order[] _items)
        {
            NotifyAllOrders(_items, false);
        }

        public void Orders_Added(params Order[] _items)
        {
            NotifyAllOrders(_items, false);
        }

        /// <summary>
        /// Account events resend the currency of each item.
        /// </summary>
        public void Accounts_Deleted(params Account[] _items)
        {
            NotifyAllCurrency(_items);
        }

        public void Accounts_Changed(params Account[] _items)
        {
            NotifyAllCurrency(_items);
        }

        public void Accounts_Added(params Account[] _items)
        {
            NotifyAllCurrency(_items);
        }

        /// <summary>
        /// Position events go through the same diffing path as the snapshot.
        /// </summary>
        public void Positions_Deleted(params Position[] _items)
        {
            NotifyAllPositions(_items);
        }

        public void Positions_Changed(params Position[] _items)
        {
            NotifyAllPositions(_items);
        }

        public void Positions_Added(params Position[] _items)
        {
            NotifyAllPositions(_items);
        }
        #endregion

        #region MTPA_ITradingPlugin3 Members

        /// <summary>
        /// Constant value reported to the host.
        /// </summary>
        public MTPA_OrdrsProcessingBasis OrdresProcessingBasis
        {
            get { return MTPA_OrdrsProcessingBasis.orsProcessedInTransactionPeriod; }
        }

        #endregion

        public string PropertyWindowCLSID
        {
            get { return "{54E52E10-5647-49A8-AACA-16f2673B01b0}"; }
        }

        /// <summary>
        /// Not supported; positions reach the host through RequestUpdates instead.
        /// </summary>
        public void RequestMarketPosition(string BrokerSymbolName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Counts repeated subscriptions: the first call for a symbol registers OnRealTime with the
        /// server and stores 1, a second call only raises it to 2. An unknown symbol throws from
        /// GetRequest before anything is stored.
        /// </summary>
        public void SubscribeToRT(string BrokerSymbolName)
        {
            int cnt;
            if (m_subscribed_symbols.ContainsKey(BrokerSymbolName))
            {
                m_subscribed_symbols.TryGetValue(BrokerSymbolName, out cnt);
                m_subscribed_symbols[BrokerSymbolName] = ++cnt;
                return;
            }

            var request = GetRequest(BrokerSymbolName);
            Impl.Service.Symbology.RT.SubscribeToRT(request, OnRealTime);
            m_subscribed_symbols[BrokerSymbolName] = 1;
        }

        public void UnsubscribeFromRT(string BrokerSymbolName)
        {
            UnsubscribeFromRTImpl(BrokerSymbolName);
        }

        public string get_BrokerSymbolName(MTPA_MCSymbolInfo MCSymbolInfo)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tick callback from the proxy; the batch is queued to the channel.
        /// </summary>
        public void OnRealTime(params RTTick[] data)
        {
            _async(() => OnRealTimeImpl(data));
        }

        /// <summary>
        /// Each tick is forwarded to the host by symbol name and field type, then given to the
        /// order table.
        /// </summary>
        public void OnRealTimeImpl(params RTTick[] data)
        {
            foreach (var tick in data)
            {
                if (null != m_adviser)
                {
                    m_adviser.OnRealTime(BrokerSymbol(tick.InstrumentID), SymbolUtils.MCTickType(tick.Data.Field), tick.Data.Price);
                }
                // Stops are emulated only while a proxy exists; a tick left over from a disconnect
                // builds no new one.
                if (null != m_impl)
                {
                    m_Orders.OnRTTick(tick, Trading);
                }
            }
        }

        /// <summary>
        /// Every request is for the mid price; an unknown name throws COMException.
        /// </summary>
        private RTDataRequest GetRequest(string BrokerSymbolName)
        {
            var instrument = Impl.Service.Symbology.GetByName(BrokerSymbolName);
            if (ReferenceEquals(null, instrument))
            {
                throw new COMException("Unknown symbol");
            }
            return new RTDataRequest(instrument, FieldType.MidPrice);
        }

        private void UnsubscribeFromRTAll()
        {
            UnsubscribeFromRTAllImpl();
        }

        /// <summary>
        /// Iterates over a copy, since removing from the live dictionary during enumeration would
        /// throw. Each symbol is unsubscribed once regardless of its count; if GetRequest throws
        /// midway, the remaining entries stay.
        /// </summary>
        private void UnsubscribeFromRTAllImpl()
        {
            var list = new Dictionary<string, int>(m_subscribed_symbols);
            foreach (var item in list)
            {
                var request = GetRequest(item.Key);
                Impl.Service.Symbology.RT.UnSubscribeFromRT(request, OnRealTime);
                m_subscribed_symbols.Remove(item.Key);
            }
            m_subscribed_symbols.Clear();
        }

        /// <summary>
        /// Example: a count of 2 becomes 1 and is stored; a count of 1 reaches 0, so the server
        /// subscription is dropped and the entry removed. Symbols not in the map are ignored.
        /// </summary>
        public void UnsubscribeFromRTImpl(string BrokerSymbolName)
        {
            if (m_subscribed_symbols.ContainsKey(BrokerSymbolName))
            {
                int cnt;
                m_subscribed_symbols.TryGetValue(BrokerSymbolName, out cnt);
                if (--cnt == 0)
                {
                    var request = GetRequest(BrokerSymbolName);
                    Impl.Service.Symbology.RT.UnSubscribeFromRT(request, OnRealTime);
                    m_subscribed_symbols.Remove(BrokerSymbolName);
                }
                else
                {
                    m_subscribed_symbols[BrokerSymbolName] = cnt;
                }
            }
        }

        #region MTPA_ITradingPluginSymbology3 Members

        /// <summary>
        /// A missing instrument, or one with no name, yields default symbol info for the given
        /// name.
        /// </summary>
        public MTPA_MCSymbolInfo2 get_MCSymbolInfo(string BrokerSymbolName)
        {
            var instrument = Impl.Service.Symbology.GetByName(BrokerSymbolName);
            if (ReferenceEquals(null, instrument) || instrument.Name == null)
            {
                return SymbolUtils.DefaultMCSymbol(BrokerSymbolName);
            }
            return SymbolUtils.MTPA_MCSymbolInfo2FromInstrument(instrument);
        }

        /// <summary>
        /// The host's symbol name is used unchanged as the broker symbol.
        /// </summary>
        public string get_BrokerSymbolName(MTPA_MCSymbolInfo2 MCSymbolName)
        {
            return MCSymbolName.SymbolName;
        }

        #endregion

        #region MTPA_ITPSerializable Members
        /// <summary>
        /// Writes the string form as UTF-16, matching DeSerializeConnectionParams, which reads it
        /// back with the same encoding.
        /// </summary>
        public byte[] SerializeConnectionParams(object Val)
        {
            return System.Text.Encoding.Unicode.GetBytes(Val.ToString());
        }

        /// <seealso  cref="LoginParams"/>
        public object DeSerializeConnectionParams(byte[] Stream)
        {
            return System.Text.Encoding.Unicode.GetString(Stream);
        }

        public byte[] SerializeTraderAdditionalParams(object Val)
        {
            // no additional params.
            return null;
        }

        /// <summary>
        /// No trader parameters exist, so nothing is read.
        /// </summary>
        public object DeSerializeTraderAdditionalParams(byte[] Stream)
        {
            return null;
        }

        #endregion

        #region MTPA_ITraderPropertiesInfo Members

        /// <summary>
        /// Only the cash account number is answered, with the first account's ID; an empty account
        /// list or any other property returns null.
        /// </summary>
        public object get_Property(int TraderId, object _additional_params, MTPA_TraderProperties _property)
        {
            switch (_property)
            {
                case MTPA_TraderProperties.MTPA_CashAccountNumber:
                    m_accounts = Impl.Service.TradingData.Accounts.Items;
                    if (m_accounts.Length > 0)
                    {
                        return m_accounts[0].ID;
                    }
                    break;
            }
            return null;
        }

        #endregion

        #region MTPA_ITradingPluginOrdersModify Members
        /// <summary>
        /// The older order structure is rejected; the MTPA_SOrder3 overload handles modifications.
        /// </summary>
        public void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams,
            MTPA_SOrder Order, MTPA_ModifiableOrderFields fFields)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region MTPA_ITradingPluginOrders3Modify Members

        // Lets modify any fields instead of get it from server API
        public MTPA_ModifiableOrderFields ModifiableFields
        {
            // Quantity, price, stop-loss and take-profit are reported as modifiable.
            get { return MTPA_ModifiableOrderFields.ofQuantity | MTPA_ModifiableOrderFields.ofPrice | MTPA_ModifiableOrderFields.ofStopLossPrice | MTPA_ModifiableOrderFields.ofTakeProfitPrice; }
        }

        /// <summary>
        /// The order is normalized on the caller's thread, then the modification runs synchronously
        /// on the channel.
        /// </summary>
        public void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams,
            MTPA_SOrder3 Order, MTPA_ModifiableOrderFields fFields)
        {
            var o3 = OrderUtils.NormalizeOrder3(Order);
            m_channel.DoSync(
                () =>
                ModifyOrderImpl(OrderID, BrokerSymbolName, Account,
                                o3, fFields));
        }

        #endregion

        #region MTPA_ITradingPluginInfo2 Members

        /// <summary>
        /// IDs of all accounts on the proxy.
        /// </summary>
        public string[] Accounts
        {
            get { return new List<Account>(Impl.Service.TradingData.Accounts.Items).ConvertAll((acc) => acc.ID).ToArray(); }
        }

        public string[] AccountNames
        {
            // Names are reported as the same account IDs.
            get { return Accounts; }
        }

        #endregion

        #region Private imp

        /// <summary>
        /// Work is dropped while no channel exists, before Initialize or after Uninitialize.
        /// </summary>
        private void _async(TVoidFunc _fun)
        {
            if (null != m_channel)
                m_channel.DoAsync(_fun);
        }

        /// <summary>
        /// Handlers are detached while the old proxy still exists, then it is disposed; the next
        /// Impl access builds a new one.
        /// </summary>
        private void _free_impl()
        {
            UnSubscribeAll();
            if (!ReferenceEquals(null, m_impl))
            {
                m_impl.Dispose();
            }
            m_impl = null;
        }

        /// <summary>
        /// Returns when there is no proxy, so none is built just to detach handlers. Each group is
        /// detached in its own try, so a failure is traced and the others still detach; all flags
        /// are cleared afterwards.
        /// </summary>
        private void UnSubscribeAll()
        {
            if (null == m_impl)
                return;
            
            Impl.Service.Connection.ConnectionStateChanged -= Connection_ConnectionStateChanged;
            UnsubscribeFromRTAll();
            if (subscribed_accounts)
            {
                try
                {
                    Impl.Service.TradingData.AccountBalance.Added -= AccountBalance_Added;
                    Impl.Service.TradingData.AccountBalance.Changed -= AccountBalance_Changed;
                    Impl.Service.TradingData.AccountBalance.Deleted -= AccountBalance_Deleted;

                    Impl.Service.TradingData.Accounts.Added -= Accounts_Added;
                    Impl.Service.TradingData.Accounts.Changed -= Accounts_Changed;
                    Impl.Service.TradingData.Accounts.Deleted -= Accounts_Deleted;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }

            if (subscribed_orders)
            {
                try
                {
                    Impl.Service.TradingData.Orders.Added -= Orders_Added;
                    Impl.Service.TradingData.Orders.Changed -= Orders_Changed;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }

            if (subscribed_positions)
            {
                try
                {
                    Impl.Service.TradingData.Positions.Added -= Positions_Added;
                    Impl.Service.TradingData.Positions.Changed -= Positions_Changed;
                    Impl.Service.TradingData.Positions.Deleted -= Positions_Deleted;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
            subscribed_positions = subscribed_orders = subscribed_accounts = false;
        }

        /// <summary>
        /// Records the id-to-name mapping for later BrokerSymbol calls. An unknown name makes
        /// GetByName return null and the member access throw, which PlaceOrderImpl turns into a
        /// rejection.
        /// </summary>
        private long Instrument_id(string BrokerSymbolName)
        {
            var id = Impl.Service.Symbology.GetByName(BrokerSymbolName).MyID;
            m_id_2_symbol[id] = BrokerSymbolName;
            return id;
        }

        /// <summary>
        /// Looks up the cache first, then the proxy by the id's string form. A miss stores null, so
        /// later calls for that id return null without asking the proxy again.
        /// </summary>
        internal string BrokerSymbol(long inst_id)
        {
            string name;
            if (m_id_2_symbol.TryGetValue(inst_id, out name))
                return name;
            Instrument instr;
            Impl.Service.Symbology.TryGetByID(inst_id.ToString(), out instr);
            if (instr != null)
            {
                name = instr.Name;
            }
            m_id_2_symbol[inst_id] = name;
            return name;
        }

        /// <summary>
        /// Unknown host ids are ignored. Pending modifications are dropped and the entry stored
        /// again before cancelling. Server orders are cancelled at the server, with an error
        /// reported as rejected or active; stop orders are only removed locally and reported
        /// canceled when removal succeeds.
        /// </summary>
        public void CancelOrderImpl(int TraderId, int OrderID)
        {
            var ao = m_Orders.ActiveOrder(OrderID);
            if (ao == null) return;
            ao.CancelModify();
            m_Orders.ReplaceAO(OrderID, ao);
            if (!ao.IsStopOrder())
            {
                try
                {
                    Trading.CancelOrder(ao.BrokerID);
                }
                catch (Exception e)
                {
                    var state = MTPA_OrdrsStatus.orsRejected;
                    if (ao.BrokerID.StartsWith("0|"))
                    {
                        //sended to OnOrders for add or old position excess was fixed. status must be ORS_ACTIVE
                        state = MTPA_OrdrsStatus.orsActive;
                    }
                    OnOrderState(OrderID, ao.BrokerID, state, ao.BrokerSpecificID,
                                             ao.Symbol, ao.Account,
                                             ao.Order3, e.Message);
                }
            }
            else
            {
                if (m_Orders.FinalizeOrder(OrderID))
                {
                    OnOrderStateMC(MTPA_OrdrsStatus.orsCanceled, ao.MC_ID, BrokerSymbol(ao.SymbolID),
                                   ao.Account, ao.Order3, "");
                }
            }
        }

        #endregion
    }
}
