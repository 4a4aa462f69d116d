/*
 * Keeps a thread-safe dictionary of entities keyed by their ID and tells subscribers when entities
 * are added, changed or deleted. Protected mutators such as _added, _changed and _removed post
 * work to an IProcessingCtx. The work updates the dictionary under the monitor of this object, and
 * then raises the typed events and their LL counterparts, which receive entities passed through
 * Packer.Pack. Change notifications go through an IFireStrategy. The simple strategy fires each
 * change at once. The cache strategy keeps clones by ID and a timer releases them in batches. Add
 * and delete notifications flush any pending cached changes first.
 */
namespace LMAX.Common {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;
    using IxteTo.ActiveObject;

    public class BaseCollectionItems<TEntity> : Utils.MarshalByRefObjectInfiniteLifeTime, ICollectionItems<TEntity>, IDisposable where TEntity : IEquatable<TEntity>, ICloneable<TEntity>, IEntity<TEntity> {
        private TItemsChanged<TEntity> m_added;
        private TItemsChanged<TEntity> m_changed;
        private TItemsChanged<TEntity> m_deleted;
        private TItemsChangedLL m_added_ll;
        private TItemsChangedLL m_changed_ll;
        private TItemsChangedLL m_deleted_ll;
        /// <summary>
        /// Every mutator except _removed_no_fire, and RequestAllEntities too, runs its work through
        /// Async on this context; a null context given to the constructor becomes ProcessingCtxDef,
        /// which runs the work inline on the calling thread.
        /// </summary>
        readonly IProcessingCtx m_processing_ctx;
        /// <summary>
        /// Maps entity ID to the stored entity; the methods here read or write it only while
        /// holding the monitor of this object.
        /// </summary>
        protected readonly Dictionary<string, TEntity> m_entities = new Dictionary<string, TEntity>();
        /// <summary>
        /// Chosen once in the constructor; decides whether Changed fires right away or is batched
        /// by a timer.
        /// </summary>
        readonly IFireStrategy m_fire_changes_strategy;

        public virtual TEntity[] Items {
            get {
                return Items_Core;
            }
        }

        TEntity[] Items_Core {
            get {
                // Monitor is re-entrant, so _removed_all_impl can call this while it already holds
                // the same lock.
                Monitor.Enter(this);
                try {
                    var entityArray = new TEntity[m_entities.Values.Count];
                    m_entities.Values.CopyTo(entityArray, 0);
                    return entityArray;
                } finally {
                    Monitor.Exit(this);
                }
            }
        }

        public virtual TEntity GetByID(string _id) {
            Monitor.Enter(this);
            try {
                // The dictionary indexer throws KeyNotFoundException for an unknown ID; use
                // TryGetByID to avoid that.
                return m_entities[_id];
            }
            finally {
                Monitor.Exit(this);
            }
        }

        public virtual bool TryGetByID(string _id, out TEntity _result) {
            Monitor.Enter(this);
            try {
                return m_entities.TryGetValue(_id, out _result);
            }
            finally {
                Monitor.Exit(this);
            }
        }

        public bool Exists(string _id) {
            TEntity _result;
            return TryGetByID(_id, out _result);
        }

        public virtual bool TryGetByID(Predicate<TEntity> _finder, out TEntity _result) {
            _result = default(TEntity);
            Monitor.Enter(this);
            try {
                // Returns the first match in dictionary enumeration order, which is unspecified,
                // and the predicate runs while the collection lock is held.
                foreach (var entity in m_entities.Values) {
                    if (!_finder(entity)) continue;
                    _result = entity;
                    return true;
                }
                return false;
            } finally {
                Monitor.Exit(this);
            }
        }

        public virtual bool IsExist(string _id) {
            Monitor.Enter(this);
            try {
                return m_entities.ContainsKey(_id);
            }
            finally {
                Monitor.Exit(this);
            }
        }

