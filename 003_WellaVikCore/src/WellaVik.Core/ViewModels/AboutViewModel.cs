/*
 * Supplies the About screen with fixed application and model names and the assembly version. It
 * also shows the serial number and connection state of the device passed to Prepare, and it closes
 * itself through the navigation service when OK is chosen.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class AboutViewModel
        : MvxViewModel<IxvotiaDevice>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(GoBack);

        //--------view model-to-view data---------------
        public string ApplicationName => IxvotiaReceiverInfo.cApplicationM;
        public string ModelName => IxvotiaReceiverInfo.cModel;
        public string Version => typeof(AboutViewModel).Assembly.GetName().Version.ToString();
        /// <summary>
        /// This reads _device on every access, so Prepare must run first; until then _device is
        /// null.
        /// </summary>
        public string DeviceSerialNum => _device.DeviceSerialNum;
        public bool IsConnected => _device.IsConnected;

        //------------private data for this view
        private IxvotiaDevice _device;
        private readonly IMvxNavigationService _navigationService;

        public AboutViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(IxvotiaDevice device)
        {
            _device = device;
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }
    }
}
