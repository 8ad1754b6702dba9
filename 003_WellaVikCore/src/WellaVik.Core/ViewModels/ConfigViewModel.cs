/*
 * Lets the user read and change a connected device's configuration, clock and sensor data, then
 * send the changes back to the device. Two helper objects do the device work: _config holds the
 * configuration fields, and _dtsService holds PC and receiver clock and sensor readings. Many
 * properties pass straight through to these helpers, so each async method raises their change
 * events by hand after a device call finishes. Busy flags gate the commands and are checked again
 * when each method starts, which keeps reads and sends from overlapping. Prepare must run first
 * because it creates both helpers.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using WellaVik.Core.Services;


namespace WellaVik.Core.ViewModels
{
    /// <summary>
    /// The view model is navigated to with the IxvotiaDevice to configure, and Prepare receives
    /// that device as its parameter.
    /// </summary>
    public class ConfigViewModel : MvxViewModel<IxvotiaDevice>
    {
        /// <summary>
        /// Backing fields for the busy and option flags. Prepare writes several of them directly,
        /// which raises no change events.
        /// </summary>
        bool _isChecked_DataBaseBypassed, _isNewSerialButtonVisible, _isRetrievingClock, _isRetrievingConfig, _isSendingClock, _isSendingConfig, _isSendingFactoryConfig, _isSettingdateTimeToLocal, _isSendingTest;
        /// <summary>
        /// The two adjust values are kept here as well as in _config. The constructor starts them
        /// at " 0.0", and SendCfgAsync copies them into _config before every send.
        /// </summary>
        string _connectionStatus, _errorInstructions,  _pressureAdjustVal, _scheduledResetStatus, _temperatureAdjustVal;


        /// <summary>
        /// Created in Prepare, with or without the device, and null until then. Every property and
        /// method that reads clock or sensor values depends on it.
        /// </summary>
        DateTimeSensorService _dtsService;
        IxvotiaDevice _device;
        /// <summary>
        /// Replaced only in Prepare. It is bound to the device when connected, and otherwise filled
        /// with placeholder values.
        /// </summary>
        IxvotiaConfig_UsbXpress _config;
        /// <summary>
        /// The constructor fills this with four fixed strings.
        /// </summary>
        public ObservableCollection<string> _statusMessages;
        private readonly IMvxNavigationService _navigationService;

        public bool IsChecked_DataBaseBypassed
        { 
            get => _isChecked_DataBaseBypassed; 
            set => SetProperty(ref _isChecked_DataBaseBypassed, value);
        }

        /// <summary>
        /// Reports the result of the last configuration exchange. SendCfgAsync reads it to decide
        /// whether to re-read the configuration and update the database.
        /// </summary>
        public bool IsCommunicationSuccessful
        { 
            get => _config.IsCommunicationSuccessful;
        }

        public bool IsNewSerialButtonVisible
        {
            get => _isNewSerialButtonVisible;
            private set => SetProperty(ref _isNewSerialButtonVisible, value);
        }

        public bool IsRetrievingClock
        {
            get => _isRetrievingClock;
            private set => SetProperty(ref _isRetrievingClock, value);
        }

        public bool IsRetrievingConfig
        {
            get => _isRetrievingConfig;
            private set => SetProperty(ref _isRetrievingConfig, value);
        }

        public bool IsSendingClock
        {
            get => _isSendingClock;
            private set => SetProperty(ref _isSendingClock, value);
        }

        public bool IsSendingConfig
        {
            get => _isSendingConfig;
            private set => SetProperty(ref _isSendingConfig, value);
        }

        public bool IsSendingFactoryConfig
        {
            get => _isSendingFactoryConfig; 
            private set => SetProperty(ref _isSendingFactoryConfig, value);
        }

        public bool IsSendingTest
        {
            get => _isSendingTest;
            private set => SetProperty(ref _isSendingTest, value);
        }

        /// <summary>
        /// The setter also pushes the value to the service, which controls how clock reads and
        /// sends use PC time. SendCfgAsync reads the backing field to choose the time zone offset
        /// it sends.
        /// </summary>
        public bool IsSettingDateTimeToLocal
        {
            get => _isSettingdateTimeToLocal;
            set
            {
                SetProperty(ref _isSettingdateTimeToLocal, value);
                _dtsService.IsUsingLocalPcTime = value;
            }
        }

        /// <summary>
        /// Most methods write _connectionStatus directly and then raise this property, so this
        /// setter is mostly bypassed.
        /// </summary>
        public string    ConnectionStatus
        {
            get => _connectionStatus;
            set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    RaisePropertyChanged(() => ConnectionStatus);
                }
            }
        }

        public string ErrorInstructions
        {
            get => _errorInstructions;
            set
            {
                if (_errorInstructions != value)
                {
                    _errorInstructions = value;
                    RaisePropertyChanged(() => ErrorInstructions);
                }
            }
        }

        /// <summary>
        /// This property and the similar string properties that follow store straight into _config
        /// and raise a change only when the value differs. ReadCfgAsync raises them all after a
        /// read, because the config object changes them without notifying.
        /// </summary>
        public string DSPVer
        {
            get => _config.DSPVer;
            set
            {
                if (_config.DSPVer != value)
                {
                    _config.DSPVer = value;
                    RaisePropertyChanged(() => DSPVer);
                }
            }
        }

        public string FileFormatVer
        {
            get => _config.FileFormatVer;
            set
            {
                if (_config.FileFormatVer != value)
                {
                    _config.FileFormatVer = value;
                    RaisePropertyChanged(() => FileFormatVer);
                }
            }
        }

        public string ConfigReceDate
        {
            get => _config.RecDate;
            set
            {
                if (_config.RecDate != value)
                {
                    _config.RecDate = value;
                    RaisePropertyChanged(() => ConfigReceDate);
                }
            }
        }

        public string ConfigRecTime
        {
            get => _config.RecTime;
            set
            {
                if (_config.RecTime != value)
                {
                    _config.RecTime = value;
                    RaisePropertyChanged(() => ConfigRecTime);
                }
            }
        }

        /// <summary>
        /// The PC clock properties are read-only views of the service. ReadClockAsync refreshes
        /// them by raising their change events after each clock read.
        /// </summary>
        public string PCDate                    
        { 
            get => _dtsService.PcDate; 
        }

        public string PCTime 
        { 
            get => _dtsService.PcTime; 
        }

        public string PCTimeZone                
        { 
            get => _dtsService.PcTimeZone;
        }

        /// <summary>
        /// The equality check is against _config.PressureAdjust, but the getter returns the local
        /// field. Both are written together, so they stay equal unless _config changes the value on
        /// its own.
        /// </summary>
        public string PressureAdjustVal
        {
            get => _pressureAdjustVal;
            set
            {
                if (_config.PressureAdjust != value)
                {
                    _pressureAdjustVal = value;
                    _config.PressureAdjust = value;
                    RaisePropertyChanged(() => PressureAdjustVal);
                }
            }
        }

        /// <summary>
        /// The getter shows the receiver's offset from the last clock read through the service,
        /// while the setter writes _config. The displayed value therefore changes only after
        /// ReadClockAsync or ReadCfgAsync raise it.
        /// </summary>
        public string PressureOffset            
        {
            get => _dtsService.RecPressureOffset;
            set
            {
                if (_config.PressureOffset != value)
                {
                    _config.PressureOffset = value;
                    RaisePropertyChanged(() => PressureOffset);
                }
            }
        }

        public string RecBattUsage              
        {
            // Shows "N/A" unless the model text contains "3001". For example, "SR3001" shows the
            // service's battery usage, while the placeholder "SRXXXX" shows "N/A". RecModel must
            // not be null.
            get => !_config.RecModel.Contains("3001") ? "N/A" : _dtsService.RecBatteryUsage;
        }

        public string RecDate                   
        { 
            get => _dtsService.RecDate; 
        }

        public string RecModel
        {
            get => _config.RecModel;
            set
            {
                if (_config.RecModel != value)
                {
                    _config.RecModel = value;
                    RaisePropertyChanged(() => RecModel);
                }
            }
        }

        public string RecModelFlavor
        {
            get => _config.RecModelFlavor;
            set
            {
                if (_config.RecModelFlavor != value)
                {
                    _config.RecModelFlavor = value;
                    RaisePropertyChanged(() => RecModelFlavor);
                }
            }
        }

        public string RecPressure               
        { 
            get => _dtsService.RecPressure; 
        }
        
        public string RecTemperature            
        { 
            get => _dtsService.RecTemperature; 
        }

        public string RecTilt                   
        { 
            get => _dtsService.RecTilt; 
        }

        public string RecTime                   
        { 
            get => _dtsService.RecTime; 
        }

        /// <summary>
        /// SendCfgAsync overwrites this with the computed offset before every send, so an edited
        /// value is not what gets sent.
        /// </summary>
        public string RecTimeZone
        {
            get => _config.RecTimeZoneOffset;
            set
            {
                if (_config.RecTimeZoneOffset != value)
                {
                    _config.RecTimeZoneOffset = value;
                    RaisePropertyChanged(() => RecTimeZone);
                }
            }
        }

        public string RecVoltage                
        { 
            get => _dtsService.RecVoltage; 
        }

        /// <summary>
        /// Starts as two spaces. It is set to the sync-up message whenever the service reports a
        /// reset is scheduled after a clock read, clock send or test.
        /// </summary>
        public string ScheduledResetStatus
        {
            get => _scheduledResetStatus;
            set
            {
                if (_scheduledResetStatus != value)
                {
                    _scheduledResetStatus = value;
                    RaisePropertyChanged(() => ScheduledResetStatus);
                }
            }
        }

        public string SerialNum
        {
            get => _config.SerialNum;
            set
            {
                if (_config.SerialNum != value)
                {
                    _config.SerialNum = value;
                    RaisePropertyChanged(() => SerialNum);
                }
            }
        }

        public string SerialNumYear
        {
            get => _config.SerialNumYear;
            set
            {
                if (_config.SerialNumYear != value)
                {
                    _config.SerialNumYear = value;
                    RaisePropertyChanged(() => SerialNumYear);
                }
            }
        }

        public string SiteNamePartA
        {
            get => _config.SiteNamePartA;
            set
            {
                if (_config.SiteNamePartA != value)
                {
                    _config.SiteNamePartA = value;
                    RaisePropertyChanged(() => SiteNamePartA);
                }
            }
        }

        public string SiteNamePartB
        {
            get => _config.SiteNamePartB;
            set
            {
                if (_config.SiteNamePartB != value)
                {
                    _config.SiteNamePartB = value;
                    RaisePropertyChanged(() => SiteNamePartB);
                }
            }
        }

        public string SiteNamePartC
        {
            get => _config.SiteNamePartC;
            set
            {
                if (_config.SiteNamePartC != value)
                {
                    _config.SiteNamePartC = value;
                    RaisePropertyChanged(() => SiteNamePartC);
                }
            }
        }

        public string SupervisoryVer
        {
            get => _config.SupervisoryVer;
            set
            {
                if (_config.SupervisoryVer != value)
                {
                    _config.SupervisoryVer = value;
                    RaisePropertyChanged(() => SupervisoryVer);
                }
            }
        }

        public string TemperatureAdjustVal
        {
            get => _temperatureAdjustVal;
            set
            {
                if (_config.TemperatureAdjust != value)
                {
                    _temperatureAdjustVal = value;
                    _config.TemperatureAdjust = value;
                    RaisePropertyChanged(() => TemperatureAdjustVal);
                }
            }
        }

        /// <summary>
        /// Works like PressureOffset: the getter reads from the service and the setter writes to
        /// _config.
        /// </summary>
        public string TemperatureOffset
        {
            get => _dtsService.RecTemperatureOffset;
            set
            {
                if (_config.TemperatureOffset != value)
                {
                    _config.TemperatureOffset = value;
                    RaisePropertyChanged(() => TemperatureOffset);
                }
            }
        }

        public IxvotiaDevice Device
        {
            get => _device;
            set => SetProperty(ref _device, value);
        }

        // IMvxNavigationService injected in the constructor
        public ConfigViewModel(IMvxNavigationService navigationService)
        {
            // The constructor only stores navigation and fills the message list. _config and
            // _dtsService stay null until Prepare.
            _navigationService = navigationService;
            _statusMessages = new ObservableCollection<string>()
            {
                "Success",
                "Error",
                "This is from an example",
                "SampleChannel ROCKS!"
            };

            // These non-null starting texts give the bindings something to show before any value
            // is read or entered.
            _pressureAdjustVal      =  " 0.0";
            _temperatureAdjustVal   =  " 0.0";
            _scheduledResetStatus    =   "  ";
        }

        /// <summary>
        /// This is called by the MvvmCross framework during navigation
        /// and will pass in the single value which you passed
        /// </summary>
        public override void Prepare(IxvotiaDevice device)
        {
            // Prepare sets its fields through the backing fields without raising events. Only
            // IsNewSerialButtonVisible is raised at the end. IsSettingDateTimeToLocal starts true.
            _device = device;
            _isSettingdateTimeToLocal = true;

            // Factory privilege both shows the new-serial button and marks sends as factory sends.
            // That mark is what makes SendCfgAsync update the database.
            if (device.HasFactoryPrivilege)
            {
                _isNewSerialButtonVisible = true;
                _isSendingFactoryConfig = true;
            }
            else
            {
                _isNewSerialButtonVisible = false;
                _isSendingFactoryConfig = false;
            }
            
            if (_device.IsConnected)
            {
                // When connected, the service receives the clock-read command and the device.
                // StartCfgAsync is not awaited, so Prepare returns while config mode is entered
                // and the first read runs.
                _config = new IxvotiaConfig_UsbXpress(_device);
                _dtsService = new DateTimeSensorService(ReadTimeAndSensorDataAsyncCommand, _device);
                StartCfgAsync();
            }
            else
            {
                // When not connected, placeholders fill the config. The serial is split from
                // DeviceSerialNum: the first two characters become the year and the next three the
                // number. For example, "24057" gives "24" and "057". A serial shorter than five
                // characters makes Substring throw.
                _config = new IxvotiaConfig_UsbXpress
                {
                    DSPVer = "v00.00",
                    FileFormatVer = "0.0",
                    RecModel = "SRXXXX",
                    RecModelFlavor = "Z",
                    SerialNumYear = _device.DeviceSerialNum.Substring(0, 2),
                    SerialNum = _device.DeviceSerialNum.Substring(2, 3),
                    SupervisoryVer = "v00.000"
                };

                _dtsService = new DateTimeSensorService(ReadTimeAndSensorDataAsyncCommand);
            }

            RaisePropertyChanged(() => IsNewSerialButtonVisible);
        }

        /// <summary>
        /// If a clock read is running, this sets IsRetrievingConfig to record a pending config read
        /// and refuses to run. At the end of ReadClockAsync, that flag is seen, cleared, and
        /// ReadCfgAsync is called.
        /// </summary>
        private bool CanExecuteGetCfg()
        {
            if(IsRetrievingClock)
            {
                IsRetrievingConfig = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A clock read is allowed only when no clock read, config read or clock send is running.
        /// </summary>
        private bool CanExecuteReadClock()
        {
            if (!IsRetrievingClock && !IsRetrievingConfig && !IsSendingClock && !IsSendingClock)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always allowed, because SendCfgAsync checks the busy flags itself.
        /// </summary>
        private bool CanExecuteSendCfg()
        {
            return true;
        }

        /// <summary>
        /// A clock send is blocked while a clock send, config send or test is running.
        /// CanExecuteTest uses the same rule.
        /// </summary>
        private bool CanExecuteSendClock()
        {
            if (!IsSendingClock && !IsSendingConfig && !IsSendingTest)
            {
                return true;
            }

            return false;
        }

        private bool CanExecuteTest()
        {
            if (!IsSendingClock && !IsSendingConfig && !IsSendingTest)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The number from the database combines year and serial. For example, 24057 gives
        /// SerialNum "057" (from 24057 % 1000, padded to three digits) and SerialNumYear "24". The
        /// setters already raise on change; the extra raises happen only for a positive number.
        /// </summary>
        private async Task GetNewSerNumAsync()
        {
            IxvotiaDbFuns dbFuns = new IxvotiaDbFuns();
            var lNewSerNum = dbFuns.GetNewSerNum();
            SerialNum  = String.Format("{0:000}", lNewSerNum % 1000);
            SerialNumYear = Convert.ToString(lNewSerNum / 1000);
            if (lNewSerNum > 0)
            {
                await RaisePropertyChanged(() => SerialNum);
                await RaisePropertyChanged(() => SerialNumYear);
            }
        }

        // Go Back
        private async Task GoBack()
        {
            // Reading is stopped before leaving config mode. The method then waits 500 ms and
            // closes the view. Both helpers must exist, so Prepare must have run.
            _dtsService.StopReading();

            await _config.ExitConfigAsync();
            await Task.Delay(500);

            await _navigationService.Close(this);
        }

        private async Task ReadClockAsync()
        {
            // Returns without reading while the config is being sent or read. A pending read set
            // by CanExecuteGetCfg also blocks a clock read from starting.
            if (IsSendingConfig) return;
            if (IsRetrievingConfig) return;

            IsRetrievingClock = true;
            await _dtsService.GetRecDateTimeAsync();
            IsRetrievingClock = false;

            // The service's status text goes into the backing field, then the change is raised by
            // hand.
            _connectionStatus = _dtsService.ConnectionStatusString;
            await RaisePropertyChanged(() => ConnectionStatus);

            // Only this path sets ResetFlagged on the device. SendClockAsync and SendTestAsync
            // update only the status text.
            if (_dtsService.IsResetScheduled)
            {
                ScheduledResetStatus = "Sync-up needed, will Reset on Close";
                _device.ResetFlagged = true;
                await RaisePropertyChanged(() => ScheduledResetStatus);
            }

            // All service-backed values can change during the read without notification, so each
            // one is raised here.
            await RaisePropertyChanged(() => PCDate);
            await RaisePropertyChanged(() => PCTime);
            await RaisePropertyChanged(() => PCTimeZone);
            await RaisePropertyChanged(() => RecBattUsage);
            await RaisePropertyChanged(() => RecDate);
            await RaisePropertyChanged(() => RecPressure);
            await RaisePropertyChanged(() => RecTemperature);
            await RaisePropertyChanged(() => PressureOffset);
            await RaisePropertyChanged(() => TemperatureOffset);
            await RaisePropertyChanged(() => RecTilt);
            await RaisePropertyChanged(() => RecTime);
            await RaisePropertyChanged(() => RecTimeZone);
            await RaisePropertyChanged(() => RecVoltage);

            // This handles a config read that was requested while the clock read ran. The flag is
            // cleared first so that ReadCfgAsync's own guard does not reject the call.
            if (IsRetrievingConfig)
            {
                IsRetrievingConfig = false;
                await ReadCfgAsync();
            }
        }

        /// <summary>
        /// Refuses to run during a config send, another config read or a clock read. Clearing the
        /// error text to a single space keeps it non-null.
        /// </summary>
        private async Task ReadCfgAsync()
        {
            if (IsSendingConfig) return;
            if (IsRetrievingConfig) return;
            if (IsRetrievingClock) return;

            IsRetrievingConfig = true;
            _errorInstructions = " ";
            await RaisePropertyChanged(() => ErrorInstructions);
            _config.ConnectionStatusString = "Retrieving Configuration, please wait...";
            await RaisePropertyChanged(() => ConnectionStatus);

            // The busy flag stays set for the whole device exchange, which keeps clock reads and
            // further config reads refused until it finishes.
            await _config.GetConfigAsync();
            IsRetrievingConfig = false;

            _connectionStatus = _config.ConnectionStatusString;
            await RaisePropertyChanged(() => ConnectionStatus);

            await RaisePropertyChanged(() => DSPVer);
            await RaisePropertyChanged(() => FileFormatVer);
            await RaisePropertyChanged(() => RecModelFlavor);
            await RaisePropertyChanged(() => RecModel);
            await RaisePropertyChanged(() => RecDate);
            await RaisePropertyChanged(() => RecTime);
            await RaisePropertyChanged(() => RecTimeZone);
            await RaisePropertyChanged(() => SiteNamePartA);
            await RaisePropertyChanged(() => SiteNamePartB);
            await RaisePropertyChanged(() => SiteNamePartC);
            await RaisePropertyChanged(() => PressureOffset);
            await RaisePropertyChanged(() => TemperatureOffset);
            await RaisePropertyChanged(() => SupervisoryVer);
            await RaisePropertyChanged(() => SerialNum);
            await RaisePropertyChanged(() => SerialNumYear);
        }

        private async Task SendCfgAsync()
        {
            // The offset stays 0 when PC local time is not selected, so "0" is sent in that case.
            int      iTimezoneOffset = 0;

            if (IsSendingConfig) return;
            if (IsRetrievingConfig) return;

            _config.ConnectionStatusString = "Configuration being sent...";
            await RaisePropertyChanged(() => ConnectionStatus);

            await RaisePropertyChanged(() => TemperatureAdjustVal);
            await RaisePropertyChanged(() => PressureAdjustVal);
            _config.PressureAdjust = _pressureAdjustVal;
            _config.TemperatureAdjust = _temperatureAdjustVal;

            if (_isSettingdateTimeToLocal)
            {
                // Uses whole hours of the standard offset, plus one during daylight time. For
                // example, a base of -5 hours with daylight time active gives -4, stored as "-4".
                // A +5:30 zone gives 5, because Hours drops the minutes.
                iTimezoneOffset = TimeZoneInfo.Local.BaseUtcOffset.Hours;
                if (TimeZoneInfo.Local.IsDaylightSavingTime(System.DateTime.Now))
                    iTimezoneOffset ++;
            }
            _config.RecTimeZoneOffset = iTimezoneOffset.ToString();

            // The flag is set only after the guards pass. While it is set, clock sends, tests,
            // config reads and clock reads are refused.
            IsSendingConfig = true;
            await _config.SendConfigAsync();
            IsSendingConfig = false;

            _connectionStatus = _config.ConnectionStatusString;
            await RaisePropertyChanged(() => ConnectionStatus);

            // After a successful send, the configuration is re-read so the displayed fields
            // reflect the device. The database then receives those re-read values, but only for
            // factory sends when the bypass box is unchecked.
            if (_config.IsCommunicationSuccessful)
            {
                await GetConfigAsyncCommand.ExecuteAsync(null);

                if (IsSendingFactoryConfig)
                {
                    if (!_isChecked_DataBaseBypassed)
                    {
                        IxvotiaDbFuns dbFuns = new IxvotiaDbFuns();
                        dbFuns.UpdateDatabase("SR", SerialNum, SerialNumYear, SupervisoryVer, RecModelFlavor, DSPVer, FileFormatVer, PressureOffset, TemperatureOffset, RecModel);
                    }
                }
            }

            // The error instructions are updated whether or not the send succeeded.
            _errorInstructions = _config.ErrorInstructionString;
            await RaisePropertyChanged(() => ErrorInstructions);
        }

        private async Task SendClockAsync()
        {
            // This method has no busy checks of its own; only CanExecuteSendClock gates it. The
            // local-time choice is passed to the service.
            IsSendingClock = true;
            await _dtsService.SendRecDateTimeAsync(IsSettingDateTimeToLocal);
            IsSendingClock = false;

            _connectionStatus = _dtsService.ConnectionStatusString;
            await RaisePropertyChanged(() => ConnectionStatus);

            if (_dtsService.IsResetScheduled)
            {
                ScheduledResetStatus = "Sync-up needed, will Reset on Close";
                await RaisePropertyChanged(() => ScheduledResetStatus);
            }
        }

        private async Task StartCfgAsync()
        { 
            // Sets both the config's status and the shown status before entering config mode. The
            // order is: enter config mode, read the configuration, then start the service's
            // reading.
            _connectionStatus = _config.ConnectionStatusString = "Retrieving Configuration, please wait...";
            await RaisePropertyChanged(() => ConnectionStatus);
            await _config.EnterConfigAsync();
            await ReadCfgAsync();
            _dtsService.StartReading();
        }

        private async Task SendTestAsync()
        {
            // Only the starting status is set here. After the test, only a scheduled reset updates
            // the shown text.
            _connectionStatus = "Running system checks and looking for GPS, please wait...";
            await RaisePropertyChanged(() => ConnectionStatus);

            IsSendingTest = true;
            await _dtsService.SendTestAsync();
            IsSendingTest = false;

            if (_dtsService.IsResetScheduled)
            {
                ScheduledResetStatus = "Sync-up needed, will Reset on Close";
                await RaisePropertyChanged(() => ScheduledResetStatus);
            }
        }

        #region Commands x7  - CloseConfigAsyncCommand; GetConfigAsyncCommand; GetNewSerNumAsyncCommand; ReadTimeAndSensorDataAsyncCommand; SendClockAsyncCommand; SendConfigAsyncCommand; TestAsyncCommand
        /// <summary>
        /// Each property access builds a new MvxAsyncCommand that wraps the matching method and its
        /// check. The service passed in Prepare holds the instance it received.
        /// </summary>
        public IMvxAsyncCommand CloseConfigAsyncCommand => new MvxAsyncCommand(GoBack);
        public IMvxAsyncCommand GetConfigAsyncCommand => new MvxAsyncCommand(ReadCfgAsync, CanExecuteGetCfg);
        public IMvxAsyncCommand GetNewSerNumAsyncCommand => new MvxAsyncCommand(GetNewSerNumAsync);
        public IMvxAsyncCommand ReadTimeAndSensorDataAsyncCommand => new MvxAsyncCommand(ReadClockAsync, CanExecuteReadClock);
        public IMvxAsyncCommand SendClockAsyncCommand => new MvxAsyncCommand(SendClockAsync, CanExecuteSendClock);
        public IMvxAsyncCommand SendConfigAsyncCommand => new MvxAsyncCommand(SendCfgAsync, CanExecuteSendCfg);
        public IMvxAsyncCommand TestAsyncCommand => new MvxAsyncCommand(SendTestAsync, CanExecuteTest);
        #endregion
    }
}
