/*
 * Drives a connected receiver. It reads the configuration, opens a LogFileService, then runs a
 * background loop that fires one caller-supplied command each pass. The sensor flag wins over the
 * history flag, which wins over the log-data flag. Most getters pass through values cached in
 * three USB data objects. StartLoggingInput begins the sequence, and the Start/Stop service
 * methods switch which command the loop fires by setting flags and swapping commands.
 * StopReadingLogData cancels the loop, closes the log file and runs the stop command.
 */
using MvvmCross.Commands;
using WellaVik.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;


namespace WellaVik.Core.Services
{
    public class LogDataService
    {
        /// <summary>
        /// True from StartReadingLogData until the first StopReadingLogData, so cancellation and
        /// file closing happen once per start.
        /// </summary>
        private bool _isLogging;
        private bool _isUsingGps;
        private bool _needConfigData;
        private bool _needHistoryData ;
        private bool _needLogData;
        private bool _needSensorData;
        private string _errorMessage;
        private BackgroundWorker _ReadLogDataWorker;

        private readonly IxvotiaAudio _audio = new IxvotiaAudio();

        /// <summary>
        /// Set by StartHistoryService and StopHistoryServiceAsync; the loop reads it on every pass,
        /// so a swap takes effect on the next pass.
        /// </summary>
        private IMvxAsyncCommand _getHistoryDataAsyncCmd = null;
        private readonly IMvxAsyncCommand _getLogDataAsyncCmd = null;
        private IMvxAsyncCommand _getSensorDataAsyncCmd = null;
        private readonly IMvxAsyncCommand _startLoggingAsyncCmd = null;
        private readonly IMvxAsyncCommand _stopLoggingAsyncCmd = null;
        
        private LogFileService _logFileService;

        private readonly IxvotiaReclogdata_UsbXpress _logTagData;
        private readonly IxvotiaRecSensorAndTimeData_UsbXpress _recDateTime;
        private readonly IxvotiaConfig_UsbXpress _configData;
        private readonly IxvotiaDevice _device;

               
        /// <summary>
        /// Each read builds a new command wrapping InitiateLogFileServiceAsync.
        /// </summary>
        private IMvxAsyncCommand InitiateLogFileServiceAsyncCmd
        {
            get { return new MvxAsyncCommand(InitiateLogFileServiceAsync); }
        }

        /// <summary>
        /// Each read builds a new command that only reads sensor and time data; the Stop service
        /// methods store it in place of the caller's command.
        /// </summary>
        private IMvxAsyncCommand GetDummyAsyncCommand
        {
            get { return new MvxAsyncCommand(DummyDataReadAsync); }
        }

        /// <summary>
        /// This and the next two properties read _logFileService, which is null until
        /// InitiateLogFileServiceAsync creates it, so reading them earlier throws
        /// NullReferenceException.
        /// </summary>
        public bool IsUsingLogFiles
        {
            get { return _logFileService.IsUsingLogFiles; }
        }

        public bool IsUsingGpsData
        {
            get { return _logFileService.IsAppendingGpsData; }
        }

        public bool IsWritingLogBuffer
        {
            get { return _logFileService.IsWritingLogBuffer; }
            set {_logFileService.IsWritingLogBuffer = value;}
        }

        public bool NeedConfigData
        {
            get { return _needConfigData; }
            set { _needConfigData = value; }
        }

        public bool NeedHistoryData
        {
            get { return _needHistoryData; }
            set { _needHistoryData = value; }
        }

        public bool NeedLogData
        {
            get { return _needLogData; }
            set { _needLogData = value; }
        }

        public bool NeedSensorData
        {
            get { return _needSensorData; }
            set { _needSensorData = value; }
        }

        public string DetectsLastHr
        {
            get { return _logTagData.DetectionsLastHour; }
        }

        public string DetectsSinceStartup
        {
            get { return _logTagData.DetectionsSinceStartUp; }
        }

