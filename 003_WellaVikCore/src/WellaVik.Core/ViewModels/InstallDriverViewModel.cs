/*
 * Installs a USB driver by running one of two installers, x64 or x86, from a Driver folder under
 * the current directory. The choice is held in a two-entry bool array used as a radio group, and
 * the constructor preselects the entry matching the operating system's bitness. OK runs the
 * installer for the selected entry through the shell, waits on a worker thread for it to exit,
 * then closes. If an exception is thrown, its message goes into InstallDriverStatus and the view
 * stays open. Cancel just closes.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class InstallDriverViewModel
        : MvxViewModel<IxvotiaRegistryParams>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        //--------view model-to-view data---------------
        public bool[] RadioBtnChoiceArray => _installOptionArray;

        /// <summary>
        /// The setter raises no change notification; InstallDriverStatus reads this flag to decide
        /// what to show.
        /// </summary>
        public bool IsDriverInstallErr
        {
            get
            {
                return _isDriverInstallErr;
            }
            set
            {
                _isDriverInstallErr = value;
            }
        }

        /// <summary>
        /// Shows the message only while IsDriverInstallErr is set, otherwise a single space. The
        /// setter raises a notification only when the text changes.
        /// </summary>
        public string InstallDriverStatus
        {
            get
            {
                if (_isDriverInstallErr)    // display error
                    return _installDriverStatus;
                else
                    return " ";
            }
            set
            {
                if (_installDriverStatus != value)
                {
                    _installDriverStatus = value;
                    RaisePropertyChanged(() => InstallDriverStatus);
                }
            }
        }

        //------------private data for this view
        private bool _isDriverInstallErr;
        private string _installDriverStatus;
        private string _CurDir;
        private string _FileName;
        private readonly bool _is64Bit = true;
        /// <summary>
        /// The constructor and InstallDriverAsync each set exactly one entry to true. The view can
        /// also change entries, because RadioBtnChoiceArray returns this same array.
        /// </summary>
        private readonly bool[] _installOptionArray = { false, true };
        private IxvotiaRegistryParams _registryParams;

        private readonly IMvxNavigationService _navigationService;

        public InstallDriverViewModel(IMvxNavigationService navigationService)
        {
            // Replaces the initial true with the real bitness before the array is set below.
            _is64Bit = Environment.Is64BitOperatingSystem;

            if (_is64Bit)   // yes 64 bit computer...default to the recommended install driver option (1)
            {
                _installOptionArray[0] = false;
                _installOptionArray[1] = true;
            }
            else  // no 32 bit ... default to recommended for install driver option (0)
            {
                _installOptionArray[0] = true;
                _installOptionArray[1] = false;
            }

            _navigationService = navigationService;
        }

        /// <summary>
        /// Returns the index of the first true entry: { false, true } gives 1, { true, false }
        /// gives 0, and all false gives -1.
        /// </summary>
        public int SelectedMode
        {
            get 
            {
                return Array.IndexOf(_installOptionArray, true); 
            }
        }

        public override void Prepare(IxvotiaRegistryParams registryParams)
        {
            _registryParams = registryParams;
        }

        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        /// <summary>
        /// The number is compared with SelectedOs.OS_AMD64. Any other value, including -1, runs the
        /// x86 installer.
        /// </summary>
        private async Task InstallDriverAsync(int selectedOs)
        {
            IsDriverInstallErr = true;

            using Process procInstallDriver = new Process
            {
                EnableRaisingEvents = false
            };

            try
            {
                // The installer path is built from the process's current directory with Windows
                // separators, so it depends on where the program was started.
                _CurDir = Directory.GetCurrentDirectory();

                // The install driver exe file that will be executed takes priority from this drop down menu selection, NOT from the
                // previously registry saved value for it.
                //
                if (selectedOs == (int)SelectedOs.OS_AMD64)
                {
                    _FileName = _CurDir + "\\Driver\\USBXpressInstaller_x64.exe";

                    // Sets the radio array again to match the installer actually run, without a
                    // change notification.
                    _installOptionArray[0] = false;
                    _installOptionArray[1] = true;
                }
                else
                {
                    _FileName = _CurDir + "\\Driver\\USBXpressInstaller_x86.exe";

                    _installOptionArray[0] = true;
                    _installOptionArray[1] = false;
                }

                procInstallDriver.StartInfo.FileName = _FileName;
                procInstallDriver.StartInfo.UseShellExecute = true;
                procInstallDriver.Start();

                // WaitForExit blocks, so it runs on a worker thread. The exit code is not read, so
                // the view closes after any exit.
                await Task.Run(() => procInstallDriver.WaitForExit());

                await _navigationService.Close(this);
            }
            catch (Exception ex)
            {
                // Reached when Start throws, for example for a missing or unstartable installer.
                // The message names the attempted file and gives the exception text.
                _installDriverStatus = "This attempt at installing the USB driver " + procInstallDriver.StartInfo.FileName + " was not completed successfully. " + ex.Message;
                IsDriverInstallErr = true;
                await RaisePropertyChanged(() => InstallDriverStatus);
            }
        }

        /// <summary>
        /// SelectedMode is read at the moment OK runs, so it reflects the current radio choice.
        /// </summary>
        private async Task OkAsync()
        {
            await InstallDriverAsync(SelectedMode);
        }
    }
}
