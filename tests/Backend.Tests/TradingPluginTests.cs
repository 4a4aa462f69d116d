/*
 * Drives TradingPlugin through the host interfaces, with TestHost standing in for the host and
 * turning each callback into a string or OrderEvent that tests match against. Connect initializes
 * the plugin with the host, connects as dave (account 504, 20000 USD) and, unless told not to,
 * asks for order updates. Stop disconnects and then uninitializes. Orders are placed under the
 * host's own integer ids, and the tests follow each id through the states reported for it. The
 * cases cover session-state mapping, settings dialogs, fills, cancels, replacements, locally held
 * stops and symbol information.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ATPluginInterfaceInterop;
using Com.Lmax.Api;
using LMAX.Common;
using LMAX.TradingPlugin;
using Xunit;

namespace Backend.Tests
{
    public class TradingPluginTests
    {
        /// <summary>
        /// One OnOrderState call: Id is the host's order id, and Broker is the id the plugin
        /// reports alongside it.
        /// </summary>
        sealed class OrderEvent
        {
            public int Id, Filled;
            public MTPA_OrdrsStatus Status;
            public MTPA_SOrder3 Order;
            public double Price;
            public string Symbol, Broker, Message;
        }

        /// <summary>
        /// Implements the host's event and plugin interfaces and stores every callback, so tests
        /// can poll for it with TestVenue.WaitFor.
        /// </summary>
        sealed class TestHost : MTPA_HOST_ITradingPluginEvents, MTPA_HOST_ITradingPluginEvents3, MTPA_HOST_ITradingPlugin
        {
            public readonly List<string> States = new List<string>();
            public readonly List<OrderEvent> Orders = new List<OrderEvent>();
            public readonly List<string> Accounts = new List<string>();
            public readonly List<string> Positions = new List<string>();
            public readonly List<string> Prices = new List<string>();
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// The settings window writes login parameters here; the settings test reads them back
            /// as a serialized LoginParams.
            /// </summary>
            public object ConnectionParams { get; set; }

            public void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Message) { Messages.Add(Message); }
            public void OnRealTime(string Symbol, MTPA_RTPriceType Type, decimal Price) { Prices.Add(Symbol + " " + Type + " " + Price); }
            /// <summary>
            /// State and message are joined by a space, so an empty or null message leaves a
            /// trailing space, as in "csConnecting ".
            /// </summary>
            public void OnConnectionState(MTPA_ConnectionState State, string Message) { States.Add(State + " " + Message); }
            /// <summary>
            /// Produces strings such as "504 aatCashBalance 20000"; tests match whole strings, so
            /// the text form of Value matters.
            /// </summary>
            public void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value) { Accounts.Add(Account + " " + Attribute + " " + Value); }
            public void OnAccountUpdatesEx(string Account, string Name, string Value) { Accounts.Add(Account + " " + Name + " " + Value); }
            public void OnPositionUpdates2(string Symbol, string Account, MTPA_PositionAttribites Attribute, double Value, string Currency)
            {
                Positions.Add(Symbol + " " + Account + " " + Attribute + " " + Value + " " + Currency);
            }
            public void OnOrderState(string Symbol, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
                                     int FilledQty, double FillPrice, double AvgFillPrice, string BrokerSpecificID, string Message)
            {
                Orders.Add(new OrderEvent { Id = OrderID, Status = Status, Order = Order, Filled = FilledQty, Price = FillPrice, Symbol = Symbol, Broker = BrokerSpecificID, Message = Message });
            }
            /// <summary>
            /// All events for one host id, oldest first, so the last element is the latest state.
            /// </summary>
            public OrderEvent[] Of(int _id) { return Orders.Where(o => o.Id == _id).ToArray(); }
        }

        /// <summary>
        /// Login parameters in the string form that Connect takes.
        /// </summary>
        static string Params { get { return Utils.AsString(new LoginParams(TestVenue.Url, "dave", "pw", ProductType.CFD_DEMO)); } }

        /// <summary>
        /// With _orders false no order updates are requested, which the orders test relies on to
        /// show that nothing is reported before the request.
        /// </summary>
        static TradingPlugin Connect(out TestHost _host, bool _orders = true)
        {
            _host = new TestHost();
            var plugin = new TradingPlugin();
            plugin.Initialize(_host);
            plugin.Connect(Params);
            if (_orders)
                plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_ORDERS);
            return plugin;
        }

        /// <summary>
        /// The same price fills both the limit and the stop field, so one helper serves both order
        /// kinds; the default account 504 is dave's.
        /// </summary>
        static int Place(TradingPlugin _plugin, string _symbol, MTPA_OrdrActn _action, int _qty, MTPA_OrdrCtgry _category, double _price = 0, string _account = "504")
        {
            return _plugin.PlaceOrder(0, _symbol, _account, null, new MTPA_SOrder3 { Action = _action, Quantity = _qty, Category = _category, LimitPrice = _price, StopPrice = _price, ReplacedOrderID = -1 });
        }

        /// <summary>
        /// Disconnect comes before Uninitialize, the reverse of the set-up order in Connect.
        /// </summary>
        static void Stop(TradingPlugin _plugin)
        {
            _plugin.Disconnect();
            _plugin.Uninitialize();
        }

        [Fact]
        public void ConnectAndDisconnect_ReportTheStates_AndSessionStatesMapToTheHosts()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host, false);
            // Connecting reports exactly one state: logged in, with its message.
            Assert.Equal(new[] { "csLoggedIn Connected to LMAX" }, host.States);
            Assert.True(plugin.IsConnected);
            // The session callback is called directly to check the mapping. ReConnecting becomes
            // csConnecting, back to Connected becomes csLoggedIn, and Disconnected becomes
            // csOffline, each with an empty message.
            plugin.Connection_ConnectionStateChanged(ConnectionState.Connected, ConnectionState.ReConnecting);
            plugin.Connection_ConnectionStateChanged(ConnectionState.ReConnecting, ConnectionState.Connected);
            plugin.Connection_ConnectionStateChanged(ConnectionState.Connected, ConnectionState.Disconnected);
            // These states reach the host asynchronously, so the test waits until four states are
            // recorded.
            Assert.True(TestVenue.WaitFor(() => 4 == host.States.Count));
            Assert.Equal(new[] { "csConnecting ", "csLoggedIn ", "csOffline " }, host.States.Skip(1));
            // An explicit Disconnect reports csOffline with its own message before returning, and
            // clears IsConnected.
            plugin.Disconnect();
            Assert.Equal("csOffline Disconnected from LMAX", host.States.Last());
            Assert.False(plugin.IsConnected);
            plugin.Uninitialize();

            var failing = new TradingPlugin();
            failing.Initialize(host);
            // A wrong password makes Connect itself throw LMAXException, and the host receives an
            // error message as well.
            Assert.Throws<LMAXException>(() => failing.Connect(Utils.AsString(new LoginParams(TestVenue.Url, "dave", "wrong", ProductType.CFD_DEMO))));
            Assert.True(TestVenue.WaitFor(() => 0 < host.Messages.Count));
            failing.Uninitialize();
        }

        [Fact]
        public void SettingsWindow_DefaultsAndSerialization()
        {
            var host = new TestHost();
            var window = new TradingPluginPropWnd();
            // Stores dave's parameters under the Trading key, for the window to pick up as
            // defaults.
            ParamsStorage.Save(new LoginParams(TestVenue.Url, "dave", "pw", ProductType.CFD_DEMO), "Trading");
            // The first call puts the stored defaults into the host's ConnectionParams and returns
            // true; a second call on the same host returns false.
            Assert.True(window.SetDefaultProperties(host, new MTPA_MCSymbolInfo2()));
            Assert.Equal("dave", Utils.FromString<LoginParams>(host.ConnectionParams.ToString()).UserName);
            Assert.False(window.SetDefaultProperties(host, new MTPA_MCSymbolInfo2()));

            // ShowProperties opens a modal LoginParamsDlg and blocks. This WinForms timer keeps
            // ticking inside the dialog's message loop, finds the open dialog, and clicks OK or
            // Cancel according to ok.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            bool ok = true;
            timer.Tick += delegate
            {
                LoginParamsDlg dlg = Application.OpenForms.OfType<LoginParamsDlg>().FirstOrDefault();
                if (null == dlg)
                    return;
                timer.Stop();
                if (ok)
                    ((Button)dlg.AcceptButton).PerformClick();
                else
                    ((Button)dlg.CancelButton).PerformClick();
            };
            timer.Start();
            // Accepting the dialog makes ShowProperties return false.
            Assert.False(window.ShowProperties(0, host, new MTPA_MCSymbolInfo2()));
            ok = false;
            timer.Start();
            // Cancelling surfaces as a COMException with ErrorCode 1.
            Assert.Equal(1, Assert.Throws<COMException>(() => window.ShowProperties(0, host, new MTPA_MCSymbolInfo2())).ErrorCode);

            var plugin = new TradingPlugin();
            // SerializeConnectionParams and DeSerializeConnectionParams round-trip the parameters
            // to an equal value.
            Assert.Equal(host.ConnectionParams, plugin.DeSerializeConnectionParams(plugin.SerializeConnectionParams(host.ConnectionParams)));
        }

        [Fact]
        public void AccountsBalancesAndPositions_FollowMarketOrders()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host);
            // Account and position updates are requested separately from orders; plugin.Accounts
            // then lists dave's single account, 504.
            plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_ACOUNTS);
            plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_POSITIONS);
            Assert.True(TestVenue.WaitFor(() => 1 == plugin.Accounts.Length));
            Assert.Equal(new[] { "504" }, plugin.Accounts);
            Assert.Equal("504", plugin.get_Property(0, null, MTPA_TraderProperties.MTPA_CashAccountNumber));
            Assert.True(TestVenue.WaitFor(() => host.Accounts.Contains("504 Currency USD")));

            int id = Place(plugin, "EUR/USD", MTPA_OrdrActn.MTPA_OrdrActnBuy, 2, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket);
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.MTPA_OrdrsStatusComplete)));
            OrderEvent fill = host.Of(id).Last();
            // The fill reports 2 units at the ask, 1.10020, for EUR/USD; the price is rounded
            // because it arrives as a double.
            Assert.Equal(new object[] { 2, 1.1002, "EUR/USD" }, new object[] { fill.Filled, Math.Round(fill.Price, 6), fill.Symbol });
            // Valued at the bid: (1.10000 - 1.10020) × 2 × 10000 = -4. It is reported as posOpenPL
            // next to posQty 2, in the instrument's currency.
            Assert.True(TestVenue.WaitFor(() => host.Positions.Contains("EUR/USD 504 posQty 2 USD") && host.Positions.Contains("EUR/USD 504 posOpenPL -4 USD")));
            Assert.Contains(host.Positions, p => p.StartsWith("EUR/USD 504 posAvgPrice 1.1002"));
            // The account shows the same -4 as floating P/L, while cash stays at 20000.
            Assert.True(TestVenue.WaitFor(() => host.Accounts.Contains("504 aatFloatingPL -4") && host.Accounts.Contains("504 aatCashBalance 20000")));

            // opened and closed at once: the host is told it is flat
            Place(plugin, "UK100", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket);
            Place(plugin, "UK100", MTPA_OrdrActn.MTPA_OrdrActnSell, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket);
            // The last quantity the host receives for UK100 must be 0, in GBP, the instrument's
            // currency.
            Assert.True(TestVenue.WaitFor(() => "UK100 504 posQty 0 GBP" == host.Positions.LastOrDefault(p => p.StartsWith("UK100 504 posQty"))));
            Stop(plugin);
        }

        [Fact]
        public void Orders_NoStatusBeforeRequestUpdates_ThenLimitPlacedCancelled_UnknownCancelIgnored_FailuresRejected()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host, false);
            int id = Place(plugin, "EUR/USD", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit, 1.0);
            // WaitFor is used here only to pump messages for one second; its result is ignored.
            DateTime until = DateTime.UtcNow.AddSeconds(1);
            TestVenue.WaitFor(() => DateTime.UtcNow > until);
            // Without RequestUpdates(MTPA_ORDERS) the host gets no order events at all, not even
            // for the order just placed.
            Assert.Empty(host.Orders);
            plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_ORDERS);
            // After the request, the order already working is reported as orsActive with its limit
            // price of 1.0.
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.orsActive)));
            Assert.Equal(1.0, host.Of(id).Last().Order.LimitPrice);

            // Cancelling id 999, which was never placed, produces no event and no exception.
            plugin.CancelOrder(0, 999);
            plugin.CancelOrder(0, id);
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.orsCanceled)));
            Assert.Empty(host.Of(999));

            // An account that is not a number and an unknown symbol are both rejected through
            // OnOrderState, while Place itself returns normally.
            int bad = Place(plugin, "EUR/USD", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket, 0, "not-a-number");
            Assert.True(TestVenue.WaitFor(() => host.Of(bad).Any(o => o.Status == MTPA_OrdrsStatus.orsRejected)));
            int unknown = Place(plugin, "NOPE", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket);
            Assert.True(TestVenue.WaitFor(() => host.Of(unknown).Any(o => o.Status == MTPA_OrdrsStatus.orsRejected)));
            // refused by the venue inside the call
            int zero = Place(plugin, "EUR/USD", MTPA_OrdrActn.MTPA_OrdrActnBuy, 0, MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket);
            // The venue's reason, INVALID_QUANTITY, must reach the host in the message text.
            Assert.True(TestVenue.WaitFor(() => host.Of(zero).Any(o => o.Status == MTPA_OrdrsStatus.orsRejected && o.Message.Contains("INVALID_QUANTITY"))));
            Stop(plugin);
        }

        [Fact]
        public void ModifyingALimitOrder_CancelsAndRePlacesItUnderTheSameHostId()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host);
            int id = Place(plugin, "EUR/USD", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit, 1.0);
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.orsActive)));
            // The venue id of the working order, kept to prove later that a new order replaced it.
            string first = host.Of(id).Last().Broker;
            // Quantity goes from 1 to 2 and price from 1.0 to 1.05; both flags are set, so both
            // fields are taken from the new order.
            plugin.ModifyOrder(0, id, "EUR/USD", "504", null,
                               new MTPA_SOrder3 { Action = MTPA_OrdrActn.MTPA_OrdrActnBuy, Quantity = 2, Category = MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit, LimitPrice = 1.05, StopPrice = 1.05 },
                               MTPA_ModifiableOrderFields.ofQuantity | MTPA_ModifiableOrderFields.ofPrice);
            // The host id stays the same while the venue id changes, and a Pending state is
            // reported in between.
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.orsActive && o.Broker != first)));
            OrderEvent replaced = host.Of(id).Last();
            Assert.Equal(new object[] { 2, 1.05 }, new object[] { replaced.Order.Quantity, replaced.Order.LimitPrice });
            Assert.Contains(host.Of(id), o => o.Status == MTPA_OrdrsStatus.MTPA_OrdrsStatusPending);
            // Cancelling by the host id reaches the replacement order.
            plugin.CancelOrder(0, id);
            Assert.True(TestVenue.WaitFor(() => host.Of(id).Any(o => o.Status == MTPA_OrdrsStatus.orsCanceled)));
            Stop(plugin);
        }

        [Fact]
        public void AChangeRejectedTwice_RePlacesTheOldOrderOnce()
        {
            var limit = new MTPA_SOrder3 { Action = MTPA_OrdrActn.MTPA_OrdrActnBuy, Quantity = 1, Category = MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit, LimitPrice = 1.0 };
            var ao = new SActiveOrder(limit, "EUR/USD", "504", 1);
            limit.Quantity = 2;
            // Changing the quantity of a working limit order first asks for a cancel.
            Assert.Equal(SActiveOrder.eModeAction.eOMCancel, ao.ModifyOrder(new SActiveOrder(limit, "EUR/USD", "504", 1), MTPA_ModifiableOrderFields.ofQuantity));
            Func<MTPA_OrdrsStatus, SActiveOrder.eModeAction> reply = state =>
                ao.OnOrderState(new Order(1, "7", 1, 504, 1.0m, 1, 0, null, OrderCategory.LIMIT, OrderAction.BUY, state, ""));
            // Once the cancel is confirmed, the new order is to be placed.
            Assert.Equal(SActiveOrder.eModeAction.eOMPlace, reply(MTPA_OrdrsStatus.orsCanceled));
            // If the new order is rejected, the old one is placed again, and Order3 goes back to
            // quantity 1.
            Assert.Equal(SActiveOrder.eModeAction.eOMPlace, reply(MTPA_OrdrsStatus.orsRejected));
            Assert.Equal(1, ao.Order3.Quantity);
            // A second rejection, this time of the re-placed old order, stops the retries: no
            // action is returned and the order ends rejected.
            Assert.Equal(SActiveOrder.eModeAction.eOMNone, reply(MTPA_OrdrsStatus.orsRejected));
            Assert.Equal(MTPA_OrdrsStatus.orsRejected, ao.State);
        }

        [Fact]
        public void Stops_AreHeldUntilThePriceCrosses_EditedInPlace_AndFilledUnderTheHostId()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host);
            // A sell stop at 7590 lies below every UK100 bid in the data, the lowest being 7599.
            // It is held by the plugin and reported active within the call, as a single event.
            int never = Place(plugin, "UK100", MTPA_OrdrActn.MTPA_OrdrActnSell, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryStop, 7590);
            Assert.Equal(MTPA_OrdrsStatus.orsActive, Assert.Single(host.Of(never)).Status);
            // Modifying a held stop edits it in place. The event is there at once, with quantity 2
            // at 7595 and the host id as text for the broker id.
            plugin.ModifyOrder(0, never, "UK100", "504", null,
                               new MTPA_SOrder3 { Action = MTPA_OrdrActn.MTPA_OrdrActnSell, Quantity = 2, Category = MTPA_OrdrCtgry.MTPA_OrdrCtgryStop, LimitPrice = 7595, StopPrice = 7595 },
                               MTPA_ModifiableOrderFields.ofQuantity | MTPA_ModifiableOrderFields.ofPrice);
            OrderEvent edited = host.Of(never).Last();
            Assert.Equal(new object[] { 2, 7595.0, never.ToString() }, new object[] { edited.Order.Quantity, edited.Order.StopPrice, edited.Broker });

            // A buy stop at 7609 is crossed by the second day's asks of 7611, 7613, 7609 and 7612;
            // its fill price must be one of 7611, 7612 or 7613.
            int buy = Place(plugin, "UK100", MTPA_OrdrActn.MTPA_OrdrActnBuy, 1, MTPA_OrdrCtgry.MTPA_OrdrCtgryStop, 7609);
            Assert.True(TestVenue.WaitFor(() => host.Of(buy).Any(o => o.Status == MTPA_OrdrsStatus.MTPA_OrdrsStatusComplete)));
            Assert.Contains(host.Of(buy).Last().Price, new[] { 7611.0, 7612.0, 7613.0 });
            // Two more seconds of pumped messages give the 7595 stop every chance to fire; it must
            // still show no fill.
            DateTime until = DateTime.UtcNow.AddSeconds(2);
            TestVenue.WaitFor(() => DateTime.UtcNow > until);
            Assert.DoesNotContain(host.Of(never), o => MTPA_OrdrsStatus.MTPA_OrdrsStatusComplete == o.Status || 0 < o.Filled);
            // Cancelling a held stop is reported as orsCanceled before the call returns.
            plugin.CancelOrder(0, never);
            Assert.Equal(MTPA_OrdrsStatus.orsCanceled, host.Of(never).Last().Status);
            Stop(plugin);
        }

        [Fact]
        public void LivePricesAndSymbolMapping()
        {
            TestHost host;
            TradingPlugin plugin = Connect(out host, false);
            // UK100 quotes reach the host as separate bid and ask prices.
            plugin.SubscribeToRT("UK100");
            Assert.True(TestVenue.WaitFor(() => host.Prices.Any(p => p.StartsWith("UK100 MC_RT_BID_TYPE")) && host.Prices.Any(p => p.StartsWith("UK100 MC_RT_ASK_TYPE"))));
            plugin.UnsubscribeFromRT("UK100");
            // The symbol info follows the instrument file. Symbol EURUSD becomes the root and
            // CURRENCY becomes FX. Contract size 10000 becomes the big point value, and tick
            // 0.00001 becomes the price scale, with a min move of 1.
            MTPA_MCSymbolInfo2 eur = plugin.get_MCSymbolInfo("EUR/USD");
            Assert.Equal(new object[] { "EUR/USD", "EURUSD", MTPA_MCSymbolCategories.MC_SYM_FX, 10000.0, 1, 0.00001 },
                         new object[] { eur.SymbolName, eur.SymbolRoot, eur.SymbolCategory, eur.BigPointValue, eur.MinMove, eur.PriceScale });
            // The INDEX asset maps to the index category.
            Assert.Equal(MTPA_MCSymbolCategories.MC_SYM_INDEX, plugin.get_MCSymbolInfo("UK100").SymbolCategory);
            // An unknown name still returns info, with the name as its description and a big point
            // value of 1.
            MTPA_MCSymbolInfo2 unknown = plugin.get_MCSymbolInfo("NOPE");
            Assert.Equal(new object[] { "NOPE", 1.0 }, new object[] { unknown.SymbolDescription, unknown.BigPointValue });
            // Mapping back from the info gives the venue name.
            Assert.Equal("EUR/USD", plugin.get_BrokerSymbolName(eur));
            Stop(plugin);
        }
    }
}
