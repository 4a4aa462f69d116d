// Plays a COM client of the PRILEDEX API class: hooks every event and prints it, connects with
// the command line's parameters and turns each line of standard input into a call. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PRILEDEX;

namespace ApiClient
{
    static class Program
    {
        /// <summary>
        /// Set to the first account of each OnAccountList and copied into every order built by
        /// Order. It stays empty until a list arrives, so earlier orders carry an empty account.
        /// </summary>
        static string s_account = "";

        /// <summary>
        /// Indexed by the order state cast to int, so entries follow the enum's numeric values; a
        /// value past index 8 throws inside the OnOrderState handler.
        /// </summary>
        static readonly string[] s_states = { "none", "sent", "accepted", "held", "working", "completed", "cancelled", "rejected", "unknown" };

        static string Base(TORLAFENOrderBaseData b)
        {
            // The order type's command word is found by value in s_types; a type missing from that
            // map makes First throw.
            return string.Format("order {0} (broker {1}) {2} {3} {4}/{5} {6} {7} {8} avg {9} account {10}", b.m_IntOrderID, b.m_BrokerOrderID, b.m_Contract,
                                 b.m_IsBuy ? "buy" : "sell", b.m_FilledQuantity, b.m_TotalQuantity, s_types.First(t => t.Value == b.m_Type).Key, b.m_Price, b.m_Price2, b.m_AvgPrice, b.m_Account);
        }

        static void Hook(PRILEDEXClass api)
        {
            api.OnConnected += () => Console.WriteLine("connected");
            api.OnConnectFailed += reason => Console.WriteLine("connect failed: {0}", reason);
            api.OnDisconnected += unexpected => Console.WriteLine("disconnected, unexpected {0}", unexpected);
            api.OnError += message => Console.WriteLine("error: {0}", message);
            api.OnAccountList += (accounts, names) =>
            {
                // An empty account list resets s_account to "".
                s_account = accounts.FirstOrDefault() ?? "";
                Console.WriteLine("accounts {0}", string.Join(", ", accounts));
            };
            api.OnContractData += c => Console.WriteLine("contract {0} {1} base {2} ({3}) exchange {4} tick {5} size {6} scale {7} expires {8:yyyy-MM-dd}",
                                                         c.m_Type, c.m_Symbol, c.m_BaseSymbol, c.m_Description, c.m_Exchange, c.m_TickSize, c.m_ContrSize, c.m_PriceScale, c.m_ExpDate);
            api.OnContractStatus += (contract, ready) => Console.WriteLine("contract {0} ready {1}", contract, ready);
            api.OnPriceChanged += data =>
            {
                foreach (OECRTData d in data)
                    Console.WriteLine("price {0} {1}bid {2} x {3} ask {4} x {5} last {6} x {7} high {8} low {9} volume {10}", d.m_Contract, d.m_RTTick ? "tick " : "",
                                      d.m_Bid, d.m_BidVol, d.m_Ask, d.m_AskVol, d.m_Last, d.m_LastVol, d.m_High, d.m_Low, d.m_TotalVol);
            };
            api.OnDOMChanged += (contract, rows) =>
                Console.WriteLine("dom {0}: {1}", contract, string.Join("; ", rows.Where(r => 0 < r.AskSize || 0 < r.BidSize)
                                                                                   .Select(r => string.Format("{0} x {1} | {2} x {3}", r.Bid, r.BidSize, r.Ask, r.AskSize))));
            api.OnTicksReceived += (info, ticks) =>
            {
                Console.WriteLine("ticks {0} for request {1} ({2} to {3}), updatable {4}: {5}", info.m_Contract, info.m_ID, info.m_StartRange, info.m_EndRange, info.m_bUpdatable, ticks.m_Time.Length);
                // m_Price and m_Size are indexed by m_Time's length.
                for (int i = 0; i < ticks.m_Time.Length; i++)
                    Console.WriteLine("  {0:yyyy-MM-dd HH:mm:ss} {1} x {2}", ticks.m_Time[i], ticks.m_Price[i], ticks.m_Size[i]);
            };
            api.OnBarsReceived += (info, bars) =>
            {
                Console.WriteLine("{0} bars {1} for request {2}: {3}", info.m_Type, info.m_Contract, info.m_ID, bars.m_Time.Length);
                for (int i = 0; i < bars.m_Time.Length; i++)
                    Console.WriteLine("  {0:yyyy-MM-dd HH:mm} O {1} H {2} L {3} C {4} V {5}", bars.m_Time[i], bars.m_Open[i], bars.m_High[i], bars.m_Low[i], bars.m_Close[i], bars.m_Volume[i]);
            };
            api.OnOrderState += e => Console.WriteLine("{0}: {1} (was {2}) {3}", Base(e.m_BaseData), s_states[(int)e.m_OrderState], s_states[(int)e.m_OldOrderState], e.m_Text);
            api.OnOrderFilled += e => Console.WriteLine("{0}: filled {1} at {2}", Base(e.m_BaseData), e.m_OrderFill.m_Quantity, e.m_OrderFill.m_Price);
            api.OnAvgPositionChanged += p => Console.WriteLine("position {0} account {1}: {2} at {3}, open P/L {4}, cash {5}, net liq {6}", p.m_Contract, p.m_Account,
                                                               p.m_Size, p.m_AvgOpenFillPrice, p.m_OpenPL, p.m_AccountCash, p.m_AccountNetLiq);
        }

