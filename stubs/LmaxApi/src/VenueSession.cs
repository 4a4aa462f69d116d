// Stand-in replacement for the venue's client library (Com.Lmax.Api): a session with the
// in-process venue. Every answer and event is posted to the event stream, which runs on the
// thread that calls Start: prices replayed from prices.csv with current timestamps, orders
// matched against the current book, positions and balances following the fills.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Com.Lmax.Api.Account;
using Com.Lmax.Api.MarketData;
using Com.Lmax.Api.Order;
using Com.Lmax.Api.OrderBook;
using Com.Lmax.Api.Position;
using Com.Lmax.Api.Reject;

namespace Com.Lmax.Api
{
    internal sealed class VenueSession : ISession
    {
        const int PageSize = 2;              // instruments per search answer
        const int ReplayIntervalMs = 100;    // one price row each interval
        /// <summary>
        /// In this stub one margin rate serves every instrument, while the real venue sets its
        /// margin requirement per instrument.
        /// </summary>
        const decimal MarginRate = 0.05m;    // margin: this share of the open notional

        sealed class Holding { public decimal Quantity, Cost; }

        readonly VenueData m_data;
        readonly AccountRow m_account;
        decimal m_balance;
        readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        volatile bool m_running;
        int m_replay_idx;
        long m_order_ids;
        bool m_positions_subscribed;
        readonly Dictionary<long, PriceRow> m_books = new Dictionary<long, PriceRow>();
        readonly HashSet<long> m_book_subscriptions = new HashSet<long>();
        readonly Dictionary<long, Holding> m_holdings = new Dictionary<long, Holding>();
        readonly List<Order.Order> m_resting = new List<Order.Order>();

        public VenueSession(VenueData _data, AccountRow _account)
        {
            m_data = _data;
            m_account = _account;
            m_balance = _account.Balance;
            Id = Guid.NewGuid().ToString("N");
            AccountDetails = new AccountDetails { AccountId = _account.AccountId, Username = _account.User, Currency = _account.Currency };
            foreach (PriceRow p in _data.Prices)
                if (!m_books.ContainsKey(p.InstrumentId))
                    m_books[p.InstrumentId] = p;
        }

        public AccountDetails AccountDetails { get; private set; }
        public string Id { get; private set; }
        public string UserAgent { get { return "venue-stand-in/1.0"; } }

        public event Action<OrderBookEvent> MarketDataChanged;
        public event Action<long, List<Uri>> HistoricMarketDataReceived;
        public event Action<Order.Order> OrderChanged;
        public event Action<Execution> OrderExecuted;
        public event Action<InstructionRejectedEvent> InstructionRejected;
        public event Action<AccountStateEvent> AccountStateUpdated;
        public event Action<PositionEvent> PositionChanged;
        public event Action EventStreamSessionDisconnected;
        public event Action<Exception> EventStreamFailed;

        #region event stream
        public void Start()
        {
            m_running = true;
            DateTime next = DateTime.UtcNow;
            try
            {
                while (m_running)
                {
                    Action action;
                    int wait = Math.Max(0, (int)(next - DateTime.UtcNow).TotalMilliseconds);
                    if (m_queue.TryTake(out action, wait))
                        Call(action);
                    else if (m_running && 0 < m_data.Prices.Count)
                    {
                        Replay(m_data.Prices[m_replay_idx++ % m_data.Prices.Count]);
                        next = DateTime.UtcNow.AddMilliseconds(ReplayIntervalMs);
                    }
                }
            }
            catch (Exception ex)
            {
                m_running = false;
                Raise(EventStreamFailed, ex);
                Raise(EventStreamSessionDisconnected);
            }
        }

        public void Stop()
        {
            m_running = false;
            m_queue.Add(delegate { });
        }

        public void Logout(OnSuccess onSuccess, OnFailure onFailure)
        {
            Stop();
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Call(() => onSuccess()));
        }

        void Post(Action _action)
        {
            m_queue.Add(_action);
        }

