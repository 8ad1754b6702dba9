/*
 * Tests the post-process filter both end to end and in parts. WriteReceiverFile builds a receiver
 * CSV in a fresh temp folder, FilterAsync runs it through FilterPostProcessStatusViewModel as
 * navigation would, and the output files written next to the input are found by suffix. Other
 * tests drive the parser, the CSV line reader, the detection table, the sensor tag settings and
 * the choices screens directly. Each written log holds 14 detections of Tag 30 s apart plus one
 * other code, which is why most of the counts checked are 14.
 */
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
            // A new folder per call, so the suffix search in Output finds only this test's files.
            var folder = Path.Combine(Path.GetTempPath(), "wellavik_filter_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var text = new StringBuilder();
            text.AppendLine("Site Name: ABC PE 00,,");
            text.AppendLine("File Name: SR1234_230615.csv");
            text.AppendLine("Serial Number: 1234");
            text.AppendLine(sonicLine);
            text.AppendLine("DSP v01.08");
            text.AppendLine("File Format Version: 2.0");
            // Each start time gives one log; the first opens with "File Start:" and each later one
            // with "Log Resume:".
            for (int log = 0; log < logStarts.Length; log++)
            {
                var start = DateTime.ParseExact(logStarts[log], "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                text.AppendLine((log == 0 ? "File Start: " : "Log Resume: ") + logStarts[log]);
                text.AppendLine("FileName,SiteName,,,DateTime,TagCode,Tilt,VBatt,Temp,Pressure,SigStr,Bit Period,Threshold");
                for (int i = 0; i < 14; i++)
                {
                    // From start 12:00:00, i = 0 gives 12:00:05.003, i = 1 gives 12:00:34.997, and
                    // i = 13 gives 12:06:34.997, all before the footer at 12:10:00.
                    var time = start.AddSeconds(5 + 30 * i).AddMilliseconds(i % 2 == 0 ? 3 : -3);
                    text.AppendLine(DataLine(time, Tag));
                    // The stray code comes 11 s after the seventh detection, at 12:03:16.003.
                    if (i == 6) { text.AppendLine(DataLine(time.AddSeconds(11), "G72C11A07")); }
                }
                text.AppendLine("File End: " + start.AddMinutes(10).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            }
            var file = Path.Combine(folder, "SR1234_230615.csv");
            File.WriteAllText(file, text.ToString());
            return file;
        }

        /// <summary>
        /// SigStr is 150, above the MinSigStrength of 130 that FilterAsync sets, so signal strength
        /// drops no line; the time and tag fields start with a space.
        /// </summary>
        private static string DataLine(DateTime time, string tag) =>
            "SR1234_230615,ABC,PE,00, " + time.ToString("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + ", " + tag + ",  3,11.95, 21.50,  10.3, 150, 0.140, 100";

        // What the user's path hands on: FilterPostProcessDataViewModel's choices, then the status screen.
        private static async Task<FilterPostProcessStatusViewModel> FilterAsync(string file, FilterType method)
        {
            // The 30.0 period matches the 30 s spacing, sensor tags are off, and only one input
            // file is taken, already filled in so the screen's prompt loop has a path for it.
            var filterParams = new IxvotiaPostProcessFilterParams { FilterMethod = method, MinSigStrength = 130, FilterFileCnt = 1 };
            filterParams.AddPeriod("30.0", method);
            filterParams.SensorTagInfo.IsUsingDepth = false;
            filterParams.SensorTagInfo.IsUsingTemperature = false;
            filterParams.CsvInputFiles[0] = file;
            var screens = new Screens();
            // Reading the outputs right after this call relies on Navigate having finished the
            // screen's Initialize, which awaits the whole filtering.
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
            // Some field of the Tag summary row must be exactly "14".
            Assert.Contains("14", summaryRow.Split(','));
            Assert.Equal(IxvotiaFileItemStatus.Completed, status.SourceFiles.Single().SubFiles.Single().Status);
        }

        // A receiver file saved with a byte order mark filters as the same file without it.
        [Fact]
        public async Task ReceiverFileWithAByteOrderMarkFiltersAsWithout()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            // UTF8Encoding(true) writes the byte order mark in front of the same text.
            File.WriteAllText(file, File.ReadAllText(file), new UTF8Encoding(true));
            await FilterAsync(file, FilterType.SVP);

            Assert.Equal(14, TagLines(Output(file, "_DData.csv").Single()));
            // The second line of the "_1.csv" partition output is the site line without the
            // trailing ",,", the same as from a file without the mark.
            Assert.Equal("Site Name: ABC PE 00", File.ReadAllLines(Output(file, "_1.csv").Single())[1]);
        }

        [Fact]
        public async Task MinModeKeepsEveryDetection()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            var status = await FilterAsync(file, FilterType.MinMode);

            Assert.Equal("Filtered", status.SourceFiles.Single().SubFiles.Single().StatusDescription);
            var data = Output(file, "_MData.csv").Single();
            Assert.Equal(14, TagLines(data));
            // The acceptance window holds up to 12 hits: the 11 still in it at the end of file are dumped.
            Assert.Equal(11, File.ReadAllLines(data).Count(l => l.Contains(Tag) && l.EndsWith(",Dump,")));
        }

        [Fact]
        public async Task MinModeShowsTheErrorOfAMalformedDataLine()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            // Puts a three-field line just before the footer, so that log has a data line too
            // short to process.
            File.WriteAllText(file, File.ReadAllText(file).Replace("File End:", "SR1234_230615,ABC, " + Tag + "\nFile End:"));
            var status = await FilterAsync(file, FilterType.MinMode);

            Assert.Contains("Error ProcessCsvDataLine", status.SourceFiles.Single().SubFiles.Single().StatusDescription);
        }

        // A line whose tag code lacks the "G72" marker keeps no number from another column; Extra lines start with the time since the last detection.
        [Fact]
        public void DataLineWithoutATagCodeKeepsItsFieldsApart()
        {
            var dataIn = new IxvotiaCsvDataIn("Base,SR1234_230615,ABC,PE,00, 06/15/2023 12:00:05.003000,XYZ,3,11.95,21.50,10,150,0.140,100,", true, "9000");

            Assert.Equal(("Base", "SR1234_230615", " 06/15/2023 12:00:05.003000", "XYZ"), (dataIn.TimeSinceLastDet, dataIn.FileName, dataIn.DateTime, dataIn.TagCode));
            // Signal strength falls back to "-99" and -99 rather than being read from a shifted
            // column.
            Assert.Equal(("-99", -99), (dataIn.SigStrength, dataIn.SigStrengthVal));
        }

        // With sensor tags a temperature detection completes its sensor tag's row, as a depth detection does.
        [Fact]
        public void TemperatureDetectionCompletesItsSensorTagsRow()
        {
            var filterParams = new IxvotiaPostProcessFilterParams();
            filterParams.SensorTagInfo.IsUsingTemperature = true;
            filterParams.SensorTagInfo.IsUsingDepth = false;
            filterParams.SensorTagInfo.IsUsingTemp4gAlternating = false;
            filterParams.AddPeriod("30.0", FilterType.SVP);
            var files = new IxvotiaFilterFiles("sr1234_230615.csv", FilterType.SVP) { CsvHdrIn = new IxvotiaCsvHdrIn() };
            var detections = new IxvotiaFilterDbTable(filterParams.SensorTagInfo, filterParams, files);
            var status = new IxvotiaFilterDbTable.DetectionStatus();
            var time = new DateTime(2023, 6, 15, 12, 0, 5);
            // The first call adds a sensor-normal detection as row 0; the sensor table row added
            // next links tag index 0 to the temperature code 2.5 s later.
            detections.DataOut(new IxvotiaCsvDataIn(DataLine(time, Tag), false, "9000"), ref status, FilterType.SVP, 1, 30.0, 1, 0, "", TagCodeType.SensorNormal);
            var sensorRow = detections.SensorTable.NewRow();
            sensorRow["TagIdx"] = 0;
            sensorRow["TempCode"] = "G720A1B2C";
            sensorRow["TempDateTime"] = " 06/15/2023 12:00:07.500000";
            sensorRow["TempTimeSinceCode"] = 2.5;
            detections.SensorTable.Rows.Add(sensorRow);
            detections.DataOut(new IxvotiaCsvDataIn(DataLine(time.AddSeconds(2.5), "G720A1B2C"), false, "9000"), ref status, FilterType.SVP, 0, 0, 0, 0, "", TagCodeType.Temperature);

            Assert.Null(detections.ErrorMessage);
            // Still one row and one point: the temperature detection filled the existing row
            // instead of adding one.
            Assert.Equal((1, 1), (detections.DBTable.Rows.Count, detections.Pts));
            Assert.Equal(("T", "G720A1B2C", 25.87), ((string)detections.DBTable.Rows[0]["SensorTag"], (string)detections.DBTable.Rows[0]["TempTagCode"], (double)detections.DBTable.Rows[0]["TagTemperature"]));
        }

        // The depth tag screen takes a cleared pressure box; the depth tag type saved before is read back.
        [Fact]
        public async Task DepthTagScreenTakesAClearedPressureAndTheSavedTagTypeStays()
        {
            var filterParams = new IxvotiaPostProcessFilterParams();
            filterParams.SensorTagInfo.IsUsingDepth = true;
            filterParams.SensorTagInfo.TypeOfDepthTag = IxvotiaSensorTagInfo.PressureTagType.StandardDouble;
            filterParams.SensorTagInfo.RegistrySave();
            // A second save from a freshly made object must not replace the saved depth tag type.
            new IxvotiaSensorTagInfo().RegistrySave();
            Assert.Equal(IxvotiaSensorTagInfo.PressureTagType.StandardDouble, new IxvotiaSensorTagInfo().TypeOfDepthTag);

            var screens = new Screens();
            await screens.Navigation.Navigate<DepthTagInfoViewModel, IxvotiaPostProcessFilterParams>(filterParams);
            var depthTagInfo = (DepthTagInfoViewModel)screens.Open.Single();
            depthTagInfo.EnteredPressure = "";
            // A cleared box reads back as "0".
            Assert.Equal("0", depthTagInfo.EnteredPressure);
        }

        [Fact]
        public async Task EachLogOfAFileGetsItsOwnOutput()
        {
            var file = WriteReceiverFile(logStarts: new[] { "06/15/2023 12:00:00", "06/15/2023 13:00:00" });
            var status = await FilterAsync(file, FilterType.SVP);

            var data = Output(file, "_DData.csv");
            Assert.Equal(2, data.Length);
            // Output names carry the log number and the log's start as MMdd_HHmm, so the second
            // log gives "_Log2_0615_1300_".
            Assert.Contains("_Log1_0615_1200_", data[0]);
            Assert.Contains("_Log2_0615_1300_", data[1]);
            Assert.All(data, d => Assert.Equal(14, TagLines(d)));
        }

        [Fact]
        public async Task LogCutOffBeforeItsFooterKeepsItsRows()
        {
            var file = WriteReceiverFile(logStarts: "06/15/2023 12:00:00");
            // Drops the footer line, so the log runs to the end of the file.
            File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.StartsWith("File End:")));
            await FilterAsync(file, FilterType.SVP);

            Assert.Equal(14, TagLines(Output(file, "_DData.csv").Single()));
        }

        [Fact]
        public async Task UnknownReceiverModelIsAParseError()
        {
            // Runs the parser on its own without a screen; the model SR9999 in the sonic line has
            // to make parsing fail.
            var file = WriteReceiverFile("ATS Sonic Receiver SR9999 Firmware v1.0.5", "06/15/2023 12:00:00");
            var parsedFiles = new IxvotiaTridentParsedFiles(new Progress<IxvotiaProgressReport>(), file, 0);
            await parsedFiles.ParseCsvInputFileAsync();

            Assert.True(parsedFiles.IsError);
            Assert.Contains("Error Reading Input File", parsedFiles.StatusMessage);
        }

        // A file straight under the root that is not there: the error is shown, no empty file is made, the tree names the file.
        [Fact]
        public async Task MissingInputFileIsAnErrorAndIsNotMade()
        {
            // A name directly under the file system root, made unique so no earlier run could have
            // left it there.
            var file = "/wellavik_missing_" + Guid.NewGuid().ToString("N") + ".csv";
            var status = await FilterAsync(file, FilterType.SVP);

            Assert.Contains("Error Open Input Files", status.ErrorMessage);
            Assert.False(File.Exists(file));
            Assert.Equal(Path.GetFileName(file), status.SourceFiles.Single().Name);
            Assert.NotEqual(IxvotiaFileItemStatus.InProgress, status.SourceFiles.Single().Status);
        }

        [Fact]
        public void SensorTagCodesImportPassesOverBlankLines()
        {
            var codeFile = Path.Combine(Path.GetTempPath(), "wellavik_codes_" + Guid.NewGuid().ToString("N") + ".csv");
            // The blank line between the two codes must be passed over, leaving just the two codes
            // in file order.
            File.WriteAllText(codeFile, "G720A1B2C,Temperature\n\nG720A1B2D,Depth\n");
            var sensorTagInfo = new IxvotiaSensorTagInfo();

            Assert.True(sensorTagInfo.ImportSensorTagCodes(codeFile), sensorTagInfo.ErrorMessage);
            Assert.Equal(new[] { "G720A1B2C", "G720A1B2D" }, sensorTagInfo.SensorTagCodes);
        }

        [Fact]
        public async Task FilterChoicesKeepAndShowWhatIsChosen()
        {
            var screens = new Screens();
            await screens.Navigation.Navigate<FilterPostProcessDataViewModel, IxvotiaRegistryParams>(new IxvotiaRegistryParams());
            var choices = (FilterPostProcessDataViewModel)screens.Shown.Single();
            // Index 2 of the periods has to select the third PRI entry, and the file count is
            // entered as text.
            choices.AllowablePeriodsIndex = 2;
            choices.NumFilterFiles = "2";

            Assert.Equal(new IxvotiaPostProcessFilterParams().PriList[2], choices.SelectedPriItem);
            Assert.Contains("NumFilterFiles: 2", screens.Changes);
        }
    }
}
