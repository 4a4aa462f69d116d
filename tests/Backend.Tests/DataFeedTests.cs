/*
 * Drives the data feed through its host-facing calls and checks what comes back through callbacks.
 * Every test starts a feed with Start, which saves login parameters under the Feed key,
 * initializes the feed and registers one HostSink as the listener for supplier, status line, DOM,
 * symbol list and log callbacks. Requests go in through Advise, AdviseStatusLine, SubscribeDOM and
 * the symbol list calls. Results are read from the sink's lists, mostly after TestVenue.WaitFor
 * reports that enough callbacks have arrived. Each test ends with UnInitialize, and several check
 * that callbacks stop after an unadvise or uninitialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Com.Lmax.Api;
using FenraDorProxy.interop;
using IxteTo.DataFeeds;
using LMAX.Common;
using LMAX.DataFeed;
using Xunit;

namespace Backend.Tests
{
    public class DataFeedTests
    {
        /// <summary>
        /// Records every callback into public lists in arrival order, so tests can poll them after
        /// the feed calls back. Status keeps only Id, Mode and Status as a three-element array, so
        /// tests read s[0] as the id, s[1] as the mode and s[2] as the status; the date and time
        /// arguments are dropped. Update is ignored, and Initialize logs Kind and Name joined by
        /// one space.
        /// </summary>
        sealed class HostSink : ItsSupplierListener, ItsStatusLineListener, ItsDOMListener, ItsSymbolListSupplierListener, ILogWriter
        {
            public readonly List<string> Log = new List<string>();
            public readonly List<int[]> Statuses = new List<int[]>();
            /// <summary>
            /// Each entry pairs a transaction id with one raw payload, and several payloads can
            /// arrive for the same id.
            /// </summary>
            public readonly List<Tuple<int, byte[]>> Data = new List<Tuple<int, byte[]>>();
            public readonly List<int> Completed = new List<int>();
            public readonly List<Tuple<int, object[,]>> Lines = new List<Tuple<int, object[,]>>();
            public readonly List<SDOMRow[]> Doms = new List<SDOMRow[]>();
            public readonly List<string> SymbolStatus = new List<string>();

            public void Initialize(string Kind, string Name) { Log.Add(Kind + " " + Name); }
            public void LogText(string Text) { Log.Add(Text); }
            public void Status(int Id, int Mode, int Date, int Time, int Status) { Statuses.Add(new[] { Id, Mode, Status }); }
            public void Update(int Id) { }
            public void Complete(int Id) { Completed.Add(Id); }
            public void DataChanged(int Id, byte[] Bytes) { Data.Add(Tuple.Create(Id, Bytes)); }
            public void StatusLine(int Id, object[,] Fields) { Lines.Add(Tuple.Create(Id, Fields)); }
            public void UpdateDOM(int TransactionId, SDOMRow[] Rows) { Doms.Add(Rows); }
            /// <summary>
            /// Formats the status, a space, then the text, so status -1 with text No Symbols is
            /// stored as "-1 No Symbols".
            /// </summary>
            public void StatusChanged(int Id, int Status, string Text) { SymbolStatus.Add(Status + " " + Text); }

            /// <summary>
            /// Decodes every payload received for one id with BarsPack.Bytes2Bars and concatenates
            /// them in arrival order. The result grows as callbacks land and still holds data from
            /// before an unadvise or re-advise of that id.
            /// </summary>
            public T[] Of<T>(int _id) where T : struct
            {
                return Data.Where(d => d.Item1 == _id).SelectMany(d => BarsPack.Bytes2Bars<T>(d.Item2)).ToArray();
            }
        }

        /// <summary>
        /// The login parameters are written to storage under Feed before the feed object is
        /// created, and Initialize runs before Advise.
        /// </summary>
        static FenraDor Start(out HostSink _sink)
        {
            ParamsStorage.Save(new LoginParams(TestVenue.Url, "carol", "pw", ProductType.CFD_DEMO), "Feed");
            var feed = new FenraDor();
            _sink = new HostSink();
            feed.Initialize(_sink);
            feed.Advise(_sink);
            return feed;
        }

        /// <summary>
        /// Day and Sec run the same conversion and each keeps one half, Day the day number and Sec
        /// the time of day, so Advise can pass a DateTime as the pair AdviseTransaction takes.
        /// </summary>
        static int Day(DateTime _t) { int d, t; Utils.DateTime2JulianDate(_t, out d, out t); return d; }
        static int Sec(DateTime _t) { int d, t; Utils.DateTime2JulianDate(_t, out d, out t); return t; }

        /// <summary>
        /// Passes zeros and empty strings for everything except the id, symbol, resolution, field
        /// and the from and to moments split into day and time. The 1 ahead of the resolution is
        /// passed as it stands.
        /// </summary>
        static void Advise(FenraDor _feed, int _id, string _symbol, Resolution _res, int _field, DateTime _from, DateTime _to)
        {
            _feed.AdviseTransaction(_id, 0, 0, _symbol, "", 0, 1, (int)_res, _field, 0, "", Day(_from), Sec(_from), Day(_to), Sec(_to), "", "", "");
        }

        [Fact]
        public void Capabilities_AndResolutions()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            int v;
            var provided = new List<int>();
            // Each triple goes to IsProvide as its first, fourth and fifth arguments, always with
            // field 200, and the flags are collected in order. For example, {1,1,1} must give 1
            // and {1,1,2} must give 0.
            foreach (int[] q in new[] { new[] { 1, 1, 1 }, new[] { 1, 1, 2 }, new[] { 1, 2, 1 }, new[] { 0, 1, 1 }, new[] { 0, 1, 2 }, new[] { 0, 1, 4 }, new[] { 0, 1, 3 }, new[] { 0, 2, 4 } })
            {
                feed.IsProvide(q[0], 0, 0, q[1], q[2], 200, out v);
                provided.Add(v);
            }
            Assert.Equal(new[] { 1, 0, 0, 1, 1, 1, 0, 0 }, provided);
            object answer;
            // A first argument of 1 offers a single resolution value, while 0 offers tick, minute
            // and day in that order.
            feed.GetResolutions(1, 0, 0, "", "", 0, 0, "", out answer);
            Assert.Equal(new uint[] { 1 }, answer);
            feed.GetResolutions(0, 0, 0, "", "", 0, 0, "", out answer);
            Assert.Equal(new uint[] { (uint)Resolution.ResolutionTick, (uint)Resolution.ResolutionMinute, (uint)Resolution.ResolutionDay }, answer);
            feed.GetFields(0, 0, 0, "", "", 0, 1, 1, 0, "", out answer);
            Assert.Equal(new uint[] { 202, 200 }, answer);
            feed.UnInitialize();
        }

        [Fact]
        public void Start_LogsThroughTheHost_AndStopsCallbacksOnUnInitialize()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            // Initialize on the sink joins Kind and Name with a space, so the first log entry
            // shows the two names the feed passed to the host.
            Assert.Equal("TSSupplier DORSANIX", sink.Log[0]);
            Advise(feed, 1, "UK100", Resolution.ResolutionTick, 200, DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
            // Waits for both data and the log entry that marks transaction 1 as realtime, which
            // shows that the feed writes its log through the host.
            Assert.True(TestVenue.WaitFor(() => 0 < sink.Data.Count && sink.Log.Any(l => l.StartsWith("Process realtime transaction 1"))));
            feed.UnInitialize();
            // Snapshot taken after UnInitialize returns. The wait below ends only once a second
            // has passed and its result is ignored, so any callback arriving in that second would
            // change the count.
            int seen = sink.Data.Count;
            DateTime until = DateTime.UtcNow.AddSeconds(1);
            TestVenue.WaitFor(() => DateTime.UtcNow > until);
            Assert.Equal(seen, sink.Data.Count);
        }

        [Fact]
        public void RealTime_EqualRequestsShareOneSubscription_EachIdGetsTicks_UntilTheLastLeaves()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            DateTime now = DateTime.UtcNow, to = now.AddDays(1);
            // Both ids ask for the same symbol, resolution, field and range.
            Advise(feed, 1, "UK100", Resolution.ResolutionTick, 200, now, to);
            Advise(feed, 2, "UK100", Resolution.ResolutionTick, 200, now, to);
            Assert.True(TestVenue.WaitFor(() => 2 < sink.Of<STick>(1).Length && 2 < sink.Of<STick>(2).Length));
            // Id 2 gets mode 1 with status 1 even though it joined a request that was already
            // running.
            Assert.Contains(sink.Statuses, s => s[0] == 2 && s[1] == 1 && s[2] == 1);
            STick tick = sink.Of<STick>(1).Last();
            // Realtime ticks carry status 10, while the history test expects 12.
            Assert.Equal(10, tick.Status);
            Assert.Contains(tick.Price, new[] { 7600.0, 7601.0, 7599.0, 7602.0, 7610.0, 7612.0, 7608.0, 7611.0 });
            // Both ids receive the same price sequence, tick for tick.
            Assert.Equal(sink.Of<STick>(1).Select(t => t.Price), sink.Of<STick>(2).Select(t => t.Price));

            feed.UnadviseTransaction(1);
            // Id 1's count is fixed right after UnadviseTransaction(1) returns. The later equality
            // proves no tick reached it afterwards, while id 2 kept gaining more than two ticks.
            int first = sink.Of<STick>(1).Length, second = sink.Of<STick>(2).Length;
            Assert.True(TestVenue.WaitFor(() => second + 2 < sink.Of<STick>(2).Length));
            Assert.Equal(first, sink.Of<STick>(1).Length);
            // Leaving with the last id stops ticks altogether, checked over the same one-second
            // pause as the uninitialize test.
            feed.UnadviseTransaction(2);
            second = sink.Of<STick>(2).Length;
            DateTime until = DateTime.UtcNow.AddSeconds(1);
            TestVenue.WaitFor(() => DateTime.UtcNow > until);
            Assert.Equal(second, sink.Of<STick>(2).Length);
            // the first id, left first, can be used again
            Advise(feed, 1, "UK100", Resolution.ResolutionTick, 200, now, to);
            // Of still holds id 1's old ticks, so growth is measured against the count saved when
            // it left.
            Assert.True(TestVenue.WaitFor(() => first + 2 < sink.Of<STick>(1).Length));
            feed.UnInitialize();
        }

        [Fact]
        public void History_TicksMinuteAndDayBars_OnlyInsideTheRangeAndSorted()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            // Ticks and minutes are requested from 10:00:20 on 2 January to 10:01:10 on 3 January.
            // Day bars are requested from 1 to 4 January.
            DateTime from = new DateTime(2024, 1, 2, 10, 0, 20), to = new DateTime(2024, 1, 3, 10, 1, 10);
            Advise(feed, 1, "UK100", Resolution.ResolutionTick, 200, from, to);
            Advise(feed, 2, "UK100", Resolution.ResolutionMinute, 200, from, to);
            Advise(feed, 3, "UK100", Resolution.ResolutionDay, 200, new DateTime(2024, 1, 1), new DateTime(2024, 1, 4));
            Assert.True(TestVenue.WaitFor(() => sink.Completed.Contains(1) && sink.Completed.Contains(2) && sink.Completed.Contains(3)));
            // History requests report mode 0, where realtime ones report mode 1.
            Assert.Contains(sink.Statuses, s => s[0] == 1 && s[1] == 0 && s[2] == 1);
            STick[] ticks = sink.Of<STick>(1);
            // Exactly these six prices must arrive, in this order, each with status 12.
            Assert.Equal(new[] { 7601.0, 7599.0, 7602.0, 7610.0, 7612.0, 7608.0 }, ticks.Select(t => t.Price));
            Assert.All(ticks, t => Assert.Equal(12, t.Status));
            SBar[] minutes = sink.Of<SBar>(2);
            // Bar times are rebuilt from the day and time pair. No bar labelled 10:00 appears
            // although the range begins at 10:00:20, and the last bar is at 10:01 on the 3rd.
            Assert.Equal(new[] { new DateTime(2024, 1, 2, 10, 1, 0), new DateTime(2024, 1, 2, 10, 2, 0), new DateTime(2024, 1, 3, 10, 1, 0) },
                         minutes.Select(b => Utils.JulianDate2DateTime(b.Date, b.Time)));
            Assert.Equal(new[] { 7600.0, 7599.0, 7610.0 }, minutes.Select(b => b.Open));
            SBarEx[] days = sink.Of<SBarEx>(3);
            // Only 2 and 3 January come back from the 1-to-4 January request.
            Assert.Equal(new[] { Day(new DateTime(2024, 1, 2)), Day(new DateTime(2024, 1, 3)) }, days.Select(b => b.Date));
            Assert.Equal(7599.0, days[0].Low);
            feed.UnInitialize();
        }

        [Fact]
        public void UnknownSymbol_ThrowsAndReportsStatus3()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            // The advise throws a COMException, yet mode 1 with status 3 for id 7 still reaches
            // the sink.
            Assert.Throws<COMException>(() => Advise(feed, 7, "NOPE", Resolution.ResolutionTick, 200, DateTime.UtcNow, DateTime.UtcNow.AddDays(1)));
            Assert.True(TestVenue.WaitFor(() => sink.Statuses.Any(s => s[0] == 7 && s[1] == 1 && s[2] == 3)));
            Assert.Throws<COMException>(() => feed.AdviseStatusLine(8, 0, 0, "NOPE", "", 0, 1, 1, 200, 0, "", "", ""));
            feed.UnInitialize();
        }

        [Fact]
        public void StatusLineAndDom_FollowTheBook()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            feed.AdviseStatusLine(1, 0, 0, "UK100", "", 0, 1, 1, 200, 0, "", "", "");
            // The DOM listener is passed inside the subscribe call, not taken from the one given
            // to Advise.
            feed.SubscribeDOM(sink, new SDOMRequest { TransactionId = 2, SymbolName = "UK100" });
            Assert.True(TestVenue.WaitFor(() => 2 < sink.Lines.Count && 2 < sink.Doms.Count));
            // Row 0 of the status line array holds field identifiers and row 1 their values, with
            // the daily high in column 2.
            object[,] line = sink.Lines.Last().Item2;
            Assert.Equal(StatusLineFields.DailyHigh, line[0, 2]);
            // Column 3 must not exceed column 5, and column 5 must not exceed the daily high in
            // column 2. Column 8 must be exactly 1 above column 6.
            Assert.True((double)line[1, 3] <= (double)line[1, 5] && (double)line[1, 5] <= (double)line[1, 2]);
            Assert.Equal((double)line[1, 6] + 1, (double)line[1, 8]);
            SDOMRow[] rows = sink.Doms.Last();
            // Row 0 carries only ask-side flags, and its ask is 1 above row 1's bid, which also
            // equals row 1's best bid.
            Assert.Equal(2, rows.Length);
            Assert.Equal((int)(EDOMFlags.EDOMFlagAsk | EDOMFlags.EDOMFlagAskSize | EDOMFlags.EDOMFlagTimeAsk | EDOMFlags.EDOMFlagBestAsk), rows[0].Flags);
            Assert.Equal(rows[1].Bid + 1, rows[0].Ask);
            Assert.Equal(rows[1].Bid, rows[1].BestBid);
            // Both subscriptions are dropped by their ids before UnInitialize.
            feed.UnadviseStatusLine(1);
            feed.UnsubscribeDOM(2);
            feed.UnInitialize();
        }

        [Fact]
        public void SymbolList_FiltersByCategoryAndMask()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            // Registers the sink for symbol list data and statuses. Each transaction then pairs
            // the field names with filter values in the same positions.
            feed.AdviseSymbolList(sink);
            string[] fields = { "SYMBOL_NAME", "SEC_TYPE" };
            feed.AdviseSymbolListTransaction(1, fields, new[] { "", "Forex" });
            feed.AdviseSymbolListTransaction(2, fields, new[] { "*", "IndicesCFD" });
            feed.AdviseSymbolListTransaction(3, fields, new[] { "USD", "Forex" });
            feed.AdviseSymbolListTransaction(4, fields, new[] { "NOPE", "Forex" });
            // An empty name filter with Forex yields exactly one payload holding exactly one
            // symbol, EUR/USD, with its root, currency, price scale and big point value.
            SymbolInfo eur = Assert.Single(SymbolInfoPack.Bytes2SymbolInfo(sink.Data.Single(d => d.Item1 == 1).Item2));
            Assert.Equal(new object[] { "EUR/USD", SymbolCategory.Forex, "EURUSD", "USD", PriceScaleCodes.BASECODE_P, 10000.0 },
                         new object[] { eur.Name, eur.Category, eur.Root, eur.Currency, eur.PriceScale, eur.BigPointValue });
            // The * mask with IndicesCFD matches only UK100, and USD with Forex matches a single
            // symbol.
            Assert.Equal("UK100", Assert.Single(SymbolInfoPack.Bytes2SymbolInfo(sink.Data.Single(d => d.Item1 == 2).Item2)).Name);
            Assert.Single(SymbolInfoPack.Bytes2SymbolInfo(sink.Data.Single(d => d.Item1 == 3).Item2));
            // The NOPE filter sends no data and produces the only status message.
            Assert.Equal(new[] { "-1 No Symbols" }, sink.SymbolStatus);
            // Called through the interface reference: Futures returns without throwing, while
            // Forex throws a COMException.
            ItsSymbolListSupplier list = feed;
            list.IsSymbolCategorySupported("Futures");
            Assert.Throws<COMException>(() => list.IsSymbolCategorySupported("Forex"));
            feed.UnInitialize();
        }

        [Fact]
        public void Properties_OpenTheLoginDialog_WhoseOkStoresTheSettings()
        {
            HostSink sink;
            FenraDor feed = Start(out sink);
            string caption = null;
            // A WinForms timer raises Tick on the UI thread only while a message loop runs, here
            // the loop of the dialog ShowProperties opens. It polls every 100 ms for the login
            // dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                LoginParamsDlg dlg = Application.OpenForms.OfType<LoginParamsDlg>().FirstOrDefault();
                if (null == dlg)
                    return;
                // The timer is stopped first so later ticks cannot click again. The caption is
                // kept for the assertion, and the accept button is clicked to confirm the dialog.
                timer.Stop();
                caption = dlg.Text;
                ((Button)dlg.AcceptButton).PerformClick();
            };
            // Overwrites what Start saved with the default parameters, so the value read back can
            // be compared against LoginParams.Default.
            ParamsStorage.Save(LoginParams.Default, "Feed");
            timer.Start();
            feed.ShowProperties(0);
            Assert.Equal("LMAX Data Feed Configuration", caption);
            // The stored value must equal the default while being a different instance.
            LoginParams stored = ParamsStorage.Load("Feed");
            Assert.NotSame(LoginParams.Default, stored);
            Assert.Equal(LoginParams.Default, stored);
            feed.UnInitialize();
        }
    }
}
