// Stand-in for the charting host's data-feed interop (FenraDorProxy.interop): the interfaces a
// data feed implements, those the host implements for it, the data records, and the helpers
// that lay records out as the host reads them. Only the members this project uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using IxteTo.DataFeeds;

namespace FenraDorProxy.interop
{
    #region implemented by the data feed
    public interface ItsSupplier
    {
        void ShowProperties(int Datafeed);
        void AdviseConnectionsStatus(int Datafeed, object pSink);
        void UnadviseConnectionsStatus(int Datafeed, object pSink);
        void IsProvide(int Mode, int Symbol, int Category, int ResolutionSize, int Resolution, int Field, out int pVal);
        void Advise(object pSink);
        void Unadvise();
        void AdviseTransaction(int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize, int Resolution,
                               int Field, int Exchange, string ExchangeName, int StartDate, int StartTime, int FinishDate, int FinishTime, string Sessions,
                               string SessionsTimeZoneInformation, string ExchangeTimeZoneInformation);
        void UnadviseTransaction(int Id);
        void GetResolutions(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int Exchange, string ExchangeName, out object Answer);
        void GetResolutionSizes(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int Resolution, int Exchange, string ExchangeName, out object Answer);
        void GetFields(int Mode, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize, int Resolution, int Exchange, string ExchangeName, out object Answer);
        void AdviseStatusLine(int Id, int Datafeed, int Symbol, string SymbolName, string Description, int Category, int ResolutionSize, int Resolution, int Field,
                              int Exchange, string ExchangeName, string Sessions, string SessionsTimeZoneInformation);
        void UnadviseStatusLine(int Id);
        void IsProvideAddingSymbols(out int pVal);
        void DoAddingSymbols(int Datafeed, object Portfolio);
        int CanSaveToStorage();
        int CanReadFromStorage();
        string Name { get; }
        string ShortName { get; }
        string Description { get; }
        string Version { get; }
        string Vendor { get; }
        int ConnectionsNumber { get; }
        int ProvideStatusLine { get; }
        int IsAscDataFeed { get; }
        string get_ConnectionName(int Index);
    }

    public interface ItsSymbolListSupplier
    {
        void AdviseSymbolList(object pSink);
        void UnadviseSymbolList();
        void AdviseSymbolListTransaction(int Id, object Fields, object FieldValues);
        void UnadviseSymbolListTransaction(int Id);
        void IsAllSymbolsLookupSupported(string Category);
        void IsFilterFieldSupported(string Category, string Field);
        void IsFilterSupported(string Category, object Fields);
        void IsMaskLookupSupported(string Category);
        void IsShortSymbolNames(string Category);
        void IsSymbolCategorySupported(string Category);
    }

    public interface ItsSupplierDOM
    {
        void SubscribeDOM(object pSink, SDOMRequest DOMRequest);
        void UnsubscribeDOM(int TransactionId);
    }

    public interface IFenraDorIniter
    {
        void Initialize(object host);
        void UnInitialize();
    }
    #endregion

    #region implemented by the host
    public interface ItsSupplierListener
    {
        void DataChanged(int Id, byte[] Data);
        /// <summary>mode 0 history, 1 real time; status 1 ok, 3 symbol not found</summary>
        void Status(int Id, int Mode, int Date, int Time, int Status);
        void Update(int Id);
        void Complete(int Id);
    }

    public interface ItsStatusLineListener
    {
        /// <summary>row 0 holds StatusLineFields, row 1 the values</summary>
        void StatusLine(int Id, object[,] Fields);
    }

    public interface ItsDOMListener
    {
        void UpdateDOM(int TransactionId, SDOMRow[] Rows);
    }

    public interface ItsSymbolListSupplierListener
    {
        void DataChanged(int Id, byte[] Data);
        void StatusChanged(int Id, int Status, string Text);
    }

    public interface ItsConnectionsListener
    {
    }

    public interface ILogWriter
    {
        void Initialize(string Kind, string Name);
        void LogText(string Text);
    }
    #endregion

    #region records
    public struct SDOMRequest
    {
        public int TransactionId;
        public string SymbolName;
    }

    public enum EDOMOperation
    {
        EDOMOperationAdd = 1,
        EDOMOperationUpdate,
        EDOMOperationDelete,
    }

    [Flags]
    public enum EDOMFlags
    {
        EDOMFlagAsk = 1,
        EDOMFlagAskSize = 2,
        EDOMFlagTimeAsk = 4,
        EDOMFlagBid = 8,
        EDOMFlagBidSize = 16,
        EDOMFlagTimeBid = 32,
        EDOMFlagBestAsk = 128,
        EDOMFlagBestBid = 256,
    }

