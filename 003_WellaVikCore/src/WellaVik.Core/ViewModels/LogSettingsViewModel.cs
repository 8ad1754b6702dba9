/*
 * Lets the user view and change log-file options for a receiver device and stores them through
 * IxvotiaRegistryParams. Prepare reads the stored settings into the checkbox fields. When logging
 * is on, it also creates a log file named from the device serial number and shows that file's
 * name. The OK command closes the page and then writes the checkbox values back.
 */
namespace WellaVik.Core.ViewModels
{
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using WellaVik.Core.Models;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// The navigation parameter is the device whose serial number goes into the log file name.
    /// </summary>
    public class LogSettingsViewModel : MvxViewModel<WellaVik.Core.Models.IxvotiaDevice>
    {
        /// <summary>
        /// A new command object is built on every read of this property.
        /// </summary>
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(GoBack);

        public bool IsChecked_AppendGpsData
        {
            get => _isChecked_AppendGpsData;
            set => SetProperty(ref _isChecked_AppendGpsData, value);
        }

        public bool IsChecked_CreateFilesDaily
        {
            get => _isChecked_CreateFilesDaily;
            set => SetProperty(ref _isChecked_CreateFilesDaily, value);
        }

        public bool IsChecked_CreateFilesHourly
        {
            get => _isChecked_CreateFilesHourly;
            set => SetProperty(ref _isChecked_CreateFilesHourly, value);
        }

        public bool IsChecked_UseLogFile
        {
            get => _isChecked_UseLogFile;
            set => SetProperty(ref _isChecked_UseLogFile, value);
        }

        public string LogFileName
        {
            get => _logFile;
            set => SetProperty(ref _logFile, value);
        }

        private bool _isChecked_AppendGpsData = false;
        private bool _isChecked_CreateFilesDaily = false;
        private bool _isChecked_CreateFilesHourly = false;
        private bool _isChecked_UseLogFile = false;
        /// <summary>
        /// This text stays when logging is off, because Prepare only replaces it inside the
        /// IsChecked_UseLogFile branch.
        /// </summary>
        private string _logFile = "none active";

        private IxvotiaRegistryParams _registryParams = null;
        private readonly IMvxNavigationService _navigationService;

        public LogSettingsViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(WellaVik.Core.Models.IxvotiaDevice device)
        {
            // RegistryRetrieve must run first, because the checks below read the fields it fills.
            // Those fields are assigned directly, so no change notifications fire; the view picks
            // the values up when it binds.
            RegistryRetrieve();
            if (IsChecked_UseLogFile)
            {
                _logFile = IxvotiaTextFile.CreateLogFile(@"c:\Contoso Instruments\IXVOTIA Trident Receiver\Log\", device.DeviceSerialNum, TimeStampResolutionE.Day, _isChecked_AppendGpsData);
                // A daily file is always created first. When hourly files are selected, a second,
                // hour-stamped file is created and its name replaces the daily one in _logFile.
                if (IsChecked_CreateFilesHourly)
                {
                    _logFile = IxvotiaTextFile.CreateLogFile(@"c:\Contoso Instruments\IXVOTIA Trident Receiver\Log\", device.DeviceSerialNum, TimeStampResolutionE.Hour, _isChecked_AppendGpsData);
                }
            }
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
            // Saving runs only after Close returns, using the values that were checked when OK was
            // pressed.
            RegistrySave();
        }

        private void RegistryRetrieve()
        {
            _registryParams = new IxvotiaRegistryParams();
            _registryParams.LoadLogFileParams();
            _registryParams.LoadGpsParams();
            // The stored GPS-logging flag is shown as the append-GPS-data option.
            _isChecked_AppendGpsData = _registryParams.IsGpsLogActive;    // log files append GPS data when GPS logging is active
            // Each read is guarded separately. A failure reading the log-file flag leaves logging
            // off, and a failure reading the hourly flag falls back to daily files. Either way,
            // exactly one of daily and hourly ends up true.
            try
            {
                _isChecked_UseLogFile = _registryParams.IsUsingLogFile;
            }
            catch (Exception)
            {
                _isChecked_UseLogFile = false;
            }
            try
            {
                if (_registryParams.IsHourlyLogActive)
                {
                    _isChecked_CreateFilesDaily = false;
                    _isChecked_CreateFilesHourly = true;
                }
                else
                {
                    _isChecked_CreateFilesDaily = true;
                    _isChecked_CreateFilesHourly = false;
                }
            }
            catch (Exception)
            {
                _isChecked_CreateFilesDaily = true;
                _isChecked_CreateFilesHourly = false;
            }
        }

        private void RegistrySave()
        {
            _registryParams = new IxvotiaRegistryParams();
            _registryParams.SaveLogFileParams(_isChecked_UseLogFile, _isChecked_CreateFilesHourly);
            // GPS parameters are reloaded so the saved GPS record keeps its stored baud rate and
            // COM port; only the append-GPS flag comes from this page.
            _registryParams.LoadGpsParams();
            _registryParams.SaveGpsParams(new IxvotiaReceiverGpsRetrieval(_registryParams.GpsBaud, _registryParams.GpsComPort, _isChecked_AppendGpsData));
        }
    }
}
