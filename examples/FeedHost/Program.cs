// Plays the charting host for the data-feed plug-in: creates it, gives it a log writer and a
// sink, and turns each line of standard input into the host's call. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using FenraDorProxy.interop;
using IxteTo.DataFeeds;
using LMAX.Common;
using LMAX.DataFeed;

namespace FeedHost
{
    /// <summary>
    /// Receives every callback from the feed plug-in and writes each one to standard output as a
    /// line starting with the transaction id. The same object is passed to Initialize as the log
    /// writer and to each Advise or Subscribe call as the listener.
    /// </summary>
    sealed class Sink : ItsSupplierListener, ItsStatusLineListener, ItsDOMListener, ItsSymbolListSupplierListener, ILogWriter
    {
        /// <summary>
        /// Main fills this with the command word before each subscribe call, keyed by the id it
        /// gave the line. Entries are never removed, so DataChanged and "unadvise" can still look
        /// up an id's kind later.
        /// </summary>
        public readonly Dictionary<int, string> Kinds = new Dictionary<int, string>();

        /// <summary>
        /// Turns the plug-in's integer date and time pair back into a DateTime through Utils, then
        /// prints it with seconds in a fixed, sortable layout.
        /// </summary>
        static string When(int _date, int _time) { return Utils.JulianDate2DateTime(_date, _time).ToString("yyyy-MM-dd HH:mm:ss"); }

        public void Initialize(string Kind, string Name) { Console.WriteLine("log: {0} {1}", Kind, Name); }
        public void LogText(string Text) { Console.WriteLine("log: {0}", Text); }
        public void Status(int Id, int Mode, int Date, int Time, int Status) { Console.WriteLine("{0}: status {1} mode {2} at {3}", Id, Status, Mode, When(Date, Time)); }
        public void Update(int Id) { Console.WriteLine("{0}: update", Id); }
        public void Complete(int Id) { Console.WriteLine("{0}: complete", Id); }

        /// <summary>
        /// The kind Main recorded for the id picks the record layout of the raw bytes. "symbols"
        /// decodes SymbolInfo, "minute" decodes SBar and "day" decodes SBarEx. Every other kind
        /// ("rt", "tick", any other history word) decodes STick. For example, "history EURUSD
        /// minute bid ..." stores "minute", so its data is read as SBar bars.
        /// </summary>
        public void DataChanged(int Id, byte[] Data)
        {
            string kind;
            // For an id with no entry, TryGetValue leaves kind null, so that data falls through to
            // the tick layout.
            Kinds.TryGetValue(Id, out kind);
            if ("symbols" == kind)
                foreach (SymbolInfo s in SymbolInfoPack.Bytes2SymbolInfo(Data))
                    Console.WriteLine("{0}: symbol {1} {2} root {3} exchange {4} currency {5} scale {6} point value {7} min move {8} ({9})",
                                      Id, s.Name, SymbolCategory2String.ToString(s.Category), s.Root, s.Exchange, s.Currency, s.PriceScale, s.BigPointValue, s.MinMove, s.Description);
            else if ("minute" == kind)
                foreach (SBar b in BarsPack.Bytes2Bars<SBar>(Data))
                    Console.WriteLine("{0}: bar {1} O {2} H {3} L {4} C {5} ticks {6} volume {7} status {8}", Id, When(b.Date, b.Time), b.Open, b.High, b.Low, b.Close, b.TotalTicks, b.TotalVolume, b.Status);
            else if ("day" == kind)
                foreach (SBarEx b in BarsPack.Bytes2Bars<SBarEx>(Data))
                    Console.WriteLine("{0}: day {1} O {2} H {3} L {4} C {5} ticks {6} volume {7} status {8}", Id, When(b.Date, b.Time), b.Open, b.High, b.Low, b.Close, b.TotalTicks, b.TotalVolume, b.Status);
            else
                foreach (STick t in BarsPack.Bytes2Bars<STick>(Data))
                    Console.WriteLine("{0}: tick {1} price {2} volume {3} status {4}", Id, When(t.Date, t.Time), t.Price, t.Volume, t.Status);
        }

