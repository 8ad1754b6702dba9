using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixvotia.NetFramework_Lib;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.ViewModels;
using WellaVik.Core.Models;
using WellaVik.Core.Services;

namespace WellaVik.Core.ViewModels
{
    /// <summary>
    /// Loggin view model.
    /// </summary>
    public class LoggingViewModel : MvxViewModel<IxvotiaDevice>
    {
        /// <summary>
        /// Drives the on/off alternation of the flashing status line in TickTimer.
        /// </summary>
        bool _isOddSec = true;
        bool _isAudible;
        bool _isPlayingTone;
        bool _isRetrievingGpsData;
        bool _isRefreshingLogData;
        bool _isRetrievingLogData;
        bool _isStoppingLogData;
        bool _isSummarizingData;
        bool _isUsingLogFile;

        int _playFreq;

        string _avePeriod;
        string _errorMessage;
        string _logDataView = "Single Detections";
        string _logFileName;
        /// <summary>
        /// Stage marker that is appended to error messages after " Diag:". Methods set their own
        /// value on entry and as they progress.
        /// </summary>
        string _miles = "1_0";
        string _StatusMessageSave = "";

        Timer timer;

        StringBuilder _currentDetectionStatus = new StringBuilder("No connection data");
        StringBuilder _recCode = new StringBuilder("????");
        StringBuilder _recCrc = new StringBuilder("??");
        StringBuilder _recFrequency = new StringBuilder("???.???");
        StringBuilder _recSignalStrength = new StringBuilder("???");
        StringBuilder _recThreshold = new StringBuilder("???");
        StringBuilder _recTimeOfArrival = new StringBuilder("??/??/?? ??:??:??");

        LogDataService _logService;
        LogMessageService _logMsgService;
        IxvotiaDevice _device;
        IxvotiaRealTimeFilterInfo _filterInfo;
        IxvotiaRegistryParams _registryParams;
        readonly IMvxNavigationService _navigationService;
        readonly bool _isLogErr;

        ObservableCollection<IxvotiaCodeView> _codes = new ObservableCollection<IxvotiaCodeView>();
        /// <summary>
        /// Held for every change this class makes to TagDetections, and also handed to
        /// EnableCollectionSync together with _codes.
        /// </summary>
        readonly object _codeLock = new object();

        #region GPS_Additions
        bool _isUsingGps;
        bool _isStoppingGpsData;
        bool _isGpsErr = true;
        string _gpsBaud;
        string _gpsComPort;
        GpsSerialInputService _gpsInputService;
        IxvotiaReceiverGpsRetrieval _gpsConnectionData;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingViewModel"/> class.
        /// </summary>
        /// <param name="navigationService">Navigation service.</param>
        public LoggingViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Prepare the specified device.
        /// </summary>
        /// <param name="device">Device.</param>
        public override void Prepare(IxvotiaDevice device)
        {
            _miles = "1_1_0";
            _device = device;
            _logMsgService = new LogMessageService();

            // First tick after 1400 ms, then every 500 ms. TickTimer reads _logMsgService, which
            // is why that is created first. StopLoggingDataAsync stops the timer.
            timer = new Timer(TickTimer, null, 1400, 500);

            //below sets up filter info
            _filterInfo = new IxvotiaRealTimeFilterInfo();
            _logMsgService.LogStatus = "Reading Registry";
            RaisePropertyChanged(()=> LogErrorStatus);

            // Must run before the GPS retrieval object and the log service are built. It sets
            // _gpsBaud, _gpsComPort and _isUsingGps, and it fills _registryParams, whose audio
            // limits LogDataService takes. It also writes into _filterInfo, so _filterInfo has to
            // exist first.
            LoadSavedRegistryParametersForLogging();

            _miles = "1_1_100";
            _gpsConnectionData = new IxvotiaReceiverGpsRetrieval(_gpsBaud, _gpsComPort, _isUsingGps);
            RaisePropertyChanged(()=> GpsBaudRate);
            RaisePropertyChanged(()=> GpsPort);

            _miles = "1_1_200";
            if (_isUsingGps)
            {
                _logMsgService.LogStatus = "Connecting to GPS";
                RaisePropertyChanged(()=> LogErrorStatus);
                _gpsConnectionData.ComPort = _gpsComPort;
            }

            //We pass our async logging commands to the _gpsInputService object,
            //so that we can update the GPS spot on the screen independently of
            //flags retreival.
            _gpsInputService = new GpsSerialInputService(GetGpsDataAsyncCommand, StartGpsDataMonitorAsyncCommand, StopGpsDataMonitorAsyncCommand, _gpsConnectionData);


            _logService = new LogDataService(GetLogDataAsyncCommand, LoggingRefreshAsyncCommand, StopLoggingAsyncCommand, device, _isUsingGps, _registryParams.AudioMaxFreqString, _registryParams.AudioMinFreqString);
            NetWrapper.EnableCollectionSync(_codes, _codeLock);
            _logService.NeedHistoryData = false;
            _logService.NeedSensorData = false;

            // Logging starts here only if the device is already connected.
            if (device.IsConnected)
            {
                _logMsgService.LogStatus = "Starting Log";
                _logService.StartLoggingInput();
            }
        }

        #region Commands

        /// <summary>
        /// Gets the audio settings async command.
        /// </summary>
        /// <value>The audio settings async command.</value>
        public IMvxAsyncCommand AudioSettingsAsyncCommand =>
            new MvxAsyncCommand(AudioSettingsAsync);

        /// <summary>
        /// Gets the close logging async command.
        /// </summary>
        /// <value>The close logging async command.</value>
        public IMvxAsyncCommand CloseLoggingAsyncCommand =>
            new MvxAsyncCommand(GoBack);

