namespace LMAX.Common
{
    /// <summary>
    /// orders
    /// </summary>
    public interface IOrders : ICollectionItems<Order>
    {
    }
}
