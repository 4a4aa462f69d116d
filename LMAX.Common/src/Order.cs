/*
 * Models one trading order, and its ID, the broker order ID, is the key under which
 * BaseCollectionItems stores it. Instances are built from raw fields, from the LMAX API order or
 * execution, or from OrderPlaceParams before sending. API orders store the absolute quantity and
 * turn its sign into the action, then derive the state from the filled and cancelled amounts.
 * Equality and hashing cover every field, state and reject reason included, and Clone copies them
 * all. Only the instruction ID, the state and the reject reason can change after construction,
 * through Merge and OnReject.
 */
namespace LMAX.Common {
    using System;
    using ATPluginInterfaceInterop;
    using Com.Lmax.Api;
    using Com.Lmax.Api.OrderBook;
    using IxteTo.ActiveObject;

    [Serializable]
    public sealed class Order : IEntity<Order>
                  , IComparable<Order>
                  , IEquatable<Order>
                  , ICloneable<Order>, ICloneable {
        long m_instructionId;
        readonly string m_orderId;
        readonly long m_instrumentId;
        readonly long m_accountId;
        readonly decimal? m_price;
        readonly decimal m_quantity;
        readonly decimal m_filledQuantity;
        readonly decimal? m_filledPrice;
        readonly OrderCategory m_cat;
        readonly OrderAction m_action;
        MTPA_OrdrsStatus m_state;
        string m_reject_reason;


        public string RejectReason {
            get {
                return m_reject_reason;
            }
        }

        public Order(long m_instructionId, string m_orderId, long m_instrumentId, long m_accountId, decimal? m_price, decimal m_quantity, decimal m_filledQuantity, decimal? m_filledPrice, OrderCategory m_cat, OrderAction m_action, MTPA_OrdrsStatus m_state, string m_reject_reason) {
            this.m_instructionId = m_instructionId;
            this.m_reject_reason = m_reject_reason;
            this.m_orderId = m_orderId;
            this.m_instrumentId = m_instrumentId;
            this.m_accountId = m_accountId;
            this.m_price = m_price;
            this.m_quantity = m_quantity;
            this.m_filledQuantity = m_filledQuantity;
            this.m_filledPrice = m_filledPrice;
            this.m_cat = m_cat;
            this.m_action = m_action;
            this.m_state = m_state;
        }

        public Order() {
        }

        /// <summary>
        /// The order constructor runs refresh_state first, then this one adds the execution price,
        /// which that constructor leaves null, and refreshes again.
        /// </summary>
        public Order(Com.Lmax.Api.Order.Execution execution) : this(execution.Order) {
            this.m_filledPrice = execution.Price;
            refresh_state(execution.Order);
        }

        /// <summary>
        /// Sets only the identifiers; quantities and prices keep default values and the state is
        /// the default enum value.
        /// </summary>
        public Order(long mInstructionId, long mInstrumentId, string _order_id) {
            m_instructionId = mInstructionId;
            m_instrumentId = mInstrumentId;
            m_orderId = _order_id;
        }

        /// <summary>
        /// Takes the filled and cancelled amounts from the API order and the quantities from this
        /// object's absolute values. Quantity 10, filled 4, cancelled 0 is not closed and gives
        /// PartFilled. Filled 4, cancelled 6 is closed, so it becomes Expired and then Filled.
        /// Filled 0, cancelled 10 stays Expired. Not closed with nothing filled leaves the state as
        /// it was.
        /// </summary>
        void refresh_state(Com.Lmax.Api.Order.Order order) {
            var is_close = Math.Abs(order.Quantity) <= Math.Abs(order.FilledQuantity + order.CancelledQuantity);
            if (is_close) {
                m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_Expired;
            }
            if (FilledQuantity > 0) {
                m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_Filled;
                if ((Quantity > FilledQuantity) && !is_close) {
                    m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_PartFilled;
                }
            }
        }

        public Order(Com.Lmax.Api.Order.Order order) {
            this.m_instructionId = order.InstructionId;
            this.m_orderId = order.OrderId;
            this.m_instrumentId = order.InstrumentId;
            this.m_accountId = order.AccountId;
            this.m_price = order.LimitPrice;
            this.m_quantity = Math.Abs(order.Quantity);
            this.m_filledQuantity = Math.Abs(order.FilledQuantity);
            this.m_cat = Utils.OrderType2Category(order.OrderType);
            // A positive API quantity means Buy; zero or negative gives Sell.
            this.m_action = 0 < order.Quantity ? OrderAction.Buy : OrderAction.Sell;
            this.m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_Sended;
            refresh_state(order);
        }

        /// <summary>
        /// The broker order ID is a fresh GUID string, so the entity has a unique key before the
        /// broker assigns one; the price is converted from double to decimal.
        /// </summary>
        public Order(OrderPlaceParams _params, long _order_id) {
            m_instructionId = _order_id;
            m_orderId = Guid.NewGuid().ToString();
            m_instrumentId = _params.InstrumentID;
            m_accountId = _params.AccountID;
            m_price = (decimal)_params.Price;
            m_quantity = _params.Conracts;
            m_filledQuantity = 0;
            m_cat = _params.Category;
            m_action = _params.Action;
            m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_PendingSend;
        }

        /// <summary>
        /// PartFilled, Sended and PendingSend count as still open.
        /// </summary>
        public bool IsFinalState {
            get {
                switch (State) {
                case MTPA_OrdrsStatus.MTPA_OrdrsStatus_Filled:
                case MTPA_OrdrsStatus.MTPA_OrdrsStatus_Rejected:
                case MTPA_OrdrsStatus.MTPA_OrdrsStatus_Expired:
                    return true;
                }
                return false;
            }
        }

        public MTPA_OrdrsStatus State {
            get {
                return m_state;
            }
        }

        public decimal? FilledPrice {
            get {
                return m_filledPrice;
            }
        }

        public double FilledPriceD {
            get {
                var _filled_price = this.FilledPrice;
                // A missing fill price reads as 0.0.
                return _filled_price == null ? 0.0 : (double)this.FilledPrice.Value;
            }
        }

        public OrderAction Action {
            get {
                return m_action;
            }
        }

        public OrderCategory Category {
            get {
                return m_cat;
            }
        }

        public decimal FilledQuantity {
            get {
                return m_filledQuantity;
            }
        }

        public decimal Quantity {
            get {
                return m_quantity;
            }
        }

        public decimal? Price {
            get {
                return m_price;
            }
        }

        public long AccountId {
            get {
                return m_accountId;
            }
        }

        public long InstrumentId {
            get {
                return m_instrumentId;
            }
        }

        public string BrokerOrderId {
            get {
                return m_orderId;
            }
        }

        /// <summary>
        /// Built from the instruction and instrument IDs through Utils, so it differs from ID,
        /// which is the broker order ID.
        /// </summary>
        public string OrderId {
            get {
                return Utils.OrderID2String(m_instructionId, m_instrumentId);
            }
        }

        public int CompareTo(Order other) {
            // Orders by the ID string using the default string comparison.
            return ID.CompareTo(other.ID);
        }

        public string ID {
            get {
                return BrokerOrderId;
            }
        }

        public long InstructionId {
            get {
                return m_instructionId;
            }
        }

        public Order Clone() {
            return new Order(m_instructionId, m_orderId, m_instrumentId, m_accountId, m_price, m_quantity, m_filledQuantity, m_filledPrice, m_cat, m_action, m_state, m_reject_reason);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check, so a subclass instance never equals an Order, though the class
            // is sealed anyway.
            if (obj.GetType() != typeof(Order)) return false;
            return Equals((Order)obj);
        }

        object ICloneable.Clone() {
            return Clone();
        }

        public static bool operator ==(Order left, Order right) {
            // The static object.Equals handles null on either side before it calls the overridden
            // Equals.
            return Equals(left, right);
        }

        public static bool operator !=(Order left, Order right) {
            return !Equals(left, right);
        }

        public void OnReject(Com.Lmax.Api.Reject.InstructionRejectedEvent _ev) {
            OnReject(_ev.Reason);
        }

        /// <summary>
        /// Changes the instance in place; because state and reason take part in Equals and
        /// GetHashCode, the hash code changes as well.
        /// </summary>
        public void OnReject(string _reason) {
            this.m_state = MTPA_OrdrsStatus.MTPA_OrdrsStatus_Rejected;
            this.m_reject_reason = _reason;
        }

        public bool Equals(Order obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Compares every field, so two snapshots of the same order in different states are
            // unequal.
            return obj.m_accountId == this.m_accountId && Equals(obj.m_action, this.m_action) && Equals(obj.m_cat, this.m_cat) && obj.m_filledPrice.Equals(this.m_filledPrice) && obj.m_filledQuantity == this.m_filledQuantity && obj.m_instructionId == this.m_instructionId && obj.m_instrumentId == this.m_instrumentId && obj.m_orderId == this.m_orderId && obj.m_price.Equals(this.m_price) && obj.m_quantity == this.m_quantity && Equals(obj.m_reject_reason, this.m_reject_reason) && Equals(obj.m_state, this.m_state);
        }
            

        public override int GetHashCode() {
            // unchecked lets the multiply and XOR chain wrap around on overflow; it uses the same
            // fields as Equals, so equal orders hash alike.
            unchecked {
                int _res = m_accountId.GetHashCode();
                _res = (_res * 397) ^ m_action.GetHashCode();
                _res = (_res * 397) ^ m_cat.GetHashCode();
                _res = (_res * 397) ^ (m_filledPrice != null ? m_filledPrice.Value.GetHashCode() : 0);
                _res = (_res * 397) ^ m_filledQuantity.GetHashCode();
                _res = (_res * 397) ^ m_instructionId.GetHashCode();
                _res = (_res * 397) ^ m_instrumentId.GetHashCode();
                _res = (_res * 397) ^ (m_orderId != null ? m_orderId.GetHashCode() : 0);
                _res = (_res * 397) ^ (m_price != null ? m_price.Value.GetHashCode() : 0);
                _res = (_res * 397) ^ m_quantity.GetHashCode();
                _res = (_res * 397) ^ (m_reject_reason != null ? m_reject_reason.GetHashCode() : 0);
                _res = (_res * 397) ^ m_state.GetHashCode();
                return _res;
            }
        }
        
        public override string ToString() {
            return string.Format("{0}: {1}, {2}: {3}, {4}: {5}, {6}: {7}, {8}: {9}, {10}: {11}, {12}: {13}, {14}: {15}, {16}: {17}, {18}: {19}, {20}: {21}, {22}: {23}",
                "M_instructionId", m_instructionId, "M_orderId", m_orderId, "M_instrumentId", m_instrumentId, "M_accountId",
                m_accountId, "M_price", m_price, "M_quantity", m_quantity, "M_filledQuantity", m_filledQuantity, "M_filledPrice",
                m_filledPrice, "M_cat", m_cat, "M_action", m_action, "M_state", m_state, "M_reject_reason", m_reject_reason);
        }
            
        
        /// <summary>
        /// Changes and returns the argument itself, not a copy. If this order has instruction ID
        /// 42, the new one takes 42; if this one has 0, the new one keeps its own.
        /// </summary>
        public Order Merge(Order _new) {
            if (0 != this.InstructionId) {
                _new.m_instructionId = this.InstructionId;
            }
            return _new;
        }
    }
}
