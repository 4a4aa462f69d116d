/*
 * Formats a resource template with a fresh GUID and writes the result to a temporary client config
 * file, which is loaded into .NET Remoting. The file is deleted even if loading throws, and the
 * same GUID string is returned to the caller.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using LMAX.Common;
using static LMAX.Common.Utils;

namespace LMAX.Server
{
    /// <summary>Конфигурация ремоутинга</summary>
    public static class Configurator
    {
         public static String Configure()
        {
            String accessor_uri = Guid.NewGuid().ToString();
            FileInfo server_api_file_info = LMAX.Common.Utils.CreateClientCfgFile(String.Format(Resource.LMAXServer_dll, accessor_uri));
            try
            {
                 /// <remarks>точка привязки конфигурирования</remarks>
                RemotingConfiguration.Configure(server_api_file_info.FullName, false);
            }
            finally
            {
                server_api_file_info.Delete();
            }
            //
            return accessor_uri;
        }
    }
}
