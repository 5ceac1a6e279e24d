/*
 * Checks, under the invariant culture, that DataSample cuts 12.347 to 12.34 instead of rounding
 * it, that its CSV row shows 12.3, and that -5 is written as 0.0.
 */
using System;
using System.Globalization;
using Xunit;

namespace SQ_420.Tests {
	public class DataSampleTests {
		[Fact]
		public void CsvRowHoldsDateTimeLightTypeAndValueCutToTwoDecimals() {
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			var time = new DateTime(2026, 1, 2, 3, 4, 5);

			var sample = new DataSample(12.347f, "Sunlight", time);
			Assert.Equal(12.34f, sample.Value, 3);
			Assert.Equal("2026-01-02, 03:04:05, Sunlight, 12.3", sample.MakeCsv);

			Assert.Equal("2026-01-02, 03:04:05, Electric, 0.0", new DataSample(-5f, "Electric", time).MakeCsv);
		}
	}
}
