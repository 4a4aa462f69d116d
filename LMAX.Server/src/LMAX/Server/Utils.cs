/*
 * Shared helpers for the server side: a process-wide request ID counter and a factory for failure
 * callbacks passed to session calls.
 */
using System;
using Com.Lmax.Api;
using LMAX.Common;
using System.Threading;
using System.Diagnostics;


namespace LMAX.Server
{
    internal static class Utils
    {
        /// <summary>
        /// Seeded with the current tick count; each read adds 1 atomically, so concurrent callers
        /// get distinct, increasing IDs.
        /// </summary>
        static long s_RequestIDGen = DateTime.Now.Ticks;
        internal static long RequestIDGen { get { return Interlocked.Add(ref s_RequestIDGen, 1); } }

        /// <summary>
        /// The returned callback traces the failure with the given label, then throws LMAXException
        /// with the same message on whatever thread the API calls it.
        /// </summary>
        internal static OnFailure FailureCallback(string failedFunction)
        {
            return delegate(FailureResponse failureResponse)
            {
                string msg = string.Format("Failed to {0}, due to {1} on {2}", 
                    failedFunction, failureResponse.Message, failureResponse.Description);
                Trace.TraceError(msg);
                throw new LMAXException(msg);
            };
        }

    }
}
