namespace LMAX.Common
{
    /// <summary>
    /// logins into server and handles all data feed subscriptions
    /// </summary>
    public interface IConnector
    {
        /// <summary>
        /// if is logged in or not
        /// </summary>
        bool IsLoggedIn { get; }

        /// <summary>
        /// login into trading server
        /// </summary>
        void Login(LoginParams _params);

        /// <summary>
        /// restores last login attemt
        /// </summary>
        void AccureLogin();

        /// <summary>
        /// login out from trading server
        /// </summary>
        void Logout();

        /// <summary>
        /// contains current login state
        /// </summary>
        LMAX.Common.ConnectionState State { get; }

        /// <summary>
        /// username that logged into server
        /// </summary>
        string LoggedInUserName { get; }

        /// <summary>
        /// Handlers receive the state before the change first and the state after it second. Both
        /// are ConnectionState values.
        /// </summary>
        event TConnectionStateChanged ConnectionStateChanged;

        LoginParams Params { get; }
    }

    
}
