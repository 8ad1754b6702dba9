/*
 * Tests the receiver configuration screen against a simulated receiver. Each test connects with
 * its own serial number through ReceiverTests.ConnectAsync, opens the screen with the main view
 * model's Ok command, and waits until the receiver's model and clock have been read. Results are
 * checked through the view model's properties and through screens.Changes, whose entries are
 * matched as "Name: value" strings. Each test ends by closing the configuration screen and then
 * cancelling the main screen, in that order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixvotia.Usb_SilabsInterface_Standard;
using WellaVik.Core.ViewModels;
using Xunit;

namespace WellaVik.Tests
{
    // ConfigViewModel as the main screen opens it (Ok with IsChecked_EditConfig) on a simulated receiver.
    public class ConfigJobTests
    {
        /// <summary>
        /// before gets the device handle ahead of Ok, so a test can change the receiver, such as
        /// its clock, before the screen's first read. The screen opened last is taken to be the
        /// configuration screen.
        /// </summary>
        private static async Task<(Screens, MainViewModel, ConfigViewModel)> OpenAsync(string serial, Action<nint> before = null)
        {
            var (screens, main) = await ReceiverTests.ConnectAsync(serial);
            before?.Invoke(main.SelectedReceiverItem.DeviceHandle);
            await main.OkAsyncCommand.ExecuteAsync();
            var config = (ConfigViewModel)screens.Open.Last();
            // Waits until the model is read and RecTime has left its "??:??:??" placeholder.
            await Screens.Until(() => config.RecModel == "SR3017" && config.RecTime != "??:??:??");
            return (screens, main, config);
        }

        private static async Task CloseAsync(MainViewModel main, ConfigViewModel config)
        {
            await config.CloseConfigAsyncCommand.ExecuteAsync();
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        /// <summary>
        /// How far the receiver's date and time trail the PC clock; "06/15/2023" and " 12:00:00"
        /// read at 12:00:03 give 3 s. Both inputs are trimmed because the screen's values carry a
        /// leading space.
        /// </summary>
        private static TimeSpan Behind(string date, string time) =>
            DateTime.Now - DateTime.ParseExact(date.Trim() + " " + time.Trim(), "MM/dd/yyyy HH:mm:ss", null);

        [Fact]
        public async Task OpeningShowsTheReceiver()
        {
            var (screens, main, config) = await OpenAsync("22311");

            Assert.Equal(("22", "311", "SR3017", "v01.08", "2.15"), (config.SerialNumYear, config.SerialNum, config.RecModel, config.DSPVer, config.SupervisoryVer));
            Assert.InRange(Behind(config.RecDate, config.RecTime).TotalSeconds, -1, 5);
            // Values with a leading space must reach the change log unchanged.
            config.ConfigReceDate = " 01/02/2025";
            config.ConfigRecTime = " 03:04:05";
            Assert.Contains("ConfigReceDate:  01/02/2025", screens.Changes);
            Assert.Contains("ConfigRecTime:  03:04:05", screens.Changes);
            await CloseAsync(main, config);
        }

        [Fact]
        public async Task SentConfigurationIsReadBack()
        {
            var (screens, main, config) = await OpenAsync("22312");
            var openedAt = config.ConfigRecTime;
            // Waits over a second, so the clock read back after sending has to differ from the one
            // shown at opening.
            await Task.Delay(1100);
            config.SiteNamePartA = ""; // left empty: the default goes out
            config.SiteNamePartB = "QR";
            config.PressureAdjustVal = "1.5";
            config.TemperatureAdjustVal = "-0.5";
            // Marks where this send's changes begin, so a success message logged earlier can't
            // satisfy the wait below.
            int sentAt = screens.Changes.Count;
            await config.SendConfigAsyncCommand.ExecuteAsync();

            await Screens.Until(() => screens.Changes.Skip(sentAt).Any(c => c.StartsWith("ConnectionStatus: Configuration successfully retrieved")));
            Assert.NotEqual(openedAt, config.ConfigRecTime);
            Assert.Equal(("IXV", "QR", "0"), (config.SiteNamePartA, config.SiteNamePartB, config.RecTimeZone));
            // The pressure offset reads back with a leading space where the temperature offset has
            // its minus sign.
            await Screens.Until(() => config.PressureOffset == " 1.5" && config.TemperatureOffset == "-0.5");
            await CloseAsync(main, config);
        }

        [Fact]
        public async Task AdjustValuesThatAreNoNumbersAreReportedAndNotSent()
        {
            var (screens, main, config) = await OpenAsync("22316");
            config.PressureAdjustVal = "1.2.3";
            await config.SendConfigAsyncCommand.ExecuteAsync();
            Assert.Equal("The Pressure Adjust value is invalid. Please correct and try agin.", config.ErrorInstructions);

            config.PressureAdjustVal = "1.5";
            config.TemperatureAdjustVal = "abc";
            await config.SendConfigAsyncCommand.ExecuteAsync();
            Assert.Equal("The Temperature Adjust value is invalid. Please correct and try agin.", config.ErrorInstructions);
            // A rejected value leaves no send running.
            Assert.False(config.IsSendingConfig);
            await CloseAsync(main, config);
        }

        [Fact]
        public async Task SentClockFollowsThePcClock()
        {
            // The clock is set to 01/01/2020 00:00:00 before the screen opens, so the first read
            // shows a date far from now.
            var (screens, main, config) = await OpenAsync("22313", handle => IxvotiaUsbXpressCmds.SendClockCmd(handle, new[] { "010120", "000000" }));
            Assert.StartsWith("01/01/2020", config.RecDate);
            await config.SendClockAsyncCommand.ExecuteAsync();

            // After SendClock, the receiver's time must come within 5 s of the PC clock, either
            // way.
            await Screens.Until(() => Math.Abs(Behind(config.RecDate, config.RecTime).TotalSeconds) < 5);
            await CloseAsync(main, config);
        }

        [Fact]
        public async Task TestShowsTheGpsTestsStatusLines()
        {
            var (screens, main, config) = await OpenAsync("22314");
            await config.TestAsyncCommand.ExecuteAsync();

            // Distinct keeps the first occurrence of each line in order, so First and Last below
            // are the first and last distinct GPS status lines.
            var gpsLines = screens.Changes.Where(c => c.StartsWith("ConnectionStatus: ") && (c.Contains("RTC") || c.Contains("GPS Time Set") || c.Contains("Diagnostic"))).Distinct().ToList();
            Assert.StartsWith("ConnectionStatus: Calibrating RTC", gpsLines.First());
            Assert.Contains(gpsLines, c => c.StartsWith("ConnectionStatus: GPS Time Set was successful"));
            Assert.EndsWith("GPS functions are done!!", gpsLines.Last());
            Assert.EndsWith("GPS functions are done!!", config.ConnectionStatus);
            await CloseAsync(main, config);
        }

        [Fact]
        public async Task ClosingLeavesConfigurationAndTheScreen()
        {
            var (screens, main, config) = await OpenAsync("22315");
            var handle = main.SelectedReceiverItem.DeviceHandle;
            await CloseAsync(main, config);

            Assert.DoesNotContain(config, screens.Open);
            // After both screens close, the handle is used directly: a log data pull has to
            // succeed and return Tag as detection field 5, with its leading space.
            await Task.Delay(2500);
            Assert.True(IxvotiaUsbXpressCmds.PullLogDataCmd(handle, out var detection));
            Assert.Equal(" G72B05312", detection[5]);
        }
    }
}
