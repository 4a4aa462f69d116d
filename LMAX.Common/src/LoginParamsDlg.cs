/*
 * A WinForms dialog that edits login parameters stored under a context key and keeps a
 * per-product-type table of default URLs in the registry. The constructor starts from the supplied
 * parameters, or the stored ones when none are given, and fills the controls. An empty URL is
 * replaced with the table's URL for the product type. Picking a connection type swaps in that
 * type's URL. OK saves new parameters through ParamsStorage and flushes the typed URL as the new
 * default.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Com.Lmax.Api;
using Microsoft.Win32;
using System.Diagnostics;
using ProductPathInfo;

namespace LMAX.Common
{
    public sealed partial class LoginParamsDlg : Form
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the registry table is already
        /// loaded when the constructor needs it.
        /// </summary>
        readonly DefaultConfigVSUrl m_default_assoc=new DefaultConfigVSUrl();

        [Serializable]
        public sealed class DefaultConfigVSUrl
        {
            const string c_registry_key = "DefaultLoginDlgCfg";

            static string RegPath { get { return ProductPathInfo.ProductPathInfo.RegisterPath + @"\LMAX"; } }

            /// <summary>
            /// Falls back to the hard-coded table when the key is absent, the value is empty, or
            /// reading or deserialising throws; errors are only traced.
            /// </summary>
            static DefaultConfigVSUrl load()
            {
                try
                {
                    using ( RegistryKey key = Registry.CurrentUser.OpenSubKey ( RegPath ) )
                    {
                        if ( key != null )
                        {
                            if ( !string.IsNullOrEmpty ( ( string ) key.GetValue ( c_registry_key ) ) )
                            {
                                return Utils.FromString<DefaultConfigVSUrl> ( ( string ) key.GetValue ( c_registry_key ) );
                            }
                        }
                    }
                }
                catch ( Exception _ex )
                {
                    Trace.TraceError ( _ex.ToString() );
                }
                return Default;
            }

            /// <summary>
            /// Builds a fresh instance on each call, holding entries only for the demo and live
            /// product types.
            /// </summary>
            static DefaultConfigVSUrl Default
            {
                get
                {
                    // hardcoded default settings
                    return new DefaultConfigVSUrl ( new KeyValuePair<ProductType, string> ( ProductType.CFD_DEMO, "https://testapi.lmaxtrader.com" ),
                                                    new KeyValuePair<ProductType, string> ( ProductType.CFD_LIVE, "https://api.lmaxtrader.com" ) ) ;
                }
            }

            readonly Dictionary<ProductType, string> m_stg=new Dictionary<ProductType, string>();

            DefaultConfigVSUrl(params KeyValuePair<ProductType, string>[] _vals)
            {
                foreach ( var pair in _vals )
                {
                    m_stg.Add ( pair.Key, pair.Value );
                }
            }

            public DefaultConfigVSUrl()
            {
                // Adopts the dictionary of the loaded instance; load builds its fallback through
                // the private constructor, not this one.
                m_stg = load().m_stg;
            }

            /// <summary>
            /// Writes the whole table to the current-user key, creating the key when needed;
            /// failures are traced, not rethrown.
            /// </summary>
            public void Flush()
            {
                try
                {
                    using ( RegistryKey key = Registry.CurrentUser.CreateSubKey ( RegPath ) )
                    {
                        if ( key != null )
                        {
                            key.SetValue ( c_registry_key, Utils.AsString ( this ) );
                        }
                    }
                }
                catch ( Exception _ex )
                {
                    Trace.TraceError ( _ex.ToString() );                    
                }
                
            }

            public string this[ProductType _val]
            {
                get
                {
                    // Throws KeyNotFoundException for a product type missing from the table; the
                    // setter adds or replaces the entry.
                    return m_stg[_val];
                }
                set
                {
                    m_stg[_val] = value;
                }
            }

        }


        readonly string m_ctx;

        public LoginParamsDlg( LoginParams _params, string _ctx, string _caption )
        {
            Params = _params;
            m_ctx = _ctx;
            if ( object.ReferenceEquals(null,Params ) )
            {
                // With no parameters passed in, the dialog edits whatever is stored under the
                // context key, or else the shared defaults.
                Params = ParamsStorage.Load ( m_ctx );
            }
            InitializeComponent();
            this.Text = _caption;

            // Must follow InitializeComponent, which creates the combo holding the only two
            // strings ProductTypeAsString returns.
            cbConnectionType.SelectedItem = ProductTypeAsString ( Params );
            tbURL.Text = Params.Url;
            tbLogin.Text = Params.UserName;
            tbPassword.Text = Params.Password;

            // Checked after any load, so an empty stored URL is also replaced.
            if ( string.IsNullOrEmpty ( Params.Url ) )
            {
                tbURL.Text = m_default_assoc[Params.PType];
            }
        }

        public LoginParams Params { get; set; }

        static string ProductTypeAsString( LoginParams _params )
        {
            return ProductType.CFD_DEMO == _params.PType ? "Demo" : "Real";
        }

        private void button2_Click( object sender, EventArgs e )
        {
            // The button's DialogResult closes the form with OK after this handler runs.
            Params = new LoginParams ( tbURL.Text, tbLogin.Text, tbPassword.Text, CurrentPT );
            ParamsStorage.Save ( this.Params, m_ctx );
            // Recorded as the default for the chosen type, so later combo changes and new dialogs
            // offer it.
            m_default_assoc[CurrentPT] = tbURL.Text;
            m_default_assoc.Flush();
        }

        ProductType CurrentPT
        {
            get
            {
                return String2ProductType ( cbConnectionType.SelectedItem.ToString() );
            }
        }

        static ProductType String2ProductType ( string s )
        {
            // Anything other than Demo maps to the live product type.
            return s == "Demo" ? ProductType.CFD_DEMO : ProductType.CFD_LIVE;
        }

        private void cbConnectionType_SelectionChangeCommitted ( object sender,EventArgs e )
        {
            // SelectionChangeCommitted fires only on user selection, not on the constructor's
            // assignment, so a loaded URL survives first display.
            tbURL.Text = m_default_assoc[CurrentPT];
        }
    }
}
