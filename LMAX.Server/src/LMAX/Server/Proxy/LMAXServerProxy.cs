using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using LMAX.Common;

namespace LMAX.Server.Proxy
{
    /// <summary>
    /// Client of the server. Once per process the server is hosted in an AppDomain of its own,
    /// published there by Configurator, and reached through the ipc URL.
    /// </summary>
    public sealed class LMAXServerProxy : IDisposable
    {
        static ILMAXServerAccessor s_accessor;
        readonly ILMAXServer m_service;

        public LMAXServerProxy()
        {
            m_service = Accessor.DefaultServer;
        }

        public LMAXServerProxy(LoginParams _params) : this(_params, true)
        {
        }

        /// <summary>
        /// With _login false, the caller must log in through Service.Connection itself.
        /// </summary>
        public LMAXServerProxy(LoginParams _params, bool _login)
        {
            m_service = Accessor.Server(_params);
            if( _login )
                m_service.Connection.AccureLogin();
        }

        public ILMAXServer Service { get { return m_service; } }

        public void Dispose()
        {
            m_service.Dispose();
        }

        static ILMAXServerAccessor Accessor
        {
            get
            {
                lock( typeof(LMAXServerProxy) )
                {
                    if( null == s_accessor )
                    {
                        AppDomain server = AppDomain.CreateDomain("LMAXServer", null, AppDomain.CurrentDomain.SetupInformation);
                        // Must run before GetData below, because the domain data is only filled
                        // inside _configure.
                        server.DoCallBack(_configure);
                        ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                        s_accessor = (ILMAXServerAccessor)Activator.GetObject(typeof(ILMAXServerAccessor),
                            string.Format("ipc://{0}/CoreAccessor", server.GetData("accessor")));
                    }
                    return s_accessor;
                }
            }
        }

        /// <summary>
        /// runs in the server's AppDomain
        /// </summary>
        static void _configure()
        {
            AppDomain.CurrentDomain.SetData("accessor", Configurator.Configure());
        }
    }
}
