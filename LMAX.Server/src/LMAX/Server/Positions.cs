/*
 * Tracks open positions reported by the session and keeps each one priced with live quotes.
 * PositionChanged events become Position items: non-flat ones are added and flat ones are removed.
 * Events that arrive before symbols are loaded are queued in m_delayed_updates and replayed when
 * SymbolsLoaded fires, or when the next event arrives after loading. The collection's own Added
 * and Deleted events feed a per-instrument group, PositionsByInstrument, which subscribes to quote
 * data when its first position arrives and unsubscribes when its last one leaves. Each bid/ask
 * update is pushed into that group's positions, and _changed is raised for those that report a
 * change.
 */
using System;
using System.Collections.Generic;
using LMAX.Common;
using Com.Lmax.Api.Position;

namespace LMAX.Server
{
    internal sealed class Positions : BaseCollectionItems<Position>, IPositions
    {
        private readonly ICore m_ctx;
        /// <summary>
        /// Keyed by instrument ID; a group stays in the map after its last position is removed, and
        /// only its subscription is dropped.
        /// </summary>
        private readonly Dictionary<long, PositionsByInstrument> m_positions_by_instrument = new Dictionary<long,PositionsByInstrument>();
        /// <summary>
        /// Events received while Symbology.IsLoaded is false; guarded by locking the list itself.
        /// </summary>
        private readonly List<PositionEvent> m_delayed_updates = new List<PositionEvent>();

        public Positions(ICore _ctx) : base(_ctx, true)
        {
            m_ctx = _ctx;
            m_ctx.ConnectionStateChanged += _ConnectionStateChanged;
            m_ctx.Symbology.SymbolsLoaded += _SymbolsLoaded;
            Added += Positions_Added;
            Deleted += Positions_Deleted;
        }

        void _SymbolsLoaded(object sender, EventArgs e)
        {
            // A subscription failure is traced and rethrown by Utils.FailureCallback; the queued
            // events are replayed right after the request is sent.
            m_ctx.Session.Subscribe(new PositionSubscriptionRequest(),
                delegate /*Com.Lmax.Api::OnSuccess*/() 
                { 
                    
                },
                Utils.FailureCallback("Position Subscription")
            );
            _fire_delayed_events();
        }

        void _fire_delayed_events()
        {
            // The list is copied and cleared under the lock, and replayed outside it; if symbols
            // are still not loaded, each replayed event simply goes back into the list.
            PositionEvent[] pes;
            lock( m_delayed_updates )
            {
                pes = m_delayed_updates.ToArray();
                m_delayed_updates.Clear();
            }
            foreach (var item in pes)
                _PositionChanged(item);
        }

        void Positions_Deleted(Position[] _items)
        {
            foreach (var item in _items)
            {
                PositionsByInstrument instr_positions;
                lock( m_positions_by_instrument )
                    instr_positions = m_positions_by_instrument[item.InstrumentID];
                instr_positions.Remove(item);
            }        
        }

        void Positions_Added(Position[] _items)
        {
            foreach (var item in _items)
            {
                PositionsByInstrument instr_positions;
                lock( m_positions_by_instrument )
                    instr_positions = m_positions_by_instrument.GetOrInsert(
                        item.InstrumentID,
                        delegate { return new PositionsByInstrument(m_ctx, this); }
                    );
                instr_positions.Add(item);
            }
        }
        void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
        {
            switch (_new_state)
            {
                case ConnectionState.Connected:
                    _on_connected();
                    break;
                case ConnectionState.Disconnected:
                    _on_disconnected();
                    break;
            }
        }
        void _on_disconnected()
        {
            m_ctx.Session.PositionChanged -= _PositionChanged;
            _removed_all();
        }

        void _PositionChanged(PositionEvent position)
        {
            // Example: an event before symbols load is queued and nothing else happens; the first
            // event after load flushes the queue first, so older updates are applied before this
            // one.
            if (!m_ctx.Symbology.IsLoaded)
            {
                lock (m_delayed_updates)
                    m_delayed_updates.Add(position);
                return;
            }
            _fire_delayed_events();
            Instrument instr = ((ICollectionItems<Instrument>)m_ctx.Symbology).GetByID(position.InstrumentId.ToString());
            // The instrument is found by its ID converted to a string, and OpenQuantity is cast to
            // int.
            var pos_var = new Position(
                instr,  
                position.AccountId,
                (int)position.OpenQuantity,
                LMAX.Common.Utils.AvgPrice(position, instr),
                null
            );

            // A flat position means the server reports it closed: remove it if tracked, and never
            // add a flat one. The check runs on the processing thread, after a queued add.
            if (pos_var.IsFlat)
            {
                m_ctx.Async(delegate {
                if (IsExist(pos_var.ID))
                    _removed(new Position[] { pos_var });
                });
            }
            else
                _added(new Position[] { pos_var });
        }

