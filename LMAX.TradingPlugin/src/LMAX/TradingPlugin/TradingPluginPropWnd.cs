/*
 * Settings window the host opens for the LMAX trading connection, exposed to COM under the class
 * id below. Login parameters travel as a string in Host.ConnectionParams. The last set saved in
 * ParamsStorage under the "Trading" context is the default, and it is also the fallback when the
 * host's string fails to parse. Only the MTPA_ITradingPluginPropertiesWindow2 overloads do any
 * work.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using ATPluginInterfaceInterop;
using LMAX.Common;
using Com.Lmax.Api;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace LMAX.TradingPlugin
{
    [ComVisible(true),
    ClassInterface(ClassInterfaceType.AutoDual),
    GuidAttribute("54E52E10-5647-49A8-AACA-16f2673B01b0")]


    
    public sealed class TradingPluginPropWnd : MTPA_ITradingPluginPropertiesWindow2, MTPA_ITradingPluginPropertiesWindow
    {
        const string c_ctx = "Trading";

        internal const string my_clsid = "54E52E10-5647-49A8-AACA-16f2673B01b0";

        #region MTPA_ITradingPluginPropertiesWindow2 Members
        /// <summary>
        /// The host's parameters take precedence over the stored ones when they parse. Cancelling
        /// the dialog throws a COMException with HRESULT 1 instead of returning.
        /// </summary>
        public bool ShowProperties(UInt64 ParentHWND, ATPluginInterfaceInterop.MTPA_HOST_ITradingPlugin Host, ATPluginInterfaceInterop.MTPA_MCSymbolInfo2 _SymbolInfo)
        {
            LoginParams m_params = ParamsStorage.Load(c_ctx);
            try
            {
                m_params = Utils.FromString<LoginParams>(Host.ConnectionParams.ToString());
            }
            catch (SystemException)
            {
            }
            using (var dlg = new LoginParamsDlg(m_params, c_ctx, "Properties LMAX"))
            {
                if (DialogResult.OK == dlg.ShowDialog(Control.FromHandle(new IntPtr((long)ParentHWND))))
                {
                    Host.ConnectionParams = Utils.AsString(dlg.Params);
                    // LoginParams compares by value, so unchanged settings report no change.
                    return m_params != dlg.Params;
                }
                throw new System.Runtime.InteropServices.COMException(string.Empty, 1);
            }

        }
        /// <summary>
        /// Leaves complete host parameters alone and returns false. Otherwise, including when they
        /// fail to parse, it writes the stored parameters and returns true.
        /// </summary>
        public bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo2 _SymbolInfo)
        {
            try
            {
                if (Utils.FromString<LoginParams>(Host.ConnectionParams.ToString()).IsFull)
                    return false;
            }
            catch (SystemException)
            {
            }
                Host.ConnectionParams = Utils.AsString(ParamsStorage.Load(c_ctx));
                return true;
        }

        /// <summary>
        /// Older interface: does nothing and reports no change.
        /// </summary>
        public bool ShowProperties(UInt64 ParentHWND, ATPluginInterfaceInterop.MTPA_HOST_ITradingPlugin Host, ATPluginInterfaceInterop.MTPA_MCSymbolInfo MCSymbolInfo)
        {
            return false;
        }
        public bool SetDefaultProperties(MTPA_HOST_ITradingPlugin Host, MTPA_MCSymbolInfo MCSymbolInfo)
        {
            return false;
        }

        #endregion
    }

}
