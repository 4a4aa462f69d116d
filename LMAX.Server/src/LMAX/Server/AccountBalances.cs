/*
 * Keeps a collection of account balance snapshots for the current connection. On Connected it
 * listens to the session's account state events and starts a timer that asks the session for fresh
 * account state every ten seconds. Each event arrives through _AccountStateUpdated and is added as
 * an AccountBalance. On Disconnected the timer is stopped, the handler is unhooked and all items
 * are removed; Dispose stops the timer and unhooks in the same way.
 */
using System;
using System.Threading;
using LMAX.Common;
using Com.Lmax.Api;
using Com.Lmax.Api.Account;
namespace LMAX.Server
{
    internal sealed class AccountBalances : BaseCollectionItems<AccountBalance>, IAccountBalance
    {
        readonly ICore m_ctx;
        /// <summary>
        /// Null while no connection is active; set by _start_req_timer and cleared by
        /// _stop_req_timer.
        /// </summary>
        Timer          m_updater           = null; 

        public AccountBalances(ICore _ctx) : base(_ctx, true)
        {
            m_ctx = _ctx;
            m_ctx.ConnectionStateChanged += _ConnectionStateChanged;
        }

        void _ConnectionStateChanged(ConnectionState _old_state, ConnectionState _new_state)
        {
            switch (_new_state)
            {
                case ConnectionState.Connected:
                    _on_connect();
                    break;
                case ConnectionState.Disconnected:
                    _on_disconnect();
                    break;
            }
        }
        void _on_disconnect()
        {
            _stop_req_timer();
            m_ctx.Session.AccountStateUpdated -= _AccountStateUpdated;
            // Items are dropped only after the timer and handler are gone.
            _removed_all();
        }
        void _stop_req_timer()
        {
            if( null != m_updater )
                LMAX.Common.Utils.DisposeTimer(m_updater);
            m_updater = null;
        }
        void _on_connect()
        {
            m_ctx.Session.AccountStateUpdated += _AccountStateUpdated;
            // The handler is attached before the timer starts, so replies to the first request
            // already have a listener.
            _start_req_timer();
        }

        void _start_req_timer()
        {
            // Due time and period are both 10000 ms, so the first request goes out ten seconds
            // after connect and then every ten seconds. The request's own callbacks do nothing,
            // since the data comes back through AccountStateUpdated.
            m_updater = new Timer(
                delegate(object _state)
                {
                    try
                    {
                        // Session is read once into a local, so the null check and the call use
                        // the same value.
                        var session = m_ctx.Session;
                        if( null != session )
                        {
                            session.RequestAccountState(new AccountStateRequest(),
                                delegate /*Com.Lmax.Api::OnSuccess*/()
                                {
                                },
                                delegate /*Com.Lmax.Api::OnFailure*/(FailureResponse f)
                                {
                                }
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError(ex.ToString());
                    }
                },
                null,
                10000,
                10000
            );
        }
        /// <summary>
        /// Each event is wrapped in a one-item array and handed to the base collection's _added.
        /// </summary>
        void _AccountStateUpdated(AccountStateEvent accountState)
        {
            _added(new AccountBalance[] { new AccountBalance(accountState) });
        }


        public override void Dispose()
        {
            if( disposed )
                return;
            disposed = true;
            m_ctx.ConnectionStateChanged -= _ConnectionStateChanged;
            // Disposed while connected: the requests stop and the session lets go of this.
            _stop_req_timer();
            var session = m_ctx.Session;
            if( null != session )
                session.AccountStateUpdated -= _AccountStateUpdated;
            base.Dispose();
        }

    }


}
