using System;
using System.Collections.Generic;
using Com.Lmax.Api;

namespace LMAX.Common
{
    /// <summary>
    /// provides access to trading symbols
    /// </summary>
    public interface ISymbology : ICollectionItems<Instrument>
    {
        /// <summary>
        /// returns all symbols belongs to one of this asset types
        /// </summary>
        /// <param name="_asset_class">Asset type to query</param>
        /// <returns>instruments loaded from server</returns>
        List<Instrument> GetByAsset(params string[] _asset_class);

        /// <summary>
        /// return instrument by name
        /// </summary>
        /// <param name="_name">name of instruments</param>
        /// <returns>instument </returns>
        Instrument GetByName(string _name);

        /// <summary>
        /// allows to get information from Real time feed
        /// </summary>
        IRealTimeData RT { get; }

        /// <summary>
        /// allows to get information from history data base
        /// </summary>
        IHistoryData History { get; }

        /// <summary>
        /// allows to access results of MarketView algorithm
        /// </summary>
        IMarketViewData MarketView { get; }

        /// <summary>
        /// triggered when the instruments is loaded from server
        /// </summary>
        event EventHandler SymbolsLoaded;

        /// <summary>
        /// is symbols are loaded
        /// </summary>
        Boolean IsLoaded { get; }
    }
}
