/*
 * Keeps the session's instrument list and serves real-time, history and market-view data for it.
 * On each connect the instruments are fetched page by page on a pool thread and stored. They are
 * then marked loaded through the core's Async queue, which also raises SymbolsLoaded, and lookups
 * wait for that flag. RTPool keeps one RTSubscriber per instrument, sends its order book
 * subscription once, routes session order book events to it and drops it when its last sink
 * leaves. HistoryData groups history requests by hash, reuses a covering transaction, and
 * downloads gzip files whose lines become bars or ticks delivered in order. MarketViewImpl
 * subscribes to quotes for every loaded instrument and keeps one updated row each.
 */
namespace LMAX.Server
{
	using System;
	using System.Diagnostics;
	using System.Threading;
	using System.Collections.Generic;
    using System.Net;
    using System.IO;
	using System.Runtime.CompilerServices;
	using System.Windows.Forms;
    using ICSharpCode.SharpZipLib.GZip;
    using LMAX.Common;
	using Com.Lmax.Api;
    using IxteTo.ActiveObject;


#region Symbology
	/// <summary>
	/// Instrument collection keyed by ID, cleared on disconnect and refilled on connect; it also
	/// owns the real-time pool and history data it creates, and a market view made on first use.
	/// </summary>
	internal sealed class Symbology : BaseCollectionItems<Instrument>, ISymbology
	{
		private readonly ICore m_ctx;
		/// <summary>
		/// Handler list for SymbolsLoaded; the synchronized add and remove accessors lock this
		/// instance, the same object the lock(this) blocks below use.
		/// </summary>
		private EventHandler m_symbols_loaded_handlers;
		/// <summary>
		/// Set only by the job queued from _get_symbols and cleared on both connect and disconnect;
		/// volatile because _check_for_symbols_loaded polls it from other threads.
		/// </summary>
		private volatile bool m_symbols_loaded;
		private readonly RTPool m_rt;
        private readonly HistoryData m_history;

		private MarketViewImpl m_mv;

		public event EventHandler SymbolsLoaded
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { m_symbols_loaded_handlers += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { m_symbols_loaded_handlers -= value; }
		}

		public bool IsLoaded { get { return m_symbols_loaded; } }

		/// <summary>
		/// Subscribes to connection changes before anything is loaded, so the first Connected
		/// starts the instrument fetch; the pool and history objects are made once and live until
		/// Dispose.
		/// </summary>
		public Symbology(ICore _ctx):
			base(_ctx, true)
		{
			m_ctx = _ctx;
            m_ctx.ConnectionStateChanged += _ctx_ConnectionStateChanged;
            m_rt = new RTPool(_ctx);
            m_history = new HistoryData(_ctx);
		}

		/// <summary>
		/// Only Connected and Disconnected act; other states leave the collection and the flag as
		/// they are.
		/// </summary>
		private void _ctx_ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
		{
			switch(_new_state)
			{
                case ConnectionState.Connected:		_on_connected();	break;
                case ConnectionState.Disconnected:  _on_disconnected();	break;
            }
        }

        /// <summary>
        /// The flag is cleared before the entries are removed, so readers waiting in
        /// _check_for_symbols_loaded keep waiting instead of treating an empty list as loaded.
        /// </summary>
        private void _on_disconnected()
        {
            m_symbols_loaded = false;
            _removed_all();
        }

		/// <summary>
		/// Clears the flag first so lookups block until the fresh list is in, then fetches on a
		/// thread-pool thread so the connection callback returns at once.
		/// </summary>
		private void _on_connected()
		{
			m_symbols_loaded = false;
			ThreadPool.QueueUserWorkItem(_dummy=>_get_symbols());
		}

		/// <summary>
		/// Runs on a pool thread. An exception while searching is only traced and the flag then
		/// stays false, so lookups end up throwing from _check_for_symbols_loaded.
		/// </summary>
		private void _get_symbols()
		{
			try
			{
				List<Instrument> l = new List<Instrument>();
				_request_instruments("", l);
				// The whole list is added in one call and the loaded flag is set by a job queued
				// after it, so waiters never see a partly filled collection marked as loaded.
				_added(l.ToArray());
				m_ctx.Async(delegate
				{
				m_symbols_loaded = true;
				// Handlers run on the core's Async queue, not on the pool thread that did the
				// fetch; with no handlers the field is null and nothing is raised.
				if (!object.ReferenceEquals(null, m_symbols_loaded_handlers))
				{
					m_symbols_loaded_handlers(this, EventArgs.Empty);
				}
				});
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.ToString());
			}
		}

		/// <summary>
		/// Waits for loading before the base call and throws if that wait runs out, so sinks
		/// receive entities only once the loaded flag is set.
		/// </summary>
		protected override void _request_entities(TItemsChanged<Instrument> _sink)
		{
			_check_for_symbols_loaded();
			base._request_entities(_sink);
		}

		/// <summary>
		/// Disposes the owned parts before detaching from connection events and before the base
		/// collection; a second call returns at once. The market view exists only if MarketView was
		/// read.
		/// </summary>
		public override void Dispose()
		{
			if (disposed) { return; }
			disposed = true;
			m_history.Dispose();
			if (!object.ReferenceEquals(null, m_mv)) { m_mv.Dispose(); }
			m_rt.Dispose();
            m_ctx.ConnectionStateChanged -= _ctx_ConnectionStateChanged;
			base.Dispose();
		}

