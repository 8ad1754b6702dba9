/*
 * Lets the user pick one temperature tag mode for the shared filter parameters, saves the choice
 * and moves on to the processing status screen. The checkbox setters act like radio buttons by
 * clearing the other backing fields when one is set true, and single pulse can never become true.
 * Prepare loads the stored flags in a fixed order, and OkAsync writes them back, picks
 * TypeOfTemperatureTag and saves before navigating.
 */
using System.Threading.Tasks;

using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;

namespace WellaVik.Core.ViewModels
{
    public class TemperatureTagInfoViewModel : MvxViewModel<IxvotiaPostProcessFilterParams>
    {
        #region Mvx Commands
        public IMvxAsyncCommand CancelConfigAsyncCommand => new MvxAsyncCommand(GoBack);
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        #endregion // Mvx Commands

        #region MVX properties

        private bool _isChecked_Temp4gAlternating;
        public bool IsChecked_Temp4gAlternating { get => _isChecked_Temp4gAlternating; set
            {
                // Force some sanity checking on the radio buttons
                if (value == true)
                {
                    // The other fields are cleared without change notices, so the view shows those
                    // changes only on a later refresh.
                    _isChecked_TempSinglePulse = false;
                    _isChecked_TempStd = false;
                }
                SetProperty(ref _isChecked_Temp4gAlternating, value);
            }
        }

        private bool _isChecked_TempSinglePulse;
        public bool IsChecked_TempSinglePulse
        {
            get => _isChecked_TempSinglePulse;
            set
            {
                // Any assignment stores false, so single pulse cannot be selected through this
                // property.
                value = false;
                SetProperty(ref _isChecked_TempSinglePulse, value);
            }
        }

        private bool _isChecked_TempStd;
        public bool IsChecked_TempStd
        {
            get => _isChecked_TempStd;
            set
            {
                // Force some sanity checking on the radio buttons
                if (value == true)
                {
                    _isChecked_Temp4gAlternating = false;
                    _isChecked_TempSinglePulse = false;
                }
                SetProperty(ref _isChecked_TempStd, value);
            }
        }
        private string _ErrorMessage;
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        #endregion // MVX Properties

        #region Data Members

        private IxvotiaPostProcessFilterParams _PostProcessFilterParams;
        private readonly IMvxNavigationService _navigationService;


        #endregion // Data Members
        #region Ctors
        // Default Ctor
        public TemperatureTagInfoViewModel(IMvxNavigationService navigationService) : base()
        {
            _navigationService = navigationService;
        }
        #endregion // Ctors

        #region Overrides
        public override void Prepare(IxvotiaPostProcessFilterParams filterParams)
        {
            _PostProcessFilterParams = filterParams;
            _PostProcessFilterParams.SensorTagInfo.IsUsingTemperature = true;
            // Load order settles conflicts: if 4g alternating and standard were both stored true,
            // the standard setter then clears the 4g field, and the notice below shows that
            // cleared value.
            IsChecked_Temp4gAlternating = _PostProcessFilterParams.SensorTagInfo.IsUsingTemp4gAlternating;
            // The stored single-pulse flag is reset to false, and the chained result, false, goes
            // to the property.
            IsChecked_TempSinglePulse = _PostProcessFilterParams.SensorTagInfo.IsUsingTempSinglePulse =  false;
            IsChecked_TempStd = _PostProcessFilterParams.SensorTagInfo.IsUsingTempStandard;
             
            RaisePropertyChanged(() => IsChecked_Temp4gAlternating);
        }


        #endregion // Overrides
        #region Command Implementation
        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }
        private async Task OkAsync()
        {
            // Priority is 4g alternating, then single, then standard; with none checked,
            // TypeOfTemperatureTag keeps its previous value.
            if (_isChecked_Temp4gAlternating)
            {
                _PostProcessFilterParams.SensorTagInfo.TypeOfTemperatureTag = IxvotiaSensorTagInfo.TemperatureTagType.Temp4gAlternating; 
            }
            else if (IsChecked_TempSinglePulse)
            {
                _PostProcessFilterParams.SensorTagInfo.TypeOfTemperatureTag = IxvotiaSensorTagInfo.TemperatureTagType.Single;
            }
            else if (IsChecked_TempStd)
            {
                _PostProcessFilterParams.SensorTagInfo.TypeOfTemperatureTag = IxvotiaSensorTagInfo.TemperatureTagType.Standard;
            }
            // All three flags are written back even when false, then saved through RegistrySave
            // before the next screen opens.
            _PostProcessFilterParams.SensorTagInfo.IsUsingTemp4gAlternating = _isChecked_Temp4gAlternating;
            _PostProcessFilterParams.SensorTagInfo.IsUsingTempSinglePulse = _isChecked_TempSinglePulse;
            _PostProcessFilterParams.SensorTagInfo.IsUsingTempStandard = _isChecked_TempStd;
            _PostProcessFilterParams.SensorTagInfo.RegistrySave();
            await _navigationService.Navigate<FilterPostProcessStatusViewModel,IxvotiaPostProcessFilterParams>(_PostProcessFilterParams);
        }
        #endregion // Command Implementation


    }
}
