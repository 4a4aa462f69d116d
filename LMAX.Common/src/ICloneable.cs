/*
 * Typed clone contract that also requires the non-generic System.ICloneable.
 */
using System;
namespace LMAX.Common
{
    public interface ICloneable<T> : ICloneable
    {
        T Clone();
    }
}
