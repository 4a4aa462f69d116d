using System;

namespace LMAX.Common
{
    /// <summary>
    /// interface presents trading entity
    /// </summary>
    /// <typeparam name="T"> type of entity</typeparam>
    public interface IEntity<T>:IComparable<T>,IEquatable<T>
    {
        /// <summary>
        /// unique id of server entity
        /// </summary>
        string ID { get; }
    }
}