        /// <summary>
        /// For an already tracked ID the result of old.Merge(entity) is returned instead of the new
        /// object; unknown IDs fall back to the base behaviour.
        /// </summary>
        protected override Position _update(Position entity)
        {
            Position old;
            if( m_entities.TryGetValue(entity.ID, out old) )
                return old.Merge(entity);
            return base._update(entity);
        }

        void _on_connected()
        {
            m_ctx.Session.PositionChanged += _PositionChanged;
        }
        public override void Dispose()
        {
            if( disposed )
                return;
            disposed = true;
            Added -= Positions_Added;
            Deleted -= Positions_Deleted;
            m_ctx.Symbology.SymbolsLoaded -= _SymbolsLoaded;
            m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
            base.Dispose();
        }

        /// <summary>
        /// One per instrument: holds that instrument's positions by ID plus the latest bid and ask,
        /// and owns the quote subscriptions for it.
        /// </summary>
        private sealed class PositionsByInstrument
        {
            readonly Dictionary<string, Position> m_positions = new Dictionary<string, Position>();
            readonly ICore m_ctx;
            readonly Positions m_master;

            Instrument m_cur_instrument = null;
            /// <summary>
            /// Null until the first quote or snapshot arrives; passed to Position.OnRT as is.
            /// </summary>
            decimal? m_ask = null;
            decimal? m_bid = null;
            
            public PositionsByInstrument(ICore _ctx, Positions _master)
            {
                m_ctx = _ctx;
                m_master = _master;
            }

            public void Add(Position _pos)
            {
                lock (this)
                {
                    // The first position subscribes under the same lock as the insert, so a group
                    // makes one pair of subscriptions while it holds positions; Dictionary.Add
                    // throws on a duplicate ID.
                    if (0 == m_positions.Count)
                        _subscribe(_pos.Instrument);
                    m_positions.Add(_pos.ID, _pos);
                }
                // A new position is priced at once with whatever bid and ask are already cached.
                OnRT(_pos);
            }

            public void Remove(Position _pos)
            {
                lock (this)
                {
                    m_positions.Remove(_pos.ID);
                    // Removing the last position drops both subscriptions; a later Add subscribes
                    // again.
                    if (0 == m_positions.Count)
                        _unsubscribe();
                }
            }

            void _subscribe(Instrument instr)
            {
                m_cur_instrument = instr;
                // Two subscriptions per instrument, quotes and full snapshot, both delivered to
                // OnRT(RTTick[]).
                m_ctx.Symbology.RT.SubscribeToRT(new RTDataRequest(m_cur_instrument, FieldType.QUOTES), OnRT);
                m_ctx.Symbology.RT.SubscribeToRT(new RTDataRequest(m_cur_instrument, FieldType.SNAPSHOT_FULL_REFRESH), OnRT);
            }

            void OnRT(Position _pos)
            {
                // Only positions whose OnRT reports a change are passed to the master collection,
                // one item per call.
                if( _pos.OnRT(m_bid, m_ask) )
                    m_master._changed(new Position[] { _pos });
            }
            
            void OnRT(RTTick[] data)
            {
                foreach( RTTick i in data )
                {
                    // Best bid and ask overwrite the cache, while a snapshot price only fills a
                    // side that is still null. For example, with bid null and ask 1.2, a snapshot
                    // at 1.1 sets bid to 1.1 and leaves ask at 1.2.
                    switch( i.Data.Field )
                    {
                         case FieldType.BEST_ASK:
                             m_ask = i.Data.Price;
                             break;
                         case FieldType.BEST_BID:
                             m_bid = i.Data.Price;
                             break;
                         case FieldType.SNAPSHOT_FULL_REFRESH:
                             if( null == m_bid )
                                m_bid = i.Data.Price;
                             if( null == m_ask )
                                m_ask = i.Data.Price;
                             break;
                    }
                }
                // All positions are repriced once the whole batch is applied, under the lock, so
                // Add and Remove cannot change the dictionary mid-loop.
                lock( this )
                {
                    foreach( Position i in m_positions.Values )
                        OnRT(i);
                }
            }

            void _unsubscribe()
            {
                if( null != m_cur_instrument )
                {
                    m_ctx.Symbology.RT.UnSubscribeFromRT(new RTDataRequest(m_cur_instrument,FieldType.QUOTES),OnRT);
                    m_ctx.Symbology.RT.UnSubscribeFromRT(new RTDataRequest(m_cur_instrument,FieldType.SNAPSHOT_FULL_REFRESH),OnRT);
                }
                // Cleared so that a second _unsubscribe makes no calls.
                m_cur_instrument = null;
            }

        }
    }
}
