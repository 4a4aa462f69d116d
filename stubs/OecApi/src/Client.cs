// Stand-in replacement for the broker's client library (OEC.*): the client and an in-process
// stand-in for the broker behind it. The broker's data is a folder on this machine, named by
// the server connect parameter: contracts.csv, accounts.csv and prices.csv (see README). Every
// answer comes on the client's own thread after the call returns: prices replayed from
// prices.csv as live, history cut from the same rows, orders matched against the current price,
// positions and balances following the fills and prices.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OEC.API.Bases;
using OEC.Communications;
using OEC.Data;

namespace OEC.API
{
    /// <summary>
    /// One background thread, started by the private constructor, drains a queue of posted closures
    /// and holds each until its latency has passed. Whenever the queue stays empty past the next
    /// replay time while connected, the thread replays the next price row, wrapping round at the
    /// end of the rows. Requests return at once and post their work to that thread, so every event
    /// is raised there. A replayed row becomes the contract's price and book, raises price, tick
    /// and book events only for subscribed contracts, then retries that contract's open orders and
    /// revalues the accounts holding it. Fills pass through Book, which moves cash and average
    /// cost, and Revalue, which marks open positions to the bid or ask.
    /// </summary>
    public delegate void OnLoginCompleteEvent();
    public delegate void OnDisconnectedEvent(bool Unexpected);
    public delegate void OnLoginFailedEvent(FailReason Reason);
    public delegate void OnPriceChangedEvent(Contract Contract, Price Price);
    public delegate void OnTicksReceivedEvent(Subscription Subscription, Ticks Ticks);
    public delegate void OnBarsReceivedEvent(Subscription Subscription, Bar[] Bars);
    public delegate void OnHistoryReceivedEvent(Subscription Subscription, Bar[] Bars);
    public delegate void OnErrorEvent(Exception Error);
    public delegate void OnContractsChangedEvent(BaseContract BaseContract);
    public delegate void OnSymbolLookupEvent(SymbolLookupCriteria Criteria, ContractList Contracts);
    public delegate void OnOrderFilledEvent(Order Order, Fill Fill);
    public delegate void OnOrderStateChangedEvent(Order Order, OrderState OldState);
    public delegate void OnCommandUpdatedEvent(Order Order, Command Command);
    public delegate void OnPositionChangedEvent(Account Account, Position Position);
    public delegate void OnBalanceChangedEvent(Account Account, Currency Currency);
    public delegate void OnDOMChangedEvent(Contract Contract);
    public delegate void OnUserMessageEvent(User User, string Message);
    public delegate void OnUserStatusChangedEvent(User User);

    /// <summary>one row of prices.csv, with the day's figures up to it</summary>
    sealed class PriceRow
    {
        public Contract Contract;
        public DateTime Time;
        public double Bid, Ask, Last, Open, High, Low, PrevClose;
        public int BidSize, AskSize, LastSize, DayVolume;
        public double Traded { get { return 0 < Last ? Last : Bid; } }
    }

    public sealed class OECClient
    {
        const int ReplayIntervalMs = 100;   // one price row each interval
        const int LatencyMs = 50;           // an answer leaves no earlier than this after its call
        static int s_subscription_ids = 1;
        /// <summary>contracts are the process's, as a client's callers keep them across sessions</summary>
        static readonly Dictionary<string, Contract> s_contracts = new Dictionary<string, Contract>();

        readonly BlockingCollection<KeyValuePair<DateTime, Action>> m_queue = new BlockingCollection<KeyValuePair<DateTime, Action>>();
        readonly List<PriceRow> m_rows = new List<PriceRow>();
        readonly Dictionary<string, Contract> m_contracts = new Dictionary<string, Contract>();
        readonly HashSet<Contract> m_quotes = new HashSet<Contract>(), m_doms = new HashSet<Contract>();
        readonly List<Subscription> m_tick_subscriptions = new List<Subscription>();
        int m_order_ids = 100;
        volatile bool m_replaying;

        public readonly Accounts Accounts = new Accounts();
        public readonly Orders Orders = new Orders();
        public readonly List<ContractGroup> ContractGroups = new List<ContractGroup>();
        public bool RemoteHostingEnabled { get { return false; } }
        public bool ConnectionClosed { get; private set; }
        public bool CompleteConnected { get; private set; }

