/*
 * Connects a COM client to the OEC API client and relays its data back through COM events. It
 * caches contracts by kind in static hashtables, fed by symbol lookups and contract-group loads.
 * It subscribes to quotes, ticks and DOM, and turns their callbacks into batched price events and
 * DOM ladders. A 160 ms timer drives the deferred work: the first contract request, replays,
 * queued position requests, flushing buffered prices, and sending final states for filled orders.
 * Orders are tracked in two static tables, API order object to caller ID and back, which every
 * order callback uses to tag events. Initialize must come before Connect, because Connect creates
 * the client from the stored parameters.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Timers;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OEC.API;
using OEC.API.Bases;
using OEC.Communications;
using OEC.Data;
// The class body spells the COM types of priledex4_interfaces.cs with OEC in place of TORLAFEN.
using OECConnectParams = PRILEDEX.TORLAFENConnectParams;
using OECContractType = PRILEDEX.TORLAFENContractType;
using OECContractData = PRILEDEX.TORLAFENContractData;
using OECHistoryRequestParams = PRILEDEX.TORLAFENHistoryRequestParams;
using OECHistoryType = PRILEDEX.TORLAFENHistoryType;
using OECOrderParams = PRILEDEX.TORLAFENOrderParams;
using OECOrderCollParams = PRILEDEX.TORLAFENOrderCollParams;
using OECOrderType = PRILEDEX.TORLAFENOrderType;
using OECOrderTIF = PRILEDEX.TORLAFENOrderTIF;
using OECOrderState = PRILEDEX.TORLAFENOrderState;
using OECOrderBaseData = PRILEDEX.TORLAFENOrderBaseData;
using OECOrderStateEvent = PRILEDEX.TORLAFENOrderStateEvent;
using OECOrderFilledEvent = PRILEDEX.TORLAFENOrderFilledEvent;
using OECAvgPositionChangedEvent = PRILEDEX.TORLAFENAvgPositionChangedEvent;
using OECDataInfo = PRILEDEX.TORLAFENDataInfo;
using OECTickData = PRILEDEX.TORLAFENTickData;
using OECBarData = PRILEDEX.TORLAFENBarData;
using OECReplayType = PRILEDEX.TORLAFENReplayType;

#endregion

namespace PRILEDEX
{
    [Guid("B2863DA1-51C2-47BB-B6BE-C78CE6BB2788")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IPRILEDEX4Events))]
    public partial class PRILEDEXClass : IPRILEDEX4Interface
    {
        /// <summary>
        /// Zero price used by PlaceOrderColl to mean no candidate chosen yet on a side. It is also
        /// the bid and ask used when no current price is cached for the contract.
        /// </summary>
        const double INVALID_PRICE = 0.0;
        /// <summary>
        /// Broker order ID put in the synthetic cancel events of SendCanceledStatus. In
        /// PlaceOrderColl it also marks that no candidate order has been picked.
        /// </summary>
        const int INVALID_ORDER_ID = -1;
        /// <summary>
        /// Marks an empty buy or sell slot in PlaceOrderColl; a slot holding this value is neither
        /// placed nor exempted from the cancel loop.
        /// </summary>
        const int INVALID_INDEX_ID = -1;
        /// <summary>
        /// Starting ask or bid of the DOM ladder when that side has no levels; rows fill a side
        /// only while levels remain, so this value is not written into a row.
        /// </summary>
        const double NO_PRICE = -1.0;
        /// <summary>
        /// Returned by the history request helpers when the contract is not cached or the API call
        /// throws. RequestHistory does not record this value in HistReqIDs.
        /// </summary>
        const int INVALID_REQUEST_ID = -1;

        /// <summary>
        /// Public methods return these integers to COM callers instead of bool: 1 for success, 0
        /// for failure.
        /// </summary>
        const int RES_OK = 1;
        const int RES_FAIL = 0;

        /// <summary>
        /// Loaded by StartReplay and counted down once per timer tick in CheckNeedReplay, but only
        /// while no account list has been requested; it sets how many ticks a replay may wait.
        /// </summary>
        const int REPLAY_TIMEOUT = 5;//60sec

        /// <summary>
        /// Passed as the symbol of a future request, this routes RequestContracts to the
        /// contract-group path instead of a symbol lookup, the same as an empty symbol.
        /// </summary>
        const string SYMLIST_ALL = "*";

        #region =============================================== IPRILEDEX4Events =============================================

        // Summary:
        //     Connected event.
        //
        // Remarls:
        //     Will be raised every time when successfully connected (including reconnect).
        public event OnConnectedDelegate OnConnected
        {
            // Synchronized accessors lock the instance, the same lock taken by UpdateRT,
            // AddRTTick, OnRTTick, UpdateMP and RequestPositionInfo. A COM sink attaching or
            // detaching therefore cannot interleave with those methods.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnConnectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnConnectedEvent -= value; }
        }
        // Summary:
        //     [in] Connect fail event.
        public event OnConnectFailedDelegate OnConnectFailed
        {
            // Raised only from oecClient1_OnLoginFailed, for every fail reason except None and
            // AnotherSessionActive; those two are handled as a completed login.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnConnectFailedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnConnectFailedEvent -= value; }
        }
        // Summary:
        //     Disconnected event.
        //
        // Remarls:
        //     Will be raised every time when connection is lost.
        public event OnDisconnectedDelegate OnDisconnected
        {
            // Raised from oecClient1_OnDisconnected. The class also calls that handler itself with
            // true when a subscribe, unsubscribe, history request or Connect throws, so the sink
            // sees this event for those failures as well.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDisconnectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDisconnectedEvent -= value; }
        }
        // Summary:
        //     List of received accounts.
        public event OnAccountListDelegate OnAccountList
        {
            // Raised by UpdateAccountList with the same name array in both arguments. A position
            // event for each account follows it at once.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnAccountListEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnAccountListEvent -= value; }
        }
        // Summary:
        //     [in] Changed price values event.
        public event OnPriceChangedDelegate OnPriceChanged
        {
            // Receives a batch of buffered price records from UpdateRT, not one record per API
            // callback. A batch holds at most 200 records because OnRTTick flushes when the count
            // passes 199.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnPriceChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnPriceChangedEvent -= value; }
        }
        // Summary:
        //     Historical data received (Ticks).
        public event OnTicksReceivedDelegate OnTicksReceived
        {
            // Only non-updatable subscriptions whose ID is in HistReqIDs reach this event. Live
            // tick subscriptions are turned into price records instead.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnTicksReceivedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnTicksReceivedEvent -= value; }
        }
        // Summary:
        //     Historical data received (Bars or Days).
        public event OnBarsReceivedDelegate OnBarsReceived
        {
            // Carries minute bars and day bars, told apart by the m_Type of the data info. It is
            // raised only for subscriptions recorded in HistReqIDs.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnBarsReceivedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnBarsReceivedEvent -= value; }
        }
        // Summary:
        //     [in] Error event.
        public event OnErrorDelegate OnError
        {
            // Fed by failed API calls in this class and by API errors whose message contains the
            // subscription-limit text; other API errors are dropped.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnErrorEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnErrorEvent -= value; }
        }
        // Summary:
        //     [in] Contract changed event.
        public event OnContractDataDelegate OnContractData
        {
            // A contract seen for the first time is reported twice: once with its kind, then again
            // as a base contract. An empty symbol lookup yields one base-contract record carrying
            // the search text.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnContractDataEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnContractDataEvent -= value; }
        }
        // Summary:
        //     Order state changed.
        public event OnOrderStateDelegate OnOrderState
        {
            // Raised for live state changes, replays, synthetic Working/Cancelled pairs of orders
            // that are not sent, and the delayed final Filled or PartiallyFilled state from
            // SendCompleteStatus.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnOrderStateEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnOrderStateEvent -= value; }
        }
        // Summary:
        //     Order filled.
        public event OnOrderFilledDelegate OnOrderFilled
        {
            // Raised for each fill of an order, including orders not placed through this class;
            // those are adopted under their broker ID first.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnOrderFilledEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnOrderFilledEvent -= value; }
        }
        // Summary:
        //     Average position changed.
        public event OnAvgPositionChangedDelegate OnAvgPositionChanged
        {
            // Raised per account and contract. Every event also carries account cash, net
            // liquidating value and open P&L, so a balance change resends all positions.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnAvgPositionChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnAvgPositionChangedEvent -= value; }
        }
        // Summary:
        //     [in] Changed DOM data event.
        public event OnDOMChangedDelegate OnDOMChanged
        {
            // Receives a price ladder of at most ten rows built in oecClient1_OnDOMChanged, keyed
            // by the contract string.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnDOMChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnDOMChangedEvent -= value; }
        }
        // Summary:
        //     [in] Contract status event.
        public event OnContractStatusDelegate OnContractStatus
        {
            // Raised from IsContractReady on every call, with true only when the symbol is already
            // in one of the contract caches.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnContractStatusEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnContractStatusEvent -= value; }
        }
        #endregion

        #region =============================================== Variables =============================================
        /// <summary>
        /// Backing delegates of the events above. The accessors combine and remove handlers here,
        /// and the callbacks raise events by calling these fields.
        /// </summary>
        private OnConnectedDelegate OnConnectedEvent;
        private OnConnectFailedDelegate OnConnectFailedEvent;
        private OnDisconnectedDelegate OnDisconnectedEvent;
        private OnAccountListDelegate OnAccountListEvent;
        private OnPriceChangedDelegate OnPriceChangedEvent;
        private OnTicksReceivedDelegate OnTicksReceivedEvent;
        private OnBarsReceivedDelegate OnBarsReceivedEvent;
        private OnErrorDelegate OnErrorEvent;
        private OnContractDataDelegate OnContractDataEvent;
        private OnOrderStateDelegate OnOrderStateEvent;
        private OnOrderFilledDelegate OnOrderFilledEvent;
        private OnAvgPositionChangedDelegate OnAvgPositionChangedEvent;
        private OnDOMChangedDelegate OnDOMChangedEvent;
        private OnContractStatusDelegate OnContractStatusEvent;

        /// <summary>
        /// Stored by Initialize. CheckCreated reads m_bAllowRemoting when it creates the client;
        /// Connect reads server, port, login and password.
        /// </summary>
        private OECConnectParams ConnParams;
        /// <summary>
        /// Static, so all instances in the process share it. Keys are the contract's ToString(),
        /// values are API Contract objects added by OnRecvContract. GetContractByString searches
        /// futures, forex, equity, index, then options.
        /// </summary>
        private static Hashtable oecFutureContractList;//list with all PRILEDEX.OECContractData (OECFutureContract)
        private static Hashtable oecOptionContractList;//list with all PRILEDEX.OECContractData (OECOptionContract)
        private static Hashtable oecForexContractList;//list with all PRILEDEX.OECContractData (forex contracts)
        private static Hashtable oecEquityContractList;//list with all PRILEDEX.OECContractData (equity contracts)
        private static Hashtable oecIndexContractList;//list with all PRILEDEX.OECContractData (index contracts)
        /// <summary>
        /// Symbols for which IsContractReady has already sent equity and index lookups, so each
        /// missing symbol is looked up once per connection. Cleared on disconnect.
        /// </summary>
        private static Hashtable oecLookupContractList;
        /// <summary>
        /// Created by CheckCreated. Set to null after Connect throws and in UnInitialize, so the
        /// next Connect builds a new client.
        /// </summary>
        private OECClient oecClient1;

        /// <summary>
        /// Latest price record per contract string, written by OnRTTick. ConvertOrderParams and
        /// PlaceOrderColl read bid and ask from it; SendCurrentPrices resends its values.
        /// </summary>
        private Hashtable CurPrices;
        /// <summary>
        /// Price snapshot taken at each DOM update, used only to see whether total volume changed
        /// since the previous DOM update of that contract.
        /// </summary>
        private Hashtable CurDOMPrices;
        /// <summary>
        /// Contracts whose live tick subscription has delivered ticks. For these, quote updates
        /// zero Last and LastVol so trades come only from ticks. Cleared on disconnect.
        /// </summary>
        private Hashtable SubscrRTContr;
        /// <summary>
        /// Contracts that want depth. Subscribe also records a waiting symbol here, so
        /// OnRecvContract asks for depth when the contract arrives.
        /// </summary>
        private Hashtable DOMContr;
        /// <summary>
        /// Static map from API subscription ID to the caller's request ID. History callbacks drop
        /// data whose subscription ID is missing here.
        /// </summary>
        private static Hashtable HistReqIDs;

        /// <summary>
        /// Set the first time IsContractReady sees an option-looking symbol after login. From then
        /// on RequestAllContracts and RequestContrInfo also request option contracts.
        /// </summary>
        private bool bOptListRequested;

        /// <summary>
        /// True when the created client does not report remote hosting, meaning this instance owns
        /// the connection. Only then does Disconnect call the API's Disconnect;
        /// IsRemoteHostingEnabled returns its inverse.
        /// </summary>
        private bool bFirstClient;

        //SymbolList Functions are working if bLoginCompleted is true
        //LoginComplete uses to force loading OPTIONS after successful login
        private bool bLoginCompleted;

        /// <summary>
        /// Contracts queued by RequestPositionInfo. UpdateMP answers each one on the next timer
        /// tick, for every account, and then empties the table.
        /// </summary>
        private Hashtable MPReqs;
        /// <summary>
        /// Stays false until RequestContrInfo finds contract groups loaded. Until then each timer
        /// tick only retries that request and skips the other jobs.
        /// </summary>
        private bool ContrInfoRequested;
        //request of all contracts groups avaiable
        //must be initialized in the LoginCompleted function or so on

        private bool bNeedReplayPnL;
        private bool bNeedReplayOrders;
        private bool bAccountListRequested;
        /// <summary>
        /// Ticks left before a pending replay may run; see CheckNeedReplay.
        /// </summary>
        private long ReplayTimeout;

        /// <summary>
        /// True from the start of an asynchronous connect until login completes, fails or
        /// disconnects. While set, Connect returns at once and IsConnectionClosed reports the
        /// connection as open.
        /// </summary>
        private bool bConnecting;

        //Timer & Collect data variables
        private OECRTData[] m_RTData;
        /// <summary>
        /// Number of valid records at the front of m_RTData. The array can be longer, because
        /// AddRTTick grows it in steps of 30.
        /// </summary>
        private int m_CurRTIndex;
        /// <summary>
        /// Created once by CheckCreated, enabled by Connect and disabled by Disconnect. Its Elapsed
        /// handler runs on thread-pool threads.
        /// </summary>
        private System.Timers.Timer m_RTTimer;

        /// <summary>
        /// Opened by CheckCreated. Log swallows every write error, so while this is null logging
        /// does nothing.
        /// </summary>
        private System.IO.StreamWriter m_LogFile;

        /// <summary>
        /// Re-entrancy guard for OnTimedEvent, because System.Timers.Timer can raise Elapsed again
        /// while an earlier run is still working. Being static, it is shared by every instance.
        /// </summary>
        private static bool bInTimer = false;
        #endregion

        #region =============================================== Methods =============================================
        // Summary:
        //     Constructor.
        public PRILEDEXClass()
        {
            // Tables, the price buffer and the timer stay null here; CheckCreated creates them
            // lazily on the first Connect.
            oecClient1 = null;
            bOptListRequested = false;
            bFirstClient = false;
            m_RTData = null;
            m_RTTimer = null;
            m_CurRTIndex = 0;
            ContrInfoRequested = false;
            bLoginCompleted = false;
            bNeedReplayPnL = false;
            bNeedReplayOrders = false;
            bAccountListRequested = false;
            ReplayTimeout = 0;
            bConnecting = false;
        }
        // Summary:
        //     Initialize the object.
        //
        // Parameters:
        //   ConnectParams:
        //     cm_ConnectParams.
        //
        // Returns:
        //     1 - Successful, 0 - Failed.
        public int Initialize(OECConnectParams ConnectParams)
        {
            // Only stores the parameters and always returns 1. Nothing connects until Connect is
            // called.
            int ret = RES_OK;

            ConnParams = ConnectParams;

            return ret;
        }
        // Summary:
        //     Uninitialize the object.
        //
        // Returns:
        //     1 - Successful, 0 - Failed.
        public int UnInitialize()
        {
            // Disconnect stops the timer and releases handlers and subscriptions before the log is
            // closed and the client reference dropped. Disconnect's own log line is therefore
            // still written.
            int res = RES_OK;
            // A client still connected is disconnected first: the timer stops and its handlers go.
            Disconnect();
            if (m_LogFile != null)
                m_LogFile.Close();
            m_LogFile = null;
            oecClient1 = null;
            // Collect followed by WaitForPendingFinalizers runs the finalizers of objects released
            // here before the method returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return res;
        }
        // Summary:
        //     Send account list to the client.
        //
        // Parameters:
        //   bOnLoginComplete:
        //     Loggin completed state.
        //
        // Returns:
        //     1 on success, 0 on failure.
        private int UpdateAccountList(bool bOnLoginComplete)
        {
            // Fails when there is no client or no accounts yet; otherwise it sends the account
            // names and then a refresh for each account.
            int res = RES_FAIL;
            if (oecClient1 != null && oecClient1.Accounts.Count > 0)
            {
                string[] strAccountNames = new string[oecClient1.Accounts.Count];
                int i = 0;
                foreach (Account acc in oecClient1.Accounts)
                {
                    strAccountNames[i] = acc.Name;
                    ++i;
                }
                // The name array goes in both arguments of the event. This call does not check for
                // null, so a COM sink must be attached first.
                OnAccountListEvent(strAccountNames, strAccountNames);

                //Need to refresh value after Account List Event
                foreach (Account acc in oecClient1.Accounts)
                {
                    // A null position makes the handler send an event with an empty contract and
                    // size 0 that still carries the account's cash, net liquidation value and open
                    // P&L.
                    this.oecClient1_OnAvgPositionChanged(acc, null);
                }

                res = RES_OK;
            }
            return res;
        }
        // Summary:
        //     Request account list from the API.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestAccountList()
        {
            // Answers from the accounts already loaded. The flag set afterwards ends the replay
            // wait in CheckNeedReplay and stays set until Disconnect.
            int res = UpdateAccountList(false);

            //After connection to backoffice, AccountList will come syncronously
            this.bAccountListRequested = true;

            return (res);
        }
        // Summary:
        //     Get account by its name.
        //
        // Parameters:
        //   AName:
        //     Account name.
        //   draft:
        //     OEC order draft account object.
        //
        // Returns:
        //     1 on success, 0 on failure.
        private int GetAccountByName(string AName, ref OrderDraft draft)
        {
            int res = RES_FAIL;
            // Looks the account up by name; an unknown name stores null in the draft and returns
            // 0.
            draft.Account = this.oecClient1.Accounts[AName];
            res = draft.Account == null ? RES_FAIL : RES_OK;
            return res;
        }
        private string GetLogFileName(string Name)
        {
            // Builds a path under the local application data folder, from the company name,
            // product name and product version of the host process's main module, ending in
            // Logs\OECServerProxy\<Name>.log.
            string retname = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\" +
                                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.CompanyName + "\\" +
                                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductName + "\\" +
                                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileVersionInfo.ProductVersion + "\\Logs\\OECServerProxy\\" + Name + ".log";
            return retname;
        }

        private bool CheckCreated()
        {
            // Up to three attempts, each appending the attempt number after ".log", e.g.
            // oecserverproxy.log0, then .log1, then .log2. A locked file moves to the next name. A
            // missing folder makes every attempt fail, which leaves the log null.
            if (m_LogFile == null)
            {
                for (int i = 0; i < 3; ++i)
                {
                    string LogFileName = GetLogFileName("oecserverproxy");
                    try
                    {
                        m_LogFile = new System.IO.StreamWriter(LogFileName + i);
                        m_LogFile.AutoFlush = true;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
            }

            // Each table is created only when null, so repeated Connect calls keep cached
            // contracts, tracked orders and subscriptions.
            if (oecFutureContractList == null)
                oecFutureContractList = new Hashtable();

            if (oecOptionContractList == null)
                oecOptionContractList = new Hashtable();

            if (oecForexContractList == null)
                oecForexContractList = new Hashtable();

            if (oecEquityContractList == null)
                oecEquityContractList = new Hashtable();

            if (oecIndexContractList == null)
                oecIndexContractList = new Hashtable();

            if (oecLookupContractList == null)
                oecLookupContractList = new Hashtable();

            if (PRILEDEXClass.IntOrderIDList == null)
                PRILEDEXClass.IntOrderIDList = new Hashtable();

            if (PRILEDEXClass.IntOrderList == null)
                PRILEDEXClass.IntOrderList = new Hashtable();

            if (this.MPReqs == null)
                this.MPReqs = new Hashtable();

            if (this.CurPrices == null)
                this.CurPrices = new Hashtable();

            if (this.CurDOMPrices == null)
                this.CurDOMPrices = new Hashtable();

            if (this.SubscrRTContr == null)
                this.SubscrRTContr = new Hashtable();

            if (this.DOMContr == null)
                this.DOMContr = new Hashtable();

            if (PRILEDEXClass.HistReqIDs == null)
                PRILEDEXClass.HistReqIDs = new Hashtable();

            if (this.m_RTSubscriptions == null)
                this.m_RTSubscriptions = new Hashtable();

            if (this.m_WaitRTSubscribes == null)
                this.m_WaitRTSubscribes = new Hashtable();

            // Starts as an empty buffer; AddRTTick grows it.
            if (this.m_RTData == null)
                this.m_RTData = new OECRTData[0];

            // Created once and not started here; Connect enables it. The interval is in
            // milliseconds and sets the pace of every job in OnTimedEvent.
            if (this.m_RTTimer == null)
            {
                this.m_RTTimer = new System.Timers.Timer();
                this.m_RTTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                this.m_RTTimer.Interval = 160; //10 times/40ms
            }

            try
            {
                // The client is created once per instance, with the remoting flag from the connect
                // parameters. A creation error is swallowed and leaves the client null, so the
                // method returns false.
                if (this.oecClient1 == null)
                    this.oecClient1 = OECClient.CreateInstance(this.ConnParams.m_bAllowRemoting);

                // A client that reports remote hosting is treated as not owned: Disconnect later
                // leaves that connection open.
                if (this.oecClient1 != null)
                    this.bFirstClient = (bool)!this.oecClient1.RemoteHostingEnabled;
            }
            catch (Exception)
            {

            }

            return (this.oecClient1 == null ? false : true);
        }

        // Synchronized: the timer thread and the API's callbacks share the collected data.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateRT()
        {
            // Sends only the first m_CurRTIndex records, then shrinks the buffer to zero. For
            // example, 45 records in a 60-slot array go out as one array of 45. An exception from
            // the sink is swallowed and that batch is still discarded.
            int len = this.m_RTData.Length;
            if (len > 0)
            {
                try
                {
                    this.OnPriceChangedEvent(this.m_RTData.Take(this.m_CurRTIndex).ToArray());
                }
                catch (Exception)
                {

                }
                System.Array.Resize(ref this.m_RTData, 0);
            }
            this.m_CurRTIndex = 0;
        }

        /// <summary>
        /// Newest order state timestamp seen. UpdateOrderStates only looks at states stamped at or
        /// after it.
        /// </summary>
        private static DateTime m_LastOrderStateTime;
        private static DateTime m_LastUpdateOrderStates;
        /// <summary>
        /// Does nothing until login stores a time. Login stores a time 60 s ahead, so the first
        /// rescan can only come 90 s after login, and later rescans at most every 30 s.
        /// </summary>
        private void CheckUpdateOrderStates()
        {
            if (m_LastUpdateOrderStates.Ticks > 0)
            {
                DateTime dtTimeout = DateTime.UtcNow;

                if (m_LastUpdateOrderStates.AddSeconds(30) < dtTimeout)
                {
                    UpdateOrderStates();
                    m_LastUpdateOrderStates = dtTimeout;
                }
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Until contract groups have been loaded, a tick only retries RequestContrInfo. After
            // that it runs replay, queued positions, the price flush and order completion in that
            // order. An exception skips the rest of that tick but still clears the guard.
            if (bInTimer)
                return;
            bInTimer = true;

            if (!this.ContrInfoRequested)
            {
                try
                {
                    RequestContrInfo();
                }
                catch (Exception)
                {

                }
                bInTimer = false;
                return;
            }
            try
            {
                CheckNeedReplay();
                UpdateMP();
                UpdateRT();
                SendCompleteStatus();
            }
            catch (Exception)
            {

            }
            bInTimer = false;
        }

        //Summary:
        //     Connect to server asynchronously.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int Connect()
        {
            // Fails when no client can be created. While a connect is already pending it returns 1
            // without doing anything.
            int res = RES_OK;

            if (!CheckCreated())
                return RES_FAIL;

            if (this.bConnecting)
                return RES_OK;

            // The timer starts before the login completes; OnTimedEvent keeps retrying
            // RequestContrInfo until contract groups appear.
            if (this.m_RTTimer != null)
                this.m_RTTimer.Enabled = true;

            // Delegate equality compares target and method, so the new delegate instances created
            // in Disconnect remove exactly these handlers.
            this.oecClient1.OnLoginComplete += new OnLoginCompleteEvent(this.oecClient1_OnLoginComplete);
            this.oecClient1.OnDisconnected += new OEC.API.OnDisconnectedEvent(this.oecClient1_OnDisconnected);
            this.oecClient1.OnLoginFailed += new OnLoginFailedEvent(this.oecClient1_OnLoginFailed);

            this.oecClient1.OnPriceChanged += new OEC.API.OnPriceChangedEvent(this.oecClient1_OnPriceChanged);
            this.oecClient1.OnTicksReceived += new OEC.API.OnTicksReceivedEvent(this.oecClient1_OnTicksReceived);
            this.oecClient1.OnBarsReceived += new OEC.API.OnBarsReceivedEvent(this.oecClient1_OnBarsReceived);
            this.oecClient1.OnHistoryReceived += new OnHistoryReceivedEvent(this.oecClient1_OnHistoryReceived);
            this.oecClient1.OnError += new OEC.API.OnErrorEvent(this.oecClient1_OnError);
            this.oecClient1.OnContractsChanged += new OnContractsChangedEvent(this.oecClient1_OnContractsChanged);
            this.oecClient1.OnSymbolLookupReceived += new OnSymbolLookupEvent(oecClient1_OnSymbolLookupEvent);
            this.oecClient1.OnOrderFilled += new OEC.API.OnOrderFilledEvent(this.oecClient1_OnOrderFilled);
            this.oecClient1.OnOrderStateChanged += new OnOrderStateChangedEvent(this.oecClient1_OnOrderStateChanged);
            this.oecClient1.OnCommandUpdated += new OnCommandUpdatedEvent(this.oecClient1_OnCommandUpdated);
            this.oecClient1.OnAvgPositionChanged += new OnPositionChangedEvent(this.oecClient1_OnAvgPositionChanged);
            this.oecClient1.OnBalanceChanged += new OnBalanceChangedEvent(this.oecClient1_OnBalanceChanged);
            this.oecClient1.OnDOMChanged += new OEC.API.OnDOMChangedEvent(this.oecClient1_OnDOMChanged);
            this.oecClient1.OnUserMessage += new OnUserMessageEvent(this.oecClient1_OnUserMessage);
            this.oecClient1.OnUserStatusChanged += new OnUserStatusChangedEvent(this.oecClient1_OnUserStatusChanged);

            try
            {
                // A remotely hosted client is already logged in by its host, so the login-complete
                // path runs at once. Otherwise a connect starts only when the client is not
                // already fully connected.
                if (this.oecClient1.RemoteHostingEnabled)
                    oecClient1_OnLoginComplete();
                else if (this.IsConnected() != 1)
                {
                    // Connect is asynchronous: bConnecting stays true until the login-complete,
                    // login-failed or disconnected handler clears it.
                    this.bConnecting = true;
                    this.Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> CONNSCT START");
                    // Summary:
                    //     Opens a asynchronous connection to the OEC order routing system. 
                    //
                    // Parameters:
                    //   server:
                    //     The server address.
                    //
                    //   port:
                    //     The server port number.
                    //
                    //   login:
                    //     The user's login ID.
                    //
                    //   password:
                    //     The user's password.
                    //
                    //   sslConnection:
                    //     if set to true, the connection will be encrypted via SSL.
                    this.oecClient1.Connect(ConnParams.m_Server, ConnParams.m_numPort, ConnParams.m_Login, ConnParams.m_Password, false);
                    this.Log(">>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>> CONNSCT FINISH");
                }
                res = RES_OK;
            }
            catch (Exception ex)
            {
                // On failure, the error is reported, the failure is handled as an unexpected
                // disconnect, and the client is dropped so the next Connect creates a new one.
                if (this.OnErrorEvent != null)
                    this.OnErrorEvent("Connect failed: " + ex.Message);
                this.Log("=============== CONNECT ERR: " + ex.Message);
                oecClient1_OnDisconnected(true);
                oecClient1 = null;
                res = RES_FAIL;
            }
            return res;
        }

        private void CancelRTSubscriptions()
        {
            // Cancels every stored tick subscription and ignores each failure, so one failure does
            // not stop the others. The entries stay in m_RTSubscriptions until Unsubscribe or
            // Subscribe replace them.
            foreach (OEC.API.Subscription s in this.m_RTSubscriptions.Values)
            {
                try
                {
                    //Summary:
                    //     Instuct the API Client to cancel a previously subscribed data subscription.
                    //
                    // Parameters:
                    //   ByValSubscription:
                    //     The asynchronous Subscription class that represents a previously subscribed
                    //     data subscription.
                    this.oecClient1.CancelSubscription(s);
                }
                catch (Exception ex)
                {

                }
            }
        }

        //Summary:
        //     Disconnect from the currently connected server.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int Disconnect()
        {
            // Flags are reset and the timer stopped even when no client exists; the method then
            // returns 0 in that case.
            this.bConnecting = false;
            this.bAccountListRequested = false;
            //Disable call back
            if (this.m_RTTimer != null)
                this.m_RTTimer.Enabled = false;

            if (this.oecClient1 == null)
                return RES_FAIL;

            Log("Disconnect Start");

            this.oecClient1.OnPriceChanged -= new OEC.API.OnPriceChangedEvent(this.oecClient1_OnPriceChanged);
            this.oecClient1.OnTicksReceived -= new OEC.API.OnTicksReceivedEvent(this.oecClient1_OnTicksReceived);
            this.oecClient1.OnBarsReceived -= new OEC.API.OnBarsReceivedEvent(this.oecClient1_OnBarsReceived);
            this.oecClient1.OnHistoryReceived -= new OnHistoryReceivedEvent(this.oecClient1_OnHistoryReceived);
            this.oecClient1.OnContractsChanged -= new OnContractsChangedEvent(this.oecClient1_OnContractsChanged);
            this.oecClient1.OnSymbolLookupReceived -= new OnSymbolLookupEvent(oecClient1_OnSymbolLookupEvent);
            this.oecClient1.OnOrderFilled -= new OEC.API.OnOrderFilledEvent(this.oecClient1_OnOrderFilled);
            this.oecClient1.OnOrderStateChanged -= new OnOrderStateChangedEvent(this.oecClient1_OnOrderStateChanged);
            this.oecClient1.OnCommandUpdated -= new OnCommandUpdatedEvent(this.oecClient1_OnCommandUpdated);
            this.oecClient1.OnAvgPositionChanged -= new OnPositionChangedEvent(this.oecClient1_OnAvgPositionChanged);
            this.oecClient1.OnBalanceChanged -= new OnBalanceChangedEvent(this.oecClient1_OnBalanceChanged);
            this.oecClient1.OnDOMChanged -= new OEC.API.OnDOMChangedEvent(this.oecClient1_OnDOMChanged);
            this.oecClient1.OnUserMessage -= new OnUserMessageEvent(this.oecClient1_OnUserMessage);
            this.oecClient1.OnUserStatusChanged -= new OnUserStatusChangedEvent(this.oecClient1_OnUserStatusChanged);

            // Subscriptions are cancelled before the connection is closed, while the client can
            // still send the cancels.
            CancelRTSubscriptions();

            // Only an owning client is disconnected. A remotely hosted client keeps its
            // connection, and only this instance's handlers are removed. The sleep blocks the
            // caller for one second after the disconnect call.
            if (this.bFirstClient)
            {
                try
                {
                    //Summary:
                    //     Disconnect the Client from the currently connected Backoffice.
                    this.oecClient1.Disconnect();
                }
                catch (Exception ex)
                {
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("Disconnect failed: " + ex.Message);
                }
                System.Threading.Thread.Sleep(1000);
                this.bFirstClient = false;
            }
            // These four handlers are removed only after the disconnect call and the pause, so a
            // disconnect or error reported in that window still reaches this class.
            this.oecClient1.OnLoginComplete -= new OnLoginCompleteEvent(this.oecClient1_OnLoginComplete);
            this.oecClient1.OnLoginFailed -= new OnLoginFailedEvent(this.oecClient1_OnLoginFailed);
            this.oecClient1.OnError -= new OEC.API.OnErrorEvent(this.oecClient1_OnError);
            this.oecClient1.OnDisconnected -= new OEC.API.OnDisconnectedEvent(this.oecClient1_OnDisconnected);
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Log("Disconnect Finish");

            return RES_OK;
        }

        // Summary:
        //     Get contract by string.
        //
        // Parameters:
        //   strContract:
        //     Contract string.
        //
        //   c:
        //     OEC contract object.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int GetContractByString(string strContract, ref Contract c)
        {
            // Returns 0 with no client. Otherwise it searches only local data: the five contract
            // caches in order, then the contracts of every account's average positions, matched by
            // ToString(). On failure c is left null.
            int res = RES_FAIL;
            if (this.oecClient1 == null)
                return RES_FAIL;

            //To avoid a lot of requests for symbolLookup only try to find contracts in cache
            c = (Contract)oecFutureContractList[strContract];
            if (c == null)
                c = (Contract)oecForexContractList[strContract];
            if (c == null)
                c = (Contract)oecEquityContractList[strContract];
            if (c == null)
                c = (Contract)oecIndexContractList[strContract];
            if (c == null)
                c = (Contract)oecOptionContractList[strContract];

            if (c == null)
            {
                foreach (Account acc in this.oecClient1.Accounts)
                {
                    foreach (Position pos in acc.AvgPositions)
                    {
                        if (pos.Contract.ToString() == strContract)
                        {
                            c = pos.Contract;
                            break;
                        }
                    }
                    if (c != null)
                        break;
                }
            }

            res = (c == null ? RES_FAIL : RES_OK);
            return res;
        }
        // Summary:
        //     Subscribe atomatically on Bid, Ask and LastTrade price changes.
        //     Call after Symbol List Functions to catch all contracts
        //
        // Parameters:
        //   strContract:
        //     Symbol.
        //
        //   bDepth:
        //     Depth subscription.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int Subscribe(string strContract, bool bDepth)
        {
            // With a known contract it first drops any existing subscription, then subscribes to
            // quotes, to live ticks starting now, and optionally to DOM. An unknown contract is
            // queued for OnRecvContract and returns 0.
            int ret = RES_FAIL;

            Contract contract = null;
            ret = GetContractByString(strContract, ref contract);
            if (RES_OK == ret)
            {
                try
                {
                    this.Unsubscribe(strContract);

                    // The tick subscription replaces the entry for this symbol, so
                    // oecClient1_OnTicksReceived accepts ticks only from the newest subscription
                    // of each contract.
                    this.oecClient1.Subscribe(contract);
                    //Summary:
                    //     Subscribes to ticks.
                    //
                    // Parameters:
                    //   contract:
                    //     The contract.
                    //
                    //   timestamp:
                    //     The start date-time (should be <DateTimePrecision.None>).
                    Subscription ps = this.oecClient1.SubscribeTicks(contract, DateTime.UtcNow);
                    m_RTSubscriptions[strContract] = ps;

                    if (bDepth)
                    {
                        //Summary:
                        //     Subscribes to DOM.
                        //
                        // Parameters:
                        //   contract:
                        //     The contract.
                        this.oecClient1.SubscribeDOM(contract);
                        this.DOMContr[strContract] = strContract;
                    }
                }
                catch (Exception ex)
                {
                    // An API exception is handled as an unexpected disconnect. The return value
                    // still reflects only the contract lookup.
                    this.oecClient1_OnDisconnected(true);
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("Subscribe failed: " + ex.Message);
                }

            }
            else
            {
                // Returns 0, but OnRecvContract calls Subscribe again, with depth if recorded,
                // when this contract is first cached.
                this.m_WaitRTSubscribes[strContract] = strContract;
                if (bDepth)
                    this.DOMContr[strContract] = strContract;
            }
            return ret;
        }

        // Summary:
        //     Unsubscribe from Bid, Ask and LastTrade price changes.
        //
        // Parameters:
        //   strContract:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int Unsubscribe(string strContract)
        {
            // Undoes Subscribe in reverse: DOM if recorded, then the tick subscription and its
            // tick-fed mark, then quotes. An unknown contract returns 0, and a symbol still
            // waiting in m_WaitRTSubscribes stays queued.
            int ret = RES_FAIL;

            Contract contract = null;
            ret = GetContractByString(strContract, ref contract);
            if (RES_OK == ret)
            {
                try
                {
                    if (this.DOMContr.ContainsKey(strContract))
                    {
                        this.DOMContr.Remove(strContract);
                        //Summary:
                        //     Unsubscribes from DOM.
                        //
                        // Parameters:
                        //   contract:
                        //     The contract.
                        this.oecClient1.UnsubscribeDOM(contract);
                    }
                    OEC.API.Subscription ps = (OEC.API.Subscription)this.m_RTSubscriptions[strContract];
                    if (ps != null)
                    {
                        //Summary:
                        //     Cancels a historical data subscription.
                        //
                        // Parameters:
                        //   sub:
                        //     The subscription.
                        this.oecClient1.CancelSubscription(ps);

                        this.m_RTSubscriptions.Remove(strContract);
                        this.SubscrRTContr.Remove(strContract);
                    }
                    //Summary:
                    //     Unsubscribes the specified contract.
                    //
                    // Parameters:
                    //   contract:
                    //     The contract.
                    this.oecClient1.Unsubscribe(contract);
                }
                catch (Exception ex)
                {
                    this.oecClient1_OnDisconnected(true);
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("Unsubscribe failed: " + ex.Message);
                }
            }
            return ret;
        }
        // Summary:
        //     Request symbol list.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestSymbolList()
        {
            // Needs a client and an attached contract-data sink. Futures and forex, plus options
            // once option symbols were seen, are requested; results arrive later through the
            // contract callbacks. The return does not reflect the request outcome.
            int ret = RES_FAIL;

            if (this.oecClient1 == null || this.OnContractDataEvent == null)
                return RES_FAIL;

            RequestAllContracts();

            ret = RES_OK;

            return ret;
        }

        /// <summary>
        /// Resends every cached contract of one kind to the sink, refilling one data variable for
        /// each contract. Any other kind leaves the table null and sends nothing.
        /// </summary>
        private void UpdateContractData(OECContractType ContractType)
        {
            OECContractData cd = new OECContractData();
            cd.m_Type = ContractType;

            Hashtable hl = null;

            switch (ContractType)
            {
                case OECContractType.OECFutureContract:
                    hl = oecFutureContractList;
                    break;
                case OECContractType.OECOptionContract:
                    hl = oecOptionContractList;
                    break;
                case OECContractType.OECForexContract:
                    hl = oecForexContractList;
                    break;
                case OECContractType.OECEquityContract:
                    hl = oecEquityContractList;
                    break;
                case OECContractType.OECIndexContract:
                    hl = oecIndexContractList;
                    break;
            }

            if (hl != null)
            {
                foreach (Contract c in hl.Values)
                {
                    Contract cont = c;
                    GetContrData(ref cont, ref cd);
                    this.OnContractDataEvent(cd);
                }
            }
        }

        // Summary:
        //     Manual request of system future list.
        //
        // Parameters:
        //   strSymbol:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestFutureSymbolList(string strSymbol)
        {
            // Cached futures are reported first, then a fresh request is sent. The return reflects
            // only whether a request went out.
            UpdateContractData(OECContractType.OECFutureContract);

            int ret = RequestFutureContracts(strSymbol) ? RES_OK : RES_FAIL;

            return ret;
        }

        // Summary:
        //     Manual request of system option list.
        //
        // Parameters:
        //   strSymbol:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestOptionSymbolList(string strSymbol)
        {
            // Same as the future list. In group mode, option bases whose second character matches
            // the symbol's first character are requested before the others.
            UpdateContractData(OECContractType.OECOptionContract);

            int ret = RequestOptionContracts(strSymbol) ? RES_OK : RES_FAIL;

            return ret;
        }

        // Summary:
        //     Manual request of system forex list.
        //
        // Parameters:
        //   strSymbol:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestForexSymbolList(string strSymbol)
        {
            UpdateContractData(OECContractType.OECForexContract);

            int ret = RequestForexContracts(strSymbol) ? RES_OK : RES_FAIL;

            return ret;
        }

        // Summary:
        //     Request a list of equity contracts.
        //
        // Parameters:
        //   strSymbol:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestEquitySymbolList(string strSymbol)
        {
            // Equity requests always go through symbol lookup, so results arrive in
            // oecClient1_OnSymbolLookupEvent.
            UpdateContractData(OECContractType.OECEquityContract);

            int ret = RequestEquityContracts(strSymbol) ? RES_OK : RES_FAIL;

            return ret;
        }

        // Summary:
        //     Request a list of index contracts.
        //
        // Parameters:
        //   strSymbol:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int RequestIndexSymbolList(string strSymbol)
        {
            UpdateContractData(OECContractType.OECIndexContract);

            int ret = RequestIndexContracts(strSymbol) ? RES_OK : RES_FAIL;

            return ret;
        }

        // Summary:
        //     Request an asynchronous historical data query.
        //
        // Returns:
        //     IDObject.
        public int RequestHistory(OECHistoryRequestParams HistoryRequestParams)
        {
            // Maps the type to a request: ticks, 1-minute bars, or day history with an interval of
            // 1440 minutes. Other types return -1. The API subscription ID is returned and mapped
            // to the caller's m_ID, which the data callbacks report back.
            int ret = INVALID_REQUEST_ID;
            switch (HistoryRequestParams.m_Type)
            {
                case OECHistoryType.OECTickHistory:
                    ret = this.RequestTicks(HistoryRequestParams.m_Contract,
                                    HistoryRequestParams.m_StartTime, HistoryRequestParams.m_FinishTime);
                    break;
                case OECHistoryType.OECMinuteHistory:
                    ret = this.RequestBars(HistoryRequestParams.m_Contract,
                                    HistoryRequestParams.m_StartTime, HistoryRequestParams.m_FinishTime, 1);
                    break;
                case OECHistoryType.OECDayHistory:
                    ret = this.RequestDays(HistoryRequestParams.m_Contract,
                                    HistoryRequestParams.m_StartTime, HistoryRequestParams.m_FinishTime);
                    break;
            }
            if (INVALID_REQUEST_ID != ret)
                PRILEDEXClass.HistReqIDs[ret] = HistoryRequestParams.m_ID;
            return ret;
        }

        /// <summary>
        /// Interval 0 with the Tick type asks for raw ticks. Like the other history helpers, an
        /// exception is handled as an unexpected disconnect and -1 is returned.
        /// </summary>
        private int RequestTicks(string strContract, DateTime StartTime, DateTime FinishTime)
        {
            int havg = INVALID_REQUEST_ID;
            Contract contract = null;
            if (RES_OK == this.GetContractByString(strContract, ref contract))
            {
                try
                {
                    //Summary:
                    //     Gets historical Ticks.
                    //
                    // Parameters:
                    //   contract:
                    //     The contract.
                    //
                    //   startTime:
                    //     The start date-time.
                    //
                    //   finishTime:
                    //     The finish date-time.
                    OEC.API.Subscription s = this.oecClient1.RequestBars(contract, StartTime, FinishTime, SubscriptionType.Tick, 0);

                    havg = s.ID;
                }
                catch (Exception e)
                {
                    this.oecClient1_OnDisconnected(true);
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("RequestTicks failed: " + e.Message);
                }
            }
            return havg;
        }

        /// <summary>
        /// Interv is in minutes; RequestHistory always passes 1.
        /// </summary>
        private int RequestBars(string strContract, DateTime StartTime, DateTime FinishTime, int Interv)
        {
            int havg = INVALID_REQUEST_ID;
            Contract contract = null;

            if (RES_OK == this.GetContractByString(strContract, ref contract))
            {
                try
                {
                    //Summary:
                    //     Gets historical Bars.
                    //
                    // Parameters:
                    //   contract:
                    //     The contract.
                    //
                    //   startTime:
                    //     The start date-time.
                    //
                    //   finishTime:
                    //     The finish date-time.
                    //
                    //   Interv:
                    //     The bar interval in minutes.
                    Subscription s = this.oecClient1.RequestBars(contract, StartTime, FinishTime, SubscriptionType.Bar, Interv);

                    havg = s.ID;
                }
                catch (Exception e)
                {
                    this.oecClient1_OnDisconnected(true);
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("RequestBars failed: " + e.Message);
                }
            }
            return havg;
        }

        /// <summary>
        /// The History type with 1440 minutes asks for daily bars. They come back through
        /// oecClient1_OnHistoryReceived, or through oecClient1_OnBarsReceived with the History
        /// type, and are tagged as day history either way.
        /// </summary>
        private int RequestDays(string strContract, DateTime StartTime, DateTime FinishTime)
        {
            int havg = INVALID_REQUEST_ID;
            Contract contract = null;

            if (RES_OK == this.GetContractByString(strContract, ref contract))
            {
                try
                {
                    //Summary:
                    //     Gets historical Days.
                    //
                    // Parameters:
                    //   contract:
                    //     The contract.
                    //
                    //   startTime:
                    //     The start date-time.
                    //
                    //   finishTime:
                    //     The finish date-time.
                    Subscription s = this.oecClient1.RequestBars(contract, StartTime, FinishTime, SubscriptionType.History, 1440);

                    havg = s.ID;
                }
                catch (Exception e)
                {
                    this.oecClient1_OnDisconnected(true);
                    if (this.OnErrorEvent != null)
                        this.OnErrorEvent("RequestHistory failed: " + e.Message);
                }
            }
            return havg;
        }

        // Summary:
        //     Check symbol.
        //
        // Parameters:
        //   strContract:
        //     String contract symbol.
        //
        // Returns:
        //     1 if valid, 0 if invalid.
        public int IsContractReady(string strContract)
        {
            // After login, the first symbol containing " C" or " P" triggers one option contract
            // request, e.g. "XYZ C" sets bOptListRequested. Later option symbols do not trigger it
            // again.
            if (bLoginCompleted && !bOptListRequested)
            {
                if (strContract.Contains(" C") || strContract.Contains(" P"))
                {
                    RequestOptionContracts(strContract);
                    bOptListRequested = true;
                }
            }
            // Ready means present in any contract cache now. Lookup results arrive later, so a
            // caller must ask again to see the contract become ready.
            int res = (null == oecFutureContractList[strContract] && null == oecForexContractList[strContract] &&
                            null == oecEquityContractList[strContract] && null == oecIndexContractList[strContract] &&
                            null == oecOptionContractList[strContract] ? RES_FAIL : RES_OK);

            // A missing symbol is looked up once per connection, as both equity and index.
            // oecLookupContractList remembers it until disconnect.
            if (RES_OK != res && bLoginCompleted && null == oecLookupContractList[strContract])
            {
                oecLookupContractList[strContract] = strContract;
                RequestEquityContracts(strContract);
                RequestIndexContracts(strContract);
            }

            this.OnContractStatusEvent(strContract, RES_OK == res);

            return res;
        }

        // Summary:
        //     Request a contract list from the server. Records additional contract information
        //     for the specified contract. It can additionally send contract updates periodically
        //     (if
        //     Bases.Environment.IsContractInformationUpdated) and the first associated data.
        //
        // Parameters:
        //   ContractData:
        //     Contract data object.
        //
        // Returns:
        //     1 if request sent, or 0 if an order was not sent (an error has occurred).
        public int RequestContractList(OECContractData ContractData)
        {
            // Requires a full connection; see IsConnected. An unlisted contract type returns 0.
            int res = RES_FAIL;
            if (1 == IsConnected())
            {
                switch (ContractData.m_Type)
                {
                    case OECContractType.OECFutureContract:
                        res = RequestFutureContracts(ContractData.m_Symbol) ? RES_OK : RES_FAIL;
                        break;
                    case OECContractType.OECOptionContract:
                        res = RequestOptionContracts(ContractData.m_Symbol) ? RES_OK : RES_FAIL;
                        break;
                    case OECContractType.OECForexContract:
                        res = RequestForexContracts(ContractData.m_Symbol) ? RES_OK : RES_FAIL;
                        break;
                    case OECContractType.OECEquityContract:
                        res = RequestEquityContracts(ContractData.m_Symbol) ? RES_OK : RES_FAIL;
                        break;
                    case OECContractType.OECIndexContract:
                        res = RequestIndexContracts(ContractData.m_Symbol) ? RES_OK : RES_FAIL;
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Fills a new-order draft: contract and named account first, then flags, side, quantity,
        /// type and both prices. Start and end are fixed at the API minimum and maximum, so the
        /// order is GTC. The draft passes only if GetInvalidParts reports no invalid part.
        /// </summary>
        private int GetOrderDraftByParams(string strContract, OECOrderParams OrderParams, ref OrderDraft draft)
        {
            Contract contract = null;

            int res = GetContractByString(strContract, ref contract);
            if (RES_OK == res)
            {
                //Summary:
                //     Gets a valid account for the specified <OEC.API.OrderDraft>. Do not set <OEC.API.OrderDraft.Account>
                //     of the specified draft by yourself! Otherwise this method will return <OEC.Data.OrderParts.Account>
                //     as invalid and other draft parts as valid. If an account returned, do not
                //     change the <OEC.API.OrderDraft.Account> by yourself! Otherwise this method
                //     will return <OEC.Data.OrderParts.Account> as invalid and other draft parts
                //     as valid. Other draft parts may be changed without any limitations.
                res = GetAccountByName(OrderParams.m_AddParams.m_Account, ref draft);
            }

            if (RES_OK == res)
            {
                draft.Contract = contract;

                /*
                        Summary:
                             When placing a new order:

                             Direct=allow direct access for placing order (DEA) with
                             OEC.API.OrderType = MarketATC or LimitATC or StopLimitATC.

                             DontDirect=prohibit direct access mode, using OEC network.

                             C101=1155-day session for NASDAQ contracts.

                             C-101=15:15-day session for NASDAQ contracts.

                             Default=place an order using the default settings. The default
                             settings are “Direct=DontDirect”, “C101=False” and “C-101=False”. 
                             When placing modifying/canceling orders:

                             Direct=cannot be specified.

                             DontDirect=cannot be specified.

                             C101=cannot be specified.

                             C-101=cannot be specified.

                             Default=means there is not a special rule.
                 */
                draft.Flags = (OrderFlags)OrderParams.m_AddParams.m_Flags;

                //Summary:
                //     Order side.
                //
                // Remarks:
                //     Once the <OEC.API.OrderDraft> had been used for the order placing, the event
                //     <ErrorEvent> occurred and associated <OEC.API.Command> has the state <OEC.Data.CommandState.Result><OEC.Data.SuccessResult>,
                //     this <OEC.API.OrderDraft> cannot be directly used for the order placing.
                //     To avoid this, you can call the method <CloneDraft>
                //     , change all necessary settings and then call the <OEC.API.Accounts.PlaceOrder(System.String,OEC.API.OrderDraft,System.Boolean,System.Boolean)>
                //     method.
                draft.Side = OrderParams.m_bBuy ? OrderSide.Buy : OrderSide.Sell;
                // Quantity is taken as given; GetInvalidParts decides whether the draft is valid.
                draft.Quantity = OrderParams.m_Quantity;

                //Summary:
                //     Reset external data.
                draft.ClearExtData();

                // Summary:
                //     OECOrderType.
                draft.Type = (OrderType)OrderParams.m_Type;

                //IMPORTANT: this is not supported on TT server right now and never should be modified!!
                draft.Start = OEC.API.Version.MinimumStart;
                //Summary:
                //     The maximum order end.
                //
                // Remarks:
                //     If user specifies this value as the order end, the order will be treated
                //     as an order with TIF GTC (good till cancel). The Back-Office must not assign
                //     a TIF GTD (good till date) with <OEC.API.Version.MaximumEnd> as the order
                //     end!
                draft.End = OEC.API.Version.MaximumEnd;

                //Summary:
                //     Version price (this property is in effect only with new versions placing).
                draft.Price = OrderParams.m_Price1;

                //Summary:
                //     Version price-2 (this property is in effect only with new versions placing).
                draft.Price2 = OrderParams.m_Price2;

                // OrderParts is a set of flags naming the invalid parts; any flag set makes the
                // draft fail.
                OrderParts invalidParts = draft.GetInvalidParts();

                res = invalidParts == OrderParts.None ? RES_OK : RES_FAIL;
            }
            return res;
        }

        /// <summary>
        /// The contract lookup only checks the symbol; contract, account and side of the order are
        /// not changed. Quantity, type and both prices are copied into the modify draft.
        /// </summary>
        private int ModyfyOrderDraftByParams(string strContract, OECOrderParams OrderParams, ref ModifyOrderDraft draft)
        {
            Contract contract = null;

            int res = GetContractByString(strContract, ref contract);
            if (RES_OK == res)
            {
                draft.Quantity = OrderParams.m_Quantity;

                //IMPORTANT: this is not supported on TT server right now and never should be modified!!
                // Summary:
                //     OECOrderType.
                draft.Type = (OrderType)OrderParams.m_Type;
                
                //Summary:
                //     Version price (this property is in effect only with new versions placing).
                draft.Price = OrderParams.m_Price1;

                //Summary:
                //     Version price-2 (this property is in effect only with new versions placing).
                draft.Price2 = OrderParams.m_Price2;

                OrderParts invalidParts = draft.GetInvalidParts();

                res = invalidParts == OrderParts.None ? RES_OK : RES_FAIL;
            }
            return res;
        }

        public static string UUID_DEFINE_OECOrderType = "F18717C0-6A7D-4CE0-A028-FED769B5156E";

        /// <summary>
        /// Static map from API Order object to its CIntOrderInfo. Because the API can hand back a
        /// different object for the same order, CheckOrderObj and UpdateOrderObjs move entries to
        /// the current object by matching Order.ID.
        /// </summary>
        private static Hashtable IntOrderIDList;
        /// <summary>
        /// Static inverse map, caller order ID to API Order. Every add, rekey or removal updates
        /// both tables together.
        /// </summary>
        private static Hashtable IntOrderList;
        /// <summary>
        /// Completion tracking per order. A zero m_CompleteTime means the wait has not started.
        /// m_CompleteStatus set means the final state was sent or the order was fully filled.
        /// m_Cancelled shortens the wait in SendCompleteStatus from 10 s to 1 s.
        /// </summary>
        public class CIntOrderInfo
        {
            /// <summary>
            /// Marshalled as a 32-bit integer for COM.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public int m_IntOrderID;
            public bool m_CompleteStatus;
            public DateTime m_CompleteTime;
            public bool m_Cancelled;
            public CIntOrderInfo(int IntOrderID)
            {
                m_IntOrderID = IntOrderID;
                m_CompleteStatus = false;
                m_Cancelled = false;
            }
        };

        /// <summary>
        /// Offsets the ticket number by 1000, e.g. ticket 25 gives 1025.
        /// </summary>
        private int GetIntOrderID(ref Order ord)
        {
            return ord.TicketNumber + 1000;
        }

        /// <summary>
        /// A stop or stop-limit already touched becomes a market order with price 0. A buy triggers
        /// when its stop is at or below the ask, a sell when its stop is at or above the bid.
        /// Example: buy stop 100.25 with ask 100.50 converts. Without a cached price nothing
        /// changes, and the result is false.
        /// </summary>
        private bool ConvertOrderParams(string strContract, ref OECOrderParams NewOrderParams)
        {
            bool bConvert = false;

            if ((this.CurPrices.ContainsKey(strContract)))
            {
                OECRTData CurPrice = (OECRTData)this.CurPrices[strContract];
                // To Hit bid/ask
                if (OECOrderType.OECStopLimitOrder == NewOrderParams.m_Type || OECOrderType.OECStopOrder == NewOrderParams.m_Type)
                {
                    if (NewOrderParams.m_bBuy)
                    {
                        if (NewOrderParams.m_Price1 <= (CurPrice.m_Ask))
                        {
                            NewOrderParams.m_Type = OECOrderType.OECMarketOrder;
                            NewOrderParams.m_Price1 = 0;
                            bConvert = true;
                        }
                    }
                    else
                    {
                        if (NewOrderParams.m_Price1 >= (CurPrice.m_Bid))
                        {
                            NewOrderParams.m_Type = OECOrderType.OECMarketOrder;
                            NewOrderParams.m_Price1 = 0;
                            bConvert = true;
                        }                        
                    }
                }
            }

            return bConvert;
        }

        // Summary:
        //     Creates a new order.
        //
        // Parameters:
        //   OrderParams:
        //     Parameters of an order.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int PlaceOrder(string strContract, OECOrderParams OrderParams)
        {
            // Looks for an existing order under the caller's ID, first in IntOrderList, then among
            // the client's orders by broker ID. Found orders are modified; otherwise a new order
            // is sent unless the caller asked for a modify.
            int res = RES_FAIL;

            Log("PlaceOrder: Price1= " + OrderParams.m_Price1 + " Price2= " + OrderParams.m_Price2 +
                " Qty= " + OrderParams.m_Quantity + " IntID= " + OrderParams.m_IntOrderID);

            int IntOrderID = OrderParams.m_IntOrderID;

            OECOrderParams NewOrderParams = OrderParams;
            // The converted parameters are used only on the new-order path below; the modify path
            // builds its draft from OrderParams.
            ConvertOrderParams(strContract, ref NewOrderParams);

            ModifyOrderDraft draftModify = null;
            Order oldOrder = null;
            if (PRILEDEXClass.IntOrderList.ContainsKey(IntOrderID))
                oldOrder = (Order)PRILEDEXClass.IntOrderList[IntOrderID];
            else if (this.oecClient1.Orders.ContainsKey(IntOrderID))
                oldOrder = this.oecClient1.Orders[IntOrderID];

            Log("PlaceOrderConv: Price1= " + NewOrderParams.m_Price1 + " Price2= " + NewOrderParams.m_Price2 +
                " Qty= " + NewOrderParams.m_Quantity + " IntID= " + NewOrderParams.m_IntOrderID);

            try
            {
                if (oldOrder != null)
                {
                    Log("ModifyStart");
                    //Summary:
                    //     Creates a new order draft which can be used for modifying an existing order.
                    //
                    // Parameters:
                    //   orderToModify:
                    //     Order to modify.
                    draftModify = this.oecClient1.CreateDraft(oldOrder);
                }
            }
            catch (Exception)
            {

            }
            // The modify path always returns here. An exception is only logged and gives 0 without
            // an error event.
            if (draftModify != null)
            {
                try
                {
                    if (RES_OK == this.ModyfyOrderDraftByParams(strContract, OrderParams, ref draftModify))
                    {
                        //Summary:
                        //     Modifies an order.
                        //
                        // Parameters:
                        //   draft:
                        //     Modify order draft.
                        Order neworder = this.oecClient1.ModifyOrder(draftModify);

                        if (null != neworder)
                        {
                            Log("ModifyOrder OK " + neworder);
                            res = RES_OK;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("ModifyOrder exception " + ex);
                }
                return res;
            }

            // A modify request for an order no longer found in either table is refused instead of
            // being sent as a new order.
            if (OrderParams.m_bModify)
            {
                Log("Modify Cancelled order!!!!!! " + OrderParams.m_IntOrderID);
                return RES_FAIL;
            } 

            try
            {
                //Summary:
                //     Creates a new order draft.
                OrderDraft draft = this.oecClient1.CreateDraft();

                if (RES_OK == this.GetOrderDraftByParams(strContract, NewOrderParams, ref draft))
                {
                    Log("SendOrder Start");
                    //Summary:
                    //     Places an order.
                    //
                    // Parameters:
                    //   draft:
                    //     Order draft.
                    Order newog = this.oecClient1.SendOrder(draft);
                    if (null != newog)
                    {
                        Log("SendOrder OK " + newog);
                        // Both tables are filled only after SendOrder returns an order; order
                        // callbacks that arrive earlier reach GetManualOrderBaseData and may adopt
                        // the order under its broker ID.
                        PRILEDEXClass.IntOrderIDList[newog] = new PRILEDEXClass.CIntOrderInfo(IntOrderID);

                        PRILEDEXClass.IntOrderList[IntOrderID] = newog;
                        Log("SendOrder IntOrderID= " + IntOrderID + " IsFinalState= " + newog.IsFinalState);
                        res = RES_OK;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("PlaceOrder exception " + ex);
                if (this.OnErrorEvent != null)
                    this.OnErrorEvent("SendOrder failed: " + ex.Message);
            }

            return res;
        }

        /// <summary>
        /// Tells the caller about an order that will not be sent, by raising Working and then
        /// Cancelled for its caller ID with broker ID -1 and no fills. The same event variable is
        /// raised twice with only the state changed.
        /// </summary>
        private int SendCanceledStatus(string strContract, OECOrderParams OrderParams)
        {
            OECOrderStateEvent re = new OECOrderStateEvent();
            re.m_BaseData.m_IntOrderID = OrderParams.m_IntOrderID;
            re.m_BaseData.m_BrokerOrderID = INVALID_ORDER_ID;
            re.m_BaseData.m_Contract = strContract;
            re.m_BaseData.m_FilledQuantity = 0;
            re.m_BaseData.m_TotalQuantity = OrderParams.m_Quantity;
            re.m_BaseData.m_AvgPrice = 0;
            re.m_Text = "";
            re.m_OldOrderState = OECOrderState.OECOrderNone;

            re.m_OrderState = OECOrderState.OECOrderWorking;
            this.OnOrderStateEvent(re);

            re.m_OrderState = OECOrderState.OECOrderCancelled;
            this.OnOrderStateEvent(re);
            return RES_OK;
        }

        /// <summary>
        /// A single order is placed as is. Otherwise the first exit order, then the first entry
        /// order, that would convert to market is placed alone and the rest are reported cancelled.
        /// Failing that, one buy and one sell are chosen by closeness to the market and sent alone
        /// or as an OCO pair.
        /// </summary>
        public int PlaceOrderColl(string strContract, OECOrderCollParams OrderCollParams)
        {
            int res = RES_FAIL;

            OECOrderParams UseOrderParams = new OECOrderParams();
            UseOrderParams.m_IntOrderID = INVALID_ORDER_ID;
            if (1 == OrderCollParams.m_Params.Length)
            {
                UseOrderParams = OrderCollParams.m_Params[0];
            }
            else
            {
                for (int i = 0; i < OrderCollParams.m_Params.Length; ++i)
                {
                    if (!OrderCollParams.m_Params[i].m_bEntry)
                    {
                        UseOrderParams = OrderCollParams.m_Params[i];
                        if (ConvertOrderParams(strContract, ref UseOrderParams))
                            break;
                        // Resetting the ID marks "no order chosen yet", so the checks below can
                        // see that no order converted.
                        UseOrderParams.m_IntOrderID = INVALID_ORDER_ID;
                    }
                }

                if (INVALID_ORDER_ID == UseOrderParams.m_IntOrderID)
                {
                    for (int i = 0; i < OrderCollParams.m_Params.Length; ++i)
                    {
                        if (OrderCollParams.m_Params[i].m_bEntry)
                        {
                            UseOrderParams = OrderCollParams.m_Params[i];
                            if (ConvertOrderParams(strContract, ref UseOrderParams))
                                break;
                            UseOrderParams.m_IntOrderID = INVALID_ORDER_ID;
                        }
                    }
                }
            }

            // A converted order is placed alone; every other order in the group gets a synthetic
            // Working/Cancelled pair first.
            if (INVALID_ORDER_ID != UseOrderParams.m_IntOrderID)
            {
                for (int i = 0; i < OrderCollParams.m_Params.Length; ++i)
                    if (UseOrderParams.m_IntOrderID != OrderCollParams.m_Params[i].m_IntOrderID)
                        this.SendCanceledStatus(strContract, OrderCollParams.m_Params[i]);

                res = this.PlaceOrder(strContract, UseOrderParams);
                return res;
            }

            OECOrderParams ChosenBuyOrderParams = new OECOrderParams();
            OECOrderParams ChosenSellOrderParams = new OECOrderParams();

            ChosenBuyOrderParams.m_IntOrderID = ChosenSellOrderParams.m_IntOrderID = INVALID_ORDER_ID;
            ChosenBuyOrderParams.m_Price1 = ChosenSellOrderParams.m_Price1 = INVALID_PRICE;
            ChosenBuyOrderParams.m_bEntry = ChosenSellOrderParams.m_bEntry = true;

            int ChosenBuyIndex = INVALID_INDEX_ID;
            int ChosenSellIndex = INVALID_INDEX_ID;

            // Without a cached price bid and ask stay 0, so closeness becomes the absolute price.
            // For example, buys at 99 and 101 then give 99.
            OECRTData CurPrice = new OECRTData();
            CurPrice.m_Ask = CurPrice.m_Bid = INVALID_PRICE;
            if ((this.CurPrices.ContainsKey(strContract)))
                CurPrice = (OECRTData)this.CurPrices[strContract];

            for (int i = 0; i < OrderCollParams.m_Params.Length; ++i)
            {
                if (OrderCollParams.m_Params[i].m_bBuy)
                {
                    // A buy replaces the current choice when none is chosen, when it is nearer the
                    // ask, or when it is an exit and the current choice is an entry. Example: ask
                    // 101.00, entry buys at 100.50 and 102.00 give 100.50. A nearer entry can
                    // still replace a chosen exit.
                    if (INVALID_PRICE == ChosenBuyOrderParams.m_Price1 ||
                        (Math.Abs(OrderCollParams.m_Params[i].m_Price1 - CurPrice.m_Ask) <  Math.Abs(ChosenBuyOrderParams.m_Price1 - CurPrice.m_Ask)) ||
                        (!OrderCollParams.m_Params[i].m_bEntry && ChosenBuyOrderParams.m_bEntry))
                    {
                        ChosenBuyOrderParams = OrderCollParams.m_Params[i];
                        ChosenBuyIndex = i;
                    }
                }
                else
                {
                    if (INVALID_PRICE == ChosenSellOrderParams.m_Price1 ||
                        (Math.Abs(OrderCollParams.m_Params[i].m_Price1 - CurPrice.m_Bid) < Math.Abs(ChosenSellOrderParams.m_Price1 - CurPrice.m_Bid))
                        || (!OrderCollParams.m_Params[i].m_bEntry && ChosenSellOrderParams.m_bEntry))
                    {
                        ChosenSellOrderParams = OrderCollParams.m_Params[i];
                        ChosenSellIndex = i;
                    }
                }
            }

            // The chosen buy and sell always differ in side, so this holds whenever both exist
            // with different types. The entry leg is then dropped, the sell checked first, and
            // only the other leg is placed below.
            if ((INVALID_INDEX_ID != ChosenBuyIndex) && (INVALID_INDEX_ID != ChosenSellIndex) && (ChosenSellOrderParams.m_Type != ChosenBuyOrderParams.m_Type)
                && (ChosenSellOrderParams.m_bBuy != ChosenBuyOrderParams.m_bBuy))
            {
                // Entry order must be send first, exit order will be STOP type
                if (ChosenSellOrderParams.m_bEntry)
                    ChosenSellIndex = INVALID_INDEX_ID;
                else if (ChosenBuyOrderParams.m_bEntry)
                    ChosenBuyIndex = INVALID_INDEX_ID;
            }
            // Every order that was not chosen, including a leg just dropped, is reported to the
            // caller as cancelled.
            for (int i = 0; i < OrderCollParams.m_Params.Length; ++i)
            {
                if (i != ChosenBuyIndex && i != ChosenSellIndex)
                    this.SendCanceledStatus(strContract, OrderCollParams.m_Params[i]);
            }

            if (INVALID_INDEX_ID == ChosenBuyIndex && INVALID_INDEX_ID != ChosenSellIndex)
            {
                // Buy(Entry), Sell(Exit)
                res = this.PlaceOrder(strContract, ChosenSellOrderParams);
                return res;
            }
            else if (INVALID_INDEX_ID == ChosenSellIndex && INVALID_INDEX_ID != ChosenBuyIndex)
            {
                // Sell(Entry), Buy(Exit)
                res = this.PlaceOrder(strContract, ChosenBuyOrderParams);
                return res;
            }

            try
            {
                //Summary:
                //     Creates a new order draft.
                OrderDraft draftBuy = this.oecClient1.CreateDraft();
                OrderDraft draftSell = this.oecClient1.CreateDraft();

                if (RES_OK == this.GetOrderDraftByParams(strContract, ChosenBuyOrderParams, ref draftBuy) &&
                        RES_OK == this.GetOrderDraftByParams(strContract, ChosenSellOrderParams, ref draftSell))
                {
                    OrderDraft[] OCODrafts = new OrderDraft[] { draftBuy, draftSell };

                    // Newogs[0] is recorded for the buy leg and Newogs[1] for the sell leg, in the
                    // order of OCODrafts.
                    Order[] Newogs = this.oecClient1.SendOCOOrders(OCODrafts);

                    PRILEDEXClass.IntOrderIDList[Newogs[0]] = new PRILEDEXClass.CIntOrderInfo(OrderCollParams.m_Params[ChosenBuyIndex].m_IntOrderID);
                    PRILEDEXClass.IntOrderList[OrderCollParams.m_Params[ChosenBuyIndex].m_IntOrderID] = Newogs[0];

                    PRILEDEXClass.IntOrderIDList[Newogs[1]] = new PRILEDEXClass.CIntOrderInfo(OrderCollParams.m_Params[ChosenSellIndex].m_IntOrderID);
                    PRILEDEXClass.IntOrderList[OrderCollParams.m_Params[ChosenSellIndex].m_IntOrderID] = Newogs[1];
                    res = RES_OK;
                }
            }
            catch (Exception ex)
            {
                if (this.OnErrorEvent != null)
                    this.OnErrorEvent("SendOCOOrders failed: " + ex.Message);
            }

            return res;
        }

        // Summary:
        //     Cancel the order.
        //
        // Parameters:
        //   IntOrderID:
        //     Order id.
        //
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int CancelOrder(int IntOrderID)
        {
            // Finds the order the same way as PlaceOrder. It returns 1 once the cancel request is
            // sent; the resulting state comes later through the order callbacks. Exceptions are
            // only logged.
            int res = RES_FAIL;
            try
            {
                //Summary:
                //     Cancels an order.
                //
                // Parameters:
                //   order:
                //     Order.
                OEC.API.Order og = null;
                if (PRILEDEXClass.IntOrderList.ContainsKey(IntOrderID)) 
                    og = (OEC.API.Order)PRILEDEXClass.IntOrderList[IntOrderID];
                else if (this.oecClient1.Orders.ContainsKey(IntOrderID))
                    og = this.oecClient1.Orders[IntOrderID];

                if (null != og)
                {
                    this.oecClient1.CancelOrder(og);
                    Log("CancelOrder " + og);
                    res = RES_OK;
                }
                else
                {
                    Log("CancelOrder not found " + og);
                }
            }
            catch (Exception ex)
            {
                Log("CancelOrder exception " + ex);
            }

            return res;
        }

        private void CheckNeedReplay()
        {
            // While no account list has been requested, each tick only counts down. StartReplay
            // sets 5, so about five ticks of 160 ms pass before the replay can run. Pending flags
            // stay set until login has completed.
            if (!this.bAccountListRequested && this.ReplayTimeout > 0)
            {
                --this.ReplayTimeout;
                return;
            }
            
            if (this.bLoginCompleted)
            {
                if (this.bNeedReplayPnL)
                {
                    this.bNeedReplayPnL = false;
                    this.Replay(OECReplayType.OECReplayType_PnL);
                }
                if (this.bNeedReplayOrders)
                {
                    this.bNeedReplayOrders = false;
                    this.Replay(OECReplayType.OECReplayType_Orders);
                }
            }
        }

        /// <summary>
        /// Locked with RequestPositionInfo so the queue cannot change while it is drained. Each
        /// queued contract is answered for every account: the real position if one exists,
        /// otherwise a zero-size event with the account values.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateMP()
        {
            foreach (Contract c in this.MPReqs.Values)
            {
                foreach (Account acc in this.oecClient1.Accounts)
                {
                    Position pos = acc.AvgPositions[c];
                    if (pos != null)
                        this.oecClient1_OnAvgPositionChanged(acc, pos);
                    else
                    {
                        OECAvgPositionChangedEvent re = new OECAvgPositionChangedEvent();
                        re.m_Account = acc.ToString();
                        re.m_Contract = c.ToString();
                        re.m_Size = 0;
                        re.m_OpenPL = 0;

                        InitAccountValue(ref re, acc);

                        this.OnAvgPositionChangedEvent(re);
                    }
                }
            }

            this.MPReqs.Clear();
        }

        /// <summary>
        /// Resends every average position of every account. Used after a balance change and for a
        /// P&amp;L replay.
        /// </summary>
        private void RefreshMP()
        {
            foreach (Account acc in this.oecClient1.Accounts)
            {
                foreach (Position p in acc.AvgPositions)
                {
                    oecClient1_OnAvgPositionChanged(acc, p);
                }
            }
        }

        // Summary:
        //     Request position information.
        //
        // Parameters:
        //   strContract:
        //     Symbol.
        //
        // Returns:
        //     1 on success, 0 on failure.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int RequestPositionInfo(string strContract)
        {
            // Only queues the contract; UpdateMP sends the answer on the next timer tick. The
            // return reflects only the contract lookup.
            int res = RES_FAIL;

            Contract c = null;
            res = this.GetContractByString(strContract, ref c);
            if (RES_OK == res)
            {
                this.MPReqs[strContract] = c;
            }
            return res;
        }

        /// <summary>
        /// Requires a full connection. Equity, index, and futures with a specific symbol use a
        /// symbol lookup of up to 50 uppercase matches. Index sends a second lookup that also
        /// includes equity kinds. Everything else requests contract groups.
        /// </summary>
        private bool RequestContracts(ContractKind ContrKind, string strSymbol)
        {
            if (1 != IsConnected())
                return false;

            bool bRes = false;
            if (ContractKind.Equity == ContrKind || ContractKind.Index == ContrKind ||
                (ContractKind.Future == ContrKind && SYMLIST_ALL != strSymbol && strSymbol.Length > 0))
            {
                SymbolLookupCriteria SLCriteria = new SymbolLookupCriteria();
                SymbolLookupCriteria SLCriteriaIE = new SymbolLookupCriteria();
                SLCriteriaIE.DesiredResultCount = SLCriteria.DesiredResultCount = 50;
                SLCriteriaIE.SearchText = SLCriteria.SearchText = strSymbol;
                SLCriteriaIE.Mode = SLCriteria.Mode = SymbolLookupMode.SearchUppercase;
                SLCriteria.ContractKinds.Add(ContrKind);
                SLCriteriaIE.ContractKinds.Add(ContrKind);
                if (ContractKind.Index == ContrKind)
                    SLCriteriaIE.ContractKinds.Add(ContractKind.Equity);
                try
                {
                    this.oecClient1.SymbolLookup(SLCriteria);
                    if (ContractKind.Index == ContrKind)
                        this.oecClient1.SymbolLookup(SLCriteriaIE);

                    bRes = true;
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // Group mode ends up requesting every base contract of the kind; the symbol only
                // puts some first. For "ES", option bases with 'E' as second character go first,
                // then bases starting with 'E', then the rest. groups stops a base from being
                // requested twice.
                Hashtable groups = new Hashtable();
                if (strSymbol.Length > 0)
                {
                    if (ContrKind == ContractKind.Option)
                    {
                        foreach (ContractGroup cg in this.oecClient1.ContractGroups)
                        {
                            foreach (BaseContract bc in cg.BaseContracts)
                            {
                                if (bc.ContractKind == ContrKind && bc.ToString().Length > 1 && bc.ToString()[1] == strSymbol[0])
                                {
                                    this.oecClient1.RequestContracts(bc);
                                    groups[bc.ToString()] = bc;
                                    bRes = true;
                                }
                            }
                        }
                    }

                    foreach (ContractGroup cg in this.oecClient1.ContractGroups)
                    {
                        foreach (BaseContract bc in cg.BaseContracts)
                        {
                            if (bc.ContractKind == ContrKind && null == groups[bc.ToString()] && bc.ToString().Length > 0 && bc.ToString()[0] == strSymbol[0])
                            {
                                bRes = true;
                                this.oecClient1.RequestContracts(bc);
                                groups[bc.ToString()] = bc;
                            }
                        }
                    }
                }

                foreach (ContractGroup cg in this.oecClient1.ContractGroups)
                {
                    foreach (BaseContract bc in cg.BaseContracts)
                    {
                        if (bc.ContractKind == ContrKind && null == groups[bc.ToString()])
                        {
                            bRes = true;
                            this.oecClient1.RequestContracts(bc);
                        }
                    }
                }
            }
            return bRes;
        }

        /// <summary>
        /// Each kind wrapper turns any exception into false, so callers such as IsContractReady go
        /// on regardless.
        /// </summary>
        private bool RequestFutureContracts(string strSymbol)
        {
            bool bRes = false;
            try
            {
                bRes = RequestContracts(ContractKind.Future, strSymbol);
            }
            catch (Exception ex)
            {
            }
            return bRes;
        }

        private bool RequestOptionContracts(string strSymbol)
        {
            bool bRes = false;
            try
            {
                bRes = RequestContracts(ContractKind.Option, strSymbol);
            }
            catch (Exception ex)
            {
            }
            return bRes;
        }

        private bool RequestForexContracts(string strSymbol)
        {
            bool bRes = false;
            try
            {
                bRes = RequestContracts(ContractKind.Forex, strSymbol);
            }
            catch (Exception ex)
            {
            }
            return bRes;
        }

        private bool RequestEquityContracts(string strSymbol)
        {
            bool bRes = false;
            try
            {
                bRes = RequestContracts(ContractKind.Equity, strSymbol);
            }
            catch (Exception ex)
            {
            }
            return bRes;
        }

        private bool RequestIndexContracts(string strSymbol)
        {
            bool bRes = false;
            try
            {
                bRes = RequestContracts(ContractKind.Index, strSymbol);
            }
            catch (Exception ex)
            {
            }
            return bRes;
        }

        private void RequestAllContracts()
        {
            // Empty symbols select group mode for both kinds; options are added once an option
            // symbol has been seen.
            RequestFutureContracts("");
            RequestForexContracts("");

            if (this.bOptListRequested)
                RequestOptionContracts("");
        }

        private void RequestAllFutures()
        {
            // The future cache is cleared first, so each reloaded future is new again and is
            // reported a second time as a base contract.
            oecFutureContractList.Clear();

            RequestFutureContracts("");
        }

        /// <summary>
        /// Nothing happens until contract groups have arrived. The flag is set before the requests,
        /// so the timer stops retrying even if a request fails.
        /// </summary>
        private void RequestContrInfo()
        {
            if (this.oecClient1 == null)
                return;

            if (this.oecClient1.ContractGroups.Count == 0)
                return;

            this.ContrInfoRequested = true;

            RequestAllFutures();
            RequestForexContracts("");

            if (this.bOptListRequested)
                RequestOptionContracts("");
        }

        /// <summary>
        /// The connected event fires before any data, then accounts and contracts are requested and
        /// tracked orders rebound. bLoginCompleted is set last, so lookups from IsContractReady and
        /// pending replays wait until this whole path has run.
        /// </summary>
        private void OnLoginComplete()
        {
            if (this.OnConnectedEvent != null)
                this.OnConnectedEvent();
            Log(">>>>>>>>>>>>>>> OnLoginComplete Start");

            this.UpdateAccountList(true);
            this.RequestContrInfo();

            this.UpdateOrderObjs();
            // The next rescan time is placed 60 s ahead so CheckUpdateOrderStates waits before its
            // first run; UpdateOrderStates still runs once right now.
            m_LastUpdateOrderStates = DateTime.UtcNow;
            m_LastUpdateOrderStates = m_LastUpdateOrderStates.AddSeconds(60);

            this.UpdateOrderStates();

            this.bLoginCompleted = true;

            Log(">>>>>>>>>>>>>>> OnLoginComplete Finish");
        }

        //Event fires on successful login to OEC.
        private void oecClient1_OnLoginComplete()
        {
            // bConnecting is cleared even when the login path throws, so a later Connect is not
            // blocked.
            try
            {
                this.OnLoginComplete();
            }
            catch (Exception ex)
            {
                if (this.OnErrorEvent != null)
                    this.OnErrorEvent("OnLoginComplete failed: " + ex.Message);
                this.Log("=============== LOGIN COMPLETE ERR: " + ex.Message);
            }
            this.bConnecting = false;
        }

        //Event fires if login fails for any reason.
        private void oecClient1_OnLoginFailed(FailReason Reason)
        {
            // None and AnotherSessionActive run the login path directly, not through the guarded
            // wrapper, so an exception there goes back to the API's caller.
            Log(">>>>>>>>>>>>>>> OnLoginFailed: " + Reason);
            this.bConnecting = false;
            switch (Reason)
            {
                case FailReason.None:
                case FailReason.AnotherSessionActive:
                    this.OnLoginComplete();
                    break;
                default:
                    if (null != this.OnConnectFailedEvent)
                        this.OnConnectFailedEvent(Reason.ToString());

                    break;
            }
        }

        //Event fires when API disconnects from OEC back office.
        private void oecClient1_OnDisconnected(bool Unexpected)
        {
            // Called by the API and by this class after failed requests. It resets login state,
            // lookup memory and tick-fed marks. Caches, subscriptions and tracked orders are kept.
            Log(">>>>>>>>>>>>>>> OnDisconnected: Unexpected= " + Unexpected);
            this.bConnecting = false;

            this.bLoginCompleted = false;
            oecLookupContractList.Clear();

            this.SubscrRTContr.Clear();
            if (null != this.OnDisconnectedEvent)
                this.OnDisconnectedEvent(Unexpected);
        }

        /// <summary>
        /// The previous close is derived as last minus change, e.g. last 101.50 with change 0.75
        /// gives 100.75. m_RTTick false marks a quote-based record.
        /// </summary>
        private void GetRTData(ref Price cur_price, ref OECRTData RTData)
        {
            RTData.m_Last = cur_price.LastPrice;
            RTData.m_LastVol = cur_price.LastVol;
            RTData.m_Ask = cur_price.AskPrice;
            RTData.m_AskVol = cur_price.AskVol;
            RTData.m_Bid = cur_price.BidPrice;
            RTData.m_BidVol = cur_price.BidVol;

            RTData.m_Open = cur_price.OpenPrice;

            RTData.m_High = cur_price.HighPrice;
            RTData.m_Low = cur_price.LowPrice;
            RTData.m_Prev = cur_price.LastPrice - cur_price.Change;
            RTData.m_TotalVol = cur_price.TotalVol;
            RTData.m_LastTime = cur_price.LastDateTime;
            RTData.m_OpenInt = cur_price.OpenInterest;
            RTData.m_Change = cur_price.Change;
            RTData.m_ChangePercent = cur_price.ChangePercent;
            RTData.m_RTTick = false;
        }

        // Summary:
        //     Send current accumulated price information.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int SendCurrentPrices()
        {
            // Requeues the latest record of each contract into the buffer; they go out with the
            // next flush rather than at once.
            foreach (OECRTData RTData in this.CurPrices.Values)
            {
                OECRTData rtdata = RTData;
                AddRTTick(ref rtdata);
            }
            return RES_OK;
        }
        // Summary:
        //     Reconnect period is the interval of seconds which PMerger should attempt to
        //     reconnect.
        //
        // Parameters:
        //   ReconnectPeriod:
        //     Reconnect period in minutes.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int SetReconnectPeriod(int ReconnectPeriod)
        {
            // Ignores the argument and always reports success.
            return RES_OK;
        }

        public int IsRemoteHostingEnabled()
        {
            // Returns 1 unless this instance owns its connection, so it also returns 1 before any
            // client has been created.
            return this.bFirstClient == true ? RES_FAIL : RES_OK;
        }

        private void OnRemotingClosed()
        {
             this.OnErrorEvent("REMOTING APPLICATION CLOSED");
        }

        public int IsConnectionClosed()
        {
            // Returns 1 with no client and 0 while connecting. For a hosted client, losing remote
            // hosting, or an exception while checking, raises an error and returns 1. Otherwise
            // the API's ConnectionClosed decides.
            if (this.oecClient1 == null )
                return 1;

            if (this.bConnecting)
                return 0;

            try
            {
                if (RES_OK == IsRemoteHostingEnabled() && !this.oecClient1.RemoteHostingEnabled)
                {
                    OnRemotingClosed();
                    return 1;
                }
            }
            catch (Exception)
            {
                OnRemotingClosed();
                return 1;
            }

            if (!this.oecClient1.ConnectionClosed)
                return 0;

            return 1;
        }

        /// <summary>
        /// Fully connected needs a client, an open connection and a completed connection in the
        /// API; request methods check this before sending.
        /// </summary>
        private int IsConnected()
        {
            if (this.oecClient1 == null)
                return RES_FAIL;
            if (1 == IsConnectionClosed())
                return RES_FAIL;

            if (!this.oecClient1.CompleteConnected)
                return RES_FAIL;
            
            return RES_OK;
        }

        /// <summary>
        /// Grows the buffer by 30 slots when full, e.g. 30 slots holding 30 records become 60, then
        /// stores the record. It locks the same object as UpdateRT, so a flush cannot run during an
        /// add.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void AddRTTick(ref OECRTData RTData)
        {
            //Collect data separately in the arrays
            if (this.m_RTData.Length <= this.m_CurRTIndex)
            {
                int newsize = this.m_RTData.Length + 30;
                if (newsize <= this.m_CurRTIndex)
                    newsize = this.m_CurRTIndex + 1;

                System.Array.Resize(ref this.m_RTData, newsize);
            }

            if (this.m_RTData.Length > this.m_CurRTIndex)
            {
                this.m_RTData.SetValue(RTData, this.m_CurRTIndex);
                ++this.m_CurRTIndex;
            }
        }

        private void ResetDOMRow(ref S_DOMRow row)
        {
            row.Ask = 0;
            row.AskSize = 0;
            row.Bid = 0;
            row.BidSize = 0;
            row.MarketMaker = "";
            row.bDepthL2 = 0;
        }

        /// <summary>
        /// Contract string to its live tick subscription; oecClient1_OnTicksReceived matches
        /// incoming ticks against it by subscription ID.
        /// </summary>
        public System.Collections.Hashtable m_RTSubscriptions;
        /// <summary>
        /// Symbols subscribed before their contract was known; OnRecvContract retries them and
        /// removes each entry only when Subscribe succeeds.
        /// </summary>
        public System.Collections.Hashtable m_WaitRTSubscribes;
        private int GetNumDigits(double MinTick)
        {
            // The digits after the decimal point; a whole tick has none.
            string tick = ((decimal)MinTick).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Converting to decimal first keeps binary noise out of the text, so a tick of 0.25
            // gives "0.25", which has 2 digits.
            int point = tick.IndexOf('.');
            if (point < 0)
                return 0;

            return tick.Length - point - 1;
        }

        /// <summary>
        /// Math.Round rounds halves to even, e.g. 100.125 at 2 digits gives 10012.5, then 10012,
        /// then 100.12.
        /// </summary>
        private double _Round(double n, int nd)
        {
            double pow = Math.Pow(10, nd);
            return Math.Round(n * pow) / pow;
        }

        /// <summary>
        /// Snaps a price to the tick's decimal places so DOM prices can be compared with ==.
        /// </summary>
        private double GetPrice(double price, int num_digs)
        {
            return _Round(price, num_digs);
        }

        /// <summary>
        /// m_LastTimeLocal is the UTC time of receipt; OnRTTick compares these times to decide a
        /// time-based flush.
        /// </summary>
        private void GetRTData(ref Contract Contract, ref OECRTData RTData)
        {
            RTData.m_Contract = Contract.ToString();
            RTData.m_LastTimeLocal = DateTime.UtcNow;
            Price cur_price = Contract.CurrentPrice;
            GetRTData(ref cur_price, ref RTData);
        }

        /// <summary>
        /// Same as the by-reference overload, for callers holding the contract in a property such
        /// as Subscription.Contract.
        /// </summary>
        private void GetRTData(Contract Contract, ref OECRTData RTData)
        {
            RTData.m_Contract = Contract.ToString();
            RTData.m_LastTimeLocal = DateTime.UtcNow;
            Price cur_price = Contract.CurrentPrice;
            GetRTData(ref cur_price, ref RTData);
        }

        private void oecClient1_OnDOMChanged(Contract Contract)
        {
            OECRTData RTData = new OECRTData();
            GetRTData(ref Contract, ref RTData);

            // Last size is put into rows only when total volume changed since the previous DOM
            // update of this contract; the first update has nothing to compare with and sends no
            // last size.
            bool bTotalVolChanged = false;
            if (this.CurDOMPrices.ContainsKey(RTData.m_Contract))
                bTotalVolChanged = (RTData.m_TotalVol != ((OECRTData)CurDOMPrices[RTData.m_Contract]).m_TotalVol);
            this.CurDOMPrices[RTData.m_Contract] = RTData;

            double tick = Contract.TickSize;
            int ndigits = GetNumDigits(tick);

            // Width of each side in ticks, rounded. Example: tick 0.25, asks 100.00 to 101.00 give
            // 4 and bids 99.75 to 99.00 give 3, so row_num is 5. Capped at 10 rows; both sides
            // empty still give one row.
            double a_width = Contract.DOM.AskLevels.Length == 0 ? 0 :
                  Math.Abs(GetPrice(Contract.DOM.AskLevels[Contract.DOM.AskLevels.Length - 1], ndigits) - 
                          GetPrice(Contract.DOM.AskLevels[0], ndigits)) / tick;
            double b_width = Contract.DOM.BidLevels.Length == 0 ? 0 :
                  Math.Abs(GetPrice(Contract.DOM.BidLevels[Contract.DOM.BidLevels.Length - 1], ndigits) - 
                    GetPrice(Contract.DOM.BidLevels[0], ndigits)) / tick;

            a_width = Math.Round(a_width);
            b_width = Math.Round(b_width);

            int row_num = Math.Min((int)Math.Max(a_width, b_width) + 1, 10);
            if (row_num < 1)
                return;

            S_DOMRow[] Rows = new S_DOMRow[row_num];
            double ask = NO_PRICE;
            if (Contract.DOM.AskLevels.Length > 0)
                ask = GetPrice(Contract.DOM.AskLevels[0], ndigits);
            double bid = NO_PRICE;
            if (Contract.DOM.BidLevels.Length > 0)
                bid = GetPrice(Contract.DOM.BidLevels[0], ndigits);

            int ask_i = 0;
            int bid_i = 0;
            for (int i = 0; i < row_num; i++)
            {
                // A fresh row still has Flags 0 and gets its ID here. A row repeated through the
                // held index keeps its flags and the sizes already added.
                if (Rows[i].Flags == 0)
                {
                    this.ResetDOMRow(ref Rows[i]);
                    Rows[i].Id = i;
                    Rows[i].Flags = (int)E_DOMFlag.DOMRowID;
                }

                bool ask_pos = false;
                bool bid_pos = false;

                // The row gets the ladder price while levels remain. Size is added only when the
                // next level snaps to that price, so a price gap leaves a row with a price but no
                // size.
                if (ask_i < Contract.DOM.AskLevels.Length)
                {
                    Rows[i].Ask = ask;
                    Rows[i].Flags |= (int)E_DOMFlag.DOMAsk;

                    if (GetPrice(Contract.DOM.AskLevels[ask_i], ndigits) == ask)
                    {
                        Rows[i].AskSize += (float)Contract.DOM.AskSizes[ask_i];
                        if (Contract.DOM.AskExchanges[ask_i] != null)
                            Rows[i].MarketMaker = Contract.DOM.AskExchanges[ask_i];

                        Rows[i].AskTime = Contract.DOM.LastUpdate;
                        Rows[i].Flags |= (int)(E_DOMFlag.DOMAskSize | E_DOMFlag.DOMAskTime);

                        ask_i++;
                        ask_pos = true;
                    }
                }
                if (bid_i < Contract.DOM.BidLevels.Length)
                {
                    Rows[i].Bid = bid;
                    Rows[i].Flags |= (int)E_DOMFlag.DOMBid;

                    if (GetPrice(Contract.DOM.BidLevels[bid_i], ndigits) == bid)
                    {
                        Rows[i].BidSize += (float)Contract.DOM.BidSizes[bid_i];
                        if (Contract.DOM.BidExchanges[bid_i] != null)
                            Rows[i].MarketMaker = Contract.DOM.BidExchanges[bid_i];

                        Rows[i].BidTime = Contract.DOM.LastUpdate;
                        Rows[i].Flags |= (int)(E_DOMFlag.DOMBidSize | E_DOMFlag.DOMBidTime);

                        bid_i++;
                        bid_pos = true;
                    }
                }

                // Rows with no size on either side are sent as deletes; rows with size get the
                // best ask, best bid and last price, each flagged only when positive.
                Rows[i].Operation = Rows[i].AskSize != 0 || Rows[i].BidSize != 0 ? E_DOMOperation.DOMUpdate : E_DOMOperation.DOMDelete;
                if (E_DOMOperation.DOMUpdate == Rows[i].Operation)
                {
                    Rows[i].BestAsk = GetPrice(RTData.m_Ask, ndigits);
                    if (Rows[i].BestAsk > 0)
                        Rows[i].Flags |= (int)E_DOMFlag.DOMBestAsk;
                    Rows[i].BestBid = GetPrice(RTData.m_Bid, ndigits);
                    if (Rows[i].BestBid > 0)
                        Rows[i].Flags |= (int)E_DOMFlag.DOMBestBid;
                    Rows[i].Last = GetPrice(RTData.m_Last, ndigits);
                    if (Rows[i].Last > 0)
                        Rows[i].Flags |= (int)E_DOMFlag.DOMLast;
                    if (bTotalVolChanged)
                    {
                        Rows[i].LastSize = RTData.m_LastVol;
                        Rows[i].Flags |= (int)E_DOMFlag.DOMLastSize;
                    }
                }

                // When the next level of a side snaps to the same price, the row index is held so
                // that level adds to the same row. The ask side is checked first; otherwise both
                // ladder prices move one tick outward.
                if (ask_pos && ask_i < Contract.DOM.AskLevels.Length && GetPrice(Contract.DOM.AskLevels[ask_i], ndigits) == ask)
                    i--;
                else if (bid_pos && bid_i < Contract.DOM.BidLevels.Length && GetPrice(Contract.DOM.BidLevels[bid_i], ndigits) == bid)
                    i--;
                else
                {
                    ask += tick;
                    ask = GetPrice(ask, ndigits);
                    bid -= tick;
                    bid = GetPrice(bid, ndigits);
                }
            }

            this.OnDOMChangedEvent(Contract.ToString(), Rows);
            return;
        }

        /// <summary>
        /// Positions carry account values, so a balance change resends every position to refresh
        /// those values.
        /// </summary>
        private void oecClient1_OnBalanceChanged(Account Account, Currency Currency)
        {
            RefreshMP();
        }

        /// <summary>
        /// Keeps the latest record per contract and buffers it. It flushes once more than 199
        /// records are buffered, or when the oldest buffered record is over 5 s older than this
        /// one; e.g. records at 10:00:00 and 10:00:06 flush on the second.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnRTTick(ref OECRTData RTData)
        {
            this.CurPrices[RTData.m_Contract] = RTData;
            AddRTTick(ref RTData);

            if (this.m_CurRTIndex > 199)
                this.UpdateRT();
            else if (this.m_CurRTIndex > 0)
            {
                DateTime dtPrev = m_RTData[0].m_LastTimeLocal;
                if (dtPrev.AddSeconds(5) < RTData.m_LastTimeLocal)
                    this.UpdateRT();
            }
        }

        //Change Bid Ask Price or LastTrade
        private void oecClient1_OnPriceChanged(Contract Contract, Price Price)
        {
            // Nothing is buffered without a price sink. For tick-fed contracts, last price and
            // volume are zeroed so each trade reaches the caller only through its tick.
            if (this.OnPriceChangedEvent != null)
            {
                OECRTData RTData = new OECRTData();
                GetRTData(ref Contract, ref RTData);

                if (this.SubscrRTContr.ContainsKey(RTData.m_Contract))
                {
                    RTData.m_Last = 0;
                    RTData.m_LastVol = 0;
                }

                this.OnRTTick(ref RTData);
            }
        }
        private void oecClient1_OnTicksReceived(OEC.API.Subscription Subscr, OEC.API.Ticks Ticks)
        {
            // Non-updatable subscriptions are history and are forwarded only when their ID is in
            // HistReqIDs. Updatable ones are live ticks, accepted only from the contract's current
            // tick subscription.
            if (this.OnTicksReceivedEvent != null && null != Ticks && null != Subscr)
            {
                OECDataInfo DataInfo;

                if (!Subscr.Updatable)
                {
                    if (!PRILEDEXClass.HistReqIDs.ContainsKey(Subscr.ID))
                        return;
                    
                    DataInfo = new OECDataInfo();
                    DataInfo.m_Type = OECHistoryType.OECTickHistory;
                    DataInfo.m_Contract = Subscr.Contract.ToString();
                    DataInfo.m_bUpdatable = Subscr.Updatable;
                    OECTickData TickData = new OECTickData();
                    TickData.m_Time = Ticks.Timestamps;
                    TickData.m_Price = Ticks.Prices;
                    TickData.m_Size = Ticks.Volumes;

                    DataInfo.m_StartRange = Subscr.Start;
                    DataInfo.m_EndRange = Subscr.End;
                    DataInfo.m_ID = (int)PRILEDEXClass.HistReqIDs[Subscr.ID];
                    this.OnTicksReceivedEvent(DataInfo, TickData);
                } 
                else
                {
                    string strContract = Subscr.Contract.ToString();
                    OEC.API.Subscription ps = (OEC.API.Subscription)this.m_RTSubscriptions[strContract];

                    if (ps != null && Subscr.ID == ps.ID)
                    {
                        OECRTData RTData = new OECRTData();
                        GetRTData(Subscr.Contract, ref RTData);

                        // The contract is marked tick-fed here, on the first accepted batch, so
                        // quote updates stop carrying last prices.
                        this.SubscrRTContr[strContract] = strContract;

                        // Uses the shortest of the three arrays so each tick has time, price and
                        // volume. Every tick becomes a record with current quotes and its own last
                        // fields.
                        int len = Math.Min(Math.Min(Ticks.Timestamps.Length, Ticks.Prices.Length), Ticks.Volumes.Length);
                        for (int i = 0; i < len; ++i)
                        {
                            RTData.m_RTTick = true;
                            RTData.m_LastTime = Ticks.Timestamps[i];
                            RTData.m_Last = Ticks.Prices[i];
                            RTData.m_LastVol = Ticks.Volumes[i];

                            this.OnRTTick(ref RTData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each bar into parallel arrays and translates the subscription ID to the caller's
        /// ID. Subscriptions missing from HistReqIDs are dropped.
        /// </summary>
        private void OnBarsHistory(ref OEC.API.Subscription Subscr, ref OEC.API.Bar[] Bars, OECHistoryType HistType)
        {
            if (this.OnBarsReceivedEvent != null && null != Bars && null != Subscr)
            {
                if (!PRILEDEXClass.HistReqIDs.ContainsKey(Subscr.ID))
                    return;

                OECDataInfo DataInfo = new OECDataInfo();
                DataInfo.m_Type = HistType;
                DataInfo.m_Contract = Subscr.Contract.ToString();
                DataInfo.m_bUpdatable = false;
                OECBarData BarData = new OECBarData();
                BarData.m_Time = new DateTime[Bars.Length];
                BarData.m_Open = new double[Bars.Length];
                BarData.m_High = new double[Bars.Length];
                BarData.m_Low = new double[Bars.Length];
                BarData.m_Close = new double[Bars.Length];
                BarData.m_Volume = new int[Bars.Length];
                for (int i = 0; i < Bars.Length; ++i)
                {
                    BarData.m_Time[i] = Bars[i].Timestamp;
                    BarData.m_Open[i] = Bars[i].Open;
                    BarData.m_High[i] = Bars[i].High;
                    BarData.m_Low[i] = Bars[i].Low;
                    BarData.m_Close[i] = Bars[i].Close;
                    BarData.m_Volume[i] = Bars[i].Volume;
                }
                DataInfo.m_StartRange = Subscr.Start;
                DataInfo.m_EndRange = Subscr.End;
                DataInfo.m_ID = (int)PRILEDEXClass.HistReqIDs[Subscr.ID];
                this.OnBarsReceivedEvent(DataInfo, BarData);
            }
        }
        /// <summary>
        /// History-type subscriptions are forwarded as day history; every other bar subscription is
        /// forwarded as minute history, whatever its interval.
        /// </summary>
        private void oecClient1_OnBarsReceived(OEC.API.Subscription Subscr, OEC.API.Bar[] Bars)
        {
            if (SubscriptionType.History == Subscr.Type)
                oecClient1_OnHistoryReceived(Subscr, Bars);
            else if (this.OnBarsReceivedEvent != null && null != Bars)
                OnBarsHistory(ref Subscr, ref Bars, OECHistoryType.OECMinuteHistory);
        }

        private void oecClient1_OnHistoryReceived(OEC.API.Subscription Subscr, OEC.API.Bar[] Bars)
        {
            if (this.OnBarsReceivedEvent != null && null != Bars)
                OnBarsHistory(ref Subscr, ref Bars, OECHistoryType.OECDayHistory);
        }

        //Specified an error for any OEC.API.Command.
        private void oecClient1_OnError(Exception ex)
        {
            // Only errors whose message contains "SUBSCRIPTION LIMIT", in any case, are forwarded;
            // all other API errors are dropped.
            string msg = ex.Message.ToUpper();
            bool s_reached = msg.Contains("SUBSCRIPTION LIMIT");
            // These errors to tell user cause of design flaw
            if (s_reached && this.OnErrorEvent != null)
            {
                this.OnErrorEvent(ex.Message);
            }
        }

        //Fires when we receive a new chat message.
        private void oecClient1_OnUserMessage(User User, string Message)
        {

        }

        //Republishes user MOTD status.
        private void oecClient1_OnUserStatusChanged(User Status)
        {

        }

        /// <summary>
        /// The contract is always reported with its kind. The first time it is seen, it is also
        /// cached and reported as a base contract, and a subscription waiting for it is retried,
        /// with depth if one was asked for.
        /// </summary>
        private void OnRecvContract(ref Contract c, OECContractData ContractData, OECContractType Type, ref Hashtable ContrList)
        {
            ContractData.m_Type = Type;
            this.OnContractDataEvent(ContractData);
            if (ContrList[c.ToString()] == null)
            {
                ContrList.Add(c.ToString(), c);

                ContractData.m_Type = OECContractType.OECBaseContract;
                this.OnContractDataEvent(ContractData);

                if (m_WaitRTSubscribes.ContainsKey(c.ToString()))
                {
                    if (RES_OK == Subscribe(c.ToString(), DOMContr.ContainsKey(c.ToString())))
                        m_WaitRTSubscribes.Remove(c.ToString());
                }
            }
        }

        private void GetContrData(ref Contract c, ref OECContractData ContractData)
        {
            ContractData.m_Symbol = c.Symbol;
            ContractData.m_BaseSymbol = c.BaseSymbol;
            int pos = ContractData.m_BaseSymbol .IndexOf(":");
            if (-1 != pos)
                ContractData.m_BaseSymbol = ContractData.m_BaseSymbol.Substring(0, pos);

            ContractData.m_Description = c.Name;
            ContractData.m_ExpDate = c.ExpirationDate;

            ContractData.m_Exchange = c.Exchange.ToString();
            if (ContractData.m_Exchange == "<none>")
                ContractData.m_Exchange = "UNDEF";

            ContractData.m_PriceScale = c.PriceFormat;
            ContractData.m_TickSize = c.TickSize;
            ContractData.m_ContrSize = c.ContractSize;
            ContractData.m_Strike = c.Strike;
            ContractData.m_bPut = c.Put;
        }

        /// <summary>
        /// An empty result is reported as one base-contract record carrying the search text, so the
        /// caller learns that the lookup ended.
        /// </summary>
        private void oecClient1_OnSymbolLookupEvent(SymbolLookupCriteria Criteria, ContractList ContrList)
        {
            if (ContrList.Count == 0)
            {
                OECContractData ContractData = new OECContractData();
                ContractData.m_Symbol = Criteria.SearchText;
                ContractData.m_BaseSymbol = Criteria.SearchText;
                ContractData.m_Type = OECContractType.OECBaseContract;
                this.OnContractDataEvent(ContractData);
                return;
            }

            OECContractData CurrentContractData = new OECContractData();
            foreach (Contract c in ContrList.Values)
            {
                Contract cont = c;
                GetContrData(ref cont, ref CurrentContractData);
                // The cache is chosen by each contract's own base kind, so equity results of an
                // index lookup are stored as equities.
                switch (c.BaseContract.ContractKind)
                {
                    case ContractKind.Future:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECFutureContract, ref oecFutureContractList);
                        break;
                    case ContractKind.Option:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECOptionContract, ref oecOptionContractList);
                        break;
                    case ContractKind.Forex:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECForexContract, ref oecForexContractList);
                        break;
                    case ContractKind.Equity:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECEquityContract, ref oecEquityContractList);
                        break;
                    case ContractKind.Index:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECIndexContract, ref oecIndexContractList);
                        break;
                }
            }
        }

        //Fires when base contract is loaded or updated.
        private void oecClient1_OnContractsChanged(BaseContract bc)
        {
            // Every contract of the loaded base goes through OnRecvContract under the base's kind;
            // only contracts not yet cached produce the extra base-contract event.
            OECContractData CurrentContractData = new OECContractData();
            foreach (Contract c in bc.Contracts.Values)
            {
                Contract cont = c;
                GetContrData(ref cont, ref CurrentContractData);
                switch (bc.ContractKind)
                {
                    case ContractKind.Future:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECFutureContract, ref oecFutureContractList);
                        break;
                    case ContractKind.Option:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECOptionContract, ref oecOptionContractList);
                        break;
                    case ContractKind.Forex:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECForexContract, ref oecForexContractList);
                        break;
                    case ContractKind.Equity:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECEquityContract, ref oecEquityContractList);
                        break;
                    case ContractKind.Index:
                        OnRecvContract(ref cont, CurrentContractData, OECContractType.OECIndexContract, ref oecIndexContractList);
                        break;
                }
            }
        }

        /// <summary>
        /// Works only for tracked orders. m_IsEntry is always true, and buy includes PreOpenBuy.
        /// With a version its prices are used; without one, a type value of 0 reports the average
        /// fill price and other types report the order's prices.
        /// </summary>
        private bool GetOrderBaseData(ref Order Order, OEC.API.Version Ver, ref OECOrderBaseData OrdBaseData)
        {
            bool bRes = false;

            if (PRILEDEXClass.IntOrderIDList.ContainsKey(Order))
            {
                OrdBaseData.m_IntOrderID = ((PRILEDEXClass.CIntOrderInfo)PRILEDEXClass.IntOrderIDList[Order]).m_IntOrderID;
                OrdBaseData.m_BrokerOrderID = Order.ID;

                OrdBaseData.m_Contract = Order.Contract.ToString();
                OrdBaseData.m_Account = Order.Account.ToString();
                OrdBaseData.m_FilledQuantity = Order.Fills.TotalQuantity;
                OrdBaseData.m_AvgPrice = Order.Fills.AvgPrice;
                OrdBaseData.m_TotalQuantity = Order.Quantity;

                OrdBaseData.m_IsEntry = true;
                OrdBaseData.m_IsBuy = Order.Side == OrderSide.Buy || OrderSide.PreOpenBuy == Order.Side;
                OrdBaseData.m_Type = (OECOrderType)(long)Order.Type;

                if(null == Ver)
                {
                    // Set default version price and price-2
                    if ((int)OrdBaseData.m_Type == 0/*Market default*/)
                    {
                        OrdBaseData.m_Price = Order.Fills.AvgPrice;
                        OrdBaseData.m_Price2 = Order.Fills.AvgPrice;
                    }
                    else
                    {
                        OrdBaseData.m_Price = Order.Price;
                        OrdBaseData.m_Price2 = Order.Price2;
                    }
                }
                else
                {
                    OrdBaseData.m_Price = Ver.Price;
                    OrdBaseData.m_Price2 = Ver.Price2;
                }
                OrdBaseData.m_Flags = (OECOrderTIF)Order.Flags;

                bRes = true;
            }

            return bRes;
        }

        /// <summary>
        /// The order is rebound by ID first. An untracked order with a non-negative ID is adopted
        /// with its broker ID as caller ID and registered in both tables; a negative ID returns
        /// false and raises nothing.
        /// </summary>
        private bool GetManualOrderBaseData(ref Order Order, OEC.API.Version Ver, ref OECOrderBaseData OrdBaseData)
        {
            CheckOrderObj(ref Order);

            if (GetOrderBaseData(ref Order, Ver, ref OrdBaseData))
                return true;

            if (Order.ID < 0)
                return false;

            OrdBaseData.m_IntOrderID =  Order.ID;
            OrdBaseData.m_BrokerOrderID = Order.ID;

            OrdBaseData.m_Contract = Order.Contract.ToString();
            OrdBaseData.m_Account = Order.Account.ToString();
            OrdBaseData.m_FilledQuantity = Order.Fills.TotalQuantity;
            OrdBaseData.m_AvgPrice = Order.Fills.AvgPrice;
            OrdBaseData.m_TotalQuantity = Order.Quantity;

            OrdBaseData.m_IsEntry = true;
            OrdBaseData.m_IsBuy = Order.Side == OrderSide.Buy || OrderSide.PreOpenBuy == Order.Side;
            OrdBaseData.m_Type = (OECOrderType)(long)Order.Type;

            if (null == Ver)
            {
                // Set default version price and price-2
                if ((int)OrdBaseData.m_Type == 0/*Market default*/)
                {
                    OrdBaseData.m_Price = Order.Fills.AvgPrice;
                    OrdBaseData.m_Price2 = Order.Fills.AvgPrice;
                }
                else
                {
                    OrdBaseData.m_Price = Order.Price;
                    OrdBaseData.m_Price2 = Order.Price2;
                }
            }
            else
            {
                OrdBaseData.m_Price = Ver.Price;
                OrdBaseData.m_Price2 = Ver.Price2;
            }
            OrdBaseData.m_Flags = (OECOrderTIF)Order.Flags;

            PRILEDEXClass.IntOrderIDList[Order] = new PRILEDEXClass.CIntOrderInfo(OrdBaseData.m_IntOrderID);
            PRILEDEXClass.IntOrderList[OrdBaseData.m_IntOrderID] = Order;

            return true;
        }

        /// <summary>
        /// A failed add is reported as Rejected. A finished add or modify command on an order that
        /// is not final is reported as Cancelled, with Rejected as the old state and the command
        /// comments as text. A failed modify is ignored.
        /// </summary>
        private void oecClient1_OnCommandUpdated(Order Order, Command Command)
        {
            LogOrderEvent(Order, "OnCommandUpdated", "Command= " + Command);

            if (CommandType.Add == Command.Type)
            {
                switch (Command.State)
                {
                    case CommandState.Failure:
                        this.OnNewOrderState(ref Order, null, OrderState.Rejected, OrderState.Rejected, "");
                        break;
                    case CommandState.Result:
                        if(Order.IsFinalState)
                            break;
                        
                        this.OnNewOrderState(ref Order, null, OrderState.Cancelled, OrderState.Rejected, Command.ResultComments);
                        break;
                }
            }
            else if (CommandType.Modify == Command.Type)
            {
                switch (Command.State)
                {
                    case CommandState.Failure:
                        break;
                    case CommandState.Result:
                        if (!Order.IsFinalState)
                        {
                            this.OnNewOrderState(ref Order, null, OrderState.Cancelled, OrderState.Rejected, Command.ResultComments);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Advances the static high-water mark from the order's current state timestamp; it never
        /// moves backwards.
        /// </summary>
        private void UpdateLastOrderStateTime(ref Order Order)
        {
            if (null != Order.States && Order.States.Count > 0)
            {
                DateTime stime = Order.States.Current.Timestamp;
                if (stime > m_LastOrderStateTime)
                    m_LastOrderStateTime = stime;
            }
        }
        /// <summary>
        /// Raises the fill event, adopting outside orders if needed. Then it restarts the
        /// completion wait only if it has already started, and marks the order complete when fully
        /// filled.
        /// </summary>
        private void oecClient1_OnOrderFilled(Order Order, Fill Fill)
        {
            LogOrderEvent(Order, "OnOrderFilled", "FillPrice= " + Fill.Price + " FillQty= " + Fill.Quantity);
            OECOrderFilledEvent re = new OECOrderFilledEvent();
            if (GetManualOrderBaseData(ref Order, null, ref re.m_BaseData))
            {
                re.m_OrderFill.m_Active = Fill.Active;
                re.m_OrderFill.m_Comments = Fill.Comments;
                re.m_OrderFill.m_Commission = Fill.Commission;
                re.m_OrderFill.m_Price = Fill.Price;
                re.m_OrderFill.m_Quantity = Fill.Quantity;
                re.m_OrderFill.m_Timestamp = Fill.Timestamp;

                this.OnOrderFilledEvent(re);
                UpdateCompleteTime(ref Order, true, false);
            }
        }

        /// <summary>
        /// A P&amp;L replay resends all positions. An order replay sends each order that is not
        /// final, with its current state as both new and old state.
        /// </summary>
        private void Replay(OECReplayType ReplayType)
        {
            if (OECReplayType.OECReplayType_PnL == ReplayType || OECReplayType.OECReplayType_All == ReplayType)
                RefreshMP();
            if (OECReplayType.OECReplayType_Orders == ReplayType || OECReplayType.OECReplayType_All == ReplayType)
            {
                foreach (Order Order in this.oecClient1.Orders.Values)
                {
                    Order ord = Order;
                    if (!ord.IsFinalState)
                        OnManualOrderState(ref ord, Order.CurrentState, Order.CurrentState);
                }
            }
        }

        // Summary:
        //     Initiate replay from OEC Bz-O with an OEC state of orders/Avg Position/P&L.
        //
        // Parameters:
        //   ReplayType:
        //     Type of replay.
        //
        // Returns:
        //     1 on success, 0 on failure.
        public int StartReplay(OECReplayType ReplayType)
        {
            // Only sets flags and the wait; CheckNeedReplay runs the replay on a later timer tick.
            this.ReplayTimeout = REPLAY_TIMEOUT;
            if (OECReplayType.OECReplayType_PnL == ReplayType || OECReplayType.OECReplayType_All == ReplayType)
                this.bNeedReplayPnL = true;
            if (OECReplayType.OECReplayType_Orders == ReplayType || OECReplayType.OECReplayType_All == ReplayType)
                this.bNeedReplayOrders = true;
            return RES_OK;
        }

        /// <summary>
        /// Iterates a clone because entries are removed and re-added. Each tracked order is moved
        /// to the client's current object with the same ID, keeping its caller ID and completion
        /// data. Errors are ignored.
        /// </summary>
        private void UpdateOrderObjs()
        {
            //Title: Copy order object after login comeplete beacause some objexts was undated directly after order placing
            try
            {
                System.Collections.Hashtable al = (System.Collections.Hashtable)PRILEDEXClass.IntOrderIDList.Clone();
                foreach (Order Order in al.Keys)
                {
                    CIntOrderInfo intInfo = (CIntOrderInfo)PRILEDEXClass.IntOrderIDList[Order];
                    int IntOrderID = intInfo.m_IntOrderID;
                    foreach (Order o in this.oecClient1.Orders.Values)
                    {
                        if (Order.ID == o.ID)
                        {
                            PRILEDEXClass.IntOrderIDList.Remove(Order);
                            PRILEDEXClass.IntOrderList.Remove(IntOrderID);

                            PRILEDEXClass.IntOrderIDList[o] = intInfo;
                            PRILEDEXClass.IntOrderList[IntOrderID] = o;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rescans states stamped at or after the mark. A tracked order's first Filled or
        /// PartiallyFilled state starts its completion wait if not started, and the newest such
        /// start time becomes the new mark.
        /// </summary>
        private void UpdateOrderStates()
        {
            DateTime dtUpdTime = new DateTime(0);

            //Check bugs in orders whot states arrived
            foreach (Order o in this.oecClient1.Orders.Values)
            {
                foreach (State state in o.States.Values)
                {
                    if (state.Timestamp >= m_LastOrderStateTime)
                    {
                        Order Order = o;
                        if (OrderState.Filled == state.OrderState || OrderState.PartiallyFilled == state.OrderState)
                        {
                            if (this.SetCompleteTime(ref Order) && state.Timestamp > dtUpdTime)
                                dtUpdTime = state.Timestamp;
                            break;
                        }
                    }
                }
            }

            if (dtUpdTime > PRILEDEXClass.m_LastOrderStateTime)
                PRILEDEXClass.m_LastOrderStateTime = dtUpdTime;
        }

        /// <summary>
        /// Sends the state pair with the current state's comments as text; orders that
        /// GetManualOrderBaseData cannot resolve send nothing.
        /// </summary>
        private void OnManualOrderState(ref Order Order, OrderState NewOrderState, OrderState OldOrderState)
        {
            OECOrderStateEvent ose = new OECOrderStateEvent();
            if (GetManualOrderBaseData(ref Order, null, ref ose.m_BaseData))
            {
                ose.m_OrderState = ToOrderState(NewOrderState, Order);
                ose.m_OldOrderState = ToOrderState(OldOrderState, Order);
                ose.m_Text = "";
                if (Order.States.Count > 0)
                    ose.m_Text = Order.States.Current.Comments;

                this.OnOrderStateEvent(ose);
            }
        }

        /// <summary>
        /// Once a completion time is set, the order waits 10 s, or 1 s when flagged, with no
        /// restart. It then gets a final Filled or PartiallyFilled state by fill count and leaves
        /// both tables. Example: a fill at 12:00:00 goes final at the first tick after 12:00:10.
        /// </summary>
        private void SendCompleteStatus()
        {
            DateTime dtUTCNow = DateTime.UtcNow;
            Hashtable eraseIntOrders = new Hashtable();

            foreach (Order Order in PRILEDEXClass.IntOrderIDList.Keys)
            {
                CIntOrderInfo intInfo = (CIntOrderInfo)PRILEDEXClass.IntOrderIDList[Order];
                double CompleteTime = (intInfo.m_Cancelled) ? 1 : 10;
                // A completion time in the future is pulled back to now, so the wait starts from
                // the present.
                if (!intInfo.m_CompleteStatus && (intInfo.m_CompleteTime > dtUTCNow))
                {
                    intInfo.m_CompleteTime = dtUTCNow;
                }
                else if (!intInfo.m_CompleteStatus && (intInfo.m_CompleteTime.Ticks > 0) && (dtUTCNow > intInfo.m_CompleteTime.AddSeconds(CompleteTime)))
                {
                    eraseIntOrders[Order] = intInfo.m_IntOrderID;
                    intInfo.m_CompleteStatus = true;

                    Order ord = Order;
                    OrderState os = (ord.Quantity == ord.Fills.TotalQuantity) ? OrderState.Filled : OrderState.PartiallyFilled;
                    this.OnNewOrderState(ref ord, null, os, os, "");
                }
            }
            // Removals are applied after the loop because a Hashtable cannot be changed while it
            // is being enumerated.
            foreach (Order Order in eraseIntOrders.Keys)
            {
                PRILEDEXClass.IntOrderIDList.Remove(Order);
            }
            foreach (int IntOrdID in eraseIntOrders.Values)
            {
                PRILEDEXClass.IntOrderList.Remove(IntOrdID);
            }
        }

        /// <summary>
        /// When this exact object is not a key but one with the same ID is, the entry moves to this
        /// object and true is returned.
        /// </summary>
        private bool CheckOrderObj(ref Order Order)
        {
            bool bAdd = false;

            if (!PRILEDEXClass.IntOrderIDList.ContainsKey(Order))
            {
                foreach (Order ord in PRILEDEXClass.IntOrderIDList.Keys)
                {
                    if (ord.ID == Order.ID)
                    {
                        //this oec.api.order price changed twice during order processing!!!!!!
                        //oec.api.order.fillgrid contain old values so best way to fix is to update ord object
                        CIntOrderInfo intInfo = (CIntOrderInfo)IntOrderIDList[ord];
                        int IntOrderID = intInfo.m_IntOrderID;
                        PRILEDEXClass.IntOrderIDList.Remove(ord);
                        PRILEDEXClass.IntOrderList.Remove(IntOrderID);

                        PRILEDEXClass.IntOrderIDList[Order] = intInfo;
                        PRILEDEXClass.IntOrderList[IntOrderID] = Order;
                        bAdd = true;
                        break;
                    }
                }
            }

            return bAdd;
        }

        // Summary:
        //     Set ready time of an order. After this time order will be removed from list
        //     and any events(filled, statechange) should not called. If order will be removed
        //     from list you should get "orderid completed" using table of canceled orders
        //     to manage it
        //
        // Parameters:
        //   Order:
        //     callback OEC order structure.
        //
        // Returns:
        //     success or failure.
        private bool UpdateCompleteTime(ref Order Order, bool bUpdate, bool bCancelled)
        {
            // With bUpdate false, a Filled or PartiallyFilled state, the wait always restarts now,
            // and a partial fill sets the shorter wait. With bUpdate true, a fill, the wait
            // restarts only if it has already started, and full fills mark the order complete.
            bool bRes = false;

            CheckOrderObj(ref Order);
            if (PRILEDEXClass.IntOrderIDList.ContainsKey(Order))
            {
                UpdateLastOrderStateTime(ref Order);
                CIntOrderInfo intInfo = (CIntOrderInfo)IntOrderIDList[Order];
                if (!bUpdate || intInfo.m_CompleteTime.Ticks > 0)
                {
                    intInfo.m_CompleteTime = DateTime.UtcNow;
                    if (bCancelled)
                        intInfo.m_Cancelled = true;

                    bRes = true;
                }
                if (bUpdate && Order.Quantity == Order.Fills.TotalQuantity)
                    intInfo.m_CompleteStatus = true;
            }
            return bRes;
        }

        /// <summary>
        /// Starts the wait only when none has started, so rescans do not push back a wait already
        /// running.
        /// </summary>
        private bool SetCompleteTime(ref Order Order)
        {
            bool bRes = false;

            if (PRILEDEXClass.IntOrderIDList.ContainsKey(Order))
            {
                CIntOrderInfo intInfo = (CIntOrderInfo)IntOrderIDList[Order];
                if (intInfo.m_CompleteTime.Ticks == 0)
                {
                    intInfo.m_CompleteTime = DateTime.UtcNow;

                    bRes = true;
                }
            }
            return bRes;
        }

        /// <summary>
        /// Filled and PartiallyFilled states are not forwarded here; they start the completion
        /// wait, and SendCompleteStatus sends the final state later. Every other state is forwarded
        /// at once with the API's old state.
        /// </summary>
        private void oecClient1_OnOrderStateChanged(Order Order, OrderState OldOrderState)
        {
            LogOrderEvent(Order, "OnOrderStateChanged", "OldOrderState= " + OldOrderState);

            if (OrderState.Filled == Order.CurrentState || OrderState.PartiallyFilled == Order.CurrentState)
            {
                UpdateCompleteTime(ref Order, false, OrderState.PartiallyFilled == Order.CurrentState);
            }
            else
                this.OnNewOrderState(ref Order, null, Order.CurrentState, OldOrderState, "");
        }

        /// <summary>
        /// Cash is net liquidating value minus settled P&amp;L, and net liquidation is cash plus
        /// open P&amp;L; e.g. 10000, 200 and 150 give 9800 and 9950.
        /// </summary>
        private void InitAccountValue(ref OECAvgPositionChangedEvent pos_event, Account Account)
        {
            pos_event.m_AccountCash = Account.TotalBalance.NetLiquidatingValue - Account.TotalBalance.SettlePnL;
            pos_event.m_AccountNetLiq = pos_event.m_AccountCash + Account.TotalBalance.OpenPnL;
            pos_event.m_AccountOpenPL = Account.TotalBalance.OpenPnL;
        }

        //Fires when average position changed (non-zero when a position is changed)
        private void oecClient1_OnAvgPositionChanged(Account Account, Position ContractPosition)
        {
            OECAvgPositionChangedEvent pos_event = new OECAvgPositionChangedEvent();
            pos_event.m_Account = Account.ToString();
            pos_event.m_Contract = ContractPosition != null ? ContractPosition.Contract.ToString() : "";
            pos_event.m_Size = ContractPosition != null ? ContractPosition.Net.Volume : 0;
            pos_event.m_OpenPL = ContractPosition != null ? ContractPosition.CurrencyOTE : 0;
            pos_event.m_AvgOpenFillPrice = 0;
            if (ContractPosition != null)
            {
                Position pos = Account.DetailedPositions.GetOpenPosition(ContractPosition.Contract);
                if (pos != null)
                {
                    if (pos.Short.Price > 0 && pos.Long.Price > 0)
                        pos_event.m_AvgOpenFillPrice = (pos.Short.Price + pos.Long.Price) / 2.0;
                    else if (pos.Short.Price > 0)
                        pos_event.m_AvgOpenFillPrice = pos.Short.Price;
                    else if (pos.Long.Price > 0)
                        pos_event.m_AvgOpenFillPrice = pos.Long.Price;
                }
            }
            InitAccountValue(ref pos_event, Account);

            this.OnAvgPositionChangedEvent(pos_event);
        }

        #region Logging

        /// <summary>
        /// Lines are stamped with the UTC time. Any write error, including a null log file, is
        /// swallowed.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                m_LogFile.WriteLine(DateTime.UtcNow + ": " + msg);

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// One line per order callback, with ID, current state and the order text, followed by the
        /// event's extra details.
        /// </summary>
        private void LogOrderEvent(Order Order, string EventName, string sAddInfo)
        {
            Log(EventName + ": ID= " + Order.ID + " CurState= " + Order.CurrentState + " " + Order + ". " + sAddInfo);
        }
        #endregion
    }
    #endregion
}
