// priledex4_interfaces.cs

using System;
using System.Security;
using System.Runtime.InteropServices;

namespace PRILEDEX
{
#region IPRILEDEX4Events Interface

/// <summary>
/// Because this dual interface extends IDisposable, implementers must also supply Dispose. COM
/// clients can bind through IDispatch or through the vtable, so the order of members and their
/// signatures are part of the binary contract and should not be rearranged.
/// </summary>
[ComVisible(true), Guid("a269e435-15c0-44e3-8dff-7719b7628e88"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IPRILEDEX4Events : IDisposable
{
	// Communicational Delegates
	void OnConnected();
	void OnConnectFailed(String strReason);
	void OnDisconnected(bool Unexpected);
	/// <summary>
	/// Account IDs and names arrive as two separate string arrays. Nothing in the signature ties
	/// their lengths together, so a handler that reads one array by the other's index should check
	/// both lengths first.
	/// </summary>
	void OnAccountList(String[] Accounts, String[] AccountNames);
	/*
	* Market Data Delegates
	*/

	// Real Time Data Delegate
	void OnPriceChanged(OECRTData[] RTData);

	// History Data Delegates
	void OnTicksReceived(TORLAFENDataInfo DataInfo, TORLAFENTickData TickData);
	/// <summary>
	/// TORLAFENBarData stores one array per field rather than one array of bar records. DataInfo
	/// carries the m_ID and m_Type that say which history request this batch answers.
	/// </summary>
	void OnBarsReceived(TORLAFENDataInfo DataInfo, TORLAFENBarData BarData);

	// Notification Delegate
	void OnError(String strMessage);
	void OnContractData(TORLAFENContractData ContractData);

	/*
	* Trading Delegates
	*/

	// Order Delegate
	void OnOrderState(TORLAFENOrderStateEvent OrderStateEvent);
	void OnOrderFilled(TORLAFENOrderFilledEvent OrderFilledEvent);
	void OnOrderConfirmed(TORLAFENOrderConfirmedEvent OrderConfirmedEvent);

	// Position Delegate
	void OnAvgPositionChanged(TORLAFENAvgPositionChangedEvent AvgPositionChangedEvent);

	// DOM Delegate
	void OnDOMChanged(String Contr, S_DOMRow[] DOMData);
	/// <summary>
	/// Readiness is reported for each contract string. IsContractReady on the command interface
	/// takes a contract string of the same kind.
	/// </summary>
	void OnContractStatus(String Contr, bool bReady);
};
#endregion

#region IPRILEDEX4Interface Interface

/// <summary>
/// Every method returns an int status instead of throwing. The results themselves are delivered
/// later through the IPRILEDEX4Events callbacks.
/// </summary>
[Guid("4e0dd4e5-8037-450a-9d18-6484c57ec955")]
public interface IPRILEDEX4Interface
{
	// Destructor & Contructor
	int Initialize( TORLAFENConnectParams ConnectParams);
	int UnInitialize();

	// Communication Methods
	int RequestAccountList();
	int Connect();
	int Disconnect();
	/// <summary>
	/// Like every command here it returns int, so readiness is carried in the status value rather
	/// than in a bool.
	/// </summary>
	int IsContractReady(String strContract);

	// Market Data Methods
	int Subscribe(String strContract, bool bDepth);
	int Unsubscribe(String strContract);
	int RequestHistory(TORLAFENHistoryRequestParams HistoryRequestParams);

	// Notification Methods
	int RequestSymbolList();
	int RequestContractList(TORLAFENContractData ContractData);

	// Trading Methods
	int PlaceOrder(String strContract,
		TORLAFENOrderParams OrderParams);
	/// <summary>
	/// Sends several TORLAFENOrderParams in one call. The TORLAFENOrderCollType inside
	/// OrderCollParams selects how the group is handled.
	/// </summary>
	int PlaceOrderColl(String strContract,
		TORLAFENOrderCollParams OrderCollParams);
	/// <summary>
	/// Takes the client-side integer ID, the same value as m_IntOrderID in TORLAFENOrderParams and
	/// TORLAFENOrderBaseData, not the broker's m_BrokerOrderID.
	/// </summary>
	int CancelOrder(int IntOrderID);
	int RequestPositionInfo(String strContract);

	// Data Making Methods
	int SendCurrentPrices();
	int StartReplay(TORLAFENReplayType ReplayType);

	// Configure Methods
	int SetReconnectPeriod(int ReconnectPeriod);
	/// <summary>
	/// Returns int rather than bool, following the status convention of the other members.
	/// </summary>
	int IsRemoteHostingEnabled();
	int IsConnectionClosed();
};
#endregion

#region Event Delegates
/// <summary>
/// These delegate signatures mirror the IPRILEDEX4Events members one-to-one, so keep parameter
/// types and order identical.
/// </summary>
public delegate void OnAccountListDelegate(String[] Accounts, String[] AccountNames);
/// <summary>
/// The delegates are declared alphabetically rather than in the order of the event interface.
/// Declaration order has no effect, but each signature must still match its event member.
/// </summary>
public delegate void OnAvgPositionChangedDelegate(TORLAFENAvgPositionChangedEvent AvgPositionChangedEvent);
public delegate void OnBarsReceivedDelegate(TORLAFENDataInfo DataInfo, TORLAFENBarData BarData);
public delegate void OnConnectFailedDelegate(String strReason);
public delegate void OnConnectedDelegate();
public delegate void OnContractDataDelegate(TORLAFENContractData ContractData);
public delegate void OnContractStatusDelegate(String Contr, bool bReady);
public delegate void OnDOMChangedDelegate(String Contr, S_DOMRow[] DOMData);
public delegate void OnDisconnectedDelegate(bool Unexpected);
public delegate void OnErrorDelegate(String strMessage);
public delegate void OnOrderConfirmedDelegate(TORLAFENOrderConfirmedEvent OrderConfirmedEvent);
public delegate void OnOrderFilledDelegate(TORLAFENOrderFilledEvent OrderFilledEvent);
public delegate void OnOrderStateDelegate(TORLAFENOrderStateEvent OrderStateEvent);
public delegate void OnPriceChangedDelegate(OECRTData[] RTData);
public delegate void OnTicksReceivedDelegate(TORLAFENDataInfo DataInfo, TORLAFENTickData TickData);
#endregion

#region TORLAFENConnectParams Struct

/// <summary>
/// Sequential layout with Pack = 1 leaves no padding between fields. The unmanaged side must
/// therefore declare the same field order and byte packing, or every field after a mismatch is read
/// at the wrong offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("2348e8fd-9de2-4815-8075-26b9cf6ed1a8")]
[ComVisible(true),]
public struct TORLAFENConnectParams
{
	/// <summary>
	/// BStr strings cross the boundary as COM BSTRs, a length-prefixed Unicode string type, rather
	/// than as plain character pointers.
	/// </summary>
	[MarshalAs(UnmanagedType.BStr)] public string m_Server;
	public Int32 m_numPort;
	[MarshalAs(UnmanagedType.BStr)] public string m_Login;
	[MarshalAs(UnmanagedType.BStr)] public string m_Password;
	/// <summary>
	/// With no MarshalAs, a Boolean struct field marshals as a 4-byte Win32 BOOL, not as a single
	/// byte.
	/// </summary>
	public Boolean m_bAllowRemoting;
}
#endregion

#region OECRTData Struct

/// <summary>
/// OnPriceChanged receives an array of these. Each element carries its own m_Contract, so one
/// callback can hold updates for different contracts.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("5998326a-5525-422c-8b25-a667a554c22e")]
[ComVisible(true),]
public struct OECRTData
{
	[MarshalAs(UnmanagedType.BStr)]public string m_Contract;
	public Double m_Last;
	public Int32 m_LastVol;
	public Double m_Ask;
	public Int32 m_AskVol;
	public Double m_Bid;
	public Int32 m_BidVol;
	public Double m_Open;
	public Double m_High;
	public Double m_Low;
	public Double m_Prev;
	public Int32 m_TotalVol;
	public DateTime m_LastTime;
	public Int32 m_OpenInt;
	public DateTime m_LastTimeLocal;
	public Double m_Change;
	public Double m_ChangePercent;
	public Boolean m_RTTick;
}
#endregion

#region TORLAFENHistoryType Enumeration
[ComVisible(true), Guid("4144aaa5-993a-46a3-a9b5-aeabb8d9b6f9")]
public enum TORLAFENHistoryType
{
	/// <summary>
	/// Each OEC member is an alias with the same numeric value as its TORLAFEN member, so comparing
	/// against either name matches. Enum.ToString on such a value may return either name, so don't
	/// rely on the text.
	/// </summary>
	TORLAFENTickHistory = 0x0,
	TORLAFENMinuteHistory = 0x1,
	TORLAFENDayHistory = 0x2,
	OECTickHistory = TORLAFENTickHistory,
	OECMinuteHistory = TORLAFENMinuteHistory,
	OECDayHistory = TORLAFENDayHistory
};
#endregion

#region TORLAFENTickData Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("6741e886-9085-405f-b364-2924c4968e1a")]
[ComVisible(true),]
public struct TORLAFENTickData
{
	/// <summary>
	/// Three separate arrays hold time, price and size, one array per field rather than an array of
	/// tick records.
	/// </summary>
	public DateTime[] m_Time;
	public Single[] m_Price;
	/// <summary>
	/// UInt16 caps a tick's size at 65535. Single prices keep only about seven significant digits,
	/// unlike the double prices in TORLAFENBarData.
	/// </summary>
	public UInt16[] m_Size;
}
#endregion

#region TORLAFENBarData Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("52430f57-8009-4e28-94cd-c71374a9d5f4")]
[ComVisible(true),]
public struct TORLAFENBarData
{
	public DateTime[] m_Time;
	public double[] m_Open;
	public double[] m_High;
	public double[] m_Low;
	public double[] m_Close;
	public Int32[] m_Volume;
}
#endregion

#region TORLAFENContractType Enumeration
[ComVisible(true), Guid("3b2c7183-edd3-40d8-9727-67f2cac1674b")]
public enum TORLAFENContractType
{
	/// <summary>
	/// As with the history types, every OEC name below shares its value with the TORLAFEN name, so
	/// the values 0 through 5 are the only distinct contract types.
	/// </summary>
	TORLAFENBaseContract = 0x0,
	TORLAFENFutureContract = 0x1,
	TORLAFENOptionContract = 0x2,
	TORLAFENForexContract = 0x3,
	TORLAFENEquityContract = 0x4,
	TORLAFENIndexContract = 0x5,
	OECBaseContract = TORLAFENBaseContract,
	OECFutureContract = TORLAFENFutureContract,
	OECOptionContract = TORLAFENOptionContract,
	OECForexContract = TORLAFENForexContract,
	OECEquityContract = TORLAFENEquityContract,
	OECIndexContract = TORLAFENIndexContract
};
#endregion

#region TORLAFENContractData Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("1bca2eb0-2897-4a8a-ae4a-fc6878c23ed4")]
[ComVisible(true),]
public struct TORLAFENContractData
{
	public TORLAFENContractType m_Type;
	[MarshalAs(UnmanagedType.BStr)]public string m_Symbol;
	[MarshalAs(UnmanagedType.BStr)]public string m_BaseSymbol;
	[MarshalAs(UnmanagedType.BStr)]public string m_Description;
	public DateTime m_ExpDate;
	[MarshalAs(UnmanagedType.BStr)]public string m_Exchange;
	public Int32 m_PriceScale;
	public Double m_TickSize;
	public Double m_ContrSize;
	/// <summary>
	/// The strike is a Single, while the other price fields in this struct are Double.
	/// </summary>
	public Single m_Strike;
	public Boolean m_bPut;
}
#endregion

#region TORLAFENDataInfo Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("8b5879b4-0570-4f46-88ec-3e922559abf2")]
[ComVisible(true),]
public struct TORLAFENDataInfo
{
	public TORLAFENHistoryType m_Type;
	[MarshalAs(UnmanagedType.BStr)] public string m_Contract;
	/// <summary>
	/// The delivered range is named m_StartRange and m_EndRange. The matching request fields in
	/// TORLAFENHistoryRequestParams are m_StartTime and m_FinishTime.
	/// </summary>
	public DateTime m_StartRange;
	public DateTime m_EndRange;
	public Boolean m_bUpdatable;
	/// <summary>
	/// Marshalled as a 4-byte integer. It is the same kind of field as m_ID in
	/// TORLAFENHistoryRequestParams.
	/// </summary>
	[MarshalAs(UnmanagedType.I4)] public Int32 m_ID;
}
#endregion

#region TORLAFENReplayType Enumeration
[ComVisible(true), Guid("a2abd759-85bf-45ea-9f9f-5357ecd12c71")]
public enum TORLAFENReplayType
{
	/// <summary>
	/// All equals PnL OR Orders: 1 | 2 = 3. The enum has no Flags attribute, so it is still
	/// compared as a single value.
	/// </summary>
	TORLAFENReplayType_PnL = 0x1,
	TORLAFENReplayType_Orders = 0x2,
	TORLAFENReplayType_All = 0x3,
	OECReplayType_PnL = TORLAFENReplayType_PnL,
	OECReplayType_Orders = TORLAFENReplayType_Orders,
	OECReplayType_All = TORLAFENReplayType_All
};
#endregion

#region TORLAFENHistoryRequestParams Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("5d437b88-3666-4a1d-b67b-2798dc6abaa8")]
[ComVisible(true),]
public struct TORLAFENHistoryRequestParams
{
	/// <summary>
	/// The request carries a client-chosen m_ID, and TORLAFENDataInfo carries an m_ID of the same
	/// type when the data is delivered.
	/// </summary>
	public Int32 m_ID;
	public TORLAFENHistoryType m_Type;
	[MarshalAs(UnmanagedType.BStr)] public string m_Contract;
	public DateTime m_StartTime;
	public DateTime m_FinishTime;
}
#endregion

#region TORLAFENOrderState Enumeration
[ComVisible(true), Guid("c423d150-e450-4289-bd0b-2b4eb09bff66")]
public enum TORLAFENOrderState
{
	/// <summary>
	/// Nine distinct states from 0 to 8. Only None, Working and Cancelled have OEC aliases.
	/// </summary>
	TORLAFENOrderNone = 0x0,
	TORLAFENOrderSent = 0x1,
	TORLAFENOrderAccepted = 0x2,
	TORLAFENOrderHeld = 0x3,
	TORLAFENOrderWorking = 0x4,
	TORLAFENOrderCompleted = 0x5,
	TORLAFENOrderCancelled = 0x6,
	TORLAFENOrderRejected = 0x7,
	TORLAFENOrderUnknown = 0x8,
	OECOrderNone = TORLAFENOrderNone,
	OECOrderWorking = TORLAFENOrderWorking,
	OECOrderCancelled = TORLAFENOrderCancelled
};
#endregion

#region TORLAFENOrderType Enumeration
[ComVisible(true), Guid("84d00ea6-08ea-41d5-aa5e-676ecb00fa34")]
public enum TORLAFENOrderType
{
	/// <summary>
	/// OEC aliases exist for market, stop and stop-limit orders. A limit order is named only by
	/// TORLAFENLimitOrder.
	/// </summary>
	TORLAFENMarketOrder = 0x0,
	TORLAFENLimitOrder = 0x1,
	TORLAFENStopOrder = 0x2,
	TORLAFENStopLimitOrder = 0x3,
	OECMarketOrder = TORLAFENMarketOrder,
	OECStopOrder = TORLAFENStopOrder,
	OECStopLimitOrder = TORLAFENStopLimitOrder
};
#endregion

#region TORLAFENOrderTIF Enumeration
[ComVisible(true), Guid("37263999-94ec-4305-b097-97c55ecc8984")]
public enum TORLAFENOrderTIF
{
	/// <summary>
	/// The values are declared out of numeric order (IOC is 3, FOK is 2), and they are not bit
	/// flags. For example, IOC | FOK gives 3 | 2 = 3, which reads back as IOC alone, so store
	/// exactly one member.
	/// </summary>
	TORLAFENOrderDAY = 0x0,
	TORLAFENOrderGTC = 0x1,
	TORLAFENOrderIOC = 0x3,
	TORLAFENOrderFOK = 0x2,
	TORLAFENOrderAON = 0x4
};
#endregion

#region TORLAFENOrderAddParams Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("56c8c16d-0923-438e-8eef-340b79d579fd")]
[ComVisible(true),]
public struct TORLAFENOrderAddParams
{
	/// <summary>
	/// Although the field is named m_Flags, its type is the single-valued TIF enum described above.
	/// </summary>
	public TORLAFENOrderTIF m_Flags;
	[MarshalAs(UnmanagedType.BStr)] public string m_Account;
}
#endregion

#region TORLAFENOrderParams Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("171faecd-ebc1-4709-9f69-c1c8edb6f4e3")]
[ComVisible(true),]
public struct TORLAFENOrderParams
{
	/// <summary>
	/// This client-side ID is the one CancelOrder takes, and it comes back as m_IntOrderID in
	/// TORLAFENOrderBaseData.
	/// </summary>
	[MarshalAs(UnmanagedType.I4)] public Int32 m_IntOrderID;
	public TORLAFENOrderType m_Type;
	public Boolean m_bBuy;
	public Double m_Price1;
	public Double m_Price2;
	[MarshalAs(UnmanagedType.I4)] public Int32 m_Quantity;
	/// <summary>
	/// The nested struct is embedded inline. In the unmanaged block its TIF value and account BSTR
	/// sit directly between m_Quantity and m_bEntry.
	/// </summary>
	public TORLAFENOrderAddParams m_AddParams;
	public Boolean m_bEntry;
	public Boolean m_bModify;
}
#endregion

#region TORLAFENOrderCollType Enumeration
[ComVisible(true), Guid("06d1edd6-d6db-47c4-98dc-469a757a3af2")]
public enum TORLAFENOrderCollType
{
	TORLAFENOrderBatch = 0x0,
	/// <summary>
	/// This is a distinct value of its own, not an alias of TORLAFENOrderBatch as the OEC names in
	/// the other enums are.
	/// </summary>
	OECOCOBatch = 0x1
};
#endregion

#region TORLAFENOrderCollParams Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("7d88db3e-76af-47a6-a44e-dbc9a5c1e4af")]
[ComVisible(true),]
public struct TORLAFENOrderCollParams
{
	public TORLAFENOrderCollType m_CollType;
	public TORLAFENOrderParams[] m_Params;
};
#endregion

#region TORLAFENOrderBaseData Struct
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("ddd2e3a0-53b8-4e2f-b9e3-cc979f74b8a7")]
[ComVisible(true),]
public struct TORLAFENOrderBaseData
{
	[MarshalAs(UnmanagedType.I4)] public Int32 m_IntOrderID;
	/// <summary>
	/// Each order event carries both the client ID and the broker's ID, so a handler can correlate
	/// by either one.
	/// </summary>
	[MarshalAs(UnmanagedType.I4)] public Int32 m_BrokerOrderID;
	[MarshalAs(UnmanagedType.BStr)] public string m_Contract;
	[MarshalAs(UnmanagedType.BStr)] public string m_Account;
	[MarshalAs(UnmanagedType.I4)] public Int32 m_FilledQuantity;
	[MarshalAs(UnmanagedType.I4)] public Int32 m_TotalQuantity;
	public Double m_AvgPrice;
	public Boolean m_IsEntry;
	public Boolean m_IsBuy;
	public TORLAFENOrderType m_Type;
	public Double m_Price;
	public Double m_Price2;
	public TORLAFENOrderTIF m_Flags;
}
#endregion

#region TORLAFENOrderStateEvent Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("f8bd776d-31cb-4085-a4da-b9de8f71ee9a")]
[ComVisible(true),]
public struct TORLAFENOrderStateEvent
{
	public TORLAFENOrderBaseData m_BaseData;
	public TORLAFENOrderState m_OrderState;
	/// <summary>
	/// Both the new and the previous state are delivered, so a handler can react to a specific
	/// transition, such as Working (4) to Completed (5), without keeping its own history.
	/// </summary>
	public TORLAFENOrderState m_OldOrderState;
	[MarshalAs(UnmanagedType.BStr)] public string m_Text;
}
#endregion

#region TORLAFENOrderFill Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("c61252fd-390b-41c3-a5b5-0d6468a2b6a9")]
[ComVisible(true),]
public struct TORLAFENOrderFill
{
	public Boolean m_Active;
	[MarshalAs(UnmanagedType.BStr)] public string m_Comments;
	public Double m_Commission;
	public Double m_Price;
	public Int32 m_Quantity;
	public DateTime m_Timestamp;
}
#endregion

#region TORLAFENOrderFilledEvent Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("4b81e724-74c1-42bc-ac9e-882ec1c47b5a")]
[ComVisible(true),]
public struct TORLAFENOrderFilledEvent
{
	public TORLAFENOrderBaseData m_BaseData;
	public TORLAFENOrderFill m_OrderFill;
}
#endregion

#region TORLAFENOrderConfirmedEvent Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("8637967a-6551-4119-a012-83fe68126e39")]
[ComVisible(true),]
public struct TORLAFENOrderConfirmedEvent
{
	public TORLAFENOrderBaseData m_BaseData;
	/// <summary>
	/// Sits beside m_BaseData.m_IntOrderID, so a confirmation can relate an earlier order ID to the
	/// ID in the base data.
	/// </summary>
	[MarshalAs(UnmanagedType.I4)] public Int32 m_OldOrderID;
}
#endregion

#region TORLAFENAvgPositionChangedEvent Struct

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1), Guid("22921088-04ef-4a5f-ab7e-df82e6f67e9b")]
[ComVisible(true),]
public struct TORLAFENAvgPositionChangedEvent
{
	/// <summary>
	/// Mixes per-contract values (size, open P&amp;L, average fill price) with account-wide totals
	/// (net liquidation, cash, account open P&amp;L).
	/// </summary>
	[MarshalAs(UnmanagedType.BStr)] public string m_Contract;
	[MarshalAs(UnmanagedType.BStr)] public string m_Account;
	[MarshalAs(UnmanagedType.I4)] public Int32 m_Size;
	public Double m_OpenPL;
	public Double m_AvgOpenFillPrice;
	public Double m_AccountNetLiq;
	public Double m_AccountCash;
	public Double m_AccountOpenPL;
}
#endregion