        /// <summary>
        /// Keys are case-sensitive, so "Limit" makes Order throw KeyNotFoundException, which the
        /// command loop reports.
        /// </summary>
        static readonly Dictionary<string, TORLAFENOrderType> s_types = new Dictionary<string, TORLAFENOrderType>
        {
            { "market", TORLAFENOrderType.TORLAFENMarketOrder }, { "limit", TORLAFENOrderType.TORLAFENLimitOrder },
            { "stop", TORLAFENOrderType.TORLAFENStopOrder }, { "stoplimit", TORLAFENOrderType.TORLAFENStopLimitOrder },
        };

        /// <summary>
        /// Builds entry, day orders. A first price goes to m_Price1 and a second to m_Price2;
        /// missing ones become 0 and extras are ignored. For example, prices ["1.25"] give Price1
        /// 1.25 and Price2 0.
        /// </summary>
        static TORLAFENOrderParams Order(int _id, bool _buy, int _qty, string _type, string[] _prices)
        {
            return new TORLAFENOrderParams
            {
                m_IntOrderID = _id, m_bBuy = _buy, m_Quantity = _qty, m_Type = s_types[_type], m_bEntry = true,
                m_Price1 = 0 < _prices.Length ? Number(_prices[0]) : 0, m_Price2 = 1 < _prices.Length ? Number(_prices[1]) : 0,
                m_AddParams = new TORLAFENOrderAddParams { m_Account = s_account, m_Flags = TORLAFENOrderTIF.TORLAFENOrderDAY },
            };
        }

