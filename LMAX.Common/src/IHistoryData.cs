namespace LMAX.Common
{
    /// <summary>
    /// access historical data provider
    /// </summary>
    public interface IHistoryData
    {
        /// <summary>
        /// Results come back through the sink as byte arrays with a completion flag.
        /// </summary>
        void LoadData(HDataRequest _params, TOnHistory _sink);
        void StopLoadData(HDataRequest _params,TOnHistory _sink);

    }
}
