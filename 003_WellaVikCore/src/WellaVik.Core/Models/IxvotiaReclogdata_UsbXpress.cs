/*
 * Pulls history counters, logged tag detections and sensor snapshots from a receiver over a USB
 * device handle, and sends the commands that end timing and logging. The device-taking constructor
 * opens the device when its handle is still zero. GetTagDataAsync repeatedly issues pull-log
 * commands, appending one detection per successful reply to a list that persists across calls,
 * while a failed reply tagged "TIME" instead refreshes the arrival time and sensor snapshot.
 * Display properties show placeholder text for empty fields, and _isSuccessful and _errorMessage
 * reflect whichever method ran last.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Ixvotia.Usb_SilabsInterface_Standard;

namespace WellaVik.Core.Models
{
	internal class IxvotiaReclogdata_UsbXpress
	{
		#region private Data Members

		private bool _isSuccessful;
		private bool _hasFallenBehindSoFlushed;
		private int _linesRead;
		private string _batteryUsage;
		private string _code,
					_crc,
					_detectionsSinceStartUp,
					_detectionsLastHour,
					_errorMessage,
					_frequency,
					_serialNumber,
					_signalStrength,
					_timeOfArrival;
		/// <summary>
		/// Receives history reply fields 6 through 10; only the first is decoded into _errStatus.
		/// </summary>
		private readonly string[] _ErrorBuf = new string[5];
		private readonly IxvotiaDevice _device;
		private IxvotiaDetection _curDetection;
		private readonly IxvotiaErrorStatus _errStatus;
		/// <summary>
		/// Never cleared by GetTagDataAsync, so entries from earlier calls count toward its
		/// 20-entry limit; callers reset it through Detections.
		/// </summary>
		private List<IxvotiaDetection> _logdetections = new List<IxvotiaDetection>();
		private IxvotiaSensorData _curSensor;

		#endregion

		#region public Data Members

		public bool IsCommunicationSuccessful
		{
			get { return _isSuccessful; }
		}
		public bool HasFallenBehind
		{
			get { return _hasFallenBehindSoFlushed; }
			set { _hasFallenBehindSoFlushed = value;}
		}
		public int LinesLastRead
		{ get { return _linesRead; } }

		public string BatteryUsage
		{
			get
			{
				if (String.IsNullOrEmpty(_batteryUsage)) return "??????";
				// Same conversion as the sensor class: "1000" times 0.04444 is 44.44, rounded to
				// 44, giving "1000 => ~44Ah".
				int usage = System.Convert.ToInt32(Double.Parse(System.Convert.ToString(_batteryUsage)) * 0.04444);
				return System.Convert.ToString(_batteryUsage) + " => ~" + System.Convert.ToString(usage) + "Ah";
			}
			set { _batteryUsage = value; }
		}
		public string Code
		{
			get
			{
				if(String.IsNullOrEmpty(_code)) return "ffff";
				return _code;
			}
			set { _code = value; }
		}
		public string Crc
		{
			get
			{
				if (String.IsNullOrEmpty(_crc)) return "ff";
				return _crc;
			}
			set { _crc = value; }
		}
		public string DetectionsSinceStartUp
		{
			get
			{
				if (String.IsNullOrEmpty(_detectionsSinceStartUp)) return "?????";
				return _detectionsSinceStartUp;
			}
			set { _detectionsSinceStartUp = value; }
		}
		public string DetectionsLastHour
		{
			get
			{
				if (String.IsNullOrEmpty(_detectionsLastHour)) return "?????";
				return _detectionsLastHour;
			}
			set { _detectionsLastHour = value; }
		}
		public string ErrorMessage	{get{return _errorMessage;}}
		/// <summary>
		/// _errStatus is created only by the device-taking constructor.
		/// </summary>
		public string ErrorStatus	{get	{return _errStatus.ErrorDescription;}}
		public string Frequency
		{
			get
			{
				if (String.IsNullOrEmpty(_frequency)) return "???.???";
				return _frequency;
			}
			set { _frequency = value; }
		}
		public string RecDateTimeFromDet
		{
			get
			{
				// Before any detection is parsed, shows _timeOfArrival, which the "TIME" reply
				// branch of GetTagDataAsync fills and which the setter below also writes.
				if (_curDetection == null)
				{
					if (_timeOfArrival == null) return "Refreshing system wait...";
					return _timeOfArrival;
				}
				string detectionTime; 
				// Times longer than 17 characters are cut to their first 20, dropping the "." and
				// six fractional digits that GetTagDataAsync may append.
				if (_curDetection.Time == null)	detectionTime  = "??/??/???? ??:??:??";
				else if(_curDetection.Time.Length>17)detectionTime = _curDetection.Time.Substring(0, 20);//to support nanoseconds
				else detectionTime = _curDetection.Time;
				return detectionTime;
			}
			set { _timeOfArrival = value; }
		}
		public string SerialNum
		{
			get
			{
				if (String.IsNullOrEmpty(_serialNumber)) return "?????";
				return _serialNumber;
			}
			set { _serialNumber = value; }
		}

		public string SignalStrength
		{
			get
			{
				if (String.IsNullOrEmpty(_signalStrength)) return "???";
				return _signalStrength;
			}
			set { _signalStrength = value; }
		}
		public string TimeOfArrival
		{
			get
			{
				if (String.IsNullOrEmpty(_timeOfArrival)) return "??/??/?? ??:??:??";
				return _timeOfArrival;
			}
			set { _timeOfArrival = value; }
		}

		public IxvotiaSensorData CurSensorReading
		{
			get { return _curSensor; }
			set { _curSensor = value; }
		}
		public List<IxvotiaDetection> Detections
		{
			get { return _logdetections; }
			set { _logdetections = value; }
		}

		#endregion

		#region public Methods
		public IxvotiaReclogdata_UsbXpress(IxvotiaDevice device)
		{
			_device = device;

			_errStatus = new IxvotiaErrorStatus();
			
			// A device that already has an open handle is reused; a newly opened handle is stored
			// back on the shared device object.
			if (_device.DeviceHandle == IntPtr.Zero)
			{
				_device.DeviceHandle = UsbExpressDev_Core.OpenUsbDevice(_device.SelectedDeviceIdx);
			}
		}
		/// <summary>
		/// Leaves _device and _errStatus unset, so the command methods and ErrorStatus need the
		/// other constructor.
		/// </summary>
		public IxvotiaReclogdata_UsbXpress(){}

		public async Task<bool> GetHistoryDataAsync()
		{
			try
			{
				string[] strBuffer;

				_isSuccessful = IxvotiaUsbXpressCmds.PullHistoryCmd(_device.DeviceHandle, out strBuffer);
				await Task.Delay(250);

				if (_isSuccessful)
				{
					// History reply layout: index 3 detections since start-up, 4 last hour, 6 to
					// 10 error fields, 12 battery usage.
					_detectionsSinceStartUp = strBuffer[3];
					_detectionsLastHour = strBuffer[4];
					for (int i = 0; i < 5; i++)  _ErrorBuf[i] = strBuffer[i + 6];
					_errStatus.GetErrorStatus(_ErrorBuf[0]);
					_batteryUsage = strBuffer[12];
				}
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message;
				_isSuccessful = false;
			}
			return _isSuccessful;
		}
		public async Task<int> GetTagDataAsync()
		{
			// Declared outside the try so the catch can append its text to the error message.
			StringBuilder sb=null;
			try
			{
				DateTime time = DateTime.Now;
				sb = new StringBuilder("00020");
				string[] strBuffer;
				TimeSpan elapsed;

				_linesRead = 0;
				do 
				{ 
					// Each command returns one log line split into fields.
					_isSuccessful = IxvotiaUsbXpressCmds.PullLogDataCmd(_device.DeviceHandle, out strBuffer);

					if (_isSuccessful)
					{
						_curDetection = new IxvotiaDetection();
						_curSensor = new IxvotiaSensorData();
						// For a time field longer than 22 characters: if characters 21 and 22 are
						// two spaces the first 20 are kept; otherwise "." plus the six characters
						// from index 21 are appended, e.g. first 20 then ".123456".
						if (strBuffer[4].Length > 22) //to support nanoseconds
						{
							if (strBuffer[4].Substring(21, 2) == "  ")
								_curDetection.Time = strBuffer[4].Substring(0, 20);
							else _curDetection.Time = strBuffer[4].Substring(0, 20) + "." + strBuffer[4].Substring(21, 6);
						}
						else _curDetection.Time = strBuffer[4];
						// Field 5 carries the code at characters 4 to 7 and the CRC at 8 to 9;
						// field 12 supplies a four-character threshold.
						_curDetection.Code = strBuffer[5].Substring(4, 4);
						_curDetection.Crc = strBuffer[5].Substring(8, 2);
						_curSensor.Tilt = strBuffer[6];
						_curSensor.VBatt = strBuffer[7];
						_curSensor.Temp = strBuffer[8];
						_curSensor.Pressure = strBuffer[9];
						_curDetection.Sig = strBuffer[10];
						_curDetection.Freq = strBuffer[11];
						_curDetection.Thres = strBuffer[12].Substring(0, 4);
						_logdetections.Add(_curDetection);
					}
					else if (strBuffer.Length > 14 && strBuffer[1].Contains("TIME"))
					{
						// A "TIME" reply uses the first 20 characters of field 7 as arrival time
						// and fields 11 to 14 as tilt, battery voltage, temperature and pressure.
						_timeOfArrival = strBuffer[7].Substring(0,20);
						_curSensor = new IxvotiaSensorData()
						{
							Tilt = strBuffer[11],
							VBatt = strBuffer[12],
							Temp = strBuffer[13],
							Pressure = strBuffer[14]
						};
					}
					// Elapsed is measured from the start of the call; the loop stops at the first
					// unsuccessful reply, a "TIME" reply included, when the list reaches 20
					// entries, or after 2 seconds.
					elapsed = DateTime.Now - time;
				} while (_isSuccessful && (_logdetections.Count < 20 && elapsed.TotalSeconds < 2));
				await Task.Delay(250);
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message + " Diag:" + sb;
				_isSuccessful = false;
			}
			// Returns the total list size, including entries from earlier calls, even after an
			// exception.
			return _logdetections.Count;
		}
		//Note: this step commands the central to cease collecting tags checkups
		//Call this right before USBXPress interface is to be released
		public async Task<bool> RefreshTagLogDataAsync()
		{
			try
			{
				// Sends exit-timing five times, 5 ms apart, then waits 250 ms; the individual
				// results are discarded and the result forced true, but an exception skips that,
				// leaving whatever _isSuccessful held before.
				_isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle); 
				await Task.Delay(5);
				_isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle); 
				await Task.Delay(5);
				_isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle); 
				await Task.Delay(5);
				_isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle); 
				await Task.Delay(5);
				_isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle); 
				await Task.Delay(250);
				_isSuccessful = true; //even if the device is not there, we still want to reset
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message;
			}
			return _isSuccessful;
		}
		public async Task<bool> StopTagLogDataAsync()
		{
			try
			{
				// Single stop-logging command; on an exception only the error message is set, so
				// _isSuccessful keeps its prior value.
				_isSuccessful = IxvotiaUsbXpressCmds.StopLoggingCmd(_device.DeviceHandle);
				await Task.Delay(250);
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message;
			}
			return _isSuccessful;
		}


		#endregion

	}
}
