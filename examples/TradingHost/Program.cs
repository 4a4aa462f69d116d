// Plays the trading host for the trading plug-in: implements the host's interfaces, printing
// every callback, and turns each line of standard input into the host's call. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ATPluginInterfaceInterop;
using LMAX.Common;
using LMAX.TradingPlugin;

namespace TradingHost
{
    /// <summary>
    /// Plays all three host roles, and one instance is shared by the plug-in (through Initialize)
    /// and the properties window (through ShowProperties and SetDefaultProperties).
    /// ConnectionParams is where the window leaves the settings that "connect" hands to Connect.
    /// </summary>
    sealed class Host : MTPA_HOST_ITradingPluginEvents, MTPA_HOST_ITradingPluginEvents3, MTPA_HOST_ITradingPlugin
    {
        /// <summary>
        /// Indexed by the status's numeric value, so the order must follow MTPA_OrdrsStatus values
        /// 0 to 7. The enum's alias names land on these same slots.
        /// </summary>
        static readonly string[] s_states = { "not finalized", "active", "partially filled", "filled", "canceled", "rejected", "pending", "modified" };

        /// <summary>
        /// Stays null until the properties window sets it. "connect" checks it for null to decide
        /// whether defaults are needed.
        /// </summary>
        public object ConnectionParams { get; set; }

        /// <summary>
        /// Gives a one-line summary of an order, used both when an order is placed and in
        /// order-state callbacks.
        /// </summary>
        public static string Describe(MTPA_SOrder3 o)
        {
            return string.Format("{0} {1} {2} limit {3} stop {4} {5}", o.Action, o.Quantity, o.Category, o.LimitPrice, o.StopPrice, o.TIFType);
        }

