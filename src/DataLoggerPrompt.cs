/*
 * Collects a logging interval and a CSV path, then hands the interval in seconds to
 * MainWindow.StartLogging. Units come from Backend.GetTimeIntervals, and the last time and unit
 * are restored from MainWindow statics. The path can only be set through a save dialog, because
 * the path box ignores typing, pasting, Backspace and Delete.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace SQ_420
{
	public partial class DataLoggerPrompt
	{
		/// <summary>
		/// Both decimal separators may be typed, since the time is parsed with the current culture.
		/// </summary>
		private const String FloatRegex = "^[0-9,.]+$";

		private readonly MainWindow _main;
		public DataLoggerPrompt(MainWindow main, String lastLogPath)
		{
			this._main = main;
			InitializeComponent();
			this.Icon = App.WpfIcon;

			this.UnitBox.Items.Clear();
			foreach (var step in Backend.GetTimeIntervals())
				this.UnitBox.Items.Add(step);

			// With no stored unit the first one is picked; otherwise the stored one is selected,
			// or nothing if it is no longer in the list.
			if (this.UnitBox.Items.Count > 0 && MainWindow.LastUnit == null)
				this.UnitBox.SelectedIndex = 0;
			else
				this.UnitBox.SelectedItem = MainWindow.LastUnit;

			// "F" keeps two decimals in the current culture, matching how TryReadSeconds parses
			// it.
			if (MainWindow.LastTime > 0)
				this.TimeBox.Text = MainWindow.LastTime.ToString("F");
			if (!String.IsNullOrEmpty(lastLogPath))
				this.CsvBox.Text = lastLogPath;
		}

		private void SelectCsv_Click(Object sender, RoutedEventArgs e)
		{
			var sfd = new System.Windows.Forms.SaveFileDialog
			{
				Title = "Select where to save the log",
				AddExtension = true,
				DefaultExt=".csv",
				FileName = this.CsvBox.Text,

				Filter = @"CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
			};
			// Cancelling leaves the path unchanged.
			if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;
			this.CsvBox.Text = sfd.FileName;

			// A path that cannot be written stays in the box, and Start_Click rejects it.
			if (!Backend.CheckCanWriteLog(sfd.FileName))
			{
				System.Windows.MessageBox.Show(string.Format("Unable to open {0} to save logged data", sfd.FileName), "ERROR", 
				                               MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void Cancel_Click(Object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Reads a time given in the unit and converts it to seconds; shows the error and returns
		/// false when it is not a number, has no unit or is under 1 second. The field logging
		/// window reads its intervals with the same rules.
		/// </summary>
		internal static Boolean TryReadSeconds(String text, MultiplierDisplay multiplier, out Single timest)
		{
			if(!Single.TryParse(text, NumberStyles.Float, null, out timest))
			{
				MessageBox.Show("Invalid time input!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			if (multiplier == null)
			{
				MessageBox.Show("You must select a time interval unit!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			// Example: 0.5 in a unit with multiplier 1 gives 0.5 and is rejected below; 2 in a
			// unit with multiplier 60 gives 120 seconds.
			timest *= multiplier.Multiplier;

			if (timest < 1)
			{
				MessageBox.Show("Minimum data logging time is 1 second", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
			return true;
		}

		private void Start_Click(Object sender, RoutedEventArgs e)
		{
			Single timest;
			var multiplier = this.UnitBox.SelectedItem as MultiplierDisplay;
			if (!TryReadSeconds(this.TimeBox.Text, multiplier, out timest))
				return;
			// Writability is checked again because the file may have changed since it was chosen.
			if (String.IsNullOrEmpty(CsvBox.Text) || !Backend.CheckCanWriteLog(CsvBox.Text))
			{
				MessageBox.Show("You must select where to save the log!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			// Stored back in the chosen unit: 120 seconds in a unit of 60 is remembered as 2.
			MainWindow.LastTime = timest / multiplier.Multiplier;
			MainWindow.LastUnit = multiplier;
			this._main.StartLogging(timest, CsvBox.Text);
			Close();
		}

		private void TimeBox_PreviewTextInput(Object sender, TextCompositionEventArgs e)
		{
			e.Handled = !Regex.IsMatch(e.Text, FloatRegex);
		}

		private void TimeBox_OnPasting(Object sender, DataObjectPastingEventArgs e)
		{
			if (!e.DataObject.GetDataPresent(typeof(String)))
			{
				e.CancelCommand();
				return;
			}
		
			var text = (String)e.DataObject.GetData(typeof(String));
			if (!Regex.IsMatch(text, FloatRegex))
				e.CancelCommand();
		}

		private void CsvBox_PreviewTextInput(Object sender, TextCompositionEventArgs e)
		{
			// Marking every typed character handled keeps the box read-only.
			e.Handled = true;
		}

		private void CsvBox_OnPasting(Object sender, DataObjectPastingEventArgs e)
		{
			// Setting Handled and cancelling blocks the paste entirely.
			e.Handled = true;
			e.CancelCommand();
		}

		private void CsvBox_OnPreviewKeyDown(Object sender, KeyEventArgs e)
		{
			// Backspace and Delete are blocked too, since they do not go through text input.
			if(e.Key == Key.Back)
				e.Handled = true;

			if(e.Key == Key.Delete)
				e.Handled = true;
		}
	}
}
