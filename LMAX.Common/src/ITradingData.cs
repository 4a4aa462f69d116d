namespace LMAX.Common
{
    /// <summary>
    /// provides access to user trading data
    /// </summary>
    public interface ITradingData
    {
        /// <summary>
        /// Access to trading accounts
        /// </summary>
        IAccounts Accounts { get; }
        
        /// <summary>
        /// access to currently accounted balance
        /// </summary>
        IAccountBalance AccountBalance { get; }
        
        /// <summary>
        /// access to current user positions
        /// </summary>
        IPositions Positions { get; }

        /// <summary>
        /// access to current orders
        /// </summary>
        IOrders Orders { get; }
    }
}
