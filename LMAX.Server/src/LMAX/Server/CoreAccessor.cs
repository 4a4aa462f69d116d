/*
 * Hands out one Core per login hash from a process-wide dictionary. It creates the Core on first
 * request and counts every hand-out with AddRef. Core.Dispose removes the entry under the same
 * lock once its count runs out, while DefaultServer builds a fresh CoreSingleton on each read.
 */
using System;
using System.Collections.Generic;
using LMAX.Common;
using static LMAX.Common.Utils;

namespace LMAX.Server
{
    public sealed class CoreAccessor : MarshalByRefObjectInfiniteLifeTime, ILMAXServerAccessor, IDisposable
    {
        private volatile bool disposed;
        public void Dispose()
        {
            // Dispose only sets the flag; no member shown here reads it.
            if (disposed) return;
            disposed = true;
        }
        //
        public ILMAXServer Server(LoginParams _params)
        {
            Core core;
            lock (s_Cores)
            {
                // Two LoginParams with equal Hash share one Core, and the second caller's other
                // parameter values are never applied.
                if (s_Cores.ContainsKey(_params.Hash))
                    core = s_Cores[_params.Hash];
                else
                {
                    // The new Core keeps this accessor so that its own Dispose can route its
                    // removal back through remove.
                    core = new Core(this, _params);
                    s_Cores[_params.Hash] = core;
                }
                // Counted under the lock that a Core's Dispose holds while it releases and leaves
                // the cache; each caller must Dispose once to balance this AddRef.
                core.AddRef();
            }
            return core;
        }
        /// <summary>
        /// The dictionary is static, so every accessor in the process shares it. Every read and
        /// write of it happens under a lock on the dictionary itself.
        /// </summary>
        internal static readonly Dictionary<String, Core> s_Cores = new Dictionary<string, Core>();
        //
        public ILMAXServer DefaultServer{get { return new CoreSingleton(); }}
        //
        internal void remove(Core core)
        {
            // Core.Dispose already holds this lock when it calls here. Monitor locks are
            // re-entrant, so this nested lock does not block.
            lock (s_Cores)
                s_Cores.Remove(core.Key);
        }
    }
}
