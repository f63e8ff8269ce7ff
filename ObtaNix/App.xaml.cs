using System;
using System.Configuration;
using System.Threading;
using System.Windows;
using TvCore;

namespace ObtaNix
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Held while this instance runs; a second start finds it taken.
		/// </summary>
		private static Mutex _instanceMutex;

		/// <summary>
		/// A second start asks the running instance to show itself and exits. Otherwise the
		/// service's address is taken from the ApiUrl appSetting when there is one.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e)
		{
			bool isFirst;
			_instanceMutex = new Mutex(true, "ObtaNix.SingleInstance", out isFirst);
			if (!isFirst)
			{
				NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
				// No MainWindow for this instance.
				StartupUri = null;
				Shutdown();
				return;
			}

			string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
			if (!string.IsNullOrEmpty(apiUrl))
				TvUser.ApiUrl = apiUrl;
			base.OnStartup(e);
		}
	}
}
