/*
 * Holds the account details of the logged-in session as a single-item collection: on Connected it
 * adds one Account built from Session.AccountDetails, and on Disconnected it empties the
 * collection.
 */
using LMAX.Common;
namespace LMAX.Server
{
    internal sealed class Accounts : BaseCollectionItems<Account>, IAccounts
    {
        readonly ICore m_ctx;

        public Accounts(ICore _ctx) : base(_ctx, true)
        {
            m_ctx = _ctx;
            m_ctx.ConnectionStateChanged += _ConnectionStateChanged;

        }
        void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
        {
            switch (_new_state)
            {
                case ConnectionState.Connected:
                    // Session is read only when the Connected event fires, so it must already be
                    // set by the time Connected is raised.
                    _added(new Account[] { new Account(m_ctx.Session.AccountDetails) });
                    break;
                case ConnectionState.Disconnected:
                    _removed_all();
                    break;
            }
        }
        public override void Dispose()
        {
            if( disposed )
                return;
            disposed = true;
            m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
            base.Dispose();
        }
    }
}
