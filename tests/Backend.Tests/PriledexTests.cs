/*
 * Exercises the PRILEDEXClass API against a broker folder of CSV files that is written once per
 * test run. MakeBroker builds the contracts, accounts and prices files, and Client.Connected
 * initializes the API with that folder as its server and connects with the demo login. Every API
 * event is appended to the client's Events list under a lock. Tests wait with TestVenue.WaitFor
 * until the expected event types appear, then read typed snapshots through Of and States. The
 * tests cover connecting, contract lookup, price and DOM subscriptions, history, single orders and
 * order collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRILEDEX;
using Xunit;

namespace Backend.Tests
{
    public class PriledexTests
    {
        /// <summary>
        /// A broker folder made under the tests' output: ESH4 and EUR/USD at constant prices,
        /// SPX (known only after a lookup) moving.
        /// </summary>
        static readonly string Folder = MakeBroker();

        /// <summary>
        /// Writes into a broker folder under the test output, creating it if needed and overwriting
        /// the three files each time. contracts.csv has one line per contract: the ESH4 line's 0.25
        /// and 50 come back as m_TickSize and m_ContrSize in the connect test, and NKH4 has a tick
        /// of 500. accounts.csv holds one account, A1, whose 100000 returns as m_AccountCash.
        /// </summary>
        static string MakeBroker()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "broker");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "contracts.csv"),
                "ESH4,ES,E-mini Mar 2024,Future,CME,0.25,50,2,2024-03-15\nEUR/USD,EUR/USD,Euro,Forex,FOREX,0.00001,100000,5,\nSPX,SPX,S&P 500,Index,CBOE,0.01,1,2,\nNKH4,NK,Nikkei Mar 2024,Future,OSE,500,1,0,2024-03-08\n");
            File.WriteAllText(Path.Combine(folder, "accounts.csv"), "demo,demo,A1,100000\n");
            var lines = new List<string>();
            // Writes four records per contract, 40 seconds apart: 14:30:00, 14:30:40, 14:31:20 and
            // 14:32:00. These fall in the minutes 14:30, 14:31 and 14:32 that the minute history
            // expects. ESH4, EUR/USD and NKH4 repeat the same prices, while SPX rises by 1 each
            // step, from 4990 to 4993 and from 4990.5 to 4993.5.
            for (int i = 0; i < 4; i++)
            {
                string t = new DateTime(2024, 3, 4, 14, 30, 0).AddSeconds(40 * i).ToString("yyyy-MM-ddTHH:mm:ssZ");
                lines.Add("ESH4," + t + ",5000,10,5000.25,12,5000.25,3");
                lines.Add("EUR/USD," + t + ",1.10000,5,1.10002,6,1.10002,1");
                lines.Add(string.Format("SPX,{0},{1},1,{2},1,{1},1", t, 4990 + i, 4990.5 + i));
                lines.Add("NKH4," + t + ",39000,2,39500,3,39500,1");
            }
            File.WriteAllText(Path.Combine(folder, "prices.csv"), string.Join("\n", lines) + "\n");
            return folder;
        }

        /// <summary>
        /// Wraps one API instance and turns every event into an entry in Events. Connection,
        /// account and status events become strings, data events stay as their objects, and DOM,
        /// tick and bar events become tuples of their two arguments. Add and Of both lock Events,
        /// so appends from event handlers and reads by the test never overlap. Of returns a copied
        /// snapshot filtered by type.
        /// </summary>
        sealed class Client
        {
            public readonly PRILEDEXClass Api = new PRILEDEXClass();
            public readonly List<object> Events = new List<object>();

            public Client()
            {
                Api.OnConnected += () => Add("connected");
                Api.OnConnectFailed += r => Add("connect failed " + r);
                // The bool argument is formatted into the text, giving "disconnected False" or
                // "disconnected True".
                Api.OnDisconnected += u => Add("disconnected " + u);
                Api.OnError += m => Add("error " + m);
                // Account names are joined with commas, so a single account A1 gives "accounts
                // A1".
                Api.OnAccountList += (a, n) => Add("accounts " + string.Join(",", a));
                Api.OnContractData += c => Add(c);
                Api.OnContractStatus += (c, r) => Add("status " + c + " " + r);
                Api.OnPriceChanged += d => Add(d);
                Api.OnDOMChanged += (c, rows) => Add(Tuple.Create(c, rows));
                Api.OnTicksReceived += (i, t) => Add(Tuple.Create(i, t));
                Api.OnBarsReceived += (i, b) => Add(Tuple.Create(i, b));
                Api.OnOrderState += e => Add(e);
                Api.OnOrderFilled += e => Add(e);
                Api.OnAvgPositionChanged += e => Add(e);
            }

            void Add(object _e) { lock (Events) Events.Add(_e); }
            public T[] Of<T>() { lock (Events) return Events.OfType<T>().ToArray(); }
            /// <summary>
            /// Returns the order state events for one internal order id, in the order they were
            /// raised.
            /// </summary>
            public TORLAFENOrderStateEvent[] States(int _id) { return Of<TORLAFENOrderStateEvent>().Where(e => e.m_BaseData.m_IntOrderID == _id).ToArray(); }

            /// <summary>
            /// Connect returning 1 only means the call went through. With a wrong password it still
            /// returns 1, and the failure arrives later through OnConnectFailed.
            /// </summary>
            public static Client Connected(string _password = "demo")
            {
                var c = new Client();
                c.Api.Initialize(new TORLAFENConnectParams { m_Server = Folder, m_numPort = 9200, m_Login = "demo", m_Password = _password });
                Assert.Equal(1, c.Api.Connect());
                return c;
            }

            /// <summary>
            /// Calling this again with the same id and _modify true is how the tests change a
            /// working order.
            /// </summary>
            public int Place(int _id, string _contract, bool _buy, int _qty, TORLAFENOrderType _type, double _price = 0, bool _modify = false)
            {
                return Api.PlaceOrder(_contract, Order(_id, _buy, _qty, _type, _price, _modify));
            }

            /// <summary>
            /// Builds the parameters without placing them, so order collections can reuse them.
            /// Every order is an entry order on account A1, good till cancelled.
            /// </summary>
            public static TORLAFENOrderParams Order(int _id, bool _buy, int _qty, TORLAFENOrderType _type, double _price = 0, bool _modify = false)
            {
                return new TORLAFENOrderParams
                {
                    m_IntOrderID = _id, m_bBuy = _buy, m_Quantity = _qty, m_Type = _type, m_Price1 = _price, m_bEntry = true, m_bModify = _modify,
                    m_AddParams = new TORLAFENOrderAddParams { m_Account = "A1", m_Flags = TORLAFENOrderTIF.TORLAFENOrderGTC },
                };
            }

            public void Stop()
            {
                Api.Disconnect();
                Api.UnInitialize();
            }
        }

        [Fact]
        public void Connect_RaisesConnectedAccountsAndContracts_AndDisconnectCloses()
        {
            Client c = Client.Connected();
            Assert.True(TestVenue.WaitFor(() => c.Of<string>().Contains("accounts A1") && 2 <= c.Of<TORLAFENContractData>().Length));
            // The connected event must come before any other string event.
            Assert.Equal("connected", c.Of<string>()[0]);
            Assert.Contains(c.Of<TORLAFENContractData>(), d => d.m_Symbol == "ESH4" && d.m_Type == TORLAFENContractType.TORLAFENFutureContract && d.m_TickSize == 0.25 && d.m_ContrSize == 50);
            Assert.Contains(c.Of<TORLAFENContractData>(), d => d.m_Symbol == "EUR/USD" && d.m_Type == TORLAFENContractType.TORLAFENForexContract);
            // Account A1's cash from accounts.csv arrives as a position event.
            Assert.Contains(c.Of<TORLAFENAvgPositionChangedEvent>(), p => p.m_Account == "A1" && p.m_AccountCash == 100000);
            Assert.Equal(1, c.Api.RequestAccountList());
            Assert.Equal(0, c.Api.IsConnectionClosed());
            // A disconnect asked for by the client reports False, whereas the failed connect in
            // the next test reports True.
            Assert.Equal(1, c.Api.Disconnect());
            Assert.Contains("disconnected False", c.Of<string>());
            c.Api.UnInitialize();
        }

        [Fact]
        public void AFailedConnect_RaisesOnConnectFailed_AndConnectReturns0WhenTheCallFails()
        {
            // The wrong password shows up only as OnConnectFailed with InvalidUserOrPassword, and
            // connected is never raised.
            Client wrong = Client.Connected("nope");
            Assert.True(TestVenue.WaitFor(() => wrong.Of<string>().Contains("connect failed InvalidUserOrPassword")));
            Assert.DoesNotContain("connected", wrong.Of<string>());
            wrong.Api.UnInitialize();

            var none = new Client();
            // An empty server makes Connect itself fail. It returns 0 and raises an error starting
            // with Connect failed, followed by a disconnect with True.
            none.Api.Initialize(new TORLAFENConnectParams { m_Server = "", m_Login = "demo", m_Password = "demo" });
            Assert.Equal(0, none.Api.Connect());
            Assert.Contains(none.Of<string>(), e => e.StartsWith("error Connect failed"));
            Assert.Contains("disconnected True", none.Of<string>());
        }

        [Fact]
        public void Contracts_LookupReadinessAndNotFound_AndASubscriptionWaitsForItsContract()
        {
            Client c = Client.Connected();
            // ESH4 becomes ready after connecting and raises "status ESH4 True".
            Assert.True(TestVenue.WaitFor(() => c.Of<string>().Contains("accounts A1") && 1 == c.Api.IsContractReady("ESH4")));
            Assert.Contains("status ESH4 True", c.Of<string>());
            // SPX is not ready yet, so Subscribe returns 0 and IsContractReady stays 0. Its index
            // contract data arrives later and its prices still follow.
            Assert.Equal(0, c.Api.Subscribe("SPX", false));
            Assert.Equal(0, c.Api.IsContractReady("SPX"));
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENContractData>().Any(d => d.m_Symbol == "SPX" && d.m_Type == TORLAFENContractType.TORLAFENIndexContract)));
            Assert.True(TestVenue.WaitFor(() => c.Of<OECRTData[]>().SelectMany(d => d).Any(d => d.m_Contract == "SPX" && 4990 <= d.m_Bid)));
            // An unknown symbol is accepted with 1 and answered with contract data of the base
            // type for NOPE.
            Assert.Equal(1, c.Api.RequestContractList(new TORLAFENContractData { m_Type = TORLAFENContractType.TORLAFENEquityContract, m_Symbol = "NOPE" }));
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENContractData>().Any(d => d.m_Symbol == "NOPE" && d.m_Type == TORLAFENContractType.TORLAFENBaseContract)));
            c.Stop();
        }

        [Fact]
        public void Prices_ComeInBatchesWithoutEmptyRecords_AndTheDomKeepsTheTicksDecimals()
        {
            Client c = Client.Connected();
            Assert.True(TestVenue.WaitFor(() => c.Of<string>().Contains("accounts A1") && 1 == c.Api.IsContractReady("EUR/USD") && 1 == c.Api.IsContractReady("ESH4")));
            // The second argument is false for ESH4 and true for EUR/USD and NKH4, the two symbols
            // whose DOM rows are read.
            Assert.Equal(1, c.Api.Subscribe("ESH4", false));
            Assert.Equal(1, c.Api.Subscribe("EUR/USD", true));
            Assert.True(TestVenue.WaitFor(() => c.Of<OECRTData[]>().SelectMany(d => d).Any(d => d.m_Contract == "ESH4") && 0 < c.Of<Tuple<string, S_DOMRow[]>>().Length));
            // Prices arrive as arrays, and no record in any array may have a null contract.
            Assert.All(c.Of<OECRTData[]>().SelectMany(d => d), d => Assert.NotNull(d.m_Contract));
            OECRTData es = c.Of<OECRTData[]>().SelectMany(d => d).First(d => d.m_Contract == "ESH4");
            Assert.Equal(new[] { 5000, 5000.25 }, new[] { es.m_Bid, es.m_Ask });
            S_DOMRow top = c.Of<Tuple<string, S_DOMRow[]>>().First(d => d.Item1 == "EUR/USD").Item2[0];
            // The EUR/USD top row keeps the five decimals that go with its 0.00001 tick, so the
            // ask stays 1.10002.
            Assert.Equal(new[] { 1.1, 1.10002 }, new[] { top.Bid, top.Ask });
            Assert.Equal(1, c.Api.Unsubscribe("EUR/USD"));
            // a whole tick keeps whole prices
            Assert.True(TestVenue.WaitFor(() => 1 == c.Api.IsContractReady("NKH4")));
            Assert.Equal(1, c.Api.Subscribe("NKH4", true));
            Assert.True(TestVenue.WaitFor(() => c.Of<Tuple<string, S_DOMRow[]>>().Any(d => d.Item1 == "NKH4")));
            top = c.Of<Tuple<string, S_DOMRow[]>>().First(d => d.Item1 == "NKH4").Item2[0];
            // NKH4's tick of 500 with zero decimals gives 39000 and 39500 unchanged.
            Assert.Equal(new[] { 39000.0, 39500.0 }, new[] { top.Bid, top.Ask });
            c.Stop();
        }

        [Fact]
        public void History_TicksMinutesAndDaysCarryTheCallersId()
        {
            Client c = Client.Connected();
            Assert.True(TestVenue.WaitFor(() => 1 == c.Api.IsContractReady("ESH4")));
            DateTime from = new DateTime(2024, 3, 4, 14, 30, 0), to = new DateTime(2024, 3, 4, 15, 0, 0);
            // Each request must return a value above 1 and carries its own m_ID, which comes back
            // in the data info of the matching batch.
            Assert.True(1 < c.Api.RequestHistory(new TORLAFENHistoryRequestParams { m_ID = 71, m_Type = TORLAFENHistoryType.TORLAFENTickHistory, m_Contract = "ESH4", m_StartTime = from, m_FinishTime = to }));
            Assert.True(1 < c.Api.RequestHistory(new TORLAFENHistoryRequestParams { m_ID = 72, m_Type = TORLAFENHistoryType.TORLAFENMinuteHistory, m_Contract = "ESH4", m_StartTime = from, m_FinishTime = to }));
            Assert.True(1 < c.Api.RequestHistory(new TORLAFENHistoryRequestParams { m_ID = 73, m_Type = TORLAFENHistoryType.TORLAFENDayHistory, m_Contract = "ESH4", m_StartTime = from.Date, m_FinishTime = to }));
            // Expects one tick batch and two bar batches, one for minutes and one for days.
            Assert.True(TestVenue.WaitFor(() => 1 == c.Of<Tuple<TORLAFENDataInfo, TORLAFENTickData>>().Length && 2 == c.Of<Tuple<TORLAFENDataInfo, TORLAFENBarData>>().Length));
            var ticks = c.Of<Tuple<TORLAFENDataInfo, TORLAFENTickData>>()[0];
            Assert.Equal(71, ticks.Item1.m_ID);
            // All four ESH4 records lie between 14:30 and 15:00, so four tick prices come back.
            Assert.Equal(4, ticks.Item2.m_Price.Length);
            var minutes = c.Of<Tuple<TORLAFENDataInfo, TORLAFENBarData>>().Single(b => b.Item1.m_Type == TORLAFENHistoryType.TORLAFENMinuteHistory);
            Assert.Equal(72, minutes.Item1.m_ID);
            // Minute bars are stamped 14:30, 14:31 and 14:32, the minutes the four records fall
            // in.
            Assert.Equal(new[] { from, from.AddMinutes(1), from.AddMinutes(2) }, minutes.Item2.m_Time);
            var days = c.Of<Tuple<TORLAFENDataInfo, TORLAFENBarData>>().Single(b => b.Item1.m_Type == TORLAFENHistoryType.TORLAFENDayHistory);
            Assert.Equal(73, days.Item1.m_ID);
            // The day request starts at midnight of the same day and returns a single bar with
            // volume 12.
            Assert.Equal(new[] { 12 }, days.Item2.m_Volume);
            c.Stop();
        }

        [Fact]
        public void Orders_MarketFillsWithPosition_LimitModifiedThenCancelledOnce_StopThroughTheMarketSentAsMarket()
        {
            Client c = Client.Connected();
            Assert.True(TestVenue.WaitFor(() => c.Of<string>().Contains("accounts A1") && 1 == c.Api.IsContractReady("ESH4")));
            // A market buy of 2 fills at 5000.25, the ESH4 ask, and its first state is Working.
            Assert.Equal(1, c.Place(11, "ESH4", true, 2, TORLAFENOrderType.TORLAFENMarketOrder));
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENOrderFilledEvent>().Any(f => f.m_BaseData.m_IntOrderID == 11)));
            TORLAFENOrderFilledEvent fill = c.Of<TORLAFENOrderFilledEvent>().Single(f => f.m_BaseData.m_IntOrderID == 11);
            Assert.Equal(new object[] { 2, 5000.25, true }, new object[] { fill.m_OrderFill.m_Quantity, fill.m_OrderFill.m_Price, fill.m_BaseData.m_IsBuy });
            Assert.Equal(TORLAFENOrderState.TORLAFENOrderWorking, c.States(11)[0].m_OrderState);
            Assert.Equal(1, c.Api.RequestPositionInfo("ESH4"));
            // The expected open profit of -25 equals 2 × (5000 − 5000.25) × 50, using the ESH4 bid
            // and the contract size 50 from contracts.csv.
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENAvgPositionChangedEvent>().Any(p => p.m_Contract == "ESH4" && 2 == p.m_Size && -25 == p.m_OpenPL)));

            // A limit buy at 4000 below the 5000.25 ask is expected to work. Resending id 12 with
            // _modify true changes it to 3 at 4100, and then it is cancelled.
            Assert.Equal(1, c.Place(12, "ESH4", true, 1, TORLAFENOrderType.TORLAFENLimitOrder, 4000));
            Assert.True(TestVenue.WaitFor(() => c.States(12).Any(s => s.m_OrderState == TORLAFENOrderState.TORLAFENOrderWorking)));
            Assert.Equal(1, c.Place(12, "ESH4", true, 3, TORLAFENOrderType.TORLAFENLimitOrder, 4100, true));
            Assert.True(TestVenue.WaitFor(() => c.States(12).Any(s => 4100 == s.m_BaseData.m_Price && 3 == s.m_BaseData.m_TotalQuantity)));
            Assert.Equal(1, c.Api.CancelOrder(12));
            Assert.True(TestVenue.WaitFor(() => c.States(12).Any(s => s.m_OrderState == TORLAFENOrderState.TORLAFENOrderCancelled)));

            // ESH4 prices are subscribed and seen before the stop is placed.
            Assert.Equal(1, c.Api.Subscribe("ESH4", false));
            Assert.True(TestVenue.WaitFor(() => c.Of<OECRTData[]>().SelectMany(d => d).Any(d => d.m_Contract == "ESH4")));
            // A buy stop at 4000 is below the current ask. Every state event for it reports a
            // market order, and it fills.
            Assert.Equal(1, c.Place(13, "ESH4", true, 1, TORLAFENOrderType.TORLAFENStopOrder, 4000));
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENOrderFilledEvent>().Any(f => f.m_BaseData.m_IntOrderID == 13)));
            Assert.All(c.States(13), s => Assert.Equal(TORLAFENOrderType.TORLAFENMarketOrder, s.m_BaseData.m_Type));

            // After a two-second pause, order 12 must still have exactly one Cancelled state.
            System.Threading.Thread.Sleep(2000);
            Assert.Single(c.States(12), s => s.m_OrderState == TORLAFENOrderState.TORLAFENOrderCancelled);
            c.Stop();
        }

        [Fact]
        public void OrderCollections_PlaceOnlyAConvertedOrderOrAnOcoPair_AndReplayRepeatsWorkingOrders()
        {
            Client c = Client.Connected();
            Assert.True(TestVenue.WaitFor(() => c.Of<string>().Contains("accounts A1") && 1 == c.Api.IsContractReady("ESH4")));
            Assert.Equal(1, c.Api.Subscribe("ESH4", false));
            Assert.True(TestVenue.WaitFor(() => c.Of<OECRTData[]>().SelectMany(d => d).Any(d => d.m_Contract == "ESH4")));
            // An OCO batch of a buy stop at 4000, below the ask, and a sell limit at 6000. The
            // stop fills, and limit 22 shows Working then Cancelled with no other state.
            var converted = new TORLAFENOrderCollParams { m_CollType = TORLAFENOrderCollType.OECOCOBatch, m_Params = new[] {
                Client.Order(21, true, 1, TORLAFENOrderType.TORLAFENStopOrder, 4000), Client.Order(22, false, 1, TORLAFENOrderType.TORLAFENLimitOrder, 6000) } };
            c.Api.PlaceOrderColl("ESH4", converted);
            Assert.True(TestVenue.WaitFor(() => c.Of<TORLAFENOrderFilledEvent>().Any(f => f.m_BaseData.m_IntOrderID == 21)));
            Assert.Equal(new[] { TORLAFENOrderState.TORLAFENOrderWorking, TORLAFENOrderState.TORLAFENOrderCancelled }, c.States(22).Select(s => s.m_OrderState).ToArray());

            // Two limits at 4000 and 6000 on opposite sides are both placed, and id 24 ends
            // Working.
            var pair = new TORLAFENOrderCollParams { m_CollType = TORLAFENOrderCollType.OECOCOBatch, m_Params = new[] {
                Client.Order(23, true, 1, TORLAFENOrderType.TORLAFENLimitOrder, 4000), Client.Order(24, false, 1, TORLAFENOrderType.TORLAFENLimitOrder, 6000) } };
            c.Api.PlaceOrderColl("ESH4", pair);
            Assert.True(TestVenue.WaitFor(() => c.States(23).Any() && c.States(24).Any()));
            Assert.Equal(TORLAFENOrderState.TORLAFENOrderWorking, c.States(24).Last().m_OrderState);

            // Replaying orders must raise new state events for order 23, so its count has to grow
            // past the one saved before StartReplay.
            int before = c.States(23).Length;
            Assert.Equal(1, c.Api.StartReplay(TORLAFENReplayType.TORLAFENReplayType_Orders));
            Assert.True(TestVenue.WaitFor(() => before < c.States(23).Length));
            // Both remaining orders are cancelled before the client stops.
            c.Api.CancelOrder(23);
            c.Api.CancelOrder(24);
            c.Stop();
        }
    }
}