        /// <summary>
        /// Gets the filter settings async command.
        /// </summary>
        /// <value>The filter settings async command.</value>
        public IMvxAsyncCommand FilterSettingsAsyncCommand =>
            new MvxAsyncCommand(FilterSettingsAsync);

        /// <summary>
        /// Gets the get log data async command.
        /// </summary>
        /// <value>The get log data async command.</value>
        public IMvxAsyncCommand GetLogDataAsyncCommand =>
            new MvxAsyncCommand(AddTagsToFullDataGridAsync, CanExecuteReadLogData);

        /// <summary>
        /// Gets the history async command.
        /// </summary>
        /// <value>The history async command.</value>
        public IMvxAsyncCommand HistoryAsyncCommand =>
            new MvxAsyncCommand(HistoryAsync);

        /// <summary>
        /// Gets the logging refresh async command.
        /// </summary>
        /// <value>The logging refresh async command.</value>
        public IMvxAsyncCommand LoggingRefreshAsyncCommand =>
            new MvxAsyncCommand(LoggingRefreshAsync);

        /// <summary>
        /// Gets the log settings async command.
        /// </summary>
        /// <value>The log settings async command.</value>
        public IMvxAsyncCommand LogSettingsAsyncCommand =>
            new MvxAsyncCommand(LogSettingsAsync);

        /// <summary>
        /// Gets the stop logging async command.
        /// </summary>
        /// <value>The stop logging async command.</value>
        public IMvxAsyncCommand StopLoggingAsyncCommand =>
            new MvxAsyncCommand(StopLoggingDataAsync);

        /// <summary>
        /// Gets the toggle data view async command.
        /// </summary>
        /// <value>The toggle data view async command.</value>
        public IMvxAsyncCommand ToggleDataViewAsyncCommand =>
            new MvxAsyncCommand(ChangeDataViewAsync);

        /// <summary>
        /// Gets the sensor status async command.
        /// </summary>
        /// <value>The sensor status async command.</value>
        public IMvxAsyncCommand SensorStatusAsyncCommand =>
            new MvxAsyncCommand(SensorStatusAsync);
        #endregion

