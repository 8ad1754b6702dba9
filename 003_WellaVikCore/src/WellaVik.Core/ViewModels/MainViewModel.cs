/*
 * Drives the main screen. At start-up it reads saved manager, GPS and driver settings and performs
 * first-run installs of Python and the USB driver. It then routes the user to receiver connection,
 * configuration, logging, filtering and tool pages. A ConnectionService created in Initialize
 * holds the device list, the selected device and the connection state. ConnectionStatus,
 * ReceiversPresent and SelectedReceiverItem read through to that service with no null check, so
 * they need Initialize to have run. The connect, disconnect and load-devices commands are handed
 * to that service, and their CanExecute checks read busy flags that are set around each operation.
 */
namespace WellaVik.Core.ViewModels
{
    using Microsoft.Extensions.Logging;
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using WellaVik.Core.Models;
    using WellaVik.Core.PythonWrapperClasses;
    using WellaVik.Core.Services;
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines the <see cref="MainViewModel" />.
    /// </summary>
    public class MainViewModel : MvxViewModel
    {
        /// <summary>
        /// Each busy flag is set true on entry to its operation and cleared on both the success and
        /// the exception path. The CanExecute methods below read these flags to block re-entry.
        /// </summary>
        private bool _isConnectingDevice = false;
        private readonly bool _isConnectionBusy = false;
        private bool _isRetrievingRecConnections = false;
        private bool _isDisconnectingDevice = false;

        private bool _isViewHeaderVisible = false;
        /// <summary>
        /// Edit-configuration is the default choice, so OK opens the configuration page unless
        /// filtering is checked.
        /// </summary>
        private bool _isChecked_EditConfig = true;
        private bool _isChecked_ConnectToReceiver = false;
        private bool _isChecked_FilterData = false;
        private bool _isChecked_Logging = false;

        private string _AppStatus = "";
        private string _errorMessage;
        private string _AccessLevel = "";

        /// <summary>
        /// Copied onto the connected device before the configuration page opens.
        /// </summary>
        private bool _isFactoryPrivilege = false;
        private IxvotiaRegistryParams _ixvotiaRegistryParams = null;

        /// <summary>
        /// Index into ConnectionService.DevicesPresent. It is synced from the service's
        /// SelectedDevice each time the device list loads, and it is passed to connect and
        /// disconnect.
        /// </summary>
        private int _selectedReceiverIndex;

        private ConnectionService _connection = null;

        private readonly IMvxNavigationService _navigationService;
        private readonly ILogger<MainViewModel> _logger;

        /// <summary>
        /// Each command property builds a new MvxAsyncCommand on every read. The three passed to
        /// ConnectionService in Initialize are the instances that service keeps.
        /// </summary>
        public IMvxAsyncCommand AboutAsyncCommand => new MvxAsyncCommand(AboutAsync);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(CancelAsync);
        public IMvxAsyncCommand CombineAsyncCommand => new MvxAsyncCommand(CombineAsync);
        public IMvxAsyncCommand ConnectToReceiverAsyncCommand => new MvxAsyncCommand(ConnectToReceiverAsync, CanExecuteConnectDevice);
        public IMvxAsyncCommand DisconnectFromReceiverAsyncCommand => new MvxAsyncCommand(DisconnectFromReceiverAsync, CanExecuteDisconnectDevice);
        public IMvxAsyncCommand InstallDriverAsyncCommand => new MvxAsyncCommand(InstallDriverAsync);
        public IMvxAsyncCommand InstallGpsLogFunctionAsyncCommand => new MvxAsyncCommand(InstallGpsLogFunAsync);
        public IMvxAsyncCommand LoadupRecConnectionsAsyncCommand => new MvxAsyncCommand(LoadupRecConnectionsAsync, CanExecuteLoadRecConnections);
        public IMvxAsyncCommand ManagerAsyncCommand => new MvxAsyncCommand(ManagerAsync);
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync, CanExecuteLoggingOrConfig);
        public IMvxAsyncCommand ViewAcousticRecDataBaseCommand => new MvxAsyncCommand(ViewAcousticRecDataBaseAsync);

