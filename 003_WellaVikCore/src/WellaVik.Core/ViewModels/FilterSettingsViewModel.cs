/*
 * Lets the user edit the real-time filter settings: three on/off switches and two period
 * boundaries kept as text. Prepare keeps the filter info object passed in and loads the saved
 * values from a new IxvotiaRegistryParams into the backing fields. OK parses both boundaries and
 * saves the switches and the boundary strings through that same registry object. It then copies
 * the parsed numbers and the switches onto the shared filter info object and closes. Cancel only
 * closes. Prepare must run first, because OK uses both objects it sets.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class FilterSettingsViewModel
       : MvxViewModel<IxvotiaRealTimeFilterInfo>
    {

        /// <summary>
        /// Each read of these properties builds a new command around the method.
        /// </summary>
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(Ok_SaveSettings);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        //----view model-to-view
        public bool IsUsingInfrequentDecodeFiltering
        {
            get { return _isUsingInfrequentDecodeFiltering; }
            set => SetProperty(ref _isUsingInfrequentDecodeFiltering, value);
        }

        public bool IsUsingReflectionFiltering
        {
            get { return _isUsingReflectionFiltering; }
            set => SetProperty(ref _isUsingReflectionFiltering, value);
        }

        public bool IsUsingSimpleFiltering
        {
            get { return _isUsingSimpleFiltering; }
            set => SetProperty(ref _isUsingSimpleFiltering, value);
        }

        //------------------private data
        private bool _isUsingInfrequentDecodeFiltering;
        private bool _isUsingReflectionFiltering;
        private bool _isUsingSimpleFiltering;
        private readonly IMvxNavigationService _navigationService;
        private IxvotiaRealTimeFilterInfo _filterInfo;
        private IxvotiaRegistryParams _registryParams;

        public FilterSettingsViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Shows "300.0" when the backing field is null or empty, but only for display: the field
        /// is not changed, and OK reads the field, so an empty field makes OK save nothing.
        /// </summary>
        public string DecodePeriodBoundary
        {
            get
            {
                if (string.IsNullOrEmpty(_InfrequentTxPeriodBoundary))
                {
                    return "300.0";
                }
                else
                {
                    return _InfrequentTxPeriodBoundary;
                }
            }
            set
            {
                if (_InfrequentTxPeriodBoundary != value)
                {
                    _InfrequentTxPeriodBoundary = value;
                    RaisePropertyChanged(() => DecodePeriodBoundary);
                }
            }
        }

        /// <summary>
        /// Same display-only fallback as DecodePeriodBoundary, here with "0.50".
        /// </summary>
        public string ReflectionPeriodBoundary
        {
            get
            {
                if (string.IsNullOrEmpty(_ReflectionPeriodBoundary))
                {
                    return "0.50";
                }
                else
                {
                    return _ReflectionPeriodBoundary;
                }
            }
            set
            {
                if (_ReflectionPeriodBoundary != value)
                {
                    _ReflectionPeriodBoundary = value;
                    RaisePropertyChanged(() => ReflectionPeriodBoundary);
                }
            }
        }


        private string _ReflectionPeriodBoundary = "0.50";
        private string _InfrequentTxPeriodBoundary = "300.0";

        /// <summary>
        /// Fills the backing fields directly, so no change notifications are raised; the view gets
        /// the values when it reads the properties. If the registry object gives null strings, the
        /// getters show their defaults instead.
        /// </summary>
        public override void Prepare(IxvotiaRealTimeFilterInfo filterInfo)
        {
            _filterInfo = filterInfo;
            _registryParams = new IxvotiaRegistryParams();
            _registryParams.LoadFileFilterParams();

            _isUsingInfrequentDecodeFiltering = _registryParams.IsFilterOfLongPeriodsActive;
            _isUsingReflectionFiltering = _registryParams.IsFilterOfReflectionsActive;
            _isUsingSimpleFiltering = _registryParams.IsFiltering;
            _ReflectionPeriodBoundary = _registryParams.FilterReflectionPeriodString;
            _InfrequentTxPeriodBoundary = _registryParams.FilterLongPeriodString;
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        private async Task Ok_SaveSettings()
        {
            // Parsing uses invariant culture with NumberStyles.Float. For example, "0.50" gives
            // 0.5 and "3e2" gives 300. "0,50" fails, because Float does not allow group
            // separators.
            if (!double.TryParse(_ReflectionPeriodBoundary, NumberStyles.Float, CultureInfo.InvariantCulture, out var reflectionPeriod)
                || !double.TryParse(_InfrequentTxPeriodBoundary, NumberStyles.Float, CultureInfo.InvariantCulture, out var infrequentTxPeriod))
                return;     // not a number: nothing is saved and the screen stays open
            // The registry gets the boundary text exactly as typed, while the shared filter info
            // object below gets the parsed doubles.
            _registryParams.SaveRealTimeFilterParams(_isUsingInfrequentDecodeFiltering, _isUsingReflectionFiltering,
                                              _isUsingSimpleFiltering, _ReflectionPeriodBoundary, _InfrequentTxPeriodBoundary);
            // These writes change the object the caller passed to Prepare, so the caller holds the
            // new settings once this view closes.
            _filterInfo.FilterReflectionPeriodBoundary = reflectionPeriod;
            _filterInfo.FilterInfrequentTxPeriodBoundary = infrequentTxPeriod;
            _filterInfo.IsUsingInfrequentDecodeFiltering = _isUsingInfrequentDecodeFiltering;
            _filterInfo.IsUsingReflectionFiltering = _isUsingReflectionFiltering;
            _filterInfo.IsUsingSimpleFiltering = _isUsingSimpleFiltering;

            await _navigationService.Close(this);
        }
    }
}
