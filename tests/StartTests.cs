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
        public async Task FirstStartRunsTheInstallersOnce()
        {
            Screens.ClearRegistry();
            var screens = new Screens();
            var main = await screens.StartAsync();

            Assert.Contains(screens.Changes, c => c.StartsWith("AppStatus: This attempt at installing python") && c.Contains("not completed successfully"));
            Assert.IsType<InstallDriverViewModel>(screens.Open.Last());
            Assert.Equal("F", Screens.Setting("IsGpsLogFunctionalityInstalled"));
            Assert.Equal("T", Screens.Setting("IsUsbDriverInstalled"));
            await main.CancelAsyncCommand.ExecuteAsync();

            var secondStart = new Screens();
            main = await secondStart.StartAsync();
            Assert.Equal(new[] { main }, secondStart.Open);
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task ManagerStoresFieldAccessForAnyOtherPassword()
        {
            var (screens, main) = await SecondStartAsync();
            await main.ManagerAsyncCommand.ExecuteAsync();
            var manager = (ManagerViewModel)screens.Open.Last();
            manager.Password = "guess";
            await manager.OkAsyncCommand.ExecuteAsync();

            Assert.Equal("Field", Screens.Setting("AccessLevel"));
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

            Assert.StartsWith("This attempt at installing the USB driver", installDriver.InstallDriverStatus);
            Assert.Contains(installDriver, screens.Open);
            await main.CancelAsyncCommand.ExecuteAsync();
        }
    }
}
