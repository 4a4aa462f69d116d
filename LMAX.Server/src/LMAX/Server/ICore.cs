/*
 * This is the context Orders uses to reach its session, symbology and connection-state
 * notifications.
 */
using Com.Lmax.Api;
using LMAX.Common;

namespace LMAX.Server
{
    internal interface ICore : IProcessingCtx
    {
        ISession Session { get; }
        ISymbology Symbology { get; }
        event TConnectionStateChanged ConnectionStateChanged;
    }
}
