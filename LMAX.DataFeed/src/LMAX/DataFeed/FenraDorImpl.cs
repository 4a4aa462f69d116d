/*
 * Implements a data-feed supplier that a charting host drives through COM-style calls. It answers
 * capability queries, resolves symbol names to instruments through the server proxy's symbology,
 * and turns each advised history, realtime, depth-of-market and status-line request into a
 * transaction. TransactionsPool keys transactions by RequestID, which is the formatted text of
 * their parameters, so host ids that ask for identical data share one upstream subscription, and
 * only the last removal disposes it. Server data is queued on m_call_backs, where the transactions
 * unpack, filter or convert it and push it to the host sink. Symbology access requires a logged-in
 * connection, and Advise must store the sink before any transaction reports through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using LMAX.Common;
using LMAX.Server.Proxy;
using IxteTo.ActiveObject;
using IxteTo.DataFeeds;
using FenraDorProxy.interop;
using Packer = LMAX.Common.Packer;

namespace LMAX.DataFeed
{
    
    /// <summary>
    /// A single object serves as the supplier, the symbol-list supplier and the DOM supplier, so
    /// all three share one server proxy, one callback queue and one transaction pool.
    /// </summary>
    public class FenraDorImpl : ItsSupplier, ItsSymbolListSupplier, ItsSupplierDOM, IDisposable, IFenraDorIniter
    {
    
         #region Common
        /// <summary>
        /// These are returned unchanged by the Name, ShortName, Description, Version and Vendor
        /// properties further down.
        /// </summary>
        private const string m_Name = "DORSANIX";
        private const string m_ShortName = "LM";
        private const string m_Description = "DORSANIX DataFeed for MultiCharts";
        private const string m_Version = "1.0.0.1";
        private const string m_Vendor = "Example Vendor";

        /// <summary>
        /// These are field names that AdviseSymbolListTransaction looks up by position in its
        /// Fields array. SL_SYMBOL supplies the filter mask and SL_CATEGORY supplies the category.
        /// </summary>
        private const string SL_SYMBOL = "SYMBOL_NAME";
        private const string SL_EXCHANGE = "EXCHANGE";
        private const string SL_CATEGORY = "SEC_TYPE";
		private const string SL_EMPTYVALUE = "EMPTY_VALUE";
        internal const Int32 StatusLineMask = 527291;

        /// <summary>
        /// These host listeners are set by the Advise methods and released through
        /// Utils.FinalReleaseComRef by the matching Unadvise calls. Advise stores the same object
        /// in m_sink and m_status_sink.
        /// </summary>
        private ItsSupplierListener m_sink = null;
        private ItsStatusLineListener m_status_sink = null;
        private ItsConnectionsListener m_conn_status_sink = null;
        private ItsSymbolListSupplierListener m_sym_list_sink = null;
        ILogWriter m_log_writer = null;

        /// <summary>
        /// this is local service implementation
        /// </summary>
        protected LMAXServerProxy m_service = null;

        /// <summary>
        /// This owns every live transaction. It is created in the constructor and is the first
        /// thing disposed in Dispose.
        /// </summary>
        private readonly TransactionsPool m_transactions;
        /// <summary>
        /// Every server callback and every log line is queued here through DoAsync, so sink and
        /// log-writer calls run from queued work items rather than on the thread that delivered the
        /// data.
        /// </summary>
        private readonly ActiveObject m_call_backs;
        /// <summary>
        /// Dispose sets this once. Queued work items, such as the unknown-symbol delay, check it
        /// and return early.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// This is a virtual hook. The base version shows nothing and returns false, and
        /// ShowProperties ignores the result and always passes topmost as false.
        /// </summary>
        protected virtual Boolean ShowPropertiesImpl(Boolean topmost)
        {
            return false;
        }

        public void ShowProperties(Int32 Datafeed)
        {
            ShowPropertiesImpl(false);
        }

        /// <summary>
        /// Any earlier listener is released before the new one is stored, so repeated advises keep
        /// at most one reference. The cast throws InvalidCastException if pSink is not an
        /// ItsConnectionsListener.
        /// </summary>
        public  void AdviseConnectionsStatus(Int32 Datafeed, Object pSink)
        {
            Utils.FinalReleaseComRef(ref m_conn_status_sink);
            m_conn_status_sink = (ItsConnectionsListener)pSink;
        }
        
        /// <summary>
        /// This releases whatever listener is stored, without comparing it to pSink.
        /// </summary>
        public  void UnadviseConnectionsStatus(Int32 Datafeed, Object pSink)
        {
            Utils.FinalReleaseComRef(ref m_conn_status_sink);
        }

        

        /// <summary>
        /// The answer goes back through pVal: 1 means supported and 0 means not. Realtime mode
        /// accepts only tick resolution of size 1. History mode, while SupportHistory holds,
        /// accepts tick, minute and day of size 1. For example, history minute bars of size 5 give
        /// 0, while size 1 gives 1.
        /// </summary>
        public  void IsProvide(Int32 _Mode, Int32 Symbol, Int32 _Category, Int32 ResolutionSize, Int32 _Resolution, Int32 _Field, out Int32 pVal)
        {
            // The default is unsupported, so every early return answers 0.
            pVal = 0;
            if (Utils.IsRTMode(_Mode))
            {
                Resolution _resolution = (Resolution)_Resolution;
                if (Resolution.ResolutionTick != _resolution)
                {
                    return ;
                }
                pVal = 1 == ResolutionSize ? 1 : 0;
                return;
            }

            if (!SupportHistory)
            {
                return;
            }

            switch ((Resolution)_Resolution)
            {
                case Resolution.ResolutionTick:
                case Resolution.ResolutionMinute:
                case Resolution.ResolutionDay:
                    pVal = 1 == ResolutionSize ? 1 : 0;
                    return;
            }
        }

        /// <summary>
        /// This is fixed to true. IsProvide and GetResolutions both consult it, so changing it
        /// removes every history resolution from both answers.
        /// </summary>
        private Boolean SupportHistory
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Failures are swallowed, whether the host object is not an ILogWriter or Initialize
        /// fails. If the cast failed, the writer stays unset and do_log_text skips every line.
        /// </summary>
        private void InitLog(Object pLogger)
        {
            try
            {
                m_log_writer = (ILogWriter)pLogger;
                m_log_writer.Initialize("TSSupplier", m_Name);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The same pSink is stored as both the supplier listener and the status-line listener, so
        /// it must implement both interfaces or a cast throws. Transactions later reach it through
        /// Sink. OnAdvise runs only after the sink is in place.
        /// </summary>
        public  void Advise(Object pSink)
        {
            Utils.FinalReleaseComRef(ref m_sink);
            m_sink = (ItsSupplierListener)pSink;
            m_status_sink = (ItsStatusLineListener)pSink;
            OnAdvise();
        }

        /// <summary>
        /// OnUnadvise disposes the server proxy first; the log writer and the sinks are released
        /// afterwards.
        /// </summary>
        public  void Unadvise()
        {
            OnUnadvise();
            Utils.FinalReleaseComRef(ref m_log_writer);
            Utils.FinalReleaseComRef(ref m_status_sink);
            Utils.FinalReleaseComRef(ref m_sink);
        }
        /// <summary>
        /// The text is captured in the queued delegate, so callers on any thread never touch the
        /// log writer directly.
        /// </summary>
        protected void LogText(String s)
        {
            m_call_backs.DoAsync(delegate { do_log_text(s); });
        }

        /// <summary>
        /// The null check is needed because Unadvise can release the writer after a line was
        /// queued, and InitLog may never have set it.
        /// </summary>
        private void do_log_text(String s)
        {
            if (null != m_log_writer)
            {
                m_log_writer.LogText(s);
            }
        }


        /// <summary>
        /// This converts the host's Julian start and finish into DateTime values and lets
        /// Utils.IsHistoryRequest decide the kind of request. FindInstrument gets mode 0 for
        /// history and mode 1 for realtime, the same values later sent in Status calls. Either way,
        /// the pool creates a transaction or adds Id to one that already serves identical
        /// parameters.
        /// </summary>
        public  void AdviseTransaction(Int32 Id, Int32 Datafeed, Int32 Symbol, String SymbolName, String _Description, Int32 _Category, Int32 ResolutionSize, Int32 _Resolution,
                                       Int32 _Field, Int32 Exchange, String ExchangeName, Int32 StartDate, Int32 StartTime, Int32 FinishDate, Int32 FinishTime, String Sessions, 
                                       String SessionsTimeZoneInformation, String ExchangeTimeZoneInformation)
        {
            DateTime from = Utils.JulianDate2DateTime(StartDate, StartTime);
            DateTime to = Utils.JulianDate2DateTime(FinishDate, FinishTime);

            bool hr = Utils.IsHistoryRequest(from, to);
            Instrument _symbol = FindInstrument(SymbolName, Id, hr ? 0 : 1);

            if(hr)
            {
                LogText(string.Format("Process history transaction {2} [{0}, {1}] for {3}", from, to, Id, _symbol));
                try
                {
                    // An LMAXException raised while the pool builds or starts the transaction is
                    // rethrown as a COMException with the server's message.
                    m_transactions.AddTransaction(Id, new HistoryTransactionParams(_symbol, Utils.DFField2FieldType(_Field), _Resolution, from, to));
                }
                catch (LMAXException _ex)
                {
                    throw new COMException(_ex.Message, 0);
                }
            }
            else
            {
                LogText(string.Format("Process realtime transaction {2} [{0}, {1}] for {3}", from, to, Id, _symbol));
                // Realtime keeps only the finish time; RTTransaction completes each id once a tick
                // arrives later than that time.
                m_transactions.AddTransaction(Id, new RTTransactionParams(_symbol, Utils.DFField2FieldType(_Field), to));
            }
        }

        /// <summary>
        /// The name is resolved through Symbology, which already throws a COMException when the
        /// connection is not logged in. An LMAXException from the lookup becomes a COMException
        /// with its message. An unknown name ends in a thrown COMException rather than a returned
        /// value.
        /// </summary>
        private Instrument FindInstrument(String SymbolName, Int32 Id, Int32 _mode)
        {
            Instrument _symbol;
            try
            {
                _symbol = Symbology.GetByName(SymbolName);
            }
            catch (LMAXException _ex)
            {
                throw new COMException(_ex.Message, 0);
            }
            if (_symbol == Instrument.Empty)
            {
                LogText(string.Format("Instrument {0} for transaction {1} not found", SymbolName, Id));
                // Unknown symbol: the call throws now. After the platform has had about 100 ms of
                // message pumping to register the full name, the transaction is reported with
                // status eCS_No_SYMBOL on the callback thread.
                TVoidFunc _lamda = delegate
                                       {
                                           // The queued work can run after Dispose, so it returns
                                           // before touching m_sink.
                                           if (disposed)
                                           {
                                               return;
                                           }

                                           // At this point C# adapter doesn't know enough information to determine symbol full name, 
                                           // datafeed dispatcher needs full name. So C# adapter just goes wait cycle 
                                           // waiting for full name to appear in the dispatcher.

                                           Int32 j;
                                           for (j = 0; j < 100; j++)
                                           {
                                               System.Threading.Thread.Sleep(1);
                                               Application.DoEvents();
                                           }
                                           // This is checked again because the adapter may have
                                           // been disposed during the message-pumping wait.
                                           if (disposed)
                                           {
                                               return;
                                           }
                                           Int32 startdate;
                                           Int32 starttime;

                                           // The Status call carries the current UTC time in
                                           // Julian form and the mode chosen by the caller: 0 for
                                           // history, 1 for realtime.
                                           Utils.DateTime2JulianDate(DateTime.UtcNow, out startdate, out starttime);
                                           m_sink.Status(Id, _mode, startdate, starttime, (Int32)ConnectionStatus.eCS_No_SYMBOL);
                                       };
                AsyncCall(_lamda);
                throw new COMException("", 0);
            }
            return _symbol;
        }

        /// <summary>
        /// The pool traces and swallows unknown ids, so unadvising the same id twice does not throw
        /// to the host.
        /// </summary>
        public  void UnadviseTransaction(Int32 Id)
        {
            m_transactions.RemoveTransaction(Id);
        }
        
       public void GetResolutions(Int32 _Mode, Int32 Datafeed, Int32 Symbol, String SymbolName, String _Description, Int32 _Category, Int32 Exchange, String ExchangeName, out Object Answer)
        {
            // In step with the resolutions accepted in IsProvide.
            Answer = Utils.IsRTMode(_Mode) ? (Object)new UInt32[] { (UInt32)Resolution.ResolutionTick }
                : (SupportHistory ? (Object)new UInt32[] { (UInt32)Resolution.ResolutionTick, (UInt32)Resolution.ResolutionMinute, (UInt32)Resolution.ResolutionDay } : null);
        }

        public void GetResolutionSizes(Int32 Mode, Int32 Datafeed, Int32 Symbol, String SymbolName, String _Description, Int32 Category, Int32 Resolution, Int32 Exchange, String ExchangeName, out Object Answer)
        {
            Answer = null;
        }


        /// <summary>
        /// Every symbol and resolution gets the same two field codes.
        /// </summary>
        public void GetFields(Int32 _Mode, Int32 Datafeed, Int32 Symbol, String SymbolName, String _Description, Int32 _Category, Int32 ResolutionSize, Int32 _Resolution, Int32 Exchange, String ExchangeName, out Object Answer)
        {
            Answer = new UInt32[] { 202, 200 };
        }
        /// <summary>
        /// The symbol is always resolved in mode 1. StatusLineTransactionParams formats only the
        /// symbol, so every status line for the same instrument shares one transaction.
        /// </summary>
        public void AdviseStatusLine(Int32 Id, Int32 Datafeed, Int32 Symbol,
                                                String SymbolName, String _Description, Int32 _Category, Int32 ResolutionSize, Int32 _Resolution, Int32 _Field,
                                                Int32 Exchange, String ExchangeName, String _Sessions, String SessionsTimeZoneInformation)
        {
            m_transactions.AddTransaction(Id, new StatusLineTransactionParams(FindInstrument(SymbolName, Id, 1)));
        }

        public void UnadviseStatusLine(Int32 Id)
        {
            m_transactions.RemoveTransaction(Id);
        }

        public void IsProvideAddingSymbols(out Int32 pVal)
        {
            pVal = 1;
        }

        public void DoAddingSymbols(Int32 Datafeed, Object Portfolio)
        {
            return;
        }

        #region implementation of ItsSupplier
        public Int32 CanSaveToStorage()
        {
            return 1;
        }
        public Int32 CanReadFromStorage()
        {
            return 1;
        }
        #endregion

        #region implementation of ItsExtendedSupplier
        public String Name
        {
            get { return m_Name; }
        }
        public String ShortName
        {
            get { return m_ShortName; }
        }
        public String Description
        {
            get { return m_Description; }
        }
        public String Version
        {
            get { return m_Version; }
        }
        public String Vendor
        {
            get { return m_Vendor; }
        }
        public Int32 ConnectionsNumber
        {
            get { return 1; }
        }
        public Int32 ProvideStatusLine
        {
            get
            {
                // If you wish to EXCLUDE some of the items from StatusLine service provided by datafeed, just clean the bit in the StatusLineMask constant
                return StatusLineMask;
            }
        }

        public Int32 IsAscDataFeed
        {
            get { return 0; }
        }
        #endregion


        #region internal properties
        /// <summary>
        /// Provide access to the Symbology data store.
        /// </summary>
        private ISymbology Symbology
        {
            // Every symbol lookup, subscription, unsubscription and symbol list goes through this
            // property. All of them fail with COMException "Not logged in", after logging a
            // message, until the service connection is logged in.
            get
            {
                if (!Service.Connection.IsLoggedIn)
                {
                    LogText("Please login first for perform this action.");
                    throw new COMException("Not logged in", 0);
                }
                return Service.Symbology;
            }
        }


        /// <summary>
        /// Provide access to the instance of the LMAX server.
        /// </summary>
        public virtual ILMAXServer Service
        {
            // The proxy is created lazily on first access. After dispose_service clears it, the
            // next access builds a fresh proxy.
            get
            {
                if (null == m_service)
                {
                    m_service = new LMAXServerProxy();
                }
                return m_service.Service;
            }
        }
        /// <summary>
        /// Provide access to listener of data feed events.
        /// </summary>
        public ItsSupplierListener Sink
        {
            get { return m_sink; }
        }
        #endregion
        /// <summary>
        /// The name is built by appending Index to fixed text; for example, index 0 gives text
        /// ending in "№0".
        /// </summary>
        public string get_ConnectionName(Int32 Index)
        {
            return "My Connection Name №" + Index;
        }
        private void OnAdvise()
        {
            // Perform some one-time initialization, insert breakpoint here
            // And must clean this resources in the Unadvise
        }

        private void OnUnadvise()
        {
            // Be shure that all the threads are stopped, 
            // you cannot call external routines after this point.
            // ALL THREADS MUST BE STOPPED AT THIS POINT !!!

            // Here MUST BE complete cleanup

            dispose_service();
        }


        /// <summary>
        /// The field is set to null even when it was already null, so a second call does nothing
        /// and Service recreates the proxy when next needed.
        /// </summary>
        protected void dispose_service()
        {
            if (null != m_service)
            {
                m_service.Dispose();
            }
            m_service = null;
        }
        #endregion

        /// <summary>
        /// As with the connection listener, any previous symbol-list listener is released before
        /// the new one is stored.
        /// </summary>
        public void AdviseSymbolList(Object pSink)
        {
            Utils.FinalReleaseComRef(ref m_sym_list_sink);
            m_sym_list_sink = (ItsSymbolListSupplierListener)pSink;
        }
        public void UnadviseSymbolList()
        {
            Utils.FinalReleaseComRef(ref m_sym_list_sink);
        }

        /// <summary>
        /// These are the string forms of the three categories that IsSymbolCategorySupported
        /// accepts. The host's category string must equal one of them under default string
        /// equality.
        /// </summary>
        static readonly List<String> supported_categories = new List<String>(new String[] { 
                                                                                                 SymbolCategory2String.ToString(SymbolCategory.Stocks), 
                                                                                                 SymbolCategory2String.ToString(SymbolCategory.Futures), 
                                                                                                 SymbolCategory2String.ToString(SymbolCategory.IndicesCFD), 
                                                                                             });


        private static void FillSessions(ref SymbolInfo _si, Instrument _instr)
        {
        }

        /// <summary>
        /// Fields and FieldValues are parallel string arrays: the value for a field sits at the
        /// same index as its name. The mask and category are read that way. Instruments of the
        /// matching asset are filtered by the mask and each is packed as a SymbolInfo. A name
        /// missing from Fields gives index -1, and GetValue then throws.
        /// </summary>
        public void AdviseSymbolListTransaction(Int32 Id, Object Fields, Object FieldValues)
        {
            String[] _fields = (String[])Fields;
            String[] _values = (String[])FieldValues;

            String _mask = (String)_values.GetValue(Array.IndexOf(_fields, SL_SYMBOL));
            SymbolCategory _category = SymbolCategory2String.FromString((String)_values.GetValue(Array.IndexOf(_fields, SL_CATEGORY)));
            // The category is mapped to an asset for the lookup, and each instrument's asset is
            // mapped back to a category for its SymbolInfo.
            SymbolInfo[] symbol_infos = FilterSymbols(Symbology.GetByAsset(Utils.Category2Asset(_category)),
                                            _mask).ConvertAll(delegate(Instrument instr)
                                                                  {
                                                                      return SymbolInfoPack.CreateSymbolInfo(
                                                                          instr.Name,
                                                                          Utils.Asset2Category(instr.Asset),
                                                                          instr.Root,
                                                                          instr.Description,
                                                                          instr.Exchange,
                                                                          DateTime.MaxValue,
                                                                          instr.Currency,
                                                                          Utils.PriceScale2PSCode(instr.PriceScale), (Double)instr.BigPointValue, (Double)instr.MinMove);
                                                                  }).ToArray();

            // An empty result is reported as status -1 with the text "No Symbols", rather than as
            // empty data.
            if (symbol_infos.Length > 0)
            {
                m_sym_list_sink.DataChanged(Id, SymbolInfoPack.SymbolInfo2Bytes(symbol_infos));
            }
            else
            {
                m_sym_list_sink.StatusChanged(Id, -1, "No Symbols");
            }
        }
        
        /// <summary>
        /// A null, empty or "*" pattern returns the input list itself. Any other pattern keeps
        /// instruments whose Name or Description contains it as an ordinal, case-sensitive
        /// substring. For example, "EUR" keeps "EUR/USD" but not "eur/usd".
        /// </summary>
        private static List<Instrument> FilterSymbols(List<Instrument> list, String pattern)
        {
            if ((String.IsNullOrEmpty(pattern) || ("*" == pattern)))
            {
                return list;
            }
            List<Instrument> f_filtered_list = new List<Instrument>(list.Count);
            foreach (Instrument _instr in list)
            {
                if ((_instr.Name.Contains(pattern)) || (_instr.Description.Contains(pattern)))
                {
                    f_filtered_list.Add(_instr);
                }
            }
            return f_filtered_list;
        }

        /// <summary>
        /// These symbol-list answers are given either by returning normally or by throwing a
        /// COMException with code 1. This one and the next three return normally for every
        /// argument.
        /// </summary>
        void ItsSymbolListSupplier.UnadviseSymbolListTransaction(Int32 Id)
        {
        }
        void ItsSymbolListSupplier.IsAllSymbolsLookupSupported(String Category)
        {
        }
        void ItsSymbolListSupplier.IsFilterFieldSupported(String Category, String Field)
        {
        }
        void ItsSymbolListSupplier.IsFilterSupported(String Category, Object Fields)
        {
        }
        void ItsSymbolListSupplier.IsMaskLookupSupported(String Category)
        {
        }

        /// <summary>
        /// This throws with code 1 for every category.
        /// </summary>
        void ItsSymbolListSupplier.IsShortSymbolNames(String _Category)
        {
            throw new COMException("", 1);
        }
        /// <summary>
        /// This returns normally only for the three strings in supported_categories. Any other
        /// value, including null, makes IndexOf return -1 and the call throw with code 1.
        /// </summary>
        void ItsSymbolListSupplier.IsSymbolCategorySupported(String _Category)
        {
            if (-1 == supported_categories.IndexOf(_Category))
            {
                throw new COMException("", 1);
            }
        }
    
        
        /// <summary>
        /// The transaction id goes into DOMTransactionParams and therefore into its RequestID, so
        /// each DOM subscription gets its own transaction. The params keep the listener passed here
        /// and release it when the transaction is disposed.
        /// </summary>
        public void SubscribeDOM(Object pSink, SDOMRequest DOMRequest)
        {
            Trace.TraceInformation("advise DOM {0}", DOMRequest.TransactionId);
            m_transactions.AddTransaction(DOMRequest.TransactionId,
                                          new DOMTransactionParams(DOMRequest.TransactionId, FindInstrument(DOMRequest, 1), pSink));
        }

        private Instrument FindInstrument(SDOMRequest request, Int32 _mode)
        {
            return FindInstrument(request.SymbolName, request.TransactionId, _mode);
        }

        public void UnsubscribeDOM(int TransactionId)
        {
            Trace.TraceInformation("unadvise DOM {0}", TransactionId);
            m_transactions.RemoveTransaction(TransactionId);
        }

        /// <summary>
        /// This is the single entry point the nested transactions use to move work from the
        /// caller's thread onto m_call_backs.
        /// </summary>
        private void AsyncCall(TVoidFunc _lamda)
        {
            m_call_backs.DoAsync(_lamda);
        }

        #region nested classes

        /// <summary>
        /// RequestID is simply ToString, and each subclass appends its own fields, so the pool's
        /// sharing key is the full formatted parameter text. For example, a status line for X has
        /// the key "Symbol: X". A realtime request for X also carries its field and To time, so the
        /// two are never shared.
        /// </summary>
        private abstract class TransactionParams
        {
            #region constructors
            protected TransactionParams(Instrument symbol)
            {
                Symbol = symbol;
            }
            #endregion

            #region properties
            public Instrument Symbol { get; set; }
            public String RequestID
            {
                get
                {
                    return ToString();
                }
            }
            #endregion

            #region overrides
            public override String ToString()
            {
                return String.Format("Symbol: {0}", Symbol);
            }
            /// <summary>
            /// The pool calls this only when no transaction with the same RequestID exists. The new
            /// transaction records _id itself.
            /// </summary>
            public abstract ITransaction CreateTransaction(Int32 _id, FenraDorImpl m_host);
            #endregion
        }

        /// <summary>
        /// This holds the DOM listener given to SubscribeDOM. Because m_id appears in ToString, the
        /// key is unique per transaction id.
        /// </summary>
        sealed private class DOMTransactionParams : TransactionParams, IDisposable
        {
            private readonly ItsDOMListener m_cb;
            private readonly Int32 m_id;
            volatile private bool disposed;
            public ItsDOMListener Sink
            {
                get { return m_cb; }
            }
            #region constructors
            public DOMTransactionParams(Int32 _id, Instrument instrument, Object sink)
                :
                    base(instrument)
            {
                m_cb = (ItsDOMListener)sink;
                m_id = _id;
            }
            #endregion

            #region overrides
            public override ITransaction CreateTransaction(Int32 _id, FenraDorImpl m_host)
            {
                return new DOMTransaction(_id, this, m_host);
            }


            public override String ToString()
            {
                return String.Format("{0}, id: {1}", base.ToString(), m_id);
            }
            #endregion

            /// <summary>
            /// The flag ensures the listener is released at most once, even if Dispose is called
            /// again.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                Utils.FinalReleaseComRef(m_cb);
            }
        }

        /// <summary>
        /// The field type is added to the key, so requests for the same symbol but different fields
        /// get separate transactions.
        /// </summary>
        private abstract class SymbolTransactionParams : TransactionParams
        {
            #region constructors
            protected SymbolTransactionParams(Instrument symbol, FieldType field)
                : base(symbol)
            {
                Field = field;
            }
            #endregion
            #region properties
            public FieldType Field { get; set; }
            #endregion

            #region overrides
            public override String ToString()
            {
                return String.Format("{0}, Field: {1}", base.ToString(), Field);
            }
            #endregion
        }

        /// <summary>
        /// The key is the symbol, the field and To, so realtime requests with different finish
        /// times are not shared.
        /// </summary>
        private class RTTransactionParams : SymbolTransactionParams
        {
            #region constructors

            public RTTransactionParams(Instrument symbol,FieldType field, DateTime to)
                : base(symbol, field)
            {
                To = to;
            }

            #endregion


            #region properties
            public DateTime To { get; set; }
            #endregion

            #region overrides

            public override String ToString()
            {
                return String.Format("{0}, To: {1}", base.ToString(), To);
            }

            public override ITransaction CreateTransaction(Int32 _id, FenraDorImpl m_host)
            {
                return new RTTransaction(_id, this, m_host);
            }

            #endregion
        }


        /// <summary>
        /// The key covers the symbol, field, From, To and Resolution, so only exactly matching
        /// history requests share one load. Resolution is kept as the raw host integer and compared
        /// with the enum through the Is properties.
        /// </summary>
        private class HistoryTransactionParams : SymbolTransactionParams
        {
            #region constructors
            public HistoryTransactionParams(Instrument symbol, FieldType field, Int32 _res, DateTime from, DateTime to)
                : base(symbol, field)
            {
                From = from;
                To = to;
                Resolution = _res;
            }
            #endregion


            #region properties
            public DateTime From { get; set; }
            public DateTime To { get; set; }
            public Int32 Resolution { get; set; }

            /// <summary>
            /// A new HDataRequest is built on every access, so do_subscribe and do_unsubscribe each
            /// get their own.
            /// </summary>
            public HDataRequest Request
            {
                get
                {
                    return new HDataRequest(Symbol, Field, (IxteTo.DataFeeds.Resolution)Resolution, From, To);
                }
            }
            public Boolean IsResolutionDay
            {
                get
                {
                    return (Int32)IxteTo.DataFeeds.Resolution.ResolutionDay == Resolution;
                }
            }
            public Boolean IsResolutionMinute
            {
                get
                {
                    return (Int32)IxteTo.DataFeeds.Resolution.ResolutionMinute == Resolution;
                }
            }
            public Boolean IsResolutionTick
            {
                get
                {
                    return (Int32)IxteTo.DataFeeds.Resolution.ResolutionTick == Resolution;
                }
            }
            #endregion

            #region overrides
            public override String ToString()
            {
                return String.Format("{0}, From: {1}, To: {2}, Resolution: {3}", base.ToString(), From, To, Resolution);
            }
            /// <summary>
            /// Tick resolution goes to TickHistoryTransaction. Every other value, including minute
            /// and day, goes to DayMinuteHistoryTransaction.
            /// </summary>
            public override ITransaction CreateTransaction(Int32 _id, FenraDorImpl _host)
            {
                if (IsResolutionTick)
                {
                    return new TickHistoryTransaction(_id, this, _host);
                }
                return new DayMinuteHistoryTransaction(_id, this, _host);
            }
            #endregion
            /// <summary>
            /// The boundary rule for From and To is left to Utils.IntervalHit. HistoryTransaction
            /// drops any item for which this returns false.
            /// </summary>
            public Boolean IntervalHit(DateTime dateTime)
            {
                return Utils.IntervalHit(From, To, dateTime);
            }
        }

        sealed private class StatusLineTransactionParams : TransactionParams
        {
            #region constructors
            public StatusLineTransactionParams(Instrument symbol)
                : base(symbol)
            {
            }
            #endregion

            #region overrides
            public override ITransaction CreateTransaction(Int32 _id, FenraDorImpl _host)
            {
                return new StatusLineTransaction(_id, this, _host);
            }
            #endregion

            public StatusLineRequest Request
            {
                get
                {
                    return new StatusLineRequest(Symbol);
                }
            }
        }

        /// <summary>
        /// The loader delivers history in chunks. Every in-range item is kept, sorted by Time, in
        /// m_result. Once the loader reports completion, the whole set is sent to every registered
        /// id, followed by Complete. m_ids, m_result and m_all_loaded are guarded by lock(this)
        /// because both queued callbacks and host calls through the pool touch them.
        /// </summary>
        private abstract class HistoryTransaction<T> : Utils.MarshalByRefObjectInfiniteLifeTime, ITransaction
            where T : IBarBase
        {
            #region members

            protected readonly List<Int32> m_ids = new List<Int32>();
            protected readonly HistoryTransactionParams m_params;
            protected readonly List<T> m_result = new List<T>();
            protected readonly FenraDorImpl m_host;

            /// <summary>
            /// This mirrors the completion flag of the most recent loader callback. Add and
            /// check_for_complete send data only while it is true.
            /// </summary>
            protected Boolean m_all_loaded = false;
            private volatile bool disposed = false;
            /// <summary>
            /// This makes Subscribe start the load only once, even though the pool calls Subscribe
            /// for every id that joins.
            /// </summary>
            private volatile bool m_subscribed;

            #endregion

            #region helpers
            protected abstract Byte[] make_data(List<T> _tmp);
            protected abstract void do_subscribe();
            protected abstract void do_unsubscribe();
            #endregion

            #region constructors
            protected HistoryTransaction(Int32 _id, HistoryTransactionParams _params, FenraDorImpl _host)
            {
                m_params = _params;
                m_host = _host;
                Add(_id);
            }
            #endregion

            #region listeners
            /// <summary>
            /// This is the loader callback. Unpacking and all further work happen in the queued
            /// delegate.
            /// </summary>
            public void OnHistory(Byte[] data, Boolean _complete)
            {
                m_host.AsyncCall(delegate { OnHistoryImpl(_complete, Packer.UnPack<T>(data)); });
            }


            private void OnHistoryImpl(Boolean _complete, T[] data)
            {

                if (disposed)
                {
                    return;
                }

                lock (this)
                {
                    // Each callback overwrites the flag rather than combining it with the earlier
                    // value.
                    m_all_loaded = _complete;
                    if (false == Utils.Empty(data))
                    {
                        m_host.LogText(String.Format("Receive history data [{0},{1}]", Utils.First(data).Time, Utils.Last(data).Time));
                    }
                    // Items outside the interval are dropped before merging. Sorting after each
                    // merge keeps m_result ordered even when chunks overlap or arrive out of
                    // order. For example, a result holding 10:00 and 10:02 plus a chunk with 10:01
                    // becomes 10:00, 10:01, 10:02.
                    List<T> _to_work = filter_data(data);
                    if (_to_work.Count > 0)
                    {
                        m_result.AddRange(_to_work);
                        m_result.Sort(delegate(T _1, T _2) { return _1.Time.CompareTo(_2.Time); });
                    }
                }
                // This runs after the lock is released; check_for_complete takes the lock again to
                // snapshot the result.
                check_for_complete();
            }
            #endregion

            /// <summary>
            /// The snapshot is packed once with make_data, and the same bytes go to each id
            /// registered at that moment.
            /// </summary>
            private void data_changed(List<T> _tmp)
            {
                if (false == Utils.Empty(_tmp))
                {
                    m_host.LogText(String.Format("Send history data [{0},{1}]", Utils.First(_tmp).Time, Utils.Last(_tmp).Time));
                }

                Byte[] _to_send = make_data(_tmp);
                foreach (Int32 _id in ids)
                {
                    m_host.Sink.DataChanged(_id, _to_send);
                }
            }

            /// <summary>
            /// The copy is taken under the lock, so the send loops can call the sink without
            /// holding it while Add or Remove change m_ids.
            /// </summary>
            private Int32[] ids
            {
                get
                {
                    lock (this)
                    {
                        return Utils.ToArray(m_ids);
                    }
                }
            }

            /// <summary>
            /// This single-id variant is used by Add when a late subscriber joins a transaction
            /// that has already finished loading.
            /// </summary>
            private void data_changed(List<T> _tmp, Int32 _id)
            {
                if (false == Utils.Empty(_tmp))
                {
                    m_host.LogText(String.Format("Send history data for transaction {2} [{0},{1}]", Utils.First(_tmp).Time, Utils.Last(_tmp).Time, _id));
                }

                m_host.Sink.DataChanged(_id, make_data(_tmp));
            }

            /// <summary>
            /// Once loading is finished, a copy of the whole accumulated result is sent, not just
            /// the last chunk, and then every id is completed. Until then nothing is sent, so the
            /// host sees no history data before completion.
            /// </summary>
            private void check_for_complete()
            {
                List<T> to_send;
                lock (this)
                {
                    if (false == m_all_loaded)
                    {
                        return;
                    }
                    to_send = new List<T>(m_result);
                }
                data_changed(to_send);
                do_complete(String.Empty);
            }

            /// <summary>
            /// _msg only goes into the log. A failed Subscribe therefore still ends each id with a
            /// plain Complete.
            /// </summary>
            private void do_complete(String _msg)
            {
                foreach (Int32 id in ids)
                {
                    m_host.LogText(String.Format("History transaction {0} complete ({1})", id, _msg));
                    m_host.Sink.Complete(id);
                }
            }

            private List<T> filter_data(ICollection<T> data)
            {
                List<T> tmp = new List<T>(data.Count);
                foreach (T t in data)
                {
                    if (m_params.IntervalHit(t.Time))
                    {
                        tmp.Add(t);
                    }
                }
                return tmp;
            }

            #region overrides
            /// <summary>
            /// The pool calls this once no ids remain, and again for every transaction when the
            /// pool itself is disposed. The flag turns repeat calls and later queued callbacks into
            /// no-ops.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                do_unsubscribe();
            }

            /// <summary>
            /// The flag is set before the attempt, so a failed start is not retried by later
            /// subscribers. An LMAXException completes every id instead of propagating.
            /// </summary>
            public void Subscribe()
            {
                if (false == m_subscribed)
                {
                    m_subscribed = true;
                    try
                    {
                        do_subscribe();
                    }
                    catch (LMAXException _ex)
                    {
                        do_complete(_ex.Message);
                    }
                }
            }

            #endregion

            #region ITransaction members

            public String RequestID
            {
                get { return m_params.RequestID; }
            }

            /// <summary>
            /// The id is registered first, then a Status of mode 0 with eCS_ONLINE is queued. If
            /// loading has already finished, the queued work also sends this id the full result and
            /// its Complete. Otherwise the id waits for check_for_complete, which will include it.
            /// For example, with ids 5 and 7 and 7 arriving after completion, 7 gets its data and
            /// Complete from here and 5 got them earlier.
            /// </summary>
            public void Add(Int32 _id)
            {
                lock (this)
                {
                    m_ids.Add(_id);
                }
                m_host.AsyncCall(delegate
                {
                    if (disposed)
                    {
                        return;
                    }
                    // notify dispatcher about new transaction
                    Int32 startdate;
                    Int32 starttime;

                    Utils.DateTime2JulianDate(DateTime.UtcNow, out startdate, out starttime);
                    m_host.Sink.Status(_id, 0, startdate, starttime, (Int32)ConnectionStatus.eCS_ONLINE);
                    List<T> to_send;
                    lock (this)
                    {
                        if (false == m_all_loaded)
                        {
                            return;
                        }
                        to_send = new List<T>(m_result);
                    }
                    // A finished load with no items sends no DataChanged but still sends Complete.
                    if (0 < to_send.Count)
                    {
                        data_changed(to_send, _id);
                    }

                    m_host.LogText(String.Format("History transaction {0} complete", _id));
                    m_host.Sink.Complete(_id);
                });
            }

            public void Remove(Int32 _id)
            {
                lock (this)
                {
                    m_ids.Remove(_id);
                }
            }

            /// <summary>
            /// This becomes true once every id has been removed, and the pool then disposes the
            /// transaction.
            /// </summary>
            public Boolean CanBeDisposed
            {
                get
                {
                    lock (this)
                    {
                        return 0 == m_ids.Count;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// For tick history, results are RTTick values, each converted with AsSTick(false) for
        /// packing.
        /// </summary>
        private class TickHistoryTransaction : HistoryTransaction<RTTick>
        {
            #region constructors

            public TickHistoryTransaction(Int32 _id, HistoryTransactionParams _params, FenraDorImpl _host)
                :
                    base(_id, _params, _host)
            {
            }

            #endregion

            #region overrides
            protected override Byte[] make_data(List<RTTick> _tmp)
            {
                return BarsPack.Bars2Bytes(_tmp.ConvertAll(delegate(RTTick tick)
                                                               {
                                                                   return tick.AsSTick(false);
                                                               }).ToArray());

            }

            /// <summary>
            /// Both starting and stopping go through Symbology, so each needs a logged-in
            /// connection and throws a COMException otherwise. The same OnHistory method is passed
            /// to LoadData and StopLoadData.
            /// </summary>
            protected override void do_subscribe()
            {
                m_host.Symbology.History.LoadData(m_params.Request, OnHistory);
            }

            protected override void do_unsubscribe()
            {
                m_host.Symbology.History.StopLoadData(m_params.Request, OnHistory);
            }
            #endregion
        }

        /// <summary>
        /// This serves history at every non-tick resolution, held as Bar values.
        /// </summary>
        private class DayMinuteHistoryTransaction : HistoryTransaction<Bar>
        {
            public DayMinuteHistoryTransaction(Int32 _id, HistoryTransactionParams _params, FenraDorImpl _host)
                :
                    base(_id, _params, _host)
            {
            }

            /// <summary>
            /// Day resolution packs each bar as AsSBarEx; every other resolution handled here packs
            /// AsSBar.
            /// </summary>
            protected override Byte[] make_data(List<Bar> _tmp)
            {
                if (m_params.IsResolutionDay)
                {
                    return BarsPack.Bars2Bytes(_tmp.ConvertAll(
                                                   delegate(Bar bar)
                                                       {
                                                           return bar.AsSBarEx;
                                                       }).ToArray());
                }

                return BarsPack.Bars2Bytes(_tmp.ConvertAll(
                                               delegate(Bar bar)
                                                   {
                                                       return bar.AsSBar;
                                                   }).ToArray());



            }
            protected override void do_subscribe()
            {
                m_host.Symbology.History.LoadData(m_params.Request, OnHistory);
            }

            protected override void do_unsubscribe()
            {
                m_host.Symbology.History.StopLoadData(m_params.Request, OnHistory);
            }
        }

        /// <summary>
        /// The constructor subscribes to realtime ticks, so the upstream subscription starts when
        /// the pool creates the transaction and Subscribe has nothing left to do. Each tick batch
        /// is packed once and sent to every id as DataChanged and Update, plus Complete once the
        /// batch passes To.
        /// </summary>
        sealed private class RTTransaction : Utils.MarshalByRefObjectInfiniteLifeTime, ITransaction
        {
            #region members

            private readonly RTTransactionParams m_params;
            private readonly FenraDorImpl m_host;
            private readonly RTDataRequest m_my_request;
            private readonly List<Int32> m_ids = new List<Int32>();

            private volatile bool disposed = false;

            #endregion

            #region constructors

            public RTTransaction(Int32 _id, RTTransactionParams _params, FenraDorImpl _host)
            {
                m_params = _params;
                m_host = _host;
                m_my_request = new RTDataRequest(m_params.Symbol, m_params.Field);
                m_host.Symbology.RT.SubscribeToRT(m_my_request, OnRT, true);
                Add(_id);
            }

            #endregion

            #region listeners
            public void OnRT(RTTick[] data)
            {
                m_host.AsyncCall(delegate { OnRTImpl(data); });
            }

            #endregion

            private Int32[] ids
            {
                // The send loop works on a copy of the id list.
                get { return m_ids.ToArray(); }
            }

            public void OnRTImpl(RTTick[] data)
            {
                if (disposed)
                {
                    return;
                }
                // Empty batches are dropped here, which keeps the later index into the last
                // element within range.
                if (0 == data.Length)
                {
                    return;
                }
                Trace.Assert(0 < data.Length);

                Byte[] to_send = BarsPack.Bars2Bytes(Utils.RTTicks2STicks(data, true));
                // Completion looks only at the last tick's TimeStamp. With To at 15:00, a batch
                // ending at 15:00:01 completes each id, but one ending exactly at 15:00 does not.
                Boolean complete = m_params.To < data[data.Length - 1].TimeStamp;

                foreach (Int32 _id in ids)
                {
                    // send new data
                    m_host.Sink.DataChanged(_id, to_send);

                    // notify dispatcher about new data
                    m_host.Sink.Update(_id);

                    if (complete)
                    {
                        m_host.LogText(String.Format("Realtime transaction {0} complete", _id));

                        m_host.Sink.Complete(_id);
                    }
                }
            }


            #region overrides
            public void Subscribe()
            {
            }
            #endregion

            #region ITransaction implementation

            public String RequestID
            {
                get { return m_params.RequestID; }
            }

            /// <summary>
            /// The id is added to the list immediately. The Status of mode 1 with eCS_ONLINE and
            /// the Update that follows it run later from the queue.
            /// </summary>
            public void Add(Int32 _id)
            {
                m_host.AsyncCall(delegate
                {
                    if (disposed)
                    {
                        return;
                    }
                    int startdate;
                    int starttime;

                    Utils.DateTime2JulianDate(DateTime.UtcNow, out startdate, out starttime);
                    m_host.Sink.Status(_id, 1, startdate, starttime, (Int32)ConnectionStatus.eCS_ONLINE);
                    m_host.Sink.Update(_id);
                });
                m_ids.Add(_id);
            }

            public void Remove(Int32 _id)
            {
                m_ids.Remove(_id);
            }

            public Boolean CanBeDisposed
            {
                get { return 0 == m_ids.Count; }
            }

            #endregion

            #region IDisposable implementation
            /// <summary>
            /// This unsubscribes with the same request object and OnRT method that the constructor
            /// used to subscribe.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                m_host.Symbology.RT.UnSubscribeFromRT(m_my_request, OnRT);
            }

            #endregion
        }
        /// <summary>
        /// This serves exactly one host id. Its RequestID contains that id, so the pool never
        /// shares it. Each depth update becomes a list of add rows, sent through the listener
        /// stored in its params.
        /// </summary>
        sealed private class DOMTransaction : Utils.MarshalByRefObjectInfiniteLifeTime, ITransaction
        {
            #region members

            /// <summary>
            /// Remove sets this to null, and CanBeDisposed checks for that.
            /// </summary>
            private Int32? m_id;
            private readonly DOMTransactionParams m_params;
            private readonly FenraDorImpl m_host;
            private readonly DomRequest m_my_request;
            private volatile bool disposed = false;

            #endregion

            #region constructors
            public DOMTransaction(Int32 _id, DOMTransactionParams _params, FenraDorImpl _host)
            {
                m_params = _params;
                m_host = _host;
                m_my_request = new DomRequest(m_params.Symbol);
                m_id = _id;
                // The subscription starts in the constructor, so Subscribe stays empty.
                m_host.Symbology.RT.SubscribeDOM(m_my_request, OnDOM);
            }

            #endregion

            #region listeners
            /// <summary>
            /// Unpacking happens inside the queued delegate. One byte message can yield several
            /// DOMData snapshots, and each is sent separately.
            /// </summary>
            public void OnDOM(Byte[] data)
            {
                m_host.AsyncCall(delegate
                {
                    OnDOMImpl(Packer.UnPackDOM(data));
                });
            }

            /// <summary>
            /// Asks are added before bids, each side in the order received. For 2 asks and 3 bids
            /// the rows are ask0, ask1, bid0, bid1, bid2, with ask0 and bid0 carrying the best
            /// flags. Depth only sets the initial capacity of the list.
            /// </summary>
            static private SDOMRow[] DOMData2SDOMRow(DOMData data)
            {
                List<SDOMRow> _result = new List<SDOMRow>(data.Depth);
                FillAsks(data, _result);
                FillBids(data, _result);
                return _result.ToArray();
            }

            /// <summary>
            /// Each row carries only the ask price, the ask size and the snapshot time, with flags
            /// marking exactly those fields. The first entry is also flagged as best ask. A null
            /// snapshot or a null ask array adds nothing.
            /// </summary>
            private static Nullable<Double> FillAsks(DOMData data, ICollection<SDOMRow> _result)
            {
                if (null == data || null == data.Asks)
                {
                    return null;
                }
                Double best_ask = 0.0;
                for (Int32 i = 0; i < data.Asks.Length; i++)
                {
                    SDOMRow row = new SDOMRow
                                  {
                                      Operation = EDOMOperation.EDOMOperationAdd,
                                      Ask = (Double)data.Asks[i].Price,
                                      AskSize = (Single)data.Asks[i].Volume,
                                      AskTime = data.TimeStamp,
                                      Flags = (Int32)(EDOMFlags.EDOMFlagAsk | EDOMFlags.EDOMFlagAskSize | EDOMFlags.EDOMFlagTimeAsk)
                                  };
                    if (0 == i)
                    {
                        row.BestAsk = best_ask = row.Ask;
                        row.Flags |= (Int32)EDOMFlags.EDOMFlagBestAsk;
                    }
                    _result.Add(row);
                }
                return best_ask;
            }

            /// <summary>
            /// This mirrors FillAsks for the bid side: bid price, bid size and time only, with the
            /// first entry flagged as best bid.
            /// </summary>
            private static Nullable<Double> FillBids(DOMData data, ICollection<SDOMRow> _result)
            {
                if (null == data || null == data.Bids)
                {
                    return null;
                }
                Double best_bid = 0.0;
                for (Int32 i = 0; i < data.Bids.Length; i++)
                {
                    SDOMRow row = new SDOMRow
                                  {
                                      Operation = EDOMOperation.EDOMOperationAdd,
                                      Bid = (Double)data.Bids[i].Price,
                                      BidSize = (Single)data.Bids[i].Volume,
                                      BidTime = data.TimeStamp,
                                      Flags = (Int32)(EDOMFlags.EDOMFlagBid | EDOMFlags.EDOMFlagBidSize | EDOMFlags.EDOMFlagTimeBid)
                                  };
                    if (0 == i)
                    {
                        row.BestBid = best_bid = row.Bid;
                        row.Flags |= (Int32)(EDOMFlags.EDOMFlagBestBid);
                    }
                    _result.Add(row);
                }
                return best_bid;
            }

            /// <summary>
            /// Snapshots that produce no rows are skipped, so the listener never receives an empty
            /// update.
            /// </summary>
            public void OnDOMImpl(IEnumerable<DOMData> data)
            {
                if (disposed)
                {
                    return;
                }
                foreach (DOMData p in data)
                {
                    SDOMRow[] row = DOMData2SDOMRow(p);
                    if (false == Utils.Empty(row))
                    {
                        m_params.Sink.UpdateDOM(m_id.Value, row);
                    }
                }
            }
            #endregion
            #region overrides
            public void Subscribe()
            {
            }
            #endregion

            #region ITransaction implementation

            public String RequestID
            {
                get { return m_params.RequestID; }
            }

            /// <summary>
            /// The pool calls Add only for a RequestID it already holds, and this transaction's key
            /// includes its own id.
            /// </summary>
            public void Add(Int32 _id)
            {
                Trace.Assert(false);
                throw new NotSupportedException("this is never been called");
            }

            /// <summary>
            /// This asserts that the id is the one this transaction was created for, then clears it
            /// so CanBeDisposed turns true.
            /// </summary>
            public void Remove(Int32 _id)
            {
                Trace.Assert(m_id == _id && m_id.HasValue);
                m_id = null;
            }

            public Boolean CanBeDisposed
            {
                get { return null == m_id; }
            }
            #endregion

            #region IDisposable implementation
            /// <summary>
            /// The DOM feed is unsubscribed first; the params are disposed afterwards, which
            /// releases the host's DOM listener.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                
                disposed = true;
                m_host.Symbology.RT.UnSubscribeDOM(m_my_request, OnDOM);
                m_params.Dispose();
            }

            #endregion
        }

        /// <summary>
        /// One status-line subscription is shared by all ids for the same symbol, and each update
        /// is fanned out to them as a two-row array.
        /// </summary>
        sealed private class StatusLineTransaction : Utils.MarshalByRefObjectInfiniteLifeTime, ITransaction
        {
            #region members

            private readonly FenraDorImpl m_host;
            private readonly StatusLineTransactionParams m_params;
            private volatile bool disposed = false;

            private Int32[] ids
            {
                get
                {
                    lock (this)
                    {
                        return m_id.ToArray();
                    }
                }
            }

            #endregion

            private readonly List<Int32> m_id = new List<Int32>();

            #region constructors

            public StatusLineTransaction(Int32 _id, StatusLineTransactionParams _params, FenraDorImpl _host)
            {
                m_host = _host;
                m_params = _params;
                Add(_id);
            }

            #endregion

            #region overrides
            /// <summary>
            /// The pool calls this for every id added, including ids that join an existing
            /// transaction. Each call subscribes with a new StatusLineRequest and the same OnSL.
            /// </summary>
            public void Subscribe()
            {
                m_host.Symbology.RT.SubscribeSL(m_params.Request, OnSL);
            }

            #endregion

            #region listeners

            public void OnSL(StatusLine data)
            {
                m_host.AsyncCall(delegate { OnSLImpl(data); });
            }
            private void OnSLImpl(StatusLine data)
            {
                Int32 startdate;
                Int32 starttime;
                // The update time is converted to a Julian date and time to fill part of the value
                // row.
                Utils.DateTime2JulianDate(data.Time, out startdate, out starttime);

                // Row 0 holds field identifiers and row 1 holds the value in the same column. For
                // example, column 2 pairs DailyHigh with data.DailyHigh as a Double, and column 7
                // pairs BestBidSize with the bid volume as an Int32.
                Object[,] statline = new object[2, 11]
                {
                    {
                        StatusLineFields.CurrentNetPosition, // doesn't make sense, execution based
                        StatusLineFields.CurrentUnrealizedPL, // doesn't make sense, execution based
                        StatusLineFields.DailyHigh,
                        StatusLineFields.DailyLow,
                        StatusLineFields.PrevClose,
                        StatusLineFields.Last,
                        StatusLineFields.BestBid,
                        StatusLineFields.BestBidSize,
                        StatusLineFields.BestAsk,
                        StatusLineFields.BestAskSize,
                        StatusLineFields.LastTime
                    },
                    {
                        starttime,
                        startdate,
                        (Double)data.DailyHigh,
                        (Double)data.DailyLow,
                        (Double)data.PrevClose,
                        (Double)data.Last,                        
                        (Double)data.BestBid.Price,
                        (Int32)data.BestBid.Volume,
                        (Double)data.BestAsk.Price,
                        (Int32)data.BestAsk.Volume,
                        data.Time
                        
                    }
                };
                // The cast of Sink to ItsStatusLineListener holds for the sink that Advise stored,
                // because Advise cast that same object to this interface.
                foreach (int _id in ids)
                {
                    ((ItsStatusLineListener)m_host.Sink).StatusLine(_id, statline);
                }
            }

            #endregion

            #region ITransaction members

            public String RequestID
            {
                get { return m_params.RequestID; }
            }

            public void Add(Int32 _id)
            {
                lock (this)
                {
                    m_id.Add(_id);
                }
            }

            public void Remove(Int32 _id)
            {
                lock (this)
                {
                    m_id.Remove(_id);
                }
            }

            public Boolean CanBeDisposed
            {
                get
                {
                    lock (this)
                    {
                        return 0 == m_id.Count;
                    }
                }
            }

            #endregion

            #region IDisposable members

            /// <summary>
            /// This unsubscribes once, using a fresh request built from the symbol and the same
            /// OnSL.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                m_host.Symbology.RT.UnSubscribeSL(m_params.Request, OnSL);
            }

            #endregion
        }

        /// <summary>
        /// The pool keeps two maps: id to transaction, and RequestID to transaction. Adding an id
        /// with a known RequestID joins the existing transaction. Removing the last id of a
        /// transaction drops its RequestID entry and disposes it. The maps change only under
        /// lock(this), while transaction methods such as Subscribe, Remove and Dispose run outside
        /// it.
        /// </summary>
        private sealed class TransactionsPool : IDisposable
        {
            #region members
            private readonly FenraDorImpl m_host;
            volatile private bool disposed;

            /// <summary>
            /// Paire ( Id - Subscription )
            /// </summary>
            private readonly Dictionary<Int32, ITransaction> m_transactions_by_id = new Dictionary<Int32, ITransaction>();

            /// <summary>
            /// Paire ( RequestID - Subscription )
            /// </summary>
            private readonly Dictionary<String, ITransaction> m_transactions_by_request = new Dictionary<String, ITransaction>();


            #endregion

            public TransactionsPool(FenraDorImpl m_host)
            {
                this.m_host = m_host;
            }


            /// <summary>
            /// Ids must be new, which is asserted. For example, with host ids 5 then 7 and
            /// identical history parameters, 5 creates the transaction, 7 finds it by RequestID and
            /// calls Add(7), and both ids map to the same object.
            /// </summary>
            public void AddTransaction(Int32 _id, TransactionParams _params)
            {
                ITransaction trans;
                lock (this)
                {
                    Trace.Assert(false == m_transactions_by_id.ContainsKey(_id));
                    if (m_transactions_by_request.TryGetValue(_params.RequestID, out trans))
                    {
                        trans.Add(_id);
                    }
                    else
                    {
                        trans = _params.CreateTransaction(_id, m_host);
                        // The entry is stored under trans.RequestID, which equals
                        // _params.RequestID because every transaction returns its params' value.
                        m_transactions_by_request.Add(trans.RequestID, trans);
                    }
                    m_transactions_by_id.Add(_id, trans);
                }

                try
                {
                    // This runs outside the lock for both new and joined transactions. An
                    // LMAXException is traced and rethrown as a COMException, and the id stays in
                    // both maps.
                    trans.Subscribe();
                }
                catch (LMAXException _ex)
                {
                    Trace.TraceError(_ex.ToString());
                    throw new COMException(_ex.Message, 0);
                }
            }


            /// <summary>
            /// Any failure, including an unknown id that makes the indexer throw
            /// KeyNotFoundException, is traced and swallowed, so removal never throws to the host.
            /// </summary>
            public void RemoveTransaction(Int32 _id)
            {
                try
                {
                    ITransaction _trans;
                    lock (this)
                    {
                        _trans = m_transactions_by_id[_id];
                    }
                    _trans.Remove(_id);
                    _check_for_disposed(_id, _trans);
                }
                catch (Exception _ex)
                {
                    Trace.TraceError(_ex.ToString());
                }
            }

            private void _check_for_disposed(Int32 _id, ITransaction _trans)
            {
                // Only the last subscriber's removal disposes the shared transaction; earlier
                // removals just drop their id from it and from the id mapping.
                lock (this)
                {
                    m_transactions_by_id.Remove(_id);
                }
                if (_trans.CanBeDisposed)
                {
                    lock (this)
                    {
                        m_transactions_by_request.Remove(_trans.RequestID);
                    }
                    _trans.Dispose();
                }
            }

            /// <summary>
            /// Every value of the id map is disposed. A shared transaction appears once per id, and
            /// its own disposed flag makes the repeat calls return early. Both maps are cleared
            /// under the lock before any Dispose call runs.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;

                ITransaction[] _copy;
                lock (this)
                {
                    _copy = Utils.ToArray(m_transactions_by_id.Values);
                    m_transactions_by_id.Clear();
                    m_transactions_by_request.Clear();
                }
                foreach (ITransaction _trans in _copy)
                {
                    _trans.Dispose();
                }
            }
        }

        /// <summary>
        /// The pool relies on this contract: RequestID stays constant, Add and Remove track host
        /// ids, CanBeDisposed reports when none remain, and Subscribe may be called again for every
        /// id that joins.
        /// </summary>
        private interface ITransaction : IDisposable
        {
            /// <summary>
            /// Must be {SYMBOL_NAME-FIELD_TYPE-TO_TIME}
            /// </summary>
            String RequestID { get; }

            void Subscribe();
            void Add(Int32 _id);
            void Remove(Int32 _id);
            /// <summary>
            /// returns true when it must be excluded from transactions pool
            /// </summary>
            Boolean CanBeDisposed { get; }
        }
        #endregion
        #region ctor

        /// <summary>
        /// The callback queue is created before the pool, because the transactions the pool builds
        /// later queue work on it.
        /// </summary>
        public FenraDorImpl()
        {
            m_call_backs = new ActiveObjectOnWindowMessages(true);
            m_transactions = new TransactionsPool(this);
        }

        #region implementation of IDisposable

        /// <summary>
        /// The order matters. Transactions are disposed first because their unsubscribes go through
        /// Symbology and the service proxy. Unadvise then disposes that proxy, and touching Service
        /// after that would build a new proxy. The callback queue is disposed last.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;

            m_transactions.Dispose();
            Unadvise();

            m_call_backs.Dispose();
        }

        #endregion
        
        /// <summary>
        /// The host object passed here is used only as the log writer.
        /// </summary>
        public void Initialize(Object _host)
        {
            InitLog(_host);
        }

        /// <summary>
        /// UnInitialize performs a full Dispose; a second call returns early on the disposed flag.
        /// </summary>
        public void UnInitialize()
        {
            Dispose();
        }

        /// <summary>
        /// This runs once, before the first instance is created or any static member is used.
        /// </summary>
        static FenraDorImpl()
        {
            BugSlayerClientNET.BSClientNET.Activate();
        }
        #endregion
    }
}
