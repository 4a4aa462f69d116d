/*
 * Symbol categories with explicit values 0 to 4. The eSC_ names alias them, and Stocks has no
 * alias.
 */
namespace IxteTo.DataFeeds
{
    /// <summary>
    /// symbol category
    /// </summary>
    public enum SymbolCategory
    {
        Futures = 0,
        Stocks = 1,
        IndicesCFD = 2,
        Forex = 3,
        Cash = 4,

        eSC_FUTURE = Futures,
        eSC_INDEX = IndicesCFD,
        eSC_FOREX = Forex,
        eSC_CASH = Cash,
    }
}
