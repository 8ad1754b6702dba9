/*
 * Holds the latest sensor readings and clock values pulled from a receiver over a USB device
 * handle as display strings, and sends clock and test commands to it. GetSensorAndTimeDataAsync
 * stamps the PC retrieval time, issues one pull command and copies fields out of the returned
 * string array by fixed index, picking one of two layouts by where a "P-o" marker sits. Each read
 * property shows placeholder text while its backing field is null or empty. All three methods
 * write the shared _isSuccessful and _connectionStatus, so the most recent call decides what
 * IsCommunicationSuccessful and ConnectionStatusString report.
 */
using System;
using System.Threading.Tasks;
using Ixvotia.Usb_SilabsInterface_Standard;

namespace WellaVik.Core.Models
{
	public class IxvotiaRecSensorAndTimeData_UsbXpress
	{
		#region private Data Members

		private bool _isGpsSyncActive, _isSuccessful;
		private bool _isResetScheduled;
		private string _batteryUsage, _connectionStatus, _date,	_errorMessage, _pcDateOfRetrieval, _pcTimeOfRetrieval, _pressure,
						_pressureOffset, _temperature, _temperatureOffset, _tilt, _time, _timezone,_voltage;
		/// <summary>
		/// Handle source for every command; assigned only by the device-taking constructor.
		/// </summary>
		private readonly IxvotiaDevice _device;

		#endregion
		#region public Data Members

		public bool IsGpsSyncActive
		{
			get{return _isGpsSyncActive;}
			// Also passed by ref into the pull command, which may change it, and forced true when
			// the response status contains "GPS".
			set { _isGpsSyncActive = value; }
		}
		public bool IsCommunicationSuccessful
		{
			get { return _isSuccessful; }
		}
		public bool IsResetScheduled
		{
			get { return _isResetScheduled; }
			set { _isResetScheduled = value; }
		}
		public string ConnectionStatusString
		{
			get
			{
				if (string.IsNullOrEmpty(_connectionStatus)) return "waiting...";
				return _connectionStatus;
			}
			set { _connectionStatus = value;}
		}
		public string ErrorMessage
		{
			get { return _errorMessage; }
		}
		public string RecBatteryUsage
		{
			get
			{
				if (String.IsNullOrEmpty(_batteryUsage)) return "??????";
				// Worked example: "1000" parses to 1000, times 0.04444 is 44.44, and
				// Convert.ToInt32 rounds to 44, giving "1000 => ~44Ah"; a non-numeric value makes
				// Double.Parse throw from this getter.
				int usage = System.Convert.ToInt32(Double.Parse(System.Convert.ToString(_batteryUsage)) * 0.04444);
				return System.Convert.ToString(_batteryUsage) + " => ~" + System.Convert.ToString(usage) + "Ah";
			}
			set { _batteryUsage = value; }
		}
		public string RecDate
		{
			get
			{
				if (string.IsNullOrEmpty(_date)) return "??/??/??";
				return _date;
			}
			set { _date = value;}
		}
		public string RecPressure
		{
			get
			{
				if (string.IsNullOrEmpty(_pressure)) return "???.?";
				return _pressure;
			}
			set { _pressure = value;}
		}
		public string RecPressureOffset
		{
			get
			{
				if (string.IsNullOrEmpty(_pressureOffset)) return "00.0";
				return _pressureOffset;
			}
			set { _pressureOffset = value;}
		}
		public string RecTemperature
		{
			get
			{
				if (string.IsNullOrEmpty(_temperature)) return "00.00";
				return _temperature;
			}
			set { _temperature = value;}
		}
		public string RecTemperatureOffset
		{
			get
			{
				if (string.IsNullOrEmpty(_temperatureOffset)) return "00.0";
				return _temperatureOffset;
			}
			set { _temperatureOffset = value; }
		}
		public string RecTilt
		{
			get
			{
				if (string.IsNullOrEmpty(_tilt)) return "000";
				return _tilt;
			}
			set { _tilt = value; }
		}
		public string RecTime
		{
			get
			{
				if (string.IsNullOrEmpty(_time)) return "??:??:??";
				return _time;
			}
			set { _time = value; }
		}
		public string RecTimeZone
		{
			get
			{
				if (string.IsNullOrEmpty(_time)) return "???";
				return _timezone;
			}
			set { _timezone = value; }
		}
		public string RecVoltage
		{
			get
			{
				if (string.IsNullOrEmpty(_tilt)) return "00.00";
				return _voltage;
			}
			set { _voltage = value; }
		}

