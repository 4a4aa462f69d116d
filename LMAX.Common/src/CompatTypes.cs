/*
 * Carries market data between the LMAX API and the DataFeeds record types, and holds the
 * conversion helpers they share. Ticks (RTTick), order-book snapshots (DOMData) and historic bars
 * (Bar) are built from API events or from CSV lines parsed by Utils. They are then turned into
 * STick, SBar or SBarEx records, whose integer date and time come from Utils.DateTime2JulianDate.
 * HDataRequest describes a historic query and turns itself into an LMAX historic request, moving
 * its start back to a whole day or month first. Every incoming timestamp counts milliseconds from
 * the Unix epoch and becomes a UTC DateTime through Utils.Time_t2DateTime.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

using Com.Lmax.Api;
using Com.Lmax.Api.OrderBook;
using Com.Lmax.Api.Position;

using IxteTo.DataFeeds;

using LMAX.Common;


namespace LMAX.Common
{
    /// <summary>
    /// One price point stamped with its instrument and time. Sequential layout with 1-byte packing
    /// fixes the field order and removes padding. [Serializable] lets BinaryFormatter, as used in
    /// Utils.AsString, write it.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RTTick : IBarBase
    {
        public readonly Tick   Data;
        /// <summary>
        /// UTC time converted from the millisecond epoch value. A default(RTTick) holds
        /// DateTime.MinValue here, and Valid rejects that.
        /// </summary>
        public readonly DateTime TimeStamp;
        public readonly long   InstrumentID;

        /// <summary>
        /// Both constructors take the time as milliseconds since the Unix epoch, so 60000 gives one
        /// minute past the epoch.
        /// </summary>
        public RTTick(FieldType field, PricePoint point, long _time_stamp, long instrumentID)
        {
            Data         = new Tick(field, point);
            TimeStamp    = Utils.Time_t2DateTime(_time_stamp);
            InstrumentID = instrumentID;
        }

        /// <summary>
        /// Builds the tick from a raw price and volume; this is the path MakeFromStringTick uses
        /// for CSV rows.
        /// </summary>
        public RTTick(FieldType field, long _time_stamp, decimal price, decimal volume, long instrumentID)
        {
            Data         = new Tick(field, price, volume);
            TimeStamp    = Utils.Time_t2DateTime(_time_stamp);
            InstrumentID = instrumentID;
        }

        public override string ToString()
        {
            return string.Format("Data: {0}, TimeStamp: {1}, InstrumentID: {2}", Data, TimeStamp, InstrumentID);
        }

        //
        //  IBarBase 
        //
        public System.DateTime Time
        {
            get
            {
                return TimeStamp;
            }
        }
        
        public bool Valid
        {
            get
            {
                // The strict comparisons reject both DateTime.MinValue and DateTime.MaxValue. Only
                // inside that range does the tick's own Valid decide.
                if( DateTime.MinValue < Time && DateTime.MaxValue > Time )
                {
                    return Data.Valid;
                }

                return false;
            }
        }

        /// <summary>
        /// _is_rt picks the real-time or the historical status flag in RTTick2STick.
        /// </summary>
        public STick AsSTick( bool _is_rt )
        {
            return Utils.RTTick2STick(this, _is_rt);
        }
    }

    /// <summary>
    /// Order-book snapshot: ask and bid ladders, an optional last trade and a UTC time. The
    /// ProtoBuf member numbers 1 to 4 are the wire tags, so changing them stops existing serialized
    /// data from reading back correctly.
    /// </summary>
    [Serializable]
    [ProtoBuf.ProtoContract()]
    public sealed class DOMData
    {
        [ProtoBuf.ProtoMember(1)]
	    public Tick[] Asks;
        [ProtoBuf.ProtoMember(2)]
	    public Tick[] Bids;

        /// <summary>
        /// Private but serialized as member 3, so the last trade survives a round trip.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        Tick        m_last;
        [ProtoBuf.ProtoMember(4)]
        public System.DateTime TimeStamp;

        /// <summary>
        /// Maps each ask and bid PricePoint to a Tick, keeping the event's order. m_last keeps its
        /// default Tick when the event has no last traded price; when there is one, the trade tick
        /// gets a volume of 1.
        /// </summary>
        public DOMData(OrderBookEvent bookEvent)
        {
            Asks = bookEvent.AskPrices.ConvertAll<Tick>(delegate(PricePoint ppoint)
                                                        {
                                                            return new Tick(FieldType.ASK, ppoint);
                                                        }).ToArray();
            Bids = bookEvent.BidPrices.ConvertAll<Tick>(delegate(PricePoint ppoint)
                                                        {
                                                            return new Tick(FieldType.BID, ppoint);
                                                        }).ToArray();
            if ( bookEvent.HasLastTradedPrice )
            {
                m_last = new Tick(FieldType.TRADE, bookEvent.LastTradedPrice, 1);
            }
            TimeStamp = Utils.Time_t2DateTime(bookEvent.Timestamp);
        }

        /// <summary>
        /// Returns null when m_last reports IsEmpty, so callers test HasValue instead of reading a
        /// blank tick.
        /// </summary>
        public Tick? Last
        {
            get
            {
                Tick? l = null;
                if ( !m_last.IsEmpty )
                {
                    l = m_last;
                }

                return l;
            }
        }

        /// <summary>
        /// Leaves every field at its default, with Asks and Bids null, for serializers that create
        /// the object before filling it.
        /// </summary>
        public DOMData( )
        {
        }
        
        /// <summary>
        /// Writes one line per tick; a null sequence gives an empty string instead of throwing.
        /// </summary>
        static string Dump( IEnumerable<Tick> data )
        {
            if (null==data)
            {
                return string.Empty;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            foreach (Tick item in data)
            {
                builder.AppendLine(item.ToString());
            }

            return builder.ToString();
        }
        
        public int Depth
        {
            get
            {
                // Counts levels on both sides, so 5 asks and 3 bids give 8. If either array is
                // null the result is 0, even when the other array holds levels.
                if ( null!=Asks && null!=Bids )
                {
                    return Asks.Length + Bids.Length;
                }

                return 0;
            }
        }

        public override string ToString()
        {
            return string.Format("Asks: {0}, Bids: {1}, Last: {2}, TimeStamp: {3}", Dump(Asks), Dump(Bids), Last, TimeStamp);
        }
    }

    /// <summary>
    /// Historic data query. The instrument and field come from RTDataRequest, and this class adds a
    /// [From, To] range and a resolution. Expose and MakeRequest move From back before it reaches
    /// the API.
    /// </summary>
    [Serializable]
    public class HDataRequest : RTDataRequest
    {
        public HDataRequest( Instrument instrument, FieldType field, Resolution resolution, DateTime from, DateTime to ) : base(instrument, field)
    	{
            From  = from;
            To    = to;
            Resolution = resolution;
        }

        public DateTime From { get; set; }
        public DateTime To   { get; set; }
        public Resolution Resolution { get; set; }

        public string Hash
        {
            get
            {
                // Built from the base text and the resolution only, so requests that differ only
                // in From or To share a Hash.
                return string.Format("{0} Res: {1}", base.ToString(), Resolution);
            }
        }

        public bool IsTickRequest
        {
            get
            {
                return Resolution.eR_TICK==Resolution;
            }
        }

        public bool IsIntraday
        {
            get
            {
                // Tick and minute data count as intraday and day data does not. Hour, and any
                // other resolution, throws LMAXException, so Expose and MakeRequest throw for them
                // too.
                switch ( Resolution )
                {
                case Resolution.eR_TICK:
                case Resolution.eR_MINUTE:
                    return true;
                case Resolution.eR_DAY:
                    return false;
                case Resolution.eR_HOUR:
                default:
                    throw new LMAXException("unexpected resolution!");
                }
            }
        }

        /// <summary>
        /// Moves a start time back. For intraday data it becomes midnight of that day; otherwise it
        /// becomes the first of that month. A From of the 17th at 10:30 becomes the 17th at 00:00
        /// for minute bars and the 1st at 00:00 for day bars.
        /// </summary>
        private static DateTime ExposeDT(bool _intraday, DateTime _src)
        {
            if ( _intraday )
            {
                return _src.Date;
            }

            DateTime day = _src.Date;
            return new DateTime(day.Year, _src.Date.Month, 1);
        }

        public HDataRequest Expose
        {
            get
            {
                // Returns a new request whose From is moved back by ExposeDT and whose To is
                // unchanged; this object is not modified.
                return new HDataRequest(Instrument, Field, Resolution, ExposeDT(IsIntraday, From), To);
            }
        }

        public bool IsSubInterval( HDataRequest _other )
        {
            // True when this range contains _other's range, with both ends inclusive; equal ranges
            // count as contained.
            return From <= _other.From && To >= _other.To;
        }

        public Com.Lmax.Api.MarketData.IHistoricMarketDataRequest MakeRequest(long _instruct_id)
        {
            // Tick requests become top-of-book requests with no resolution or field option. Every
            // other resolution becomes an aggregate request for the single price side named by
            // Field. Both kinds ask for CSV and start at the moved-back From. Only ASK or BID
            // fields and minute or day resolutions get through the mappings; any other field or
            // resolution throws.
            if ( IsTickRequest )
            {
                return new Com.Lmax.Api.MarketData.TopOfBookHistoricMarketDataRequest(_instruct_id, 
                                                              Instrument.MyID, 
                                                              ExposeDT(IsIntraday, From), 
                                                              To,
                                                              Com.Lmax.Api.MarketData.Format.CSV);
            }

            return new Com.Lmax.Api.MarketData.AggregateHistoricMarketDataRequest(_instruct_id, 
                                                          this.Instrument.MyID, 
                                                          ExposeDT(IsIntraday, From),
                                                          To,
                                                          Utils.Resolution2Resolution(Resolution),
                                                          Com.Lmax.Api.MarketData.Format.CSV,
                                                          new Com.Lmax.Api.MarketData.Option[] { Utils.FieldType2Option(Field) });
        }

        public override string ToString()
        {
            return string.Format("{0}, [{1},{2}], Res: {3}", base.ToString(), From, To, Resolution);
        }

        public bool IntervalHit(DateTime time)
        {
            // Inclusive test of a time against [From, To].
            return Utils.IntervalHit(From, To, time);
        }
    }

    /// <summary>
    /// Historic OHLC bar with volumes and tick counts split into up, down and unchanged.
    /// TotalVolume and TotalTicks are sums worked out on each read and not stored, so they always
    /// match their parts.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Bar : IBarBase
    {
        //
        // Properties
        //
        public System.DateTime TimeStamp { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }

        public decimal UpVolume { get; set; }
        public decimal DownVolume { get; set; }
        public decimal UnchangedVolume { get; set; }
        public decimal TotalVolume { get { return UpVolume + DownVolume + UnchangedVolume; } }

        public decimal UpTicks { get; set; }
        public decimal DownTicks { get; set; }
        public decimal UnchangedTicks { get; set; }
        public decimal TotalTicks { get { return UpTicks + DownTicks + UnchangedTicks; } }

        public decimal OpenInterest { get; set; }
        
        //
        // Converters
        //
        public SBar AsSBar
        {
            get
            {
                // Prices become double and counts and volumes become float, which loses decimal
                // precision. The status always marks a closed historical bar.
                SBar sb = new SBar();
                Utils.DateTime2JulianDate(TimeStamp, out sb.Date, out sb.Time);

                sb.Open  = (double)Open;
                sb.High  = (double)High;
                sb.Low   = (double)Low;
                sb.Close = (double)Close;

                sb.TotalTicks     = (float)TotalTicks;
                sb.UpTicks        = (float)UpTicks;
                sb.DownTicks      = (float)DownTicks;
                sb.UnchangedTicks = (float)UnchangedTicks;

                sb.TotalVolume     = (float)TotalVolume;
                sb.UpVolume        = (float)UpVolume;
                sb.DownVolume      = (float)DownVolume;
                sb.UnchangedVolume = (float)UnchangedVolume;

                sb.Status = (int)(BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);

                return sb;
            }
        }

        public SBarEx AsSBarEx
        {
            get
            {
                // Same mapping as AsSBar plus OpenInterest; any field change made in one should
                // also be made in the other.
                SBarEx sb = new SBarEx();
                Utils.DateTime2JulianDate(TimeStamp, out sb.Date, out sb.Time);

                sb.Open  = (double)Open;
                sb.High  = (double)High;
                sb.Low   = (double)Low;
                sb.Close = (double)Close;

                sb.TotalTicks     = (float)TotalTicks;
                sb.UpTicks        = (float)UpTicks;
                sb.DownTicks      = (float)DownTicks;
                sb.UnchangedTicks = (float)UnchangedTicks;

                sb.TotalVolume     = (float)TotalVolume;
                sb.UpVolume        = (float)UpVolume;
                sb.DownVolume      = (float)DownVolume;
                sb.UnchangedVolume = (float)UnchangedVolume;

                sb.OpenInterest = (float)OpenInterest;
                sb.Status = (int)(BarStatus.eBS_BAR_CLOSE | BarStatus.eBS_HISTORICAL_DATA);

                return sb;
            }
        }


        public DateTime Time
        {
            get
            {
                return TimeStamp;
            }
        }

        public bool Valid
        {
            get
            {
                // Needs a time strictly inside the DateTime range and all four prices above zero.
                // Volumes and tick counts are not checked, so a bar with zero volume still counts
                // as valid.
                return DateTime.MinValue < Time && DateTime.MaxValue > Time
                    && (0<Open && 0<High && 0<Close && 0<Low);
            }
        }

        public override string ToString()
        {
            return string.Format("TimeStamp: {0}, Open: {1}, High: {2}, Low: {3}, Close: {4}, UpVolume: {5}, DownVolume: {6}, UnchangedVolume: {7}, UpTicks: {8}, DownTicks: {9}, UnchangedTicks: {10}, OpenInterest: {11}",
                                                                                                                        TimeStamp, Open, High, Low, Close, UpVolume, DownVolume, UnchangedVolume, UpTicks, DownTicks, UnchangedTicks, OpenInterest);
        }
    }

    /// <summary>
    /// Static helpers used by the types above. Their only shared state is the read-only epoch
    /// constant.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Signature that both MakeFromStringBar (T = Bar) and MakeFromStringTick (T = RTTick)
        /// match, so a CSV reader can take either parser.
        /// </summary>
        public delegate T TMakeFromStringBar<T>(string _line, FieldType _type, long _instr_id, Resolution _res, bool _is_forex);

        /// <summary>
        /// Parses one CSV bar. Column 0 is the epoch time in milliseconds, columns 1 to 4 are open,
        /// high, low and close, columns 5 to 7 are up, down and unchanged volume, and columns 8 to
        /// 10 are the matching tick counts. Fewer than 11 columns throws ApplicationException
        /// carrying the line; bad numbers throw from long.Parse or decimal.Parse.
        /// </summary>
        public static Bar MakeFromStringBar(string _line, FieldType _type, long _instr_id, Resolution _res, bool _is_forex)
        {
            string[] tokens = _line.Split(new char[]{','});
            if ( 11 > tokens.Length )
            {
                throw new ApplicationException(_line);
            }
            
            // Moves the time forward by one minute for minute bars and, for forex only, by one day
            // for day bars, so a minute row stamped 10:00 becomes 10:01. Other resolutions keep
            // the raw time.
            TimeSpan shift = TimeSpan.Zero;
            switch ( _res )
            {
            case Resolution.eR_DAY: if (_is_forex) shift = new TimeSpan(1, 0, 0, 0); break;
            case Resolution.eR_MINUTE: shift  = new TimeSpan(0, 0, 1, 0); break;
            }

            Bar bar = new Bar();

            bar.TimeStamp = Time_t2DateTime(long.Parse(tokens[0])) + shift;

            bar.Open  = MakePrice(tokens[1]);
            bar.High  = MakePrice(tokens[2]);
            bar.Low   = MakePrice(tokens[3]);
            bar.Close = MakePrice(tokens[4]);

            bar.UpVolume        = MakePrice(tokens[5]);
            bar.DownVolume      = MakePrice(tokens[6]);
            bar.UnchangedVolume = MakePrice(tokens[7]);

            bar.UpTicks        = MakePrice(tokens[8]);
            bar.DownTicks      = MakePrice(tokens[9]);
            bar.UnchangedTicks = MakePrice(tokens[10]);

            return bar;
        }

        /// <summary>
        /// Parses one CSV quote row with column 0 as the epoch time in milliseconds. At least 5
        /// columns are needed, even though only three are read for a given field.
        /// </summary>
        public static RTTick MakeFromStringTick(string _line, FieldType _type, long _instr_id, Resolution _res, bool _is_forex)
        {
            string[] tokens = _line.Split(new char[]{','});
            if ( 5 > tokens.Length )
            {
                throw new ApplicationException(_line);
            }
            
            // ASK reads price and volume from columns 3 and 4, and every other field reads columns
            // 1 and 2. For "t,1.1,5,1.2,7" an ASK tick gets 1.2 and 7, a BID tick 1.1 and 5.
            int off = FieldType.ASK == _type ? 2 : 0;
            return new RTTick( _type,
                               long.Parse(tokens[0]),
                               MakePrice(tokens[off+1]),
                               MakePrice(tokens[off+2]), 
                               _instr_id);
        }
        
        private static decimal MakePrice(string _str)
        {
            // The invariant format keeps '.' as the decimal point whatever the machine's culture,
            // so CSV values parse the same on every machine. Malformed text throws
            // FormatException.
            return decimal.Parse(_str, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Releases one reference held by a COM wrapper. Null and ordinary managed objects are
        /// skipped, so any value may be passed.
        /// </summary>
        public static void ReleaseComRef<T>(T _ptr)
        {
            if ( !Object.ReferenceEquals(null, _ptr) && Marshal.IsComObject(_ptr) )
            {
                Marshal.ReleaseComObject(_ptr);
            }
        }

        /// <summary>
        /// Drops the wrapper's reference count to zero at once, so the COM object can no longer be
        /// used through any other managed reference to it.
        /// </summary>
        public static void FinalReleaseComRef<T>(T _ptr)
        {
            if ( !Object.ReferenceEquals(null, _ptr) && Marshal.IsComObject(_ptr) )
            {
                Marshal.FinalReleaseComObject(_ptr);
            }
        }

        /// <summary>
        /// Like the by-value version, but also resets the caller's variable to default, so a later
        /// use fails at once instead of reaching a released wrapper.
        /// </summary>
        public static void FinalReleaseComRef<T>(ref T _ptr)
        {
            if ( !Object.ReferenceEquals(null, _ptr) && Marshal.IsComObject(_ptr) )
            {
                Marshal.FinalReleaseComObject(_ptr);
            }

            _ptr = default(T);
        }

        /// <summary>
        /// Releases one reference and then clears the caller's variable.
        /// </summary>
        public static void ReleaseComRef<T>(ref T _ptr)
        {
            ReleaseComRef<T>(_ptr);
            _ptr = default(T);
        }

        /// <summary>
        /// Splits a DateTime into the feed's integer date and time. jd is the OLE Automation day
        /// number truncated, and jt is the whole seconds since midnight. Noon on day 36526 gives jd
        /// 36526 and jt 43200; fractions of a second are dropped.
        /// </summary>
        public static void DateTime2JulianDate(DateTime adSource, out int jd, out int jt)
        {
            jd = (int) adSource.ToOADate();
            jt = (int) adSource.TimeOfDay.TotalSeconds;
        }

        public static DateTime JulianDate2DateTime(int _Date, int _Time)
        {
            // Reverses DateTime2JulianDate: 36526 and 43200 give OA date 36526.5, which is noon of
            // that day.
            return DateTime.FromOADate(_Date + _Time / 86400.0);
        }

        public static bool IsHistoryRequest(DateTime _from, DateTime _to)
        {
            // A range counts as history once its end is not in the future. DateTime comparison
            // ignores Kind, so _to must be in UTC for this to hold.
            return _to <= System.DateTime.UtcNow;
        }

        public static bool IsRTMode(int _Mode)
        {
            // Only the value 1 counts as real-time; every other value does not.
            return 1 == _Mode;
        }

        /// <summary>
        /// Writes the text to a new, uniquely named file in the temp folder and returns its
        /// FileInfo. The file is not deleted here, so the caller must remove it.
        /// </summary>
        public static System.IO.FileInfo CreateClientCfgFile(string _content)
        {
            string tmp_filename = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(tmp_filename, _content);

            return new System.IO.FileInfo(tmp_filename);
        }

        /// <summary>
        /// Unix epoch in UTC; every millisecond timestamp in this file is counted from it.
        /// </summary>
        private static readonly DateTime s_start_time_t = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
        /// <summary>
        /// The input is in milliseconds, not seconds: 86,400,000 gives one day after the epoch. The
        /// result has DateTimeKind.Utc, and values outside the DateTime range throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime Time_t2DateTime(long _time_t)
        {
            return s_start_time_t.AddMilliseconds(_time_t);
        }

        /// <summary>
        /// Lists the asset names for a symbol category: futures cover two names, while forex and
        /// cash share one. Any other category throws UnsupportedSymbolCategoryException.
        /// </summary>
        public static string[] Category2Asset(SymbolCategory category)
        {
            switch (category)
            {
            case SymbolCategory.eSC_FUTURE: return new string[] { "RATE", "COMMODITY" };
            case SymbolCategory.eSC_INDEX: return new string[] { "INDEX" };
            case SymbolCategory.eSC_FOREX:
            case SymbolCategory.eSC_CASH: return new string[] { "CURRENCY" };

            default: throw new UnsupportedSymbolCategoryException(category);
            }
        }

        /// <summary>
        /// Reverse mapping, case-sensitive. CURRENCY always comes back as forex and never as cash,
        /// so cash does not survive a round trip. An unknown name returns 255 cast to
        /// SymbolCategory instead of throwing, so callers must check the result.
        /// </summary>
        public static SymbolCategory Asset2Category(string asset)
        {
            switch (asset)
            {
            case "RATE":
            case "COMMODITY":
                return SymbolCategory.eSC_FUTURE;

            case "INDEX":
                return SymbolCategory.eSC_INDEX;

            case "CURRENCY":
                return SymbolCategory.eSC_FOREX;

            default:
                return (SymbolCategory)255;
            }
        }
        
        /// <summary>
        /// Maps by exact decimal value. Decimal equality ignores trailing zeros, so 0.50m matches
        /// 0.5m. Any unlisted value, however close, throws NotSupportedException.
        /// </summary>
        public static PriceScaleCodes PriceScale2PSCode(decimal priceScale)
        {
            if( 10000==priceScale ) return PriceScaleCodes.BASECODE_A;
            if( 1000==priceScale ) return PriceScaleCodes.BASECODE_B;
            if( 100==priceScale ) return PriceScaleCodes.BASECODE_C;
            if( 10==priceScale ) return PriceScaleCodes.BASECODE_D;
            if( 1==priceScale ) return PriceScaleCodes.BASECODE_E;
            if( 0.5m==priceScale ) return PriceScaleCodes.BASECODE_F;
            if( 0.25m==priceScale ) return PriceScaleCodes.BASECODE_G;
            if( 0.125m==priceScale ) return PriceScaleCodes.BASECODE_H;
            if( 0.1m==priceScale ) return PriceScaleCodes.BASECODE_I;
            if( 0.0625m==priceScale ) return PriceScaleCodes.BASECODE_J;
            if( 0.03125m==priceScale ) return PriceScaleCodes.BASECODE_K;
            if( 0.015625m==priceScale ) return PriceScaleCodes.BASECODE_L;
            if( 0.01m==priceScale ) return PriceScaleCodes.BASECODE_M;
            if( 0.001m==priceScale ) return PriceScaleCodes.BASECODE_N;
            if( 0.0001m==priceScale ) return PriceScaleCodes.BASECODE_O;
            if( 0.00001m==priceScale ) return PriceScaleCodes.BASECODE_P;
            if( 0.000001m==priceScale ) return PriceScaleCodes.BASECODE_W;
            if( 0.0078125m==priceScale ) return PriceScaleCodes.BASECODE_Q;
            if( 0.003773584905660377358490566m==priceScale ) return PriceScaleCodes.BASECODE_R;

            throw new NotSupportedException(string.Format("Unsupported price scale {0}", priceScale));
        }
        
        
        /// <summary>
        /// Copies time, price and volume into the feed's tick record. Price becomes double and
        /// volume float. The status always has the closed flag plus either the real-time or the
        /// historical flag.
        /// </summary>
        public static STick RTTick2STick(RTTick data, bool _is_rt)
        {
            STick rtTick = new STick();
            Utils.DateTime2JulianDate(data.TimeStamp, out rtTick.Date, out rtTick.Time);

            rtTick.Price  = (double)data.Data.Price;
            rtTick.Volume = (float)data.Data.Volume;
            
            rtTick.Status = (int)(BarStatus.eBS_BAR_CLOSE | (_is_rt ? BarStatus.eBS_REAL_TIME_DATA : BarStatus.eBS_HISTORICAL_DATA));
            
            return rtTick;
        }
        
        public static STick[] RTTicks2STicks(RTTick[] data, bool _is_rt)
        {
            // Converts element by element, keeping order and length. An empty array gives an empty
            // result, and a null array throws.
            STick[] array = new STick[data.Length];
            int c = 0;
            foreach ( RTTick tick in data )
            {
                array[c++] = RTTick2STick(tick, _is_rt);
            }
            
            return array;
        }

        public static FieldType DFField2FieldType(int field)
        {
            // Two codes map to BID and one maps to ASK; any other code throws
            // NotSupportedException.
            switch ( field )
            {
            case 200:
            case 201: return FieldType.BID;
            case 202: return FieldType.ASK;

            default: throw new NotSupportedException(string.Format("unknown field {0}", field));
            }
        }
        
        public static Com.Lmax.Api.MarketData.Option FieldType2Option( FieldType field )
        {
            // Only the two quote sides have an API option. TRADE or any other field throws, so
            // MakeRequest also fails for such fields on non-tick requests.
            switch ( field )
            {
            case FieldType.ASK: return Com.Lmax.Api.MarketData.Option.ASK;
            case FieldType.BID: return Com.Lmax.Api.MarketData.Option.BID;

            default: throw new NotSupportedException(string.Format("unsupported field type {0}", field));
            }
        }

        public static OrderCategory OrderType2Category(Com.Lmax.Api.Order.OrderType type)
        {
            // Both limit types map to Limit and the chart stop maps to Stop. The market,
            // protected-market, swipe and mobile-trader types map to Market. Any unlisted type
            // throws NotSupportedException.
            switch (type)
            {
            case Com.Lmax.Api.Order.OrderType.LIMIT_ORDER_MOBILE_TRADER:
            case Com.Lmax.Api.Order.OrderType.LIMIT_ORDER_CHART:
                return OrderCategory.Limit;

            case Com.Lmax.Api.Order.OrderType.STOP_ORDER_CHART:
                return OrderCategory.Stop;

            case Com.Lmax.Api.Order.OrderType.MARKET_ORDER:
            case Com.Lmax.Api.Order.OrderType.MARKET_WITH_PROTECTION_ORDER:
            case Com.Lmax.Api.Order.OrderType.MARKET_ORDER_PRICE_WITH_PROTECTION_NOT_AVAILABLE:

            case Com.Lmax.Api.Order.OrderType.ORDER_TYPE_CHART_SWIPE:
            case Com.Lmax.Api.Order.OrderType.ORDER_TYPE_MOBILE_TRADER1:
            case Com.Lmax.Api.Order.OrderType.ORDER_TYPE_MOBILE_TRADER2:
            case Com.Lmax.Api.Order.OrderType.ORDER_TYPE_MOBILE_TRADER3:

                return OrderCategory.Market;

            default: throw new NotSupportedException(string.Format("Unknown order category {0}", type));
            }
        }
        
        public static string OrderID2String(long _id, long _instrument_id)
        {
            // Packs an order id and its instrument id into one key: 42 and 7 give "42|7".
            // String2OrderID reverses this.
            return string.Format("{0}|{1}", _id, _instrument_id);
        }

        public static void String2OrderID(string _str, out long _id, out long _instrument_id)
        {
            // Splits on '|'. Anything other than exactly two parts fails the Trace.Assert, and
            // non-numeric parts throw FormatException from long.Parse.
            string[] array =  _str.Split(new char[]{'|'});

            System.Diagnostics.Trace.Assert( 2==array.Length );

            _id = long.Parse(array[0]);
            _instrument_id = long.Parse(array[1]);
        }
        
        public static Com.Lmax.Api.MarketData.Resolution Resolution2Resolution( Resolution resolution )
        {
            // Goes through the int overload so both entry points share one switch.
            return Resolution2Resolution((int)resolution);
        }
        
        public static Com.Lmax.Api.MarketData.Resolution Resolution2Resolution( int resolution )
        {
            // Only minute and day have an API equivalent; tick, hour and other values throw
            // NotSupportedException.
            switch ( (Resolution)resolution ) 
            {
            case Resolution.eR_MINUTE: return Com.Lmax.Api.MarketData.Resolution.MINUTE;
            case Resolution.eR_DAY: return Com.Lmax.Api.MarketData.Resolution.DAY;

            default: throw new NotSupportedException(string.Format("Unsupported resolution {0}", (Resolution)resolution));
            }
        }

        public static bool IntervalHit(DateTime from, DateTime to, DateTime dateTime)
        {
            // Inclusive at both ends, so a time equal to from or to counts as a hit.
            return from <= dateTime && dateTime <= to;
        }
        
        /// <summary>
        /// Average open price per unit: OpenCost / OpenQuantity / BigPointValue. Cost 150000,
        /// quantity 10 and big point value 10000 give 1.5. A zero open quantity returns 0 before
        /// the division is reached.
        /// </summary>
        public static double AvgPrice(Com.Lmax.Api.Position.PositionEvent _pos, Instrument _instr)
        {
            if ( 0== _pos.OpenQuantity ) return 0.0;
            return (double)(_pos.OpenCost/_pos.OpenQuantity/_instr.BigPointValue);
        }
        
        /// <summary>
        /// Factory for the value that the second GetOrInsert inserts; it is called only when the
        /// key is missing.
        /// </summary>
        public delegate TValue TValueCreator<TValue>();

        /// <summary>
        /// Returns the stored value and inserts one on a miss. For value types default(TValue) is
        /// not null and is stored as it is; for reference types the null default is replaced by new
        /// TValue().
        /// </summary>
        public static TValue GetOrInsert<TKey, TValue>(Dictionary<TKey, TValue> _dictionary, TKey _key) where TValue : new()
        {
            TValue value;
            if ( !_dictionary.TryGetValue(_key, out value) )
            {
                
                value = default(TValue); if ( null==value ) value = new TValue();
                _dictionary.Add(_key, value);
            }

            return value;
        }

        /// <summary>
        /// Extension form that builds a missing value with _creator. Whatever it returns, null
        /// included, is stored and returned. If the creator throws, the dictionary is left
        /// unchanged.
        /// </summary>
        public static TValue GetOrInsert<TKey, TValue>(this Dictionary<TKey, TValue> _dictionary, TKey _key, TValueCreator<TValue> _creator)
        {
            TValue value;
            if ( !_dictionary.TryGetValue(_key, out value) )
            {
                value = _creator();
                _dictionary.Add(_key, value);
            }

            return value;
        }

        /// <summary>
        /// Last and First index the collection directly, so an empty one throws an out-of-range
        /// exception instead of returning a default.
        /// </summary>
        public static T Last<T>(T[] _this)
        {
            return _this[_this.Length - 1];
        }

        public static T Last<T>(IList<T> _this)
        {
            return _this[_this.Count - 1];
        }

        public static T First<T>(T[] _this)
        {
            return _this[0];
        }

        public static bool Empty(ICollection _this)
        {
            // True for a count of zero; a null collection throws NullReferenceException.
            return 0==_this.Count;
        }

        public static T First<T>(IList<T> _this)
        {
            return _this[0];
        }

        public static T[] ToArray<T>(ICollection<T> _this)
        {
            // Copies into a new array sized to Count as read at the time of the call.
            T[] array = new T[_this.Count];
            _this.CopyTo(array, 0);
            return array;
        }

        static public System.DayOfWeek Add(System.DayOfWeek _this, int _offset)
        {
            // Moves the day forward modulo 7: Saturday (6) plus 2 gives 8 % 7 = 1, which is
            // Monday.
            return (System.DayOfWeek)(((int)_this + _offset) % 7);
        }

        /// <summary>
        /// Disposes the timer and waits up to _timeout milliseconds for callbacks already queued to
        /// finish; a null timer is skipped. With an infinite timeout it must not be called from
        /// inside that timer's own callback, because the wait could never end.
        /// </summary>
        public static void DisposeTimer(System.Threading.Timer timer, int _timeout)
        {
            if ( null==timer ) return;

            System.Threading.AutoResetEvent event_wait = new System.Threading.AutoResetEvent(false);
            timer.Dispose(event_wait);
            // Closed only once signalled: after a timeout the timer may still signal it.
            if (event_wait.WaitOne(_timeout, false))
                event_wait.Close();
        }

        public static void DisposeTimer(System.Threading.Timer timer)
        {
            // Blocks with no time limit until the timer's callbacks have completed.
            DisposeTimer(timer, System.Threading.Timeout.Infinite);
        }


        /// <summary>
        /// Reverses AsString by decoding base64 and deserializing with BinaryFormatter. Bad base64
        /// throws FormatException, and a payload of another type throws InvalidCastException at the
        /// cast.
        /// </summary>
        public static T FromString<T>(string _str)
        {
            using ( var stream = new System.IO.MemoryStream(System.Convert.FromBase64String(_str)) )
            {
                return (T)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
            }
        }

        /// <summary>
        /// Serializes with BinaryFormatter and encodes the bytes as base64 text. _obj and every
        /// object it references must be marked [Serializable], as the types declared in this file
        /// are.
        /// </summary>
        public static string AsString<T>(T _obj)
        {
            using ( var stream = new System.IO.MemoryStream() )
            {
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, _obj);
                return System.Convert.ToBase64String(stream.ToArray());
            }
        }

    	/// <summary>
    	/// MarshalByRefObject base for remoting objects that must not be collected when their lease
    	/// runs out.
    	/// </summary>
    	[System.Runtime.InteropServices.ComVisible(true)]
        public class MarshalByRefObjectInfiniteLifeTime : System.MarshalByRefObject
        {
            public override object InitializeLifetimeService()
            {
                System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)
                                    base.InitializeLifetimeService();
    
                // A zero initial lease time makes the lease never expire, so the object lives as
                // long as its app domain. The lease can only be changed here, before it becomes
                // active.
                lease.InitialLeaseTime = TimeSpan.Zero;
                return lease;
            }
        }

    }
}
