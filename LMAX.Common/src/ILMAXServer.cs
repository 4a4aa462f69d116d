using System;

namespace LMAX.Common
{
    /// <summary>
    /// the server that can login into server
    /// </summary>
    public interface ILMAXServer : IDisposable
    {
        /// <summary>
        /// connector to the server
        /// </summary>
        IConnector Connection { get; }

        /// <summary>
        /// trading entry point to a server
        /// </summary>
        ITrading Trading { get; }

        /// <summary>
        /// trading data point
        /// </summary>
        ITradingData TradingData { get; }

        /// <summary>
        /// access trading symbols
        /// </summary>
        ISymbology Symbology { get; }
    }
}
