/*
 * Installs the Python-based GPS logging function through IxvotiaInstallPython.Run when OK is
 * pressed. On success it records the result through the IxvotiaRegistryParams object passed to
 * Prepare and closes. On failure it keeps the screen open and shows the text Run returned. Cancel
 * just closes.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using WellaVik.Core.PythonWrapperClasses;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class InstallGpsLogFunViewModel
        : MvxViewModel<IxvotiaRegistryParams>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        //------------view model-to-view----------
        public bool IsGpsFunInstallErr => _isGpsFunInstallErr;

        /// <summary>
        /// Shows the error text only after a failed install, otherwise a single space. The setter
        /// raises a notification only when the text changes.
        /// </summary>
        public string GpsFunctionInstallStatus
        {
            get
            {
                if (_isGpsFunInstallErr)    // display error
                    return _gpsFunctionInstallStatus;
                else
                    return " ";
            }
            set
            {
                if (_gpsFunctionInstallStatus != value)
                {
                    _gpsFunctionInstallStatus = value;
                    RaisePropertyChanged(() => GpsFunctionInstallStatus);
                }
            }
        }

        //------------private data
        private bool _isGpsFunInstallErr;
        private string _gpsFunctionInstallStatus;
        private IxvotiaRegistryParams _registryParams;
        private readonly IMvxNavigationService _navigationService;

        public InstallGpsLogFunViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(IxvotiaRegistryParams registryParams)
        {
            _registryParams = registryParams;
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        private async Task OkAsync()
        {
            bool success;
            // Run is called directly, not through Task.Run, so OkAsync does not yield until it
            // returns.
            success = IxvotiaInstallPython.Run(out string gpsStr);  // C# wrapper for python install, to be returned from bkg thread as string

            if (success)    // When the Process finishes (ie result = return value), do the following...
            {
                // Only the success branch saves, so the value written here is always true.
                _registryParams.SaveGpsLogFunctionalityParams(success);

                await _navigationService.Close(this);
            }
            else
            {
                // The flag is set before the notification below because the status getter reads
                // it. No notification is raised for IsGpsFunInstallErr itself.
                _isGpsFunInstallErr = true;
                _gpsFunctionInstallStatus = gpsStr;
                await RaisePropertyChanged(() => GpsFunctionInstallStatus);
            }
        }
    }
}