    public struct SDOMRow
    {
        public EDOMOperation Operation;
        public double Ask;
        public double BestAsk;
        public float AskSize;
        public DateTime AskTime;
        public double Bid;
        public double BestBid;
        public float BidSize;
        public DateTime BidTime;
        public int Flags;
    }

    public enum StatusLineFields
    {
        CurrentNetPosition,
        CurrentUnrealizedPL,
        DailyHigh,
        DailyLow,
        PrevClose,
        Last,
        BestBid,
        BestBidSize,
        BestAsk,
        BestAskSize,
        LastTime,
    }

    public struct SymbolInfo
    {
        public string Name;
        public SymbolCategory Category;
        public string Root;
        public string Description;
        public string Exchange;
        public DateTime Expiry;
        public string Currency;
        public PriceScaleCodes PriceScale;
        public double BigPointValue;
        public double MinMove;
    }
    #endregion

    #region helpers
    /// <summary>
    /// bars and ticks as the host reads them: the raw image of the array
    /// </summary>
    public static class BarsPack
    {
        public static byte[] Bars2Bytes<T>(T[] _bars) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] res = new byte[size * _bars.Length];
            GCHandle handle = GCHandle.Alloc(res, GCHandleType.Pinned);
            try
            {
                for (int i = 0; i < _bars.Length; i++)
                    Marshal.StructureToPtr(_bars[i], handle.AddrOfPinnedObject() + i * size, false);
            }
            finally
            {
                handle.Free();
            }
            return res;
        }

        public static T[] Bytes2Bars<T>(byte[] _data) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            T[] res = new T[_data.Length / size];
            GCHandle handle = GCHandle.Alloc(_data, GCHandleType.Pinned);
            try
            {
                for (int i = 0; i < res.Length; i++)
                    res[i] = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject() + i * size, typeof(T));
            }
            finally
            {
                handle.Free();
            }
            return res;
        }
    }

    /// <summary>
    /// symbol infos as the host reads them: a count, then each record's fields in order
    /// </summary>
    public static class SymbolInfoPack
    {
        public static SymbolInfo CreateSymbolInfo(string _name, SymbolCategory _category, string _root, string _description, string _exchange,
                                                  DateTime _expiry, string _currency, PriceScaleCodes _price_scale, double _big_point_value, double _min_move)
        {
            return new SymbolInfo
            {
                Name = _name, Category = _category, Root = _root, Description = _description, Exchange = _exchange,
                Expiry = _expiry, Currency = _currency, PriceScale = _price_scale, BigPointValue = _big_point_value, MinMove = _min_move,
            };
        }

        public static byte[] SymbolInfo2Bytes(SymbolInfo[] _infos)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                w.Write(_infos.Length);
                foreach (SymbolInfo si in _infos)
                {
                    w.Write(si.Name ?? ""); w.Write((int)si.Category); w.Write(si.Root ?? ""); w.Write(si.Description ?? "");
                    w.Write(si.Exchange ?? ""); w.Write(si.Expiry.ToBinary()); w.Write(si.Currency ?? ""); w.Write((int)si.PriceScale);
                    w.Write(si.BigPointValue); w.Write(si.MinMove);
                }
                w.Flush();
                return stream.ToArray();
            }
        }

        public static SymbolInfo[] Bytes2SymbolInfo(byte[] _data)
        {
            using (var r = new BinaryReader(new MemoryStream(_data)))
            {
                var res = new SymbolInfo[r.ReadInt32()];
                for (int i = 0; i < res.Length; i++)
                    res[i] = CreateSymbolInfo(r.ReadString(), (SymbolCategory)r.ReadInt32(), r.ReadString(), r.ReadString(), r.ReadString(),
                                              DateTime.FromBinary(r.ReadInt64()), r.ReadString(), (PriceScaleCodes)r.ReadInt32(), r.ReadDouble(), r.ReadDouble());
                return res;
            }
        }
    }

    /// <summary>
    /// the host's names of the symbol categories
    /// </summary>
    public static class SymbolCategory2String
    {
        static readonly Dictionary<SymbolCategory, string> s_names = new Dictionary<SymbolCategory, string>
        {
            { SymbolCategory.Futures, "Futures" },
            { SymbolCategory.Stocks, "Stocks" },
            { SymbolCategory.IndicesCFD, "IndicesCFD" },
            { SymbolCategory.Forex, "Forex" },
            { SymbolCategory.Cash, "Cash" },
        };

        public static string ToString(SymbolCategory _category)
        {
            return s_names[_category];
        }

        public static SymbolCategory FromString(string _name)
        {
            foreach (var pair in s_names)
                if (pair.Value == _name)
                    return pair.Key;
            return (SymbolCategory)255;
        }
    }
    #endregion
}
