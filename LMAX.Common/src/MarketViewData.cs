/*
 * Keeps the best bid and ask of an instrument in two forms: the MarketViewData class with nullable
 * prices, and the packed MarketViewDataRaw struct. The struct gives a missing side price 0 plus a
 * flag byte. POD and the raw constructor convert between the two, so a missing side survives the
 * round trip although its price reads 0. Update changes the row in place from a tick, and Clone
 * builds an independent copy.
 */
using System;
using System.Runtime.InteropServices;

namespace LMAX.Common
{
    /// <summary>
    /// plain form of MarketViewData, copied as raw memory by Packer
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MarketViewDataRaw
    {
        public long InstrumentID;
        public decimal Bid;
        public decimal Ask;
        /// <summary>
        /// 1 when Bid holds a real price; Bid alone is 0 both for no bid and for a real zero.
        /// </summary>
        public byte HasBid;
        public byte HasAsk;
    }

    /// <summary>
    /// best bid and ask of one instrument
    /// </summary>
    [Serializable]
    public sealed class MarketViewData : IEntity<MarketViewData>, ICloneable<MarketViewData>, ICloneable
    {
        readonly long m_instrument_id;
        decimal? m_bid;
        decimal? m_ask;

        public MarketViewData(long instrumentID, decimal? bid, decimal? ask)
        {
            m_instrument_id = instrumentID;
            m_bid = bid;
            m_ask = ask;
        }

        /// <summary>
        /// Any nonzero flag counts as present, e.g. HasBid 0 with Bid 5 still gives a null Bid.
        /// </summary>
        public MarketViewData(MarketViewDataRaw raw)
            : this(raw.InstrumentID, 0 != raw.HasBid ? raw.Bid : (decimal?)null, 0 != raw.HasAsk ? raw.Ask : (decimal?)null)
        {
        }

        public long InstrumentID { get { return m_instrument_id; } }
        public decimal? Bid { get { return m_bid; } }
        public decimal? Ask { get { return m_ask; } }
        public string ID { get { return m_instrument_id.ToString(); } }

        public MarketViewDataRaw POD
        {
            get
            {
                MarketViewDataRaw raw = new MarketViewDataRaw();
                raw.InstrumentID = m_instrument_id;
                raw.Bid = m_bid ?? 0;
                raw.Ask = m_ask ?? 0;
                raw.HasBid = (byte)(m_bid.HasValue ? 1 : 0);
                raw.HasAsk = (byte)(m_ask.HasValue ? 1 : 0);
                return raw;
            }
        }

        /// <summary>
        /// changes the tick's side of this row, so ticks of one batch add up, and returns it
        /// </summary>
        public MarketViewData Update(RTTick tick)
        {
            // Fields other than BID and ASK leave the row as it is.
            switch (tick.Data.Field)
            {
            case FieldType.BID: m_bid = tick.Data.Price; break;
            case FieldType.ASK: m_ask = tick.Data.Price; break;
            }
            return this;
        }

        public int CompareTo(MarketViewData other)
        {
            // Orders by instrument id only, while Equals also compares both prices.
            return m_instrument_id.CompareTo(other.m_instrument_id);
        }

        public bool Equals(MarketViewData obj)
        {
            return !ReferenceEquals(null, obj) && obj.m_instrument_id == m_instrument_id && Equals(obj.m_bid, m_bid) && Equals(obj.m_ask, m_ask);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MarketViewData);
        }

        public override int GetHashCode()
        {
            // Only the id is hashed; rows with equal ids always hash alike, so equal rows share a
            // hash whatever their prices.
            return m_instrument_id.GetHashCode();
        }

        public MarketViewData Clone()
        {
            return new MarketViewData(m_instrument_id, m_bid, m_ask);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public override string ToString()
        {
            return string.Format("InstrumentID: {0}, Bid: {1}, Ask: {2}", m_instrument_id, m_bid, m_ask);
        }
    }
}
