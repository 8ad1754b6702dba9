/*
 * Collects depth-tag pulse options and a barometric pressure entered in selectable units for a
 * post-processing filter run. The chosen options are written into the filter parameters' sensor
 * tag info, saved, and the app then moves on to the status view. Pressure is held both as the
 * entered value and as millibars: changing the unit converts the stored millibar value into the
 * new unit. Prepare loads these values from the tag info and must run first, because several
 * getters use the parameters.
 */
using System;
using System.IO; // DirectoryInfo, used in Prepare to create folder that holds the binary files
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models; // IxvotiaSensorTagInfo,  etc
using WellaVik.Core.Services;

namespace WellaVik.Core.ViewModels
{
    /// <summary>
    /// The view model receives the filter parameters through navigation and edits their
    /// SensorTagInfo in place.
    /// </summary>
    public class DepthTagInfoViewModel : MvxViewModel<IxvotiaPostProcessFilterParams>
    {
        bool _isUsingTemperatureSensor;
        bool _isChecked_DepthSinglePulse, _isChecked_DepthStd;
        /// <summary>
        /// Text backing fields for the bound properties. _EnteredPressure and _milliBarEquiv are
        /// rebuilt from the numeric fields whenever their getters run.
        /// </summary>
        string _depthStdLabel, _EnteredPressure, _ErrorMessage, _milliBarEquiv, _pressureUnits;
        /// <summary>
        /// _enteredPressureVal is in the selected unit and _mBarVal is in millibars. MilliBarEquiv
        /// and SelectedPressureUnitsIndex convert between the two.
        /// </summary>
        double _enteredPressureVal, _mBarVal;
        int _SelectedPressureUnitsIndex;

        IxvotiaPostProcessFilterParams _PostProcessFilterParams;
        private readonly IMvxNavigationService _navigationService;

        public bool IsChecked_DepthSinglePulse
        {
            get => _isChecked_DepthSinglePulse;
            set {
                    value = false;
                    if (value)
                    {
                        _isChecked_DepthStd = false;
                        _isChecked_DepthSinglePulse = true;
                    }
                    SetProperty(ref _isChecked_DepthSinglePulse, value);
                }
            }
            
            /// <summary>
            /// Setting this true also clears the single-pulse option. Setting it false leaves the
            /// single-pulse option unchanged.
            /// </summary>
            public bool IsChecked_DepthStd
            {
                get => _isChecked_DepthStd; 
                set {
                        if (value)
                        {
                            _isChecked_DepthStd = true;
                            _isChecked_DepthSinglePulse = false;
                        }
                    SetProperty(ref _isChecked_DepthStd, value);
                }
        }

        /// <summary>
        /// A negative index becomes 0, and an index above the unit list count also becomes 0. Once
        /// the parameters exist, a changed index converts the last millibar value into the new unit
        /// and raises the pressure text and unit name.
        /// </summary>
        public int SelectedPressureUnitsIndex 
        { 
            get => _SelectedPressureUnitsIndex;
            set
                {
                    if (value < 0)
                    { value = 0; }

                    if (_PostProcessFilterParams != null)
                    {
                        if (value > _PostProcessFilterParams.SensorTagInfo.PressureUnitList.Count )
                        { value = 0; }

                        if (_SelectedPressureUnitsIndex != value)
                        {
                            _SelectedPressureUnitsIndex = value;
                            _enteredPressureVal = _PostProcessFilterParams.SensorTagInfo.ConvertPressureFrom_mBar(value, _mBarVal);
                            _EnteredPressure = Convert.ToString(_enteredPressureVal);
                            RaisePropertyChanged(() => EnteredPressure);
                            RaisePropertyChanged(() => PressureUnits);
                        }

                    }
                    SetProperty(ref _SelectedPressureUnitsIndex, value);
                
                
                }
        }

        public string DepthStdLabel
        {
            get => _depthStdLabel;
            private set => SetProperty(ref _depthStdLabel, value);
        }

        /// <summary>
        /// The getter rebuilds the text from the numeric value on every read. The setter parses the
        /// input, and text that cannot be parsed, such as "abc", sets the value to 0.
        /// </summary>
        public string EnteredPressure
        {
            get { 
                _EnteredPressure = Convert.ToString(_enteredPressureVal); 
                return _EnteredPressure;
            }
            set {
                if (_EnteredPressure != value)
                {
                    SetProperty(ref _EnteredPressure, value);
                    double.TryParse(value, out _enteredPressureVal);
                }
            }
        }

        /// <summary>
        /// This property raises no change event, so a bound view shows a new message only after it
        /// reads the property again.
        /// </summary>
        public string ErrorMessage    
        {
            get => _ErrorMessage;
            set {  _ErrorMessage = value; }
        }

