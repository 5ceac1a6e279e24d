/*
 * Shows the assembly's four-part version number and, when the sensor answers, its firmware version
 * byte in a window owned by the caller.
 */
using System.Windows;

namespace SQ_420 {
	public partial class AboutDialog {
		public AboutDialog(Window owner) {
			InitializeComponent();
			Icon = App.WpfIcon;
			Owner = owner;

			var v = System.Reflection.Assembly.GetAssembly(typeof(AboutDialog)).GetName().Version;
			ApplicationVersion.Text = $"SQ-420 v{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";

			// Reading IsConnected can open the device and queue reads; any exception falls back to
			// N/A.
			try { FirmwareVersion.Text = !Backend.IsConnected ? "Firmware Version: N/A" : $"Firmware Version: {Backend.FirmwareVersion}"; } catch (System.Exception) { FirmwareVersion.Text = "Firmware Version: N/A"; }
		}

		private void LogoClicked(object sender, RoutedEventArgs e) { try { System.Diagnostics.Process.Start("http://www.sensor-maker.example"); } catch { } }
	}
}