        public event OnLoginCompleteEvent OnLoginComplete;
        public event OnDisconnectedEvent OnDisconnected;
        public event OnLoginFailedEvent OnLoginFailed;
        public event OnPriceChangedEvent OnPriceChanged;
        public event OnTicksReceivedEvent OnTicksReceived;
        public event OnBarsReceivedEvent OnBarsReceived;
        public event OnHistoryReceivedEvent OnHistoryReceived;
        public event OnErrorEvent OnError;
        public event OnContractsChangedEvent OnContractsChanged;
        public event OnSymbolLookupEvent OnSymbolLookupReceived;
        public event OnOrderFilledEvent OnOrderFilled;
        public event OnOrderStateChangedEvent OnOrderStateChanged;
        public event OnCommandUpdatedEvent OnCommandUpdated;
        public event OnPositionChangedEvent OnAvgPositionChanged;
        public event OnBalanceChangedEvent OnBalanceChanged;
        public event OnDOMChangedEvent OnDOMChanged;
        public event OnUserMessageEvent OnUserMessage;
        public event OnUserStatusChangedEvent OnUserStatusChanged;

        OECClient()
        {
            ConnectionClosed = true;
            new Thread(Run) { IsBackground = true, Name = "broker" }.Start();
        }

        /// <summary>a client of its own; sessions are not shared, so remote hosting is off</summary>
        public static OECClient CreateInstance(bool allowRemoting)
        {
            return new OECClient();
        }

        #region the client's thread
        void Post(Action _action)
        {
            m_queue.Add(new KeyValuePair<DateTime, Action>(DateTime.UtcNow.AddMilliseconds(LatencyMs), _action));
        }

