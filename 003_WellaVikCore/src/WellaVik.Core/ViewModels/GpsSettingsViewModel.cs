/*
 * Edits the GPS receiver settings: whether GPS is used, the baud rate and the COM port. Prepare
 * keeps the IxvotiaReceiverGpsRetrieval object passed in and chooses the baud index by matching
 * its BaudRate against BaudRateList. LoadComPorts then scans the ports, fills both this view's
 * list and the object's ComPortList, selects the saved port, and only then shows OK and Cancel. OK
 * writes the chosen baud rate, GPS flag and port back onto that shared object, saves it through a
 * new IxvotiaRegistryParams and closes; Cancel just closes. Both index setters read objects set up
 * in Prepare, so they only work after it.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{

    public class GpsSettingsViewModel
        : MvxViewModel<IxvotiaReceiverGpsRetrieval>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(GoBack_SaveSettings);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);
        //------------------view-model-to-view data-----------------------
        public bool IsCancelButtonVisible
        {
            get { return _isCancelButtonVisible; }
            private set => SetProperty(ref _isCancelButtonVisible, value);
        }

        public bool IsGpsActive
        {
            get { return _isGpsActive; }
            set => SetProperty(ref _isGpsActive, value);
        }

        public bool IsOkButtonVisible
        {
            get { return _isOkButtonVisible; }
            private set => SetProperty(ref _isOkButtonVisible, value);
        }

        /// <summary>
        /// With a list of four rates, 7 or -1 are stored as 0. The range check reads _gpsDataInfo,
        /// which Prepare assigns.
        /// </summary>
        public int SelectedBaudRateIndex
        {
            get { return _SelectedBaudRateIndex; }
            set
            {
                if ((value < 0) || (value >= _gpsDataInfo.BaudRateList.Count))
                    value = 0;    // don't allow it to be out of range (ie less than 0 or greater than list size)

                SetProperty(ref _SelectedBaudRateIndex, value);
            }
        }

        /// <summary>
        /// Pushes the index into _comPortList before storing it, and checks the range against that
        /// object's port count. So _comPortList, created in LoadComPorts, must exist first.
        /// </summary>
        public int SelectedComPortIndex
        {
            get { return _SelectedComPortIndex; }
            set
            {
                if ((value < 0) || (value >= _comPortList.NumSerialPortsAvailable))
                    value = 0;    // don't allow it to be out of range (ie less than 0 or greater than list size)

                _comPortList.SelectedComPortIdx = value;
                SetProperty(ref _SelectedComPortIndex, value);
            }
        }

        public string ComPortComboBoxStatus
        {
            get { return _comPortComboBoxStatus; }
            private set => SetProperty(ref _comPortComboBoxStatus, value);
        }

        /// <summary>
        /// Reads and writes BaudRate on the shared object directly, so a change made here stays on
        /// that object even if Cancel is pressed.
        /// </summary>
        public string SelectedGpsBaudRateItem
        {
            get
            {
                return _gpsDataInfo.BaudRate;
            }
            set
            {
                if (_gpsDataInfo.BaudRate != value)
                {
                    _gpsDataInfo.BaudRate = value;
                    RaisePropertyChanged(() => SelectedGpsBaudRateItem);
                }
            }
        }

        /// <summary>
        /// The getter reads the port from the shared object, but the setter stores into
        /// _selectedComPort. A null value is replaced by the port list's selected name, or else by
        /// its first port. OK does not use either; it takes the port by _SelectedComPortIndex.
        /// </summary>
        public string SelectedComPortItem
        {
            get
            {
                return _gpsDataInfo.ComPort;
            }
            set
            {
                if (value == null)   // shouldn't be (should already be assigned and loaded), but just in case, get a default...
                {
                    if (_comPortList.SelectedComPortName != null)
                        value = _comPortList.SelectedComPortName;
                    else
                        value = _comPortList.AvailableComPorts[0];   // Default is the first port
                }
                SetProperty(ref _selectedComPort, value);
            }
        }

        private ObservableCollection<string> _availableBaudrates = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableBaudRates
        {
            get { return _availableBaudrates; }
            set
            {
                SetProperty(ref _availableBaudrates, value);
            }
        }

        private MvxObservableCollection<string> _availableComPorts = new MvxObservableCollection<string>();
        public MvxObservableCollection<string> AvailableComPorts
        {
            get { return _availableComPorts; }
            set
            {
                SetProperty(ref _availableComPorts, value);
            }
        }

        //---------------------private data for this view-------------------
        private bool _isGpsActive;
        private bool _isOkButtonVisible;
        private bool _isCancelButtonVisible;
        private string _comPortComboBoxStatus;
        private string _selectedComPort;
        private int _SelectedBaudRateIndex;
        private int _SelectedComPortIndex;

        private readonly IMvxNavigationService _navigationService;
        private IxvotiaReceiverGpsRetrieval _gpsDataInfo;        // reference to gps baud rate class
        private IxvotiaComPortList _comPortList;   // reference to Com Port temporary class

        public GpsSettingsViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// The visibility flags are cleared through their backing fields, without notifications,
        /// and are set again at the end of LoadComPorts.
        /// </summary>
        public override void Prepare(IxvotiaReceiverGpsRetrieval Gps)
        {
            int baudRateIndex = 0;
            _isOkButtonVisible = false;
            _isCancelButtonVisible = false;

            _gpsDataInfo = Gps;
            IsGpsActive = Gps.IsUsingGps;
            // Contains matches "N/A" anywhere in the string. Index 2 is then clamped to 0 by the
            // setter if the list has fewer than three rates.
            if ((Gps.BaudRate == null) || (Gps.BaudRate.Contains("N/A")))    // default 57600
            {
                SelectedBaudRateIndex = 2;
            }
            else
            {
                // Finds the position of the saved rate. With rates "9600", "19200", "57600" and
                // BaudRate "19200", the index becomes 1. If no entry matches, the index keeps its
                // earlier value, which is 0 on a new instance.
                foreach (string baud in Gps.BaudRateList)
                {
                    if (baud.Equals(Gps.BaudRate))
                    {
                        SelectedBaudRateIndex = baudRateIndex;
                        break;
                    }
                    baudRateIndex++;
                }
            }

            RaisePropertyChanged(() => SelectedGpsBaudRateItem);      // update GUI
            // Shares the object's list rather than copying it. Setting the field means no
            // notification is raised here.
            _availableBaudrates = _gpsDataInfo.BaudRateList;   // Load up all the Baud rate options

            LoadComPorts(); // to examine  list of available com ports

        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        private async Task GoBack_SaveSettings()
        {
            IxvotiaRegistryParams registryParams;

            registryParams = new IxvotiaRegistryParams();

            // Turns the index back into the rate text; the index setter has already kept it in
            // range.
            _gpsDataInfo.BaudRate = _gpsDataInfo.BaudRateList[SelectedBaudRateIndex];       // save the setting in the list of options then
            _gpsDataInfo.IsUsingGps = _isGpsActive;
            // The index lines up with ComPortList because LoadComPorts adds to it in the same
            // order as to the view's list.
            if (_gpsDataInfo.ComPortList.Count > 0)    // no serial port on this machine: keep the saved one
                _gpsDataInfo.ComPort = _gpsDataInfo.ComPortList[_SelectedComPortIndex];

            registryParams.SaveGpsParams(_gpsDataInfo);     // save that rate and gps active state

            await _navigationService.Close(this);
        }

        /// <summary>
        /// Builds the port lists from an IxvotiaComPortList created with the saved port name.
        /// </summary>
        private void LoadComPorts()
        {
            int idx = 0;

            ComPortComboBoxStatus = "Scanning for Com Ports...";
            RaisePropertyChanged(() => ComPortComboBoxStatus);

            _comPortList = new IxvotiaComPortList(_gpsDataInfo.ComPort);

            // The shared object's list is cleared because that object outlives this view model, so
            // reopening the screen does not repeat ports. _availableComPorts belongs to this
            // instance and starts empty.
            _gpsDataInfo.ComPortList.Clear();
            foreach (string vComPort in _comPortList.AvailableComPorts)
            {
                _availableComPorts.Add(vComPort);
                _gpsDataInfo.ComPortList.Add(vComPort);
                // When the saved port is absent, SelectedComPortIndex is never set and stays 0, so
                // OK then picks the first scanned port.
                if (vComPort == _gpsDataInfo.ComPort)       // the saved one...
                {
                    SelectedComPortIndex = idx;
                }
                idx++;
            }

            // Set through the field, then announced on the next line so the view re-reads
            // SelectedComPortItem, which returns the shared object's port.
            _selectedComPort = _gpsDataInfo.ComPort;
            RaisePropertyChanged(() => SelectedComPortItem);

            // OK and Cancel become visible only after the scan; the notifications below tell the
            // view.
            _isOkButtonVisible = true;
            _isCancelButtonVisible = true;

            ComPortComboBoxStatus = "";
            RaisePropertyChanged(() => ComPortComboBoxStatus);
            RaisePropertyChanged(() => IsOkButtonVisible);
            RaisePropertyChanged(() => IsCancelButtonVisible);
        }
    }
}