		public string PcDateOfRetrieval
		{
			get
			{
				if (string.IsNullOrEmpty(_date)) return "??/??/??";
				return _pcDateOfRetrieval;
			}
			set { _pcDateOfRetrieval = value; }
		}
		public string PcTimeOfRetrieval
		{
			get
			{
				if (string.IsNullOrEmpty(_time)) return "??:??:??";
				return _pcTimeOfRetrieval;
			}
			set { _pcTimeOfRetrieval = value; }
		}
		#endregion

		#region public Methods

		public IxvotiaRecSensorAndTimeData_UsbXpress(IxvotiaDevice device)
		{
			_device = device;
			_isGpsSyncActive = false;
		}
		/// <summary>
		/// Leaves _device unset, yet all three command methods read _device.DeviceHandle, so they
		/// need the other constructor.
		/// </summary>
		public IxvotiaRecSensorAndTimeData_UsbXpress(){_isGpsSyncActive = false;}

		/// <summary>
		/// IsLocalTime chooses PC local time or UTC for the retrieval stamp; returns false on a
		/// failed pull, a time field with fewer than three tokens, a reply with neither layout
		/// marker, or any exception.
		/// </summary>
		public async Task<bool> GetSensorAndTimeDataAsync(bool IsLocalTime)
		{
			// Records the last step reached so the catch block can append it to the error message.
			var diag = "20";
			try
			{
				_isSuccessful = false;

				diag = "22100";
				if (IsLocalTime)
				{
					// Stamp is taken before the pull, formatted as month/day/two-digit year and
					// 24-hour time.
					_pcDateOfRetrieval = DateTimeOffset.Now.LocalDateTime.ToString("MM/dd/yy");
					_pcTimeOfRetrieval = DateTimeOffset.Now.LocalDateTime.ToString("HH:mm:ss");
				}
				else
				{
					_pcDateOfRetrieval = DateTimeOffset.Now.UtcDateTime.ToString("MM/dd/yy");
					_pcTimeOfRetrieval = DateTimeOffset.Now.UtcDateTime.ToString("HH:mm:ss");
				}
				// The command fills strBuffer with reply fields and strRespStatus with status
				// text, and may update the GPS flag through the ref.
				_isSuccessful = IxvotiaUsbXpressCmds.PullSensorAndTimeDataCmd(_device.DeviceHandle, out string[] strBuffer, out string strRespStatus, ref _isGpsSyncActive);

				await Task.Delay(250);
				
				// A response status containing "Empty" leaves the previously shown connection
				// status in place.
				if (!_isSuccessful)
				{
					//these are flags reported on the connection status
					if (!strRespStatus.Contains("Empty")) _connectionStatus = strRespStatus;
					return _isSuccessful;
				}

				// Index 3 holds the timezone; index 7 holds space-separated text whose second and
				// third tokens are date and time.
				_timezone = strBuffer[3];
				var strTimeString = strBuffer[7].Split(' ');

				// Because the GPS flag is set here, the later status copy is skipped for GPS
				// responses and the existing status text stays shown.
				if (strRespStatus.Contains("GPS")) _isGpsSyncActive = true;
				if (strTimeString.Length < 3)
				{
					_isSuccessful = false; //must have date and time to be viable packet
					if (!_connectionStatus.Contains("GPS"))
						_connectionStatus = "Time retrieval failed at " + DateTime.Now.ToString();
					return _isSuccessful;
				}

				//these are flags reported on the connection status
				if (!strRespStatus.Contains("Empty")
					&& !_isGpsSyncActive) _connectionStatus = strRespStatus; 

				_date = strTimeString[1];
				_time = strTimeString[2];
				_batteryUsage = strBuffer[8];

				// The two layouts differ by one position: marker at 15 puts readings at 11 to 14
				// and offsets at 16 and 18, marker at 14 shifts all of them down by one. Offsets
				// are rebuilt from their first three characters, e.g. "123" becomes "12.3"; a
				// shorter field makes Substring throw into the catch.
				if (strBuffer[15].Contains("P-o")) //if tilt offset is still in
				{ //build ended up having a flag for new sensor setup
					_pressure = strBuffer[14];
					_temperature = strBuffer[13];
					_tilt = strBuffer[11];
					_voltage = strBuffer[12];
					_pressureOffset = strBuffer[16].Substring(0,2) + "." + strBuffer[16].Substring(2, 1);
					_temperatureOffset = strBuffer[18].Substring(0, 2) + "." + strBuffer[18].Substring(2, 1);
				}
				else if (strBuffer[14].Contains("P-o")) //if tilt offset is missing
				{
					_pressure = strBuffer[13];
					_temperature = strBuffer[12];
					_tilt = strBuffer[10];
					_voltage = strBuffer[11];
					_pressureOffset = strBuffer[15].Substring(0, 2) + "." + strBuffer[15].Substring(2, 1);
					_temperatureOffset = strBuffer[17].Substring(0, 2) + "." + strBuffer[17].Substring(2, 1);
				}
				else
				{
					// Date, time, timezone and battery usage parsed above stay stored even though
					// the call reports failure.
					_isSuccessful = false;
				}

				diag = "23000";
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message + " Diag:" + diag;
				_isSuccessful = false;
				_connectionStatus = "Time retrieval failed at " + DateTime.Now.ToString();
			}
			return _isSuccessful;
		}