        /// <summary>
        /// Invariant culture, so the decimal separator is a dot on any locale.
        /// </summary>
        static double Number(string _text) { return double.Parse(_text, CultureInfo.InvariantCulture); }
        /// <summary>
        /// A time without an offset is taken as UTC, and one with an offset is converted to UTC.
        /// </summary>
        static DateTime Time(string _text) { return DateTime.Parse(_text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }

        static void Main(string[] args)
        {
            var api = new PRILEDEXClass();
            Hook(api);
            // Positional arguments are server, port, login and password; fewer than four throw
            // before any connect.
            api.Initialize(new TORLAFENConnectParams { m_Server = args[0], m_numPort = int.Parse(args[1]), m_Login = args[2], m_Password = args[3] });
            Console.WriteLine("Connect: {0}", api.Connect());
            // Keeps every placed order by id with its symbol, so modify can resend it. Entries are
            // never removed, and a reused id overwrites the earlier one.
            var orders = new Dictionary<int, KeyValuePair<string, TORLAFENOrderParams>>();
            string line;
            while (null != (line = Console.ReadLine()))
            {
                // Runs of spaces count as one separator, and a blank line yields no words.
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (0 == w.Length)
                    continue;
                // Replaced by each API call's result and printed after the command text.
                int res = 1;
                try
                {
                    switch (w[0])
                    {
                    case "accounts": res = api.RequestAccountList(); break;
                    case "contracts":
                        // The type word is expanded to TORLAFEN<word>Contract and parsed ignoring
                        // case; the symbol is optional and defaults to "".
                        res = api.RequestContractList(new TORLAFENContractData { m_Type = (TORLAFENContractType)Enum.Parse(typeof(TORLAFENContractType), "TORLAFEN" + w[1] + "Contract", true), m_Symbol = 2 < w.Length ? w[2] : "" });
                        break;
                    case "ready": res = api.IsContractReady(w[1]); break;
                    // Depth is asked for only when the third word is exactly "depth".
                    case "subscribe": res = api.Subscribe(w[1], 2 < w.Length && "depth" == w[2]); break;
                    case "unsubscribe": res = api.Unsubscribe(w[1]); break;
                    case "history":
                        // Any word other than day or minute means tick history.
                        var type = "day" == w[2] ? TORLAFENHistoryType.TORLAFENDayHistory : "minute" == w[2] ? TORLAFENHistoryType.TORLAFENMinuteHistory : TORLAFENHistoryType.TORLAFENTickHistory;
                        // Words are history ID TYPE SYMBOL START FINISH.
                        res = api.RequestHistory(new TORLAFENHistoryRequestParams { m_ID = int.Parse(w[1]), m_Type = type, m_Contract = w[3], m_StartTime = Time(w[4]), m_FinishTime = Time(w[5]) });
                        break;
                    case "replay":
                        // Any word other than pnl or orders replays everything.
                        res = api.StartReplay("pnl" == w[1] ? TORLAFENReplayType.TORLAFENReplayType_PnL : "orders" == w[1] ? TORLAFENReplayType.TORLAFENReplayType_Orders : TORLAFENReplayType.TORLAFENReplayType_All);
                        break;
                    case "buy":
                    case "sell":
                        // Words are buy|sell ID SYMBOL QTY TYPE [PRICE [PRICE2]]. The order is
                        // stored before PlaceOrder, so it stays in orders even when placing fails.
                        TORLAFENOrderParams order = Order(int.Parse(w[1]), "buy" == w[0], int.Parse(w[3]), w[4], w.Skip(5).ToArray());
                        orders[order.m_IntOrderID] = new KeyValuePair<string, TORLAFENOrderParams>(w[2], order);
                        res = api.PlaceOrder(w[2], order);
                        break;
                    case "coll":
                        // coll SYMBOL QTY ID:buy|sell:TYPE[:PRICE[:PRICE2]] ...
                        var coll = new TORLAFENOrderCollParams { m_CollType = TORLAFENOrderCollType.OECOCOBatch, m_Params = w.Skip(3).Select(spec =>
                        {
                            string[] s = spec.Split(':');
                            // Every leg takes its quantity from w[2] and its symbol from w[1];
                            // only id, side, type and prices come from the spec. For example,
                            // "7:sell:limit:1.3" gives order 7, a sell limit at 1.3.
                            TORLAFENOrderParams p = Order(int.Parse(s[0]), "buy" == s[1], int.Parse(w[2]), s[2], s.Skip(3).ToArray());
                            orders[p.m_IntOrderID] = new KeyValuePair<string, TORLAFENOrderParams>(w[1], p);
                            return p;
                        }).ToArray() };
                        // The ToArray above parsed and stored every leg before this call. A
                        // malformed spec throws first, and the legs parsed before it stay in
                        // orders.
                        res = api.PlaceOrderColl(w[1], coll);
                        break;
                    case "modify":
                        // An unknown id throws KeyNotFoundException, which the catch prints.
                        var old = orders[int.Parse(w[1])];
                        TORLAFENOrderParams changed = old.Value;
                        // Only quantity, first price and m_bModify are set; the id, side, type and
                        // account go out as stored.
                        changed.m_Quantity = int.Parse(w[2]);
                        changed.m_Price1 = Number(w[3]);
                        changed.m_bModify = true;
                        res = api.PlaceOrder(old.Key, changed);
                        break;
                    case "cancel": res = api.CancelOrder(int.Parse(w[1])); break;
                    case "position": res = api.RequestPositionInfo(w[1]); break;
                    // Fractions of seconds are allowed; continue skips the result line.
                    case "wait": Thread.Sleep(TimeSpan.FromSeconds(Number(w[1]))); continue;
                    case "quit":
                        Console.WriteLine("Disconnect: {0}", api.Disconnect());
                        api.UnInitialize();
                        return;
                    // Unknown commands also skip the result line.
                    default: Console.WriteLine("unknown command: {0}", line); continue;
                    }
                    Console.WriteLine("{0}: {1}", line, res);
                }
                catch (Exception ex)
                {
                    // Missing words (IndexOutOfRangeException) and bad numbers (FormatException)
                    // land here too, and the loop keeps reading.
                    Console.WriteLine("{0} failed: {1}", line, ex.Message);
                }
            }
            // Reached when standard input ends; quit does the same two steps itself, prints the
            // Disconnect result and returns.
            api.Disconnect();
            api.UnInitialize();
        }
    }
}
