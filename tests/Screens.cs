/*
 * Stands in for the app's host during tests: navigation runs through an MvvmCross navigation
 * service whose presenter is this class, so every view model shown or closed lands in its lists
 * and every property change becomes a text entry. Tests use Until to poll for asynchronous
 * results, and Setting and ClearRegistry to read and reset the app's HKCU settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core;
using WellaVik.Core.ViewModels;
using Xunit;

// The tests share the process's current directory and HKCU.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaVik.Tests
{
    // The host's part for the tests: a presenter keeping the open screens.
    public class Screens : IMvxViewPresenter
    {
        public List<MvxViewModel> Open { get; } = new List<MvxViewModel>();
        public List<MvxViewModel> Shown { get; } = new List<MvxViewModel>();
        public List<string> Changes { get; } = new List<string>();
        public IMvxNavigationService Navigation { get; }

        public Screens() => Navigation = new MvxNavigationService(this);

        public void Show(MvxViewModel viewModel)
        {
            // Each change is logged as "Name: value", read by reflection; a property that can't be
            // found logs with an empty value.
            viewModel.PropertyChanged += (sender, e) => Changes.Add(e.PropertyName + ": " + sender.GetType().GetProperty(e.PropertyName)?.GetValue(sender));
            // Shown keeps every view model ever shown, while Open drops closed ones.
            Shown.Add(viewModel);
            Open.Add(viewModel);
        }

        public void Close(MvxViewModel viewModel) => Open.Remove(viewModel);

        // The start as the host does it: App, its registered view model, on the registry as it is.
        public async Task<MainViewModel> StartAsync()
        {
            var app = new App();
            app.Initialize();
            await Navigation.Navigate(app.AppStart.ViewModelType);
            // The first view model shown during start is the main one; screens opened later in the
            // start, such as installers, come after it.
            return (MainViewModel)Shown[0];
        }

        /// <summary>
        /// Passing false means a missing key is no error, so clearing before a first run works.
        /// </summary>
        public static void ClearRegistry() => Registry.CurrentUser.DeleteSubKeyTree(@"Software\IXVOTIA Acoustics by GALVEFEN", false);

        public static object Setting(string name) =>
            Registry.CurrentUser.OpenSubKey(@"Software\IXVOTIA Acoustics by GALVEFEN\SR Series\Settings")?.GetValue(name);

        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms, 20 times a second, so the default 10 seconds allows 200 polls.
            for (int i = 0; i < seconds * 20 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            // The condition is checked once more, so a result arriving on the last delay still
            // passes; otherwise the test fails with "timed out".
            Assert.True(condition(), "timed out");
        }
    }
}
