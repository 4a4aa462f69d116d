using System;

namespace LMAX.Common
{
    /// <summary>
    /// open position of an account in an instrument; MP is signed, positive for long
    /// </summary>
    [Serializable]
    public sealed class Position : IEntity<Position>, ICloneable<Position>, ICloneable
    {
        readonly Instrument m_instrument;
        readonly long m_account_id;
        int m_mp;
        double m_avg_price;
        double m_open_pl;
        decimal? m_bid;
        decimal? m_ask;

        public Position(Instrument instrument, long accountId, int qty, double avgPrice, double? openPL)
        {
            m_instrument = instrument;
            m_account_id = accountId;
            m_mp = qty;
            m_avg_price = avgPrice;
            m_open_pl = openPL ?? 0.0;
        }

        public Instrument Instrument { get { return m_instrument; } }
        public long InstrumentID { get { return m_instrument.MyID; } }
        public long AccountID { get { return m_account_id; } }
        public int MP { get { return m_mp; } }
        public double AvgPrice { get { return m_avg_price; } }
        public double OpenPL { get { return m_open_pl; } }
        public bool IsFlat { get { return 0 == m_mp; } }
        public string ID { get { return string.Format("{0}|{1}", m_account_id, InstrumentID); } }

        /// <summary>
        /// takes quantity and average price of the newer position into this one and revalues it at the
        /// last prices it has
        /// </summary>
        public Position Merge(Position _new)
        {
            m_mp = _new.m_mp;
            m_avg_price = _new.m_avg_price;
            OnRT(m_bid, m_ask);
            return this;
        }

        /// <summary>
        /// revalues the open P/L at the price the position would close at: bid for long, ask for short
        /// </summary>
        /// <returns>True if the P/L changed</returns>
        public bool OnRT(decimal? bid, decimal? ask)
        {
            m_bid = bid;
            m_ask = ask;
            decimal? price = 0 < m_mp ? bid : ask;
            if (null == price)
                return false;
            double pl = (double)((price.Value - (decimal)m_avg_price) * m_mp * m_instrument.BigPointValue);
            if (pl == m_open_pl)
                return false;
            m_open_pl = pl;
            return true;
        }

        public int CompareTo(Position other)
        {
            return string.CompareOrdinal(ID, other.ID);
        }

        public bool Equals(Position obj)
        {
            return !ReferenceEquals(null, obj) && obj.m_account_id == m_account_id && obj.InstrumentID == InstrumentID
                && obj.m_mp == m_mp && obj.m_avg_price == m_avg_price && obj.m_open_pl == m_open_pl;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Position);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public Position Clone()
        {
            return new Position(m_instrument, m_account_id, m_mp, m_avg_price, m_open_pl);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public override string ToString()
        {
            return string.Format("Instrument: {0}, AccountID: {1}, MP: {2}, AvgPrice: {3}, OpenPL: {4}", m_instrument, m_account_id, m_mp, m_avg_price, m_open_pl);
        }
    }
}
