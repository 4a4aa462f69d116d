namespace LMAX.Common
{
    /// <summary>
    /// delegate that is to be passed to the subscription
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="_items">items that has changed</param>
    public delegate void TItemsChanged<T>(params T[] _items);
}