#region DOM Enumeration
/// <summary>
/// The members are distinct powers of two, so they can be combined in S_DOMRow.Flags. For example,
/// DOMBid | DOMBidSize = 8 | 16 = 24. Test a bit with (Flags &amp; (int)E_DOMFlag.DOMBid) != 0.
/// Without a Flags attribute, ToString on 24 returns "24".
/// </summary>
public enum E_DOMFlag
{
	DOMAsk = 1,
	DOMAskSize = 2,
	DOMAskTime = 4,
	DOMBid = 8,
	DOMBidSize = 16,
	DOMBidTime = 32,
	DOMRowID = 64,
	DOMBestAsk = 128,
	DOMBestBid = 256,
	DOMLast = 512,
	DOMLastSize = 1024
};
#endregion

#region DOMOperation Enumeration
public enum E_DOMOperation
{
	/// <summary>
	/// Members start at 1, so a zero-initialized S_DOMRow has an Operation of 0, which matches no
	/// member.
	/// </summary>
	DOMInsert = 1,
	DOMUpdate = 2,
	DOMDelete = 3
};
#endregion

#region DOM Struct
/// <summary>
/// This struct has no StructLayout attribute. It therefore gets the C# default of sequential layout
/// with default packing, unlike the Pack = 1 structs above.
/// </summary>
public struct S_DOMRow
{
	[MarshalAs(UnmanagedType.I4)] public Int32 Id;
	[MarshalAs(UnmanagedType.BStr)] public String MarketMaker;
	[MarshalAs(UnmanagedType.R8)] public Double Ask;
	[MarshalAs(UnmanagedType.R4)] public Single AskSize;
	[MarshalAs(UnmanagedType.R8)] public Double BestAsk;
	public DateTime AskTime;
	[MarshalAs(UnmanagedType.R8)] public Double Bid;
	[MarshalAs(UnmanagedType.R4)] public Single BidSize;
	[MarshalAs(UnmanagedType.R8)] public Double BestBid;
	public DateTime BidTime;
	[MarshalAs(UnmanagedType.R8)] public Double Last;
	[MarshalAs(UnmanagedType.R4)] public Single LastSize;
	public E_DOMOperation Operation;
	/// <summary>
	/// Declared as Int32 rather than E_DOMFlag, so OR-ed combinations of the flag bits fit without
	/// casting through the enum.
	/// </summary>
	[MarshalAs(UnmanagedType.I4)] public Int32 Flags;
	[MarshalAs(UnmanagedType.I2)] public Int16 bDepthL2;
}
#endregion

}