		/// <summary>
		/// Exact, case-sensitive string equality against each pattern in turn; an empty pattern
		/// array matches nothing.
		/// </summary>
		static private bool ContainStr(string _tst, string[] _patterns)
		{
			foreach (var pattern in _patterns)
			{
				if (_tst == pattern)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns a new list of the instruments whose Asset equals any given class name, e.g.
		/// Asset "A" with {"A","B"} is kept. The scan holds the collection lock so entries cannot
		/// change during it; it first waits for loading and throws if that runs out.
		/// </summary>
		public List<Instrument> GetByAsset(string[] _asset_class)
		{
			_check_for_symbols_loaded();
			List<Instrument> l = new List<Instrument>();
			lock (this)
			{
				foreach (Instrument instrument in m_entities.Values)
				{
					if (ContainStr(instrument.Asset, _asset_class))
					{
						l.Add(instrument);
					}
				}
			}
			return l;
		}

		/// <summary>
		/// Linear scan under the collection lock returning the first instrument whose Name matches
		/// exactly; when none does it returns Instrument.Empty rather than null.
		/// </summary>
		public Instrument GetByName(string _name)
		{
			_check_for_symbols_loaded();
			lock (this)
			{
				foreach (Instrument instrument in m_entities.Values)
				{
					if (instrument.Name == _name) { return instrument; }
				}
			}
			return Instrument.Empty;
		}

		/// <summary>
		/// This and the lookup overrides below only add the loading wait before deferring to the
		/// base collection.
		/// </summary>
		public override Instrument[] Items
		{
			get
			{
				_check_for_symbols_loaded();
				return base.Items;
			}
		}

		public override Instrument GetByID(string _id)
		{
			_check_for_symbols_loaded();
			return base.GetByID(_id);
		}

		public override bool TryGetByID(string _id, out Instrument _result)
		{
			_check_for_symbols_loaded();
			return base.TryGetByID(_id, out _result);
		}

		public override bool TryGetByID(Predicate<Instrument> _finder, out Instrument _result)
		{
			_check_for_symbols_loaded();
			return base.TryGetByID(_finder, out _result);
		}

		public override bool IsExist(string _id)
		{
			_check_for_symbols_loaded();
			return base.IsExist(_id);
		}

		/// <summary>
		/// Blocks the caller until the loaded flag is set, for at most 10000 rounds of pumping
		/// window messages and sleeping 1 ms, so roughly ten seconds or more, then throws
		/// ApplicationException. DoEvents keeps a UI thread responsive while it waits, which also
		/// lets queued UI messages run inside this call.
		/// </summary>
		private void _check_for_symbols_loaded()
		{
			for (int i = 0; i < 10000 && !m_symbols_loaded; i++)
			{
				Application.DoEvents();
				Thread.Sleep(1);
			}
			if (!m_symbols_loaded)
			{
				throw new ApplicationException("can't wait symbols loaded");
			}
		}

		/// <summary>
		/// Starts the search with the given text from offset id 0, the first page.
		/// </summary>
		private void _request_instruments(string _request, ICollection<Instrument> _instruments)
		{
			_request_instruments(_request, 0, _instruments);
		}

		/// <summary>
		/// Pages through search results: each reply's instruments are wrapped and added to the
		/// collection passed in, and while the session reports more results the same search is sent
		/// again with the page's last instrument Id as offset. Example: a page ending at Id 4010
		/// with hasMoreResults true sends the search with offset 4010. A failure goes to the shared
		/// failure callback and no further page is asked for.
		/// </summary>
		private void _request_instruments(string _request, long _id, ICollection<Instrument> _instruments)
		{
			m_ctx.Session.SearchInstruments(new Com.Lmax.Api.OrderBook.SearchRequest(_request, _id), delegate(List<Com.Lmax.Api.OrderBook.Instrument> instruments, bool hasMoreResults)
			{
				foreach (Com.Lmax.Api.OrderBook.Instrument instrument in instruments)
				{
					_instruments.Add(new Instrument(instrument));
				}
                if (hasMoreResults)
                {
                    _request_instruments(_request, instruments[instruments.Count - 1].Id, _instruments);
                }
			}, Utils.FailureCallback("recieve instruments"));
		}

		public IRealTimeData RT { get { return m_rt; } }

		public IHistoryData History { get { return m_history; } }

		/// <summary>
		/// Created on first read under the instance lock so concurrent readers share one view;
		/// Symbology.Dispose disposes it.
		/// </summary>
		public IMarketViewData MarketView
		{
			get
			{
				lock (this)
				{
					if (object.ReferenceEquals(null, m_mv))
					{
						m_mv = new MarketViewImpl(m_ctx);
					}
					return m_mv;
				}
			}
		}

		#region RTPool class
		/// <summary>
		/// Real-time pool shared by all sinks of this connection: one RTSubscriber per instrument
		/// in m_pool, guarded by locking m_pool, fed with order book events from the session while
		/// connected.
		/// </summary>
		private sealed class RTPool : LMAX.Common.Utils.MarshalByRefObjectInfiniteLifeTime, IRealTimeData
		{
			private readonly ICore m_ctx;
            /// <summary>
            /// Single-thread active object that runs queued normal-priority book subscriptions one
            /// after another.
            /// </summary>
            private readonly ActiveObject m_subcribe_channel;
// ReSharper disable InconsistentNaming
			private volatile bool disposed;
// ReSharper restore InconsistentNaming
			private readonly Dictionary<Instrument, RTSubscriber> m_pool = new Dictionary<Instrument,RTSubscriber>();

			public RTPool(ICore _ctx)
			{
				m_ctx = _ctx;
                m_subcribe_channel = new ActiveObjectOnThread(true);
				m_ctx.ConnectionStateChanged += _ConnectionStateChanged;
			}

            /// <summary>
            /// Callers hold m_pool locked, so finding or creating the subscriber and attaching the
            /// sink happen as one step. Throws UnknownSymbolException when the symbology lacks the
            /// instrument ID. A null channel in the helper means the book subscription is sent on
            /// the calling thread; otherwise it is queued on the subscribe channel.
            /// </summary>
            private SubscribeHelper access_item(Instrument _instr, bool _high_priority)
			{
                if (!m_ctx.Symbology.Exists(_instr.ID))
                {
                    throw new UnknownSymbolException(_instr.Name);
                }
                RTSubscriber item;
				lock (m_pool)
				{
					if (!m_pool.TryGetValue(_instr, out item))
					{
						item = new RTSubscriber(m_ctx, _instr);
						m_pool.Add(_instr, item);
					}
                    return new SubscribeHelper(item, _high_priority ? null : m_subcribe_channel);
				}
			}

			/// <summary>
			/// Defaults: replay the last stored values and subscribe at high priority.
			/// </summary>
			public void SubscribeToRT(RTDataRequest _request, TOnRealTime _sink)
			{
				SubscribeToRT(_request, _sink, false);
			}

			public void SubscribeToRT(RTDataRequest _request, TOnRealTime _sink, bool _dont_fire_cur_state)
            {
                SubscribeToRT(_request, _sink, _dont_fire_cur_state, true);
            }

            /// <summary>
            /// The field picks which handler list the sink joins; Quotes gets bid and ask ticks
            /// together. Any other field throws UnsupportedFiledTypeException.
            /// </summary>
            public void SubscribeToRT(RTDataRequest _request, TOnRealTime _sink, bool _dont_fire_cur_state, bool _high_priority)
            {
                // The helper's Dispose sends the book subscription only after the sink is
                // attached, so no first update arrives before a subscriber exists. The pool's lock
                // is held until then, so a last sink leaving meanwhile does not drop the subscriber.
                lock (m_pool)
                using (SubscribeHelper item_helper = access_item(_request.Instrument, _high_priority))
				{
					switch (_request.Field)
					{
                        case FieldType.Quotes: item_helper.Item.SubscribeOnAskBid(_sink, _dont_fire_cur_state); break;
                        case FieldType.Trade: item_helper.Item.SubscribeTrade(_sink, _dont_fire_cur_state); break;
                        case FieldType.Ask: item_helper.Item.SubscribeOnAsk(_sink, _dont_fire_cur_state); break;
                        case FieldType.Bid: item_helper.Item.SubscribeOnBid(_sink, _dont_fire_cur_state); break;
                        default: throw new UnsupportedFiledTypeException(_request.Field);
                    }
                }
            }

			/// <summary>
			/// get_item throws KeyNotFoundException when no subscriber exists for the instrument. A
			/// field with no case removes nothing, yet the subscriber is still checked and released
			/// if it has no sinks left.
			/// </summary>
			public void UnSubscribeFromRT(RTDataRequest _request, TOnRealTime _sink)
			{
				RTSubscriber item = get_item(_request.Instrument);
				switch (_request.Field)
				{
                    case FieldType.Ask: item.OnAsk -= _sink; break;
                    case FieldType.Bid: item.OnBid -= _sink; break;
                    case FieldType.Quotes: item.OnAskBid -= _sink; break;
                    case FieldType.Trade: item.OnTrade -= _sink; break;
                }
				_check_for_dispose(item);
			}

			/// <summary>
			/// Double-checked: the cheap check runs unlocked, and the repeat under m_pool matters
			/// because the subscribe paths attach sinks while holding that lock, so a sink added in
			/// between keeps the subscriber alive.
			/// </summary>
			private void _check_for_dispose(RTSubscriber _item)
			{
				if (!_item.HaveSubscribers)
				{
					lock (m_pool)
					{
						if (!_item.HaveSubscribers)
						{
							m_pool.Remove(_item.Instrument);
							_item.Dispose();
						}
					}
				}
			}

			/// <summary>
			/// Indexing throws when the instrument has no subscriber, so unsubscribing an
			/// instrument never subscribed fails.
			/// </summary>
			private RTSubscriber get_item(Instrument instrument)
			{
				lock (m_pool)
				{
					return m_pool[instrument];
				}
			}
			/// <summary>
			/// Non-throwing lookup for the event path, where events for instruments without a
			/// subscriber are ignored.
			/// </summary>
			private bool try_get_item(Instrument instrument, out RTSubscriber _result)
			{
				lock (m_pool)
				{
					return m_pool.TryGetValue(instrument, out _result);
				}
			}

            /// <summary>
            /// Depth and status line subscriptions always go at high priority, and adding the sink
            /// replays the last stored value synchronously through the event accessor.
            /// </summary>
            public void SubscribeDOM(DomRequest _request, TOnDOM _sink)
            {
                lock (m_pool)
                using (SubscribeHelper item_helper = access_item(_request.Instrument, true))
                {
					item_helper.Item.OnDOM += _sink;
				}
			}

            /// <summary>
            /// Same release path as UnSubscribeFromRT, throwing if the instrument has no
            /// subscriber.
            /// </summary>
            public void UnSubscribeDOM(DomRequest _request, TOnDOM _sink)
			{
                RTSubscriber item = get_item(_request.Instrument);
                item.OnDOM -= _sink;
				_check_for_dispose(item);
			}

			public void SubscribeSL(StatusLineRequest _request, TOnStatusLine _sink)
			{
                lock (m_pool)
                using (SubscribeHelper item_helper = access_item(_request.Instrument, true))
				{
					item_helper.Item.OnStatusLine += _sink;
				}
			}

			public void UnSubscribeSL(StatusLineRequest _request, TOnStatusLine _sink)
			{
                RTSubscriber item = get_item(_request.Instrument);
				item.OnStatusLine -= _sink;
				_check_for_dispose(item);
			}

			/// <summary>
			/// Detaches from connection changes first, then disposes every subscriber under the
			/// pool lock and finally the subscribe channel.
			/// </summary>
			public void Dispose()
			{
				if (disposed) { return; }
				disposed = true;
				m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
				lock (m_pool)
                {
                    foreach (RTSubscriber item in m_pool.Values)
                    {
						item.Dispose();
					}
					m_pool.Clear();
				}
                m_subcribe_channel.Dispose();
            }

            /// <summary>
            /// Runs for every order book event of the session. The lookup key is an Instrument
            /// built from the event's instrument id alone, so finding the pooled subscriber relies
            /// on Instrument's equality and hashing for that id.
            /// </summary>
            private void _MarketDataChanged(Com.Lmax.Api.OrderBook.OrderBookEvent onOrderBookEvent)
			{
				RTSubscriber subscriber;
				if (try_get_item(new Instrument(onOrderBookEvent.InstrumentId), out subscriber)) { subscriber.MarketDataChanged(onOrderBookEvent); }
            }

			/// <summary>
			/// The session handler is attached on each Connected and removed on Disconnected, so
			/// events flow only while connected.
			/// </summary>
			private void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
			{
				switch (_new_state)
				{
					case ConnectionState.Connected: m_ctx.Session.MarketDataChanged += _MarketDataChanged; break;
					case ConnectionState.Disconnected: m_ctx.Session.MarketDataChanged -= _MarketDataChanged; break;
				}
			}

#region RTSubscriber class
			/// <summary>
			/// Per-instrument state: the last trade, bid, ask, depth and status line, plus one
			/// handler list per kind of update. Fields are guarded by locking this instance, the
			/// same object the synchronized event accessors lock.
			/// </summary>
			private sealed class RTSubscriber : IDisposable
			{
                private readonly ICore m_ctx;
				private readonly Instrument m_symbol;
				/// <summary>
				/// Set once the book subscription has been sent or queued; callers hold the pool
				/// lock, so only one of them passes the check in Subscribe.
				/// </summary>
				private volatile bool m_subscribed;

                /// <summary>
                /// Last values stay null until the first order book event, and replays skip them
                /// while null.
                /// </summary>
                private DOMData m_last_dom = null;
                private StatusLine? m_last_sl = null;
                private RTTick? m_last_ask = null;
                private RTTick? m_last_bid = null;
                private RTTick? m_last_trade = null;

				private TOnRealTime m_on_ask;
                private TOnRealTime m_on_bid;
                private TOnRealTime m_on_ask_bid;
                private TOnRealTime m_on_trade;
                /// <summary>
                /// Plain events; OnDOM and OnStatusLine wrap them and add a replay on each add.
                /// </summary>
                private event TOnDOM m_on_dom_event;
				private event TOnStatusLine m_on_sl_event;
// ReSharper disable InconsistentNaming
				private volatile bool disposed;
// ReSharper restore InconsistentNaming

				public RTSubscriber(ICore _ctx, Instrument _symbol)
				{
                    m_ctx = _ctx;
					m_symbol = _symbol;
					Trace.Assert(!String.IsNullOrEmpty(m_symbol.Name));
				}

                /// <summary>
                /// Sends the order book subscription at most once per subscriber: inline when no
                /// channel is given, otherwise as a job on the channel thread.
                /// </summary>
                public void Subscribe(ActiveObject _channel)
				{
					if (m_subscribed) { return; }
					m_subscribed = true;
                    if (null == _channel)
                    {
                        _do_subscribe();
                    }
                    else
                    {
                        _channel.DoAsync(_do_subscribe);
                    }
				}

				/// <summary>
				/// A job queued before Dispose does nothing once the subscriber is disposed. The
				/// success callback is empty, since updates arrive through the pool's
				/// MarketDataChanged handler; failures are only traced.
				/// </summary>
				private void _do_subscribe()
				{
					if (disposed) { return; }
					try
					{
                        Trace.Assert(!String.IsNullOrEmpty(m_symbol.Name));
                        Trace.TraceInformation("Subscribe for {0} ...", m_symbol);
                        m_ctx.Session.Subscribe(new Com.Lmax.Api.OrderBook.OrderBookSubscriptionRequest(m_symbol.MyID), 
                                                delegate { },
                                                Utils.FailureCallback(String.Format("Request data for {0} failed", m_symbol.Name)));
					}
					catch (Exception ex)
					{
						Trace.TraceError(ex.ToString());
					}
				}

				public Instrument Instrument { get { return m_symbol; } }

				/// <summary>
				/// True while any of the six handler lists has a sink; read under the same lock the
				/// event accessors take.
				/// </summary>
				public bool HaveSubscribers
				{
					get
					{
						lock (this)
						{
							return
								null != m_on_trade ||
								null != m_on_ask ||
								null != m_on_bid ||
                                null != m_on_dom_event ||
                                null != m_on_ask_bid ||
                                null != m_on_sl_event;
						}
					}
				}

                /// <summary>
                /// Packs the depth data once and hands the same bytes to each handler; each call
                /// has its own try, so one throwing handler does not keep the rest from running.
                /// </summary>
                private static void _fire_impl(TOnDOM _delegate, params DOMData[] _ticks)
				{
                    if (object.ReferenceEquals(_delegate, null)) { return; }
                    byte[] packed_data = Packer.PackDOM(_ticks);
                    foreach (TOnDOM d in _delegate.GetInvocationList())
					{
						try
						{
                            d(packed_data);
						}
						catch (Exception ex)
						{
							Trace.TraceError(ex.ToString());
						}
					}
				}

				/// <summary>
				/// Same per-handler isolation for tick handlers; every handler gets the same array.
				/// </summary>
				private static void _fire_impl(TOnRealTime _delegate, params RTTick[] _ticks)
				{
					// ReSharper disable UseNullPropagation
					if (object.ReferenceEquals(_delegate, null)) { return; }
					// ReSharper restore UseNullPropagation
					foreach (TOnRealTime d in _delegate.GetInvocationList())
					{
						try
						{
                            d(_ticks);
						}
						catch (Exception ex)
						{
							Trace.TraceError(ex.ToString());
						}
					}
				}

                private static void _fire_impl(TOnStatusLine _delegate, StatusLine _sl)
                {
                    // ReSharper disable UseNullPropagation
                    if (object.ReferenceEquals(_delegate, null)) { return; }
                    // ReSharper restore UseNullPropagation
                    foreach (TOnStatusLine d in _delegate.GetInvocationList())
                    {
                        try
                        {
                            d(_sl);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError(ex.ToString());
                        }
                    }
                }

                /// <summary>
                /// Returns a copy of the handler list, or null when there are no handlers, so it
                /// can be invoked after the lock is released.
                /// </summary>
                private static T CloneDelegate<T>(T _inp) where T: class, ICloneable
                {
                    if (!object.ReferenceEquals(null,_inp))
                    { 
                        return (T)_inp.Clone();
                    }
                    return null;
                }

				/// <summary>
				/// Replays the last depth to a new handler on the caller's thread, outside the
				/// lock; nothing is sent before the first order book event.
				/// </summary>
				private void _refire(TOnDOM _delegate)
				{
                    DOMData dd;
					lock (this)
					{
                        dd = m_last_dom;
					}
                    if ((dd != null))
                    {
                        _delegate(Packer.PackDOM(new DOMData[] { dd }));
					}
				}

                private void _refire(TOnStatusLine _delegate)
                {
                    StatusLine? sl;
                    lock (this)
                    {
                        sl = m_last_sl;
                    }
                    if (sl.HasValue) { _delegate(sl.Value); }
                }

				/// <summary>
				/// Replays each stored tick that has a value, one single-tick array per call, on
				/// the core's Async queue rather than inside the subscribe call; the values are
				/// those passed in at call time. Example: an ask stored and no bid yet gives one
				/// call with the ask. A throwing handler stops the remaining replays and is traced
				/// as a warning.
				/// </summary>
				private void _refire(TOnRealTime _delegate, params RTTick?[] _last)
				{
                    TOnRealTime _cloned_delegate = CloneDelegate(_delegate);
					m_ctx.Async(
						delegate
						{
							try
							{
								foreach (RTTick? l in _last)
								{
									if(l.HasValue)
                                    {
                                        _cloned_delegate(new RTTick[] { l.Value });
                                    }
								}
							}
							catch (Exception ex)
							{
								Trace.TraceWarning(ex.ToString());
							}
                        }
                    );
                }

				/// <summary>
				/// Turns one order book event into updates. Trade, bid and ask fire only when their
				/// value differs from the stored one; bid and ask come from the first entry of each
				/// price list. Example: bid unchanged and ask moved gives no bid call, one ask call
				/// and one ask-bid call holding only the ask. Depth and status line are stored and
				/// fired on every event.
				/// </summary>
				internal void MarketDataChanged(Com.Lmax.Api.OrderBook.OrderBookEvent onOrderBookEvent)
				{
					TOnRealTime t_ask = null, t_bid = null, t_both = null, t_trade = null;
					TOnDOM t_dom;
					TOnStatusLine t_sl;
                    RTTick? ask = null;
                    RTTick? bid = null;
                    RTTick? trade = null;
					// Holds bid then ask, whichever changed, for the combined handlers.
					List<RTTick> both = new List<RTTick>(2);
					lock (this)
					{
						if(onOrderBookEvent.HasLastTradedPrice)
						{
                            RTTick _trade = new RTTick(FieldType.Trade, onOrderBookEvent.Timestamp, onOrderBookEvent.LastTradedPrice, 0m, m_symbol.MyID);
                            if (CheckForChanged(m_last_trade, _trade))
                            {
                                t_trade = CloneDelegate(m_on_trade);
                                trade = m_last_trade = _trade;
                            }
						}
						if (0 < onOrderBookEvent.BidPrices.Count)
						{
                            RTTick _bid = new RTTick(FieldType.Bid, onOrderBookEvent.BidPrices[0], onOrderBookEvent.Timestamp, m_symbol.MyID);
							if (CheckForChanged(m_last_bid, _bid))
							{
                                both.Add(_bid);
                                t_bid = CloneDelegate(m_on_bid);
                                bid = m_last_bid = _bid;
							}
						}
						if (0 < onOrderBookEvent.AskPrices.Count)
						{
                            RTTick _ask = new RTTick(FieldType.Ask, onOrderBookEvent.AskPrices[0], onOrderBookEvent.Timestamp, m_symbol.MyID);
							if (CheckForChanged(m_last_ask, _ask))
							{
                                both.Add(_ask);
                                t_ask = CloneDelegate(m_on_ask);
                                ask = m_last_ask = _ask;
							}
						}
						// The combined handlers are copied only if bid or ask changed.
						if (0 < both.Count) { t_both = CloneDelegate(m_on_ask_bid); }
                        m_last_dom = new DOMData(onOrderBookEvent);
                        m_last_sl = new StatusLine(onOrderBookEvent);
                        t_dom = CloneDelegate(m_on_dom_event);
                        t_sl = CloneDelegate(m_on_sl_event);
                    }
					// fire event out of lock{}
					if(null != t_bid) { _fire_impl(t_bid, bid.Value); }
					if(null != t_ask) { _fire_impl(t_ask, ask.Value); }
					if(null != t_both) { _fire_impl(t_both, both.ToArray()); }

                    // Built afresh from the event rather than passing the stored objects; depth
                    // and status line handlers fire even when no price changed.
                    _fire_impl(t_dom, new DOMData(onOrderBookEvent));
					_fire_impl(t_sl, new StatusLine(onOrderBookEvent));
					if (null != t_trade) { _fire_impl(t_trade, trade.Value); }
				}

                /// <summary>
                /// A tick counts as changed when nothing was stored yet or its Data differs;
                /// timestamps are not compared, so the same price at a later time fires nothing.
                /// </summary>
                private static bool CheckForChanged(RTTick? _prev, RTTick _el)
				{
                    return !_prev.HasValue || _prev.Value.Data != _el.Data;
				}

				internal event TOnRealTime OnAsk
				{
					[MethodImpl(MethodImplOptions.Synchronized)]
					add { m_on_ask += value; }
					[MethodImpl(MethodImplOptions.Synchronized)]
					remove { m_on_ask -= value; }
				}

				/// <summary>
				/// Each Subscribe method adds the handler, then replays the stored value unless
				/// _dont_fire is set.
				/// </summary>
				internal void SubscribeOnAsk(TOnRealTime _value, bool _dont_fire)
				{
					OnAsk += _value;
					if (!_dont_fire) { _refire(_value, m_last_ask); }
				}

				internal event TOnRealTime OnBid
				{
					[MethodImpl(MethodImplOptions.Synchronized)]
					add { m_on_bid += value; }
					[MethodImpl(MethodImplOptions.Synchronized)]
					remove { m_on_bid -= value; }
				}

				internal void SubscribeOnBid(TOnRealTime _value, bool _dont_fire)
				{
					OnBid += _value;
					if (!_dont_fire) { _refire(_value, m_last_bid); }
				}

				internal event TOnRealTime OnAskBid
				{
					[MethodImpl(MethodImplOptions.Synchronized)]
					add { m_on_ask_bid += value; }
					[MethodImpl(MethodImplOptions.Synchronized)]
					remove { m_on_ask_bid -= value; }
				}

				internal void SubscribeOnAskBid(TOnRealTime _value, bool _dont_fire)
				{
					OnAskBid += _value;
					// The replay sends ask before bid, each in its own call.
					if (!_dont_fire) { _refire(_value, m_last_ask, m_last_bid); }
				}

				internal event TOnRealTime OnTrade
				{
					[MethodImpl(MethodImplOptions.Synchronized)]
					add { m_on_trade += value; }
					[MethodImpl(MethodImplOptions.Synchronized)]
					remove { m_on_trade -= value; }
				}

				internal void SubscribeTrade(TOnRealTime _value, bool _dont_fire)
				{
					OnTrade += _value;
					if (!_dont_fire) { _refire(_value, m_last_trade); }
				}

                /// <summary>
                /// Adding a depth handler always replays the last depth at once, with no flag to
                /// skip it.
                /// </summary>
                public event TOnDOM OnDOM
                {
                    add
                    {
                        m_on_dom_event += value;
                        _refire(value);
                    }
                    remove { m_on_dom_event -= value; }
                }

				public event TOnStatusLine OnStatusLine
				{
					add
					{
						m_on_sl_event += value;
						_refire(value);
					}
					remove { m_on_sl_event -= value; }
				}

				/// <summary>
				/// Only marks the subscriber disposed so queued subscribe jobs skip; the handler
				/// lists are not cleared.
				/// </summary>
				public void Dispose()
				{
					if (disposed) { return; }
					disposed = true;
					GC.SuppressFinalize(this);
				}
            }
#endregion

            #region SubscribeHelper class
            /// <summary>
            /// Disposing runs RTSubscriber.Subscribe with the stored channel, where null means the
            /// subscription is sent inline; Dispose acts only once.
            /// </summary>
            private sealed class SubscribeHelper : IDisposable
            {
                private readonly RTSubscriber m_subscr;
                private readonly ActiveObject m_channel;
                // ReSharper disable InconsistentNaming
                private volatile bool disposed = false;
                // ReSharper restore InconsistentNaming
                public RTSubscriber Item { get { return m_subscr; } }
                public SubscribeHelper(RTSubscriber m_subscr, ActiveObject m_channel)
                {
                    this.m_subscr = m_subscr;
                    this.m_channel = m_channel;
                }
                public void Dispose()
                {
                    if (disposed) { return; }
                    disposed = true;
                    m_subscr.Subscribe(m_channel);
                    GC.SuppressFinalize(this);
                }
            }
#endregion
		}
#endregion

        #region HistoryData class
        /// <summary>
        /// History requests grouped by request hash; each hash maps to the transactions with that
        /// hash, guarded by locking this instance.
        /// </summary>
        private sealed class HistoryData : LMAX.Common.Utils.MarshalByRefObjectInfiniteLifeTime, IHistoryData
        {
            private readonly ICore m_ctx;
            // ReSharper disable InconsistentNaming
			private volatile bool disposed;
			// ReSharper restore InconsistentNaming
            private readonly Dictionary<string, List<IHistoryTransaction>> m_pool = new Dictionary<string, List<IHistoryTransaction>>();

            public HistoryData(ICore _ctx)
            {
                m_ctx = _ctx;
            }

            /// <summary>
            /// Disposes every transaction, which detaches it from the session and stops its
            /// downloads, then empties the pool.
            /// </summary>
            public void Dispose()
            {
                if (disposed) { return; }
                disposed = true;
                lock(this)
                {
                    foreach (List<IHistoryTransaction> ts in m_pool.Values)
                    {
                        foreach (IHistoryTransaction t in ts)
                        {
                            t.Dispose();
                        }
                    }
                    m_pool.Clear();
                }
            }

            /// <summary>
            /// Tick requests parse lines as ticks, others as bars. After the request is placed,
            /// transactions with no sinks left are released, so sinks removed earlier are cleaned
            /// up only on the next load.
            /// </summary>
            public void LoadData(HDataRequest _params, TOnHistory _sink)
            {
                if (_params.IsTickRequest)
                {
                    LoadDataImpl<RTTick>(_params, _sink, LMAX.Common.Utils.MakeFromStringTick);
                }
                else
                {
                    LoadDataImpl<Bar>(_params, _sink, LMAX.Common.Utils.MakeFromStringBar);
                }
                _check_items_for_dispose();
            }

            /// <summary>
            /// Collects sinkless transactions under the lock and disposes them after it. The index
            /// advances only when nothing was removed, since RemoveAt shifts the next item into
            /// slot i; e.g. with [A,B] and A sinkless, A goes and B is then checked at index 0.
            /// </summary>
            private void _check_items_for_dispose()
            {
                List<IHistoryTransaction> to_release = new List<IHistoryTransaction>();
                lock(this)
                {
                    foreach (List<IHistoryTransaction> ts in m_pool.Values)
                    {
                        for (int i = 0; i < ts.Count; )
                        {
                            IHistoryTransaction t = ts[i];
                            if (t.CanBeDisposed)
                            {
                                ts.RemoveAt(i);
                                to_release.Add(t);
                            }
                            else
                            {
                                i++;
                            }
                        }
                    }
                }
                foreach (IHistoryTransaction t in to_release)
                {
                    t.Dispose();
                }
            }

            /// <summary>
            /// Removes the sink from each transaction with the same hash whose IsSubRequest accepts
            /// this request; a transaction left without sinks is disposed on the next LoadData, not
            /// here.
            /// </summary>
            public void StopLoadData(HDataRequest _params, TOnHistory _sink)
            {
                lock(this)
                {
                    List<IHistoryTransaction> ts;
                    if(m_pool.TryGetValue(_params.Hash, out ts))
                    {
                        foreach (IHistoryTransaction t in ts)
                        {
                            if (t.IsSubRequest(_params))
                            {
                                t.RemoveSink(_sink);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Throws UnknownSymbolException for an instrument the symbology lacks. When a
            /// transaction with the same hash accepts the request through IsSubRequest, the sink
            /// joins it and gets the parts delivered so far; otherwise a new transaction starts and
            /// sends its own request.
            /// </summary>
            private void LoadDataImpl<T>(HDataRequest _params, TOnHistory _sink, LMAX.Common.Utils.TMakeFromStringBar<T> _creator) where T : IBarBase
            {
                if (!m_ctx.Symbology.Exists(_params.Instrument.ID))
                {
                    throw new UnknownSymbolException(_params.Instrument.Name);
                }
                Trace.TraceInformation("HData request: {0}", _params);
                lock (this)
                {
                    List<IHistoryTransaction> ts;
                    if (m_pool.TryGetValue(_params.Hash, out ts))
                    {
                        foreach (IHistoryTransaction t in ts)
                        {
                            if (t.IsSubRequest(_params))
                            {
                                Trace.TraceInformation("Request params {0} hit in existing {1}", _params, t.Params.Expose);
                                t.AddSink(_sink);
                                return;
                            }
                        }
                        HistoryTransaction<T> new_transaction = new HistoryTransaction<T>(_params, _sink, m_ctx, _creator);
                        // HashRequest equals _params.Hash, the key just found, so this appends to
                        // that list.
                        m_pool[new_transaction.HashRequest].Add(new_transaction);
                    }
                    else
                    {
                        HistoryTransaction<T> new_transaction = new HistoryTransaction<T>(_params, _sink, m_ctx, _creator);
                        m_pool.Add(new_transaction.HashRequest, new List<IHistoryTransaction>{new_transaction});
                    }
                }
            }

            /// <summary>
            /// One history request sent to the session: it waits for the file URLs, downloads each
            /// with a HistoryLoader, and delivers the files to all sinks in list order, the last
            /// one flagged complete.
            /// </summary>
            private sealed class HistoryTransaction<T> : IHistoryTransaction where T:IBarBase
            {
                private sealed class HistoryLoader: IDisposable
                {
                    /// <summary>
                    /// Retries allowed after cancellation, so one URL is fetched up to four times.
                    /// </summary>
                    private const int c_requests_limit = 3;
                    /// <summary>
                    /// Each download attempt is cancelled if still busy after 60 seconds.
                    /// </summary>
                    private const int c_time_out_ms = 60000;

                    private readonly Uri m_url;
                    private readonly HistoryTransaction<T> m_parent;
                    private readonly WebClient m_downloader = new WebClient();
                    private readonly List<T> m_data = new List<T>();
                    private volatile bool m_complete = false;
                    private System.Threading.Timer m_re_downloader = null;
                    /// <summary>
                    /// Number of cancelled attempts, compared with c_requests_limit after
                    /// incrementing.
                    /// </summary>
                    private volatile int m_request_count = 0;
                    // ReSharper disable InconsistentNaming
                    private volatile bool disposed = false;
                    // ReSharper restore InconsistentNaming

                    public HistoryLoader(Uri m_url, HistoryTransaction<T> m_parent)
                    {
                        this.m_url = m_url;
                        this.m_parent = m_parent;
                        // The session's id as JSESSIONID cookie and its user agent go with every
                        // download.
                        m_downloader.Headers.Add("Cookie", "JSESSIONID=" + m_parent.m_ctx.Session.Id);
                        m_downloader.Headers.Add("user-agent", m_parent.m_ctx.Session.UserAgent);
                        m_downloader.DownloadDataCompleted += _downloader_DownloadDataCompleted;
                    }

                    /// <summary>
                    /// Starts the download and replaces any earlier timer with a one-shot timer
                    /// that cancels a still-running download after c_time_out_ms; the cancellation
                    /// then comes back through the completed handler.
                    /// </summary>
                    public void DoAsync()
                    {
                        Trace.TraceInformation(String.Format("start download from {0}", m_url));
                        m_downloader.DownloadDataAsync(m_url);
                        LMAX.Common.Utils.DisposeTimer(m_re_downloader);
                        m_re_downloader = new System.Threading.Timer(delegate
                                                                         {
                                                                             if (m_downloader.IsBusy)
                                                                             {
                                                                                 m_downloader.CancelAsync();
                                                                             }
                                                                         }, null, c_time_out_ms, System.Threading.Timeout.Infinite);
                    }

                    /// <summary>
                    /// A failed download is marked complete with no data and reported at once. A
                    /// cancelled one is retried until the count passes c_requests_limit. A
                    /// successful one is parsed on a pool thread, which reports when done.
                    /// </summary>
                    private void _downloader_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
                    {
                        if (!e.Cancelled)
                        {
                            if (null == e.Error)
                            {
                                Trace.TraceInformation(String.Format("download from {0} complete", m_url));
                                ThreadPool.QueueUserWorkItem(delegate { process_data(e.Result); });
                            }
                            else
                            {
                                Trace.TraceWarning("download from {0} failed: {1}", m_url, e.Error);
                                m_complete = true;
                                m_parent.OnDataLoaded();
                            }
                        }
                        else
                        {
                            Trace.TraceWarning("download from {0} was cancelled", m_url);
                            // Pre-increment: the first cancellation makes the count 1, so retries
                            // follow counts 1 to 3 and the fourth cancellation gives up.
                            if (c_requests_limit >= ++m_request_count)
                            {
                                DoAsync();
                            }
                            else
                            {
                                // Like a failed download, it is marked complete with no data.
                                Trace.TraceWarning("download from {0} was finished unsuccessfully after {1} attempt(s).", m_url, m_request_count);
                                m_complete = true;
                                m_parent.OnDataLoaded();
                            }
                        }
                    }

                    /// <summary>
                    /// Decompresses the gzip payload and parses it line by line under this loader's
                    /// lock, then marks the loader complete and tells the parent, which delivers
                    /// completed loaders in order.
                    /// </summary>
                    private void process_data(byte[] _bytes)
                    {
                        if (disposed) { return; }
                        try
                        {
                            using (GZipInputStream gzip = new GZipInputStream(new MemoryStream(_bytes, false)))
                            {
                                using (StreamReader sr = new StreamReader(gzip))
                                {
                                    lock (this)
                                    {
                                        while (!sr.EndOfStream)
                                        {
                                            Accept(sr.ReadLine());
                                        }
                                    }
                                }
                            }
                            m_complete = true;
                            m_parent.OnDataLoaded();
                        }
                        catch (Exception ex)
                        {
                            // A failure while reading marks the loader complete with what was
                            // read, so later loaders in the parent are still delivered.
                            Trace.Fail(ex.ToString());
                            m_complete = true;
                            m_parent.OnDataLoaded();
                        }
                    }

                    /// <summary>
                    /// Keeps lines whose parsed value is Valid; invalid ones are traced and
                    /// skipped, and lines that make the parser throw are dropped without a trace.
                    /// </summary>
                    private void Accept(string _line)
                    {
                        try
                        {
                            T bar = m_parent.MakeDataFromString(_line);
                            if (bar.Valid)
                            {
                                m_data.Add(bar);
                            }
                            else
                            {
                                Trace.TraceInformation("skip bad bar: {1}( {0} )", _line, bar);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    /// <summary>
                    /// Returns a new array of the parsed items whose Time falls in the given
                    /// request's interval, in file order.
                    /// </summary>
                    public T[] FilteredData(HDataRequest _req)
                    {
                        List<T> res = new List<T>(m_data.Count);
                        foreach (T item in m_data)
                        {
                            if (_req.IntervalHit(item.Time))
                            {
                                res.Add(item);
                            }
                        }
                        return res.ToArray();
                    }

                    public bool IsComplete { get { return m_complete; } }

                    /// <summary>
                    /// The completion handler is detached before cancelling, so this cancellation
                    /// starts no retry.
                    /// </summary>
                    public void Dispose()
                    {
                        if(disposed){return;}
                        disposed = true;
                        LMAX.Common.Utils.DisposeTimer(m_re_downloader);
                        m_downloader.DownloadDataCompleted -= _downloader_DownloadDataCompleted;
                        m_downloader.CancelAsync();
                        m_downloader.Dispose();
                    }
                }

                private readonly HDataRequest m_params;
                private readonly ICore m_ctx;
                private readonly LMAX.Common.Utils.TMakeFromStringBar<T> m_creator;
                /// <summary>
                /// Id for this request, matched against the ids in session replies so replies for
                /// other requests are ignored.
                /// </summary>
                private readonly long id = Utils.RequestIDGen;
                private readonly List<TOnHistory> m_sinks = new List<TOnHistory>();
                private readonly List<HistoryLoader> m_loaders = new List<HistoryLoader>();
                private System.Threading.Timer m_wait_for_urls;
                /// <summary>
                /// Number of loaders already delivered; loaders are delivered in list order,
                /// starting here.
                /// </summary>
                private int m_cur_loaded_idx;
                // ReSharper disable InconsistentNaming
                private volatile bool disposed;
                // ReSharper restore InconsistentNaming

                public HistoryTransaction(HDataRequest _params, TOnHistory _sink, ICore m_ctx, LMAX.Common.Utils.TMakeFromStringBar<T> m_creator)
                {
                    // Registers for session replies and starts a 5 second one-shot timer before
                    // sending the request, so a reply cannot be missed; if none comes in time, the
                    // timer posts an empty URL list, which ends the transaction with one empty
                    // complete block.
                    m_sinks.Add(_sink);
                    this.m_creator = m_creator;
                    this.m_ctx = m_ctx;
                    m_params = _params;
                    m_ctx.Session.HistoricMarketDataReceived += _HistoricMarketDataReceived;
                    m_wait_for_urls = new System.Threading.Timer(
                        delegate
                            {m_ctx.Async(delegate { _HistoricMarketDataReceived(id, new List<Uri>()); });},
                        null, 5000, System.Threading.Timeout.Infinite);
                    // The success callback is empty; the URLs arrive through
                    // HistoricMarketDataReceived.
                    m_ctx.Session.RequestHistoricMarketData(m_params.MakeRequest(id), 
                        delegate
                        {
                        }, Utils.FailureCallback(_params.ToString()));
                }

                /// <summary>
                /// Whichever comes first, the session reply or the timeout, wins cancel_timer and
                /// the other returns here. No URLs gives one empty complete delivery and disposal.
                /// Otherwise the list is reversed and every loader starts downloading at once,
                /// while delivery still follows list order.
                /// </summary>
                private void _HistoricMarketDataReceived(long instructionId, List<Uri> uris)
                {
                    if (id != instructionId) { return; }
                    if (!cancel_timer()) { return; }
                    Trace.Assert(0 == m_loaders.Count);
                    if (0 == uris.Count)
                    {
                        fire(new T[0], true);
                        Dispose();
                        return;
                    }
                    lock (this)
                    {
                        uris.Reverse();
                        foreach (Uri u in uris)
                        {
                            m_loaders.Add(new HistoryLoader(u, this));
                        }
                        foreach (HistoryLoader l in m_loaders)
                        {
                            l.DoAsync();
                        }
                    }
                }

                /// <summary>
                /// Returns true only for the first caller, which disposes the timer; later callers,
                /// Dispose included, get false.
                /// </summary>
                private bool cancel_timer()
                {
                    lock (this)
                    {
                        if (null != m_wait_for_urls)
                        {
                            m_wait_for_urls.Dispose();
                            m_wait_for_urls = null;
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Sends one packed block to every sink from a copy of the list; a sink that throws
                /// is traced and the rest still get the block.
                /// </summary>
                private void fire(T[] _data, bool _complete)
                {
                    foreach (TOnHistory v in Sinks)
                    {
                        try
                        {
                            v(Packer.Pack(_data), _complete);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError(ex.ToString());
                        }
                    }
                }

                /// <summary>
                /// Catches up a sink that joined late by resending each loader already delivered,
                /// the last flagged complete if it is the last loader. A disposed transaction,
                /// whose loader list is cleared, sends one empty complete block.
                /// </summary>
                private void fire(TOnHistory _sink)
                {
                    if (disposed)
                    {
                        lock (this)
                        {
                            if (LMAX.Common.Utils.Empty(m_loaders))
                            {
                                _sink(Packer.Pack(new T[0]), true);
                            }
                        }
                    }
                    lock (this)
                    {
                        for (int i = 0; i < m_cur_loaded_idx; i++)
                        {
                            HistoryLoader l = m_loaders[i];
                            if (l.IsComplete)
                            {
                                try
                                {
                                    _sink(Packer.Pack(l.FilteredData(m_params)), i + 1 == m_loaders.Count);
                                }
                                catch (Exception ex)
                                {
                                    Trace.TraceError(ex.ToString());
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Called by each loader when done, possibly out of order. Delivers from
                /// m_cur_loaded_idx forward while loaders are complete and stops at the first that
                /// is not. Example with loaders A, B, C: C finishes first and nothing is sent; A
                /// then sends A; B then sends B and C, with C flagged complete.
                /// </summary>
                private void OnDataLoaded()
                {
                    if (disposed) { return; }
                    lock (this)
                    {
                        while (m_cur_loaded_idx < m_loaders.Count)
                        {
                            HistoryLoader l = m_loaders[m_cur_loaded_idx];
                            if (l.IsComplete)
                            {
                                T[] data = l.FilteredData(m_params);
                                fire(data, m_loaders.Count == m_cur_loaded_idx + 1);
                                m_cur_loaded_idx++;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                }

                /// <summary>
                /// A second call returns at once. Stops the timer, detaches from the session if
                /// there is one, clears the loader list and delivered index under the lock, and
                /// disposes the loaders after it.
                /// </summary>
                public void Dispose()
                {
                    if (disposed) { return; }
                    disposed = true;
                    cancel_timer();
                    ISession session = m_ctx.Session;
                    if(null != session)
                    {
                        session.HistoricMarketDataReceived -= _HistoricMarketDataReceived;
                    }
                    HistoryLoader[] copy_of_loaders;
                    lock (this)
                    {
                        copy_of_loaders = m_loaders.ToArray();
                        m_loaders.Clear();
                        m_cur_loaded_idx = 0;
                    }
                    foreach (HistoryLoader l in copy_of_loaders)
                    {
                        l.Dispose();
                    }
                }

                /// <summary>
                /// Parses one line with the request's field, instrument id, resolution and forex
                /// flag.
                /// </summary>
                internal T MakeDataFromString(string _line)
                {
                    return m_creator(_line, m_params.Field, m_params.Instrument.MyID, m_params.Resolution, m_params.Instrument.IsForex);
                }

                #region IHistoryTransaction Members

                public string HashRequest
                {
                    get { return m_params.Hash; }
                }

                public bool IsSubRequest(HDataRequest _params)
                {
                    return m_params.IsSubInterval(_params);
                }

                /// <summary>
                /// Sinks arrive as MulticastDelegate through the interface and are cast to
                /// TOnHistory, which throws for another delegate type. The sink is added first and
                /// then caught up with the parts delivered so far.
                /// </summary>
                public void AddSink(MulticastDelegate _sink)
                {
                    TOnHistory hist_sink = (TOnHistory)_sink;
                    lock (m_sinks)
                    {
                        m_sinks.Add(hist_sink);
                    }
                    fire(hist_sink);
                }

                /// <summary>
                /// Copy taken under the sink lock so firing runs without holding it.
                /// </summary>
                private TOnHistory[] Sinks
                {
                    get
                    {
                        lock(m_sinks)
                        {
                            return m_sinks.ToArray();
                        }
                    }
                }

                /// <summary>
                /// True once every sink has been removed; HistoryData checks it after each load.
                /// </summary>
                public bool CanBeDisposed
                {
                    get
                    {
                        lock(m_sinks)
                        {
                            return LMAX.Common.Utils.Empty(m_sinks);
                        }
                    }
                }

                public HDataRequest Params
                {
                    get { return m_params; }
                }

                /// <summary>
                /// Removes one occurrence of the sink, if present.
                /// </summary>
                public void RemoveSink(MulticastDelegate _sink)
                {
                    lock (m_sinks)
                    {
                        m_sinks.Remove((TOnHistory)_sink);
                    }
                }

                #endregion
            }

            /// <summary>
            /// Lets HistoryData keep tick and bar transactions of different T in one list.
            /// </summary>
            private interface IHistoryTransaction : IDisposable
            {
                string HashRequest { get; }
                bool IsSubRequest(HDataRequest _params);
                void AddSink(MulticastDelegate _sink);
                void RemoveSink(MulticastDelegate _sink);
                bool CanBeDisposed { get; }
                HDataRequest Params { get; }
            }
        }
        #endregion

		#region MarketViewImpl class

		/// <summary>
		/// One row per instrument with its latest quotes, filled from quote subscriptions on every
		/// loaded instrument.
		/// </summary>
		private sealed class MarketViewImpl : BaseCollectionItems<MarketViewData>, IMarketViewData
		{
			private readonly ICore m_ctx;
			/// <summary>
			/// Quote requests made by this view, kept for unsubscribing on disconnect.
			/// </summary>
			private readonly List<RTDataRequest> m_my_requests = new List<RTDataRequest>();

			/// <summary>
			/// Registers for connection and load events, and when the symbols are already loaded
			/// runs the setup at once instead of waiting for the next load.
			/// </summary>
			public MarketViewImpl(ICore _ctx):
                base(_ctx, false, 100, false)
			{
				m_ctx = _ctx;
				m_ctx.ConnectionStateChanged += _ConnectionStateChanged;
                m_ctx.Symbology.SymbolsLoaded += _SymbolsLoaded;
                if (m_ctx.Symbology.IsLoaded)
                {
                    _on_connected();
                }
            }

            private void _SymbolsLoaded(object sender, EventArgs e)
            {
                _on_connected();
            }

			/// <summary>
			/// Only disconnect acts here; connect is handled through SymbolsLoaded, after the
			/// instruments exist.
			/// </summary>
			private void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
			{
				switch(_new_state)
				{
                    case ConnectionState.Disconnected: _on_disconnected(); break;
				}
			}

			/// <summary>
			/// Adds an empty row and a quote request per instrument, then subscribes each with last
			/// values replayed and at normal priority, so the book subscriptions queue on the
			/// pool's subscribe channel. A failed subscription is traced and the rest go on.
			/// </summary>
			private void _on_connected()
			{
                foreach(Instrument instrument in m_ctx.Symbology.Items)
				{
                    m_my_requests.Add(new RTDataRequest(instrument,FieldType.Quotes));
                    _added(new MarketViewData(instrument.MyID, null, null));
				}
                foreach(RTDataRequest request in m_my_requests)
				{
                    try
                    {
                        m_ctx.Symbology.RT.SubscribeToRT(request, OnRT, false, false);
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError(e.ToString());
                    }
				}
			}

            /// <summary>
            /// Hands ticks to the core's Async queue so rows change there, not on the thread that
            /// fired the tick.
            /// </summary>
            private void OnRT(RTTick[] data)
			{
                m_ctx.Async(delegate { OnRTImpl(data); });
			}

			/// <summary>
			/// Each tick updates the row with the matching instrument id and raises a change; a
			/// failed update hits an assertion with the error, and the other ticks still go
			/// through.
			/// </summary>
			private void OnRTImpl(IEnumerable<RTTick> data)
			{
                foreach (RTTick tick in data)
				{
                    try
                    {
                        _changed(GetByID(tick.InstrumentID.ToString()).Update(tick));
                    }
                    catch(Exception e)
                    {
                        Trace.Assert(false, e.ToString());
                    }
				}
			}

			/// <summary>
			/// Unsubscribes each quote request; the loop sits inside one try, so a throw skips the
			/// remaining requests. The request list and all rows are cleared either way.
			/// </summary>
			private void _on_disconnected()
			{
                try
                {
			        foreach (var request in m_my_requests)
			        {
                        m_ctx.Symbology.RT.UnSubscribeFromRT(request, OnRT);
			        }
			    }
                catch (Exception e)
                {
                    Trace.TraceError(e.ToString());
                }
				m_my_requests.Clear();
				_removed_all();
			}

			/// <summary>
			/// Detaches from load and connection events before disposing the base collection; a
			/// second call returns at once.
			/// </summary>
			public override void Dispose()
			{
				if (disposed) { return; }
				disposed = true;
                m_ctx.Symbology.SymbolsLoaded -= _SymbolsLoaded;
				m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
				base.Dispose();
			}
		}

		#endregion
	}
#endregion
}
