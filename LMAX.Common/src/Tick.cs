/*
 * Value struct for one price level: its field, price and volume. It carries protobuf members 1 to
 * 3 and a sequential Pack = 1 layout, so reordering or adding fields changes both the serialized
 * tags and the raw layout. Equality compares all three fields exactly, and the hash mixes the same
 * three.
 */
using System;
using System.Runtime.InteropServices;
using Com.Lmax.Api.OrderBook;

namespace LMAX.Common
{
    /// <summary>
    /// one price with its volume; plain data only, since RTTick is copied as raw memory
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract()]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Tick : IEquatable<Tick>
    {
        [ProtoBuf.ProtoMember(1)]
        FieldType m_field;
        [ProtoBuf.ProtoMember(2)]
        decimal m_price;
        [ProtoBuf.ProtoMember(3)]
        decimal m_volume;

        public Tick(FieldType field, PricePoint point) : this(field, point.Price, point.Quantity)
        {
        }

        public Tick(FieldType field, decimal price, decimal volume)
        {
            m_field = field;
            m_price = price;
            m_volume = volume;
        }

        public FieldType Field { get { return m_field; } }
        public decimal Price { get { return m_price; } }
        public decimal Volume { get { return m_volume; } }

        /// <summary>
        /// Needs a strictly positive price; zero and negative prices are invalid.
        /// </summary>
        public bool Valid { get { return 0 < Price; } }
        /// <summary>
        /// A default Tick has field 0 and is empty. A Tick with a nonzero field and price 0 is
        /// neither empty nor valid.
        /// </summary>
        public bool IsEmpty { get { return 0 == Field; } }

        public bool Equals(Tick other)
        {
            // Decimal == compares values, so prices 1.0 and 1.00 count as equal.
            return m_field == other.m_field && m_price == other.m_price && m_volume == other.m_volume;
        }

        public override bool Equals(object obj)
        {
            return obj is Tick && Equals((Tick)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 can overflow; unchecked lets it wrap instead of throwing.
            unchecked
            {
                int hashCode = m_field.GetHashCode();
                hashCode = (hashCode * 397) ^ m_price.GetHashCode();
                hashCode = (hashCode * 397) ^ m_volume.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(Tick left, Tick right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Tick left, Tick right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return string.Format("Field: {0}, Price: {1}, Volume: {2}", m_field, m_price, m_volume);
        }
    }
}