		/// <summary>
		/// Sends date as MMddyy and time as HHmmss with no separators, from PC local time or UTC;
		/// there is no try/catch, so command exceptions reach the caller.
		/// </summary>
		public async Task<bool> SendClockAsync(bool localTime)
		{
			string[] strParams = new string[2];

			string dt, tm;

			if (localTime)
			{
				dt = DateTime.Now.ToString("MMddyy");
				tm = DateTime.Now.ToString("HHmmss");
			}
			else
			{
				dt = DateTime.UtcNow.ToString("MMddyy");
				tm = DateTime.UtcNow.ToString("HHmmss");
			}
			strParams[0] = dt;
			strParams[1] = tm;
			_isSuccessful = IxvotiaUsbXpressCmds.SendClockCmd(_device.DeviceHandle, strParams);
			await Task.Delay(2500);

			// Set, along with the status text, after the 2.5 second wait whether or not the send
			// succeeded.
			_isResetScheduled = true;
			_connectionStatus = "Time and Date sent at " + DateTime.Now;

			return _isSuccessful;
		}

		/// <summary>
		/// Sends the test command twice 1.25 seconds apart, so only the second result is returned,
		/// then waits five 12.5 second delays, 62.5 seconds in total.
		/// </summary>
		public async Task<bool> SendTestAsync()
		{
			try
			{
				_isSuccessful = IxvotiaUsbXpressCmds.SendTestCmd(_device.DeviceHandle);
				await Task.Delay(1250);
				_isSuccessful = IxvotiaUsbXpressCmds.SendTestCmd(_device.DeviceHandle);
				await Task.Delay(12500); //Wait till mod is complete
				await Task.Delay(12500); //Wait till mod is complete
				await Task.Delay(12500); //Wait till mod is complete
				await Task.Delay(12500); //Wait till mod is complete
				await Task.Delay(12500); //Wait till mod is complete
			}
			catch (Exception ex)
			{
				_errorMessage = ex.Message;
				_isSuccessful = false;
			}
			return _isSuccessful;
		}
		#endregion
	}
}
