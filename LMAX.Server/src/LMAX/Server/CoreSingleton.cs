/*
 * Gives the shared ServerCoreImplSingleton an ILMAXServer face. It takes one reference on the
 * singleton the first time any property is read and gives that reference back in Dispose.
 */
using System;
using LMAX.Common;
using static LMAX.Common.Utils;

namespace LMAX.Server
{
    sealed class CoreSingleton : MarshalByRefObjectInfiniteLifeTime, ILMAXServer
    {
        /// <summary>
        /// This field is null until first use and null again after Dispose. It is volatile so the
        /// field is read fresh on every access.
        /// </summary>
        private volatile ServerCoreImplSingleton.ServerCoreImpl m_impl;
        //
        private void _delay_init()
        {
            lock (this)
            {
                // The check happens inside the lock, so concurrent first readers add only one
                // reference. An instance that has already initialised returns here without a
                // second AddRef.
                if (!ReferenceEquals(null, m_impl)) return;
                ServerCoreImplSingleton instance = ServerCoreImplSingleton.Instance;
                instance.AddRef();
                m_impl = instance.Impl;
            }
        }
        //
        public IConnector Connection { get { return Impl.Connection; } }
        public ITrading Trading { get { return Impl.Trading; } }
        public ITradingData TradingData { get { return Impl.TradingData; } }
        public ISymbology Symbology { get { return Impl.Symbology; } }
        //
        private ServerCoreImplSingleton.ServerCoreImpl Impl { get { _delay_init(); return m_impl; } }
        //
        public void Dispose()
        {
            // A second Dispose finds null and returns, so the singleton is released only once per
            // initialisation. A property read after Dispose runs the initialisation again and
            // takes a new reference.
            if (ReferenceEquals(null, m_impl)) return;
            m_impl = null;
            ServerCoreImplSingleton.Instance.Release();
            GC.SuppressFinalize(this);
        }
    }
}
