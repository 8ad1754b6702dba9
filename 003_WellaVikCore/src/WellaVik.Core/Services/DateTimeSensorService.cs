/*
 * Holds the receiver's clock and sensor readings in a data object and polls them on a background
 * worker. StartReading starts a worker that, every 250 ms, starts the injected read command and
 * reports progress; the progress handler recomputes the PC time zone string. The reading
 * properties pass straight through to the data object, which is bound to the device when one is
 * connected and otherwise filled with zeroed placeholder strings. StopReading, which also runs
 * when the worker completes, requests cancellation only once per start.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using MvvmCross.Commands;

using WellaVik.Core.Models;

/* NOTES: On backgroundworker vs task processing.  The can clock performs read very
     quickly in Task background thread.  But the Usb_XpressDevice is not a light
     weight process and sometimes conflicts with itself by allowing two access
     requests at the same time from reads etc from different threads.
     Because of this use a background worker to read the sensors at a
     maximum .25 second delay.  This resolves the multithread access issue.
 */
namespace WellaVik.Core.Services
{
    class DateTimeSensorService
    {
        //------------------------------------------------------------------------------------
        // Private Class Members
        //------------------------------------------------------------------------------------
        private bool   _isClockRunning;
        /// <summary>
        /// Defaults to true; it is passed to each read and, when false, makes the progress handler
        /// report a zone of " 00".
        /// </summary>
        private bool   _isUsingLocalPcDateTime = true;
        
        /// <summary>
        /// Stays null until the worker reports its first progress.
        /// </summary>
        private string _pcTimeZone;

        private BackgroundWorker _ReadTimeAndSensorDataWorker;

        /// <summary>
        /// Set once by a constructor and started on every worker pass.
        /// </summary>
        private readonly IMvxAsyncCommand _readTimeAndSensorDataAsyncCmd = null;

        private readonly IxvotiaRecSensorAndTimeData_UsbXpress _recDateTime = null;
        //------------------------------------------------------------------------------------
        // Public class properties
        //------------------------------------------------------------------------------------
        public bool IsUsingLocalPcTime
        {
            get { return _isUsingLocalPcDateTime; }
            set { _isUsingLocalPcDateTime = value; }
        }

        public bool IsGpsSyncActive
        {
            get { return _recDateTime.IsGpsSyncActive; }
        }

        public bool IsResetScheduled
        {
            get { return _recDateTime.IsResetScheduled; }
        }

        public string ConnectionStatusString
        {
            get { return _recDateTime.ConnectionStatusString; }
        }

        public string RecBatteryUsage
        {
            get { return _recDateTime.RecBatteryUsage; }
        }

        public string RecDate
        {
            get { return _recDateTime.RecDate; }
        }

        public string RecPressure
        {
            get { return _recDateTime.RecPressure; }
        }

        public string RecPressureOffset
        {
            get { return _recDateTime.RecPressureOffset; }
        }

        public string RecTemperature
        {
            get { return _recDateTime.RecTemperature; }
        }

        public string RecTemperatureOffset
        {
            get { return _recDateTime.RecTemperatureOffset; }
        }

        public string RecTilt
        {
            get { return _recDateTime.RecTilt; }
        }

        public string RecTime
        {
            get { return _recDateTime.RecTime; }
        }

        public string RecVoltage
        {
            get { return _recDateTime.RecVoltage; }
        }

        public string PcDate
        {
            get { return _recDateTime.PcDateOfRetrieval; }
        }

        public string PcTime
        {
            get { return _recDateTime.PcTimeOfRetrieval; }
        }

        public string PcTimeZone
        {
            get { return _pcTimeZone;  }
        }
        //--------------------------------------------------------------------------------
        // DateTimeSensorService Public Methods
        //--------------------------------------------------------------------------------
        public DateTimeSensorService(IMvxAsyncCommand ReadTimeAndSensorDataAsyncCommand, IxvotiaDevice device)
        {
            _readTimeAndSensorDataAsyncCmd = ReadTimeAndSensorDataAsyncCommand;

            // Only a connected device gets a data object built from it; otherwise placeholder
            // strings give the properties display text before any read.
            if (device.IsConnected)
            {
                _recDateTime = new IxvotiaRecSensorAndTimeData_UsbXpress(device);
            }
            else
            {
                _recDateTime = new IxvotiaRecSensorAndTimeData_UsbXpress()
                {
                     RecDate= "00/00/00",
                     RecTime= "00:00:00",
                     RecVoltage=" 0.00",
                     RecPressure="  0.0",
                     RecTemperature="  0.0",
                     RecTilt="  0",
                     RecBatteryUsage="      0"
                };
            }

            // Both flags start false whichever branch built the data object.
            _recDateTime.IsResetScheduled = false;
            _recDateTime.IsGpsSyncActive = false;

        }
        //--------------------------------------------------------------------------------
        public DateTimeSensorService(IMvxAsyncCommand ReadTimeAndSensorDataAsyncCommand)
        {
            // The device-less form always uses the zeroed placeholders, the same as the
            // disconnected branch of the other constructor.
            _readTimeAndSensorDataAsyncCmd = ReadTimeAndSensorDataAsyncCommand;
            _recDateTime = new IxvotiaRecSensorAndTimeData_UsbXpress()
            {
                RecDate = "00/00/00",
                RecTime = "00:00:00",
                RecVoltage = " 0.00",
                RecPressure = "  0.0",
                RecTemperature = "  0.0",
                RecTilt = "  0",
                RecBatteryUsage = "      0"
            };

            _recDateTime.IsResetScheduled = false;
            _recDateTime.IsGpsSyncActive = false;
        }
        //--------------------------------------------------------------------------------
        public async Task GetRecDateTimeAsync()
        {
            // Passes the current IsUsingLocalPcTime value, so changing that property affects the
            // next read.
            await _recDateTime.GetSensorAndTimeDataAsync(_isUsingLocalPcDateTime);
        }