        /// <summary>
        /// runs a callback; what it throws stays with the caller's code
        /// </summary>
        static void Call(Action _action)
        {
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        static void Raise(Delegate _event, params object[] _args)
        {
            if (null == _event)
                return;
            foreach (Delegate d in _event.GetInvocationList())
                Call(() => d.DynamicInvoke(_args));
        }

        void Replay(PriceRow _row)
        {
            m_books[_row.InstrumentId] = _row;
            if (m_book_subscriptions.Contains(_row.InstrumentId))
                Raise(MarketDataChanged, BookEvent(_row));
            foreach (Order.Order order in m_resting.Where(o => o.InstrumentId == _row.InstrumentId).ToList())
                if (TryFill(order))
                    m_resting.Remove(order);
        }

        static long Ms(DateTime _time)
        {
            return (long)(_time - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Each side of the book carries a single price level taken from the replayed row in this
        /// stub, whereas the real venue's order book events can list several levels of depth on
        /// each side.
        /// </summary>
        static OrderBookEvent BookEvent(PriceRow _row)
        {
            return new OrderBookEvent
            {
                InstrumentId = _row.InstrumentId,
                Timestamp = Ms(DateTime.UtcNow),
                BidPrices = new List<PricePoint> { new PricePoint(_row.Bid, _row.BidQty) },
                AskPrices = new List<PricePoint> { new PricePoint(_row.Ask, _row.AskQty) },
                HasLastTradedPrice = _row.Last.HasValue,
                LastTradedPrice = _row.Last ?? 0,
                DailyHigh = _row.DailyHigh,
                DailyLow = _row.DailyLow,
                PreviousClose = _row.PreviousClose,
            };
        }
        #endregion

        #region instruments and subscriptions
        public void SearchInstruments(SearchRequest request, OnSearchResponse onResponse, OnFailure onFailure)
        {
            var found = m_data.Instruments.Where(i => i.Id > request.OffsetInstrumentId && i.Name.Contains(request.Query ?? "")).ToList();
            onResponse(found.Take(PageSize).ToList(), PageSize < found.Count);
        }

        public void Subscribe(SubscriptionRequest request, OnSuccess onSuccess, OnFailure onFailure)
        {
            Post(delegate
            {
                var book = request as OrderBookSubscriptionRequest;
                if (null == book)
                {
                    m_positions_subscribed = true;
                    onSuccess();
                    foreach (long id in m_holdings.Keys.ToList())
                        RaisePosition(id);
                    return;
                }
                if (null == m_data.Find(book.InstrumentId))
                {
                    onFailure(new FailureResponse("Subscription failed", "INSTRUMENT_NOT_FOUND"));
                    return;
                }
                m_book_subscriptions.Add(book.InstrumentId);
                onSuccess();
                PriceRow row;
                if (m_books.TryGetValue(book.InstrumentId, out row))
                    Raise(MarketDataChanged, BookEvent(row));
            });
        }
        #endregion

        #region history
        public void RequestHistoricMarketData(IHistoricMarketDataRequest request, OnSuccess onSuccess, OnFailure onFailure)
        {
            Post(delegate
            {
                Instrument instrument = m_data.Find(request.InstrumentId);
                if (null == instrument)
                {
                    onFailure(new FailureResponse("History failed", "INSTRUMENT_NOT_FOUND"));
                    return;
                }
                onSuccess();
                var rows = m_data.Prices.Where(p => p.InstrumentId == request.InstrumentId && request.From <= p.Time && p.Time <= request.To).ToList();
                var aggregate = request as AggregateHistoricMarketDataRequest;
                IEnumerable<IGrouping<DateTime, PriceRow>> files;
                Func<IEnumerable<PriceRow>, IEnumerable<string>> lines;
                if (null == aggregate)
                {
                    files = rows.GroupBy(p => p.Time.Date);
                    lines = g => g.Select(p => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", Ms(p.Time), p.Bid, p.BidQty, p.Ask, p.AskQty));
                }
                else
                {
                    bool ask = aggregate.Options.Contains(Option.ASK);
                    bool day = Resolution.DAY == aggregate.Resolution;
                    // a forex day opens the evening before: its bar is stamped 00:00 UTC of the previous day
                    Func<PriceRow, DateTime> dayOf = p => "CURRENCY" == instrument.AssetClass ? p.Time.Date.AddDays(-1) : p.Time.Date;
                    files = rows.GroupBy(p => day ? new DateTime(dayOf(p).Year, dayOf(p).Month, 1) : p.Time.Date);
                    lines = g => g.GroupBy(p => day ? dayOf(p) : p.Time.AddTicks(-(p.Time.Ticks % TimeSpan.TicksPerMinute)))
                                  .Select(bar => BarLine(bar.Key, bar.Select(p => ask ? p.Ask : p.Bid).ToList(), bar.Select(p => ask ? p.AskQty : p.BidQty).ToList()));
                }
                // In this stub the history is written as gzip files under the local temp folder
                // and handed out as file URIs, whereas the real venue hands out URLs on its own
                // servers.
                string folder = Path.Combine(Path.GetTempPath(), "venue-history", Id);
                Directory.CreateDirectory(folder);
                var uris = new List<Uri>();
                foreach (var file in files.OrderByDescending(g => g.Key))
                {
                    string path = Path.Combine(folder, string.Format("{0}-{1}.csv.gz", request.InstructionId, uris.Count));
                    using (var gz = new GZipStream(File.Create(path), CompressionMode.Compress))
                    {
                        byte[] text = Encoding.ASCII.GetBytes(string.Join("\n", lines(file)) + "\n");
                        gz.Write(text, 0, text.Length);
                    }
                    uris.Add(new Uri(path));
                }
                // each handler gets a list of its own: the receiver may reorder it
                if (null != HistoricMarketDataReceived)
                    foreach (Action<long, List<Uri>> d in HistoricMarketDataReceived.GetInvocationList())
                        Call(() => d(request.InstructionId, new List<Uri>(uris)));
            });
        }

        /// <summary>
        /// epochMs,open,high,low,close,upVol,downVol,unchVol,upTicks,downTicks,unchTicks
        /// </summary>
        static string BarLine(DateTime _start, List<decimal> _prices, List<decimal> _volumes)
        {
            decimal[] vol = new decimal[3];
            int[] ticks = new int[3];
            for (int i = 0; i < _prices.Count; i++)
            {
                int k = 0 == i || _prices[i] == _prices[i - 1] ? 2 : (_prices[i] > _prices[i - 1] ? 0 : 1);
                vol[k] += _volumes[i];
                ticks[k]++;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", Ms(_start),
                                 _prices[0], _prices.Max(), _prices.Min(), _prices[_prices.Count - 1], vol[0], vol[1], vol[2], ticks[0], ticks[1], ticks[2]);
        }
        #endregion

        #region orders
        public void PlaceMarketOrder(MarketOrderSpecification order, OnInstructionResponse onResponse, OnFailure onFailure)
        {
            Place(order, null, onResponse, onFailure);
        }

        public void PlaceLimitOrder(LimitOrderSpecification order, OnInstructionResponse onResponse, OnFailure onFailure)
        {
            Place(order, order.Price, onResponse, onFailure);
        }

        /// <summary>
        /// This stub never reads the time in force of the specification. A limit order that does
        /// not fill at once always rests, and a market order that does not fill is always
        /// cancelled. The real venue applies the time in force, for instance cancelling the
        /// unfilled part of an ImmediateOrCancel limit order instead of resting it.
        /// </summary>
        void Place(MarketOrderSpecification _spec, decimal? _limit, OnInstructionResponse onResponse, OnFailure onFailure)
        {
            if (0 == _spec.Quantity)
            {
                onFailure(new FailureResponse("Order failed", "INVALID_QUANTITY"));
                return;
            }
            Post(delegate
            {
                onResponse(_spec.InstructionId);
                if (null == m_data.Find(_spec.InstrumentId))
                {
                    Raise(InstructionRejected, new InstructionRejectedEvent { InstructionId = _spec.InstructionId, InstrumentId = _spec.InstrumentId, Reason = "INSTRUMENT_NOT_FOUND" });
                    return;
                }
                var order = new Order.Order
                {
                    InstructionId = _spec.InstructionId,
                    OrderId = (++m_order_ids).ToString(),
                    InstrumentId = _spec.InstrumentId,
                    AccountId = m_account.AccountId,
                    LimitPrice = _limit,
                    Quantity = _spec.Quantity,
                    OrderType = null == _limit ? OrderType.MARKET_ORDER : OrderType.LIMIT_ORDER_CHART,
                };
                Raise(OrderChanged, Copy(order));
                if (TryFill(order))
                    return;
                if (null != _limit)
                    m_resting.Add(order);
                else
                    Cancelled(order);
            });
        }

        public void CancelOrder(CancelOrderRequest request, OnInstructionResponse onResponse, OnFailure onFailure)
        {
            Post(delegate
            {
                onResponse(request.InstructionId);
                Order.Order order = m_resting.FirstOrDefault(o => o.InstructionId == request.OriginalInstructionId && o.InstrumentId == request.InstrumentId);
                if (null == order)
                {
                    Raise(InstructionRejected, new InstructionRejectedEvent { InstructionId = request.InstructionId, InstrumentId = request.InstrumentId, Reason = "UNKNOWN_ORDER" });
                    return;
                }
                m_resting.Remove(order);
                Cancelled(order);
            });
        }

        void Cancelled(Order.Order _order)
        {
            _order.CancelledQuantity = _order.Quantity - _order.FilledQuantity;
            Raise(OrderExecuted, new Execution { Order = Copy(_order), CancelledQuantity = _order.CancelledQuantity });
        }

        static Order.Order Copy(Order.Order _order)
        {
            return new Order.Order
            {
                InstructionId = _order.InstructionId, OrderId = _order.OrderId, InstrumentId = _order.InstrumentId, AccountId = _order.AccountId,
                LimitPrice = _order.LimitPrice, Quantity = _order.Quantity, FilledQuantity = _order.FilledQuantity,
                CancelledQuantity = _order.CancelledQuantity, OrderType = _order.OrderType,
            };
        }

        /// <summary>
        /// fills the whole order at the best opposite price when there is one and it is within the limit
        /// </summary>
        bool TryFill(Order.Order _order)
        {
            PriceRow book;
            if (!m_books.TryGetValue(_order.InstrumentId, out book))
                return false;
            bool buy = 0 < _order.Quantity;
            decimal price = buy ? book.Ask : book.Bid;
            if (0 >= price || (null != _order.LimitPrice && (buy ? price > _order.LimitPrice : price < _order.LimitPrice)))
                return false;
            // The whole quantity fills at the top price, whatever size the book shows there, so
            // this stub never produces a partial fill. The real venue fills only against the
            // liquidity it has and can report part of an order filled.
            _order.FilledQuantity = _order.Quantity;
            Book(_order.InstrumentId, _order.Quantity, price);
            Raise(OrderExecuted, new Execution { Order = Copy(_order), Price = price });
            RaisePosition(_order.InstrumentId);
            Raise(AccountStateUpdated, AccountState());
            return true;
        }
        #endregion

        #region positions and balance
        /// <summary>
        /// books a signed quantity at a price: the part that closes the holding realises its P/L
        /// into the balance, the rest opens at this price
        /// </summary>
        void Book(long _instrument_id, decimal _qty, decimal _price)
        {
            decimal size = m_data.Find(_instrument_id).ContractSize;
            Holding h;
            if (!m_holdings.TryGetValue(_instrument_id, out h))
                m_holdings[_instrument_id] = h = new Holding();
            if (0 != h.Quantity && Math.Sign(h.Quantity) != Math.Sign(_qty))
            {
                decimal avg = h.Cost / h.Quantity;
                decimal closed = Math.Min(Math.Abs(_qty), Math.Abs(h.Quantity)) * Math.Sign(h.Quantity);
                m_balance += (_price * size - avg) * closed;
                h.Quantity -= closed;
                h.Cost = avg * h.Quantity;
                _qty += closed;
            }
            h.Quantity += _qty;
            h.Cost += _qty * _price * size;
        }

        void RaisePosition(long _instrument_id)
        {
            Holding h = m_holdings[_instrument_id];
            if (m_positions_subscribed)
                Raise(PositionChanged, new PositionEvent { AccountId = m_account.AccountId, InstrumentId = _instrument_id, OpenQuantity = h.Quantity, OpenCost = h.Cost });
        }

        AccountStateEvent AccountState()
        {
            decimal upl = 0, margin = 0;
            foreach (var pair in m_holdings)
            {
                PriceRow book = m_books[pair.Key];
                decimal notional = (0 < pair.Value.Quantity ? book.Bid : book.Ask) * m_data.Find(pair.Key).ContractSize * pair.Value.Quantity;
                upl += notional - pair.Value.Cost;
                margin += Math.Abs(notional) * MarginRate;
            }
            decimal available = m_balance + upl - margin;
            return new AccountStateEvent
            {
                AccountId = m_account.AccountId, Balance = m_balance, UnrealisedProfitAndLoss = upl, Margin = margin,
                AvailableFunds = available, AvailableToWithdraw = Math.Max(0, Math.Min(m_balance, available)),
            };
        }

        public void RequestAccountState(AccountStateRequest request, OnSuccess onSuccess, OnFailure onFailure)
        {
            Post(delegate
            {
                onSuccess();
                Raise(AccountStateUpdated, AccountState());
            });
        }
        #endregion
    }
}
