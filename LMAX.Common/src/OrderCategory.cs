/*
 * Order kinds, Market = 1, Stop = 2 and Limit = 3, plus upper-case aliases.
 */
namespace LMAX.Common
{
    public enum OrderCategory
    {
        Limit=3,
        Market =1,
        Stop =2,
        LIMIT = Limit,
        MARKET = Market,
    };
}
