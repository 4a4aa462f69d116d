/*
 * Owns the single LMAX session shared by the server. The outer singleton is reference counted: it
 * creates a ServerCoreImpl on the first AddRef and disposes it on the last Release. ServerCoreImpl
 * logs in with stored parameters, counts logical logins in m_connection_cntr, and raises
 * ConnectionStateChanged to the Symbology and Trading objects it builds, which read Session from
 * it. When the event stream drops, it reports Reconnecting and logs in again on a pool thread.
 * _logout stops the session, reports Disconnected, resets the count and releases the COM
 * reference.
 */
using System;
using System.Text;
using Com.Lmax.Api;
using LMAX.Common;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Diagnostics;
using Com.Lmax.Api.Account;
using IxteTo.ActiveObject;
using Com.Lmax.Api.Reject;

namespace LMAX.Server
{
    internal sealed partial class ServerCoreImplSingleton
    {
        private static readonly ServerCoreImplSingleton s_this = new ServerCoreImplSingleton();

        internal sealed partial class ServerCoreImpl : LMAX.Common.Utils.MarshalByRefObjectInfiniteLifeTime, IConnector, ILMAXServer, ICore, IProcessingCtx, IDisposable
        {
            #region data members
            LoginParams                     m_last_login_params = null;
            TConnectionStateChanged         m_delegates_to_connectino_changed = null;
            ISession                        m_session           = null;
            /// <summary>
            /// Number of callers holding the login; IsLoggedIn is true while it is above zero, and
            /// _logout forces it back to 0.
            /// </summary>
            volatile int                    m_connection_cntr   = 0;
            readonly ActiveObject           m_api_calls;
            /// <summary>
            /// The queue behind Async; it is stopped before Trading and Symbology are disposed.
            /// </summary>
            readonly ActiveObject           m_process_chnl;
            readonly Symbology              m_symbology;
            readonly Trading                m_trading;
            private object                  m_com_server        = null;            
            Timer                           m_heart_beat        = null;
            #endregion

            public bool IsLoggedIn { get { return 0 < m_connection_cntr; } }

            #region IConnector Members

            /// <summary>
            /// If nobody holds the login, it logs in again with the last parameters; otherwise it
            /// only takes another count, so a count of 2 becomes 3 and no new session is made.
            /// </summary>
            public void AccureLogin()
            {
                if( !IsLoggedIn )
                    Login(m_last_login_params);
                else
                    Interlocked.Increment(ref m_connection_cntr);
            }

            public void Login(LoginParams _params)
            {
                if( null == _params )
                    throw new LMAXException("Can't connect with empty params!");
                // Any existing session is logged out first, so Login starts from a fresh session.
                _logout();
                _login(_params,false);
            }

            void _EventStreamSessionDisconnected()
            {
                // Subscribers see Reconnecting before the retry starts; the retry itself runs on a
                // thread pool thread, not inside the event stream callback.
                _EConnectionChanged(ConnectionState.Connected, ConnectionState.Reconnecting);
                if( null != m_last_login_params )
                {
                    ThreadPool.QueueUserWorkItem(
                        delegate // reconnect
                        {
                            try
                            {
                                // The session is cleared before _login, so readers of Session see
                                // null rather than the dropped session during the reconnect.
                                m_session = null;
                                _login(m_last_login_params, true);                                
                            }
                            catch( Exception ex)
                            {
                                System.Diagnostics.Trace.TraceError(ex.ToString());
                            };
                        }
                   );
                }
            }

            static string gen_user_prof(LoginParams _params)
            {
                // Username and URL are joined, upper-cased, encoded as UTF-16 and base64-encoded,
                // then cut to at most 100 characters. For example, 20 characters give 40 bytes and
                // a 56-character string, which is kept whole.
                string str = Convert.ToBase64String(Encoding.Unicode.GetBytes((_params.UserName + _params.Url).ToUpper()));
                return (100 < str.Length ? str.Substring(0, 100) : str);

            }
            static void _EventStreamFailed(Exception exception)
            {
                Trace.TraceError("event stream failed: {0}", exception);
            }

            static void _InstructionRejected(InstructionRejectedEvent instructionRejectedEvent)
            {
                Trace.TraceError("Reject: {0}", instructionRejectedEvent);
            }

            public void Logout()
            {
                // Only the call that takes the count to exactly 0 logs out; a count already at 0
                // goes to -1 and nothing else happens.
                if( 0 == Interlocked.Decrement(ref m_connection_cntr) )
                    _logout();
            }
            public ConnectionState State
            {
                get
                {
                    return IsLoggedIn
                                ? ConnectionState.Connected
                                : ConnectionState.Disconnected;
                }
            }
            
            // A reconnect clears the session while the count stays, so the session is checked too.
            public string LoggedInUserName { get { ISession session = m_session; return IsLoggedIn && null != session ? session.AccountDetails.Username : string.Empty; } }

            public event TConnectionStateChanged ConnectionStateChanged
            {
                // Synchronized accessors lock the instance, the same lock _EConnectionChanged
                // takes, so handlers are not added or removed mid-notification.
                [MethodImpl(MethodImplOptions.Synchronized)] add { m_delegates_to_connectino_changed += value; }
                [MethodImpl(MethodImplOptions.Synchronized)] remove { m_delegates_to_connectino_changed -= value; }
            }

