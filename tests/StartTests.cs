/*
 * Covers what the app does at start depending on saved settings: installers on a first start with
 * an empty registry, a retry of only the failed install later, saving the driver flag, and the
 * manager and install-driver screens. SecondStartAsync clears the registry and marks both installs
 * done, so tests built on it start straight at the main screen. Environment variables and HKCU
 * settings are set before starting, because the app reads them from there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Core.Models;
using WellaVik.Core.ViewModels;
using Xunit;

namespace WellaVik.Tests
{
    public class StartTests
    {
        private static async Task<(Screens, MainViewModel)> SecondStartAsync()
        {
            Screens.ClearRegistry();
            var registryParams = new IxvotiaRegistryParams();
            registryParams.SaveGpsLogFunctionalityParams(true);
            registryParams.SaveDriverParams(true);
            var screens = new Screens();
            return (screens, await screens.StartAsync());
        }

        [Fact]
        public async Task FirstStartRunsTheInstallersAndLaterStartsRetryOnlyTheFailedOne()
        {
            Screens.ClearRegistry();
            var screens = new Screens();
            var main = await screens.StartAsync();

            // On a first start the Python install is attempted and reported as not completed.
            Assert.Contains(screens.Changes, c => c.StartsWith("AppStatus: This attempt at installing python") && c.Contains("not completed successfully"));
            Assert.IsType<InstallDriverViewModel>(screens.Open.Last());
            Assert.Equal("F", Screens.Setting("IsGpsLogFunctionalityInstalled"));
            // The GPS logging flag is saved as failed and the USB driver flag as installed, which
            // is what the second start acts on.
            Assert.Equal("T", Screens.Setting("IsUsbDriverInstalled"));
            await main.CancelAsyncCommand.ExecuteAsync();

            var secondStart = new Screens();
            main = await secondStart.StartAsync();
            // The second start opens no driver screen, leaving only the main one, yet it retries
            // the Python install.
            Assert.Equal(new[] { main }, secondStart.Open);
            Assert.Contains(secondStart.Changes, c => c.StartsWith("AppStatus: This attempt at installing python"));
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public void DriverSavedAsNotInstalledLoadsAsNotInstalled()
        {
            var registryParams = new IxvotiaRegistryParams();
            registryParams.SaveDriverParams(false);
            registryParams.LoadDriverParams();

            Assert.False(registryParams.IsDriverInstalled);
        }

        // The factory password is a setting of the machine (TRIDENT_FACTORY_PASSWORD); no password is built in.
        [Theory]
        [InlineData(null, "<FACTORY_PASSWORD>", "Field")]
        [InlineData("factory secret", "factory secret", "Factory")]
        public async Task ManagerStoresTheAccessLevelOfThePassword(string factoryPassword, string password, string accessLevel)
        {
            // The factory password comes from the environment; with none set, the entered password
            // gives only Field access.
            Environment.SetEnvironmentVariable("TRIDENT_FACTORY_PASSWORD", factoryPassword);
            var (screens, main) = await SecondStartAsync();
            await main.ManagerAsyncCommand.ExecuteAsync();
            var manager = (ManagerViewModel)screens.Open.Last();
            manager.Password = password;
            await manager.OkAsyncCommand.ExecuteAsync();
            // Cleared right after use, before asserting, so a failed assertion does not pass the
            // password on to other tests.
            Environment.SetEnvironmentVariable("TRIDENT_FACTORY_PASSWORD", null);

            // The access level reached is saved as a setting, and the manager screen closes.
            Assert.Equal(accessLevel, Screens.Setting("AccessLevel"));
            Assert.DoesNotContain(manager, screens.Open);
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task InstallDriverShowsTheInstallersError()
        {
            var (screens, main) = await SecondStartAsync();
            await main.InstallDriverAsyncCommand.ExecuteAsync();
            var installDriver = (InstallDriverViewModel)screens.Open.Last();
            await installDriver.OkAsyncCommand.ExecuteAsync();

            // The screen shows the installer's message and stays open after OK.
            Assert.StartsWith("This attempt at installing the USB driver", installDriver.InstallDriverStatus);
            Assert.Contains(installDriver, screens.Open);
            await main.CancelAsyncCommand.ExecuteAsync();
        }
    }
}
