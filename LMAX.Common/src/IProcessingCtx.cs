/*
 * Contract for running a supplied TVoidFunc callback asynchronously.
 */
using IxteTo.ActiveObject;

namespace LMAX.Common
{
    public interface IProcessingCtx
    {
        void Async ( TVoidFunc _lamda );
    }
}
