using System.Threading;
using Com.Lmax.Api;
using LMAX.Common;

namespace LMAX.Server
{
    internal sealed partial class ServerCoreImplSingleton
    {
        internal sealed partial class ServerCoreImpl
        {
            /// <summary>
            /// Logs in through the venue and waits for the answer; on success hooks the session,
            /// starts its event stream on m_api_calls and raises Connected.
            /// </summary>
            void _login(LoginParams _params, bool _reconnect)
            {
                m_last_login_params = _params;
                ISession session = null;
                FailureResponse failure = null;
                using (ManualResetEvent answered = new ManualResetEvent(false))
                {
                    Venue.Login(_params.Url, _params.UserName, _params.Password, _params.PType,
                        delegate(ISession _session) { session = _session; answered.Set(); },
                        delegate(FailureResponse _failure) { failure = _failure; answered.Set(); });
                    answered.WaitOne();
                }
                if( null == session )
                    throw new LMAXException(string.Format("Failed to login to {0}, due to {1} on {2}", _params.Url, failure.Message, failure.Description));

                session.EventStreamSessionDisconnected += _EventStreamSessionDisconnected;
                session.EventStreamFailed += _EventStreamFailed;
                session.InstructionRejected += _InstructionRejected;
                m_session = session;
                m_api_calls.DoAsync(new IxteTo.ActiveObject.TVoidFunc(session.Start));
                // A reconnect keeps the count of the logins that share the session.
                if( !_reconnect )
                    m_connection_cntr = 1;
                _EConnectionChanged(_reconnect ? ConnectionState.Reconnecting : ConnectionState.Disconnected, ConnectionState.Connected);
            }
        }
    }
}
