using System;
using System.IO;
using Xunit;

namespace SQ_420.Tests {
	public class BackendTests : IDisposable {
		private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public BackendTests() => Directory.CreateDirectory(_folder);

		public void Dispose() => Directory.Delete(_folder, true);

		[Fact]
		public void CalibrationIsSavedOnlyWithinItsBounds() {
			string message;
			Assert.False(Backend.VerifyAndSaveCalibration(false, 0, 10, out message));
			Assert.Equal("Multiplier should be between 0.1 and 100 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 100000, 10, out message));
			Assert.Equal("Multiplier should be between 0.1 and 100 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 2.5f, 10000, out message));
			Assert.Equal("Offset should be between -10 000 and 10 000", message);
			Assert.False(Backend.VerifyAndSaveCalibration(false, 2.5f, -10000, out message));
			Assert.Equal("Offset should be between -10 000 and 10 000", message);

			Assert.True(Backend.VerifyAndSaveCalibration(false, 2.5f, 10, out message));
			Assert.Equal("", message);
		}

		[Fact]
		public void RecalibrateWithoutSampleGivesPlaceholders() {
			Assert.False(Backend.Recalibrate(500, out var multiplier, out var offset));
			Assert.Equal(2.5f, multiplier);
			Assert.Equal(10f, offset);
		}

		[Fact]
		public void StartLoggingOverwritesTheFileWithTheColumnHeader() {
			var path = Path.Combine(_folder, "log.csv");
			File.WriteAllText(path, "old row" + Environment.NewLine);
			try {
				Assert.True(Backend.StartLogging(path, 3600));
			} finally {
				Backend.StopLogging(false);
			}
			Assert.Equal(new[] { "Date, Timestamp, Light Type, µmoles" }, File.ReadAllLines(path));
		}

		[Fact]
		public void CheckCanWriteLogPutsTheHeaderAboveTheColumnHeader() {
			var path = Path.Combine(_folder, "field.csv");
			Assert.True(Backend.CheckCanWriteLog(path, "Logging interval: 60 s"));
			Assert.Equal(new[] { "Logging interval: 60 s", "Date, Timestamp, Light Type, µmoles" }, File.ReadAllLines(path));

			Assert.False(Backend.CheckCanWriteLog(Path.Combine(_folder, "missing", "log.csv")));
		}
	}
}
