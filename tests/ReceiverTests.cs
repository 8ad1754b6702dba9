/*
 * Runs the main screen and receiver model classes against simulated receivers whose presence is
 * set by a file of serial numbers. ConnectAsync starts the app as the host does and waits for the
 * ready status; the other tests then talk to the connected receiver through its device handle or
 * the configuration, sensor and time models. Plugging or emptying the file while the app runs
 * shows how connection loss and reconnection are handled. Each connected test ends with the main
 * screen's cancel command.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixvotia.Usb_SilabsInterface_Standard;
using WellaVik.Core.Models;
using WellaVik.Core.ViewModels;
using Xunit;

namespace WellaVik.Tests
{
    // The simulated receivers of stubs/SiUSBXp and stubs/System.Management, plugged in through their setting.
    public class ReceiverTests
    {
        /// <summary>
        /// One file per test run, kept in a static so every call to Plug rewrites the same file the
        /// setting points to.
        /// </summary>
        private static readonly string Plugged = Path.Combine(Path.GetTempPath(), "wellavik_plugged_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One serial per line; no serials writes an empty file, which stands for no receiver
        /// plugged in.
        /// </summary>
        public static void Plug(params string[] serials)
        {
            Environment.SetEnvironmentVariable("TRIDENT_SIM_RECEIVERS", Plugged);
            File.WriteAllLines(Plugged, serials);
        }

        // A receiver connected and opened as the main screen does it.
        public static async Task<(Screens, MainViewModel)> ConnectAsync(string serial = "24017")
        {
            Plug(serial);
            var registryParams = new IxvotiaRegistryParams();
            // Both installs are marked done, so the start skips the installer path that the
            // first-start test exercises with a cleared registry.
            registryParams.SaveGpsLogFunctionalityParams(true);
            registryParams.SaveDriverParams(true);
            var screens = new Screens();
            var main = await screens.StartAsync();
            // Waiting for the "- Ready" ending ensures the receiver is opened, not just found.
            await Screens.Until(() => main.ConnectionStatus.EndsWith("- Ready"));
            return (screens, main);
        }

        [Fact]
        public async Task MainScreenConnectsToThePluggedReceiver()
        {
            var (screens, main) = await ConnectAsync();
            Assert.Equal("USB - Receiver Serial ID: 24017 - Ready", main.ConnectionStatus);
            Assert.True(main.IsOpen);

            await main.AboutAsyncCommand.ExecuteAsync();
            var about = (AboutViewModel)screens.Open.Last();
            Assert.Equal(("24017", true), (about.DeviceSerialNum, about.IsConnected));
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task NoReceiverPluggedIn()
        {
            Plug();
            var screens = new Screens();
            var main = await screens.StartAsync();
            // With nothing plugged the list still gets one entry, a placeholder named "None
            // Available", so the wait ends on that.
            await Screens.Until(() => main.ReceiversPresent.Count > 0);

            Assert.Equal("None Available", main.ReceiversPresent.Single().DeviceSerialNum);
            Assert.False(main.IsConnected);
            Assert.Contains("No Receiver Present", main.ConnectionStatus);
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task PullingTheReceiverBreaksTheConnectionAndPluggingItReconnects()
        {
            var (screens, main) = await ConnectAsync();
            // The handle is kept from before the receiver is pulled, so the command below is sent
            // to a device that is gone.
            var handle = main.SelectedReceiverItem.DeviceHandle;
            Plug();
            await Screens.Until(() => !main.IsConnected);

            Assert.Contains("No Receiver Present", main.ConnectionStatus);
            // A command on the old handle must fail once the receiver has disappeared.
            Assert.False(IxvotiaUsbXpressCmds.ExitTimingCmd(handle));
            Plug("24017");
            // Plugging the same serial back must be noticed without a restart, ending in the ready
            // status again.
            await Screens.Until(() => main.ConnectionStatus.EndsWith("- Ready"));
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task ConfigurationAnswersFromTheReceiversState()
        {
            var (screens, main) = await ConnectAsync("23105");
            var config = new IxvotiaConfig_UsbXpress(main.SelectedReceiverItem);
            Assert.True(await config.EnterConfigAsync());
            Assert.True(await config.GetConfigAsync());

            // The serial 23105 splits into year "23" and number "105"; the model, site name and
            // time zone offset come from the simulated receiver's state.
            Assert.Equal(("23", "105", "SR3017", "ABC", "-5"), (config.SerialNumYear, config.SerialNum, config.RecModel, config.SiteNamePartA, config.RecTimeZoneOffset));
            // The receiver's date follows the machine's clock and carries a leading space.
            Assert.Equal(DateTime.Now.ToString(" MM/dd/yyyy"), config.RecDate);

            // A receiver whose serial number year is 00 has no valid configuration.
            config.SerialNumYear = "00";
            Assert.True(await config.SendConfigAsync());
            Assert.False(await config.GetConfigAsync());
            Assert.StartsWith("Configuration retrieval failed", config.ConnectionStatusString);
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task ConnectingToAReceiverOutsideTheListFails()
        {
            Plug("24017");
            // Only one receiver is listed, at index 0, so index 1 lies outside the list.
            Assert.False(await new IxvotiaUsbXpressDevicesModel().ConnectDevice(1));
        }

        [Fact]
        public async Task TimeAndSensorsAnswerFromTheReceiversClock()
        {
            var (screens, main) = await ConnectAsync();
            var sensorAndTime = new IxvotiaRecSensorAndTimeData_UsbXpress(main.SelectedReceiverItem);
            Assert.True(await sensorAndTime.GetSensorAndTimeDataAsync(true));

            // Date and time come as separate strings and are joined to read the receiver's clock.
            var clock = DateTime.ParseExact(sensorAndTime.RecDate + " " + sensorAndTime.RecTime, "MM/dd/yyyy HH:mm:ss", null);
            // The clock has whole seconds only, so a reading up to a second ahead of the machine's
            // time is allowed, and five seconds behind.
            Assert.InRange((DateTime.Now - clock).TotalSeconds, -1, 5);
            Assert.Equal(("-5", "11.95"), (sensorAndTime.RecTimeZone, sensorAndTime.RecVoltage));
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task LoggingReceiverSendsDetectionsAndCountsThem()
        {
            var (screens, main) = await ConnectAsync();
            var handle = main.SelectedReceiverItem.DeviceHandle;
            // Flushing first empties the receiver's buffer, so the detection pulled below is a new
            // one.
            IxvotiaUsbXpressCmds.FlushBufferCmd(handle);
            // The wait gives the simulated receiver time to produce detections.
            await Task.Delay(4500);

            Assert.True(IxvotiaUsbXpressCmds.PullLogDataCmd(handle, out var detection));
            // The sixth field is the detection's ID, with a leading space.
            Assert.Equal(" G72B05312", detection[5]);
            // The fifth field is its time, with a leading space and microseconds.
            var detected = DateTime.ParseExact(detection[4], " MM/dd/yyyy HH:mm:ss.ffffff", null);
            Assert.InRange((DateTime.Now - detected).TotalSeconds, 0, 5);
            Assert.True(IxvotiaUsbXpressCmds.PullHistoryCmd(handle, out var statistics));
            // At least two detections must be counted in the wait, and no more than 100.
            Assert.InRange(int.Parse(statistics[3]), 2, 100);
            await main.CancelAsyncCommand.ExecuteAsync();
        }
    }
}
