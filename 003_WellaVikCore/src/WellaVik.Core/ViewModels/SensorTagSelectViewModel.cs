/*
 * Lets the user choose depth and/or temperature sensor tags, then loads a tag code file and
 * forwards the shared filter parameters to the matching detail screen. Prepare must run before any
 * checkbox change, because the property setters write straight into the SensorTagInfo of the
 * parameters it stores. OkAsync sets the pulse-mode flags from the two choices and opens depth
 * setup when depth is chosen, otherwise temperature setup.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;

namespace WellaVik.Core.ViewModels
{
    public class SensorTagSelectViewModel : MvxViewModel<IxvotiaPostProcessFilterParams>
    {
        #region MVX Commands
        /// <summary>
        /// Each read builds a new command instance around the same handler.
        /// </summary>
        public IMvxAsyncCommand CancelConfigAsyncCommand => new MvxAsyncCommand(GoBack);
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        #endregion // MVX Commands

        #region MVX Properties
        private bool _isUsingDepthSensor;
        public bool IsUsingDepthSensor
        {
            get => _isUsingDepthSensor;
            set
            {
                // Mirrors the choice into the shared parameters before updating the bound field,
                // so the flag is current even if OK is never pressed.
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepth = value;
                SetProperty(ref _isUsingDepthSensor, value);
            }
        }
        private bool _isUsingTemperatureSensor;
        public bool IsUsingTemperatureSensor
        {
            get => _isUsingTemperatureSensor;
            set
            {
                _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature = value;
                SetProperty(ref _isUsingTemperatureSensor, value);
            }
        }

        private string _ErrorMessage;
        /// <summary>
        /// Setting this raises no change notice; OkAsync raises one itself after writing the
        /// backing field.
        /// </summary>
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        #endregion // MVX Properties
        #region Data Members
        private IxvotiaPostProcessFilterParams _PostProcessFilterParams;

        private readonly IMvxNavigationService _navigationService;
        #endregion //  Data Members


        #region Ctors
        //! Default Ctor
        public SensorTagSelectViewModel(IMvxNavigationService navigationService) : base()
        {
            _navigationService = navigationService;
        }
        #endregion //Ctors
        public override void Prepare(IxvotiaPostProcessFilterParams filterParams)
        {
            _PostProcessFilterParams = filterParams;
            // Backing fields are set directly so the setters do not write the same values back;
            // the two notices below then refresh the view.
            _isUsingDepthSensor = _PostProcessFilterParams.SensorTagInfo.IsUsingDepth;
            _isUsingTemperatureSensor = _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature;

            RaisePropertyChanged(() => IsUsingDepthSensor);
            RaisePropertyChanged(() => IsUsingTemperatureSensor);

            // make sure the working directory exists
            var dirInfo = new DirectoryInfo("c:\\Example Instruments Co\\IXVOTIA Trident Receiver\\Depth and Temperature Tags\\");
            // Create also builds any missing parent folders; this is the folder that OkAsync opens
            // for file selection.
            if (!dirInfo.Exists)
            {
                dirInfo.Create();
            }
        }

        #region Command Implementation
        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }
        private async Task OkAsync()
        {
            _PostProcessFilterParams.SensorTagInfo.CodeFileName = IxvotiaTextFile.SelectTextFile("c:\\Example Instruments Co\\IXVOTIA Trident Receiver\\Depth and Temperature Tags\\", "Enter File Containing Depth/Temperature Tag Codes");

            // An import failure leaves the screen open with the error text and changes no sensor
            // flags.
            if (!_PostProcessFilterParams.SensorTagInfo.ImportSensorTagCodes(_PostProcessFilterParams.SensorTagInfo.CodeFileName))
            {
                // display error status; file not found, empty, etc
                this._ErrorMessage = _PostProcessFilterParams.SensorTagInfo.ErrorMessage;
                await RaisePropertyChanged(() => ErrorMessage);
                return;
            }
            // Depth takes priority for navigation: with both boxes ticked, only the depth screen
            // opens, with triple pulse on and single and double pulse off. Depth alone turns
            // temperature and triple pulse off. With neither ticked, nothing more happens after
            // the import.
            if (IsUsingDepthSensor)
            {
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepth = true;
                _PostProcessFilterParams.SensorTagInfo.IsUsingTempSinglePulse = false;
                _PostProcessFilterParams.SensorTagInfo.IsUsingTempStandard = false;
                if (IsUsingTemperatureSensor)
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature = true;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthSinglePulse = false;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = false; 
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = true;
                }
                else
                {
                    _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature = false;
                    _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = false;
                }
                await _navigationService.Navigate<DepthTagInfoViewModel, IxvotiaPostProcessFilterParams>(_PostProcessFilterParams);
            }
            else if (IsUsingTemperatureSensor)
            {
                // Temperature alone clears depth and every depth pulse mode before the temperature
                // screen opens.
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepth = false;
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepthSinglePulse = false; 
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardDoublePulse = false; 
                _PostProcessFilterParams.SensorTagInfo.IsUsingDepthStandardTriplePulse = false;
                await _navigationService.Navigate<TemperatureTagInfoViewModel, IxvotiaPostProcessFilterParams>(_PostProcessFilterParams);
            }
        }
        #endregion  Command Implementation
    }
}
