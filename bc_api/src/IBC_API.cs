/*
 * Declares the contract for a market-data client. It is an interface with a fixed COM GUID for
 * connecting, subscribing to contracts and requesting tick, minute or day history. Delegate types
 * define the callbacks that report connection state, errors, history results and price changes.
 */
using System;
using System.Runtime.InteropServices;
namespace bc_api
{
    /// <summary>
    /// The fixed GUID keeps the interface identity stable for COM callers, so changing it breaks
    /// clients bound to the old identifier.
    /// </summary>
    [Guid("D66E481B-011E-49FC-98A7-1282EDCEEEEA")]
    public interface IBC_APIInterface
    {
        int Connect(string strServer, UInt16 numPort, string strLogin, string strPassword);
        int SetHistoryServer(string strServer);
        int SetHistoryTimeout(UInt16 Timeout);
        int Disconnect();
        int Subscribe(string strContract);
        int Unsubscribe(string strContract);
        /// <summary>
        /// Each history request takes a TransID from the caller, and the result, completion and
        /// cancel delegates carry a TransID back alongside the symbol.
        /// </summary>
        int RequestTicks(long TransID, string strContract, DateTime StartTime, DateTime FinishTime);
        int RequestMinutes(long TransID, string strContract, DateTime StartTime, DateTime FinishTime);
        int RequestDays(long TransID, string strContract, DateTime StartTime, DateTime FinishTime);
        int CancelHistoryRequest(long TransID);
        int OnDestroy();
        int SendRTRequests();
    }

    public delegate void OnConnectionErrorDelegate();
    public delegate void OnConnectionLostDelegate();
    public delegate void OnConnectionReadyDelegate();
    /// <summary>
    /// Bars arrive as separate arrays, one per field; day bars also carry open interest, which
    /// minute bars lack.
    /// </summary>
    public delegate void OnDaysReceivedDelegate(long TransID, string strSymbol, DateTime[] DayTime, 
                                                float[] Open, float[] High, float[] Low, float[] Close, 
                                                int[] Volume, int[] OI);
    public delegate void OnDisconnectedDelegate();
    public delegate void OnErrorDelegate(string strError);
    public delegate void OnHistoryRequestCanceledDelegate(long TransID, string strSymbol);
    public delegate void OnHistoryRequestCompletedDelegate(long TransID, string strSymbol);
    public delegate void OnMinutesReceivedDelegate(long TransID, string strSymbol, DateTime[] MinuteTime, 
                                                   float[] Open, float[] High, float[] Low, 
                                                   float[] Close, int[] Volume);
    public delegate void OnPriceChangedDelegate(BCRTData[] RTData);                                               
    /// <summary>
    /// Ticks carry only time, price and size arrays.
    /// </summary>
    public delegate void OnTicksReceivedDelegate(long TransID, string strSymbol, DateTime[] TickTime, 
                                                 float[] TickPrice, int[] TickSize);
}