        /// <summary>
        /// Fields has two rows, with names in row 0 and values in row 1, and one column per field.
        /// GetLength(1) is therefore the field count, and the output reads "name=value" pairs
        /// joined by spaces.
        /// </summary>
        public void StatusLine(int Id, object[,] Fields)
        {
            var line = new List<string>();
            for (int i = 0; i < Fields.GetLength(1); i++)
                line.Add(Fields[0, i] + "=" + Fields[1, i]);
            Console.WriteLine("{0}: status line {1}", Id, string.Join(" ", line));
        }

        public void UpdateDOM(int TransactionId, SDOMRow[] Rows)
        {
            // The ask flag bit alone decides the side: a row without EDOMFlagAsk is printed as a
            // bid. " best" is added when the matching best-ask or best-bid bit is set.
            foreach (SDOMRow r in Rows)
                Console.WriteLine("{0}: dom {1}", TransactionId, 0 != (r.Flags & (int)EDOMFlags.EDOMFlagAsk)
                    ? string.Format("ask {0} size {1}{2}", r.Ask, r.AskSize, 0 != (r.Flags & (int)EDOMFlags.EDOMFlagBestAsk) ? " best" : "")
                    : string.Format("bid {0} size {1}{2}", r.Bid, r.BidSize, 0 != (r.Flags & (int)EDOMFlags.EDOMFlagBestBid) ? " best" : ""));
        }

        public void StatusChanged(int Id, int Status, string Text) { Console.WriteLine("{0}: status {1} {2}", Id, Status, Text); }
    }

    static class Program
    {
        /// <summary>
        /// Processes pending window messages on this thread for the given number of seconds,
        /// sleeping 10 ms between passes. The do-while makes at least one pass even for zero or a
        /// negative value.
        /// </summary>
        static void Pump(double _seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(_seconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.UtcNow < until);
        }

        /// <summary>
        /// The text is parsed with the invariant culture and converted to the plug-in's integer
        /// date and time. Text that cannot be parsed throws FormatException, which Main's loop
        /// reports for that line.
        /// </summary>
        static void Julian(string _text, out int _date, out int _time)
        {
            Utils.DateTime2JulianDate(DateTime.Parse(_text, CultureInfo.InvariantCulture), out _date, out _time);
        }

