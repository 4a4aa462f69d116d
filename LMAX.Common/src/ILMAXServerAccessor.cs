using System;

namespace LMAX.Common
{
    /// <summary>
    /// server entry point
    /// </summary>
    public interface ILMAXServerAccessor:IDisposable
    {
        /// <summary>
        /// obtain server by params
        /// </summary>
        /// <param name="_params">server login params</param>
        /// <returns>server that can be logged in</returns>
        ILMAXServer Server(LoginParams _params);

        /// <summary>
        /// default user configured server
        /// </summary>
        ILMAXServer DefaultServer { get; }
    }
}