        #region Properties
        /// <summary>
        /// Gets the elapsed recorded time
        /// </summary>
        /// <value>The rec elapased time.</value>
        public string LogElapsedTime => _logMsgService.LogElapsedTime;

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is audible.
        /// </summary>
        /// <value><c>true</c> if is audible; otherwise, <c>false</c>.</value>
        public bool IsAudible
        {
            get { return _isAudible; }
            private set
            {
                SetProperty(ref _isAudible, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is summarizing data.
        /// </summary>
        /// <value><c>true</c> if is summarizing data; otherwise, <c>false</c>.</value>
        public bool IsSummarizingData
        {
            get { return _isSummarizingData; }
            private set
            {
                SetProperty(ref _isSummarizingData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether log file field is visible.
        /// </summary>
        /// <value><c>true</c> if is log file visible; otherwise, <c>false</c>.</value>
        public bool IsLogFileVisible
        {
            get { return _isUsingLogFile; }
            private set
            {
                SetProperty(ref _isUsingLogFile, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether history data grid is refreshing.
        /// </summary>
        /// <value><c>true</c> if is refreshing log data; otherwise, <c>false</c>.</value>
        public bool IsRefreshingLogData
        {
            get { return _isRefreshingLogData; }
            private set
            {
                SetProperty(ref _isRefreshingLogData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is retrieving log data.
        /// </summary>
        /// <value><c>true</c> if is retrieving log data; otherwise, <c>false</c>.</value>
        public bool IsRetrievingLogData
        {
            get { return _isRetrievingLogData; }
            private set
            {
                SetProperty(ref _isRetrievingLogData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is stopping log data.
        /// </summary>
        /// <value><c>true</c> if is stopping log data; otherwise, <c>false</c>.</value>
        public bool IsStoppingLogData
        {
            get { return _isStoppingLogData; }
            private set
            {
                SetProperty(ref _isStoppingLogData, value);
            }
        }

        /// <summary>
        /// Gets or sets the sound play frequency.
        /// </summary>
        /// <value>The play freq.</value>
        public int PlayFreq
        {
            get { return _playFreq; }
            set { SetProperty(ref _playFreq, value); }
        }

        /// <summary>
        /// Gets or sets the average.
        /// </summary>
        /// <value>The average.</value>
        public string Average
        {
            get { return _avePeriod; }

            set { SetProperty(ref _avePeriod, value); }
        }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        public StringBuilder Code
        {
            get { return _recCode; }

            set { SetProperty(ref _recCode, value); }
        }

        /// <summary>
        /// Gets the current code.
        /// </summary>
        /// <value>The current code.</value>
        public StringBuilder CurrentCode => _recCode;
        
        /// <summary>
        /// Gets the current code crc.
        /// </summary>
        /// <value>The current code crc.</value>
        public StringBuilder CurrentCodeCrc => _recCrc;

        /// <summary>
        /// Gets the status of the CurrentDetectionStatus
        /// </summary>
        /// <value>The current detection status.</value>
        public StringBuilder CurrentDetectionStatus => this._currentDetectionStatus; 
        
        /// <summary>
        /// Gets the current frequency.
        /// </summary>
        /// <value>The current frequency.</value>
        public StringBuilder CurrentFrequency => _recFrequency;

        /// <summary>
        /// Gets the current full code. The entire tag code at once instead of only the tag code.
        /// </summary>
        /// <value>The current full code.</value>
        public string CurrentFullCode=> $"G72{CurrentCode}{CurrentCodeCrc}";

        /// <summary>
        /// Gets the current sig strength.
        /// </summary>
        /// <value>The current sig strength.</value>
        public StringBuilder CurrentSigStrength => _recSignalStrength; 

        /// <summary>
        /// Gets the current time of arrival.
        /// </summary>
        /// <value>The current time of arrival.</value>
        public StringBuilder CurrentTimeOfArrival => _recTimeOfArrival;

        /// <summary>
        /// Gets the current threshold.
        /// </summary>
        /// <value>The current threshold.</value>
        public StringBuilder CurrentThreshold => _recThreshold;

        /// <summary>
        /// Gets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage => _errorMessage;

        /// <summary>
        /// Gets or sets the full serial number.
        /// </summary>
        /// <value>The full serial number.</value>
        public string FullSerialNum
        {
            get { return _device.DeviceSerialNum; }
            set
            {
                // Writes through to the device object, so the change is seen by anything else
                // holding _device.
                if (_device.DeviceSerialNum != value)
                {
                    _device.DeviceSerialNum = value;
                    RaisePropertyChanged(()=> FullSerialNum);
                }
            }
        }
        
        /// <summary>
        /// Gets the log data view. The view that the user has selected. SingleDetections or Summarizing Data
        /// </summary>
        /// <value>The log data view.</value>
        public string LogDataView => _logDataView;

        /// <summary>
        /// Gets or sets the log error status.
        /// </summary>
        /// <value>The log error status.</value>
        public string LogErrorStatus
        {
            get { return _logMsgService.LogStatus; }
            set
            {
                // No notification is raised here. TickTimer raises LogErrorStatus on every tick.
                if (_logMsgService.LogStatus != value)
                {
                    _logMsgService.LogStatus = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the log file.
        /// </summary>
        /// <value>The name of the log file.</value>
        public string LogFileName
        {
            get { return _logFileName; }
            set
            {
                if (_logFileName != value)
                {
                    _logFileName = value;
                    RaisePropertyChanged(()=> LogFileName);
                }
            }
        }

        /// <summary>
        /// Gets the log start time.
        /// This is the start time of data recording, not when the user presses the logging button.
        /// </summary>
        /// <value>The log start time.</value>
        public string LogStartTime => _logMsgService.LogStartTime;

        /// <summary>
        /// Gets the rec date.
        /// </summary>
        /// <value>The rec date.</value>
        public string RecDate => _logService.RecDate;

        /// <summary>
        /// Gets the rec date time.
        /// </summary>
        /// <value>The rec date time.</value>
        public string RecDateTime => _logService.RecDateTime;       

        /// <summary>
        /// Gets the rec pressure.
        /// </summary>
        /// <value>The rec pressure.</value>
        public string RecPressure => _logService.RecPressure;

        /// <summary>
        /// Gets the rec time
        /// </summary>
        /// <value>The rec time</value>
        public string RecTime => _logService.RecTime;

        /// <summary>
        /// Gets or sets the tag detections.
        /// </summary>
        /// <value>The tag detections.</value>
        public ObservableCollection<IxvotiaCodeView> TagDetections
        {
            get
            {
                return _codes;
            }
            set
            {
                SetProperty(ref _codes, value);
            }
        }

        #region GPS Properties
        /// <summary>
        /// Gets the gps settings async command.
        /// </summary>
        /// <value>The gps settings async command.</value>
        public IMvxAsyncCommand GpsSettingsAsyncCommand =>
            new MvxAsyncCommand(GpsSettingsAsync);

        /// <summary>
        /// Gets the get gps data async command.
        /// </summary>
        /// <value>The get gps data async command.</value>
        public IMvxAsyncCommand GetGpsDataAsyncCommand =>
            new MvxAsyncCommand(GetGpsDataAsync, CanExecuteReadGpsData);

        /// <summary>
        /// Gets the stop gps data async command.
        /// </summary>
        /// <value>The stop gps data async command.</value>
        public IMvxAsyncCommand StopGpsDataMonitorAsyncCommand =>
            new MvxAsyncCommand(StopGpsDataMonitorAsync);

        /// <summary>
        /// Gets the start GPS data async command.
        /// </summary>
        /// <value>The start gps data async command.</value>
        public IMvxAsyncCommand StartGpsDataMonitorAsyncCommand =>
            new MvxAsyncCommand(StartGpsDataMonitorAsync);

        /// <summary>
        /// Gets a value indicating whether there is a gps error.
        /// </summary>
        /// <value><c>true</c> if is gps err; otherwise, <c>false</c>.</value>
        public bool IsGpsErr
        {
            get { return _gpsInputService.IsGpsErr; }
            private set
            {
                SetProperty(ref _isGpsErr, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is GPS visible.
        /// flips between the two div sections
        /// </summary>
        /// <value><c>true</c> if this <see cref="LoggingViewModel"/> is GPS visible; otherwise, <c>false</c>.</value>
        public bool IsGpsVisible
        {
            get { return _isUsingGps; }
            private set
            {
                SetProperty(ref _isUsingGps, value);
            }
        }

        /// <summary>
        /// Gets the LOG SETTINGS ERROR STATE... not logservice! different type of error.
        /// </summary>
        /// <value><c>true</c> if this <see cref="LoggingViewModel"/> is log error; otherwise, <c>false</c>.</value>
        public bool IsLogErr => _isLogErr;

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is retrieving gps data.
        /// </summary>
        /// <value><c>true</c> if is retrieving gps data; otherwise, <c>false</c>.</value>
        public bool IsRetrievingGpsData
        {
            get { return _isRetrievingGpsData; }
            private set
            {
                SetProperty(ref _isRetrievingGpsData, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="LoggingViewModel"/> is stopping GPS data.
        /// This is the wait state while we wait to stop gathering data.
        /// </summary>
        /// <value><c>true</c> if is stopping gps data; otherwise, <c>false</c>.</value>
        public bool IsStoppingGpsData
        {
            get { return _isStoppingGpsData; }
            private set
            {
                SetProperty(ref _isStoppingGpsData, value);
            }
        }

        public string GpsAcqTime
        {
            get 
            {
                if (!_gpsInputService.IsGpsLogging)
                    return "N/A";
                return _gpsInputService.GpsAcqTime;
            }
            set
            {
                if (_gpsInputService.GpsAcqTime != value)
                {
                    RaisePropertyChanged(()=> GpsAcqTime);
                }
            }
        } // Returns the UTC time coordinates are sampled at

        public string GpsBaudRate
        {
            get { return _gpsConnectionData.BaudRate; }
            set
            {
                if (_gpsConnectionData.BaudRate != value)
                {
                    // Keeps _gpsBaud in step with the retrieval object.
                    _gpsConnectionData.BaudRate = _gpsBaud = value;
                    RaisePropertyChanged(()=> GpsBaudRate);
                }
            }
        }
        public string GpsPort
        {
            get { return _gpsConnectionData.ComPort; }
            set
            {
                if (_gpsConnectionData.ComPort != value)
                {
                    // Keeps _gpsComPort in step with the retrieval object.
                    _gpsConnectionData.ComPort = _gpsComPort = value;
                    RaisePropertyChanged(()=> GpsPort);
                }
            }
        } // Holds Hardcoded COM Port byte-value from Registry

        /// <summary>
        /// Provides additional information on whats going on with the GPS
        /// </summary>
        /// <value>The misc info.</value>
        public string MiscInfo
        {
            get
            {
                string aReturnString = " ";
                if (_gpsInputService.IsUsingGps)
                {
                    aReturnString = _gpsInputService.GpsAdditionalInfo;
                }
                return aReturnString;
            }
        } // This has all the messages we will be logging that are not lat, long, or err

        public string GpsErr
        {
            get 
            {
                if (!_gpsInputService.IsUsingGps)
                {
                    return "GPS log function is disabled";
                }
                return _gpsInputService.GpsErr;
            }
        }// Holder string for all Gps Errors

        public string Latitude
        {
            get 
            {
                if (!_gpsInputService.IsGpsLogging)
                    return "N/A";
                return _gpsInputService.Latitude;
            }
            set
            {
                if (_gpsInputService.Latitude != value)
                {
                    RaisePropertyChanged(()=> Latitude);
                }
            }
        } // Latitude Holder String

        public string Longitude
        {
            get 
            {
                if (!_gpsInputService.IsGpsLogging)
                    return "N/A";
                return _gpsInputService.Longitude;
            }
            set
            {
                if (_gpsInputService.Longitude != value)
                {
                    RaisePropertyChanged(()=> Longitude);
                }
            }
        } // Longitude Holder String

        #endregion

        #endregion

        #region Private Methods
        private bool CanExecuteReadGpsData()
        {
            if (!IsRetrievingGpsData)
            {
                return true;
            }
            return false;
        }

        private bool CanExecuteReadLogData()
        {
            // Reading is blocked while a read or a refresh is in progress.
            if (!IsRetrievingLogData && !IsRefreshingLogData)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drives the detection display.
        /// </summary>
        /// <returns>The tags to full data grid async.</returns>
        private async Task AddTagsToFullDataGridAsync()
        {
            _miles = "1_4_0";
            try
            {
                // A refresh clears and restarts the list, so reading is skipped while it runs.
                if (IsRefreshingLogData)
                {
                    return;
                }
                _logMsgService.LogStatus = "Reading";
                IsRetrievingLogData = true;

                await _logService.GetLogDataAsync();
                _miles = "1_4_1000";
                _isUsingGps = _gpsConnectionData.IsUsingGps;

                // With nothing new, the arrival time shows the receiver's date and time, and the
                // status reads "No New Tags Detected". Otherwise the status is blanked.
                if (_logService.Detections.Count == 0)
                {
                    _recTimeOfArrival = new StringBuilder(_logService.RecDateTime);
                    _currentDetectionStatus = new StringBuilder("No New Tags Detected");

                    await RaisePropertyChanged(()=> CurrentTimeOfArrival);
                }
                else
                {
                    _currentDetectionStatus = new StringBuilder(" ");
                }

                // Each detection replaces the _rec* builders instead of editing them. After the
                // loop the Current* properties therefore show the last detection, and bindings see
                // it only through the notifications raised below.
                foreach (var detection in _logService.Detections)
                {
                    _recCode = new StringBuilder(detection.Code);
                    _recCrc = new StringBuilder(detection.Crc);
                    _recFrequency = new StringBuilder(detection.Freq);
                    _recTimeOfArrival = new StringBuilder(detection.Time);
                    _recSignalStrength = new StringBuilder(detection.Sig);
                    _recThreshold = new StringBuilder(detection.Thres);

                    // GPS position and acquisition time are put on the detection before
                    // UpdateLogBuffer, so the buffered record carries them.
                    if (_gpsConnectionData.IsUsingGps)
                    {
                        detection.Lat = Latitude;
                        detection.Long = Longitude;
                        detection.AcqTime = GpsAcqTime;
                    }

                    // Every detection is buffered, including code "ffff". That code is only kept
                    // out of the display list.
                    _logService.UpdateLogBuffer(detection, _gpsConnectionData.IsUsingGps);
                    _miles = "1_4_3000";

                    if (Code.ToString() != "ffff")
                    {
                        if (_isSummarizingData)
                        {
                            _miles = "1_4_3100";
                            UpdateTagForSum(_recCode.ToString());
                        }
                        else
                        {
                            _miles = "1_4_3200";
                            UpdateSingleTag(_recCode.ToString());
                        }
                        _miles = "1_4_4000";
                    }
                }

                _logMsgService.LogStatus = "";
                _miles = "1_4_5000";
                // Cleared after processing, and in the catch as well, so the next poll does not
                // handle the same detections again.
                _logService.Detections.Clear();
                IsRetrievingLogData = false;
                _miles = "1_4_5100";

                // Code reads _recCode, so this tests the last detection of the batch.
                if (Code.ToString() != "ffff")
                {
                    await RaisePropertyChanged(()=> CurrentCode);
                    await RaisePropertyChanged(()=> CurrentCodeCrc);
                    await RaisePropertyChanged(() => CurrentFullCode);
                    await RaisePropertyChanged(()=> CurrentSigStrength);
                    await RaisePropertyChanged(()=> CurrentFrequency);
                    await RaisePropertyChanged(()=> CurrentThreshold);
                    await RaisePropertyChanged(()=> CurrentTimeOfArrival);
                }
            }
            catch (Exception ex)
            {
                // _miles holds the last stage reached, for example "1_4_3100" while summarizing,
                // which shows where the failure happened.
                _errorMessage = ex.Message + " Diag:" + _miles;
                _logService.Detections.Clear();
                IsRetrievingLogData = false;
            }
        }

        /// <summary>
        /// Handles showing the Audible Tag Settings.
        /// </summary>
        /// <returns>The settings async.</returns>
        private async Task AudioSettingsAsync()
        {
            _miles = "1_4_0";

            await _navigationService.Navigate<AudioSettingsViewModel, IxvotiaAudio>(_logService.Audio);

            _miles = "1_4_1";
        }

        /// <summary>
        /// Handles shoying the filter settings.
        /// </summary>
        /// <returns>The settings async.</returns>
        private async Task FilterSettingsAsync()
        {
            _miles = "1_5_0";
            await _navigationService.Navigate<FilterSettingsViewModel, IxvotiaRealTimeFilterInfo>(_filterInfo);
            _miles = "1_5_1";
        }

        /// <summary>
        /// Gets the gps data async.
        /// </summary>
        /// <returns>The gps data async.</returns>
        private async Task GetGpsDataAsync()
        {
            _miles = "1_6_0";
            _logMsgService.LogStatus = "Getting GPS";
            IsRetrievingGpsData = true;

            await _gpsInputService.GetGpsDataAsync();

            IsRetrievingGpsData = false;
        }

        private async Task GoBack()
        {
            _miles = "1_7_0";
            // Logging is stopped first, which also stops the timer. Reading and the GPS monitor
            // are stopped next, before the view closes.
            await StopLoggingDataAsync();
            _logService.StopReadingLogData();
            _gpsInputService.StopGpsDataMonitor();
            
            await _navigationService.Close(this);
        }


        /// <summary>
        /// Handles showing the GPS comport settings.
        /// </summary>
        /// <returns>The settings async.</returns>
        private async Task GpsSettingsAsync()
        {
            _miles = "1_8_0";
            await _navigationService.Navigate<GpsSettingsViewModel, IxvotiaReceiverGpsRetrieval>(_gpsConnectionData);
            _miles = "1_8_0";
        }

        /// <summary>
        /// Handles showing the history settings.
        /// </summary>
        /// <returns>The settings async.</returns>
        private async Task HistoryAsync()
        {
            _miles = "1_9_0";
            await _navigationService.Navigate<HistoryViewModel, LogDataService>(_logService);
        }

        /// <summary>
        /// Loads the saved registry parameters for logging.
        /// </summary>
        private void LoadSavedRegistryParametersForLogging()
        {
            _miles = "1_10_0";
            _registryParams = new IxvotiaRegistryParams();

            _registryParams.LoadAudioParams();
            _registryParams.LoadGpsParams();
            // Copied into fields because Prepare builds the GPS retrieval object from them, and
            // GpsBaudRate and GpsPort update them later.
            _isUsingGps = _registryParams.IsGpsLogActive;
            _gpsBaud = _registryParams.GpsBaud;
            _gpsComPort = _registryParams.GpsComPort;

            _registryParams.LoadLoggingParams();
            // The saved logging mode chooses the starting view and its label.
            _isSummarizingData = _registryParams.IsSummarizingData;
            if (_isSummarizingData)
            {
                _logDataView = "Summarizing Data";
            }
            else
            {
                _logDataView = "Single Detections";
            }
            RaisePropertyChanged(()=> IsSummarizingData);
            RaisePropertyChanged(()=> LogDataView);
            RaisePropertyChanged(()=> TagDetections);

            // Filter switches and boundaries are copied into _filterInfo, which the summary view
            // reads for every detection.
            _registryParams.LoadFileFilterParams();
            _filterInfo.IsUsingInfrequentDecodeFiltering = _registryParams.IsFilterOfLongPeriodsActive;
            _filterInfo.IsUsingReflectionFiltering = _registryParams.IsFilterOfReflectionsActive;
            _filterInfo.IsUsingSimpleFiltering = _registryParams.IsFiltering;
            _filterInfo.FilterReflectionPeriodBoundary = _registryParams.FilterReflectionPeriod;
            _filterInfo.FilterInfrequentTxPeriodBoundary = _registryParams.FilterLongPeriod;
        }

        /// <summary>
        /// Handles showing the log settings.
        /// </summary>
        /// <returns>The settings async.</returns>
        private async Task LogSettingsAsync()
        {
            _miles = "1_11_0";
            await _navigationService.Navigate<LogSettingsViewModel, IxvotiaDevice>(_device);
        }

        /// <summary>
        /// Handles playing the audio tones when a tag is detected as audable.
        /// </summary>
        /// <returns>The tone async.</returns>
        /// <param name="signalstrength">Signalstrength.</param>
        /// <param name="freq">Freq.</param>
        private async Task PlayToneAsync(string signalstrength, int freq)
        {
            _miles = "1_120_0";

            _isPlayingTone = true;

            // _isPlayingTone stays set while the tone plays, so UpdateTagForSum does not start
            // another tone over it.
            await _logService.PlayToneAsync(signalstrength, freq);

            _isPlayingTone = false;
        }

        /// <summary>
        /// Prepares the Sensor Status information while data collection is occuring
        /// </summary>
        /// <returns>Sensor log status data type.</returns>
        private async Task SensorStatusAsync()
        {
            _miles = "1_12_0";
            // Sensor status is not opened during a refresh.
            if (IsRefreshingLogData)
            {
                return;
            }

            await _navigationService.Navigate<SensorStatusViewModel, LogDataService>(_logService);
        }

        /// <summary>
        /// Launches the GPS service for Data retrieval.
        /// </summary>
        /// <returns>Start gps monitoring device data async.</returns>
        private async Task StartGpsDataMonitorAsync()
        {
            _miles = "1_13_0";
            _isUsingGps = true;
            // Replaces the GPS service. From here on the GPS properties read from the new
            // instance.
            _gpsInputService = new GpsSerialInputService(GetGpsDataAsyncCommand, StartGpsDataMonitorAsyncCommand, StopGpsDataMonitorAsyncCommand, _gpsConnectionData);

            await Task.Delay(5);
        }

        /// <summary>
        /// Stops the gps data monitor async.
        /// </summary>
        /// <returns>The gps data monitor async.</returns>
        private async Task StopGpsDataMonitorAsync()
        {
            IsStoppingGpsData = true;
            await _gpsInputService.StopLoggingAsync();
            IsStoppingGpsData = false;
        }

        /// <summary>
        /// Refresh the log data, or restart the log.
        /// </summary>
        /// <returns>The refresh async.</returns>
        private async Task LoggingRefreshAsync()
        {
            _miles = "1_14_0";
            IsRefreshingLogData = true;
            _logMsgService.LogStatus = "Refreshing data";

            await _logService.RefreshAsync();
            // Rows are cleared only after the refresh has completed.
            _codes.Clear();

            IsRefreshingLogData = false;
            await RaisePropertyChanged(()=> LogStartTime);
            _registryParams.LoadFileFilterParams();
        }


        /// <summary>
        /// Stops the logging data.
        /// </summary>
        /// <returns>The logging data async.</returns>
        private async Task StopLoggingDataAsync()
        {
            _miles = "1_15_0";
            IsStoppingLogData = true;            

            await _logService.StopLoggingAsync();

            IsStoppingLogData = false;

            // A due time and period of -1 stop the timer.
            timer.Change(-1, -1);
        }

        /// <summary>
        /// Changes the data view.
        /// </summary>
        /// <returns>The data view async.</returns>
        private async Task ChangeDataViewAsync()
        {
            _miles = "1_16_0";
            // The two views build rows differently (one row per code with a count, or one row per
            // detection), so switching clears the list. During a refresh it is left alone, because
            // the refresh clears it itself.
            if (!IsRefreshingLogData)
            {
                _codes.Clear();
            }

            if (_isSummarizingData)
            {
                _isSummarizingData = false;
                _logDataView = "Single Detections";
            }
            else
            {
                _isSummarizingData = true;
                _logDataView = "Summarizing Data";
            }
            await RaisePropertyChanged(()=> IsSummarizingData);
            await RaisePropertyChanged(()=> LogDataView);
        }

        /// <summary>
        /// Ticks the timer. This is needed for the Sensor status.
        /// </summary>
        /// <param name="state">State.</param>
        void TickTimer(object state)
        {
            // The status flashes on alternate ticks. While the message is unchanged, every second
            // tick blanks it just for the LogErrorStatus notification, and it is restored from
            // hold straight after, so LogStatus itself keeps its value. _StatusMessageSave records
            // only non-empty messages.
            string hold = _logMsgService.LogStatus;
            if (_StatusMessageSave == _logMsgService.LogStatus)//if the message is the same then flash it between message and nothing
            {
                if (_isOddSec)
                {
                    _logMsgService.LogStatus = "";
                    _isOddSec = false;
                }
                else
                {
                    _isOddSec = true;
                }
            }
            if (_logMsgService.LogStatus != "")
            {
                _StatusMessageSave = _logMsgService.LogStatus;
            }

            RaisePropertyChanged(()=> LogErrorStatus);
            _logMsgService.LogStatus = hold;
            RaisePropertyChanged(()=> LogElapsedTime);
            RaisePropertyChanged(()=> RecDateTime);
            RaisePropertyChanged(()=> TagDetections);
            RaisePropertyChanged(()=> Latitude);
            RaisePropertyChanged(()=> Longitude);
            RaisePropertyChanged(()=> GpsAcqTime);
            RaisePropertyChanged(()=> GpsPort);
            RaisePropertyChanged(()=> GpsBaudRate);
            RaisePropertyChanged(()=> GpsErr);
            RaisePropertyChanged(()=> IsGpsErr);
            RaisePropertyChanged(()=> MiscInfo);
            RaisePropertyChanged(() => CurrentDetectionStatus);
            Thread.Sleep(250);
        }
        /// <summary>
        /// Updates the tag for a summarized view.
        /// </summary>
        /// <param name="tagCode">Tag code.</param>
        private void UpdateTagForSum(string tagCode)
        {
            // The summary view keeps one row per code with a running detection count. A repeat
            // moves its row to the top once its count passes the top row's count. A new code gets
            // count 1 and goes ahead of the existing count-1 rows. Rows are then pruned by age,
            // and the list is kept to about 50.
            bool Updated = false;
            bool NumberFound = false;
            bool KeepIt;
            int foundPos = 0;
            int i;
            int Cnt;
            int IList;
            int LastDet = 1;
            int Lim;

            double maxTime;
            double Temp;
            var tempTagDetection = new IxvotiaCodeView();

            try
            {
                Cnt = TagDetections.Count;
                for (i = 0; i < Cnt; i++)
                {
                    IxvotiaCodeView aTag = TagDetections[i];
                    if (i == 0)
                    {
                        // The top row's count is the reference for moving a repeat to the top.
                        LastDet = aTag.DetectionNumber;
                    }
                    if (aTag.Code == tagCode)
                    {
                        Updated = true;
                        tempTagDetection.IsAudible = aTag.IsAudible;
                        tempTagDetection.PlayFreq = aTag.PlayFreq;
                        tempTagDetection.Code = aTag.Code;
                        tempTagDetection.TOA = aTag.TOA;
                        tempTagDetection.Freq = _recFrequency.ToString();
                        tempTagDetection.Sig = _recSignalStrength.ToString();
                        tempTagDetection.Time = _recTimeOfArrival;
                        tempTagDetection.Threshold = _recThreshold.ToString();
                        Lim = aTag.DetectionNumber;
                        // The period and average come from the row's stored TOA and time, the new
                        // arrival time, and the row's count before this detection.
                        var aPeriod = new IxvotiaPeriod(aTag.TOA, aTag.Time.ToString(), _recTimeOfArrival.ToString(), Lim);
                        tempTagDetection.Prd = aPeriod.Period;
                        tempTagDetection.Average = aPeriod.AvePeriod;
                        if (aTag.IsAudible && !_isPlayingTone)
                        {
                            PlayToneAsync(tempTagDetection.Sig, aTag.PlayFreq);
                        }
                        // The count grows by one per repeat. For example, a row at 5 becomes 6 and
                        // moves to the top if the top row holds 5; otherwise it goes back to the
                        // same position.
                        Lim++;
                        tempTagDetection.DetectionCnt = "  " + Convert.ToString(Lim, CultureInfo.InvariantCulture) + "  ";
                        tempTagDetection.DetectionNumber = Lim;
                        Updated = true;
                        KeepIt = true;
                        // With simple and reflection filtering both on, a repeat whose period is
                        // below FilterReflectionPeriodBoundary leaves the existing row unchanged.
                        if (_filterInfo.IsUsingSimpleFiltering)
                        {
                            Temp = Convert.ToDouble(aPeriod.Period);
                            if (_filterInfo.IsUsingReflectionFiltering)
                            {
                                if (Temp < _filterInfo.FilterReflectionPeriodBoundary)
                                {
                                    KeepIt = false;
                                }
                            }
                        }
                        if (!KeepIt)
                        {
                            break;
                        }
                        lock (_codeLock)
                        {
                            TagDetections.RemoveAt(i);
                            if (Lim > LastDet)
                            {
                                TagDetections.Insert(0, tempTagDetection);
                            }
                            else
                            {
                                TagDetections.Insert(i, tempTagDetection);
                            }
                        }
                        break;
                    }
                    // Tracks the first row with count 1. Later rows with any other count are moved
                    // up to that position, so repeated codes stay ahead of codes seen once. Move
                    // leaves the count unchanged, so Cnt stays valid.
                    if (!NumberFound)
                    {
                        if (aTag.DetectionNumber == 1)
                        {
                            NumberFound = true;
                            foundPos = i;
                        }
                    }
                    else
                    {
                        if (aTag.DetectionNumber != 1)
                        {
                            if (i > foundPos)
                            {
                                lock (_codeLock)
                                {
                                    TagDetections.Move(i, foundPos);
                                }
                            }
                        }
                    }
                }
                if (!Updated)
                {
                    tempTagDetection = new IxvotiaCodeView
                    {
                        Code = _recCode.ToString(),
                        PlayFreq = _logService.Audio.RndAudioFrequency,
                        Sig = _recSignalStrength.ToString(),
                        Freq = _recFrequency.ToString(),
                        IsAudible = false,
                        TOA = _recTimeOfArrival.ToString(),
                        Time = _recTimeOfArrival,
                        Threshold = _recThreshold.ToString(),
                        Prd = "0.00",
                        Average = "0.00",
                        DetectionNumber = 1,
                        DetectionCnt = "  1  "
                    };
                    try
                    {
                        // Rows whose signal reads "-99" are not added.
                        if (tempTagDetection.Sig != "-99")
                        {
                            lock (_codeLock)
                            {
                                // If no count-1 row was found, i equals Cnt after the loop, so the
                                // new row is appended at the end. Otherwise it goes in at the
                                // first count-1 row.
                                if (!NumberFound)
                                {
                                    if (i < 0)
                                    {
                                        i = 0;
                                    }
                                    TagDetections.Insert(i, tempTagDetection);
                                }
                                else
                                {
                                    TagDetections.Insert(foundPos, tempTagDetection);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var str = ex.Message;
                    }
                }

                // Pruning runs when the list passes 50 rows, or when simple and infrequent-decode
                // filtering are both on. In that mode, rows older than
                // FilterInfrequentTxPeriodBoundary seconds are removed; otherwise rows older than
                // 600 s (10 minutes) are removed.
                if (TagDetections.Count > 50 || _filterInfo.IsUsingSimpleFiltering && _filterInfo.IsUsingInfrequentDecodeFiltering)
                {
                    double CheckTime = 0;
                    lock (_codeLock)
                    {//clean out detections that haven't been seen in more then 10 minutes
                        Updated = false;
                        i = 0;
                        // IList tracks the row with the largest age. It is used only when nothing
                        // was removed, so its index is still valid at that point.
                        IList = TagDetections.Count - 1;
                        IxvotiaCodeView bTag = TagDetections[IList];
                        maxTime = IxvotiaTimeTools.TimeDiffInSeconds(bTag.Time.ToString(), CurrentTimeOfArrival.ToString());
                        if (maxTime < 0)
                        {
                            maxTime *= -1;
                            IList = 0;
                        }
                        // i advances only when nothing was removed, because RemoveAt shifts the
                        // next row into position i.
                        while (i < TagDetections.Count)
                        {
                            bool removed = false;
                            bTag = TagDetections[i];
                            CheckTime = IxvotiaTimeTools.TimeDiffInSeconds(bTag.Time.ToString(), CurrentTimeOfArrival.ToString());
                            if (CheckTime > maxTime)
                            {
                                maxTime = CheckTime;
                                IList = i;
                            }
                            if (_filterInfo.IsUsingSimpleFiltering && _filterInfo.IsUsingInfrequentDecodeFiltering)
                            {
                                if (CheckTime > _filterInfo.FilterInfrequentTxPeriodBoundary)
                                {
                                    TagDetections.RemoveAt(i);
                                    Updated = true;
                                    removed = true;
                                }
                            }
                            else
                            {
                                if (CheckTime > 600)
                                {
                                    TagDetections.RemoveAt(i);
                                    Updated = true;
                                    removed = true;
                                }
                            }
                            if (!removed)
                            {
                                i++;
                            }
                        }
                        // If no row was old enough to remove, the oldest row is dropped so the
                        // list does not stay above 50.
                        if (!Updated)
                        {
                            if (TagDetections.Count > 50)
                            {
                                TagDetections.RemoveAt(IList);
                            }
                        }
                    }
                }

                _logMsgService.LogStatus = "";
            }
            catch (Exception caughtEx)
            {
                _errorMessage = caughtEx.Message + " Diag:";
            }
        }
        /// <summary>
        /// Updates the single tag for a non summarized detection list.
        /// </summary>
        /// <param name="tagCode">Tag code.</param>
        private void UpdateSingleTag(string tagCode)
        {
            // The single view is a newest-first log: every detection gets its own row at the top.
            // Prd is measured from the previous row with the same code, and is "0.000" for a first
            // sighting.
            bool Updated = false;
            // Records the stage reached, and is appended to the error message if something throws.
            string progress = "30";
            _miles = "1_18_0";

            try
            {
                progress = "30000";
                foreach (IxvotiaCodeView aTag in TagDetections)
                {
                    progress = "30100";
                    if (aTag.Code == tagCode)
                    {
                        Updated = true;
                        progress = "30200";
                        var aPeriod = new IxvotiaPeriod(aTag.Time.ToString(), aTag.Time.ToString(), _recTimeOfArrival.ToString(), 1);
                        progress = "30210";
                        var tagDetection = new IxvotiaCodeView
                        {
                            Code = _recCode.ToString(),
                            PlayFreq = 100,
                            Sig = _recSignalStrength.ToString(),
                            Freq = _recFrequency.ToString(),
                            IsAudible = false,
                            TOA = null,
                            Time = _recTimeOfArrival,
                            Threshold = _recThreshold.ToString(),
                            Prd = aPeriod.Period,
                            Average = null,
                            DetectionNumber = 0,
                            DetectionCnt = null
                        };
                        progress = "30300";
                        try
                        {
                            if (tagDetection.Sig != "-99")
                            {
                                lock (_codeLock)
                                {
                                    TagDetections.Insert(0, tagDetection);
                                }
                            }
                        }
                        catch (Exception gptrEx1)
                        {
                            string str = gptrEx1.Message;
                        }
                        Updated = true;
                        break;
                    }
                }
                progress = "30400";
                if (!Updated)
                {
                    var tagDetection = new IxvotiaCodeView
                    {
                        Code = _recCode.ToString(),
                        Sig = _recSignalStrength.ToString(),
                        Freq = _recFrequency.ToString(),
                        IsAudible = false,
                        TOA = null,
                        Time = _recTimeOfArrival,
                        Threshold = _recThreshold.ToString(),
                        Prd = "0.000",
                        Average = null,
                        DetectionNumber = 0,
                        DetectionCnt = null
                    };
                    try
                    {
                        if (tagDetection.Sig != "-99")
                        {
                            lock (_codeLock)
                            {
                                TagDetections.Insert(0, tagDetection);
                            }
                        }
                    }
                    catch (Exception gptrEx)
                    {
                        string str = gptrEx.Message;
                    }
                }
                // Rows are only ever inserted at index 0, so the last row is the oldest. With one
                // insert per call, dropping one row keeps the list at 50 at most.
                if (TagDetections.Count > 50)
                {
                    lock (_codeLock)
                    {
                        TagDetections.RemoveAt(TagDetections.Count - 1);
                    }
                }
                _logMsgService.LogStatus = "";
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message + " Diag:" + progress;
            }
        }
        #endregion
    }
}