        /// <summary>
        /// The unit name comes from the tag info for the current index, so Prepare must have run.
        /// </summary>
        public string PressureUnits
        {
            get {
                _pressureUnits = _PostProcessFilterParams.SensorTagInfo.GetPressureUnitStringName(_SelectedPressureUnitsIndex);
                return _pressureUnits;
            }
        }

        public string MilliBarEquiv
        {
            get
            {
                _mBarVal = _PostProcessFilterParams.SensorTagInfo.ConvertPressureTo_mBar(_SelectedPressureUnitsIndex, _enteredPressureVal);
                _milliBarEquiv = Convert.ToString(_mBarVal);
                return _milliBarEquiv;
            }
            set
            {
                if (_milliBarEquiv != value)
                {
                    _milliBarEquiv = value;
                    _mBarVal = Convert.ToDouble(value);
                    RaisePropertyChanged(() => MilliBarEquiv);
                }
            }
        }

        // constructor
        public DepthTagInfoViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }
        
        /// <summary>
        /// The unit index comes from casting the tag info's PressureUnit. The standard depth option
        /// starts checked, and the label depends on whether the temperature sensor is used.
        /// </summary>
        public override void Prepare(IxvotiaPostProcessFilterParams filterParams)
        {
            _PostProcessFilterParams = filterParams;
            _enteredPressureVal = _PostProcessFilterParams.SensorTagInfo.BarometricPressure;
            _SelectedPressureUnitsIndex = (int)_PostProcessFilterParams.SensorTagInfo.PressureUnit;
            _isUsingTemperatureSensor = _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature;

            _isChecked_DepthStd = true;

            if (_isUsingTemperatureSensor)
            {
                DepthStdLabel = "Depth given with 3rd pulse, Temperature given with 2nd pulse ";
            }
            else
            {
                DepthStdLabel = "Depth given with 2nd pulse";
            }
            RaisePropertyChanged(() => DepthStdLabel);
            RaisePropertyChanged(() => EnteredPressure);
            RaisePropertyChanged(() => PressureUnits);

            // Create the folder that we will store the Bin Files in if one doesn't already exist
            DirectoryInfo theFolder = new DirectoryInfo(@"c:\Northwind Devices\IXVOTIA Trident Receiver\Depth and Temperature Tags\");
            // The folder is created only when missing, so an existing folder and its contents are
            // left as they are.
            if (!theFolder.Exists){  theFolder.Create(); }  // actually creates it        
        }

        // Go Back
        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        // OK Button pressed execute this first.
        private async Task OkAsync()
        {
        
            // The pulse modes map to tag types as follows. With temperature and the standard
            // option, the type is StandardTriple; with temperature and no standard option, None.
            // Without temperature, the standard option gives StandardDouble and no standard option
            // gives Single. Both temperature pulse flags are always cleared.
            _PostProcessFilterParams.SensorTagInfo.IsUsingDepthSinglePulse = IsChecked_DepthSinglePulse;
            _PostProcessFilterParams.SensorTagInfo.IsUsingTemp4gAlternating = false;
            _PostProcessFilterParams.SensorTagInfo.IsUsingTempSinglePulse = false;

            if (_isUsingTemperatureSensor)
            {
                // we're using Temperature and/or Depth and we are using the alternating pulse mode
                if (_isChecked_DepthStd)
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = true;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.TypeOfDepthTag = IxvotiaSensorTagInfo.PressureTagType.StandardTriple;
                }
                else
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.TypeOfDepthTag = IxvotiaSensorTagInfo.PressureTagType.None;
                }

            }
            else
            {
                // we're only using depth and we are NOT using the alternating pulse mode
                if (_isChecked_DepthStd)
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = true;
                    _PostProcessFilterParams.SensorTagInfo.TypeOfDepthTag = IxvotiaSensorTagInfo.PressureTagType.StandardDouble;
                }
                else
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.TypeOfDepthTag = IxvotiaSensorTagInfo.PressureTagType.Single;
                }
            }

            // The settings are saved before navigating, so the status view works from the stored
            // values.
            _PostProcessFilterParams.SensorTagInfo.RegistrySave();
            await _navigationService.Navigate<FilterPostProcessStatusViewModel, IxvotiaPostProcessFilterParams>(_PostProcessFilterParams);
        }

        #region Commands x2  - CancelConfigAsyncCommand; OkAsyncCommand 
        /// <summary>
        /// Each property access builds a new command. Cancel only closes the view and saves
        /// nothing.
        /// </summary>
        public IMvxAsyncCommand CancelConfigAsyncCommand => new MvxAsyncCommand(GoBack);
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        #endregion
    }
}
