/*
 * Gathers post-process filter settings from a form and passes them on to the next screen. Prepare
 * builds a new filter parameter object, sets text defaults, and fills a checkbox list with one
 * item per entry in that object's PRI list, ticking the fourth. The create command copies the form
 * values and each checked period into the object. It then navigates to the sensor tag selection
 * screen or straight to the status screen, depending on the sensor tag toggle. Closing saves the
 * sensor tag info first.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class FilterPostProcessDataViewModel : MvxViewModel<IxvotiaRegistryParams>
    {
        private bool _IsRemovingFilteredData = true;
        private bool _IsUsingSensorTags;
        private string _NumFilterFiles;
        private string _NumMinSigStr;
        private string _PriText;
        private MvxObservableCollection<PriItem> _availablePriItems = new MvxObservableCollection<PriItem>();
        private int _AllowablePeriodsIndex;
        private int _FilterMethodIndex;
        IxvotiaPostProcessFilterParams _FilterParams;

        private readonly IMvxNavigationService _navigationService;
        public IMvxAsyncCommand CloseAsyncCommand
        {
            // Each read of this property builds a new command instance.
            get { return new MvxAsyncCommand(GoBack); }
        }
        public IMvxAsyncCommand CreateFilteredDataAsyncCommand
        {
            get { return new MvxAsyncCommand(CreateFilteredDataAsync); }
        }

        public bool IsRemovingFilteredData
        {
            get { return _IsRemovingFilteredData; }
            set { SetProperty(ref _IsRemovingFilteredData, value); }
        }
        public bool IsUsingSensorTags
        {
            get { return _IsUsingSensorTags; }
            set 
            {
                // This branches on the stored value before SetProperty runs, not on the incoming
                // value. From false, setting true turns on both depth and temperature. While the
                // field is true, any assignment, even true again, clears both flags.
                if (_IsUsingSensorTags == false)
                {
                    _FilterParams.SensorTagInfo.IsUsingDepth = true;
                    _FilterParams.SensorTagInfo.IsUsingTemperature = true;
                }
                else
                {
                    _FilterParams.SensorTagInfo.IsUsingDepth = false;
                    _FilterParams.SensorTagInfo.IsUsingTemperature = false;
                }
                SetProperty(ref _IsUsingSensorTags, value);
            }
        }

        public int AllowablePeriodsIndex
        {
            get { return _AllowablePeriodsIndex; }
            set 
            {
                // An index outside the PRI list falls back to 0. For example, -1 or Count both
                // become 0. This dereferences _FilterParams, so Prepare must run before the setter
                // is used.
                if ((value < 0) || (value >= _FilterParams.PriList.Count))
                    value = 0;
                SetProperty(ref _AllowablePeriodsIndex, value);
            }
        }
        public int FilterMethodIndex
        {
            get { return _FilterMethodIndex; }
            set 
            {
                // The same fallback to 0 applies, bounded by TypesAvailable instead of the list
                // count.
                if ((value < 0) || (value >= _FilterParams.TypesAvailable))
                    value = 0;
                SetProperty(ref _FilterMethodIndex, value); 
            }
        }
        public string NumFilterFiles
        {
            get { return _NumFilterFiles; }
            set
            {
                // Unlike SetProperty, this raises a change notification on every assignment, even
                // when the value is unchanged.
                _NumFilterFiles = value;
                RaisePropertyChanged(() => NumFilterFiles);
            }
        }
        public string NumMinSigStr
        {
            get { return _NumMinSigStr; }
            set
            {
                _NumMinSigStr = value;
                RaisePropertyChanged(() => NumMinSigStr);
            }
        }

        public string PriText
        {
            get 
            { 
                // Each read resets the field to the fixed caption, so a value given to the setter
                // is replaced on the next read.
                _PriText = "PRI Choices"; 
                return _PriText; 
            }
            set { SetProperty(ref _PriText, value); }
        }
        public string SelectedPriItem
        {
            get
            {
                // The setter on AllowablePeriodsIndex keeps this index within PriList.
                return _FilterParams.PriList[AllowablePeriodsIndex];
            }
        }
        public MvxObservableCollection<PriItem> AvailablePriItems
        {
            get { return _availablePriItems; }
            set
            {
                SetProperty(ref _availablePriItems, value);
            }
        }

        public FilterPostProcessDataViewModel(IMvxNavigationService navigationService)
        {
            this._navigationService = navigationService;
        }

        public override void Prepare(IxvotiaRegistryParams regParams)
        {
            // set some defaults
            _AllowablePeriodsIndex = 0;
            // The defaults go into the backing fields directly because the index setters read
            // _FilterParams, which is still null at this point.
            _FilterMethodIndex = 0;
            _NumFilterFiles = "1";
            _NumMinSigStr = "130";
            // populate the PRI checkboxlist
            _FilterParams = new IxvotiaPostProcessFilterParams();
            // The toggle starts on when the new object's defaults enable either depth or
            // temperature.
            if((_FilterParams.SensorTagInfo.IsUsingDepth == true)||(_FilterParams.SensorTagInfo.IsUsingTemperature == true))
            {
                _IsUsingSensorTags = true;
            }
            foreach (string priSetting in _FilterParams.PriList)
            {
                PriItem priItem = new PriItem(priSetting) { IsChecked = false };
                // Checkbox positions mirror PriList order, and CreateFilteredDataAsync relies on
                // that. The default tick at index 3 needs at least four periods.
                _availablePriItems.Add(priItem);
            }
            // check the fourth period list as the default
            _availablePriItems[3].IsChecked = true;

            // The fields above bypassed the property setters, so the bindings are told about them
            // explicitly here.
            RaisePropertyChanged(() => PriText);
            RaisePropertyChanged(() => AvailablePriItems);
            RaisePropertyChanged(() => IsRemovingFilteredData);
            RaisePropertyChanged(() => IsUsingSensorTags);
        }

        private async Task CreateFilteredDataAsync()
        {
            // The picker index is cast directly to the enum, so the on-screen order must match the
            // enum's order.
            _FilterParams.FilterMethod = (IxvotiaPostProcessFilterParams.FilterType)this.FilterMethodIndex;
            // Convert.ToInt32 turns "130" into 130. Non-numeric text throws FormatException, and
            // null gives 0.
            _FilterParams.MinSigStrength = Convert.ToInt32(_NumMinSigStr);
            _FilterParams.FilterFileCnt = Convert.ToInt32(_NumFilterFiles);
            _FilterParams.IsRemovingFilteredFromFinalData = this.IsRemovingFilteredData;
            int cnt = 0;
            foreach (string pri in _FilterParams.PriList)
            {
                // cnt advances in step with PriList, pairing each period with the checkbox at the
                // same position.
                if (_availablePriItems[cnt++].IsChecked == true)
                {
                    _FilterParams.AddPeriod(pri, _FilterParams.FilterMethod);
                }
            }

            if (IsUsingSensorTags == true)
            {
                _FilterParams.IsUsingSensorTags = true;
                await this._navigationService.Navigate<SensorTagSelectViewModel, IxvotiaPostProcessFilterParams>
                    (_FilterParams);
            }
            else
            {
                _FilterParams.IsUsingSensorTags = false;
                // Both sensor flags are cleared so the status screen receives no sensor selection.
                _FilterParams.SensorTagInfo.IsUsingDepth = false;
                _FilterParams.SensorTagInfo.IsUsingTemperature = false;
                await this._navigationService.Navigate<FilterPostProcessStatusViewModel, IxvotiaPostProcessFilterParams>
                    (_FilterParams);
            }
        }

        private async Task GoBack()
        {
            // Sensor tag choices are saved before the view closes, so they persist even when no
            // filtering was run.
            _FilterParams.SensorTagInfo.RegistrySave();
            await this._navigationService.Close(this);
        }
    }


}
