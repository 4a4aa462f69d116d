using LMAX.Common;
using static LMAX.Common.Utils;

namespace LMAX.Server
{
    /// <summary>
    /// Per-login server whose members forward to a ServerCoreImpl owned through reference counting.
    /// </summary>
    public sealed class Core : MarshalByRefObjectInfiniteLifeTime, ILMAXServer
    {
        private readonly ServerCoreImplSingleton m_impl = new ServerCoreImplSingleton();
        private readonly CoreAccessor m_master;
        private volatile bool disposed;

        public IConnector Connection{ get { return Impl.Connection; } }
        public ITrading Trading{ get { return Impl.Trading;} }
        public ITradingData TradingData{ get { return Impl.TradingData; } }
        public ISymbology Symbology{ get { return Impl.Symbology; } }
        //
        private ServerCoreImplSingleton.ServerCoreImpl Impl{ get { return m_impl.Impl; } }
        //
        public Core(CoreAccessor accessor, LoginParams _params)
        {
            m_master = accessor;
            // Params must be set before Key is read, since Key is the cache key used for removal.
            m_impl.Params = _params;
        }
        //
        public string Key { get { return m_impl.Params.Hash; } }
        //
        public void AddRef()
        {
            m_impl.AddRef();
        }
        //
        public void Dispose()
        {
            if (disposed) return;
            // Release returns true only for the last reference; earlier Dispose calls leave the
            // Core cached and usable. The cache's lock is held, so no lookup takes this Core
            // between its last Release and its removal.
            lock (CoreAccessor.s_Cores)
            if (m_impl.Release())
            {
                disposed = true;
                // Removal goes through the accessor's lock, already held here.
                m_master.remove(this);
            }
        }
    }
}
