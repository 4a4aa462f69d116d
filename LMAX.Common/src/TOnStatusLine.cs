/*
 * Callback that receives a single status-line value each time it runs.
 */
namespace LMAX.Common
{
    public delegate void TOnStatusLine(StatusLine data);
}
