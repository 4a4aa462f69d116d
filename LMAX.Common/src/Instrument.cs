/*
 * Holds one trading instrument, built either as an id-only key or from an LMAX API order-book
 * instrument. Equality, ordering, hashing and the == and != operators all go by MyID alone, so two
 * instances with the same id but different names or prices compare equal and share a hash. Empty
 * is one shared instance with id 0 and no name. Only the constructors set the properties, and
 * Clone returns a memberwise copy.
 */
using System;

namespace LMAX.Common
{
    /// <summary>
    /// trading instrument; equal when the ids are equal
    /// </summary>
    [Serializable]
    public sealed class Instrument : IEntity<Instrument>, ICloneable<Instrument>, ICloneable
    {
        /// <summary>
        /// Shared by every caller of Empty; no member outside the constructors changes its
        /// properties.
        /// </summary>
        static readonly Instrument s_empty = new Instrument(0);

        /// <summary>
        /// key-only instance, for look-ups by id
        /// </summary>
        public Instrument(long _id)
        {
            MyID = _id;
        }

        public Instrument(Com.Lmax.Api.OrderBook.Instrument _instrument)
        {
            // Root takes the API symbol and Description repeats the name.
            MyID = _instrument.Id;
            Name = _instrument.Name;
            Root = _instrument.Symbol;
            Description = _instrument.Name;
            // Exchange is fixed to "LMAX" for every instrument built from the API.
            Exchange = "LMAX";
            Currency = _instrument.Currency;
            Asset = _instrument.AssetClass;
            // PriceScale receives the API tick size and BigPointValue the contract size; MinMove
            // is fixed at 1.
            PriceScale = _instrument.TickSize;
            BigPointValue = _instrument.ContractSize;
            MinMove = 1;
        }

        /// <summary>
        /// "not found": no name, id 0
        /// </summary>
        public static Instrument Empty { get { return s_empty; } }

        public long MyID { get; private set; }
        public string ID { get { return MyID.ToString(); } }
        public string Name { get; private set; }
        public string Root { get; private set; }
        public string Description { get; private set; }
        public string Exchange { get; private set; }
        public string Currency { get; private set; }
        /// <summary>
        /// CURRENCY, INDEX, COMMODITY or RATE
        /// </summary>
        public string Asset { get; private set; }
        /// <summary>
        /// tick size
        /// </summary>
        public decimal PriceScale { get; private set; }
        public decimal BigPointValue { get; private set; }
        public int MinMove { get; private set; }
        /// <summary>
        /// Ordinal, case-sensitive match; an id-only instance has a null Asset and gives false.
        /// </summary>
        public bool IsForex { get { return "CURRENCY" == Asset; } }

        public int CompareTo(Instrument other)
        {
            // A null other throws NullReferenceException here, unlike Equals, which returns false.
            return MyID.CompareTo(other.MyID);
        }

        public bool Equals(Instrument obj)
        {
            return !ReferenceEquals(null, obj) && obj.MyID == MyID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Instrument);
        }

        public override int GetHashCode()
        {
            return MyID.GetHashCode();
        }

        public static bool operator ==(Instrument left, Instrument right)
        {
            // The static Object.Equals gives true for two nulls and false for one null; otherwise
            // it calls the typed Equals through Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(Instrument left, Instrument right)
        {
            return !Equals(left, right);
        }

        public Instrument Clone()
        {
            // Shallow copy; every field is a string or value type.
            return (Instrument)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, MyID);
        }
    }
}