        public void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Message) { Console.WriteLine("message {0} {1}: {2}", Type, Code, Message); }
        public void OnRealTime(string BrokerSymbolName, MTPA_RTPriceType PriceType, decimal Price) { Console.WriteLine("price {0} {1} {2}", BrokerSymbolName, PriceType, Price); }
        public void OnConnectionState(MTPA_ConnectionState State, string Message) { Console.WriteLine("connection {0} {1}", State, Message); }
        public void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value) { Console.WriteLine("account {0} {1} {2}", Account, Attribute, Value); }
        public void OnAccountUpdatesEx(string Account, string Name, string Value) { Console.WriteLine("account {0} {1} {2}", Account, Name, Value); }
        public void OnPositionUpdates2(string BrokerSymbolName, string Account, MTPA_PositionAttribites Attribute, double Value, string Currency)
        {
            Console.WriteLine("position {0} account {1} {2} {3} {4}", BrokerSymbolName, Account, Attribute, Value, Currency);
        }

        public void OnOrderState(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
                                 int FilledQty, double FillPrice, double AvgFillPrice, string BrokerSpecificID, string Message)
        {
            // The average fill price is received but not printed, only the price of this fill.
            Console.WriteLine("order {0} {1} {2} account {3}: {4} filled {5} at {6} broker id {7} {8}", OrderID, s_states[(int)Status], BrokerSymbolName,
                              Account, Describe(Order), FilledQty, FillPrice, BrokerSpecificID, Message);
        }
    }

    static class Program
    {
        /// <summary>
        /// Processes pending window messages for the given seconds, sleeping 10 ms per pass, with
        /// at least one pass even for zero.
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
        /// Parses with the invariant culture, so "1.25" reads as 1.25 whatever the machine's
        /// locale.
        /// </summary>
        static double Number(string _text)
        {
            return double.Parse(_text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Windows Forms, used here through DoEvents and the properties window, expects a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // optional URL USER PASSWORD: stored as the property window's OK stores them
            if (3 == args.Length)
                ParamsStorage.Save(new LoginParams(args[0], args[1], args[2], Com.Lmax.Api.ProductType.CFD_DEMO), "Trading");
            var host = new Host();
            var plugin = new TradingPlugin();
            var window = new TradingPluginPropWnd();
            // Maps each id returned by PlaceOrder to its symbol and order. This lets "modify"
            // resend the symbol and the full order with only quantity and price changed.
            var orders = new Dictionary<int, KeyValuePair<string, MTPA_SOrder3>>();
            plugin.Initialize(host);
            string line;
            while (null != (line = Console.ReadLine()))
            {
                string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (0 == w.Length)
                    continue;
                try
                {
                    switch (w[0])
                    {
                    case "props":
                        Console.WriteLine("properties changed: {0}", window.ShowProperties(0, host, new MTPA_MCSymbolInfo2()));
                        break;
                    case "connect":
                        // Without saved settings, SetDefaultProperties is expected to fill
                        // host.ConnectionParams before Connect reads it. After connecting, order,
                        // account and position updates are requested.
                        if (null == host.ConnectionParams)
                            window.SetDefaultProperties(host, new MTPA_MCSymbolInfo2());
                        plugin.Connect(host.ConnectionParams);
                        plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_ORDERS);
                        plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_ACOUNTS);
                        plugin.RequestUpdates(MTPA_UpdatableItems.MTPA_POSITIONS);
                        break;
                    case "buy":
                    case "sell":
                        // The syntax is "buy|sell SYMBOL QTY CATEGORY [PRICE]". A category other
                        // than "limit" or "stop" gives a market order.
                        var order = new MTPA_SOrder3
                        {
                            Action = "buy" == w[0] ? MTPA_OrdrActn.MTPA_OrdrActnBuy : MTPA_OrdrActn.MTPA_OrdrActnSell,
                            Quantity = int.Parse(w[2]),
                            Category = "limit" == w[3] ? MTPA_OrdrCtgry.MTPA_OrdrCtgryLimit : "stop" == w[3] ? MTPA_OrdrCtgry.MTPA_OrdrCtgryStop : MTPA_OrdrCtgry.MTPA_OrdrCtgryMarket,
                            ReplacedOrderID = -1,
                        };
                        if (4 < w.Length)
                            order.LimitPrice = order.StopPrice = Number(w[4]);
                        // Always uses the first account, and an empty account list throws, which
                        // the catch reports.
                        int id = plugin.PlaceOrder(0, w[1], plugin.Accounts[0], null, order);
                        orders[id] = new KeyValuePair<string, MTPA_SOrder3>(w[1], order);
                        Console.WriteLine("placed {0}: {1}", id, Host.Describe(order));
                        break;
                    case "cancel":
                        // Passes the plug-in's order id straight through, so orders not placed
                        // here can be cancelled too.
                        plugin.CancelOrder(0, int.Parse(w[1]));
                        break;
                    case "modify":
                        // The syntax is "modify ID QTY PRICE", and it only works for ids placed in
                        // this session. Unknown ids throw KeyNotFoundException, which the catch
                        // reports.
                        var old = orders[int.Parse(w[1])];
                        // MTPA_SOrder3 is a struct, so "changed" is a copy, and the dictionary
                        // entry is replaced explicitly.
                        MTPA_SOrder3 changed = old.Value;
                        changed.Quantity = int.Parse(w[2]);
                        changed.LimitPrice = changed.StopPrice = Number(w[3]);
                        // The stored order is updated before ModifyOrder runs, so it holds the new
                        // values even if that call throws.
                        orders[int.Parse(w[1])] = new KeyValuePair<string, MTPA_SOrder3>(old.Key, changed);
                        plugin.ModifyOrder(0, int.Parse(w[1]), old.Key, plugin.Accounts[0], null, changed,
                                           MTPA_ModifiableOrderFields.ofQuantity | MTPA_ModifiableOrderFields.ofPrice);
                        break;
                    case "prices":
                        plugin.SubscribeToRT(w[1]);
                        break;
                    case "symbol":
                        MTPA_MCSymbolInfo2 s = plugin.get_MCSymbolInfo(w[1]);
                        Console.WriteLine("symbol {0} root {1} {2} exchange {3} point value {4} min move {5} price scale {6} ({7})", s.SymbolName, s.SymbolRoot,
                                          s.SymbolCategory, s.SymbolExchange, s.BigPointValue, s.MinMove, s.PriceScale, s.SymbolDescription);
                        break;
                    case "accounts":
                        // Lists every account, then asks the plug-in for the cash account number
                        // with trader 0 and no extra parameters.
                        Console.WriteLine("accounts {0}, cash account {1}", string.Join(", ", plugin.Accounts),
                                          plugin.get_Property(0, null, MTPA_TraderProperties.MTPA_CashAccountNumber));
                        break;
                    case "wait":
                        Pump(Number(w[1]));
                        break;
                    case "disconnect":
                        plugin.Disconnect();
                        break;
                    case "quit":
                        plugin.Uninitialize();
                        return;
                    default:
                        Console.WriteLine("unknown command: {0}", line);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, from parsing words or from the plug-in, is printed with the
                    // line, and reading continues.
                    Console.WriteLine("{0} failed: {1}", line, ex.Message);
                }
            }
            // Reached at end of input; "quit" calls Uninitialize itself before returning.
            plugin.Uninitialize();
        }
    }
}
