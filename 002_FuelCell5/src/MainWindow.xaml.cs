/*
 * Shows a splash image while the main window loads and fades it out after the first render. It
 * also hooks the window's Win32 message loop. Each custom message (WM_USER + 128) asks for one
 * data point of a chart, and the matching point from the instrument options is pushed to zView.
 */
using FuelCell5.Models;
using JalteMex.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FuelCell5
{
	public partial class MainWindow : Window
	{
		private SplashScreen? splashScreen;

		public MainWindow()
		{
			splashScreen = new SplashScreen("icons/splash.png");
			// Neither auto-closed nor topmost, so the splash stays up until OnContentRendered
			// closes it.
			splashScreen.Show(false, false); // Display while main window are loading
			InitializeComponent();
		}

		protected override void OnContentRendered(EventArgs e)
		{
		 
			base.OnContentRendered(e);
			// Fades the splash out over two seconds once the window has rendered for the first
			// time.
			splashScreen.Close(TimeSpan.FromSeconds(2));
		}

        #region Exit from software
        private void Exit_Click(object sender, RoutedEventArgs e)
		{
		
			this.Close();
		}
		#endregion

		protected override void OnSourceInitialized(EventArgs e) {
			base.OnSourceInitialized(e);
			// The HwndSource exists only once the source is initialized, so the hook cannot be
			// added earlier.
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			source?.AddHook(WndProc);
		}

        /// <summary>
        /// IndzSharect that there is a new datapoint, or set of data points that can be read.
        /// </summary>
        const int USER_ZSHARE_UPDATED = 0x400 + 128;

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled){

			InstrInfoOptions options = InstrInfo.GetOptions;

            if (msg == USER_ZSHARE_UPDATED) {

				// wParam selects the chart and lParam carries a 1-based point number.
				ZViewIPC.eZShares chartNr = (ZViewIPC.eZShares) wParam.ToInt32();
				int pointNr = lParam.ToInt32();

				// The bounds check maps point 1 to index 0; point 0, or any point above the list
				// count, is ignored.
				if(chartNr == ZViewIPC.eZShares.HighImpedance && pointNr>0 && pointNr<= options.LoadFraDataList.Count)
				{
					// read data point 
					JalteMex.FraDataPoint data = options.LoadFraDataList[pointNr - 1];
					options.zView.SetPoint(chartNr, pointNr, options.LoadFraDataList.Count, data.Range, data.Error, data.Freq, data.Ampl, data.Pol, data.TimeS, data.Za, data.Zb);
				}

                if (chartNr == ZViewIPC.eZShares.Ref1Impedance && pointNr > 0 && pointNr <= options.LoadFraDataList.Count)
                {
                    // read data point 
                    JalteMex.FraDataPoint data = options.LoadFraDataList[pointNr - 1];
                    options.zView.SetPoint(chartNr, pointNr, options.LoadFraDataList.Count, data.Range, data.Error, data.Freq, data.Ampl, data.Pol, data.TimeS, data.ZRef1a, data.ZRef1b);
                }

                if (chartNr == ZViewIPC.eZShares.Ref2Impedance && pointNr > 0 && pointNr <= options.LoadFraDataList.Count)
                {
                    // read data point 
                    JalteMex.FraDataPoint data = options.LoadFraDataList[pointNr - 1];
                    options.zView.SetPoint(chartNr, pointNr, options.LoadFraDataList.Count, data.Range, data.Error, data.Freq, data.Ampl, data.Pol, data.TimeS, data.ZRef2a, data.ZRef2b);
                }

                // Low impedance reads from PstatFraDataList and checks against its count; the
                // other three charts use LoadFraDataList.
                if (chartNr == ZViewIPC.eZShares.LowImpedance && pointNr > 0 && pointNr <= options.PstatFraDataList.Count)
                {
                    // read data point 
                    JalteMex.FraDataPoint data = options.PstatFraDataList[pointNr - 1];
                
                    options.zView.SetPoint(chartNr, pointNr, options.PstatFraDataList.Count, data.Range, data.Error, data.Freq, data.Ampl, data.Pol, data.TimeS, data.Za, data.Zb);
				}

				// Marked handled for any message with this id, even when no branch matched.
				handled = true;
            }

			return IntPtr.Zero;
		}
    }
}