        /// <summary>
        /// Runs the posted answers, each once its latency has passed, and replays one price row each interval while connected; what
        /// a handler throws stays with the caller's code.
        /// </summary>
        void Run()
        {
            int next_row = 0;
            DateTime next = DateTime.UtcNow;
            while (true)
            {
                KeyValuePair<DateTime, Action> item;
                int wait = m_replaying ? Math.Max(0, (int)(next - DateTime.UtcNow).TotalMilliseconds) : -1;
                bool got = m_queue.TryTake(out item, wait);
                try
                {
                    if (got)
                    {
                        TimeSpan early = item.Key - DateTime.UtcNow;
                        if (TimeSpan.Zero < early)
                            Thread.Sleep(early);
                        item.Value();
                    }
                    else if (m_replaying && 0 < m_rows.Count)
                    {
                        Replay(m_rows[next_row++ % m_rows.Count]);
                        next = DateTime.UtcNow.AddMilliseconds(ReplayIntervalMs);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
            }
        }
        #endregion

        #region connection
        /// <summary>
        /// Unlike the real client, which opens a network session to a broker host, this reads the
        /// server argument as a local folder path or file URI and ignores port and ssl. The login
        /// and password are matched against the rows of accounts.csv in that folder.
        /// </summary>
        public void Connect(string server, int port, string login, string password, bool ssl)
        {
            if (string.IsNullOrEmpty(server))
                throw new ArgumentException("no server given", "server");
            ConnectionClosed = false;
            Post(delegate
            {
                string folder = server;
                Uri uri;
                if (!string.IsNullOrEmpty(server) && Uri.TryCreate(server, UriKind.Absolute, out uri) && uri.IsFile)
                    folder = uri.LocalPath;
                string[] account = null;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    account = Rows(folder, "accounts.csv").FirstOrDefault(r => r[0] == login);
                if (null == account || account[1] != password)
                {
                    ConnectionClosed = true;
                    if (null != OnLoginFailed)
                        OnLoginFailed(null == account && (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) ? FailReason.ServerNotFound : FailReason.InvalidUserOrPassword);
                    return;
                }
                Load(folder);
                foreach (string name in account[2].Split(';'))
                    Accounts.Add(new Account { Name = name, Cash = Num(account[3]) });
                foreach (Account acc in Accounts)
                    Revalue(acc);
                CompleteConnected = true;
                m_replaying = true;
                if (null != OnLoginComplete)
                    OnLoginComplete();
            });
        }

        public void Disconnect()
        {
            m_replaying = false;
            CompleteConnected = false;
            ConnectionClosed = true;
            Post(delegate
            {
                if (null != OnDisconnected)
                    OnDisconnected(false);
            });
        }

        static double Num(string _s) { return 0 == _s.Length ? 0 : double.Parse(_s, CultureInfo.InvariantCulture); }

        static IEnumerable<string[]> Rows(string _folder, string _file)
        {
            return File.ReadAllLines(Path.Combine(_folder, _file))
                       .Where(l => 0 < l.Trim().Length && !l.StartsWith("#"))
                       .Select(l => l.Split(',').Select(s => s.Trim()).ToArray());
        }

        void Load(string _folder)
        {
            var group = new ContractGroup();
            foreach (string[] r in Rows(_folder, "contracts.csv"))
            {
                ContractKind kind = (ContractKind)Enum.Parse(typeof(ContractKind), r[3]);
                BaseContract bc = group.BaseContracts.FirstOrDefault(b => b.Name == r[1] && b.ContractKind == kind);
                if (null == bc)
                    group.BaseContracts.Add(bc = new BaseContract { Name = r[1], ContractKind = kind });
                Contract c;
                lock (s_contracts)
                    if (!s_contracts.TryGetValue(r[0], out c))
                        s_contracts[r[0]] = c = new Contract { Symbol = r[0] };
                c.BaseSymbol = r[1];
                c.Name = r[2];
                c.Exchange = r[4];
                c.TickSize = Num(r[5]);
                c.ContractSize = Num(r[6]);
                c.PriceFormat = int.Parse(r[7]);
                c.ExpirationDate = 8 < r.Length && 0 < r[8].Length ? DateTime.Parse(r[8], CultureInfo.InvariantCulture) : DateTime.MaxValue;
                c.BaseContract = bc;
                bc.Contracts[c.Symbol] = c;
                m_contracts[c.Symbol] = c;
            }
            ContractGroups.Add(group);
            var day = new Dictionary<Contract, PriceRow>();
            var close = new Dictionary<Contract, double>();
            foreach (string[] r in Rows(_folder, "prices.csv").OrderBy(r => DateTime.Parse(r[1], CultureInfo.InvariantCulture)))
            {
                var p = new PriceRow
                {
                    Contract = m_contracts[r[0]], Time = DateTime.Parse(r[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                    Bid = Num(r[2]), BidSize = (int)Num(r[3]), Ask = Num(r[4]), AskSize = (int)Num(r[5]),
                    Last = 6 < r.Length ? Num(r[6]) : 0, LastSize = 7 < r.Length ? (int)Num(r[7]) : 0,
                };
                PriceRow d;
                if (day.TryGetValue(p.Contract, out d) && d.Time.Date != p.Time.Date)
                {
                    close[p.Contract] = d.Traded;
                    d = null;
                }
                p.Open = null == d ? p.Traded : d.Open;
                p.High = null == d ? p.Traded : Math.Max(d.High, p.Traded);
                p.Low = null == d ? p.Traded : Math.Min(d.Low, p.Traded);
                p.DayVolume = (null == d ? 0 : d.DayVolume) + p.LastSize;
                double c;
                p.PrevClose = close.TryGetValue(p.Contract, out c) ? c : p.Open;
                day[p.Contract] = p;
                m_rows.Add(p);
            }
            foreach (PriceRow p in m_rows.GroupBy(p => p.Contract).Select(g => g.First()))
                Quote(p);
        }
        #endregion

        #region prices
        /// <summary>makes the row the contract's current price and book</summary>
        static void Quote(PriceRow _row)
        {
            Contract c = _row.Contract;
            c.CurrentPrice = new Price
            {
                BidPrice = _row.Bid, BidVol = _row.BidSize, AskPrice = _row.Ask, AskVol = _row.AskSize,
                LastPrice = _row.Traded, LastVol = _row.LastSize, OpenPrice = _row.Open, HighPrice = _row.High, LowPrice = _row.Low,
                Change = _row.Traded - _row.PrevClose, ChangePercent = 0 == _row.PrevClose ? 0 : (_row.Traded - _row.PrevClose) / _row.PrevClose * 100,
                TotalVol = _row.DayVolume, LastDateTime = DateTime.UtcNow,
            };
            // The book holds one level on each side, taken from the row's bid and ask, where a
            // live depth-of-market feed carries several price levels.
            c.DOM = new DOM
            {
                AskLevels = new[] { _row.Ask }, AskSizes = new long[] { _row.AskSize }, AskExchanges = new string[] { c.Exchange },
                BidLevels = new[] { _row.Bid }, BidSizes = new long[] { _row.BidSize }, BidExchanges = new string[] { c.Exchange },
                LastUpdate = DateTime.UtcNow,
            };
        }

        void Replay(PriceRow _row)
        {
            Contract c = _row.Contract;
            Quote(_row);
            if (m_quotes.Contains(c) && null != OnPriceChanged)
                OnPriceChanged(c, c.CurrentPrice);
            if (0 < _row.Last)
                foreach (Subscription sub in m_tick_subscriptions.Where(s => s.Contract == c).ToList())
                    if (null != OnTicksReceived)
                        OnTicksReceived(sub, new Ticks { Timestamps = new[] { DateTime.UtcNow }, Prices = new[] { (float)_row.Last }, Volumes = new[] { (ushort)_row.LastSize } });
            if (m_doms.Contains(c) && null != OnDOMChanged)
                OnDOMChanged(c);
            foreach (Order order in Orders.Values.Where(o => o.Contract == c && !o.IsFinalState).ToList())
                TryFill(order);
            foreach (Account acc in Accounts.Where(a => null != a.AvgPositions[c]))
                Revalue(acc, a => OnAvgPositionChanged(acc, acc.AvgPositions[c]));
        }

        /// <summary>
        /// These only change local sets and send no request anywhere; as rows replay, price and
        /// book events are raised for contracts in these sets.
        /// </summary>
        public void Subscribe(Contract contract) { m_quotes.Add(contract); }
        public void Unsubscribe(Contract contract) { m_quotes.Remove(contract); }
        public void SubscribeDOM(Contract contract) { m_doms.Add(contract); }
        public void UnsubscribeDOM(Contract contract) { m_doms.Remove(contract); }

        public Subscription SubscribeTicks(Contract contract, DateTime start)
        {
            var sub = new Subscription { ID = Interlocked.Increment(ref s_subscription_ids), Updatable = true, Contract = contract, Start = start, End = DateTime.MaxValue, Type = SubscriptionType.Tick };
            Post(() => m_tick_subscriptions.Add(sub));
            return sub;
        }

        public void CancelSubscription(Subscription subscription)
        {
            Post(() => m_tick_subscriptions.Remove(subscription));
        }
        #endregion

        #region history and contracts
        /// <summary>
        /// ticks, bars of the given minutes, or day bars (History) of the traded price, cut from the price rows
        /// </summary>
        public Subscription RequestBars(Contract contract, DateTime start, DateTime finish, SubscriptionType type, int intervalMinutes)
        {
            var sub = new Subscription { ID = Interlocked.Increment(ref s_subscription_ids), Contract = contract, Start = start, End = finish, Type = type };
            Post(delegate
            {
                List<PriceRow> rows = m_rows.Where(p => p.Contract == contract && start <= p.Time && p.Time <= finish).ToList();
                if (SubscriptionType.Tick == type)
                {
                    if (null != OnTicksReceived)
                        OnTicksReceived(sub, new Ticks
                        {
                            Timestamps = rows.Select(p => p.Time).ToArray(), Prices = rows.Select(p => (float)p.Traded).ToArray(),
                            Volumes = rows.Select(p => (ushort)(0 < p.Last ? p.LastSize : p.BidSize)).ToArray(),
                        });
                    return;
                }
                long size = TimeSpan.TicksPerMinute * Math.Max(1, intervalMinutes);
                Bar[] bars = rows.GroupBy(p => new DateTime(p.Time.Ticks - p.Time.Ticks % size, DateTimeKind.Utc))
                                 .Select(g => new Bar
                                 {
                                     Timestamp = g.Key, Open = g.First().Traded, High = g.Max(p => p.Traded), Low = g.Min(p => p.Traded),
                                     Close = g.Last().Traded, Volume = g.Sum(p => 0 < p.Last ? p.LastSize : p.BidSize),
                                 }).ToArray();
                if (SubscriptionType.History == type)
                {
                    if (null != OnHistoryReceived)
                        OnHistoryReceived(sub, bars);
                }
                else if (null != OnBarsReceived)
                    OnBarsReceived(sub, bars);
            });
            return sub;
        }

        public void SymbolLookup(SymbolLookupCriteria criteria)
        {
            Post(delegate
            {
                var found = new ContractList();
                foreach (Contract c in m_contracts.Values.Where(c => criteria.ContractKinds.Contains(c.BaseContract.ContractKind)
                                                                   && c.Symbol.ToUpperInvariant().Contains((criteria.SearchText ?? "").ToUpperInvariant()))
                                                         .Take(criteria.DesiredResultCount))
                    found[c.Symbol] = c;
                if (null != OnSymbolLookupReceived)
                    OnSymbolLookupReceived(criteria, found);
            });
        }

        public void RequestContracts(BaseContract baseContract)
        {
            Post(delegate
            {
                if (null != OnContractsChanged)
                    OnContractsChanged(baseContract);
            });
        }
        #endregion

        #region orders
        public OrderDraft CreateDraft()
        {
            return new OrderDraft();
        }

        public ModifyOrderDraft CreateDraft(Order orderToModify)
        {
            return new ModifyOrderDraft
            {
                Order = orderToModify, Account = orderToModify.Account, Contract = orderToModify.Contract, Side = orderToModify.Side, Flags = orderToModify.Flags,
                Quantity = orderToModify.Quantity, Type = orderToModify.Type, Price = orderToModify.Price, Price2 = orderToModify.Price2,
            };
        }

        public Order SendOrder(OrderDraft draft)
        {
            var order = new Order
            {
                ID = Interlocked.Increment(ref m_order_ids), Account = draft.Account, Contract = draft.Contract, Side = draft.Side, Flags = draft.Flags,
                Quantity = draft.Quantity, Type = draft.Type, Price = draft.Price, Price2 = draft.Price2,
            };
            order.TicketNumber = order.ID;
            SetState(order, OrderState.Sent, "", false);
            lock (Orders)
                Orders[order.ID] = order;
            Post(delegate
            {
                OrderParts invalid = draft.GetInvalidParts();
                if (OrderParts.None != invalid || !CompleteConnected)
                {
                    Command(order, CommandType.Add, CommandState.Failure, string.Format("invalid order: {0}", invalid));
                    SetState(order, OrderState.Rejected, string.Format("invalid order: {0}", invalid), true);
                    return;
                }
                SetState(order, OrderState.Working, "", true);
                Command(order, CommandType.Add, CommandState.Executed, "");
                TryFill(order);
            });
            return order;
        }

        /// <summary>the orders of a pair: when one fills, the other is cancelled</summary>
        public Order[] SendOCOOrders(OrderDraft[] drafts)
        {
            Order[] orders = drafts.Select(SendOrder).ToArray();
            if (2 == orders.Length)
            {
                orders[0].OcoPeer = orders[1];
                orders[1].OcoPeer = orders[0];
            }
            return orders;
        }

        public Order ModifyOrder(ModifyOrderDraft draft)
        {
            Order order = draft.Order;
            Post(delegate
            {
                if (order.IsFinalState || OrderParts.None != draft.GetInvalidParts())
                {
                    Command(order, CommandType.Modify, CommandState.Failure, order.IsFinalState ? "order is final" : "invalid modification");
                    return;
                }
                order.Quantity = draft.Quantity;
                order.Type = draft.Type;
                order.Price = draft.Price;
                order.Price2 = draft.Price2;
                Command(order, CommandType.Modify, CommandState.Executed, "");
                SetState(order, OrderState.Working, "modified", true);
                TryFill(order);
            });
            return order;
        }

        public void CancelOrder(Order order)
        {
            Post(delegate
            {
                if (order.IsFinalState)
                {
                    Command(order, CommandType.Cancel, CommandState.Failure, "order is final");
                    return;
                }
                Command(order, CommandType.Cancel, CommandState.Executed, "");
                SetState(order, 0 < order.Fills.TotalQuantity ? OrderState.PartiallyFilled : OrderState.Cancelled, "cancelled", true);
            });
        }

        void Command(Order _order, CommandType _type, CommandState _state, string _comments)
        {
            if (null != OnCommandUpdated)
                OnCommandUpdated(_order, new Command { Type = _type, State = _state, ResultComments = _comments });
        }

        void SetState(Order _order, OrderState _state, string _comments, bool _raise)
        {
            OrderState old = _order.CurrentState;
            _order.States.Add(new State { OrderState = _state, Comments = _comments, Timestamp = DateTime.UtcNow });
            if (_raise && null != OnOrderStateChanged)
                OnOrderStateChanged(_order, old);
        }

        /// <summary>
        /// fills the rest of a working order at the current opposite price when the order's type allows it
        /// </summary>
        void TryFill(Order _order)
        {
            if (OrderState.Working != _order.CurrentState)
                return;
            bool buy = OrderSide.Sell != _order.Side;
            Price p = _order.Contract.CurrentPrice;
            double price = buy ? p.AskPrice : p.BidPrice;
            if (0 >= price)
                return;
            bool stop_crossed = buy ? price >= _order.Price : price <= _order.Price;
            double limit = OrderType.StopLimit == _order.Type ? _order.Price2 : _order.Price;
            bool limit_reached = buy ? price <= limit : price >= limit;
            switch (_order.Type)
            {
            case OrderType.Limit: if (!limit_reached) return; break;
            case OrderType.Stop: if (!stop_crossed) return; break;
            case OrderType.StopLimit: if (!stop_crossed || !limit_reached) return; break;
            }
            // The whole remaining quantity fills at once at the top-of-book price, whatever size
            // is quoted there, where a real market can split an order across several fills and
            // prices.
            var fill = new Fill { Active = true, Comments = "", Price = price, Quantity = _order.Quantity - _order.Fills.TotalQuantity, Timestamp = DateTime.UtcNow };
            _order.Fills.Add(fill);
            Book(_order.Account, _order.Contract, buy ? fill.Quantity : -fill.Quantity, price);
            if (null != OnOrderFilled)
                OnOrderFilled(_order, fill);
            SetState(_order, OrderState.Filled, "", true);
            if (null != _order.OcoPeer && !_order.OcoPeer.IsFinalState)
                CancelOrder(_order.OcoPeer);
        }
        #endregion

        #region positions and balance
        /// <summary>
        /// books a signed quantity at a price: the part that closes the position realises its P/L
        /// into the cash, the rest opens at this price
        /// </summary>
        void Book(Account _acc, Contract _c, int _qty, double _price)
        {
            Position pos = _acc.AvgPositions[_c];
            if (null == pos)
                _acc.AvgPositions.Items[_c] = pos = new Position { Contract = _c };
            int net = pos.Net.Volume;
            if (0 != net && Math.Sign(net) != Math.Sign(_qty))
            {
                double avg = pos.Cost / net;
                int closed = Math.Min(Math.Abs(_qty), Math.Abs(net)) * Math.Sign(net);
                _acc.Cash += (_price * _c.ContractSize - avg) * closed;
                net -= closed;
                pos.Cost = avg * net;
                _qty += closed;
            }
            pos.Net.Volume = net + _qty;
            pos.Cost += _qty * _price * _c.ContractSize;
            double open = 0 == pos.Net.Volume ? 0 : pos.Cost / pos.Net.Volume / _c.ContractSize;
            pos.Long.Price = 0 < pos.Net.Volume ? open : 0;
            pos.Short.Price = 0 > pos.Net.Volume ? open : 0;
            pos.Long.Volume = Math.Max(0, pos.Net.Volume);
            pos.Short.Volume = Math.Max(0, -pos.Net.Volume);
            Revalue(_acc, a => OnAvgPositionChanged(a, pos));
        }

        /// <summary>
        /// values the open positions at the price they would close at; tells the position's and the
        /// balance's listeners when the value changed
        /// </summary>
        void Revalue(Account _acc, Action<Account> _position_changed = null)
        {
            double open = 0;
            bool changed = false;
            foreach (Position pos in _acc.AvgPositions)
            {
                Price p = pos.Contract.CurrentPrice;
                double ote = 0 == pos.Net.Volume ? 0 : (0 < pos.Net.Volume ? p.BidPrice : p.AskPrice) * pos.Contract.ContractSize * pos.Net.Volume - pos.Cost;
                changed |= ote != pos.CurrencyOTE;
                pos.CurrencyOTE = ote;
                open += ote;
            }
            double netliq = _acc.Cash + open;
            changed |= netliq != _acc.TotalBalance.NetLiquidatingValue;
            _acc.TotalBalance.OpenPnL = _acc.TotalBalance.SettlePnL = open;
            _acc.TotalBalance.NetLiquidatingValue = netliq;
            if (!changed || !CompleteConnected)
                return;
            if (null != _position_changed && null != OnAvgPositionChanged)
                _position_changed(_acc);
            if (null != OnBalanceChanged)
                OnBalanceChanged(_acc, new Currency());
        }
        #endregion
    }
}
