// Stand-in for the trading host's interop types (ATPluginInterfaceInterop): only the members
// this project uses. The numeric values are this stand-in's own.
using System;

namespace ATPluginInterfaceInterop
{
    /// <summary>
    /// Order status as the host shows it. The common types, the plug-in and its order table
    /// spell the same statuses three ways; the aliases make each one value.
    /// </summary>
    public enum MTPA_OrdrsStatus
    {
        orsNotFinalized = 0,
        orsActive = 1,
        MTPA_OrdrsStatusPartiallyFilled = 2,
        MTPA_OrdrsStatusComplete = 3,
        orsCanceled = 4,
        orsRejected = 5,
        MTPA_OrdrsStatusPending = 6,
        MTPA_OrdrsStatusModified = 7,

        MTPA_OrdrsStatus_PendingSend = orsNotFinalized,
        MTPA_OrdrsStatus_Sended = orsActive,
        MTPA_OrdrsStatus_PartFilled = MTPA_OrdrsStatusPartiallyFilled,
        MTPA_OrdrsStatus_Filled = MTPA_OrdrsStatusComplete,
        MTPA_OrdrsStatusCanceled = orsCanceled,
        MTPA_OrdrsStatus_Expired = orsCanceled,
        MTPA_OrdrsStatusRejected = orsRejected,
        MTPA_OrdrsStatus_Rejected = orsRejected,
    }

    public enum MTPA_OrdrCtgry { MTPA_OrdrCtgryMarket, MTPA_OrdrCtgryLimit, MTPA_OrdrCtgryStop, MTPA_OrdrCtgryStopLimit }
    public enum MTPA_OrdrActn { MTPA_OrdrActnBuy, MTPA_OrdrActnSell, OA_BUY = MTPA_OrdrActnBuy }
    public enum MTPA_OrdrTimeInForce { MTPA_OrdrTmInForceDAY, MTPA_OrdrTmInForceGTC, MTPA_OrdrTmInForceIOC, MTPA_OrdrTmInForceFOK }
    public enum MTPA_OrdrType { MTPA_Ordr }

    [Flags]
    public enum MTPA_ModifiableOrderFields
    {
        ofQuantity = 1,
        ofPrice = 2,
        ofStopLossPrice = 4,
        ofTakeProfitPrice = 8,
        MTPA_FieldQty = ofQuantity,
        MTPA_FieldLimitPrice = ofPrice,
    }

    public enum MTPA_UpdatableItems { MTPA_POSITIONS, MTPA_ACOUNTS, MTPA_ORDERS }
    public enum MTPA_ConnectionState { csOffline, csConnecting, csLoggedIn }
    public enum MTPA_MessageType { MtMsgAlert }
    public enum MTPA_ErrorCodes { EcFail }
    public enum MTPA_AccountAttribites { aatAvailableFunds, aatCashBalance, aatFloatingPL, aatMargin, aatMarginRatio }
    public enum MTPA_PositionAttribites { posAvgPrice, posQty, posOpenPL }
    public enum MTPA_OrdrsProcessingBasis { orsProcessedInTransactionPeriod }
    public enum MTPA_TraderProperties { MTPA_CashAccountNumber }
    public enum MTPA_MCSymbolCategories { MC_SYM_COMMODITY, MC_SYM_INDEX, MC_SYM_FX }
    public enum MTPA_RTPriceType { MC_RT_ASK_TYPE, MC_RT_BID_TYPE, MC_RT_LAST_TYPE }

    [Flags]
    public enum MTPA_SymbolFields { SF_ALL = -1 }

    /// <summary>an order as the host describes it</summary>
    public struct MTPA_SOrder3
    {
        public MTPA_OrdrType Type;
        public MTPA_OrdrActn Action;
        public MTPA_OrdrCtgry Category;
        public int Quantity;
        public double LimitPrice;
        public double StopPrice;
        public MTPA_OrdrTimeInForce TIFType;
        public DateTime TIFGTDDate;
        public int ReplacedOrderID;
        public int tag;
    }

    /// <summary>the first version's order, which the plug-in does not take</summary>
    public struct MTPA_SOrder
    {
    }

    /// <summary>the first version's symbol, which the plug-in does not take</summary>
    public struct MTPA_MCSymbolInfo
    {
    }

    public struct MTPA_MCSymbolInfo2
    {
        public string SymbolName;
        public string SymbolRoot;
        public string SymbolDescription;
        public string SymbolExchange;
        public MTPA_MCSymbolCategories SymbolCategory;
        public double BigPointValue;
        public int MinMove;
        public double PriceScale;
        public int PutOrCall;
        public double StrikePrice;
        public DateTime SymbolExpiry;
        public MTPA_SymbolFields UnsupportedFields;
    }

