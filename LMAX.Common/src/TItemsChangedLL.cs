using System;

namespace LMAX.Common
{
    /// <summary>
    /// delegate that is to be passed to the subscription
    /// </summary>
    /// <param name="_packed_items">packed items that has changed</param>
    public delegate void TItemsChangedLL(Byte[] _packed_items);
}
