using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WellaVik.Core.Models;
using WellaVik.Core.ViewModels;
using Xunit;
using static WellaVik.Core.Models.IxvotiaPostProcessFilterParams;

namespace WellaVik.Tests
{
    public class FilterJobTests
    {
        private const string Tag = "G72B05312";

        // filter.md's example: one tag every 30 s (+-3 ms) from 12:00:05, one stray code; one log per start time.
        private static string WriteReceiverFile(string sonicLine = "ATS Sonic Receiver SR3017 Firmware v1.0.5", params string[] logStarts)
        {
            var folder = Path.Combine(Path.GetTempPath(), "wellavik_filter_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var text = new StringBuilder();
            text.AppendLine("Site Name: ABC PE 00,,");
            text.AppendLine("File Name: SR1234_230615.csv");
            text.AppendLine("Serial Number: 1234");
            text.AppendLine(sonicLine);
            text.AppendLine("DSP v01.08");
            text.AppendLine("File Format Version: 2.0");
            for (int log = 0; log < logStarts.Length; log++)
            {
                var start = DateTime.ParseExact(logStarts[log], "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                text.AppendLine((log == 0 ? "File Start: " : "Log Resume: ") + logStarts[log]);
                text.AppendLine("FileName,SiteName,,,DateTime,TagCode,Tilt,VBatt,Temp,Pressure,SigStr,Bit Period,Threshold");
                for (int i = 0; i < 14; i++)
                {
                    var time = start.AddSeconds(5 + 30 * i).AddMilliseconds(i % 2 == 0 ? 3 : -3);
                    text.AppendLine(DataLine(time, Tag));
                    if (i == 6) { text.AppendLine(DataLine(time.AddSeconds(11), "G72C11A07")); }
                }
                text.AppendLine("File End: " + start.AddMinutes(10).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            }
            var file = Path.Combine(folder, "SR1234_230615.csv");
            File.WriteAllText(file, text.ToString());
            return file;
        }

        private static string DataLine(DateTime time, string tag) =>
            "SR1234_230615,ABC,PE,00, " + time.ToString("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + ", " + tag + ",  3,11.95, 21.50,  10.3, 150, 0.140, 100";

        // What the user's path hands on: FilterPostProcessDataViewModel's choices, then the status screen.
        private static async Task<FilterPostProcessStatusViewModel> FilterAsync(string file, FilterType method)
        {
            var filterParams = new IxvotiaPostProcessFilterParams { FilterMethod = method, MinSigStrength = 130, FilterFileCnt = 1 };
            filterParams.AddPeriod("30.0", method);
            filterParams.SensorTagInfo.IsUsingDepth = false;
            filterParams.SensorTagInfo.IsUsingTemperature = false;
            filterParams.CsvInputFiles[0] = file;
            var screens = new Screens();
            await screens.Navigation.Navigate<FilterPostProcessStatusViewModel, IxvotiaPostProcessFilterParams>(filterParams);
            return (FilterPostProcessStatusViewModel)screens.Shown.Single();
        }

        private static string[] Output(string file, string suffix) =>
            Directory.GetFiles(Path.GetDirectoryName(file), "*" + suffix).OrderBy(f => f).ToArray();

        private static int TagLines(string file) =>
            File.ReadAllLines(file).Where(l => l.Contains(Tag)).Select(l => l.Split(',')[0]).Distinct().Count();

        [Fact]
        public async Task SvpWithoutSensorTagsKeepsEveryDetection()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            var status = await FilterAsync(file, FilterType.SVP);

            Assert.Equal(14, TagLines(Output(file, "_DData.csv").Single()));
            var summaryRow = File.ReadAllLines(Output(file, "_summary.csv").Single()).Single(l => l.Contains(Tag));
            Assert.Contains("14", summaryRow.Split(','));
            Assert.Equal(IxvotiaFileItemStatus.Completed, status.SourceFiles.Single().SubFiles.Single().Status);
        }

        [Fact]
        public async Task MinModeKeepsEveryDetection()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            var status = await FilterAsync(file, FilterType.MinMode);

            Assert.Equal("Filtered", status.SourceFiles.Single().SubFiles.Single().StatusDescription);
            Assert.Equal(14, TagLines(Output(file, "_MData.csv").Single()));
        }

        [Fact]
        public async Task EachLogOfAFileGetsItsOwnOutput()
        {
            var file = WriteReceiverFile(logStarts: new[] { "06/15/2023 12:00:00", "06/15/2023 13:00:00" });
            var status = await FilterAsync(file, FilterType.SVP);

            var data = Output(file, "_DData.csv");
            Assert.Equal(2, data.Length);
            Assert.Contains("_Log1_0615_1200_", data[0]);
            Assert.Contains("_Log2_0615_1300_", data[1]);
            Assert.All(data, d => Assert.Equal(14, TagLines(d)));
        }

        [Fact]
        public async Task UnknownReceiverModelIsAParseError()
        {
            var file = WriteReceiverFile("ATS Sonic Receiver SR9999 Firmware v1.0.5", "06/15/2023 12:00:00");
            var parsedFiles = new IxvotiaTridentParsedFiles(new Progress<IxvotiaProgressReport>(), file, 0);
            await parsedFiles.ParseCsvInputFileAsync();

            Assert.True(parsedFiles.IsError);
            Assert.Contains("Error Reading Input File", parsedFiles.StatusMessage);
        }
    }
}
