namespace LMAX.Common
{
    /// <summary>
    /// trading accounts
    /// </summary>
    public interface IAccounts : ICollectionItems<Account>
    {
    }
}
