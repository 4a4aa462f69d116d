/*
 * Keeps connection settings for a COM-visible data feed, loading them lazily from storage and
 * editing them through a login dialog. The Service getter loops: it asks for settings when they
 * are incomplete, creates a server proxy, and checks the login. When the login fails, it discards
 * the proxy and retries until it gets a logged-in service or the user cancels the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using LMAX.Common;
using LMAX.Server.Proxy;

namespace LMAX.DataFeed
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("5c9fb2f1-ba61-410f-b4d8-bd17009eba1e")]
	[ProgId("IXROLIX.FenraDor.1")]
	public sealed class FenraDor : FenraDorImpl
	{
		private const string c_ctx = "Feed";
		private LoginParams m_params;

		protected override bool ShowPropertiesImpl(bool topmost)
		{
			var dlg = new LoginParamsDlg(Params, c_ctx, "LMAX Data Feed Configuration");
			if (topmost)
			{
				dlg.TopMost = true;
				dlg.StartPosition = FormStartPosition.CenterScreen;
			}
			DialogResult result = dlg.ShowDialog();
			dlg.Dispose();
			// The stored settings are replaced only when the dialog was confirmed with OK and its
			// params differ from the current ones.
			if (DialogResult.OK == result && m_params != dlg.Params)
			{
				m_params = dlg.Params;
				return true;
			}
			return false;
		}

		public override ILMAXServer Service
		{
			get
			{
				bool first = true;
				Exception exc = null;
				while (true)
				{
					try
					{
						// The first pass prompts only for incomplete settings. Later passes prompt
						// whenever the proxy was discarded.
						if (!Params.IsFull || (!first && null == m_service))
						{
							LogText("Connection settings are not set.");
							if (!ShowPropertiesImpl(true))
								break;
						}
						first = false;

						if (null == m_service)
							m_service = new LMAXServerProxy(Params);

						if (!m_service.Service.Connection.IsLoggedIn)
						{
							LogText(string.Format("Can't connect to {0} by {1}", Params.Url, Params.UserName));
							if (!ShowPropertiesImpl(true))
								break;

							dispose_service();
							continue;
						}

						return m_service.Service;
					}
					catch (Exception e)
					{
						Trace.TraceError(e.ToString());
						LogText(e.Message);
						// The proxy is dropped, so the next pass asks for the settings again; if
						// the user then cancels, the last error is rethrown instead of returning null.
						dispose_service();
						exc = e;
					}
				}
				if (null != exc)
					throw exc;
				return null;
			}
		}

		private LoginParams Params
		{
			get
			{
				// Incomplete settings are reloaded from storage on every access.
				if (null == m_params || false == m_params.IsFull)
					m_params = ParamsStorage.Load(c_ctx);
				return m_params;
			}
		}
	}
}