        public async Task SendRecDateTimeAsync(bool isUsingLocalTime)
        {
            // Uses its own argument rather than the IsUsingLocalPcTime field.
            await _recDateTime.SendClockAsync(isUsingLocalTime);
        }

        public async Task SendTestAsync()
        {
            // Status text and the GPS flag are set before the await so readers see them while the
            // test runs; the reset flag is raised only after SendTestAsync completes.
            _recDateTime.ConnectionStatusString = "Running system checks and looking for GPS, please wait...";
            _recDateTime.IsGpsSyncActive = true;
            await _recDateTime.SendTestAsync();

            _recDateTime.IsResetScheduled = true;
        }
        //--------------------------------------------------------------------------------
        // NOTE:  Using background worker for thread safety
        private void ReadTimeAndSensorData_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            do
            {
                // Sleeps first, so the first read starts about 250 ms after StartReading.
                Thread.Sleep(250);
                // Formats the UTC clock as two-digit month/day/year and as 24-hour time for the
                // progress payload.
                var timeStr = DateTime.UtcNow.ToString("MM/dd/yy");
                var pcTimeStr = DateTime.UtcNow.ToString("HH:mm:ss");
             
                // The task from ExecuteAsync is not awaited, so the loop moves on without waiting
                // for the read to finish.
                _readTimeAndSensorDataAsyncCmd.ExecuteAsync();
               
                // Reports progress 50 with a tuple of the two strings and the fixed "NA", "NA" and
                // "180"; the progress handler shown here does not read this payload.
                _ReadTimeAndSensorDataWorker.ReportProgress(50, new Tuple<string, string, string, string, string>
                    (timeStr, "NA", "NA", "180", pcTimeStr));

            } while (!_ReadTimeAndSensorDataWorker.CancellationPending);
        }
        //--------------------------------------------------------------------------------
        private void ReadTimeAndSensorData_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopReading();
        }
        //--------------------------------------------------------------------------------
        private void ReadTimeAndData_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Example: a base offset of -5 hours during daylight saving gives -4, formatted as
            // "-04"; with local time off the zone stays 0 and formats as " 00".
            var timeZone = 0;
            var zone = TimeZoneInfo.Local.BaseUtcOffset;

            if (_isUsingLocalPcDateTime)
            {
                timeZone = zone.Hours;
                // Adds one hour while daylight saving is in effect; only whole hours of the offset
                // are used, so the minutes of a half-hour zone are dropped.
                if (TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now)) timeZone++;
            }

            _pcTimeZone = string.Format("{0,3:D2}", timeZone);
        }
        //--------------------------------------------------------------------------------
        public void StartReading()
        {
            // Each call creates a new worker and replaces the field, which StopReading and the
            // work loop then use.
            _ReadTimeAndSensorDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            _ReadTimeAndSensorDataWorker.DoWork += ReadTimeAndSensorData_WorkerDoWork;
            _ReadTimeAndSensorDataWorker.ProgressChanged += ReadTimeAndData_WorkerProgressChanged;
            _ReadTimeAndSensorDataWorker.RunWorkerCompleted += ReadTimeAndSensorData_WorkerCompleted;

            _ReadTimeAndSensorDataWorker.RunWorkerAsync();

            _isClockRunning = true;
        }
        //--------------------------------------------------------------------------------
        public void StopReading()
        {
            // The guard makes repeat calls, and the call from the completed handler after a stop,
            // do nothing.
            if (_isClockRunning)
            {
                _ReadTimeAndSensorDataWorker.CancelAsync();
                _isClockRunning = false;
            }
        }
    }
}
