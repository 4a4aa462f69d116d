namespace LMAX.Common
{
    /// <summary>
    /// open positions
    /// </summary>
    public interface IPositions : ICollectionItems<Position>
    {
    }
}
