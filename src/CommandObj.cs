/*
 * Carries one device request through the Backend queue: its command code, input values given at
 * construction, and output values the worker appends before raising CommandCallBack with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQ_420 {
	internal class CommandObj : EventArgs {
		/// <summary>
		/// Each value is the byte written at position 2 of a request and expected back in byte 2 of
		/// the reply.
		/// </summary>
		public enum Commands {
			GetPermanentCalibration = 0x85,
			SetPermanentCalibration = 0x86,
			GetCalibration = 0x83,
			SetCalibration = 0x84,
			GetVolt = 0x55,
			EnterBsl = 0xAA,
			GetDataLoggingInterval = 0xF1,
			SetDataLoggingInterval = 0xF0,
			GetDataLoggingCount = 0xF3,
			GetDataLoggingEntry = 0xF2,
			EraseDataLoggingData = 0xF4,
			GetFirmwareVersion = 0xF5
		}

		public readonly Commands Command;
		public bool DidRun;
		internal bool ShouldSendEvent;
		private readonly List<object> _inParams = new List<object>();

		private readonly List<object> _outParams = new List<object>();

		public CommandObj(Commands command, params object[] inputParamters) {
			Command = command;
			_inParams.AddRange(inputParamters);
			// Every command therefore raises CommandCallBack unless the flag is cleared
			// afterwards.
			ShouldSendEvent = true;
		}

		public object[] OutParamaters => _outParams.ToArray();
		/// <summary>
		/// Filters by type, so non-float entries such as the dark-read bool do not shift float
		/// indices.
		/// </summary>
		public float[] OutFloats => _outParams.OfType<float>().ToArray();
		public float[] InFloats => _inParams.OfType<float>().ToArray();
		public uint InUInt { get; set; }
		public uint OutUInt { get; set; }
		public void AddParameter(object param, bool input = true) {
			if (input) _inParams.Add(param);
			else _outParams.Add(param);
		}
	}
}
