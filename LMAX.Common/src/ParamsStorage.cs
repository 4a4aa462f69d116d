/*
 * Reads and writes LoginParams as a serialised string in a current-user registry key, one key per
 * context name. Both calls trace and swallow every exception. Load returns LoginParams.Default
 * whenever nothing usable is stored.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using Microsoft.Win32;
using ProductPathInfo;

namespace LMAX.Common
{
    /// <summary>
    /// store parameters
    /// </summary>
    public static class ParamsStorage
    {
        const string c_registry_key = "LoginSettings";

        static string RegPath { get { return ProductPathInfo.ProductPathInfo.RegisterPath + @"\LMAX"; } }

        
        public static LoginParams Load ( string _sub_key )
        {
            try
            {
                // The context name becomes a subkey under the LMAX path, so each context keeps its
                // own settings.
                using( RegistryKey key = Registry.CurrentUser.OpenSubKey ( RegPath + "\\" + _sub_key ) )
                {
                    if ( key != null )
                    {
                        object so = key.GetValue ( c_registry_key );
                        // A missing value makes GetValue return null; the exception from ToString
                        // lands in the catch, which also ends with the default.
                        if ( !string.IsNullOrEmpty ( so.ToString () ) )
                        {
                            return  Utils.FromString<LoginParams> ( so.ToString () );                            
                        }
                    }
                }
                
            }
            catch ( Exception _ex)
            {
                Trace.TraceError ( _ex.ToString () );
            }
            
            // The default is a single shared static instance whose properties can be set.
            return LoginParams.Default;
        }

        public static void Save ( LoginParams _val,string _sub_key )
        {
            try
            {
                // CreateSubKey opens the key or creates it, along with any missing parents.
                using ( RegistryKey key = Registry.CurrentUser.CreateSubKey ( RegPath + "\\" + _sub_key ) )
                {
                    if ( key != null )
                    {
                        key.SetValue ( c_registry_key,Utils.AsString ( _val ) );
                    }
                }
            }
            catch ( Exception _ex )
            {
                Trace.TraceError ( _ex.ToString () );
            }
        }
    }
}
