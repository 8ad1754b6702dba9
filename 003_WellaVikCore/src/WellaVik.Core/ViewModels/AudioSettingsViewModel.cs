/*
 * Edits the audio object's maximum and minimum allowed frequencies as strings. Prepare copies them
 * into local fields, and the bound properties change only those copies. OK writes them back to the
 * object, saves them through IxvotiaRegistryParams and closes the screen, while Cancel closes
 * without touching the object.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class AudioSettingsViewModel
       : MvxViewModel<IxvotiaAudio>
    {

        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(Ok_SaveSettings);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        //----view model-to-view
        public string AudioMaxFrequencyAllowed
        {
            get { return _audioMaxFrequencyAllowed; }
            set => SetProperty(ref _audioMaxFrequencyAllowed, value);
        }

        public string AudioMinFrequencyAllowed
        {
            get { return _audioMinFrequencyAllowed; }
            set => SetProperty(ref _audioMinFrequencyAllowed, value);
        }

        //------------------private data
        private string _audioMaxFrequencyAllowed;
        private string _audioMinFrequencyAllowed;
        private readonly IMvxNavigationService _navigationService;
        private IxvotiaAudio _audio;

        public AudioSettingsViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(IxvotiaAudio audio)
        {
            _audio = audio;
            // The fields are assigned directly, not through the properties, so no change
            // notification is raised here.
            _audioMaxFrequencyAllowed = audio.AudioMaxFrequencyAllowed;
            _audioMinFrequencyAllowed = audio.AudioMinFrequencyAllowed;
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        private async Task Ok_SaveSettings()
        {
            // The strings are copied back exactly as entered, and the audio object itself is
            // changed before the save.
            _audio.AudioMaxFrequencyAllowed = _audioMaxFrequencyAllowed;
            _audio.AudioMinFrequencyAllowed = _audioMinFrequencyAllowed;
            new IxvotiaRegistryParams().SaveAudioFrequencyParams(_audio);

            await _navigationService.Close(this);
        }
    }
}
