using System;

namespace LMAX.Common
{
    /// <summary>
    /// public bar info
    /// </summary>
    public interface IBarBase
    {
        /// <summary>
        /// bar time
        /// </summary>
        DateTime Time { get; }

        /// <summary>
        /// is bar valid or not
        /// </summary>
        Boolean Valid { get; }
    }
}