    #region implemented by the host
    public interface MTPA_HOST_ITradingPluginEvents
    {
        void OnMessage(MTPA_MessageType Type, MTPA_ErrorCodes Code, string Message);
        void OnRealTime(string BrokerSymbolName, MTPA_RTPriceType PriceType, decimal Price);
    }

    public interface MTPA_HOST_ITradingPluginEvents3
    {
        void OnConnectionState(MTPA_ConnectionState State, string Message);
        void OnOrderState(string BrokerSymbolName, string Account, int OrderID, MTPA_SOrder3 Order, MTPA_OrdrsStatus Status,
                          int FilledQty, double FillPrice, double AvgFillPrice, string BrokerSpecificID, string Message);
        void OnAccountUpdates(string Account, MTPA_AccountAttribites Attribute, double Value);
        void OnAccountUpdatesEx(string Account, string Name, string Value);
        void OnPositionUpdates2(string BrokerSymbolName, string Account, MTPA_PositionAttribites Attribute, double Value, string Currency);
    }

    public interface MTPA_HOST_ITradingPlugin
    {
        object ConnectionParams { get; set; }
    }
    #endregion

    #region implemented by the plug-in
    public interface MTPA_ITradingPluginInfo
    {
        void Initialize(MTPA_HOST_ITradingPluginEvents Host);
        void Uninitialize();
    }

    public interface MTPA_ITradingPluginInfo2
    {
        string[] Accounts { get; }
        string[] AccountNames { get; }
    }

    public interface MTPA_ITradingPlugin
    {
        void Connect(object ConnectionParams);
        void Disconnect();
        bool IsConnected { get; }
        void CreateTrader(string BrokerSymbolName, int TraderID);
        void DeleteTrader(int TraderID);
        int PlaceOrder(int TraderId, string BrokerSymbolName, object AdditionalParams, MTPA_SOrder Order);
        void CancelOrder(int TraderId, int OrderID);
        string PropertyWindowCLSID { get; }
        void RequestMarketPosition(string BrokerSymbolName);
    }

    public interface MTPA_ITradingPlugin3
    {
        int PlaceOrder(int TraderId, string BrokerSymbolName, string Account, object AdditionalParams, MTPA_SOrder3 Order);
        void RequestUpdates(MTPA_UpdatableItems Items);
        MTPA_OrdrsProcessingBasis OrdresProcessingBasis { get; }
    }

    public interface MTPA_ITradingPluginSymbology
    {
        string get_BrokerSymbolName(MTPA_MCSymbolInfo MCSymbolInfo);
        void SubscribeToRT(string BrokerSymbolName);
        void UnsubscribeFromRT(string BrokerSymbolName);
    }

    public interface MTPA_ITradingPluginSymbology3
    {
        MTPA_MCSymbolInfo2 get_MCSymbolInfo(string BrokerSymbolName);
        string get_BrokerSymbolName(MTPA_MCSymbolInfo2 MCSymbolInfo);
    }

    public interface MTPA_ITPSerializable
    {
        byte[] SerializeConnectionParams(object Val);
        object DeSerializeConnectionParams(byte[] Stream);
        byte[] SerializeTraderAdditionalParams(object Val);
        object DeSerializeTraderAdditionalParams(byte[] Stream);
    }

    public interface MTPA_ITraderPropertiesInfo
    {
        object get_Property(int TraderId, object AdditionalParams, MTPA_TraderProperties Property);
    }

    public interface MTPA_ITradingPluginOrdersModify
    {
        void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams,
                         MTPA_SOrder Order, MTPA_ModifiableOrderFields fFields);
    }

    public interface MTPA_ITradingPluginOrders3Modify
    {
        MTPA_ModifiableOrderFields ModifiableFields { get; }
        void ModifyOrder(int TraderId, int OrderID, string BrokerSymbolName, string Account, object AdditionalParams,
                         MTPA_SOrder3 Order, MTPA_ModifiableOrderFields fFields);
    }

    public interface MTPA_ITradingPluginPropertiesWindow
    {
        bool ShowProperties(ulong ParentHWND, MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo MCSymbolInfo);
        bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo MCSymbolInfo);
    }

    public interface MTPA_ITradingPluginPropertiesWindow2
    {
        bool ShowProperties(ulong ParentHWND, MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo2 MCSymbolInfo);
        bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo2 MCSymbolInfo);
    }
    #endregion
}
