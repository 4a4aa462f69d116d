/*
 * Drives LMAXServerProxy against the venue folder TestVenue writes, checking login and
 * shared-server lifetime, instrument lookup, real-time quotes, DOM and status lines, history ticks
 * and bars, the market view, and order and position flow. Each test opens a proxy for a fixed
 * user, hooks ServerSink callbacks onto the service, then polls with TestVenue.WaitFor, which
 * pumps messages so the callbacks can arrive. The expected numbers come straight from the venue's
 * price file. EUR/USD stays at 1.10000 bid and 1.10020 ask, with a contract size of 10000. UK100
 * bids are 7600, 7601, 7599, 7602 on one day and 7610, 7612, 7608, 7611 on the next, with each ask
 * one point above its bid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Lmax.Api;
using LMAX.Common;
using LMAX.Server.Proxy;
using Xunit;
using Instrument = LMAX.Common.Instrument;
using Order = LMAX.Common.Order;
using Packer = LMAX.Common.Packer;
using Resolution = IxteTo.DataFeeds.Resolution;

namespace Backend.Tests
{
    /// <summary>
    /// Collects what the server calls back; a MarshalByRef object, as the server lives in
    /// another AppDomain.
    /// </summary>
    public sealed class ServerSink : MarshalByRefObject
    {
        /// <summary>
        /// Every callback's payload, in arrival order. OnRT, OnOrder and OnPosition add each
        /// element on its own, while OnTicks and OnBars add one whole unpacked array per call,
        /// which is why the history tests read Of&lt;RTTick[]&gt; or Of&lt;Bar[]&gt; and flatten.
        /// </summary>
        public readonly List<object> Items = new List<object>();
        /// <summary>
        /// One flag per history callback, in the same order as the arrays in Items; a request is
        /// finished once a true appears, and the tick test expects exactly false then true.
        /// </summary>
        public readonly List<bool> Completes = new List<bool>();

        /// <summary>
        /// Items is locked on every write and in Of, so a read never sees the list in the middle of
        /// an append.
        /// </summary>
        void Add(params object[] _items) { lock (Items) Items.AddRange(_items); }
        /// <summary>
        /// Returns a snapshot array of the entries of type T, so a test can keep using it while
        /// more callbacks arrive.
        /// </summary>
        public T[] Of<T>() { lock (Items) return Items.OfType<T>().ToArray(); }

        public void OnRT(params RTTick[] data) { Add(data.Cast<object>().ToArray()); }
        /// <summary>
        /// DOM data comes packed as bytes and is stored unpacked, so the tests can read it back
        /// with Of&lt;DOMData&gt;.
        /// </summary>
        public void OnDOM(byte[] data) { Add(Packer.UnPackDOM(data)); }
        public void OnSL(StatusLine data) { Add(data); }
        /// <summary>
        /// A state change is stored as an (old, new) tuple so the login test can look for one
        /// particular transition, such as Connected to Disconnected.
        /// </summary>
        public void OnState(ConnectionState _old, ConnectionState _new) { Add(Tuple.Create(_old, _new)); }
        public void OnOrder(Order[] items) { Add(items.Cast<object>().ToArray()); }
        public void OnPosition(Position[] items) { Add(items.Cast<object>().ToArray()); }
        /// <summary>
        /// The lock covers both lists, so a flag and its array are appended together.
        /// </summary>
        public void OnTicks(byte[] data, bool complete) { lock (Items) { Completes.Add(complete); Items.Add(Packer.UnPack<RTTick>(data)); } }
        public void OnBars(byte[] data, bool complete) { lock (Items) { Completes.Add(complete); Items.Add(Packer.UnPack<Bar>(data)); } }
    }

    public class ServerTests
    {
        /// <summary>
        /// In the venue's accounts file alice has account 501 with 10000 USD and bob has 502 with
        /// 5000 USD; each get builds a new LoginParams.
        /// </summary>
        static LoginParams Alice { get { return new LoginParams(TestVenue.Url, "alice", "secret", ProductType.CFD_DEMO); } }
        static LoginParams Bob { get { return new LoginParams(TestVenue.Url, "bob", "pw", ProductType.CFD_DEMO); } }

        /// <summary>
        /// Looks an instrument up by name through the proxy's symbology; an unknown name yields
        /// Instrument.Empty, as the symbology test shows.
        /// </summary>
        static Instrument Find(LMAXServerProxy _proxy, string _name)
        {
            return _proxy.Service.Symbology.GetByName(_name);
        }

        [Fact]
        public void Login_RaisesConnected_AndTheLastDisposeOfASharedServerLogsOut()
        {
            var sink = new ServerSink();
            // With false the proxy does not log in by itself and waits for AccureLogin; the third
            // proxy below shows it starting logged out.
            var first = new LMAXServerProxy(Alice, false);
            // Hooked before login so that the Disconnected to Connected transition is captured.
            first.Service.Connection.ConnectionStateChanged += sink.OnState;
            first.Service.Connection.AccureLogin();
            Assert.True(first.Service.Connection.IsLoggedIn);
            Assert.Equal("alice", first.Service.Connection.LoggedInUserName);
            Assert.Contains(Tuple.Create(ConnectionState.Disconnected, ConnectionState.Connected), sink.Of<Tuple<ConnectionState, ConnectionState>>());

            // The overload without the flag comes back already logged in, sharing the server with
            // the first proxy for the same user.
            var second = new LMAXServerProxy(Alice);
            Assert.True(second.Service.Connection.IsLoggedIn);
            // Disposing one of two proxies must not log out: no Connected to Disconnected
            // transition is recorded and the second proxy stays logged in.
            first.Dispose();
            Assert.DoesNotContain(Tuple.Create(ConnectionState.Connected, ConnectionState.Disconnected), sink.Of<Tuple<ConnectionState, ConnectionState>>());
            Assert.True(second.Service.Connection.IsLoggedIn);
            // Only the last dispose of the shared server logs out, which the sink sees as
            // Connected to Disconnected.
            second.Dispose();
            Assert.Contains(Tuple.Create(ConnectionState.Connected, ConnectionState.Disconnected), sink.Of<Tuple<ConnectionState, ConnectionState>>());
            // Once both proxies are gone, a fresh proxy built with false starts logged out.
            using (var third = new LMAXServerProxy(Alice, false))
                Assert.False(third.Service.Connection.IsLoggedIn);
        }

        [Fact]
        public void Login_FailsWithLMAXExceptionForAWrongPasswordOrAMissingFolder_AndTheDefaultServerHasNoParams()
        {
            using (var proxy = new LMAXServerProxy(new LoginParams(TestVenue.Url, "alice", "wrong", ProductType.CFD_DEMO), false))
            {
                // A wrong password fails inside AccureLogin with LMAXException and leaves the
                // connection logged out.
                Assert.Throws<LMAXException>(() => proxy.Service.Connection.AccureLogin());
                Assert.False(proxy.Service.Connection.IsLoggedIn);
            }
            // A URL with no venue folder behind it already fails in the constructor, since this
            // overload logs in at once.
            Assert.Throws<LMAXException>(() => new LMAXServerProxy(new LoginParams(TestVenue.Url + "/none", "alice", "secret", ProductType.CFD_DEMO)));
            var def = new LMAXServerProxy();
            // The parameterless proxy carries no login parameters, so AccureLogin on it throws as
            // well.
            Assert.Throws<LMAXException>(() => def.Service.Connection.AccureLogin());
            Assert.False(def.Service.Connection.IsLoggedIn);
            def.Dispose();
        }

        [Fact]
        public void Symbology_ListsAndFindsInstrumentsByIdNameAndAsset()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                ISymbology symbology = proxy.Service.Symbology;
                // The instrument file defines ids 1 and 2; sorting makes the check independent of
                // list order.
                Assert.Equal(new long[] { 1, 2 }, symbology.Items.Select(i => i.MyID).OrderBy(i => i));
                Instrument eur = symbology.GetByName("EUR/USD");
                Assert.Equal(1, eur.MyID);
                Assert.Equal("UK100", symbology.GetByID("2").Name);
                // GetByAsset filters on the asset column: INDEX yields UK100 alone, and both asset
                // names together yield both instruments.
                Assert.Equal("UK100", Assert.Single(symbology.GetByAsset("INDEX")).Name);
                Assert.Equal(2, symbology.GetByAsset("CURRENCY", "INDEX").Count);
                // An unknown name yields Instrument.Empty rather than null or an exception.
                Assert.True(symbology.GetByName("NOPE") == Instrument.Empty);
                // Subscribing to an id the symbology lacks, here 99, throws UnknownSymbolException
                // within the call.
                Assert.Throws<UnknownSymbolException>(() => symbology.RT.SubscribeToRT(new RTDataRequest(new Instrument(99), FieldType.Quotes), new ServerSink().OnRT));
            }
        }

        [Fact]
        public void RealTime_SendsBidAndAskTicks_DomAndStatusLine()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                var rt = proxy.Service.Symbology.RT;
                Instrument eur = Find(proxy, "EUR/USD"), uk = Find(proxy, "UK100");
                var ticks = new ServerSink();
                var dom = new ServerSink();
                var sl = new ServerSink();
                // Quotes on EUR/USD come back as separate BID and ASK ticks. The DOM and status
                // line are taken on UK100 because its prices move.
                rt.SubscribeToRT(new RTDataRequest(eur, FieldType.Quotes), ticks.OnRT);
                rt.SubscribeDOM(new DomRequest(uk), dom.OnDOM);
                rt.SubscribeSL(new StatusLineRequest(uk), sl.OnSL);
                // Waits until every stream has delivered, with more than eight status lines
                // collected before the checks below run.
                Assert.True(TestVenue.WaitFor(() => 2 <= ticks.Of<RTTick>().Length && 0 < dom.Of<DOMData>().Length && 8 < sl.Of<StatusLine>().Length));
                RTTick[] got = ticks.Of<RTTick>();
                // Bid 1.10000 for id 1 and ask 1.10020 with volume 60 are exactly the EUR/USD row
                // of the price file.
                Assert.Contains(got, t => t.Data.Field == FieldType.BID && t.Data.Price == 1.1m && t.InstrumentID == 1);
                Assert.Contains(got, t => t.Data.Field == FieldType.ASK && t.Data.Price == 1.1002m && t.Data.Volume == 60);
                DOMData book = dom.Of<DOMData>().Last();
                // Every UK100 ask is its bid plus one, so the best levels of the book differ by
                // exactly 1.
                Assert.Equal(book.Bids[0].Price + 1, book.Asks[0].Price);
                foreach (StatusLine line in sl.Of<StatusLine>())
                {
                    // Each line must be consistent in itself: the last price lies within the day's
                    // range and equals the best bid.
                    Assert.True(line.DailyLow <= line.Last && line.Last <= line.DailyHigh);
                    Assert.Equal(line.Last, line.BestBid.Price);
                    // PrevClose is either 0, when no earlier day is known, or 7602, which is the
                    // first day's closing bid.
                    Assert.True(0 == line.PrevClose || 7602m == line.PrevClose);
                }
                // A second-day line must exist, with previous close 7602 and daily high 7612, the
                // highest bid of that day.
                Assert.Contains(sl.Of<StatusLine>(), l => 7602m == l.PrevClose && 7612m == l.DailyHigh);
                // Unsubscribing passes requests equal to the subscribing ones, together with the
                // same handlers.
                rt.UnSubscribeFromRT(new RTDataRequest(eur, FieldType.Quotes), ticks.OnRT);
                rt.UnSubscribeDOM(new DomRequest(uk), dom.OnDOM);
                rt.UnSubscribeSL(new StatusLineRequest(uk), sl.OnSL);
            }
        }

        [Fact]
        public void History_TicksOverSeveralFilesArriveInOrder_WithCompleteOnlyOnTheLast()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                var sink = new ServerSink();
                // The range runs from 10:00:30 on the first day to the end of the second. That
                // leaves out the 10:00:00 tick and keeps 7601, 7599, 7602 plus the four ticks of
                // the second day.
                var request = new HDataRequest(Find(proxy, "UK100"), FieldType.BID, Resolution.eR_TICK, new DateTime(2024, 1, 2, 10, 0, 30), new DateTime(2024, 1, 3, 23, 0, 0));
                proxy.Service.Symbology.History.LoadData(request, sink.OnTicks);
                Assert.True(TestVenue.WaitFor(() => sink.Completes.Contains(true)));
                // The range covers two days of data and arrives in two callbacks; only the last of
                // them carries complete = true.
                Assert.Equal(new[] { false, true }, sink.Completes);
                RTTick[] ticks = sink.Of<RTTick[]>().SelectMany(a => a).ToArray();
                Assert.Equal(new[] { 7601m, 7599m, 7602m, 7610m, 7612m, 7608m, 7611m }, ticks.Select(t => t.Data.Price));
                // Timestamps must already be sorted across the two parts.
                Assert.Equal(ticks.Select(t => t.TimeStamp).OrderBy(t => t), ticks.Select(t => t.TimeStamp));

                // inside the running request's whole day, but not inside its range: a request of its own
                var earlier = new ServerSink();
                proxy.Service.Symbology.History.LoadData(new HDataRequest(request.Instrument, FieldType.BID, Resolution.eR_TICK, new DateTime(2024, 1, 2, 10, 0, 0), new DateTime(2024, 1, 2, 10, 0, 30)), earlier.OnTicks);
                Assert.True(TestVenue.WaitFor(() => earlier.Completes.Contains(true)));
                // The 10:00:00 to 10:00:30 range returns the 7600 tick that the first request left
                // out.
                Assert.Equal(7600m, earlier.Of<RTTick[]>().SelectMany(a => a).First().Data.Price);
            }
        }

        [Fact]
        public void History_MinuteAndDayBarsOfTheAskedSide()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                Instrument uk = Find(proxy, "UK100");
                var minutes = new ServerSink();
                // Ask-side minute bars of the first day: asks 7601 and 7602 at 10:00:00 and
                // 10:00:30, then 7600 and 7603 at 10:01:00 and 10:01:30.
                proxy.Service.Symbology.History.LoadData(new HDataRequest(uk, FieldType.ASK, Resolution.eR_MINUTE, new DateTime(2024, 1, 2), new DateTime(2024, 1, 2, 23, 0, 0)), minutes.OnBars);
                var days = new ServerSink();
                proxy.Service.Symbology.History.LoadData(new HDataRequest(uk, FieldType.BID, Resolution.eR_DAY, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31)), days.OnBars);
                var forexDays = new ServerSink();
                proxy.Service.Symbology.History.LoadData(new HDataRequest(Find(proxy, "EUR/USD"), FieldType.BID, Resolution.eR_DAY, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31)), forexDays.OnBars);
                Assert.True(TestVenue.WaitFor(() => minutes.Completes.Contains(true) && days.Completes.Contains(true) && forexDays.Completes.Contains(true)));
                Bar[] m = minutes.Of<Bar[]>().SelectMany(a => a).ToArray();
                // Each bar is stamped with the end of its minute: ticks from 10:00 fall into the
                // 10:01 bar, and ticks from 10:01 into the 10:02 bar.
                Assert.Equal(new[] { new DateTime(2024, 1, 2, 10, 1, 0), new DateTime(2024, 1, 2, 10, 2, 0) }, m.Select(b => b.TimeStamp));
                Assert.Equal(new[] { 7601m, 7602m, 7601m, 7602m }, new[] { m[0].Open, m[0].High, m[0].Low, m[0].Close });
                Assert.Equal(new[] { 7600m, 7603m, 7600m, 7603m }, new[] { m[1].Open, m[1].High, m[1].Low, m[1].Close });
                // The first bar has one up tick, the move from 7601 to 7602.
                Assert.Equal(1m, m[0].UpTicks);
                Bar[] d = days.Of<Bar[]>().SelectMany(a => a).ToArray();
                // Day bars carry their date at midnight, and only the two days that have prices
                // appear in January.
                Assert.Equal(new[] { new DateTime(2024, 1, 2), new DateTime(2024, 1, 3) }, d.Select(b => b.TimeStamp));
                // The first day's bids 7600, 7601, 7599, 7602 give open 7600, high 7602, low 7599
                // and close 7602.
                Assert.Equal(new[] { 7600m, 7602m, 7599m, 7602m }, new[] { d[0].Open, d[0].High, d[0].Low, d[0].Close });
                // EUR/USD never changes price, yet it still yields day bars on the same two dates.
                Assert.Equal(d.Select(b => b.TimeStamp), forexDays.Of<Bar[]>().SelectMany(a => a).Select(b => b.TimeStamp));
            }
        }

        [Fact]
        public void MarketView_FollowsBidAndAsk()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                IMarketViewData view = proxy.Service.Symbology.MarketView;
                // The view fills from live quotes, so it is polled until instrument 1 shows bid
                // 1.10000 and ask 1.10020.
                Assert.True(TestVenue.WaitFor(() => view.Exists("1") && 1.1002m == view.GetByID("1").Ask && 1.1m == view.GetByID("1").Bid));
                Assert.True(view.Exists("2"));
            }
        }

        [Fact]
        public void Trading_FillsAMarketOrder_WithAccountPositionAndBalanceFollowing()
        {
            using (var proxy = new LMAXServerProxy(Bob))
            {
                ITradingData data = proxy.Service.TradingData;
                var changes = new ServerSink();
                // Changes are recorded so that the value pushed with each change can be checked,
                // and not only the latest list.
                data.Positions.Changed += changes.OnPosition;
                Assert.True(TestVenue.WaitFor(() => 1 == data.Accounts.Items.Length));
                Account account = data.Accounts.Items[0];
                Assert.Equal(502, account.MyID);
                Assert.Equal("USD", account.Currency);
                // Buys 2 at market on account 502, instrument 1; the returned id identifies the
                // order in the Orders list.
                string id = proxy.Service.Trading.PlaceOrder(new OrderPlaceParams(502, 1, OrderCategory.Market, OrderAction.Buy, 2));
                Assert.True(TestVenue.WaitFor(() => data.Orders.Items.Any(o => o.OrderId == id && o.State == ATPluginInterfaceInterop.MTPA_OrdrsStatus.MTPA_OrdrsStatus_Filled)));
                Assert.Equal(1.1002m, data.Orders.Items.Single(o => o.OrderId == id).FilledPrice);
                // The long is valued at the bid: (1.10000 - 1.10020) × 2 × contract size 10000 =
                // -4. Rounding to 6 places absorbs double error.
                Assert.True(TestVenue.WaitFor(() => 1 == data.Positions.Items.Length && -4.0 == Math.Round(data.Positions.Items[0].OpenPL, 6)));
                Position position = data.Positions.Items[0];
                Assert.Equal(2, position.MP);
                Assert.Equal(1.1002, position.AvgPrice, 6);
                // The unrealised -4 shows in the balance record, while the cash balance stays at
                // 5000 because nothing has been closed yet.
                Assert.True(TestVenue.WaitFor(() => 1 == data.AccountBalance.Items.Length && -4m == data.AccountBalance.Items[0].UnrealisedProfitAndLoss));
                Assert.Equal(5000m, data.AccountBalance.Items[0].Balance);

                // a smaller quantity is revalued at once, without waiting for a price
                proxy.Service.Trading.PlaceOrder(new OrderPlaceParams(502, 1, OrderCategory.Market, OrderAction.Sell, 1));
                // Each pushed position with one unit left must show (1.10000 - 1.10020) × 1 ×
                // 10000 = -2, so none may still carry the old -4.
                Assert.True(TestVenue.WaitFor(() => changes.Of<Position>().Any(p => 1 == p.MP)));
                Assert.All(changes.Of<Position>().Where(p => 1 == p.MP), p => Assert.Equal(-2.0, p.OpenPL, 6));
                data.Positions.Changed -= changes.OnPosition;
                proxy.Service.Trading.PlaceOrder(new OrderPlaceParams(502, 1, OrderCategory.Market, OrderAction.Sell, 1));
                // Selling the last unit empties the positions list.
                Assert.True(TestVenue.WaitFor(() => 0 == data.Positions.Items.Length));
                // Each sale of one unit realises (1.10000 - 1.10020) × 10000 = -2. Two sales leave
                // 5000 - 4 = 4996, and with nothing open the margin falls to 0.
                Assert.True(TestVenue.WaitFor(() => 4996m == data.AccountBalance.Items[0].Balance && 0m == data.AccountBalance.Items[0].Margin));
            }
        }

        [Fact]
        public void Trading_ACancelledLimitOrderLeavesTheList_AndARejectedOrderIsReportedAndRemoved()
        {
            using (var proxy = new LMAXServerProxy(Alice))
            {
                IOrders orders = proxy.Service.TradingData.Orders;
                var changes = new ServerSink();
                orders.Changed += changes.OnOrder;
                // A buy limit at 1.0 sits far below the 1.10020 ask, so it rests as Sended instead
                // of filling.
                string id = proxy.Service.Trading.PlaceOrder(new OrderPlaceParams(501, 1, OrderCategory.Limit, OrderAction.Buy, 3, 1.0));
                Assert.True(TestVenue.WaitFor(() => orders.Items.Any(o => o.OrderId == id && o.State == ATPluginInterfaceInterop.MTPA_OrdrsStatus.MTPA_OrdrsStatus_Sended)));
                Assert.Equal(1.0m, orders.Items.Single(o => o.OrderId == id).Price);
                // Cancelling removes the order from Items altogether rather than leaving it there
                // in a cancelled state.
                proxy.Service.Trading.CancelOrder(id);
                Assert.True(TestVenue.WaitFor(() => !orders.Items.Any(o => o.OrderId == id)));

                // Instrument 99 is not in the venue, so the order is rejected. The rejection is
                // seen only through Changed, and afterwards the order leaves Items.
                string rejected = proxy.Service.Trading.PlaceOrder(new OrderPlaceParams(501, 99, OrderCategory.Market, OrderAction.Sell, 1));
                Assert.True(TestVenue.WaitFor(() => changes.Of<Order>().Any(o => o.OrderId == rejected && o.State == ATPluginInterfaceInterop.MTPA_OrdrsStatus.MTPA_OrdrsStatus_Rejected)));
                Assert.Equal("INSTRUMENT_NOT_FOUND", changes.Of<Order>().Last(o => o.OrderId == rejected).RejectReason);
                Assert.True(TestVenue.WaitFor(() => !orders.Items.Any(o => o.OrderId == rejected)));

                orders.Changed -= changes.OnOrder;
            }
        }
    }
}