            public LoginParams Params { get { return m_last_login_params; } }

            [MethodImpl(MethodImplOptions.Synchronized)]
            void _EConnectionChanged(ConnectionState _old_state, ConnectionState _new_state)
            {
                Trace.TraceInformation("Connection changed: from {0} to {1}", _old_state, _new_state);
                if( null == m_delegates_to_connectino_changed )
                    return; // Exit if no delegates.

                // Each handler is called separately and its exception is traced, so one failing
                // handler does not stop the others.
                foreach( TConnectionStateChanged itm in m_delegates_to_connectino_changed.GetInvocationList() )
                {
                    try
                    {
                        itm(_old_state,_new_state);
                    }
                    catch( Exception ex )
                    {
                        System.Diagnostics.Trace.TraceError(ex.ToString());
                    }
                }
            }

            #endregion

            #region ILMAXServer Members

            public IConnector   Connection     { get { return this; } }
            public ITrading     Trading        { get { return m_trading; } }
            public ITradingData TradingData    { get { return m_trading; } }
            public ISymbology   Symbology      { get { return m_symbology; } }

            #endregion

            #region IDisposable Members
            volatile bool disposed = false;
            public void Dispose()
            {
                if( disposed )
                    return;
                disposed = true;
                Trace.TraceInformation("Start server core disposing ...");
                try
                {
                    // The session is logged out while Trading and Symbology still exist, so their
                    // Disconnected handlers run; the processing queue is stopped before they are
                    // disposed.
                    _logout();
                    m_process_chnl.Stop(false);
                    m_trading.Dispose();
                    m_symbology.Dispose();
                    m_api_calls.Dispose();
                    m_process_chnl.Dispose();
                }
                catch( Exception ex )
                {
                    Trace.TraceError(ex.ToString());
                }
                Trace.TraceInformation("Finish server core disposing.");
            }
            #endregion
            
            void _logout()
            {
                // With no session nothing else runs, so the count and the COM reference are left
                // as they are.
                if( null == m_session )
                    return;
                if( null != m_heart_beat )
                    LMAX.Common.Utils.DisposeTimer(m_heart_beat);               
                try
                {
                    m_session.Stop();
                    // Subscribers get Disconnected after Stop and before Logout is sent.
                    _EConnectionChanged(ConnectionState.Connected, ConnectionState.Disconnected);
                    m_session.Logout(/*OnSuccess*/ delegate { }, Utils.FailureCallback("logout"));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.ToString());
                }
                // Reset to 0 even when several callers held the login.
                m_connection_cntr   = 0;
                m_session           = null;
                if( null != m_com_server )
                    ((ITradingCenterServer)m_com_server).FinishUsing();
                LMAX.Common.Utils.ReleaseComRef(ref m_com_server);
            }

            public ServerCoreImpl(LoginParams _params)
            {
                Trace.TraceInformation("Start server core creating ...");
                m_last_login_params     = _params;
                m_api_calls = new ActiveObjectOnThread(true);
                m_process_chnl = new ActiveObjectOnThread(true);
                // Symbology is built before Trading; both receive this object as their ICore.
                m_symbology = new Symbology(this);
                m_trading   = new Trading(this);                
                Trace.TraceInformation("Finish server core creating.");
            }

            public void Async(TVoidFunc _lamda)
            {
                // After Dispose, work is dropped without notice; queueing errors are traced, not
                // thrown.
                if( !disposed )
                {
                    try
                    {
                        m_process_chnl.DoAsync(_lamda);
                    }
                    catch (Exception exc)
                    {
                        System.Diagnostics.Trace.TraceError(exc.ToString());                        
                    }
                }
            }

            public ISession Session { get { return m_session; } }
        }

        /// <summary>
        /// Null until the first AddRef and again after the last Release.
        /// </summary>
        private ServerCoreImpl m_impl;
        private volatile int m_counter;

        public static ServerCoreImplSingleton Instance { get { return s_this; } }

        public ServerCoreImpl Impl
        {
            get { return m_impl; }
        }

        #region IRefCount Members

        public void AddRef()
        {
            lock (this)
            {
                // Post-increment: cur_cnt is the count before this call, so only the step from 0
                // to 1 creates the core.
                int cur_cnt = m_counter++;
                if (0 == cur_cnt)
                    Create();
            }
        }

        void Create()
        {
            try
            {
                // Params must be set before the first AddRef; this is the only place it is read.
                m_impl = new ServerCoreImpl(Params);
            }
            catch (Exception e)
            {
                // Creation failure is reported and rethrown; the counter goes back down, so the
                // next AddRef tries again.
                System.Diagnostics.Trace.Assert(false, e.ToString());
                --m_counter;
                throw;
            }
        }

        public bool Release()
        {
            lock (this)
            {
                // Example: after two AddRefs, the first Release returns false and the second
                // disposes the core and returns true; a third throws.
                if (0 >= m_counter)
                    throw new System.InvalidOperationException("excess Release method call");
                if (0 == --m_counter)
                {
                    Terminate();
                    return true;
                }
                return false;
            }
        }

        void Terminate()
        {
            // Disposing the core logs out and disposes its channels and child objects.
            if( null != m_impl )
                m_impl.Dispose();
            m_impl = null;            
        }        
        #endregion

        public LoginParams Params { get; set; }
    }
}
