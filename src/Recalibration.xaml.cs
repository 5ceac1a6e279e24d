using System;
using System.Globalization;
using System.Windows;

namespace SQ_420
{
	/// <summary>
	/// Asks for the µmol value that the sensor should read under the present light, taken from a
	/// reference meter.
	/// </summary>
	public partial class Recalibration
	{
		public Recalibration()
		{
			InitializeComponent();
			this.Icon = App.WpfIcon;
		}

		public Single ReferenceValue { get; private set; }

		private void Ok_Click(Object sender, RoutedEventArgs e)
		{
			Single referenceValue;
			// Read as Calibration.Save_Click reads its boxes: commas become dots.
			if (!Single.TryParse(this.ReferenceBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out referenceValue))
			{
				MessageBox.Show("Invalid reference value", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			this.ReferenceValue = referenceValue;
			this.DialogResult = true;
		}
	}
}
