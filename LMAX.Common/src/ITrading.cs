namespace LMAX.Common
{
    /// <summary>
    /// trading entry point 
    /// </summary>
    public interface ITrading
    {
        /// <summary>
        /// place order on the server
        /// </summary>
        /// <param name="_params">order params</param>
        /// <returns>order_id</returns>
        string PlaceOrder(OrderPlaceParams _params);

        /// <summary>
        /// cancel order with the specified id
        /// </summary>
        /// <param name="_id">order id</param>
        void CancelOrder(string _id);
    }
}
