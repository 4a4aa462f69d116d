/*
 * Holds the inputs for placing an order. The base type carries category, action, contract count,
 * price and time in force, and OrderPlaceParams adds the account and instrument IDs. The shorter
 * constructors chain to the full one, which fills in a price of 0.0 and GoodForDay when those are
 * left out. Order's constructor from these params copies the values into a PendingSend order.
 */
namespace LMAX.Common {
	using System;
	using Com.Lmax.Api;

	[Serializable]
	public class OrderPlaceParamsBase {
		protected double m_price;
		protected int m_conracts;
		protected OrderCategory m_category;
		protected OrderAction m_action;
		readonly TimeInForce tif;

		/// <summary>
		/// Leaves the price at 0.0, for example for orders placed without a limit price.
		/// </summary>
		public OrderPlaceParamsBase(OrderCategory m_category, OrderAction m_action, int m_conracts, TimeInForce tif) : this(m_category, m_action, m_conracts, 0.0, tif) {
		}

		public OrderPlaceParamsBase(OrderCategory m_category, OrderAction m_action, int m_conracts, double m_price, TimeInForce tif) {
			this.m_price = m_price;
			this.tif = tif;
			this.m_conracts = m_conracts;
			this.m_category = m_category;
			this.m_action = m_action;
		}

		public OrderAction Action {
			get {
				return m_action;
			}
		}

		public OrderCategory Category {
			get {
				return m_category;
			}
		}

		/// <summary>
		/// An unsigned count; the direction comes from Action alone.
		/// </summary>
		public int Conracts {
			get {
				return m_conracts;
			}
		}

		/// <summary>
		/// Gives the signed size, positive for Buy and negated for any other action, so Sell 5
		/// gives -5. This matches Order, which reads a positive API quantity as Buy.
		/// </summary>
		public int ConractsForPlace {
			get {
				return Common.OrderAction.Buy != Action ? -Conracts : Conracts;
			}
		}

		public double Price {
			get {
				return m_price;
			}
		}

		public TimeInForce TIF {
			get {
				return tif;
			}
		}

		public override string ToString() {
			return string.Format("{0}: {1}, {2}: {3}, {4}: {5}, {6}: {7}, {8}: {9}",
			                     "M_price", m_price, "M_conracts", m_conracts, "M_category", m_category, "M_action", m_action, 
			                     "Tif", tif);
		}
		
		
	}

	[Serializable]
	public sealed class OrderPlaceParams : OrderPlaceParamsBase {
		readonly long m_account_id;
		readonly long m_instrument_id;

		public OrderPlaceParams(long m_account_id,  long m_instrument_id, OrderCategory m_category, OrderAction m_action, int m_conracts) : this(m_account_id, m_instrument_id, m_category, m_action, m_conracts, TimeInForce.GoodForDay) {
		}

		public OrderPlaceParams(long m_account_id,  long m_instrument_id, OrderCategory m_category, OrderAction m_action, int m_conracts, TimeInForce tif) : this(m_account_id, m_instrument_id, m_category, m_action, m_conracts, 0.0, tif) {
		}

		public OrderPlaceParams(long m_account_id,  long m_instrument_id, OrderCategory m_category, OrderAction m_action, int m_conracts, double m_price) : this(m_account_id, m_instrument_id, m_category, m_action, m_conracts, m_price, TimeInForce.GoodForDay) {
		}

		public OrderPlaceParams(long m_account_id, long m_instrument_id, OrderCategory m_category, OrderAction m_action, int m_conracts, double m_price, TimeInForce tif) : base(m_category, m_action, m_conracts, m_price, tif) {
			this.m_account_id = m_account_id;
			this.m_instrument_id = m_instrument_id;
		}

		public long InstrumentID {
			get {
				return m_instrument_id;
			}
		}

		public long AccountID {
			get {
				return m_account_id;
			}
		}

		public override string ToString() {
			return string.Format("{0}, {1}: {2}, {3}: {4}", base.ToString(), "M_account_id", m_account_id, "M_instrument_id", m_instrument_id );
		}

		
		
	}
}
