/*
 * Tests the shared LMAX layer: login parameters saved in and loaded from the registry, their
 * equality and hash, and the Packer round trips for ticks, bars, market view and depth. It also
 * covers parsing CSV bars and ticks, Julian date conversion and the mappings between categories,
 * assets, price scales and resolutions. The remaining tests cover which interval a historical data
 * request exposes, and the events of a collection base class, including changes batched on a timer
 * while another thread holds the collection's lock.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Com.Lmax.Api;
using PricePoint = Com.Lmax.Api.OrderBook.PricePoint;
using OrderBookEvent = Com.Lmax.Api.OrderBook.OrderBookEvent;
using IxteTo.DataFeeds;
using LMAX.Common;
using Xunit;
using Instrument = LMAX.Common.Instrument;
using Packer = LMAX.Common.Packer;

namespace Backend.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// A fixed UTC instant; its time of day, 10:30:15, gives 37815 seconds in the Julian test.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 3, 5, 10, 30, 15, DateTimeKind.Utc);
        /// <summary>
        /// Milliseconds since the Unix epoch, the time stamp form used in ticks and CSV lines; for
        /// example, one second after the epoch gives 1000.
        /// </summary>
        static long Ms(DateTime t) { return (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        [Fact]
        public void ParamsStorage_LoadsWhatWasSavedUnderItsContext_AndTheDefaultOtherwise()
        {
            // A fresh context name keeps this run's registry key apart from any other; the key is
            // deleted at the end of the test.
            string ctx = "Test" + Guid.NewGuid().ToString("N");
            var p = new LoginParams("file:///tmp/venue", "alice", "secret", ProductType.CFD_LIVE);
            ParamsStorage.Save(p, ctx);
            Assert.Equal(p, ParamsStorage.Load(ctx));
            // An unknown context yields the shared Default instance itself, which is why Same is
            // used and not Equal.
            Assert.Same(LoginParams.Default, ParamsStorage.Load(ctx + "Other"));
            // This removes the key that Save made under the current user; it runs only if the
            // asserts above passed.
            Registry.CurrentUser.DeleteSubKeyTree(ProductPathInfo.ProductPathInfo.RegisterPath + @"\LMAX\" + ctx);
        }

        [Fact]
        public void LoginParams_EqualOnAllFields_HashSkipsThePassword_FullNeedsUrlAndUser()
        {
            var a = new LoginParams("u", "n", "p1", ProductType.CFD_DEMO);
            var b = new LoginParams("u", "n", "p2", ProductType.CFD_DEMO);
            Assert.True(a == new LoginParams("u", "n", "p1", ProductType.CFD_DEMO));
            Assert.True(a != b);
            // The hashes match although the passwords differ, while a different product type
            // changes the hash.
            Assert.Equal(a.Hash, b.Hash);
            Assert.NotEqual(a.Hash, new LoginParams("u", "n", "p1", ProductType.CFD_LIVE).Hash);
            Assert.True(a.IsFull);
            // An empty user name, or a null URL, makes the parameters not full.
            Assert.False(new LoginParams("u", "", "p", ProductType.CFD_DEMO).IsFull);
            Assert.False(new LoginParams(null, "n", "p", ProductType.CFD_DEMO).IsFull);
        }

        [Fact]
        public void Packer_RoundTripsTicksBarsMarketViewAndDom()
        {
            // Two ticks on different sides, one millisecond apart, check that data and time stamp
            // survive packing.
            var ticks = new[] { new RTTick(FieldType.BID, Ms(T0), 1.2345m, 100m, 7), new RTTick(FieldType.ASK, Ms(T0) + 1, 1.2347m, 5m, 7) };
            var back = Packer.UnPack<RTTick>(Packer.Pack(ticks));
            Assert.Equal(ticks.Length, back.Length);
            Assert.Equal(ticks[1].Data, back[1].Data);
            Assert.Equal(ticks[1].TimeStamp, back[1].TimeStamp);
            // An empty array packs and unpacks to an empty array.
            Assert.Empty(Packer.UnPack<RTTick>(Packer.Pack(new RTTick[0])));

            var bar = new Bar { TimeStamp = T0, Open = 1, High = 2, Low = 0.5m, Close = 1.5m, UpTicks = 3 };
            // Bars are compared through ToString after the round trip.
            Assert.Equal(bar.ToString(), Packer.UnPack<Bar>(Packer.Pack(bar))[0].ToString());

            var mvd = new[] { new MarketViewData(7, 1.1m, null), new MarketViewData(8, null, 2.2m) };
            // A null ask or null bid survives the round trip.
            Assert.Equal(mvd, Packer.UnPack<MarketViewData>(Packer.Pack(mvd)));

            var book = new OrderBookEvent
            {
                InstrumentId = 7, Timestamp = Ms(T0), HasLastTradedPrice = true, LastTradedPrice = 1.5m,
                BidPrices = new List<PricePoint> { new PricePoint(1.4m, 10), new PricePoint(1.3m, 20) },
                AskPrices = new List<PricePoint> { new PricePoint(1.6m, 30) },
            };
            // A DOMData is built from the order book event and sent through PackDOM and UnPackDOM;
            // the bids keep their given order (1.4 then 1.3), Last comes from LastTradedPrice, and
            // the millisecond time stamp returns as T0.
            DOMData dom = Packer.UnPackDOM(Packer.PackDOM(new DOMData(book)))[0];
            Assert.Equal(new[] { new Tick(FieldType.BID, 1.4m, 10), new Tick(FieldType.BID, 1.3m, 20) }, dom.Bids);
            Assert.Equal(new Tick(FieldType.ASK, 1.6m, 30), dom.Asks[0]);
            Assert.Equal(1.5m, dom.Last.Value.Price);
            Assert.Equal(T0, dom.TimeStamp);
        }

        [Fact]
        public void Csv_MakesBarsWithTheMinuteAndForexDayShifts_AndTicksFromTheAskedSide()
        {
            // The line holds a millisecond time stamp, then 1.1, 1.3, 1.0 and 1.2, then the two
            // triples 5,6,7 and 1,2,3.
            string line = Ms(T0) + ",1.1,1.3,1.0,1.2,5,6,7,1,2,3";
            // A minute bar is stamped one minute later than its CSV time, a day bar with the last
            // flag true one day later, and a day bar with the flag false at T0 itself.
            Assert.Equal(T0.AddMinutes(1), Utils.MakeFromStringBar(line, FieldType.BID, 1, Resolution.eR_MINUTE, false).TimeStamp);
            Assert.Equal(T0.AddDays(1), Utils.MakeFromStringBar(line, FieldType.BID, 1, Resolution.eR_DAY, true).TimeStamp);
            Bar day = Utils.MakeFromStringBar(line, FieldType.BID, 1, Resolution.eR_DAY, false);
            Assert.Equal(T0, day.TimeStamp);
            Assert.Equal(1.3m, day.High);
            // TotalVolume is 5+6+7 = 18 and TotalTicks is 1+2+3 = 6.
            Assert.Equal(18m, day.TotalVolume);
            Assert.Equal(6m, day.TotalTicks);
            // A line with too few fields throws ApplicationException.
            Assert.Throws<ApplicationException>(() => Utils.MakeFromStringBar(Ms(T0) + ",1,2,3", FieldType.BID, 1, Resolution.eR_DAY, false));

            // The fields are time, bid price, bid size, ask price and ask size; the side asked for
            // picks the pair that becomes the tick.
            string tick = Ms(T0) + ",1.1,10,1.2,20";
            Assert.Equal(new Tick(FieldType.ASK, 1.2m, 20), Utils.MakeFromStringTick(tick, FieldType.ASK, 1, Resolution.eR_TICK, false).Data);
            Assert.Equal(new Tick(FieldType.BID, 1.1m, 10), Utils.MakeFromStringTick(tick, FieldType.BID, 1, Resolution.eR_TICK, false).Data);
            Assert.Throws<ApplicationException>(() => Utils.MakeFromStringTick(Ms(T0) + ",1.1", FieldType.BID, 1, Resolution.eR_TICK, false));
        }

        [Fact]
        public void JulianDates_ConvertBothWays()
        {
            int d, t;
            Utils.DateTime2JulianDate(T0, out d, out t);
            // The day part is the OLE Automation day number of the date, and the time part is
            // seconds since midnight, 10*3600+30*60+15 = 37815.
            Assert.Equal((int)T0.Date.ToOADate(), d);
            Assert.Equal(10 * 3600 + 30 * 60 + 15, t);
            // Converting back gives T0 to within one millisecond.
            Assert.Equal(T0, Utils.JulianDate2DateTime(d, t), TimeSpan.FromMilliseconds(1));
            STick s = new RTTick(FieldType.BID, Ms(T0), 1.5m, 2m, 1).AsSTick(true);
            // AsSTick carries the same day number as the conversion above.
            Assert.Equal(d, s.Date);
            Assert.Equal(10, s.Status);
        }

        [Fact]
        public void CategoryAssetAndPriceScaleMappings_WithTheirErrorPaths()
        {
            // A future maps to two asset names and cash to one; stocks have no mapping and throw.
            Assert.Equal(new[] { "RATE", "COMMODITY" }, Utils.Category2Asset(SymbolCategory.eSC_FUTURE));
            Assert.Equal(new[] { "CURRENCY" }, Utils.Category2Asset(SymbolCategory.eSC_CASH));
            Assert.Throws<UnsupportedSymbolCategoryException>(() => Utils.Category2Asset(SymbolCategory.Stocks));
            Assert.Equal(SymbolCategory.eSC_INDEX, Utils.Asset2Category("INDEX"));
            Assert.Equal(SymbolCategory.eSC_FUTURE, Utils.Asset2Category("RATE"));
            // An unknown asset name gives category 255 rather than throwing.
            Assert.Equal((SymbolCategory)255, Utils.Asset2Category("BOND"));
            Assert.Equal(PriceScaleCodes.BASECODE_P, Utils.PriceScale2PSCode(0.00001m));
            Assert.Equal(PriceScaleCodes.BASECODE_A, Utils.PriceScale2PSCode(10000m));
            // 0.3 is not one of the mapped scales, so it throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Utils.PriceScale2PSCode(0.3m));
            Assert.Equal(FieldType.ASK, Utils.DFField2FieldType(202));
            Assert.Throws<NotSupportedException>(() => Utils.DFField2FieldType(5));
            // Tick resolution has no counterpart in this mapping.
            Assert.Throws<NotSupportedException>(() => Utils.Resolution2Resolution(Resolution.eR_TICK));
        }

        [Fact]
        public void HDataRequest_ExposesWholeDaysOrMonths_AndRefusesHours()
        {
            var instr = new Instrument(4001);
            var minute = new HDataRequest(instr, FieldType.BID, Resolution.eR_MINUTE, T0, T0.AddHours(1));
            Assert.True(minute.IsIntraday);
            // An intraday request exposes from the start of its first day.
            Assert.Equal(T0.Date, minute.Expose.From);
            var day = new HDataRequest(instr, FieldType.BID, Resolution.eR_DAY, T0, T0.AddDays(40));
            Assert.False(day.IsIntraday);
            // A daily request over 40 days exposes from the first of the month, 2024-03-01, and
            // the exposed interval contains the request.
            Assert.Equal(new DateTime(2024, 3, 1), day.Expose.From);
            Assert.True(day.Expose.IsSubInterval(day));
            // The hash differs when only the resolution differs, or only the instrument.
            Assert.NotEqual(minute.Hash, new HDataRequest(instr, FieldType.BID, Resolution.eR_TICK, T0, T0.AddHours(1)).Hash);
            Assert.NotEqual(minute.Hash, new HDataRequest(new Instrument(4002), FieldType.BID, Resolution.eR_MINUTE, T0, T0).Hash);
            // Hour resolution throws LMAXException as soon as IsIntraday is read.
            Assert.Throws<LMAXException>(() => { bool b = new HDataRequest(instr, FieldType.BID, Resolution.eR_HOUR, T0, T0).IsIntraday; });
        }

        /// <summary>
        /// This test subclass makes the base's protected add, change and remove calls public; the
        /// second constructor passes batch_ms to the base for the batching test.
        /// </summary>
        sealed class Accounts : BaseCollectionItems<Account>
        {
            public Accounts() : base(null) { }
            public Accounts(int batch_ms) : base(null, false, batch_ms, true) { }
            public void Add(params Account[] a) { _added(a); }
            public void Change(params Account[] a) { _changed(a); }
            public void Remove(params Account[] a) { _removed(a); }
        }

        [Fact]
        public void Collection_RaisesAddedChangedAndDeleted()
        {
            var log = new List<string>();
            var c = new Accounts();
            c.Added += items => log.Add("added " + items[0].Username);
            c.Changed += items => log.Add("changed " + items[0].Username);
            c.Deleted += items => log.Add("deleted " + items[0].Username);
            var packed = new List<Account>();
            // AddedLL hands over the added items as packed bytes, which are unpacked here to check
            // what was sent.
            c.AddedLL += bytes => packed.AddRange(Packer.UnPack<Account>(bytes));
            c.Add(new Account(1, "a", "USD"));
            // A second Add for an id that already exists is reported as a change, not as another
            // add, so it appears only in the Changed log and not in the packed added list.
            c.Add(new Account(1, "b", "USD"));
            c.Change(new Account(1, "c", "USD"));
            // Items are looked up by their id as a string, and the latest change replaced the
            // stored item.
            Assert.Equal("c", c.GetByID("1").Username);
            c.Remove(new Account(1, "c", "USD"));
            Assert.False(c.Exists("1"));
            Assert.Equal(new[] { "added a", "changed b", "changed c", "deleted c" }, log);
            Assert.Equal("a", Assert.Single(packed).Username);
        }

        [Fact]
        public void Collection_BatchedChangesFlushOnTheTimerWhileAnotherThreadChanges()
        {
            var changed = new List<string>();
            var c = new Accounts(50);
            // Changed can fire on the timer's thread, so the log is locked.
            c.Changed += items => { lock (changed) changed.Add(items[0].Username); };
            c.Add(new Account(1, "a", "USD"));
            c.Change(new Account(1, "b", "USD"));
            var changer = new System.Threading.Thread(() =>
            {
                lock (c)
                {
                    // the timer's flush finds "b" batched and waits for the collection lock
                    System.Threading.Thread.Sleep(300);
                    c.Change(new Account(1, "c", "USD"));
                }
            }) { IsBackground = true };
            changer.Start();
            // The changer finishes its change while holding the collection's lock, so the timer's
            // flush did not block it.
            Assert.True(changer.Join(5000));
            // one batch per id keeps the latest
            Assert.True(TestVenue.WaitFor(() => { lock (changed) return changed.Contains("c"); }));
            // The collection is disposed at the end of the test.
            c.Dispose();
        }
    }
}