        public string DspVer
        {
            get { return _configData.DSPVer; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string RecBatteryUsage
        {
            get { return _logTagData.BatteryUsage; }
        }

        /// <summary>
        /// Before any detection exists the time of arrival is shown; once the detection list has at
        /// least one entry, the time taken from detections is shown.
        /// </summary>
        public string RecDateTime
        {
            get {
                if (Detections.Count == 0)
                {
                    return _logTagData.TimeOfArrival;
                }

                return _logTagData.RecDateTimeFromDet ;
            }
        }

        public string RecDate
        {
            get { return _recDateTime.RecDate; }
        }

        public string RecErrorStatusDescription
        {
            get { return _logTagData.ErrorStatus; }
        }


        /// <summary>
        /// Builds the firmware text from three config values; for example model "3001", flavor "A"
        /// and version "1.2" give "SR3001 A Firmware v1.2".
        /// </summary>
        public string RecFirmwareVer
        {
            get
            {
                return "SR" + _configData.RecModel + " " + _configData.RecModelFlavor + " Firmware v" + _configData.SupervisoryVer;
            }
        }

        public string RecPressure
        {
            get { return _recDateTime.RecPressure; }
        }

        public string RecTemperature
        {
            get { return _recDateTime.RecTemperature; }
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

        public IxvotiaAudio Audio
        {
            get { return _audio; }
        }

        public IxvotiaSensorData SensorData
        {
            get { return _logTagData.CurSensorReading; }
        }

        public List<IxvotiaDetection> Detections
        {
            get { return _logTagData.Detections; }
        }


        /// <summary>
        /// The three commands serve the loop's log-data read, the start of logging, and stopping.
        /// With a connected device, the data objects read from it. Otherwise they are given zeroed
        /// display strings so the getters still return text, and _configData stays null.
        /// </summary>
        public LogDataService(IMvxAsyncCommand GetLogDataAsyncCommand, IMvxAsyncCommand RefreshLoggingAsyncCommand,
            IMvxAsyncCommand StopLoggingAsyncCommand, IxvotiaDevice device, bool isUsingGps, string AudioMaxFreq, string AudioMinFreq)
        {
            _getLogDataAsyncCmd = GetLogDataAsyncCommand;
            _startLoggingAsyncCmd = RefreshLoggingAsyncCommand;
            _stopLoggingAsyncCmd = StopLoggingAsyncCommand;
            _device = device;
            _isUsingGps = isUsingGps;
            _audio.AudioMaxFrequencyAllowed = AudioMaxFreq;
            _audio.AudioMinFrequencyAllowed = AudioMinFreq;
            NeedConfigData = true;

            if (device.IsConnected)
            {
                _recDateTime = new IxvotiaRecSensorAndTimeData_UsbXpress(device);
                _logTagData = new IxvotiaReclogdata_UsbXpress(device);
                _configData = new IxvotiaConfig_UsbXpress(device);
            }
            else
            {
                _recDateTime = new IxvotiaRecSensorAndTimeData_UsbXpress()
                {
                    RecDate = "00/00/00",
                    RecTime = "00:00:00",
                    RecVoltage =  " 0.00" ,
                    RecPressure = "  0.0" ,
                    RecTemperature = "  0.0",
                    RecTilt = "  0",
                    RecBatteryUsage = "      0"
                };
                _logTagData = new IxvotiaReclogdata_UsbXpress()
                {
                    DetectionsSinceStartUp = "    0",
                    DetectionsLastHour = "    0"
                };
            }
        }

        /// <summary>
        /// Does nothing without a connected device. The initiate command is fired without being
        /// awaited, so the read loop starts while configuration is still being read.
        /// </summary>
        public void StartLoggingInput()
        {
            if (_device.IsConnected)
            {
                InitiateLogFileServiceAsyncCmd.ExecuteAsync(null);
                StartReadingLogData();
            }
        }

        

        /// <summary>
        /// Reads the configuration before storing the command and setting the flag, so the loop
        /// switches to history reads only after that read finishes; a set sensor flag still takes
        /// priority.
        /// </summary>
        public async Task StartHistoryService(IMvxAsyncCommand GetHistoryDataAsyncCmd)
        {
            await _configData.GetConfigAsync();
            _getHistoryDataAsyncCmd = GetHistoryDataAsyncCmd;
            _needHistoryData = true;
        }

        public async Task StartSensorService(IMvxAsyncCommand GetSensorDataAsyncCmd)
        {
            await _configData.GetConfigAsync();
            _getSensorDataAsyncCmd = GetSensorDataAsyncCmd;
            _needSensorData = true;
        }

        /// <summary>
        /// Buffers only when log files are enabled in the loaded settings, pairing the detection
        /// with the current sensor reading.
        /// </summary>
        public void UpdateLogBuffer(IxvotiaDetection detect, bool isUsingGps)
        {
            if (IsUsingLogFiles)
            {
                _logFileService.UpdateLogBuffer(detect, SensorData, isUsingGps);
            }
        }

        /// <summary>
        /// Clearing the flag makes the loop fall back to sensor or log-data reads; the stored
        /// sensor-read command runs only if NeedHistoryData is set true again.
        /// </summary>
        public async Task StopHistoryServiceAsync()
        {
            _getHistoryDataAsyncCmd = GetDummyAsyncCommand;
            _needHistoryData = false;
            await _logTagData.RefreshTagLogDataAsync();
        }

        public async Task StopSensorServiceAsync()
        {
            _getSensorDataAsyncCmd = GetDummyAsyncCommand;
            _needSensorData = false;
            await _logTagData.RefreshTagLogDataAsync();
        }

        

        private async Task DummyDataReadAsync()
        {
            await _recDateTime.GetSensorAndTimeDataAsync(true);
        }

        

        /// <summary>
        /// Runs the start-logging command, reads the configuration, waits 250 ms, and then builds
        /// LogFileService from the serial number and versions just read. Only after that does it
        /// leave config mode. The GPS flag is taken from the saved settings and replaces the
        /// constructor's value. _needLogData is set last, so log-data reads begin only after setup.
        /// </summary>
        public async Task InitiateLogFileServiceAsync()
        {
            await _startLoggingAsyncCmd.ExecuteAsync(null); 
            await _configData.GetConfigAsync();
            // Thread.Sleep blocks the current thread for 250 ms instead of yielding it.
            Thread.Sleep(250);
            _logFileService = new LogFileService(_device.DeviceSerialNum, DspVer, RecFirmwareVer);
            await _configData.ExitConfigAsync();

            _needConfigData = false;
            _isUsingGps = _logFileService.IsAppendingGpsData;

            if (IsUsingLogFiles)
            {
                _logFileService.LogFileInit();
            }

            _needLogData = true;
        }

        public async Task GetHistoryDataAsync()
        {
            await _logTagData.GetHistoryDataAsync() ;
        }

        public async Task GetLogDataAsync()
        {
            await _logTagData.GetTagDataAsync();
        }

        public async Task GetSensorDataAsync()
        {
            await _recDateTime.GetSensorAndTimeDataAsync(true) ;
        }

        public async Task PlayToneAsync(string signalstrength, int freq)
        {
            await _audio.PlayToneAsync(signalstrength, freq);
        }

        public async Task RefreshAsync()
        {
            await _logTagData.RefreshTagLogDataAsync();
        }

        public async Task StopLoggingAsync()
        {
            await _logTagData.StopTagLogDataAsync();
        }

        #region BackGroundWorker

        /// <summary>
        /// After a 1.5 s start delay, each pass sleeps 150 ms and fires at most one command, chosen
        /// sensor, then history, then log data. Commands are fired without being awaited, so a slow
        /// read can overlap the next pass. Cancellation is checked at the end of each pass. An
        /// exception is stored in _errorMessage and the loop carries on.
        /// </summary>
        private void ReadLogData_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(1500);

            // Placeholder text shown until a detection supplies a time.
            _logTagData.RecDateTimeFromDet = "wait...";

            while (true)
            {
                try
                {
                    Thread.Sleep(150);

                    if (NeedSensorData)
                    {
                        _getSensorDataAsyncCmd?.ExecuteAsync(null);
                    }

                    else if (NeedHistoryData)
                    {
                        _getHistoryDataAsyncCmd?.ExecuteAsync(null);
                    }

                    else if (NeedLogData)
                    {
                        _getLogDataAsyncCmd?.ExecuteAsync(null);
                    }

                    if (_ReadLogDataWorker.CancellationPending)
                    {
                        break;
                    }
                }
                catch (Exception x)
                {
                    _errorMessage = x.Message;
                }
            }
        }

        /// <summary>
        /// Runs after the loop breaks on cancellation. By then _isLogging is false, so only the
        /// stop command runs again.
        /// </summary>
        private void ReadLogData_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopReadingLogData();
        }

        private void ReadLogData_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Clears the detection time, then creates a new worker on every call and wires its
        /// handlers before starting it.
        /// </summary>
        public void StartReadingLogData()
        {
            _logTagData.RecDateTimeFromDet = "";
            _ReadLogDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            _ReadLogDataWorker.DoWork += ReadLogData_WorkerDoWork;
            _ReadLogDataWorker.ProgressChanged += ReadLogData_WorkerProgressChanged;
            _ReadLogDataWorker.RunWorkerCompleted += ReadLogData_WorkerCompleted;

            _ReadLogDataWorker.RunWorkerAsync();
            _isLogging = true;
        }

        /// <summary>
        /// CancelAsync only requests a stop, and the loop exits after its current pass. The stop
        /// command runs whether or not logging was started.
        /// </summary>
        public void StopReadingLogData()
        {
            if (_isLogging) {
                 _ReadLogDataWorker.CancelAsync();
                _isLogging = false;
                _logFileService?.CloseLogFile(); // null while the unawaited log file start has not finished
            }

            _stopLoggingAsyncCmd.ExecuteAsync(null);
        }
        #endregion
    }
}
