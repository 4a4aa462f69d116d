/*
 * Keeps the order collection in step with session events. It subscribes to order change, execution
 * and rejection events on Connected, then unsubscribes and clears the collection on Disconnected.
 * Add inserts a locally placed order at once and records it in m_placed_orders by InstructionId.
 * The first exchange update for that instruction removes this placeholder from both places, and
 * then the exchange version is added. Every session handler wraps its work in m_ctx.Async instead
 * of acting on the raising thread. Rejections, and Remove, mark the matching order with the reason
 * and drop it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Com.Lmax.Api.Order;
using Com.Lmax.Api.Reject;
using LMAX.Common;
using Order = LMAX.Common.Order;

namespace LMAX.Server
{
    internal sealed class Orders : BaseCollectionItems<Order>, IOrders
    {
        public Orders(ICore _ctx) : base(_ctx, true /*autofire*/ )
        {
            m_ctx = _ctx;
            // The subscription is made here and undone in Dispose.
            m_ctx.ConnectionStateChanged += _ConnectionStateChanged;
        }
        private readonly ICore m_ctx;
        //
        //-----------------------------------------------------------------------------
        private readonly Dictionary<Int64, Order> m_placed_orders = new Dictionary<Int64, Order>();
        //
        /// <summary> Message Processing </summary>
        /// 
        private void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
        {
            // Session handlers are attached only while connected, because Session supplies the
            // events.
            switch (_new_state)
            {
                case ConnectionState.Connected:
                    m_ctx.Session.OrderChanged += _OrderChanged;
                    m_ctx.Session.OrderExecuted += _OrderExecuted;
                    m_ctx.Session.InstructionRejected += _InstructionRejected;
                    break;
                // Unsubscribing before clearing means no late session event re-adds an order to
                // the emptied collection.
                case ConnectionState.Disconnected:
                    m_ctx.Session.OrderChanged -= _OrderChanged;
                    m_ctx.Session.OrderExecuted -= _OrderExecuted;
                    m_ctx.Session.InstructionRejected -= _InstructionRejected;
                    _removed_all();
                    break;
                default: break;
            }
        }
        private void _InstructionRejected(InstructionRejectedEvent _ev)
        {
            // Session events are handled on the processing thread, after the queued add of the
            // placed order they refer to.
            m_ctx.Async(delegate {
            // OnRejected returns false when no order in the collection matches. For these two
            // reasons that outcome is ignored; for any other reason the event is written to the
            // error trace.
            if (!OnRejected(_ev.InstructionId, _ev.InstrumentId, _ev.Reason))
            {
                if (_ev.Reason == "UNKNOWN_ORDER") return;
                if (_ev.Reason == "NO_QUANTITY_TO_CANCEL") return;
                Trace.TraceError(_ev.ToString());
            }
            });
        }
        //
        private bool FindOrderByIntID(Int64 id, Int64 instrumentId, out Order _item)
        {
            // A match needs both ids. For example, instruction 7 on instrument 1 does not match
            // instruction 7 on instrument 2.
            return TryGetByID(order => order.InstructionId == id && order.InstrumentId == instrumentId, out _item);
        }
        //
        private void erase_placed_order(Order _order)
        {
            /// <remarks>removing from placed_orders list (по той причине что пришли данные с биржи о том что order уже в системе)</remarks>
            /// <remarks>удаляем порезанный ордер</remarks>
            Order cut_order;
            lock (m_placed_orders)
            {
                // The placeholder is looked up by InstructionId alone, and a missing entry leaves
                // cut_order null so nothing further happens.
                if (m_placed_orders.TryGetValue(_order.InstructionId, out cut_order))
                {
                    m_placed_orders.Remove(_order.InstructionId);
                }
            }
            // The out argument overwrites _order with the collection's own entry, so it is that
            // stored placeholder, not the incoming order, that is removed.
            if (null != cut_order && FindOrderByIntID(cut_order.InstructionId, cut_order.InstrumentId, out _order))
                _removed_no_fire(new Order[]{_order});
        }
        //
        private void _OrderExecuted(Execution execution)
        {
           m_ctx.Async(delegate {
           // The execution becomes an order that replaces any placeholder and is added. If
           // CancelledQuantity is above zero, it is removed again at once; for example, a
           // cancelled quantity of 5 adds the order and then removes it.
           Order order = new Order(execution);
           erase_placed_order(order);
           _added(new Order[] { order });
           if (0 < execution.CancelledQuantity) // out for trading ready orders...
               _removed(new Order[] { order });
           });
        }
        private void _OrderChanged(global::Com.Lmax.Api.Order.Order order)
        {
            m_ctx.Async(delegate {
            try
            {
                // The placeholder is erased even when the update is in a final state; in that case
                // nothing is added back, so the order leaves the collection.
                Order new_order = new Order(order);
                //
                erase_placed_order(new_order);
                //
                if (!new_order.IsFinalState)
                    _added(new Order[] { new_order });
            }
            catch (Exception ex)
            {
                // A bad update is logged and dropped; this runs as a job on the processing thread,
                // which goes on with the next one.
                Trace.TraceError(ex.ToString());
            }
            });
        }
        //
        protected override Order _update(Order entity)
        {
            // The incoming order is merged into the stored entity with the same ID, and whatever
            // Merge returns is the result of the update.
            return m_entities[entity.ID].Merge(entity);
        }
        public override void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Unhooks connection events, and the session's handlers while still connected.
            m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
            // Session may be null if the connection never came up; in that case only the
            // connection-state handler is detached.
            var session = m_ctx.Session;
            if (null != session)
            {
                session.OrderChanged -= _OrderChanged;
                session.OrderExecuted -= _OrderExecuted;
                session.InstructionRejected -= _InstructionRejected;
            }
            base.Dispose();
        }
        //
        public void Add(OrderPlaceParams _params, Int64 _order_id)
        {
            // If an order with the same InstructionId is already placed, Dictionary.Add throws
            // before the order is added to the collection.
            Order new_order = new Order(_params, _order_id);
            lock (m_placed_orders)
                m_placed_orders.Add(new_order.InstructionId, new_order);
            _added(new Order[] { new_order });
        }
        private bool OnRejected(long InstructionId, long InstrumentId, String _reason)
        {
            Order order;
            if (FindOrderByIntID(InstructionId, InstrumentId, out order))
            {
                lock (m_placed_orders)
                    m_placed_orders.Remove(InstructionId);
                // The reason is set and the change is raised before removal, so listeners see the
                // rejected state before the order goes away.
                order.OnReject(_reason);
                _changed(new Order[] { order });
                _removed(new Order[] { order });
                return true;
            }
            return false;
        }
        //
        public void Remove(OrderPlaceParams _params, Int64 _order_id, String _reason)
        {
            // Remove reuses the rejection path, treating _order_id as the InstructionId; if no
            // order matches, nothing happens.
            OnRejected(_order_id, _params.InstrumentID, _reason);
        }
    }
}
