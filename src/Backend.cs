/*
 * Drives one USB HID light sensor from a single background worker that drains a blocking queue of
 * CommandObj requests, sends handled commands as reports starting with 0x3F and stores replies in
 * each command's output parameters. Public Schedule* and calibration methods only enqueue; results
 * come back through CommandCallBack, raised on the WPF dispatcher. When the queue is empty the
 * worker adds GetVolt, so voltage polling runs continuously and each averaged reading is pushed
 * into Samples. While logging, a timer averages Samples into µmol values, appends CSV rows and
 * raises LogEntrySaved. Samples is shared between worker and timer threads under
 * LoggingThreadLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using HidSharp;

namespace SQ_420 {
	internal static class Backend {
		/// <summary>
		/// Used to find the sensor with HidLoader; CheckDeviceStatus opens the first match and
		/// afterwards tracks it by device path.
		/// </summary>
		private const int VendorId = 0x1916;
		private const int ProductId = 0x31;

		/// <summary>
		/// Raw readings per ReadVolt result; with a 5 ms sleep after each, one GetVolt takes at
		/// least 80 ms.
		/// </summary>
		private const int NumAdcAvg = 16;

		private static readonly object LoggingThreadLock = new object();

		/// <summary>
		/// Averaged readings, newest at index 0. Outside logging the worker keeps only the latest
		/// one; while logging they accumulate until a timer tick writes a row.
		/// </summary>
		private static readonly List<float> Samples = new List<float>();

		private static readonly HidDeviceLoader HidLoader = new HidDeviceLoader();
		/// <summary>
		/// Drained in order by the single worker; Take blocks until something is queued.
		/// </summary>
		private static readonly BlockingCollection<CommandObj> Commands = new BlockingCollection<CommandObj>();

		/// <summary>
		/// Index 0 is the default returned by GetLightSource; Multiplier is the last factor applied
		/// in GetUmol.
		/// </summary>
		private static readonly MultiplierDisplay[] LightSources = new MultiplierDisplay[] {
		    new MultiplierDisplay("Electric", 1),
		    new MultiplierDisplay("Sunlight", 1.14f, 1)
	    };

		/// <summary>
		/// Multiplier is seconds per unit, e.g. 2 Minute(s) = 2 × 60 = 120 s.
		/// </summary>
		private static readonly MultiplierDisplay[] TimeIntervals = new MultiplierDisplay[] {
			new MultiplierDisplay("Second(s)", 1),
            new MultiplierDisplay("Minute(s)", 60f),
            new MultiplierDisplay("Hour(s)", 60f * 60f),
            new MultiplierDisplay("Day(s)", 60f * 60f * 24f)
        };

		/// <summary>
		/// Byte 3 of the GetFirmwareVersion reply, or 0 when that command failed; stays 0 until the
		/// worker has run it.
		/// </summary>
		public static byte FirmwareVersion { get; private set; }
		private static string _logName;
		private static bool _isStarted;
		private static bool _loggingEnabled;
		/// <summary>
		/// Set by DoDarkRead; the next successful GetVolt reading becomes _darkRead and clears it.
		/// </summary>
		private static bool _doDarkRead;

		private static bool _shouldRun;

		private static HidDevice _device;
		private static HidStream _hidStream;

		/// <summary>
		/// Live calibration used by GetUmol, changed only after a successful GetCalibration read or
		/// SetCalibration write.
		/// </summary>
		private static float _multiplier;
		private static float _offset;
		private static float _darkRead;

		private static Thread _workerThread;
		private static System.Threading.Timer _logTimer;
		private static MultiplierDisplay _currentLightSource;
		/// <summary>
		/// Not a cached flag: each read scans HID devices and may open the device and queue reads
		/// as a side effect.
		/// </summary>
		public static bool IsConnected => CheckDeviceStatus();

		public static IEnumerable<MultiplierDisplay> GetTimeIntervals() => TimeIntervals;

		public static float GetCurrentOffset() => _offset;

		public static float GetCurrentMultiplier() => _multiplier;

		internal static event EventHandler<CommandObj> CommandCallBack;
		internal static event EventHandler<DataSample> LogEntrySaved;
		internal static event EventHandler LogStateChanged;
		/// <summary>
		/// Set by AbortGetLoggingEntries so queued GetDataLoggingEntry commands are dropped;
		/// cleared when the worker runs GetDataLoggingCount.
		/// </summary>
		private static bool _shouldClearGetLoggingEntry;

		public static void StartWork() {
			// A second call while the worker runs does nothing, so two workers never drain the
			// queue together.
			if (_isStarted) return;
			_shouldRun = true;
			_workerThread = new Thread(WorkerThreadStart);
			_workerThread.Start();
			_isStarted = true;
		}

		public static void StopWork() {
			// Stopping logging first disposes the timer and raises LogStateChanged.
			if (_loggingEnabled)
				StopLogging();
			_shouldRun = false;
			_workerThread.Abort();
			// Waits for the thread to end so a following StartWork does not run beside it.
			while (_workerThread.IsAlive)
				Thread.Sleep(100);
			_isStarted = false;
		}

		/// <summary>
		/// Subtracts the offset, scales by the calibration multiplier, then by the light-source
		/// multiplier unless it is 0, and clamps negatives to 0. Example: reading 300, offset 100,
		/// multiplier 2.5, Sunlight 1.14 gives (300 − 100) × 2.5 × 1.14 = 570.
		/// </summary>
		public static float GetUmol(float volt) {
			float m = GetLightSource().Multiplier;
			volt -= _offset;
			volt *= _multiplier;

			if (m != 0) {
				volt *= m;
			}
			return volt < 0 ? 0 : volt;
		}

		/// <summary>
		/// Only raises a flag; the dark value is taken by the worker on its next successful voltage
		/// read.
		/// </summary>
		public static void DoDarkRead() => _doDarkRead = true;

		/// <summary>
		/// Truncates the file and writes the column header, preceded by header on its own line when
		/// given. The header becomes part of the format string, so braces in it are parsed by
		/// string.Format; any exception yields false.
		/// </summary>
		public static bool CheckCanWriteLog(string path, string header = null) {
			try {
				var headerText = "";
				if (!string.IsNullOrWhiteSpace(header))
					headerText = header + "{0}";
				headerText += "Date, Timestamp, Light Type, µmoles{0}";
				File.WriteAllText(path, string.Format(headerText, Environment.NewLine), Encoding.UTF8);

				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Overwrites logPath with the header, then ticks every seconds, the first tick after one
		/// full interval. A file error returns false before any logging state changes.
		/// </summary>
		public static bool StartLogging(string logPath, float seconds) {
			try {
				File.WriteAllText(logPath, $"Date, Timestamp, Light Type, µmoles{Environment.NewLine}", Encoding.UTF8);
				_logName = logPath;
				_logTimer = new System.Threading.Timer(LogTimerCallback, null, TimeSpan.FromSeconds(seconds), TimeSpan.FromSeconds(seconds));
				_loggingEnabled = true;
				LogStateChanged?.Invoke(null, EventArgs.Empty);
				return true;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Passing false stops logging without raising LogStateChanged.
		/// </summary>
		public static void StopLogging(bool shouldSendEvent = true) {
			_loggingEnabled = false;
			_logTimer?.Dispose();
			if (!shouldSendEvent)
				return;
			LogStateChanged?.Invoke(null, EventArgs.Empty);
		}

		public static IEnumerable<MultiplierDisplay> GetLightSources() => LightSources;

		public static void SetLightSource(MultiplierDisplay ls) => _currentLightSource = ls;

		/// <summary>
		/// Falls back to the first light source, and stores it, when none was set.
		/// </summary>
		public static MultiplierDisplay GetLightSource() => _currentLightSource ?? (_currentLightSource = LightSources[0]);

		/// <summary>
		/// Accepts a multiplier above 0 and below 100000 and an offset strictly between −10000 and
		/// 10000; message names the first failed check.
		/// </summary>
		private static bool VerifyCalibration(float multiplier, float offset, out string message) {
			message = "";
			if (multiplier <= 0 || multiplier >= 100000) {
				message = "Multiplier should be between 0.1 and 100 000";
				return false;
			}
			if (offset > -10000 && offset < 10000)
				return true;
			message = "Offset should be between -10 000 and 10 000";
			return false;
		}

		/// <summary>
		/// Only queues: true means the values passed validation, not that the device took them.
		/// SetCalibration is queued before SetPermanentCalibration, and each outcome arrives
		/// through CommandCallBack.
		/// </summary>
		public static bool VerifyAndSaveCalibration(bool permanent, float multiplier, float offset, out string message) {
			if (!VerifyCalibration(multiplier, offset, out message))
				return false;
			Commands.Add(new CommandObj(CommandObj.Commands.SetCalibration, multiplier, offset));
			if (permanent)
				Commands.Add(new CommandObj(CommandObj.Commands.SetPermanentCalibration, multiplier, offset));

			return true;
		}

		public static void ScheduleGetCalibration() => Commands.Add(new CommandObj(CommandObj.Commands.GetPermanentCalibration) { ShouldSendEvent = true });

		/// <summary>
		/// Maps the newest reading to referenceValue with the dark reading as offset. Example:
		/// reading 300, dark 100, reference 500 gives multiplier 500 / 200 = 2.5 and offset 100, so
		/// GetUmol(300) = 500 under a light-source multiplier of 1. With no reading yet it queues
		/// GetVolt and returns false with 2.5 and 10 as out values, and the caller has to retry.
		/// </summary>
		public static bool Recalibrate(float referenceValue, out float multiplier, out float offset) {
			multiplier = 2.5f;
			offset = 10;

			lock (LoggingThreadLock) {
				if (Samples.Count <= 0) {
					Commands.Add(new CommandObj(CommandObj.Commands.GetVolt) { ShouldSendEvent = true });
					return false;
				}
				multiplier = referenceValue / (Samples[0] - _darkRead);
				offset = _darkRead;
			}
			return true;
		}

		public static void ScheduleEnterBsl() => Commands.Add(new CommandObj(CommandObj.Commands.EnterBsl) { ShouldSendEvent = true });

		public static void ScheduleGetFieldLoggingInterval() => Commands.Add(new CommandObj(CommandObj.Commands.GetDataLoggingInterval) { ShouldSendEvent = true });

		public static void ScheduleGetFieldLoggingCount() => Commands.Add(new CommandObj(CommandObj.Commands.GetDataLoggingCount) { ShouldSendEvent = true });

		public static void ScheduleGetFieldLoggingEntry(uint index) => Commands.Add(new CommandObj(CommandObj.Commands.GetDataLoggingEntry) { ShouldSendEvent = true, InUInt = index });

		/// <summary>
		/// Flag only; the worker drops matching queued entries the next time it takes one.
		/// </summary>
		public static void AbortGetLoggingEntries() => _shouldClearGetLoggingEntry = true;

		public static void ScheduleSetFieldLoggingInterval(float interval, float lightsource, float samplingInterval) => Commands.Add(new CommandObj(CommandObj.Commands.SetDataLoggingInterval, interval, lightsource, samplingInterval) { ShouldSendEvent = true });

		public static void ScheduleEraseFieldLoggingData() => Commands.Add(new CommandObj(CommandObj.Commands.EraseDataLoggingData) { ShouldSendEvent = true });

		/// <summary>
		/// Each tick starts its own thread, which waits on LoggingThreadLock, so the timer callback
		/// itself returns at once.
		/// </summary>
		private static void LogTimerCallback(object state) {
			new Thread(() => {
				lock (LoggingThreadLock) {
					// A tick arriving after logging stopped only trims Samples to its newest
					// reading.
					if (!_loggingEnabled) {
						if (Samples.Count <= 1) return;
						var tmp = Samples[0];
						Samples.Clear();
						Samples.Add(tmp);
						return;
					}
					if (Samples.Count <= 0) return;
					// Averages all samples collected since the last row written, so each CSV row
					// covers one logging interval unless an earlier write failed.
					var ds = new DataSample(GetUmol(Samples.Sum() / Samples.Count), GetLightSource().ToString());
					// With no log path the average is discarded and Samples is kept.
					if (string.IsNullOrEmpty(_logName)) return;
					try {
						// The file is opened in append mode and closed for every row, so it can be
						// read between ticks.
						using (var fw = new StreamWriter(_logName, true)) {
							fw.WriteLine(ds.MakeCsv);
							fw.Flush();
						}
					} catch (Exception) {
						// Not written: the samples are kept for the next tick and no entry is reported.
						return;
					}
					Samples.Clear();
					// Raised on this tick thread, not the dispatcher, while the lock is still
					// held.
					LogEntrySaved?.Invoke(null, ds);
				}
			}).Start();
		}

		/// <summary>
		/// Opening a newly found device queues calibration and firmware reads through the
		/// dispatcher. If the device path disappears, its stream is closed and the handle dropped
		/// so the next call reopens it.
		/// </summary>
		private static bool CheckDeviceStatus() {
			if (_device == null) {
				_device = HidLoader.GetDeviceOrDefault(VendorId, ProductId);
				if (_device == null)
					return false;
				_hidStream = _device.Open();
				// Dispatcher.Invoke blocks the calling thread until the UI thread has queued both
				// reads.
				Application.Current.Dispatcher.Invoke(new Action(() => {
					Commands.Add(new CommandObj(CommandObj.Commands.GetCalibration));
					Commands.Add(new CommandObj(CommandObj.Commands.GetFirmwareVersion));
				}));
			} else {
				if (HidLoader.GetDevices(VendorId, ProductId).Any(dev => dev.DevicePath == _device.DevicePath))
					return true;
				_hidStream?.Dispose();
				_device = null;
			}
			return _device != null;
		}

		/// <summary>
		/// Sends 0x3F, 0x02, the command code and 0x21, zero-filled to the report length. Success
		/// needs reply byte 0 to be 0x3F and byte 2 to echo the command; buf then holds the reply,
		/// which callers parse from byte 3.
		/// </summary>
		private static bool SendAndReceiveCommand(CommandObj.Commands command, out byte[] buf, out int count) {
			buf = null;
			count = 0;
			if (!IsConnected)
				return false;

			try {
				buf = new byte[_device.MaxInputReportLength];
				buf[0] = 0x3F;
				buf[1] = 0x02;
				buf[2] = (byte)command;
				buf[3] = 0x21;
				_hidStream.Write(buf);

				buf = new byte[_device.MaxOutputReportLength];
				count = _hidStream.Read(buf);
				return buf[0] == 0x3F && buf[2] == (byte)command;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Same framing with two floats at bytes 3–6 and 7–10 in BitConverter byte order and 0x21
		/// at byte 11; the reply is used only for the echo check.
		/// </summary>
		private static bool SendCommand2Floats(CommandObj.Commands command, float f1, float f2) {
			if (!IsConnected)
				return false;
			try {
				var buf = new byte[_device.MaxInputReportLength];
				buf[0] = 0x3F;
				buf[1] = 0x0A;
				buf[2] = (byte)command;
				buf[11] = 0x21;
				var s = BitConverter.GetBytes(f1);
				Array.Copy(s, 0, buf, 3, s.Length);
				s = BitConverter.GetBytes(f2);
				Array.Copy(s, 0, buf, 7, s.Length);
				_hidStream.Write(buf);

				buf = new byte[_device.MaxOutputReportLength];
				_hidStream.Read(buf);
				return buf[0] == 0x3F && buf[2] == (byte)command;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Three floats at bytes 3, 7 and 11, with 0x21 moved to byte 15.
		/// </summary>
		private static bool SendCommand3Floats(CommandObj.Commands command, float f1, float f2, float f3) {
			if (!IsConnected)
				return false;
			try {
				var buf = new byte[_device.MaxInputReportLength];
				buf[0] = 0x3F;
				buf[1] = 0x0E;
				buf[2] = (byte)command;
				buf[15] = 0x21;
				var s = BitConverter.GetBytes(f1);
				Array.Copy(s, 0, buf, 3, s.Length);
				s = BitConverter.GetBytes(f2);
				Array.Copy(s, 0, buf, 7, s.Length);
				s = BitConverter.GetBytes(f3);
				Array.Copy(s, 0, buf, 11, s.Length);
				_hidStream.Write(buf);

				buf = new byte[_device.MaxOutputReportLength];
				_hidStream.Read(buf);
				return buf[0] == 0x3F && buf[2] == (byte)command;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Like SendAndReceiveCommand but with 0x03 in byte 1, and the reply is discarded after the
		/// echo check.
		/// </summary>
		private static bool SendCommand(CommandObj.Commands command) {
			if (!IsConnected)
				return false;

			try {
				var buf = new byte[_device.MaxInputReportLength];
				buf[0] = 0x3F;
				buf[1] = 0x03;
				buf[2] = (byte)command;
				buf[3] = 0x21;
				_hidStream.Write(buf);

				buf = new byte[_device.MaxOutputReportLength];
				_hidStream.Read(buf);
				return buf[0] == 0x3F && buf[2] == (byte)command;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Sends a uint at bytes 3–6 and reads a float from reply bytes 3–6; output is set once any
		/// bytes arrive, even if the echo check then fails.
		/// </summary>
		private static bool SendAndReceiveFloat(CommandObj.Commands command, uint input, out float output) {
			output = 0;
			if (!IsConnected)
				return false;

			try {
				var buf = new byte[_device.MaxInputReportLength];
				buf[0] = 0x3F;
				buf[1] = 0x07;
				buf[2] = (byte)command;
				buf[7] = 0x21;
				var s = BitConverter.GetBytes(input);
				Array.Copy(s, 0, buf, 3, s.Length);
				_hidStream.Write(buf);

				buf = new byte[_device.MaxOutputReportLength];
				var count = _hidStream.Read(buf);
				if (count <= 0)
					return false;
				output = BitConverter.ToSingle(buf, 3);
				return buf[0] == 0x3F && buf[2] == (byte)command;
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Population standard deviation: divides by Count, not Count − 1.
		/// </summary>
		private static float CalculateStdDeviation(ICollection<float> adc, float mean) => (float)Math.Sqrt(adc.Sum(t => (t - mean) * (t - mean)) / adc.Count);

		/// <summary>
		/// Takes reply bytes 3–6 as the raw reading; ReadVolt scales it by 1000.
		/// </summary>
		private static bool SendReadVolt(out float volt) {
			volt = 0;
			if (!SendAndReceiveCommand(CommandObj.Commands.GetVolt, out var buffer, out var count) || count <= 0)
				return false;
			volt = BitConverter.ToSingle(buffer, 3);
			return true;
		}

		/// <summary>
		/// Takes 16 readings, scales each by 1000, then averages only those strictly within one
		/// standard deviation of the mean. If none qualify, as when all readings are equal and the
		/// deviation is 0, the plain mean is kept. Any failed read returns false at once.
		/// </summary>
		private static bool ReadVolt(out float volt) {
			var adc = new float[NumAdcAvg];
			volt = 0;
			for (var i = 0; i < adc.Length; i++) {
				if (!SendReadVolt(out adc[i]))
					return false;
				adc[i] *= 1000f;
				volt += adc[i];
				Thread.Sleep(5);
			}
			//Keep the read data seperate from the calculations
			volt /= NumAdcAvg;
			var stdDeviation = CalculateStdDeviation(adc, volt);
			var lowMean = volt - stdDeviation;
			var highMean = volt + stdDeviation;
			var meanSum = 0f;
			var meanCount = 0;
			for (var i = 0; i < NumAdcAvg; i++) {
				// The comparisons are strict, so a value exactly at mean ± deviation is left out.
				if (!(adc[i] > lowMean) || !(adc[i] < highMean))
					continue;
				meanSum += adc[i];
				meanCount++;
			}
			if (meanCount > 0)
				volt = meanSum / meanCount;
			return true;
		}

		/// <summary>
		/// Puts the multiplier from reply bytes 3–6 and the offset from bytes 7–10 into
		/// OutFloats[0] and [1].
		/// </summary>
		private static bool ReadCalibration(CommandObj cmd) {
			if (!SendAndReceiveCommand(cmd.Command, out var buf, out _))
				return false;

			// A value whose four bytes are all 0xFF is unprogrammed storage, and the defaults 2.5
			// and 10 are used instead.
			if (buf[3] == 0xFF && buf[4] == 0xFF && buf[5] == 0xFF && buf[6] == 0xFF)
				cmd.AddParameter(2.5f, false);
			else
				cmd.AddParameter(BitConverter.ToSingle(buf, 3), false);
			if (buf[7] == 0xFF && buf[8] == 0xFF && buf[9] == 0xFF && buf[10] == 0xFF)
				cmd.AddParameter(10f, false);
			else
				cmd.AddParameter(BitConverter.ToSingle(buf, 7), false);
			return true;
		}

		private static void WorkerThreadStart() {
			CommandObj command = new CommandObj(CommandObj.Commands.GetVolt);
			while (_shouldRun) {
				try {
					// Keeps polling alive: an empty queue gets a GetVolt, added on the UI thread,
					// before the blocking Take.
					if (Commands.Count <= 0) Application.Current.Dispatcher.Invoke(new Action(() => Commands.Add(new CommandObj(CommandObj.Commands.GetVolt))));
					// While an abort is pending, queued GetDataLoggingEntry commands are skipped
					// until another command or the last queued item is reached; a leftover entry
					// is dropped by the next check.
					do {
						command = Commands.Take();
					} while (command.Command == CommandObj.Commands.GetDataLoggingEntry && _shouldClearGetLoggingEntry && Commands.Count > 0);
					if (_shouldClearGetLoggingEntry && command.Command == CommandObj.Commands.GetDataLoggingEntry) continue;
					// Each command first passes through CheckDeviceStatus, which may reopen the
					// device and queue calibration and firmware reads.
					if (CheckDeviceStatus()) {
						switch (command.Command) {
							case CommandObj.Commands.GetCalibration:
							case CommandObj.Commands.GetPermanentCalibration:
								command.DidRun = ReadCalibration(command);
								// Only GetCalibration changes the live values;
								// GetPermanentCalibration just reports them in OutFloats.
								if ((command.Command == CommandObj.Commands.GetCalibration) && command.DidRun) {
									_multiplier = command.OutFloats[0];
									_offset = command.OutFloats[1];
								}
								break;
							case CommandObj.Commands.SetPermanentCalibration:
								if (command.InFloats.Length == 2) {
									command.DidRun = SendCommand2Floats(command.Command, command.InFloats[0], command.InFloats[1]);
									Thread.Sleep(3000);
								}
								break;
							case CommandObj.Commands.SetCalibration:
								if (command.InFloats.Length == 2) {
									command.DidRun = SendCommand2Floats(command.Command, command.InFloats[0], command.InFloats[1]);
									Thread.Sleep(3000);
									if (command.DidRun) {
										_multiplier = command.InFloats[0];
										_offset = command.InFloats[1];
									}
								}
								break;
							case CommandObj.Commands.GetVolt:
								// Voltage results always raise CommandCallBack.
								command.ShouldSendEvent = true;
								if (ReadVolt(out var volt)) {
									command.AddParameter(volt, false);
									command.DidRun = true;
								} else {
									command.DidRun = false;
								}
								break;
							case CommandObj.Commands.EnterBsl:
								StopLogging();
								SendAndReceiveCommand(command.Command, out _, out _);
								Thread.Sleep(3000);
								command.DidRun = true;
								break;
							case CommandObj.Commands.GetDataLoggingInterval:
								if (SendAndReceiveCommand(command.Command, out var data, out _)) {
									command.DidRun = true;
									command.AddParameter(BitConverter.ToSingle(data, 3), false);
									command.AddParameter(BitConverter.ToSingle(data, 7), false);
									command.AddParameter(BitConverter.ToSingle(data, 11), false);
								} else {
									command.DidRun = false;
								}
								break;
							case CommandObj.Commands.SetDataLoggingInterval:
								command.DidRun = SendCommand3Floats(command.Command, command.InFloats[0], command.InFloats[1], command.InFloats[2]);
								break;
							case CommandObj.Commands.GetDataLoggingCount:
								// Reading the count clears any pending abort, so entries queued
								// afterwards run.
								_shouldClearGetLoggingEntry = false;
								if (SendAndReceiveCommand(command.Command, out var count, out _)) {
									command.DidRun = true;
									command.OutUInt = BitConverter.ToUInt32(count, 3);
								} else {
									command.DidRun = false;
								}
								break;
							case CommandObj.Commands.GetDataLoggingEntry:
								// entry is 0 when the read failed and is added either way, so
								// handlers have to check DidRun.
								command.DidRun = SendAndReceiveFloat(command.Command, command.InUInt, out var entry);
								command.AddParameter(entry, false);
								break;
							case CommandObj.Commands.EraseDataLoggingData:
								command.DidRun = SendCommand(command.Command);
								break;
							case CommandObj.Commands.GetFirmwareVersion:
								command.DidRun = SendAndReceiveCommand(command.Command, out var fw, out _);
								FirmwareVersion = !command.DidRun ? (byte)0 : fw[3];
								break;
							default:
								// Any other command code is dropped without raising an event.
								continue;
						}
						if (command.Command == CommandObj.Commands.GetVolt) {
							lock (LoggingThreadLock) {
								if (command.DidRun) {
									if (!_loggingEnabled)
										Samples.Clear();
									// Inserting at 0 keeps the newest reading first; outside
									// logging the list was just cleared, so it holds only this
									// one.
									Samples.Insert(0, command.OutFloats[0]);
									if (_doDarkRead) {
										_darkRead = command.OutFloats[0];
										_doDarkRead = false;
										// The extra bool output tells the callback this reading
										// became the dark value; OutFloats skips it, so index 0
										// stays the reading.
										command.AddParameter(true, false);
									}
								}
							}
						} else if (command.Command == CommandObj.Commands.GetCalibration && !command.DidRun) {
							// Failed startup reads are queued again and repeat while the device
							// stays connected.
							Commands.Add(new CommandObj(CommandObj.Commands.GetCalibration));
						} else if (command.Command == CommandObj.Commands.GetFirmwareVersion && !command.DidRun) {
							Commands.Add(new CommandObj(CommandObj.Commands.GetFirmwareVersion));
						}
					} else {
						// With no device the command is dropped after a short pause, and its event
						// still reports DidRun false.
						Thread.Sleep(100);
						command.DidRun = false;
					}
				} catch (Exception) {
					// ignore
				}

				if (command == null) continue;
				if (!command.ShouldSendEvent)
					continue;
				// ReSharper disable once AccessToModifiedClosure
				CommandObj dispatchcmd = command;
				// Invoke is synchronous: the worker waits until every CommandCallBack handler has
				// run on the UI thread.
				Application.Current.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
					CommandCallBack?.Invoke(null, dispatchcmd);
				}));
			}
		}
	}
}
