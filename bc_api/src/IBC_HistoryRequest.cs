/*
 * Declares accessors for a history request's transaction ID and requested symbol.
 */
using System;
namespace bc_api
{
    public interface IBC_HistoryRequest
    {
        void SetTransID(long TransID);
        long GetTransID();
        String GetReqSymb();
    }
}
