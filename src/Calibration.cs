/*
 * Edits a device's multiplier and offset calibration values, loading the current ones from Backend
 * when a device is connected and saving them through Backend.VerifyAndSaveCalibration. Recover
 * asks Backend for the stored permanent calibration, and a BackgroundWorker waits until
 * BackendOnCommandCallBack clears _waitingForRecovery and fills the boxes. Recalibrate runs a dark
 * read, asks a Recalibration dialog for a reference value, then retries Backend.Recalibrate until
 * it returns values. Both waits stop after 10*100 polls at 100 ms, about 100 seconds. Typing or
 * pasting FACTORY or BSL_MODE into the multiplier box and clicking Recover unlocks controls
 * instead of recovering.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SQ_420
{
	public partial class Calibration
	{
		/// <summary>
		/// Checks only the character set (digits, minus, comma, dot), not the number's form, so
		/// "1.2.3" passes here and is rejected later by the parse in Save_Click.
		/// </summary>
		private const string FloatRegex = "^[-0-9,.]+$";
		private const string FactoryTrigger = "FACTORY";
		private const string BslTrigger = "BSL_MODE";

		private readonly MainWindow _main;
		/// <summary>
		/// Set just before a recovery request and cleared by the command callback or when the wait
		/// worker ends; the worker loop polls it.
		/// </summary>
		private Boolean _waitingForRecovery;

		public Calibration(MainWindow main)
		{
			this._main = main;
			this.Owner = main;
			InitializeComponent();
			this.Icon = App.WpfIcon;
			// Runs after InitializeComponent because it sets properties on named XAML controls.
			SetFactoryMode();

			// With no device attached the boxes keep their XAML defaults.
			if (!Backend.IsConnected) return;
			this.OffsetBox.Text = Backend.GetCurrentOffset().ToString("F1");
			this.MultiplierBox.Text = Backend.GetCurrentMultiplier().ToString("F2");
		}

		private void SetFactoryMode()
		{
			// The permanent-save box and the firmware update button are usable only while the main
			// window is in factory mode.
			this.PermanentBox.IsEnabled = 
			this.UpdateFwBtn.IsEnabled = this._main.FactoryMode;
		}


		private void Cancel_Click(Object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Save_Click(Object sender, RoutedEventArgs e)
		{
			Single multiplier;
			// Commas become dots and parsing uses the invariant culture, so "1,25" and "1.25" both
			// give 1.25 under any system locale.
			if (!Single.TryParse(this.MultiplierBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier))
			{
				MessageBox.Show("Invalid multiplier", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			Single offset;
			if (!Single.TryParse(this.OffsetBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
			{
				MessageBox.Show("Invalid offset", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			
			String msg;
			// On failure Backend supplies the message in msg and the window stays open so the
			// values can be corrected.
			if (!Backend.VerifyAndSaveCalibration(this.PermanentBox.IsChecked == true, multiplier, offset, out msg))
			{
				MessageBox.Show(msg, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			Close();
		}

		private void Recover_Click(Object sender, RoutedEventArgs e)
		{
			// A box holding an exact trigger word switches mode; any other text starts a recovery.
			switch(this.MultiplierBox.Text)
			{
				case BslTrigger:
					// Enables the update button for this dialog only, without factory mode, then
					// puts the current multiplier back so the word is never saved.
					this.UpdateFwBtn.IsEnabled = true;
					this.MultiplierBox.Text = Backend.GetCurrentMultiplier().ToString("F2");
					return;
				case FactoryTrigger:
					// FactoryMode lives on the main window, so it outlasts this dialog.
					this._main.FactoryMode = true;
					SetFactoryMode();
					this.MultiplierBox.Text = Backend.GetCurrentMultiplier().ToString("F2");
					return;
				default:
					if (!Backend.IsConnected)
					{
						MessageBox.Show("Device not attached", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					if (MessageBox.Show("This will recover original factory calibration values. Are you sure you want to continue?", "WARNING",
					                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
						return;

					// Subscribes before scheduling the request so the reply cannot be missed; the
					// completion handler unsubscribes.
					Backend.CommandCallBack += this.BackendOnCommandCallBack;
					var bw = new BackgroundWorker();
					bw.DoWork += (o, args) =>
					{
						// At most 1000 passes of 100 ms, ending early once the callback clears the
						// flag.
						for (var maximum = 10*100; this._waitingForRecovery && maximum > 0; maximum--)
						{
							Thread.Sleep(100);
							App.DoEvents();
						}
					};
					bw.RunWorkerCompleted += (o, args) =>
					{
						this._waitingForRecovery = false;
						BusyIndicator.IsBusy = false;
						Backend.CommandCallBack -= this.BackendOnCommandCallBack;
					};
					// Set before the worker starts, or its loop would end at once.
					this._waitingForRecovery = true;
					Backend.ScheduleGetCalibration();
					BusyIndicator.BusyContent = "Waiting for Calibration Data Recovery...";
					BusyIndicator.IsBusy = true;
					bw.RunWorkerAsync();
					break;
			}
		}

		private void BackendOnCommandCallBack(Object sender, CommandObj commandObj)
		{
			// Other commands are ignored; any GetPermanentCalibration reply ends the wait, even
			// one that did not run.
			if (commandObj.Command != CommandObj.Commands.GetPermanentCalibration)
				return;
			this._waitingForRecovery = false;
			if (!commandObj.DidRun)
				return;

			//must be UI thread
			this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
			{
				// OutFloats[0] is shown as the multiplier and OutFloats[1] as the offset, in the
				// same formats the constructor uses.
				this.MultiplierBox.Text = commandObj.OutFloats[0].ToString("F2");
				this.OffsetBox.Text = commandObj.OutFloats[1].ToString("F1");
				this.SaveBtn.Focus();
			}));
		}

		private void Recalibrate_Click(Object sender, RoutedEventArgs e)
		{
			if (!Backend.IsConnected)
			{
				MessageBox.Show("Device not attached", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			if (MessageBox.Show("Are you sure you want to override factory calibration data? Only do this if you know what your doing!",
					"Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
			{
				return;
			}

			MessageBox.Show("Cover sensor for dark scan and press OK.");
			// Checked again because the device may have been unplugged while the message box was
			// open.
			if (!Backend.IsConnected)
			{
				MessageBox.Show("Device not attached", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			// A static flag on MainWindow; this dialog waits for it to turn false and only clears
			// it itself on the failure path.
			MainWindow.DarkScanInProgress = true;
			Backend.DoDarkRead();

			this.BusyIndicator.BusyContent = "Waiting for darkscan to complete...";
			var bw = new BackgroundWorker();
			bw.DoWork += (o, args) =>
			{
				for (Int32 maximum = 10 * 100; MainWindow.DarkScanInProgress && maximum > 0; maximum--)
				{
					System.Threading.Thread.Sleep(100);
					App.DoEvents();
				}
			};
			bw.RunWorkerCompleted += (o, args) =>
			{
				this.BusyIndicator.IsBusy = false;
				if (MainWindow.DarkScanInProgress) //failed to run - not connected?
				{
					MessageBox.Show("There was an error while trying to do a darkscan...", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
					MainWindow.DarkScanInProgress = false;
					return;
				}

				// Cancelling this dialog ends the flow with the busy indicator already hidden.
				var recal = new Recalibration
				{
					Owner = this
				};
				if (recal.ShowDialog() != true)
					return;

				// The first worker has finished, so the variable is reused for the second one.
				bw = new BackgroundWorker();
				bw.DoWork += (sender1, eventArgs) =>
				{
					Single multiplier, offset;
					Int32 maximum = 10*100;
					// Retries every 100 ms until Recalibrate succeeds or 1000 attempts pass;
					// maximum ends as the number of attempts left.
					while (!Backend.Recalibrate(recal.ReferenceValue, out multiplier, out offset) && maximum > 0)
					{
						System.Threading.Thread.Sleep(100);
						App.DoEvents();
						maximum--;
					}
					eventArgs.Result = new RecalibReturnObject(maximum, multiplier, offset);
				};
				bw.RunWorkerCompleted += (sender1, eventArgs) =>
				{
					var obj = eventArgs.Result as RecalibReturnObject;
					this.BusyIndicator.IsBusy = false;
					// A Maximum of 0 means every attempt failed, so the boxes stay unchanged and
					// no error is shown.
					if (obj == null || obj.Maximum <= 0)
						return;

					this.MultiplierBox.Text = obj.Multiplier.ToString("F2");
					this.OffsetBox.Text = obj.Offset.ToString("F1");
					this.SaveBtn.Focus();
				};
				this.BusyIndicator.BusyContent = "Waiting for a Sample reading...";
				this.BusyIndicator.IsBusy = true;
				bw.RunWorkerAsync();
			};
			// Shown here with the text set near the top, before the first worker starts.
			this.BusyIndicator.IsBusy = true;
			bw.RunWorkerAsync();
		}

		private void OffsetBox_PreviewTextInput(Object sender, TextCompositionEventArgs e)
		{
			// The offset box gets only the character filter, never the trigger words.
			e.Handled = !Regex.IsMatch(e.Text, FloatRegex);
		}

		private void MultiplierBox_PreviewTextInput(Object sender, TextCompositionEventArgs e)
		{
			var textbox = sender as TextBox;
			if (textbox == null)
			{
				e.Handled = true;
				return;
			}

			//check if we are going to override the whole text
			var text = textbox.Text;
			// When the whole text is selected the typed character replaces it, so a new trigger
			// word may begin.
			if(textbox.SelectionLength == textbox.Text.Length && textbox.SelectionStart == 0)
			{
				e.Handled = e.Text[0] != BslTrigger[0] && e.Text[0] != FactoryTrigger[0] && !Regex.IsMatch(e.Text, FloatRegex);
				return;
			}//ok, its not overriding the whole text! can't switch modes anymore.

			//are we dealing with an empty text??
			if (String.IsNullOrEmpty(text))
			{
				//ok, its empty! might be a trigger for BSL_MODE
				e.Handled = e.Text[0] != BslTrigger[0] && e.Text[0] != FactoryTrigger[0] && !Regex.IsMatch(e.Text, FloatRegex);
				return;
			}//ok, its not empty, its either 1 of regular stuff or 1 of the triggers!

			//check if its one of the triggers
			if (text[0] == BslTrigger[0])
			{//ok no way is going back to regular text, just keep inspecting it!
				// Example: "BSL_MODE" has length 8, equal to the trigger, so input is blocked;
				// with "BSL" the only character accepted next is '_'.
				if (BslTrigger.Length <= text.Length)
				{
					e.Handled = true; //we are all done here
					return;
				}

				//validate it - only valid if its the next letter in the word
				e.Handled = BslTrigger[text.Length] != e.Text[0];
				return;
			}
			//not BSL_MODE, might be factory!
			if (text[0] == FactoryTrigger[0])
			{//ok no way is going back to regular text, just keep inspecting it!
				if (FactoryTrigger.Length <= text.Length)
				{
					e.Handled = true; //we are all done here
					return;
				}

				//validate it - only valid if its the next letter in the word
				e.Handled = FactoryTrigger[text.Length] != e.Text[0];
				return;
			}

			//not a regular symbol vs text, not factory either, go back to original logic
			e.Handled = !Regex.IsMatch(e.Text, FloatRegex);
		}

		private void MultiplierBox_OnPasting(Object sender, DataObjectPastingEventArgs e)
		{
			// Pastes without text are cancelled.
			if (!e.DataObject.GetDataPresent(typeof(String)))
			{
				e.CancelCommand();
				return;
			}

			var data = (String) e.DataObject.GetData(typeof(String));
			var textbox = sender as TextBox;

			//switch mode access
			if(textbox == null)
			{//couldn't get the original textbox, ignore this change
				e.CancelCommand();
				return;
			}
			switch (data)
			{
				case FactoryTrigger:
					// The exact word replaces the whole box even when only part is selected; the
					// paste is cancelled so it is not inserted twice.
					textbox.Text = FactoryTrigger;
					e.CancelCommand();
					return;
				case BslTrigger:
					textbox.Text = BslTrigger;
					e.CancelCommand();
					return;
			}

			//ok, contents should be a float at this point
			if (!Regex.IsMatch(data, FloatRegex))
				e.CancelCommand();
		}

		private void OffsetBox_OnPasting(Object sender, DataObjectPastingEventArgs e)
		{
			if (!e.DataObject.GetDataPresent(typeof(String)))
			{
				e.CancelCommand();
				return;
			}

			var data = (String)e.DataObject.GetData(typeof(String));
			// Same filter as typing, applied to the whole pasted string.
			if (!Regex.IsMatch(data, FloatRegex))
				e.CancelCommand();
		}

		private void UpdateFwBtn_OnClick(Object sender, RoutedEventArgs e)
		{
			// Only schedules the request; the button is enabled in factory mode or after the BSL
			// trigger.
			Backend.ScheduleEnterBsl();
		}
	}

	/// <summary>
	/// Carries the retry worker's result to its completion handler: attempts left and the computed
	/// values.
	/// </summary>
	class RecalibReturnObject
	{
		public readonly Int32 Maximum;
		public readonly Single Multiplier;
		public readonly Single Offset;

		public RecalibReturnObject(Int32 maximum, Single multiplier, Single offset)
		{
			this.Maximum = maximum;
			this.Multiplier = multiplier;
			this.Offset = offset;
		}
	}
}