        /// <summary>
        /// Returns false until the connection service exists; IsOpen behaves the same way and gates
        /// the configuration and logging pages.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (this._connection == null) { return false; }
                return this._connection.IsConnected;
            }
        }

        public bool IsOpen
        {
            get
            {
                if (this._connection == null) { return false; }
                return this._connection.IsOpen;
            }
        }

        public bool IsChecked_ConnectToReceiver
        {
            get => _isChecked_ConnectToReceiver;
            set => SetProperty(ref _isChecked_ConnectToReceiver, value);
        }

        public bool IsChecked_EditConfig
        {
            get => _isChecked_EditConfig;
            set => SetProperty(ref _isChecked_EditConfig, value);
        }

        public bool IsChecked_FilterData
        {
            get => _isChecked_FilterData;
            set => SetProperty(ref _isChecked_FilterData, value);
        }

        public bool IsChecked_Logging
        {
            get => _isChecked_Logging;
            set => SetProperty(ref _isChecked_Logging, value);
        }

        public bool IsViewHeaderVisible
        {
            get => _isViewHeaderVisible;
            private set => SetProperty(ref _isViewHeaderVisible, value);
        }

        public string AppStatus
        {
            get
            {
                // Once the connection status contains "- Ready", a leftover "A receiver connection
                // is required" hint is cleared when this property is read.
                if (_connection != null && _connection.Status.Contains("- Ready"))
                {
                    if (_AppStatus.Contains("A receiver connection is required"))
                    {
                        _AppStatus = "";
                    }
                }
                return _AppStatus;
            }
            set
            {
                // Raises the change only when the text differs. Several methods write _AppStatus
                // directly and then raise the notification themselves.
                if (_AppStatus != value)
                {
                    _AppStatus = value;
                    RaisePropertyChanged(() => AppStatus);
                }
            }
        }

        public string ConnectionStatus => this._connection.Status;

        public string ErrorMessage
        {
            get { return this._errorMessage; }
        }

        /// <summary>
        /// Gets or sets the list of available receivers
        /// </summary>
        public ObservableCollection<IxvotiaDevice> ReceiversPresent
        {
            get
            { return this._connection.DevicesPresent; }
            // SetProperty takes the service's DevicesPresent by ref, so that member must be a
            // field; the list lives in the service, not here.
            set
            { SetProperty(ref this._connection.DevicesPresent, value); }
        }

        public IxvotiaDevice SelectedReceiverItem
        {
            get
            { return this._connection.Device; }
            set
            {
                // A null selection keeps the current device, or falls back to the service's
                // EmptyDevice if none is set. As a result, this setter never stores null in
                // Device.
                if (value == null && this._connection.Device != null) { value = this._connection.Device; }
                else if (value == null) { value = this._connection.EmptyDevice; }
                SetProperty(ref this._connection.Device, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainViewModel"/> class.
        /// </summary>
        /// <param name="navigationService">The navigationService<see cref="IMvxNavigationService"/>.</param>
        /// <param name="logger">The logger<see cref="ILogger{MainViewModel}"/>.</param>
        public MainViewModel(IMvxNavigationService navigationService, ILogger<MainViewModel> logger)
        {
            _navigationService = navigationService;
            _logger = logger;
            IsChecked_EditConfig = true;
        }

        private bool CanExecuteConnectDevice()
        {
            if (!_isConnectingDevice && !_isConnectionBusy) { return true; }
            return false;
        }

        private bool CanExecuteDisconnectDevice()
        {
            if (!_isDisconnectingDevice) { return true; }
            return false;
        }

        private bool CanExecuteLoadRecConnections()
        {
            if (!_isConnectingDevice && !_isRetrievingRecConnections && !_isConnectionBusy)
            { return true; }
            return false;
        }

        private bool CanExecuteLoggingOrConfig()
        {
            return true;
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // The registry parameters must exist before LoadSavedAppParametersAsync, which reads
            // and writes through them; _connection is still null during that call.
            _ixvotiaRegistryParams = new IxvotiaRegistryParams();
            await LoadSavedAppParametersAsync();
            // Repeats the access-level check using the _AccessLevel that
            // LoadSavedAppParametersAsync stored. Header visibility is set on the field, so no
            // change notification is raised here.
            if (_AccessLevel == "Factory")
            {
                _isViewHeaderVisible = true;
                _isFactoryPrivilege = true;
            }
            else
            {
                _isViewHeaderVisible = false;
                _isFactoryPrivilege = false;
            }

            // The service is built after the first-run installs finish. It receives the load,
            // connect and disconnect commands so it can run them itself.
            _connection = new ConnectionService(this.LoadupRecConnectionsAsyncCommand, this.ConnectToReceiverAsyncCommand, this.DisconnectFromReceiverAsyncCommand) { };

            // Tells the view to read the selected device now that the service exists.
            await RaisePropertyChanged(() => SelectedReceiverItem);
        }

        private async Task AboutAsync()
        {
            await _navigationService.Navigate<AboutViewModel, IxvotiaDevice>(_connection.Device);
        }

        private async Task CancelAsync()
        {
            // LoadupRecConnectionsAsync checks this flag and skips loading devices once it is set.
            // "Exiting..." then stays shown for 1.5 seconds.
            this._connection.IsCancelled = true;
            _AppStatus = $"Exiting..."; await RaisePropertyChanged(() => AppStatus);
            await Task.Delay(1500);
        }

        private async Task CombineAsync()
        {
            await _navigationService.Navigate<CombineFilesViewModel, IxvotiaRegistryParams>(_ixvotiaRegistryParams);
        }

        private async Task ConnectToReceiverAsync()
        {
            try
            {
                _isConnectingDevice = true;
                // Connect and open are separate steps. Properties are raised after each step, so
                // the view shows the connected state before the open finishes. If either step
                // throws, the flag is cleared and the exception message goes to ErrorMessage.
                await this._connection.ConnectDeviceAsync(_selectedReceiverIndex);
                await RaisePropertyChanged(() => IsConnected);
                await RaisePropertyChanged(() => ConnectionStatus);
                await RaisePropertyChanged(() => SelectedReceiverItem);
                await RaisePropertyChanged(() => AppStatus);

                await this._connection.OpenDeviceAsync();
                await RaisePropertyChanged(() => ConnectionStatus);
                await RaisePropertyChanged(() => AppStatus);
                _isConnectingDevice = false;
            }
            catch (Exception exceptionObj)
            {
                _errorMessage = exceptionObj.Message;
                _isConnectingDevice = false;
                await RaisePropertyChanged(() => ErrorMessage);
            }
        }

        private async Task DisconnectFromReceiverAsync()
        {
            try
            {
                _isDisconnectingDevice = true;
                // Uses the same selected index as connect. The view is told to refresh connection,
                // status and selection right after the call.
                this._connection.DisconnectDeviceAsync(_selectedReceiverIndex);
                await RaisePropertyChanged(() => IsConnected);
                await RaisePropertyChanged(() => ConnectionStatus);
                await RaisePropertyChanged(() => SelectedReceiverItem);
                await RaisePropertyChanged(() => AppStatus);
                _isDisconnectingDevice = false;
            }
            catch (Exception exceptionObj)
            {
                _errorMessage = exceptionObj.Message;
                _isDisconnectingDevice = false;
                await RaisePropertyChanged(() => ErrorMessage);
            }
        }

        private async Task InstallDriverAsync()
        {
            await _navigationService.Navigate<InstallDriverViewModel, IxvotiaRegistryParams>(_ixvotiaRegistryParams);
        }

        private async Task InstallGpsLogFunAsync()
        {
            await _navigationService.Navigate<InstallGpsLogFunViewModel, IxvotiaRegistryParams>(_ixvotiaRegistryParams);
        }

        /// <summary>
        /// Defines the <see cref="LoadupRecConnectionsAsync"/>.
        /// </summary>
        /// <returns>The <see cref="Task"/>.</returns>
        private async Task LoadupRecConnectionsAsync()
        {
            try
            {
                _isRetrievingRecConnections = true;
                await Task.Delay(100);
                // After CancelAsync has set IsCancelled, nothing is loaded, but the busy flag is
                // still cleared below.
                if (!_connection.IsCancelled)
                {
                    await _connection.LoadupDevicesAsync();
                    await RaisePropertyChanged(() => ReceiversPresent);
                    // The service decides which device is selected, and the local index follows
                    // it. Example: the service reports SelectedDevice 2 while the index is 0, so
                    // the index becomes 2 and DevicesPresent[2] is selected. An empty list makes
                    // the indexer throw, and the catch reports that through ErrorMessage.
                    if (_selectedReceiverIndex != _connection.SelectedDevice)
                    {
                        _selectedReceiverIndex = _connection.SelectedDevice;
                    }
                    SelectedReceiverItem = _connection.DevicesPresent[_selectedReceiverIndex];
                    await RaisePropertyChanged(() => SelectedReceiverItem);
                    await RaisePropertyChanged("SelectedReceiverIndex");
                    await RaisePropertyChanged(() => IsConnected);
                    await RaisePropertyChanged(() => ConnectionStatus);
                }
                _isRetrievingRecConnections = false;
            }
            catch (Exception exceptionObj)
            {
                _errorMessage = exceptionObj.Message;
                _isRetrievingRecConnections = false;
                await RaisePropertyChanged(() => ErrorMessage);
            }
        }

        private async Task LoadSavedAppParametersAsync()
        {
            string resultParameter;

            resultParameter = _ixvotiaRegistryParams.LoadManagerParams();
            // A non-null result is shown as the status; null leaves the status unchanged. The same
            // pattern applies to the GPS and driver loads below.
            if (resultParameter != null) { AppStatus = resultParameter; }

            _AccessLevel = _ixvotiaRegistryParams.AccessLevel;
            // Only the exact string "Factory" grants factory privilege and the header; any other
            // level, including empty, does not.
            if (_AccessLevel == "Factory")
            {
                _isViewHeaderVisible = true;
                _isFactoryPrivilege = true;
            }
            else
            {
                _isViewHeaderVisible = false;
                _isFactoryPrivilege = false;
            }

            resultParameter = _ixvotiaRegistryParams.LoadGpsLogFunInstallParams();
            if (resultParameter != null)
            {
                AppStatus = resultParameter; await RaisePropertyChanged(() => AppStatus);
            }
            // First-run installs happen only while the GPS log function is recorded as not
            // installed. In that case Python is installed and the result saved. Inside the same
            // branch, the USB driver install page opens if the driver is also recorded as not
            // installed.
            if (!_ixvotiaRegistryParams.IsGpsLogFunDriverInstalled)
            {
                AppStatus = $"Installing Python for Gps Log Functionality"; await RaisePropertyChanged(() => AppStatus);
                bool isSuccessful = IxvotiaInstallPython.Run(out resultParameter);
                if (isSuccessful) { AppStatus = "This was the first time so extra functionality has automatically installed."; }
                else { AppStatus = resultParameter; }
                await RaisePropertyChanged(() => AppStatus);

                // The Python install outcome is stored either way, so a failed install is recorded
                // as false.
                _ixvotiaRegistryParams.SaveGpsLogFunctionalityParams(isSuccessful);

                resultParameter = _ixvotiaRegistryParams.LoadDriverParams();
                if (resultParameter != null) { AppStatus = resultParameter; await RaisePropertyChanged(() => AppStatus); }
                if (!_ixvotiaRegistryParams.IsDriverInstalled)
                {
                    AppStatus = $"Installing Driver"; await RaisePropertyChanged(() => AppStatus);
                    await InstallDriverAsync();
                    AppStatus = "This was the first time so the UsbXpress driver has automatically installed.";
                    await RaisePropertyChanged(() => AppStatus);

                    // The driver is recorded as installed once the navigation to the install page
                    // returns.
                    _ixvotiaRegistryParams.SaveDriverParams(true);
                }
            }

        }

        private async Task ManagerAsync()
        {
            await _navigationService.Navigate<ManagerViewModel, IxvotiaRegistryParams>(_ixvotiaRegistryParams);
        }

        private async Task OkAsync()
        {
            // "Wait..." is shown before any navigation; each branch below replaces it.
            _AppStatus = $"Wait..."; await RaisePropertyChanged(() => AppStatus);
            // Options are checked in a fixed order: filter, then edit configuration, then logging,
            // and the first checked one wins. Editing and logging need an open receiver; without
            // one, they leave an explanatory status message instead.
            if (IsChecked_FilterData)
            {
                await _navigationService.Navigate<FilterPostProcessDataViewModel, IxvotiaRegistryParams>(_ixvotiaRegistryParams);
                _AppStatus = $"";
            }
            else if (IsChecked_EditConfig)
            {
                if (IsOpen)
                {
                    // The device carries the access privilege into the configuration page.
                    _connection.Device.HasFactoryPrivilege = _isFactoryPrivilege;
                    await _navigationService.Navigate<ConfigViewModel, IxvotiaDevice>(_connection.Device);
                    _AppStatus = $"";
                }
                else { _AppStatus = $"A receiver connection is required to Edit the configuaration."; }
            }
            else if (IsChecked_Logging)
            {
                if (IsOpen)
                {
                    await _navigationService.Navigate<LoggingViewModel, IxvotiaDevice>(_connection.Device);
                    _AppStatus = $"";
                }
                else { _AppStatus = $"A receiver connection is required to Log incoming data."; }
            }
            else { _AppStatus = $""; }
            await RaisePropertyChanged(() => AppStatus);
        }

        private async Task ViewAcousticRecDataBaseAsync()
        {
            string databaseFile;
            Process process = new Process
            {
                EnableRaisingEvents = false
            };
            try
            {
                databaseFile = @"C:\TridentDBTools\SonicRecAdministration.exe";
                process.StartInfo.FileName = databaseFile;
                process.StartInfo.UseShellExecute = true;

                process.Start();
                // WaitForExit keeps this command running until the external database tool exits.
                process.WaitForExit();
            }
            catch (Exception exceptionObj)
            {
                // A missing executable or a start failure is reported in the status line with the
                // file path and the exception message.
                _AppStatus = "Failed attempt to read the Trident database at: " + process.StartInfo.FileName + " " + exceptionObj.Message;
                await RaisePropertyChanged(() => AppStatus);
            }
        }
    }
}
