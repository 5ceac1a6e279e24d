/*
 * Tests Backend's calibration bounds, recalibration without a reading, and the CSV files that
 * logging and field-log downloads write. Backend's state is static, so tests that start logging or
 * add handlers stop and remove them in finally blocks. xUnit builds a new instance per test, so
 * each test gets its own random temporary folder, which Dispose deletes with its contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SQ_420.Tests {
	public class BackendTests : IDisposable {
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public BackendTests() => Directory.CreateDirectory(_folder);

		public void Dispose() => Directory.Delete(_folder, true);

		[Fact]
		public void CalibrationIsSavedOnlyWithinItsBounds() {
			string message;
			// Multipliers of 0 and 100000 and offsets of 10000 and -10000 are all rejected, each
			// with its message.
			Assert.False(Backend.VerifyAndSaveCalibration(false, 0, 10, out message));
			Assert.Equal("Multiplier should be between 0.1 and 100 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 100000, 10, out message));
			Assert.Equal("Multiplier should be between 0.1 and 100 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 2.5f, 10000, out message));
			Assert.Equal("Offset should be between -10 000 and 10 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 2.5f, -10000, out message));
			Assert.Equal("Offset should be between -10 000 and 10 000", message);

			Assert.True(Backend.VerifyAndSaveCalibration(false, 2.5f, 10, out message));
			// A passing check leaves the message empty.
			Assert.Equal("", message);
		}

		[Fact]
		public void RecalibrateWithoutSampleGivesPlaceholders() {
			// With no reading, Recalibrate returns false but still gives a multiplier of 2.5 and
			// an offset of 10.
			Assert.False(Backend.Recalibrate(500, out var multiplier, out var offset));
			Assert.Equal(2.5f, multiplier);
			Assert.Equal(10f, offset);
		}

		[Fact]
		public void StartLoggingOverwritesTheFileWithTheColumnHeader() {
			var path = Path.Combine(_folder, "log.csv");
			File.WriteAllText(path, "old row" + Environment.NewLine);
			try {
				// With a 3600 s interval, no row is written before StopLogging, so the file keeps
				// only the column header and the old row is gone.
				Assert.True(Backend.StartLogging(path, 3600));
			} finally {
				Backend.StopLogging(false);
			}
			Assert.Equal(new[] { "Date, Timestamp, Light Type, µmoles" }, File.ReadAllLines(path));
		}

		[Fact]
		public void ATickThatCannotWriteKeepsItsSamplesForTheNextRow() {
			// The worker's readings, which need the sensor, are put in directly.
			var samples = (List<float>)typeof(Backend).GetField("Samples", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var folder = Path.Combine(_folder, "removable");
			var path = Path.Combine(folder, "log.csv");
			Directory.CreateDirectory(folder);
			var saved = new BlockingCollection<DataSample>();
			EventHandler<DataSample> onSaved = (sender, sample) => saved.Add(sample);
			Backend.LogEntrySaved += onSaved;
			try {
				Assert.True(Backend.StartLogging(path, 1));
				// Deleting the folder makes the next write fail, so the sample added below must
				// survive ticks that cannot save it.
				Directory.Delete(folder, true);
				samples.Add(100);
				Thread.Sleep(1500);
				Assert.Empty(saved);
				Assert.Single(samples);

				// Once the folder exists again, a tick writes the kept sample to a new file that
				// holds only that one row.
				Directory.CreateDirectory(folder);
				Assert.True(saved.TryTake(out _, 3000));
				Assert.Single(File.ReadAllLines(path));
				Assert.Empty(samples);
			} finally {
				Backend.StopLogging(false);
				Backend.LogEntrySaved -= onSaved;
				// Samples is static, so it is cleared here to keep this test's reading out of
				// other tests.
				samples.Clear();
			}
		}

		[Fact]
		public void CheckCanWriteLogPutsTheHeaderAboveTheColumnHeader() {
			var path = Path.Combine(_folder, "field.csv");
			Assert.True(Backend.CheckCanWriteLog(path, "Logging interval: 60 s"));
			Assert.Equal(new[] { "Logging interval: 60 s", "Date, Timestamp, Light Type, µmoles" }, File.ReadAllLines(path));

			// A path in a folder that does not exist gives false.
			Assert.False(Backend.CheckCanWriteLog(Path.Combine(_folder, "missing", "log.csv")));
		}
	}
}
