namespace LMAX.Common
{
    /// <summary>
    /// best bid and ask of every instrument
    /// </summary>
    public interface IMarketViewData : ICollectionItems<MarketViewData>
    {
    }
}
