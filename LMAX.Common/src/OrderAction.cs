/*
 * Order sides, Buy = 1 and Sell = 2, with upper-case aliases.
 */
namespace LMAX.Common
{
    public enum OrderAction
    {
        Buy=1,
        Sell=2,
        BUY = Buy,
        SELL = Sell,
    }
}
