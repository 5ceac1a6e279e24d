/*
 * Immutable reading with a timestamp and a light label, formatted for display and for CSV rows
 * whose column order matches Backend's log header.
 */
using System;

namespace SQ_420 {
	public class DataSample : EventArgs {
		private readonly DateTime _timeStamp;

		private readonly float _dataValue;

		private readonly string _lightType;

		public DataSample(float dataValue, string lightType) : this(dataValue, lightType, DateTime.Now) { }

		public DataSample(float dataValue, string lightType, DateTime timeStamp) {
			if (dataValue < 0)
				dataValue = 0;
			// Truncates down to a hundredth: 12.345 becomes about 12.34, which DataValue then
			// shows as 12.3.
			dataValue -= dataValue % 0.01f;
			_dataValue = dataValue;
			_lightType = lightType;
			_timeStamp = timeStamp;
		}

		public float Value => _dataValue;

		public DateTime TimeStamp => _timeStamp;

		public string DataTimestamp => string.Format("{0:yyyy-MM-dd HH:mm:ss}", _timeStamp);

		public string LightType => _lightType;

		public string DataValue => string.Format("{0:F1}", _dataValue);

		public string MakeCsv => $"{TimeStamp:yyyy-MM-dd}, {TimeStamp:HH:mm:ss}, {LightType}, {DataValue}";
	}
}