        /// <summary>
        /// Windows Forms, used here through DoEvents and the properties dialog, expects a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // optional URL USER PASSWORD: stored as the properties dialog's OK stores them
            if (3 == args.Length)
                ParamsStorage.Save(new LoginParams(args[0], args[1], args[2], Com.Lmax.Api.ProductType.CFD_DEMO), "Feed");
            var feed = new FenraDor();
            var sink = new Sink();
            // Initialize, with the sink as the log writer, comes before Advise, with the sink as
            // the listener. Both happen before any command is read.
            feed.Initialize(sink);
            feed.Advise(sink);
            Console.WriteLine("{0} ({1}) {2} {3} by {4}", feed.Name, feed.ShortName, feed.Description, feed.Version, feed.Vendor);
            // Each non-blank line takes the next id, including lines that fail, "wait" and unknown
            // commands. The number printed before a successful command's echo is therefore the one
            // "unadvise N" expects.
            int next_id = 0;
            string line;
            while (null != (line = Console.ReadLine()))
            {
                // Blank or all-space lines give no words and are skipped before an id is taken.
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (0 == w.Length)
                    continue;
                int id = ++next_id;
                try
                {
                    int d1, t1, d2, t2;
                    switch (w[0])
                    {
                    case "rt":
                        // The real-time window runs from now to one day later. The "o" format
                        // round-trips through Julian's parse.
                        Julian(DateTime.UtcNow.ToString("o"), out d1, out t1);
                        Julian(DateTime.UtcNow.AddDays(1).ToString("o"), out d2, out t2);
                        sink.Kinds[id] = "rt";
                        // The syntax is "rt SYMBOL SIDE": a side of "ask" passes 202 and any other
                        // word passes 200. A missing word throws IndexOutOfRangeException, which
                        // is reported by the catch.
                        feed.AdviseTransaction(id, 0, 0, w[1], "", 0, 1, (int)Resolution.ResolutionTick, "ask" == w[2] ? 202 : 200, 0, "", d1, t1, d2, t2, "", "", "");
                        break;
                    case "history":
                        // The syntax is "history SYMBOL KIND SIDE FROM TO". The kind word is
                        // stored as typed, so any word other than "day" or "minute" requests ticks
                        // and is decoded as ticks.
                        Julian(w[4], out d1, out t1);
                        Julian(w[5], out d2, out t2);
                        sink.Kinds[id] = w[2];
                        Resolution res = "day" == w[2] ? Resolution.ResolutionDay : "minute" == w[2] ? Resolution.ResolutionMinute : Resolution.ResolutionTick;
                        feed.AdviseTransaction(id, 0, 0, w[1], "", 0, 1, (int)res, "ask" == w[3] ? 202 : 200, 0, "", d1, t1, d2, t2, "", "", "");
                        break;
                    case "statusline":
                        sink.Kinds[id] = "statusline";
                        feed.AdviseStatusLine(id, 0, 0, w[1], "", 0, 1, 1, 200, 0, "", "", "");
                        break;
                    case "dom":
                        sink.Kinds[id] = "dom";
                        // Depth of market goes through SubscribeDOM with the sink as listener,
                        // carrying the id inside the request, not through AdviseTransaction.
                        feed.SubscribeDOM(sink, new SDOMRequest { TransactionId = id, SymbolName = w[1] });
                        break;
                    case "symbols":
                        sink.Kinds[id] = "symbols";
                        feed.AdviseSymbolList(sink);
                        // The filter values line up with the names: SYMBOL_NAME gets the optional
                        // third word or "", and SEC_TYPE gets the second. For example, "symbols FX
                        // EUR" sends ["EUR", "FX"].
                        feed.AdviseSymbolListTransaction(id, new[] { "SYMBOL_NAME", "SEC_TYPE" }, new[] { 2 < w.Length ? w[2] : "", w[1] });
                        break;
                    case "unadvise":
                        int old = int.Parse(w[1]);
                        string kind;
                        // The recorded kind chooses the matching cancel call. Ids with no entry
                        // and every other kind, including "symbols", go to UnadviseTransaction.
                        sink.Kinds.TryGetValue(old, out kind);
                        if ("statusline" == kind)
                            feed.UnadviseStatusLine(old);
                        else if ("dom" == kind)
                            feed.UnsubscribeDOM(old);
                        else
                            feed.UnadviseTransaction(old);
                        break;
                    case "props":
                        feed.ShowProperties(0);
                        break;
                    case "wait":
                        Pump(double.Parse(w[1], CultureInfo.InvariantCulture));
                        // "continue" skips the echo below, so waits and unknown commands print no
                        // id line.
                        continue;
                    case "quit":
                        feed.UnInitialize();
                        // Quitting returns before the end-of-input path, so UnInitialize runs once
                        // on either exit.
                        return;
                    default:
                        Console.WriteLine("unknown command: {0}", line);
                        continue;
                    }
                    // Only commands that reach "break" without throwing are echoed with their id.
                    Console.WriteLine("{0}: {1}", id, line);
                }
                catch (Exception ex)
                {
                    // Any exception, whether from parsing words or from the plug-in, is reported
                    // with the line's id, and reading continues.
                    Console.WriteLine("{0}: {1} failed: {2}", id, line, ex.Message);
                }
            }
            feed.UnInitialize();
        }
    }
}