        public event TItemsChanged<TEntity> Added {
            // Synchronized on an instance accessor locks this object, the same monitor that
            // Monitor.Enter(this) takes, so subscribing waits for any update or firing that is in
            // progress.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_added += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_added -= value;
            }
        }

        public event TItemsChanged<TEntity> Changed {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_changed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_changed -= value;
            }
        }

        public event TItemsChanged<TEntity> Deleted {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_deleted += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_deleted -= value;
            }
        }

        public event TItemsChangedLL AddedLL {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_added_ll += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_added_ll -= value;
            }
        }

        public event TItemsChangedLL ChangedLL {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_changed_ll += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_changed_ll -= value;
            }
        }

        public event TItemsChangedLL DeletedLL {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                m_deleted_ll += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                m_deleted_ll -= value;
            }
        }

        internal IProcessingCtx ProcessingCtx {
            get {
                return m_processing_ctx;
            }
        }

        /// <summary>
        /// Runs on the processing context; each entity passes through the _update hook, is stored,
        /// and is handed to the fire strategy while the lock is still held, so the simple strategy
        /// calls Changed handlers under the lock.
        /// </summary>
        void _changed_impl(params TEntity[] _entities) {
            Monitor.Enter(this);
            try {
                foreach (var entity in _entities) {
                    var @new = _update(entity);
                    // The key comes from the incoming entity's ID and not from the one _update
                    // returns.
                    m_entities[entity.ID] = @new;
                    this.m_fire_changes_strategy.fire_changed(@new);
                }
            } finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Override point that lets a derived class turn an incoming entity into the stored one,
        /// for example by merging it with the existing entry; the default stores the entity
        /// unchanged.
        /// </summary>
        protected virtual TEntity _update(TEntity entity) {
            return entity;
        }

        /// <summary>
        /// Splits the batch by ID. If "A" is already stored and the call passes A and B, B is
        /// inserted and reported through Added, and A goes through the change path. A duplicate ID
        /// inside one batch is inserted the first time and treated as a change the second time.
        /// </summary>
        void _added_impl(params TEntity[] _entities) {
            var _res_updated = new List<TEntity>();
            var added = new List<TEntity>();
            Monitor.Enter(this);
            try {
                foreach (var _entity in _entities) {
                    TEntity _res_wich_exist;
                    if (!m_entities.TryGetValue(_entity.ID, out _res_wich_exist)) {
                        m_entities.Add(_entity.ID, _entity);
                        added.Add(_entity);
                    }
                    else {
                        _res_updated.Add(_entity);
                    }
                }
            } finally {
                Monitor.Exit(this);
            }
            // Events fire after the lock is released, and Added fires even when the list is empty,
            // so handlers can receive an empty array.
            _fire_added(added.ToArray());
            _changed_impl(_res_updated.ToArray());
        }

        void _removed_impl(params TEntity[] _entities) {
            this._removed_impl(true, _entities);
        }

        void _removed_impl(bool _need_fire, params TEntity[] _entities) {
            Monitor.Enter(this);
            try {
                foreach (var entity in _entities) {
                    // The key comes from _update's result; an ID that is not stored is skipped
                    // without error.
                    m_entities.Remove(_update(entity).ID);
                }
            } finally {
                Monitor.Exit(this);
            }
            if (_need_fire) {
                // Deleted receives the entities the caller passed, not the instances that were
                // stored.
                _fire_deleted(_entities);
            }
        }

        void _removed_all_impl() {
            TEntity[] _res;
            Monitor.Enter(this);
            try {
                // The snapshot and Clear happen under one lock, so Deleted lists exactly the
                // entities that were removed.
                _res = Items_Core;
                m_entities.Clear();
            } finally {
                Monitor.Exit(this);
            }
            _fire_deleted(_res);
        }

        static void _fire_impl(TEntity[] _entities, TItemsChanged<TEntity> _delegate) {
            if (ReferenceEquals(_delegate, null)) {
                return;
            }
            // Calls each handler on its own so one that throws is traced and does not stop the
            // rest.
            foreach (TItemsChanged<TEntity> list_handler in _delegate.GetInvocationList()) {
                try {
                    list_handler(_entities);
                } catch (Exception ex) {
                    Trace.TraceError(ex.ToString());
                }
            }
        }

        static void _fire_impl(TEntity[] _entities, TItemsChangedLL _delegate) {
            if (ReferenceEquals(_delegate, null)) {
                return;
            }
            foreach (TItemsChangedLL list_handler in _delegate.GetInvocationList()) {
                try {
                    // Pack runs once for every handler, not once per event.
                    list_handler(Packer.Pack(_entities));
                } catch (Exception exception) {
                    Trace.TraceError(exception.ToString());
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void _fire_added_impl(TEntity[] _entities) {
            _fire_impl(_entities, m_added);
            _fire_impl(_entities, m_added_ll);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void _fire_changed_impl(TEntity[] _entities) {
            _fire_impl(_entities, m_changed);
            _fire_impl(_entities, m_changed_ll);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void _fire_deleted_impl(TEntity[] _entities) {
            _fire_impl(_entities, m_deleted);
            _fire_impl(_entities, m_deleted_ll);
        }

        void _fire_added(TEntity[] _entities) {
            // With the cache strategy this first delivers any pending Changed batch, so listeners
            // see changes before the add that follows them.
            this.m_fire_changes_strategy.flush();
            _fire_added_impl(_entities);
        }

        internal void _fire_real_changed(TEntity[] _entities) {
            _fire_changed_impl(_entities);
        }

        void _fire_deleted(TEntity[] _entities) {
            this.m_fire_changes_strategy.flush();
            _fire_deleted_impl(_entities);
        }

        protected virtual void _request_entities(TItemsChanged<TEntity> _sink) {
            TEntity[] _entities;
            Monitor.Enter(this);
            try {
                _entities = new TEntity[m_entities.Values.Count];
                m_entities.Values.CopyTo(_entities, 0);
            } finally {
                Monitor.Exit(this);
            }
            // The sink runs outside the lock on a copied array, so it may call back into the
            // collection.
            _sink(_entities);
        }

        protected void _changed(params TEntity[] _entities) {
            // The params array is captured by the lambda and read later, when the context runs the
            // work.
            this.m_processing_ctx.Async(new TVoidFunc(() => _changed_impl(_entities)));
        }

        protected void _added(params TEntity[] _entities) {
            this.m_processing_ctx.Async(new TVoidFunc(() => _added_impl(_entities)));
        }
        
        protected void _removed(params TEntity[] _entities) {
            this.m_processing_ctx.Async(new TVoidFunc(() => _removed_impl(_entities)));
        }
        
        protected void _removed_no_fire(params TEntity[] _entities) {
            // Runs inline on the caller's thread, bypassing the processing context, and raises no
            // Deleted event.
            _removed_impl(false, _entities);
        }
        
        protected void _removed_all() {
            this.m_processing_ctx.Async(_removed_all_impl);
        }

        interface IFireStrategy : IDisposable {
            void flush();
            void fire_changed(params TEntity[] _entities);
        }

        sealed class ProcessingCtxDef : IProcessingCtx {
            #region IProcessingCtx Members
            
            void IProcessingCtx.Async(TVoidFunc _lamda) {
                _lamda();
            }
            
            #endregion
        }

        protected BaseCollectionItems(IProcessingCtx _ctx) : this(_ctx, true) {
        }        
        
        protected BaseCollectionItems(IProcessingCtx _ctx, bool _simple_fire_strategy) : this(_ctx, _simple_fire_strategy, 100, true) {
        }

        /// <summary>
        /// A time-out in milliseconds and the flag for flushing before add and delete are used only
        /// by the cache strategy; the shorter constructors pick the simple strategy.
        /// </summary>
        protected BaseCollectionItems(IProcessingCtx _ctx, bool _simple_fire_strategy, int _time_out, bool _need_flush_before_add_del) {
            m_processing_ctx = _ctx ?? new ProcessingCtxDef();
            if (_simple_fire_strategy) {
                m_fire_changes_strategy = new SimpleFireStrategy(this);
            } else {
                m_fire_changes_strategy = new CacheFireStrategy(this, _time_out, _need_flush_before_add_del);
            }           
        }

        sealed class SimpleFireStrategy : IFireStrategy {
            readonly BaseCollectionItems<TEntity> m_master;

            public SimpleFireStrategy(BaseCollectionItems<TEntity> _master) {
                m_master = _master;
            }

            #region IFireStrategy Members
            
            void IFireStrategy.flush() {
            }
            
            void IDisposable.Dispose() {
            }
            
            void IFireStrategy.fire_changed(TEntity[] _entities) {
                m_master._fire_real_changed(_entities);
            }
            
            #endregion
        }

        sealed class CacheFireStrategy : IFireStrategy {
            readonly BaseCollectionItems<TEntity> m_master;
            readonly Dictionary<string, TEntity> m_items = new Dictionary<string, TEntity>();
            readonly System.Threading.Timer m_timer;
            readonly int m_timeout;
            readonly bool m_need_flush_before_add_del;
            volatile bool disposed;

            public CacheFireStrategy(BaseCollectionItems<TEntity> _master, int time_out, bool _need_flush_before_add_del) {
                m_timeout = time_out;
                m_need_flush_before_add_del = _need_flush_before_add_del;
                m_master = _master;
                // Starts after one period and repeats every period. Each tick posts
                // check_for_flush to the collection's context instead of flushing on the timer
                // thread.
                m_timer = new System.Threading.Timer(e => m_master.ProcessingCtx.Async(check_for_flush), null, m_timeout, m_timeout);
            }

            #region IFireStrategy Members
            
            void IDisposable.Dispose() {
                if (disposed) {
                    return;
                }
                disposed = true;
                Utils.DisposeTimer(m_timer, 5000);
            }

            void check_for_flush() {
                // The collection lock comes first, as on the change path, which holds it while it
                // calls fire_changed.
                Monitor.Enter(m_master);
                Monitor.Enter(this);
                try {
                    // With nothing pending, a tick or flush raises no event.
                    if (m_items.Count == 0) {
                        return;
                    }
                    m_master._fire_real_changed(Utils.ToArray(m_items.Values));
                    // The cache is cleared only after the handlers return, all while both locks
                    // are held, so nothing added in between is lost.
                    m_items.Clear();
                } finally {
                    Monitor.Exit(this);
                    Monitor.Exit(m_master);
                }
            }

            void IFireStrategy.flush() {
                // When the flag is false, add and delete notifications may reach listeners ahead
                // of changes that are still cached.
                if (m_need_flush_before_add_del) {
                    check_for_flush();
                }
            }

            void IFireStrategy.fire_changed(TEntity[] _entities) {
                Monitor.Enter(this);
                try {
                    foreach (var _value in _entities) {
                        // Keeps one clone per ID, and the last change wins. Changing A twice
                        // within one 100 ms period gives a single Changed event carrying the
                        // second state. Cloning keeps later edits to the caller's instance out of
                        // the batch.
                        m_items[_value.ID] = _value.Clone();
                    }
                } finally {
                    Monitor.Exit(this);
                }
            }
            
            #endregion
        }

        public void RequestAllEntities(TItemsChanged<TEntity> _sink) {
            // Returns at once; the sink gets a snapshot when the context runs the request.
            m_processing_ctx.Async(() => _request_entities(_sink));
        }

        protected volatile bool disposed;

        /// <summary>
        /// The volatile flag lets only the first call dispose the strategy, which stops the cache
        /// timer; stored entities and subscriptions stay as they are.
        /// </summary>
        public virtual void Dispose() {
            if (disposed) {
                return;
            }
            disposed = true;
            m_fire_changes_strategy.Dispose();
        }
    }
}
