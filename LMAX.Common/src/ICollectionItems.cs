/*
 * Lookup contract for a collection of entities keyed by string ID, with add, change and delete
 * events delivered both as typed item arrays and as packed byte arrays.
 */
using System;

namespace LMAX.Common
{
    public interface ICollectionItems<T> where T : IEntity<T>
    {
        T[] Items { get; }

        T GetByID(string _id);
        Boolean TryGetByID(string _id, out T _result);

        Boolean Exists(string _id);

        event TItemsChanged<T> Added;
        event TItemsChanged<T> Changed;
        event TItemsChanged<T> Deleted;

        event TItemsChangedLL AddedLL;
        event TItemsChangedLL ChangedLL;
        event TItemsChangedLL DeletedLL;
    }
}
