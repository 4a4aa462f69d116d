namespace LMAX.Common
{
    /// <summary>
    /// account balances
    /// </summary>
    public interface IAccountBalance : ICollectionItems<AccountBalance>
    {
    }
}
