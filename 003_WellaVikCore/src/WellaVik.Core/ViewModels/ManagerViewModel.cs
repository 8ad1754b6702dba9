/*
 * Sets the application's access level from a password the user types and saves it through the
 * registry parameters passed in. The OK command compares the password with the
 * TRIDENT_FACTORY_PASSWORD environment variable. It then writes "Factory" or "Field" into the
 * parameters, saves them and closes the page. Cancel closes the page without saving.
 */
namespace WellaVik.Core.ViewModels
{
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using WellaVik.Core.Models;
    using System;
    using System.Threading.Tasks;

    public class ManagerViewModel : MvxViewModel<IxvotiaRegistryParams>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(OkAsync);
        public IMvxAsyncCommand CancelAsyncCommand => new MvxAsyncCommand(GoBack);

        public string AccessLevel
        {
            get { return _AccessLevel; }
        }

        public string Password
        {
            get
            { return _Password; }
            set
            {
                _Password = value;
                RaisePropertyChanged(() => Password);
            }
        }

        private string _AccessLevel = "";
        private string _Password = "";

        private IxvotiaRegistryParams _registryParams = null;
        private readonly IMvxNavigationService _navigationService;

        public ManagerViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Keeps the given parameters object, which OkAsync later updates and saves; the displayed
        /// level is read from it.
        /// </summary>
        public override void Prepare(IxvotiaRegistryParams regParams)
        {
            _AccessLevel = regParams.AccessLevel;
            _registryParams = regParams;
        }

        /// <summary>
        /// method to back out of the manager page and back to the main menu
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        private async Task GoBack()
        {
            await _navigationService.Close(this);
        }

        /// <summary>
        /// method to set and save the access level from the entered password
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        private async Task OkAsync()
        {
            var factoryPassword = Environment.GetEnvironmentVariable("TRIDENT_FACTORY_PASSWORD");
            // An unset or empty environment variable never matches, so every password then yields
            // "Field". Any non-matching password also turns an existing "Factory" level into
            // "Field".
            if (!string.IsNullOrEmpty(factoryPassword) && _Password == factoryPassword)
            {
                _AccessLevel = "Factory";
            }
            else
            {
                _AccessLevel = "Field";
            }
            // The level is written into the parameters object before SaveManagerParams, so the
            // save includes it.
            _registryParams.AccessLevel = _AccessLevel;
            _registryParams.SaveManagerParams();
            await _navigationService.Close(this);
        }
    }
}
