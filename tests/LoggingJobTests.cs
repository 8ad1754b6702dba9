using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WellaVik.Core.Models;
using WellaVik.Core.PythonWrapperClasses;
using WellaVik.Core.Services;
using WellaVik.Core.ViewModels;
using Xunit;

namespace WellaVik.Tests
{
    public class LoggingJobTests
    {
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
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={gpsPort} pty,raw,echo=0,link={feedPort}");
            try
            {
                await Screens.Until(() => File.Exists(gpsPort) && File.Exists(feedPort));
                var gps = new IxvotiaPySerialPortGps("4800", gpsPort);
                await Screens.Until(() => gps.IsConnected);
                using (var feed = new StreamWriter(new FileStream(feedPort, FileMode.Open, FileAccess.Write)) { AutoFlush = true })
                {
                    feed.Write("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47\r\n");
                    await Screens.Until(() => gps.GetGpsDataAsync().IsCompleted && gps.AcqTime != "No Data");
                    Assert.Equal(("48.117300", "11.516667", "12:35:19"), (gps.Latitude, gps.Longitude, gps.AcqTime));

                    feed.Write("$GPRMC,123620,A,3351.402,S,15112.600,W,022.4,084.4,230394,003.1,W*6A\r\n");
                    await Screens.Until(() => gps.GetGpsDataAsync().IsCompleted && gps.AcqTime == "12:36:20");
                    Assert.Equal(("-33.856700", "-151.210000"), (gps.Latitude, gps.Longitude));
                }
                await gps.CloseGpsPortAsync();
                Assert.False(gps.IsConnected);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public async Task GpsReaderOnAMissingPortFails()
        {
            var gps = new IxvotiaPySerialPortGps("4800", Path.Combine(NewFolder(), "no_such_port"));
            await Screens.Until(() => gps.IsGpsError);

            Assert.False(gps.IsConnected);
            Assert.Contains("Fail", gps.ErrorStatus);
            Assert.Contains("no_such_port", gps.ErrorStatus);
        }

        [Fact]
        public void LogFileRowsPutLatitudeAndLongitudeInTheHeadersOrder()
        {
            Environment.CurrentDirectory = NewFolder();
            var registryParams = new IxvotiaRegistryParams();
            registryParams.SaveLogFileParams(true, false);
            registryParams.SaveGpsParams(new IxvotiaReceiverGpsRetrieval("4800", "/dev/ttyUSB0", true));
            var logFile = new LogFileService("24017", "01.08", "SR3017 v2.15");
            Assert.True(logFile.LogFileInit());

            var detection = new IxvotiaDetection { Code = "0AFA", Crc = "4D", Time = " 06/15/2024 12:34:56.123456", Sig = "150", Freq = "0.140", Thres = "100", Lat = "48.117300", Long = "11.516667", AcqTime = "12:35:19" };
            logFile.UpdateLogBuffer(detection, new IxvotiaSensorData { Tilt = "3", VBatt = "11.95", Temp = "21.50", Pressure = "10.3" }, true);
            logFile.CloseLogFile();

            var lines = File.ReadAllLines(logFile.LogFile);
            var header = lines.Single(l => l.Contains("Latitude")).Split(',').Select(c => c.Trim()).ToList();
            var row = lines.Single(l => l.Contains("G720AFA4D")).Split(',').Select(c => c.Trim()).ToList();
            Assert.Equal(header.Count, row.Count);
            Assert.Equal("48.117300", row[header.IndexOf("Latitude")]);
            Assert.Equal("11.516667", row[header.IndexOf("Longitude")]);
        }

        [Fact]
        public async Task AudioSettingsKeepAndSaveTheToneFrequencies()
        {
            var audio = new IxvotiaAudio { AudioMinFreq = 500, AudioMaxFreq = 3000 };
            var screens = new Screens();
            await screens.Navigation.Navigate<AudioSettingsViewModel, IxvotiaAudio>(audio);
            var audioSettings = (AudioSettingsViewModel)screens.Open.Single();
            audioSettings.AudioMinFrequencyAllowed = "900";
            audioSettings.AudioMaxFrequencyAllowed = "1200";
            await audioSettings.OkAsyncCommand.ExecuteAsync();

            Assert.Equal((900, 1200), (audio.AudioMinFreq, audio.AudioMaxFreq));
            Assert.Equal(("900", "1200"), (Screens.Setting("AudioMinAllowedFrequency"), Screens.Setting("AudioMaxAllowedFrequency")));
            Assert.Empty(screens.Open);
        }
    }
}
