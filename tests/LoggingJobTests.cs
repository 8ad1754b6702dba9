/*
 * Drives the logging side of the app end to end: a GPS reader fed NMEA text through a
 * pseudo-terminal pair, time differences, a log file written from one detection, and the history,
 * log, filter and audio settings screens opened through the test presenter. The screen tests open
 * a view model with Screens.Navigation, change its bound properties, run its OK command, then read
 * back the model object, the presenter's open list or the saved registry values. Several tests
 * leave settings in HKCU that later starts read, which is one reason tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using WellaVik.Core.Models;
using WellaVik.Core.PythonWrapperClasses;
using WellaVik.Core.Services;
using WellaVik.Core.ViewModels;
using Xunit;

namespace WellaVik.Tests
{
    public class LoggingJobTests
    {
        /// <summary>
        /// A fresh directory per call, so files from one test or run never mix with another's.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "wellavik_logging_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public async Task GpsReaderGivesThePositionAndTimeOfTheNmeaSentences()
        {
            var folder = NewFolder();
            string gpsPort = Path.Combine(folder, "gps"), feedPort = Path.Combine(folder, "feed");
            // socat joins two pseudo-terminals and links them at gpsPort and feedPort, so text
            // written to the feed end arrives on the port the reader opens like a serial device.
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={gpsPort} pty,raw,echo=0,link={feedPort}");
            try
            {
                // The links appear only once socat is running; opening them earlier would fail.
                await Screens.Until(() => File.Exists(gpsPort) && File.Exists(feedPort));
                var gps = new IxvotiaPySerialPortGps("4800", gpsPort);
                await Screens.Until(() => gps.IsConnected);
                using (var feed = new StreamWriter(new FileStream(feedPort, FileMode.Open, FileAccess.Write)) { AutoFlush = true })
                {
                    feed.Write("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n");
                    // Each poll starts another read and waits until one has finished and the time
                    // is no longer "No Data", meaning the first sentence was parsed.
                    await Screens.Until(() => gps.GetGpsDataAsync().IsCompleted && gps.AcqTime != "No Data");
                    // NMEA gives degrees and decimal minutes: 4807.038 is 48 + 7.038/60 =
                    // 48.117300, 01131.000 is 11 + 31/60 = 11.516667, and 123519 is 12:35:19.
                    Assert.Equal(("48.117300", "11.516667", "12:35:19"), (gps.Latitude, gps.Longitude, gps.AcqTime));

                    feed.Write("$GPRMC,123620,A,3351.402,S,15112.600,W,022.4,084.4,230394,003.1,W*6A\r\n");
                    // Waiting for the new time rather than any time keeps the position from the
                    // first sentence from being read again.
                    await Screens.Until(() => gps.GetGpsDataAsync().IsCompleted && gps.AcqTime == "12:36:20");
                    // South and west give negative values: 3351.402 S is -(33 + 51.402/60) =
                    // -33.856700, and 15112.600 W is -(151 + 12.6/60) = -151.210000.
                    Assert.Equal(("-33.856700", "-151.210000"), (gps.Latitude, gps.Longitude));
                }
                await gps.CloseGpsPortAsync();
                Assert.False(gps.IsConnected);
            }
            finally
            {
                // In finally so the pseudo-terminal pair is torn down even when an assertion
                // fails.
                socat.Kill();
            }
        }

        // The logging screen's periods and clean-out of old detections rest on these differences.
        [Fact]
        public void TimeDifferencesCountTheYearAndTheLeapDay()
        {
            // The first pair crosses a year boundary and still differs by only two seconds; the
            // strings keep the leading space the receiver's time text carries.
            Assert.Equal(2.0, IxvotiaTimeTools.TimeDiffInSeconds(" 12/31/2023 23:59:59", " 01/01/2024 00:00:01"), 6);
            // The second pair spans a leap day, so the difference is two days, 172800 s, not one.
            Assert.Equal(2 * 86400.0, IxvotiaTimeTools.TimeDiffInSeconds(" 02/28/2024 12:00:00", " 03/01/2024 12:00:00"), 6);
        }

        [Fact]
        public async Task GpsReaderOnAMissingPortFails()
        {
            var gps = new IxvotiaPySerialPortGps("4800", Path.Combine(NewFolder(), "no_such_port"));
            // No port exists at that path, so the reader must report an error rather than connect.
            await Screens.Until(() => gps.IsGpsError);

            Assert.False(gps.IsConnected);
            Assert.Contains("Fail", gps.ErrorStatus);
            // The message names the port it tried, so a user can tell which setting is wrong.
            Assert.Contains("no_such_port", gps.ErrorStatus);
        }

        [Fact]
        public void LogFileRowsPutLatitudeAndLongitudeInTheHeadersOrder()
        {
            // The log file is looked for in an empty working directory, so only this run's file is
            // found.
            Environment.CurrentDirectory = NewFolder();
            var registryParams = new IxvotiaRegistryParams();
            registryParams.SaveLogFileParams(true, false);
            registryParams.SaveGpsParams(new IxvotiaReceiverGpsRetrieval("4800", "/dev/ttyUSB0", true));
            var logFile = new LogFileService("24017", "01.08", "SR3017 v2.15");
            Assert.True(logFile.LogFileInit());

            // The time keeps the leading space and microsecond digits of the receiver's detection
            // format.
            var detection = new IxvotiaDetection { Code = "0AFA", Crc = "4D", Time = " 06/15/2024 12:34:56.123456", Sig = "150", Freq = "0.140", Thres = "100", Lat = "48.117300", Long = "11.516667", AcqTime = "12:35:19" };
            logFile.UpdateLogBuffer(detection, new IxvotiaSensorData { Tilt = "3", VBatt = "11.95", Temp = "21.50", Pressure = "10.3" }, true);
            logFile.CloseLogFile();

            var lines = File.ReadAllLines(logFile.LogFile);
            var header = lines.Single(l => l.Contains("Latitude")).Split(',').Select(c => c.Trim()).ToList();
            // The detection's row is found by its ID, made of G72, the code 0AFA and the CRC 4D
            // joined together.
            var row = lines.Single(l => l.Contains("G720AFA4D")).Split(',').Select(c => c.Trim()).ToList();
            // Equal column counts plus lookup by header name mean the test holds wherever the
            // latitude and longitude columns sit, as long as rows follow the header's order.
            Assert.Equal(header.Count, row.Count);
            Assert.Equal("48.117300", row[header.IndexOf("Latitude")]);
            Assert.Equal("11.516667", row[header.IndexOf("Longitude")]);
        }

        [Fact]
        public async Task HistoryScreenStopsItsTimerWhenClosed()
        {
            var (screens, main) = await ReceiverTests.ConnectAsync();
            var noCommand = new MvxAsyncCommand(() => Task.CompletedTask);
            await screens.Navigation.Navigate<HistoryViewModel, LogDataService>(new LogDataService(noCommand, noCommand, noCommand, main.SelectedReceiverItem, false, "5000", "250"));
            var history = (HistoryViewModel)screens.Open.Last();
            // The timer is running once the status has moved off "Wait".
            await Screens.Until(() => history.DetectionStatus != "Wait");
            await history.OkAsyncCommand.ExecuteAsync();
            // The pause lets a tick already under way finish before the count is taken, so it is
            // not mistaken for one after closing.
            await Task.Delay(600);
            int ticks = screens.Changes.Count(c => c.StartsWith("DetectionStatus"));

            await Task.Delay(2500);
            // Any tick after closing would add a DetectionStatus change; the count must stay as it
            // was.
            Assert.Equal(ticks, screens.Changes.Count(c => c.StartsWith("DetectionStatus")));
            await main.CancelAsyncCommand.ExecuteAsync();
        }

        [Fact]
        public async Task LogSettingsKeepTheAppendGpsDataChoice()
        {
            var registryParams = new IxvotiaRegistryParams();
            registryParams.SaveLogFileParams(false, false);
            // GPS logging starts saved as off, so the checkbox change below is what turns it on.
            registryParams.SaveGpsParams(new IxvotiaReceiverGpsRetrieval("4800", "/dev/ttyUSB0", false));
            var screens = new Screens();
            await screens.Navigation.Navigate<LogSettingsViewModel, IxvotiaDevice>(new IxvotiaDevice());
            var logSettings = (LogSettingsViewModel)screens.Open.Single();
            logSettings.IsChecked_AppendGpsData = true;
            await logSettings.OkAsyncCommand.ExecuteAsync();

            await screens.Navigation.Navigate<LogSettingsViewModel, IxvotiaDevice>(new IxvotiaDevice());
            // A second, new screen reads the choice back from the registry, not from the first
            // screen's state.
            Assert.True(((LogSettingsViewModel)screens.Open.Single()).IsChecked_AppendGpsData);
            // The flag is saved as "T", along with the baud rate and port from the GPS settings.
            Assert.Equal(("T", "4800", "/dev/ttyUSB0"), (Screens.Setting("GpsLogActive"), Screens.Setting("GpsBaud"), Screens.Setting("GpsPort")));
        }

        // The real-time filter's periods: a box that is no number is neither saved nor taken; saved ones read the same in any locale.
        [Fact]
        public async Task FilterSettingsTakeOnlyPeriodsThatAreNumbers()
        {
            var filterInfo = new IxvotiaRealTimeFilterInfo();
            var screens = new Screens();
            await screens.Navigation.Navigate<FilterSettingsViewModel, IxvotiaRealTimeFilterInfo>(filterInfo);
            var filterSettings = (FilterSettingsViewModel)screens.Open.Single();
            // An empty box must not reach the registry, and the OK command must leave the screen
            // open.
            filterSettings.ReflectionPeriodBoundary = "";
            await filterSettings.OkAsyncCommand.ExecuteAsync();
            Assert.NotEqual("", Screens.Setting("ReflectionFilterPeriod"));
            Assert.Single(screens.Open);

            filterSettings.ReflectionPeriodBoundary = "0.25";
            await filterSettings.OkAsyncCommand.ExecuteAsync();
            // A number is parsed into the filter info and the screen closes.
            Assert.Equal(0.25, filterInfo.FilterReflectionPeriodBoundary);
            Assert.Empty(screens.Open);

            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as decimal separator, so a stored "0.25" read with the current
            // culture would not give 0.25.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var registryParams = new IxvotiaRegistryParams();
            registryParams.LoadRealTimeFilterParams();
            var periods = (registryParams.FilterReflectionPeriod, registryParams.FilterLongPeriod);
            // The culture is put back before asserting, so a failed assertion does not leave de-DE
            // for later tests.
            CultureInfo.CurrentCulture = culture;
            // The long period, not changed by this screen, reads back as 300.
            Assert.Equal((0.25, 300.0), periods);
        }

        [Fact]
        public async Task AudioSettingsKeepAndSaveTheToneFrequencies()
        {
            var audio = new IxvotiaAudio { AudioMinFreq = 500, AudioMaxFreq = 3000 };
            var screens = new Screens();
            await screens.Navigation.Navigate<AudioSettingsViewModel, IxvotiaAudio>(audio);
            var audioSettings = (AudioSettingsViewModel)screens.Open.Single();
            // The boxes hold text; OK parses them into the audio model's integer limits.
            audioSettings.AudioMinFrequencyAllowed = "900";
            audioSettings.AudioMaxFrequencyAllowed = "1200";
            await audioSettings.OkAsyncCommand.ExecuteAsync();

            Assert.Equal((900, 1200), (audio.AudioMinFreq, audio.AudioMaxFreq));
            // The limits are saved as text under their own setting names.
            Assert.Equal(("900", "1200"), (Screens.Setting("AudioMinAllowedFrequency"), Screens.Setting("AudioMaxAllowedFrequency")));
            Assert.Empty(screens.Open);
        }
    }
}
