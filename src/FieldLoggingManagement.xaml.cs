using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace SQ_420
{
	/// <summary>
	/// Manages the sensor's own logger: its settings, the number of stored entries, their download
	/// to a CSV file and their erasure. Each request goes through Backend, and its reply comes back
	/// on the UI thread through Backend.CommandCallBack.
	/// </summary>
	public partial class FieldLoggingManagement
	{
		/// <summary>
		/// The logger's settings as the sensor last reported or took them: logging interval in
		/// seconds, light source number, sampling interval in seconds; null while unknown.
		/// </summary>
		private Single[] _settings;

		/// <summary>
		/// Set from the Download click until the download ends.
		/// </summary>
		private String _downloadPath;

		/// <summary>
		/// Shown while the entries come in.
		/// </summary>
		private CloseableMessage _progress;

		private UInt32 _downloadCount;
		private DateTime _downloadTime;
		private String _downloadLightSource;

		public FieldLoggingManagement(MainWindow main)
		{
			this.Owner = main;
			InitializeComponent();
			this.Icon = App.WpfIcon;
			this.UnitBox.ItemsSource = Backend.GetTimeIntervals();
			this.LightSourceBox.ItemsSource = Backend.GetLightSources();

			Backend.CommandCallBack += this.BackendOnCommandCallBack;
			if (!Backend.IsConnected) return;
			Backend.ScheduleGetFieldLoggingInterval();
			Backend.ScheduleGetFieldLoggingCount();
		}

		private static Boolean CheckConnected()
		{
			if (Backend.IsConnected)
				return true;
			MessageBox.Show("Device not attached", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
			return false;
		}

		private static MultiplierDisplay FindLightSource(Single index)
		{
			return Backend.GetLightSources().FirstOrDefault(ls => ls.Index == index);
		}

		private void ShowSettings(Single[] settings)
		{
			this._settings = settings;
			// The logging interval is shown in the largest unit that holds it a whole number of
			// times, else in seconds.
			var unit = Backend.GetTimeIntervals().LastOrDefault(u => settings[0] >= u.Multiplier && settings[0] % u.Multiplier == 0)
			           ?? Backend.GetTimeIntervals().First();
			this.TimeBox.Text = (settings[0] / unit.Multiplier).ToString();
			this.UnitBox.SelectedItem = unit;
			this.LightSourceBox.SelectedItem = FindLightSource(settings[1]);
			this.SamplingBox.Text = settings[2].ToString();
		}

		private void Save_Click(Object sender, RoutedEventArgs e)
		{
			if (!CheckConnected())
				return;
			Single interval, samplingInterval;
			if (!DataLoggerPrompt.TryReadSeconds(this.TimeBox.Text, this.UnitBox.SelectedItem as MultiplierDisplay, out interval))
				return;
			// The sampling interval is given in seconds, the first time unit.
			if (!DataLoggerPrompt.TryReadSeconds(this.SamplingBox.Text, Backend.GetTimeIntervals().First(), out samplingInterval))
				return;
			var lightSource = this.LightSourceBox.SelectedItem as MultiplierDisplay;
			if (lightSource == null)
			{
				MessageBox.Show("You must select a light source!", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			Backend.ScheduleSetFieldLoggingInterval(interval, lightSource.Index, samplingInterval);
		}

		private void Download_Click(Object sender, RoutedEventArgs e)
		{
			if (!CheckConnected())
				return;
			var sfd = new System.Windows.Forms.SaveFileDialog
			{
				Title = "Select where to save the field log",
				AddExtension = true,
				DefaultExt = ".csv",
				Filter = @"CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
			};
			if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			this._downloadPath = sfd.FileName;
			SetDownloading(true);
			// The settings are read again first, so the file's settings line and the entries'
			// times follow what the sensor holds now; the count reply starts the download.
			Backend.ScheduleGetFieldLoggingInterval();
			Backend.ScheduleGetFieldLoggingCount();
		}

		private void Abort_Click(Object sender, RoutedEventArgs e)
		{
			// The rows written so far stay in the file.
			EndDownload();
		}

		private void Erase_Click(Object sender, RoutedEventArgs e)
		{
			if (!CheckConnected())
				return;
			if (MessageBox.Show("This will erase all entries stored on the sensor. Are you sure you want to continue?", "WARNING",
			                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
				return;
			Backend.ScheduleEraseFieldLoggingData();
		}

		private void FieldLoggingManagement_OnClosing(Object sender, CancelEventArgs e)
		{
			if (this._downloadPath != null)
				EndDownload();
			Backend.CommandCallBack -= this.BackendOnCommandCallBack;
		}

		private void BackendOnCommandCallBack(Object sender, CommandObj cmd)
		{
			switch (cmd.Command)
			{
				case CommandObj.Commands.GetDataLoggingInterval:
					if (cmd.DidRun)
					{
						ShowSettings(cmd.OutFloats);
						return;
					}
					this._settings = null;
					MessageBox.Show("Unable to read the field logging settings", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				case CommandObj.Commands.SetDataLoggingInterval:
					if (!cmd.DidRun)
					{
						MessageBox.Show("Unable to save the field logging settings", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
					ShowSettings(cmd.InFloats);
					MessageBox.Show("Field logging settings saved", "Field Logging", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				case CommandObj.Commands.GetDataLoggingCount:
					this.CountText.Text = cmd.DidRun ? cmd.OutUInt.ToString() : "N/A";
					if (this._downloadPath != null && this._progress == null)
						StartDownload(cmd);
					return;
				case CommandObj.Commands.GetDataLoggingEntry:
					if (this._progress != null)
						SaveEntry(cmd);
					return;
				case CommandObj.Commands.EraseDataLoggingData:
					if (cmd.DidRun)
						MessageBox.Show("Field logging data erased", "Field Logging", MessageBoxButton.OK, MessageBoxImage.Information);
					else
						MessageBox.Show("Unable to erase the field logging data", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
					Backend.ScheduleGetFieldLoggingCount();
					return;
			}
		}

		private void StartDownload(CommandObj countReply)
		{
			// A failed settings read has already been reported.
			if (this._settings == null)
			{
				EndDownload();
				return;
			}
			if (!countReply.DidRun)
			{
				EndDownload("Unable to read the number of stored entries");
				return;
			}
			var lightSource = FindLightSource(this._settings[1]);
			this._downloadLightSource = lightSource != null ? lightSource.ToString() : this._settings[1].ToString();
			var header = String.Format("Logging interval: {0} s, Light source: {1}, Sampling interval: {2} s",
			                           this._settings[0], this._downloadLightSource, this._settings[2]);
			if (!Backend.CheckCanWriteLog(this._downloadPath, header))
			{
				EndDownload(String.Format("Unable to open {0} to save logged data", this._downloadPath));
				return;
			}
			this._downloadCount = countReply.OutUInt;
			if (this._downloadCount == 0)
			{
				EndDownload();
				return;
			}
			this._downloadTime = DateTime.Now;
			this._progress = new CloseableMessage(Progress(0), "Field Logging") { Owner = this };
			this._progress.Show();
			for (UInt32 i = 0; i < this._downloadCount; i++)
				Backend.ScheduleGetFieldLoggingEntry(i);
		}

		private void SaveEntry(CommandObj entryReply)
		{
			var index = entryReply.InUInt;
			if (!entryReply.DidRun)
			{
				EndDownload(String.Format("Unable to read entry {0} of {1}", index + 1, this._downloadCount));
				return;
			}
			// The last (newest) entry is stamped with the time of the download, and each earlier
			// one a logging interval before the next.
			var age = TimeSpan.FromSeconds(this._settings[0] * (this._downloadCount - 1 - index));
			var sample = new DataSample(entryReply.OutFloats[0], this._downloadLightSource, this._downloadTime - age);
			try
			{
				File.AppendAllText(this._downloadPath, sample.MakeCsv + Environment.NewLine);
			}
			catch (Exception)
			{
				EndDownload(String.Format("Unable to write to {0}", this._downloadPath));
				return;
			}
			if (index + 1 >= this._downloadCount)
				EndDownload();
			else
				this._progress.TextBlock.Text = Progress(index + 1);
		}

		private String Progress(UInt32 index)
		{
			return String.Format("Downloading entry {0} of {1}...", index + 1, this._downloadCount);
		}

		private void SetDownloading(Boolean downloading)
		{
			this.SaveBtn.IsEnabled = this.DownloadBtn.IsEnabled = this.EraseBtn.IsEnabled = !downloading;
			this.AbortBtn.IsEnabled = downloading;
		}

		/// <summary>
		/// Drops the entry requests still queued, if any; the next count request, which starts
		/// every download, clears that again.
		/// </summary>
		private void EndDownload(String error = null)
		{
			Backend.AbortGetLoggingEntries();
			this._downloadPath = null;
			if (this._progress != null)
			{
				this._progress.CloseWindow();
				this._progress = null;
			}
			SetDownloading(false);
			if (error != null)
				MessageBox.Show(error, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
}
