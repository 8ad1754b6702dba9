/*
 * Runs a per-tag period filter over detection CSV lines, then writes the summary, filtered,
 * cleaned and rejected output files. ProcessCsvDataLineAsync times each line against the log start
 * and either records it as "not started" or routes it through the tag table from DefineTbl. Each
 * tag row there holds up to thirteen pending detections as column triples of time, period and raw
 * line. Screening for backwards time, multipath spacing, weak signal and a dummy marker comes
 * first; window and period checks then append to those slots, while MoveOverOne and DumpTable
 * release the oldest ones into the detection table as accepted or filtered points. DefineTbl and
 * InitializeFilter must run before any line; TagTable_SortAsync and BuildFilterOutputAsync finish
 * the run.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using WellaVik.Core.Models;

namespace WellaVik.Core.Models
{
    public class IxvotiaFilterMinMode : IFilterMethod
    {
        /// <summary>
        /// Row cursor into _TagTable that the helpers read instead of taking a row argument.
        /// FindTag and the loop in TagTable_SortAsync move it, and every Rows[_TagIdx] access
        /// assumes it names an existing row.
        /// </summary>
        private int _TagIdx;
        private long _ProgressStep;
        private long _TotalSteps;

        /// <summary>
        /// Checkpoint string overwritten as processing advances and appended to the error text in
        /// ProcessCsvDataLineAsync and BuildFilterOutputAsync, so a failure message shows roughly
        /// which step was reached.
        /// </summary>
        private string _Miles;

        /// <summary>
        /// Passed by reference into the time conversion helpers; on failure it is set to the same
        /// text as _errorMessage.
        /// </summary>
        private string _StatusMessage;
        private string _SummaryOutputCsvFile;
        /// <summary>
        /// One row per distinct tag code, laid out by DefineTbl; SummaryTable (by ref) and
        /// TagTable_SortAsync may replace the instance.
        /// </summary>
        private DataTable _TagTable;
        private IxvotiaFilterBuildUtilities _FilterBuild;

        /// <summary>
        /// Receives every accepted and filtered point through DataOut; its DBTable rows are what
        /// BuildFilterNonSummaryFilesAsync writes out.
        /// </summary>
        private IxvotiaFilterDbTable _Detections;
        private IxvotiaFilterFiles _Files;
        private IxvotiaPostProcessFilterParams _FilterInputParams;
        private IxvotiaFilterStatus _FilterStatus;
        private IxvotiaSensorTagInfo _SensorTagInfo;
        private IxvotiaProgressReport _Report;
        private IProgress<IxvotiaProgressReport> _Progress;
        /// <summary>
        /// Stays "OK" until a catch block overwrites it; nothing here resets it afterwards.
        /// </summary>
        private string _errorMessage = "OK";

        /// <summary>
        /// Value type, so methods that must change the caller's copy take it by ref; CheckWindow's
        /// own copy is lost when it returns.
        /// </summary>
        private struct WindowInfo
        {
            /// <summary>
            /// Whole number of periods estimated to fit in the window, rounded from dEstInterval or
            /// forced by the fallbacks in GetWindowTimes.
            /// </summary>
            public int iEstInterval;

            /// <summary>
            /// Seconds from the tag's DT1 slot time to the current detection.
            /// </summary>
            public double dWindowTime;
            /// <summary>
            /// Stored period estimate for the tag, or the working period when none is stored;
            /// CheckWindow replaces it with MinModePeriodOk's result before the period checks.
            /// </summary>
            public double dEstPRI;

            /// <summary>
            /// Working period used to size the window and passed to MoveOverOne and the
            /// filtered-point records.
            /// </summary>
            public double dPRI;
            /// <summary>
            /// Unrounded window time divided by period; for example 31.0 s / 5.0 s gives 6.2.
            /// </summary>
            public double dEstInterval;
        }

        /// <summary>
        /// Set to true by InitializeFilter.
        /// </summary>
        public bool HasFilterBeenInitialized
        {
            get;
            private set;

        }

        /// <summary>
        /// When true, the filtered output file receives only detection rows whose Filtered value is
        /// "No"; InitializeFilter overwrites it from the filter parameters.
        /// </summary>
        public bool IsRemovingFilteredData { get; set; }

        public long ProgressStep { get; set; }

        public long TotalSteps { get; set; }


        public string ErrorMessage => _errorMessage;

        public string Miles => _Miles;

        /// <summary>
        /// Filled with the return value of SummaryTable during BuildFilterOutputAsync.
        /// </summary>
        public string SummaryOutputCsvFile
        { get => _SummaryOutputCsvFile; set => _SummaryOutputCsvFile = value; }

        public int Row { get; set; }

        /// <summary>
        /// Reads and writes the same field the methods use, so assigning here redirects all later
        /// processing to the new table.
        /// </summary>
        public DataTable TagTable { get => _TagTable; set => _TagTable = value; }

        public IxvotiaFilterBuildUtilities FilterBuild { get; set; }

        public IxvotiaCsvHdrIn CsvHdrIn { get; set; }

        public IxvotiaFilterFiles FilterFiles { get; set; }

        public IxvotiaPostProcessFilterParams FilterInputParams { get; set; }

        /// <summary>
        /// Shares _FilterStatus; InitializeFilter replaces the instance, so an assignment made
        /// before it is overwritten.
        /// </summary>
        public IxvotiaFilterStatus FilterStatus { get => _FilterStatus; set => _FilterStatus = value; }

        public IxvotiaSensorTagInfo SensorTagInfo { get; set; }

        public IxvotiaFilterDbTable Detections { get; set; }

        public IxvotiaFilterMinMode()
            {
            }

      

        /// <summary>
        /// Slides the acceptance window forward once it has grown too long. When the span since DT1
        /// reaches the threshold or twelve hits are pending, it recomputes the working period with
        /// MinModePRI and releases the oldest pending detections through MoveOverOne until the
        /// window fits again. Both in_Status and in_wInfo are by ref so the caller sees the updated
        /// window time and period.
        /// </summary>
        private void AdjustWindow(ref IxvotiaFilterDbTable.DetectionStatus in_Status, ref IxvotiaFilterMinMode.WindowInfo in_wInfo, string in_Time)
        {
            var iNumHits = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
            _Miles = "8100";

            in_wInfo.dWindowTime = GetWindowTime(in_Time);

            // When no period is stored, the dPRI already in the window info is kept.
            if ((double)_TagTable.Rows[_TagIdx]["EstPRI"] != 0.0)
            {
                in_wInfo.dPRI = (double)_TagTable.Rows[_TagIdx]["EstPRI"];
            }

            if (in_wInfo.dPRI > 0.0)
            {
                // AssignedPeriod returns a value that is converted with the invariant culture
                // before the threshold arithmetic.
                double result = System.Convert.ToDouble(_FilterInputParams.AssignedPeriod(in_wInfo.dPRI), CultureInfo.InvariantCulture);
               

                // Threshold example: an assigned period of 2.0 gives 2.0 * 12 * 1.3 + 1 = 32.2 s,
                // so a 33 s window, or 12 or more pending hits, triggers the slide.
                if (in_wInfo.dWindowTime >= result * 12.0 * 1.3 + 1.0 || iNumHits >= 12)
                {
                    _Miles = "8300";
                    in_wInfo.dPRI = MinModePRI();
                    _Miles = "8350";
                    // For a tag with exactly one numbered detection, the start date is moved to
                    // the first pending slot's time before slots shift.
                    if ((int)_TagTable.Rows[_TagIdx]["DetNum"] == 1)
                    {
                        _TagTable.Rows[_TagIdx]["StartDate"] = (string)_TagTable.Rows[_TagIdx]["DT1"];
                        _Miles = "8400";
                    }
                    // Stops once only one hit is left or the window, remeasured from the new first
                    // slot, falls below the threshold; the twelve-hit condition only matters for
                    // entering.
                    while (iNumHits > 1 && in_wInfo.dWindowTime >= result * 12.0 * 1.3 + 1.0)
                    {
                        // MoveOverOne shifts every slot left, so DT1 becomes the next-oldest time;
                        // the window and hit count must be re-read after each call.
                        MoveOverOne(in_Status, in_wInfo.dPRI);
                        in_wInfo.dWindowTime = GetWindowTime(in_Time);
                        iNumHits = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                    }
                }
            }

            _Miles = "8500";
        }

        /// <summary>
        /// Writes the three non-summary outputs from _Detections. Cleaned and rejected files get
        /// matching header blocks taken from detection row 0, then rows split by their Filtered
        /// value. The filtered file gets the raw data header and every row, or only unfiltered rows
        /// when IsRemovingFilteredData is set. Requires _Report and _Progress from
        /// BuildFilterOutputAsync.
        /// </summary>
        public async Task BuildFilterNonSummaryFilesAsync(DataTable in_TagTbl, IxvotiaFilterFiles in_Files)
        {
            string Miles = "3100";
        
            string? strLine;
            try
            {

                // Base text for progress updates; the loop appends the current row number to it.
                var strMsgSave = _Report.FilterProgressMessage + " - ";

              
                in_Files.OpenNewFilteredOutputFiles();

                Miles = "3110";
                // All header values come from detection row 0; an empty table throws here and is
                // handled by the outer catch.
                strLine = "Site Name: " + (string)_Detections.DBTable.Rows[0]["SitePt1"] + ",";
                strLine += (string)_Detections.DBTable.Rows[0]["SitePt2"] + "," + (string)_Detections.DBTable.Rows[0]["SitePt3"];
              
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);

                strLine = "File Name: " + in_Files.OutputCleanedFileName;
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                strLine = "File Name: " + in_Files.OutputRejectedFileName;
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);

                strLine = "Serial Number: " + (string)_Detections.DBTable.Rows[0]["RecSerialNum"];
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);

                // A missing column or a value that cannot be cast to string falls back to a
                // placeholder version line rather than failing the run.
                try
                {
                    strLine = "ATS Sonic Receiver Firmware v" + (string)_Detections.DBTable.Rows[0]["FirmwareVer"];
                }
                catch
                {
                    strLine = "ATS Sonic Receiver Firmware v00.00 - version unknown";
                }
                Miles = "3120";
              
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                await in_Files.CleanedDataFile!.WriteLineAsync();


         
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);
                await in_Files.RejectedDataFile!.WriteLineAsync();

                strLine = "DSP v" + (string)_Detections.DBTable.Rows[0]["DspVer"];
          
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);
               

                strLine = "File Format Version: " + (string)_Detections.DBTable.Rows[0]["FileFormatVer"];
                // With LogNum 2 and PartitionNum 5 the cleaned line ends "Cleaned Partition File:
                // Log2 Part5"; the rejected file gets the same suffix with "Rejected".
                strLine = strLine + " Cleaned Partition File: Log" + in_Files.LogNum + " Part" + in_Files.PartitionNum;
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                
                strLine = "File Format Version: " + (string)_Detections.DBTable.Rows[0]["FileFormatVer"];
                strLine = strLine + " Rejected Partition File: Log" + in_Files.LogNum + " Part" + in_Files.PartitionNum;
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);
              

                strLine = "File Start: " + (string)_Detections.DBTable.Rows[0]["LogStartDate"];
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                await in_Files.CleanedDataFile!.WriteLineAsync();

               
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);
                await in_Files.RejectedDataFile!.WriteLineAsync();

                // The cleaned-data header goes to both cleaned and rejected files, while the
                // filtered file gets the separate raw data header below.
                strLine = _FilterBuild.BuildCleanedDataHdrString();
              
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);

              
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);

                strLine = _FilterBuild.BuildDataHdrString();
          
                await in_Files.FilteredDataFile!.WriteLineAsync(strLine);

                await in_Files.CleanedDataFile!.WriteLineAsync();

                await in_Files.RejectedDataFile!.WriteLineAsync();
  
                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingFilterFile;
                _ProgressStep = 1;
                
                var iRows = _Detections.DBTable.Rows.Count;

                _TotalSteps = iRows;

                Miles = "3130";
                for (iRows = 0; iRows < _Detections.DBTable.Rows.Count; iRows++)
                {
                    _ProgressStep = iRows;
                    // Reports on rows 0, 256, 512 and so on, so even a short file gets one
                    // progress update.
                    if (_ProgressStep % 256 == 0)
                    {
                        _Report.FilterProgressMessage = strMsgSave + _ProgressStep.ToString();
                        _Progress.Report(_Report);
                    }

                    Miles = "3200";
                    var strCode = (string)_Detections.DBTable.Rows[iRows]["TagCode"];

                    Miles = "3500";

                    // The filtered file always receives a line when removal is off; when it is on,
                    // only rows marked "No" are written.
                    if (IsRemovingFilteredData)
                    {
                        if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "No")
                        {
                            strLine = _FilterBuild.BuildDataLineString(iRows, _Detections.DBTable);
                            await in_Files.FilteredDataFile!.WriteLineAsync(strLine);
                        }
                     
                    }
                    else
                    {
                        Miles = "3500_a";
                        strLine = _FilterBuild.BuildDataLineString(iRows, _Detections.DBTable);
                        Miles = "3500_b";
                        
                        await in_Files.FilteredDataFile!.WriteLineAsync(strLine);
                      
                    }

                    // Rows marked "No" go to the cleaned file and rows marked "Yes" to the
                    // rejected file; any other value reaches neither.
                    if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "No")
                    {
                        var builder = _FilterBuild.BuildCleanedDataLineString(iRows, _Detections);
                        
                        await in_Files.CleanedDataFile!.WriteLineAsync(builder);

                    }
                    else if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "Yes")
                    {
                        var builder = _FilterBuild.BuildCleanedDataLineString(iRows, _Detections);
                       
                        await in_Files.RejectedDataFile!.WriteLineAsync(builder);
                        
                    }
                }

                // A missing end date still writes a placeholder line so both files are closed off,
                // but it marks the whole run as failed.
                try
                {
                    strLine = "File End: " + (string)_Detections.DBTable.Rows[0]["LogEndDate"];
                }
                catch
                {
                    strLine = "File End: ***Error Missing";
                    _errorMessage = _StatusMessage = "ATS Trident Receiver SR Series Status BoxError ViewData BuildFilterFileB 602300: The File being filtered is missing a 'File End:' Date/time!! Correct and run again!!";
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                }

              
                await in_Files.CleanedDataFile!.WriteLineAsync(strLine);
                await in_Files.CleanedDataFile!.WriteLineAsync();

              
                await in_Files.RejectedDataFile!.WriteLineAsync(strLine);
                await in_Files.RejectedDataFile!.WriteLineAsync();
            }
            catch (Exception ex)
            {
                // An error whose message mentions "row" while the detection table is empty is not
                // recorded, so an empty input leaves the status unchanged.
                if (!ex.Message.Contains("row") || _Detections.DBTable.Rows.Count != 0)
                {
                    _errorMessage = _StatusMessage = "ATS Trident Receiver SR Series Status BoxError ViewData BuildFilterFileB 602200: " + ex.Message + " Miles = " + Miles;
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                }
            }
            // Closed after the try/catch so the files are released on the error path as well.
            in_Files.FilteredDataFile.Close();
            in_Files.CleanedDataFile.Close();
            in_Files.RejectedDataFile.Close();
        }

        /// <summary>
        /// Decides the fate of one screened detection. It tests the acceptance window and slides it
        /// first if it passes, then tries to fit the raw gap to an allowed period. Success appends
        /// the hit via TagPeriodIsOk, otherwise TagPeriodInvalid records it as filtered; when the
        /// pending list fills or spans too long, the oldest slot is released via MoveOverOne.
        /// </summary>
        private void CheckWindow(IxvotiaFilterDbTable.DetectionStatus in_Status, 
            string in_time,
            IxvotiaFilterMinMode.WindowInfo in_wInfo)
        {
            bool bPassedAllChecks = false;
            bool bWindowOk;
            // With no window yet measured, the check falls back to one interval of the raw time
            // since the previous detection.
            if (in_wInfo.dWindowTime > 0.0)
            {
                bWindowOk = _FilterInputParams.WindowOk(in_wInfo.dEstPRI, in_wInfo.iEstInterval,
                    in_wInfo.dWindowTime);
            }
            else
            {
                bWindowOk = _FilterInputParams.WindowOk(in_wInfo.dEstPRI, 1, in_Status.dTimeDiff);
            }

            if (bWindowOk)
            {
                AdjustWindow(ref in_Status, ref in_wInfo, in_time);
            }

            // Fits the gap since the previous detection of this tag, not the window, to an allowed
            // period; zero means no divisor gave one.
            double dAssignedPeriod = MinModePeriodOk(in_Status.dTimeDiff);

            in_wInfo.dEstPRI = dAssignedPeriod;

            // Both the window test and a nonzero fitted period are needed; either failure routes
            // the detection to the filtered path.
            if (dAssignedPeriod != 0.0 && bWindowOk)
            {
                // Filter passed all checks.
                _Miles = "11600";
                bPassedAllChecks = TagPeriodIsOk(ref in_wInfo, in_time);
            }
            else
            {
                TagPeriodInvalid(ref in_Status, ref in_wInfo, _Files.CsvDataIn, in_time, bWindowOk);
            }

            // TagPeriodIsOk returns true only when the list hit twelve entries or the window
            // reached the threshold, so the oldest slot is released just then.
            if (bPassedAllChecks)
            {
                _Miles = "11700";
                MoveOverOne(in_Status, in_wInfo.dPRI);
            }
        }

        /// <summary>
        /// Builds the empty tag table. Column positions, not definition order, are what the slot
        /// arithmetic in DumpTable, MinModePRI, MoveOverOne and TagPeriodIsOk depends on.
        /// </summary>
        public void DefineTbl()
        {
            DataColumn col01 = new DataColumn("StartDate");
            col01.DataType = typeof(string);
            DataColumn col02 = new DataColumn("LastDate");
            col02.DataType = Type.GetType("System.String");
            DataColumn col03 = new DataColumn("LastRead");
            col03.DataType = Type.GetType("System.String");
            DataColumn col04 = new DataColumn("Tag");
            col04.DataType = Type.GetType("System.String");
            DataColumn col05 = new DataColumn("DetNum");
            col05.DataType = Type.GetType("System.Int32");
            DataColumn col06 = new DataColumn("EstPRI");
            col06.DataType = Type.GetType("System.Double");
            DataColumn col07 = new DataColumn("IdxNum");
            col07.DataType = Type.GetType("System.Int32");
            DataColumn col08 = new DataColumn("DT1");
            col08.DataType = Type.GetType("System.String");
            DataColumn col10 = new DataColumn("DT2");
            col10.DataType = Type.GetType("System.String");
            DataColumn col12 = new DataColumn("DT3");
            col12.DataType = Type.GetType("System.String");
            DataColumn col14 = new DataColumn("DT4");
            col14.DataType = Type.GetType("System.String");
            DataColumn col16 = new DataColumn("DT5");
            col16.DataType = Type.GetType("System.String");
            DataColumn col18 = new DataColumn("DT6");
            col18.DataType = Type.GetType("System.String");
            DataColumn col20 = new DataColumn("DT7");
            col20.DataType = Type.GetType("System.String");
            DataColumn col22 = new DataColumn("DT8");
            col22.DataType = Type.GetType("System.String");
            DataColumn col24 = new DataColumn("DT9");
            col24.DataType = Type.GetType("System.String");
            DataColumn col26 = new DataColumn("DT10");
            col26.DataType = Type.GetType("System.String");
            DataColumn col28 = new DataColumn("DT11");
            col28.DataType = Type.GetType("System.String");
            DataColumn col30 = new DataColumn("DT12");
            col30.DataType = Type.GetType("System.String");
            DataColumn col32 = new DataColumn("DT13");
            col32.DataType = Type.GetType("System.String");
            DataColumn col34 = new DataColumn("Prd1");
            col34.DataType = Type.GetType("System.Double");
            DataColumn col36 = new DataColumn("Prd2");
            col36.DataType = Type.GetType("System.Double");
            DataColumn col38 = new DataColumn("Prd3");
            col38.DataType = Type.GetType("System.Double");
            DataColumn col40 = new DataColumn("Prd4");
            col40.DataType = Type.GetType("System.Double");
            DataColumn col42 = new DataColumn("Prd5");
            col42.DataType = Type.GetType("System.Double");
            DataColumn col44 = new DataColumn("Prd6");
            col44.DataType = Type.GetType("System.Double");
            DataColumn col46 = new DataColumn("Prd7");
            col46.DataType = Type.GetType("System.Double");
            DataColumn col48 = new DataColumn("Prd8");
            col48.DataType = Type.GetType("System.Double");
            DataColumn col50 = new DataColumn("Prd9");
            col50.DataType = Type.GetType("System.Double");
            DataColumn col52 = new DataColumn("Prd10");
            col52.DataType = Type.GetType("System.Double");
            DataColumn col54 = new DataColumn("Prd11");
            col54.DataType = Type.GetType("System.Double");
            DataColumn col56 = new DataColumn("Prd12");
            col56.DataType = Type.GetType("System.Double");
            DataColumn col58 = new DataColumn("Prd13");
            col58.DataType = Type.GetType("System.Double");
            DataColumn col59 = new DataColumn("Line1");
            col59.DataType = typeof(string);
            DataColumn col60 = new DataColumn("Line2");
            col60.DataType = Type.GetType("System.String");
            DataColumn col61 = new DataColumn("Line3");
            col61.DataType = Type.GetType("System.String");
            DataColumn col62 = new DataColumn("Line4");
            col62.DataType = Type.GetType("System.String");
            DataColumn col63 = new DataColumn("Line5");
            col63.DataType = Type.GetType("System.String");
            DataColumn col64 = new DataColumn("Line6");
            col64.DataType = Type.GetType("System.String");
            DataColumn col65 = new DataColumn("Line7");
            col65.DataType = Type.GetType("System.String");
            DataColumn col66 = new DataColumn("Line8");
            col66.DataType = Type.GetType("System.String");
            DataColumn col67 = new DataColumn("Line9");
            col67.DataType = Type.GetType("System.String");
            DataColumn col68 = new DataColumn("Line10");
            col68.DataType = Type.GetType("System.String");
            DataColumn col69 = new DataColumn("Line11");
            col69.DataType = Type.GetType("System.String");
            DataColumn col70 = new DataColumn("Line12");
            col70.DataType = Type.GetType("System.String");
            DataColumn col71 = new DataColumn("Line13");
            col71.DataType = Type.GetType("System.String");
            DataColumn col73 = new DataColumn("Event");
            col73.DataType = Type.GetType("System.Int32");
            DataColumn col74 = new DataColumn("NewEvent");
            col74.DataType = Type.GetType("System.String");
            DataColumn col75 = new DataColumn("NumFiltered");
            col75.DataType = Type.GetType("System.Int32");
            DataColumn col76 = new DataColumn("AveSig");
            col76.DataType = Type.GetType("System.Int64");
            DataColumn col77 = new DataColumn("SVP");
            col77.DataType = Type.GetType("System.Double");
            DataColumn col78 = new DataColumn("LVP");
            col78.DataType = Type.GetType("System.Double");
            // The Add order fixes positions: StartDate 0, LastDate 1, Tag 2, DetNum 3, EstPRI 4,
            // IdxNum 5, then slot k (from 0) at 3k+6 (DT), 3k+7 (Prd), 3k+8 (Line). For example,
            // slot 2 is columns 12, 13, 14 = DT3, Prd3, Line3; reordering these Adds breaks every
            // indexed access.
            DataTable dataTable = new DataTable("MinMode_Filter_Data");
            dataTable.Columns.Add(col01);
            dataTable.Columns.Add(col02);
            dataTable.Columns.Add(col04);
            dataTable.Columns.Add(col05);
            dataTable.Columns.Add(col06);
            dataTable.Columns.Add(col07);
            dataTable.Columns.Add(col08);
            dataTable.Columns.Add(col34);
            dataTable.Columns.Add(col59);
            dataTable.Columns.Add(col10);
            dataTable.Columns.Add(col36);
            dataTable.Columns.Add(col60);
            dataTable.Columns.Add(col12);
            dataTable.Columns.Add(col38);
            dataTable.Columns.Add(col61);
            dataTable.Columns.Add(col14);
            dataTable.Columns.Add(col40);
            dataTable.Columns.Add(col62);
            dataTable.Columns.Add(col16);
            dataTable.Columns.Add(col42);
            dataTable.Columns.Add(col63);
            dataTable.Columns.Add(col18);
            dataTable.Columns.Add(col44);
            dataTable.Columns.Add(col64);
            dataTable.Columns.Add(col20);
            dataTable.Columns.Add(col46);
            dataTable.Columns.Add(col65);
            dataTable.Columns.Add(col22);
            dataTable.Columns.Add(col48);
            dataTable.Columns.Add(col66);
            dataTable.Columns.Add(col24);
            dataTable.Columns.Add(col50);
            dataTable.Columns.Add(col67);
            dataTable.Columns.Add(col26);
            dataTable.Columns.Add(col52);
            dataTable.Columns.Add(col68);
            dataTable.Columns.Add(col28);
            dataTable.Columns.Add(col54);
            dataTable.Columns.Add(col69);
            dataTable.Columns.Add(col30);
            dataTable.Columns.Add(col56);
            dataTable.Columns.Add(col70);
            dataTable.Columns.Add(col32);
            dataTable.Columns.Add(col58);
            dataTable.Columns.Add(col71);
            // After the thirteen triples end at column 44, LastRead is 45, Event 46, NewEvent 47,
            // AveSig 48, NumFiltered 49, SVP 50, LVP 51.
            dataTable.Columns.Add(col03);
            dataTable.Columns.Add(col73);
            dataTable.Columns.Add(col74);
            dataTable.Columns.Add(col76);
            dataTable.Columns.Add(col75);
            dataTable.Columns.Add(col77);
            dataTable.Columns.Add(col78);
            _TagTable = dataTable;
        }

        /// <summary>
        /// Flushes the current tag's pending slots into the detection table and resets IdxNum to 0.
        /// Each slot line is re-parsed and saved as a numbered point, or as a "Dump" filtered point
        /// while the tag lacks an established period. Errors are caught and recorded with the sDiag
        /// checkpoint instead of being thrown.
        /// </summary>
        public void DumpTable(bool in_Last, IxvotiaFilterDbTable.DetectionStatus in_Status)
        {
            int iIx;
            double dFirstDet;
            string sDiag = "6000";

            try
            {
                var iDetectionNum = (int)_TagTable.Rows[_TagIdx]["DetNum"];
                // Most common valid period over the pending slots, used as the period for every
                // point saved by this flush.
                dFirstDet = MinModePRI();
                var iNumHits = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                // Normally visits slots 0 to IdxNum-1; in_Last adds one more, so IdxNum 3 visits
                // slots 0 to 3 unless a "0" line ends the loop first.
                var iLastHit = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                if (in_Last)
                {
                    iLastHit += 1;
                }

                for (iIx = 0; iIx < iLastHit; iIx++)
                {
                    sDiag = "6030 " + Convert.ToString(iIx) + " " + Convert.ToString(iNumHits);
                    var inString = (string)_TagTable.Rows[_TagIdx][iIx * 3 + 8];
                    // A "0" line is the empty-slot marker written by FirstTagInSeq and
                    // MoveOverOne, so the walk ends at the first unused slot.
                    if (inString == "0")
                    {
                        iIx = iLastHit;
                        break;
                    }
                    sDiag = "6101 " + Convert.ToString(iIx) + " + " + inString;
                    var dataIn = new IxvotiaCsvDataIn(inString!, true, "9000");

                    sDiag = "6200";
                    iDetectionNum++;
                    if (((string)_TagTable.Rows[_TagIdx]["Tag"]).Contains("1FE"))
                    {
                        sDiag = "9010";
                    }

                    sDiag = "6250";
                    // On the tag's very first numbered detection the period is zeroed, which sends
                    // it into the filtered branch below.
                    if (iDetectionNum == 1)
                    {
                        dFirstDet = 0.0;
                    }

                    // Short runs are filtered while the period is unknown, and the counter is
                    // rolled back. For a new tag with two pending slots and DetNum 0, each slot
                    // raises DetNum to 1, is filtered as "Dump", and DetNum returns to 0.
                    if ((int)_TagTable.Rows[_TagIdx]["IdxNum"] < 4 || iDetectionNum < 4)
                    {
                        if (dFirstDet == 0.0 || (double)_TagTable.Rows[_TagIdx]["EstPRI"] == 0.0)
                        {
                            sDiag = "6275";
                            iDetectionNum--;
                            SaveFilteredPt(ref in_Status, false, dataIn, "Dump", dFirstDet);
                            sDiag = "6300";
                            continue;
                        }
                    }

                    SaveValidPeriod(dFirstDet);
                    SavePt(ref in_Status, iDetectionNum, dataIn.SigStrengthVal, dataIn, "Dump", dFirstDet);
                    sDiag = "6300";
                }

                // The detection counter survives the flush while the pending list is emptied.
                _TagTable.Rows[_TagIdx]["DetNum"] = iDetectionNum;
                _TagTable.Rows[_TagIdx]["IdxNum"] = 0;
            }
            catch (Exception ex)
            {
                _errorMessage = _StatusMessage = "ATS Trident Receiver SR Series Status BoxError DumpTable 50: " + ex.Message + " Diag = " + sDiag;
                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
        }

        /// <summary>
        /// Linear scan for the current line's tag code; the first matching row wins. On no match,
        /// _TagIdx is left equal to Rows.Count, which is exactly the index TagData_AddNewEntry's
        /// new row will take.
        /// </summary>
        private bool FindTag()
        {
            var bTagFound = false;
            for (_TagIdx = 0; _TagIdx < _TagTable.Rows.Count; _TagIdx++)
            {
                string sValue = (string)_TagTable.Rows[_TagIdx]["Tag"];
                if (_Files.CsvDataIn.TagCode == sValue)
                {
                    bTagFound = true;
                    break;
                }
            }
            return bTagFound;
        }

        /// <summary>
        /// Restarts a tag's pending list with the current detection in slot 0. The other DT and
        /// Line slots become "0" markers and all periods become 0.
        /// </summary>
        private void FirstTagInSeq(string in_CurTime, int in_Tg, IxvotiaCsvDataIn in_CsvDataIn)
        {
            _TagTable.Rows[in_Tg]["LastDate"] = in_CurTime;
            _TagTable.Rows[in_Tg]["Tag"] = in_CsvDataIn.TagCode;
            _TagTable.Rows[in_Tg]["DT1"] = in_CurTime;
            // These columns are string-typed, so the integer 0 reads back as the "0" text that
            // DumpTable treats as an empty slot.
            _TagTable.Rows[in_Tg]["DT2"] = 0;
            _TagTable.Rows[in_Tg]["DT3"] = 0;
            _TagTable.Rows[in_Tg]["DT4"] = 0;
            _TagTable.Rows[in_Tg]["DT5"] = 0;
            _TagTable.Rows[in_Tg]["DT6"] = 0;
            _TagTable.Rows[in_Tg]["DT7"] = 0;
            _TagTable.Rows[in_Tg]["DT8"] = 0;
            _TagTable.Rows[in_Tg]["DT9"] = 0;
            _TagTable.Rows[in_Tg]["DT10"] = 0;
            _TagTable.Rows[in_Tg]["DT11"] = 0;
            _TagTable.Rows[in_Tg]["DT12"] = 0;
            _TagTable.Rows[in_Tg]["DT13"] = 0;
            _TagTable.Rows[in_Tg]["Prd1"] = 0;
            _TagTable.Rows[in_Tg]["Prd2"] = 0;
            _TagTable.Rows[in_Tg]["Prd3"] = 0;
            _TagTable.Rows[in_Tg]["Prd4"] = 0;
            _TagTable.Rows[in_Tg]["Prd5"] = 0;
            _TagTable.Rows[in_Tg]["Prd6"] = 0;
            _TagTable.Rows[in_Tg]["Prd7"] = 0;
            _TagTable.Rows[in_Tg]["Prd8"] = 0;
            _TagTable.Rows[in_Tg]["Prd9"] = 0;
            _TagTable.Rows[in_Tg]["Prd10"] = 0;
            _TagTable.Rows[in_Tg]["Prd11"] = 0;
            _TagTable.Rows[in_Tg]["Prd12"] = 0;
            _TagTable.Rows[in_Tg]["Prd13"] = 0;
            _TagTable.Rows[in_Tg]["Line2"] = 0;
            _TagTable.Rows[in_Tg]["Line3"] = 0;
            _TagTable.Rows[in_Tg]["Line4"] = 0;
            _TagTable.Rows[in_Tg]["Line5"] = 0;
            _TagTable.Rows[in_Tg]["Line6"] = 0;
            _TagTable.Rows[in_Tg]["Line7"] = 0;
            _TagTable.Rows[in_Tg]["Line8"] = 0;
            _TagTable.Rows[in_Tg]["Line9"] = 0;
            _TagTable.Rows[in_Tg]["Line10"] = 0;
            _TagTable.Rows[in_Tg]["Line11"] = 0;
            _TagTable.Rows[in_Tg]["Line12"] = 0;
            _TagTable.Rows[in_Tg]["Line13"] = 0;
            _TagTable.Rows[in_Tg]["LastRead"] = in_CsvDataIn.Line();
            _TagTable.Rows[in_Tg]["NewEvent"] = "true";
            // Line1 is taken from the parsed line after the caller has set TimeSinceLastDet, so it
            // reflects that value.
            _TagTable.Rows[in_Tg]["Line1"] = in_CsvDataIn.Line();
        }

        /// <summary>
        /// Returns the line's timestamp text and fills the log start and the line time in seconds.
        /// A timestamp that fails to convert yields 0 s, which any positive log start exceeds, so
        /// the line is treated as before the log began.
        /// </summary>
        private string GetTime(ref double out_StartSecs, ref double out_Secs)
        {
            var sTime = _Files.CsvDataIn.DateTime;
            out_StartSecs = IxvotiaTimeTools.CalculateLogStartSecs(_Files.CsvHdrIn, ref _StatusMessage);
            try
            {
                out_Secs = IxvotiaTimeTools.TallySeconds(sTime, ref _StatusMessage, _Files.CsvHdrIn);
            }
            catch
            {
                out_Secs = 0.0;
            }
            return sTime;
        }

        /// <summary>
        /// Seconds from the tag's first pending slot (DT1) to in_Time, both converted with the same
        /// header.
        /// </summary>
        private double GetWindowTime(string in_Time)
        {
            var sDate = (string)_TagTable.Rows[_TagIdx]["DT1"];
            return IxvotiaTimeTools.TallySeconds(in_Time, ref _StatusMessage, _Files.CsvHdrIn) -
                   IxvotiaTimeTools.TallySeconds(sDate, ref _StatusMessage, _Files.CsvHdrIn);
        }

        /// <summary>
        /// Builds the window for a detection. With pending hits or a stored period, the window runs
        /// from DT1 and the period is refined to fit a whole number of intervals. Otherwise the
        /// window is just the gap since the previous detection, with one interval.
        /// </summary>
        private IxvotiaFilterMinMode.WindowInfo GetWindowTimes(IxvotiaFilterDbTable.DetectionStatus in_Status, string in_time)
        {
            WindowInfo out_wInfo = default(WindowInfo);

            if (((string)this._TagTable.Rows[this._TagIdx]["Tag"]).Contains("G720AFA4D"))
            {
                this._Miles = "10900";
            }
            this._Miles = "11000";
            var iNumHits = (int)this._TagTable.Rows[this._TagIdx]["IdxNum"];
            out_wInfo.dEstPRI = (double)this._TagTable.Rows[this._TagIdx]["EstPRI"];
            if (iNumHits > 0 || out_wInfo.dEstPRI > 0.0)
            {
                this._Miles = "11100";
                out_wInfo.dWindowTime = this.GetWindowTime(in_time);
                if (out_wInfo.dEstPRI == 0.0)
                {
                    out_wInfo.dPRI = in_Status.dTimeDiff;
                }
                else
                {
                    out_wInfo.dPRI = out_wInfo.dEstPRI;
                }
                // Example: a 31.0 s window with stored period 5.0 gives 6.2, rounded to 6
                // intervals, and a refined period of 31.0 / 6 ≈ 5.167 s.
                out_wInfo.dEstInterval = out_wInfo.dWindowTime / out_wInfo.dPRI;
                out_wInfo.iEstInterval = (int)(out_wInfo.dEstInterval + 0.5);
                // Rounding to zero means the window is under half a period; the interval count
                // then becomes pending hits plus one and the period is not refined.
                if (out_wInfo.iEstInterval == 0)
                {
                    this._Miles = "11300";
                    out_wInfo.iEstInterval = iNumHits + 1;
                }
                else
                {
                    out_wInfo.dPRI = out_wInfo.dWindowTime / out_wInfo.iEstInterval;
                }

                // A window shorter than the last gap replaces the period with MinModePRI's value
                // and truncates the interval count.
                if (out_wInfo.dWindowTime < in_Status.dTimeDiff)
                {
                    this._Miles = "11400";
                    out_wInfo.dPRI = this.MinModePRI();
                    out_wInfo.iEstInterval = (int)(out_wInfo.dWindowTime / out_wInfo.dPRI);
                }
            }
            else
            {
                out_wInfo.dWindowTime = (out_wInfo.dPRI = in_Status.dTimeDiff);
                out_wInfo.iEstInterval = 1;
            }
            this._Miles = "11500";
            // With no stored period, the estimate defaults to the working period just computed.
            if (out_wInfo.dEstPRI == 0.0)
            {
                out_wInfo.dEstPRI = out_wInfo.dPRI;
            }
            return out_wInfo;
        }

        /// <summary>
        /// Must run before any line is processed, together with DefineTbl for the tag table. It
        /// stores the shared collaborators, creates a fresh status and build helper for this mode,
        /// and creates the detection table last, from the stored parameters.
        /// </summary>
        public void InitializeFilter(IxvotiaFilterFiles in_Files, IxvotiaPostProcessFilterParams in_FilterInputParams,
            IxvotiaSensorTagInfo in_SensorTagInfo)
        {
            _Files = in_Files;
            _FilterInputParams = in_FilterInputParams;
            _SensorTagInfo = in_SensorTagInfo;
            // Turns off depth and temperature on the passed-in object itself, so the caller's
            // instance is changed too.
            _SensorTagInfo.IsUsingDepth = false;
            _SensorTagInfo.IsUsingTemperature = false;
            _FilterStatus = new IxvotiaFilterStatus(IxvotiaFilterStatus.FilterRunStatus.BuildingFinalOutputFiles);

            _FilterBuild = new IxvotiaFilterBuildUtilities(_SensorTagInfo, _FilterInputParams, IxvotiaPostProcessFilterParams.FilterType.MinMode);

            IsRemovingFilteredData = _FilterInputParams.IsRemovingFilteredFromFinalData;

            HasFilterBeenInitialized = true;
            _Detections = new IxvotiaFilterDbTable(_SensorTagInfo, _FilterInputParams, _Files);
        }

        /// <summary>
        /// Records the current line as filtered with reason "Log Not Started". It still counts the
        /// line against whichever row _TagIdx currently names, so that row must exist.
        /// </summary>
        private void Log_NotStarted()
        {
            IxvotiaFilterDbTable.DetectionStatus in_Status = default(IxvotiaFilterDbTable.DetectionStatus);
            SaveFilteredPt(ref in_Status, in_isMultipath: false, _Files.CsvDataIn, "Log Not Started", 0.0);
            _FilterStatus.RunStatus = IxvotiaFilterStatus.FilterRunStatus.Data_Not_Started;
        }

        /// <summary>
        /// Routes a line that falls inside the log: a known tag goes through the screening chain,
        /// while an unknown tag gets a new row whose pending list starts with this detection.
        /// </summary>
        private void Log_ProcessDataPoint(double in_Secs, 
            string in_time,
            double in_StartSecs)
        {
            var iStatus = default(IxvotiaFilterDbTable.DetectionStatus);
            _Miles = "10200";
            var bTagFound = FindTag();
            _Miles = "10300";
            iStatus.isMultipath = false;
            iStatus.isFilteredOut = false;
            if (bTagFound)
            {
                TagData_UpdateExistingEntry(in_Secs, in_time, iStatus);
            }
            else
            {
                TagData_AddNewEntry(in_time);
                iStatus.dTimeDiff = in_Secs - in_StartSecs;
            }
        }

        /// <summary>
        /// Tries the gap divided by 1 through 20 and keeps candidates that PeriodOk accepts. The
        /// first accepted candidate stays in slot 0; slot 1 holds the later candidate closest to
        /// its assigned period. Slot 1 wins only if strictly closer than slot 0; no accepted
        /// candidate returns 0. Example: gap 10.0 with only 5.0 and 3.333 accepted gives 5.0 unless
        /// 3.333 is nearer its assigned period.
        /// </summary>
        private double MinModePeriodOk(double in_PRImult)
        {
            var out_PRI = new double[2, 2];

            double d;

            int iFound = 0;
            for (int idx01 = 1; idx01 <= 20; idx01++)
            {
                double dPRI = in_PRImult / idx01;
                if (!_FilterInputParams.PeriodOk(dPRI)) { continue; }

                if (iFound < 2)
                {
                    out_PRI[iFound, 0] = dPRI;
                    d = System.Convert.ToDouble(_FilterInputParams.AssignedPeriod(dPRI), CultureInfo.InvariantCulture);                  
                    out_PRI[iFound, 1] = Math.Abs(dPRI - d);
                    iFound++;
                }
                else
                {
                    d = System.Convert.ToDouble(_FilterInputParams.AssignedPeriod(dPRI), CultureInfo.InvariantCulture);                 

                    if (Math.Abs(dPRI - d) < out_PRI[1, 1])
                    {
                        out_PRI[1, 0] = dPRI;
                        out_PRI[1, 1] = Math.Abs(dPRI - d);
                    }
                }
            }

            if (iFound > 0)
            {
                if (iFound == 1)
                {
                    return out_PRI[0, 0];
                }

                if (out_PRI[0, 1] > out_PRI[1, 1])
                {
                    return out_PRI[1, 0];
                }

                return out_PRI[0, 0];
            }

            return 0.0;
        }

        /// <summary>
        /// Collects the valid positive periods from slots 0 to IdxNum into an ascending list of
        /// distinct values with counts. It returns the smallest value seen more than once, or else
        /// the smallest value, or 0 if none passed. Example: 5.02, 4.98, 5.02 gives [4.98×1,
        /// 5.02×2] and returns 5.02; 4.98, 5.02, 5.10 returns 4.98. The array holds 13 entries, so
        /// IdxNum must stay at 12 or below.
        /// </summary>
        private double MinModePRI()
        {
            double dPRI;

            var arrPRIs = new double[13, 2];

            for (int iTally = 0; iTally <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iTally++)
            {
                arrPRIs[iTally, 0] = 0.0;
                arrPRIs[iTally, 1] = 0.0;
            }

            for (int iRow = 0; iRow <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iRow++)
            {
                dPRI = (double)_TagTable.Rows[_TagIdx][iRow * 3 + 7];
                if (!(dPRI > 0.0) || !_FilterInputParams.PeriodOk(dPRI))
                {
                    continue;
                }

                for (int iCol = 0; iCol <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iCol++)
                {
                    // Setting iCol to IdxNum ends the inner scan after its increment, so each
                    // period is placed exactly once.
                    if (dPRI == arrPRIs[iCol, 0])
                    {
                        arrPRIs[iCol, 1] += 1.0;
                        iCol = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                    }
                    else if (arrPRIs[iCol, 1] == 0.0)
                    {
                        arrPRIs[iCol, 0] = dPRI;
                        arrPRIs[iCol, 1] = 1.0;
                        iCol = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                    }
                    else
                    {
                        // A larger value moves on to the next entry; a smaller one is inserted
                        // here and the tail shifts right by one.
                        if (!(dPRI < arrPRIs[iCol, 0]))
                        {
                            continue;
                        }

                        double dValue7 = arrPRIs[iCol, 0];
                        double dValue8 = arrPRIs[iCol, 1];
                        arrPRIs[iCol, 0] = dPRI;
                        arrPRIs[iCol, 1] = 1.0;
                        for (int iSort = iCol + 1; iSort <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iSort++)
                        {
                            double dValue9 = arrPRIs[iSort, 0];
                            double dValue10 = arrPRIs[iSort, 1];
                            arrPRIs[iSort, 0] = dValue7;
                            arrPRIs[iSort, 1] = dValue8;
                            dValue7 = dValue9;
                            dValue8 = dValue10;
                        }

                        iCol = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                    }
                }
            }

            dPRI = arrPRIs[0, 0];
            if (dPRI == 0.0)
            {
                _Miles = "5";
            }

            for (int iPRI = 0; iPRI <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iPRI++)
            {
                if (arrPRIs[iPRI, 1] > 1.0)
                {
                    dPRI = arrPRIs[iPRI, 0];
                    iPRI = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
                }
            }

            if (dPRI == 0.0)
            {
                _Miles = "5";
            }

            return dPRI;
        }

        /// <summary>
        /// Releases the oldest pending detection (slot 0). With enough hits it is saved as a
        /// numbered detection and the first release after a gap raises the event count; otherwise
        /// it is filtered as lacking hits. The remaining slots then shift left and the freed tail
        /// slot gets the empty markers. Example: IdxNum 5 means accepted, DetNum 7 becomes 8, slots
        /// 1–4 move to 0–3 and IdxNum becomes 4.
        /// </summary>
        private void MoveOverOne(IxvotiaFilterDbTable.DetectionStatus in_Status, double in_PRI)
        {
            int iCount;
            var dataIn = new IxvotiaCsvDataIn((string)_TagTable.Rows[_TagIdx]["Line1"], true, "9000");

            if ((int)_TagTable.Rows[_TagIdx]["IdxNum"] > 3 ||
                (int)_TagTable.Rows[_TagIdx]["IdxNum"] == 3 && (double)_TagTable.Rows[_TagIdx]["Prd1"] != 0.0)
            {
                // NewEvent is reset to "true" whenever a release is filtered, so the next accepted
                // release starts a new event number.
                if ((string)_TagTable.Rows[_TagIdx]["NewEvent"] == "true")
                {
                    _TagTable.Rows[_TagIdx]["Event"] = (int)_TagTable.Rows[_TagIdx]["Event"] + 1;
                    _TagTable.Rows[_TagIdx]["NewEvent"] = "false";
                }

                if (in_PRI > 5.08)
                {
                    _Miles = "2502";
                }

                // The released period becomes the tag's stored estimate for later windows.
                _TagTable.Rows[_TagIdx]["EstPRI"] = in_PRI;
                _TagTable.Rows[_TagIdx]["DetNum"] = (int)_TagTable.Rows[_TagIdx]["DetNum"] + 1;
                SaveValidPeriod(in_PRI);
                SavePt(ref in_Status, (int)_TagTable.Rows[_TagIdx]["DetNum"], dataIn.SigStrengthVal, dataIn,
                    in_Status.diag, in_PRI);
            }
            else
            {
                SaveFilteredPt(ref in_Status, in_isMultipath: false, dataIn, "lack of hits in acceptance window", in_PRI);
                _TagTable.Rows[_TagIdx]["NewEvent"] = "true";
            }

            // The count drops first so the copy loop and the clear below use the new last index.
            _TagTable.Rows[_TagIdx]["IdxNum"] = (int)_TagTable.Rows[_TagIdx]["IdxNum"] - 1;
            for (iCount = 0; iCount <= (int)_TagTable.Rows[_TagIdx]["IdxNum"]; iCount++)
            {
                _TagTable.Rows[_TagIdx][iCount * 3 + 6] = _TagTable.Rows[_TagIdx][(iCount + 1) * 3 + 6];
                _TagTable.Rows[_TagIdx][iCount * 3 + 7] = _TagTable.Rows[_TagIdx][(iCount + 1) * 3 + 7];
                _TagTable.Rows[_TagIdx][iCount * 3 + 8] = _TagTable.Rows[_TagIdx][(iCount + 1) * 3 + 8];
            }
            iCount = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
            _TagTable.Rows[_TagIdx][iCount * 3 + 6] = "0";
            _TagTable.Rows[_TagIdx][iCount * 3 + 7] = 0;
            _TagTable.Rows[_TagIdx][iCount * 3 + 8] = "0";
        }

        /// <summary>
        /// Entry point for one CSV line. It parses the line into the shared _Files.CsvDataIn that
        /// all helpers read, then routes it. Exceptions are caught and turned into a failed status
        /// and an error message with the _Miles checkpoint, so callers must check ErrorMessage or
        /// FilterStatus.
        /// </summary>
        public async Task ProcessCsvDataLineAsync(string in_Line)
        {
            double out_Secs = 0.0;
            double out_StartSecs = 0.0;
            try
            {
                _Files.CsvDataIn = new IxvotiaCsvDataIn(in_Line, false, "9000");
                var sTime = GetTime(ref out_StartSecs, ref out_Secs);
                if (out_StartSecs > out_Secs)
                {
                    Log_NotStarted();
                }
                else
                {
                    Log_ProcessDataPoint(out_Secs, sTime, out_StartSecs);
                }
                // Adds a 10 ms pause per line; 10,000 lines spend at least 100 s here.
                await Task.Delay(10);
            
            }
            catch (Exception ex)
            {
                _errorMessage = _StatusMessage = "ATS Trident Receiver SR Series Status BoxError ProcessCsvDataLine 50: " + ex.Message + " Miles = " + _Miles;
                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
        }

        /// <summary>
        /// Sets up progress reporting, builds the summary file from the tag table, then the other
        /// output files. _Report is created here and BuildFilterNonSummaryFilesAsync reads it, so
        /// that method depends on this one having run.
        /// </summary>
        public async Task BuildFilterOutputAsync(IProgress<IxvotiaProgressReport> in_progress, IxvotiaFilterFiles in_Files, string in_LogStart)
        {
            try
            {
                _Miles = "2000";
                _Progress = in_progress;
                _Report = new IxvotiaProgressReport();
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingFilterFile;

                _Report.FilterProgressMessage = "Building Filtered Summary Table";
                _Progress.Report(_Report);

                _Miles = "2200";
                // SummaryTable takes the table by ref and may replace _TagTable before the output
                // files are written.
                _SummaryOutputCsvFile = _FilterBuild.SummaryTable(ref _TagTable, in_Files.CsvInputFile);

                _Miles = "3000";
                _Report.FilterProgressMessage = "Building Filter Files";
                _Progress.Report(_Report);

                await BuildFilterNonSummaryFilesAsync(_TagTable, in_Files);

                _Miles = "3300";
                _Files = in_Files;
            
               
            }
            catch (Exception e)
            {
                _errorMessage = "Error Diag:" + _Miles + ". " + e.Message;
                _Report.FilterProgressMessage = "BuildFilterOutputAsync Minimum Mode Error";
            }
        }

        public void ProcessFiles(string in_PartialFileNum, string in_LogStart)
        {
        }

        private void ProcessMultipath(IxvotiaFilterDbTable.DetectionStatus in_Status)
        {
            _Miles = "10800";
            SaveFilteredPt(ref in_Status, in_isMultipath: true, _Files.CsvDataIn, "Multipath", 0.0);
        }

        /// <summary>
        /// Handles a detection at or before the tag's previous time: the pending slots are flushed,
        /// and the list restarts with this detection in slot 0. IdxNum is set to 1 after
        /// FirstTagInSeq.
        /// </summary>
        private void ProcessTimeBackup(string in_time, IxvotiaFilterDbTable.DetectionStatus in_Status)
        {
            _Miles = "10700";
            DumpTable(in_Last: false, in_Status);
            FirstTagInSeq(in_time, _TagIdx, _Files.CsvDataIn);
            _Files.CsvDataIn.TimeSinceLastDet = "Base";
            _TagTable.Rows[_TagIdx]["IdxNum"] = 1;
        }

        private void ProcessWeakSignalStrength(IxvotiaFilterDbTable.DetectionStatus in_Status)
        {
            _Miles = "10800";
            SaveFilteredPt(ref in_Status, in_isMultipath: false, _Files.CsvDataIn, "Weak Signal Strength", 0.0);
        }

        /// <summary>
        /// Builds the window for this detection, then applies the window and period checks to it.
        /// </summary>
        private void RunThruMinModeFilter(IxvotiaFilterDbTable.DetectionStatus in_Status, string in_time)
        {
            var wInfo = GetWindowTimes(in_Status, in_time);
            CheckWindow(in_Status, in_time, wInfo);
        }

        /// <summary>
        /// Marks the status as filtered with the given reason and increments the current tag's
        /// filtered count. The point is written with detection number 0 and event 0.
        /// </summary>
        private void SaveFilteredPt(ref IxvotiaFilterDbTable.DetectionStatus io_Status,
         bool in_isMultipath, IxvotiaCsvDataIn in_DataIn, string in_diag, double in_PRI)
        {
            io_Status.isMultipath = in_isMultipath;
            io_Status.isFilteredOut = true;
            io_Status.diag = in_diag;
            _Miles = "2200";
            _TagTable.Rows[_TagIdx]["NumFiltered"] = (int)_TagTable.Rows[_TagIdx]["NumFiltered"] + 1;
           
            _Detections.DataOut(in_DataIn, ref io_Status, IxvotiaPostProcessFilterParams.FilterType.MinMode, 0, in_PRI, 0,
                (int)_TagTable.Rows[_TagIdx]["NumFiltered"], "", IxvotiaPostProcessFilterParams.TagCodeType.Normal);
        }

        /// <summary>
        /// Writes an accepted detection under the current tag's event and filtered counts. AveSig
        /// accumulates a running total of signal strengths rather than an average.
        /// </summary>
        private void SavePt(ref IxvotiaFilterDbTable.DetectionStatus io_Status, int in_DetectionNum, int in_SigStr, IxvotiaCsvDataIn in_DataIn, string in_diag,
            double in_PRI)
        {
            io_Status.isMultipath = false;
            io_Status.isFilteredOut = false;
            io_Status.diag = in_diag;
            _TagTable.Rows[_TagIdx]["AveSig"] = (long)_TagTable.Rows[_TagIdx]["AveSig"] + in_SigStr;
            _Miles = "2300";
            _Detections.DataOut(in_DataIn, ref io_Status, IxvotiaPostProcessFilterParams.FilterType.MinMode, in_DetectionNum, in_PRI, (int)
            _TagTable.Rows[_TagIdx]["Event"], (int)_TagTable.Rows[_TagIdx]["NumFiltered"], "", IxvotiaPostProcessFilterParams.TagCodeType.Normal);
        }

        /// <summary>
        /// Tracks the tag's SVP and LVP from accepted periods. SVP takes any smaller period, and
        /// both fill in while still 0. Above LVP, a period replaces it only when LVP is 100.0 or
        /// the period is under 1.1 × SVP. Example: SVP 5.0, LVP 5.0; 5.3 becomes LVP but 6.0 does
        /// not. On the first call (both 0, period 5.0), SVP becomes 5.0 and LVP stays 0 until the
        /// next.
        /// </summary>
        private void SaveValidPeriod(double in_PRI)
        {
            if (in_PRI > (double)_TagTable.Rows[_TagIdx]["LVP"])
            {
                double dValue = (double)_TagTable.Rows[_TagIdx]["SVP"];
                if ((double)_TagTable.Rows[_TagIdx]["SVP"] == 0.0)
                {
                    _TagTable.Rows[_TagIdx]["SVP"] = in_PRI;
                }

                if ((double)_TagTable.Rows[_TagIdx]["LVP"] == 100.0 || in_PRI < dValue - dValue * 0.9 + dValue)
                {
                    _TagTable.Rows[_TagIdx]["LVP"] = in_PRI;
                }

                return;
            }

            if (in_PRI < (double)_TagTable.Rows[_TagIdx]["SVP"])
            {
                _TagTable.Rows[_TagIdx]["SVP"] = in_PRI;
                if ((double)_TagTable.Rows[_TagIdx]["LVP"] == 0.0)
                {
                    _TagTable.Rows[_TagIdx]["LVP"] = in_PRI;
                }
            }
            else
            {
                if ((double)_TagTable.Rows[_TagIdx]["SVP"] == 0.0)
                {
                    _TagTable.Rows[_TagIdx]["SVP"] = in_PRI;
                }

                if ((double)_TagTable.Rows[_TagIdx]["LVP"] == 0.0)
                {
                    _TagTable.Rows[_TagIdx]["LVP"] = in_PRI;
                }
            }
        }

        /// <summary>
        /// Appends a row for an unseen tag, relying on FindTag having left _TagIdx at the old row
        /// count. It zeroes the counters and starts the pending list with this detection marked
        /// "Base".
        /// </summary>
        private void TagData_AddNewEntry(string in_time)
        {
            _Miles = "21000";
            _TagTable.Rows.Add(TagTable.NewRow());
            _TagTable.Rows[_TagIdx]["DetNum"] = 0;
            _TagTable.Rows[_TagIdx]["EstPRI"] = 0;
            _TagTable.Rows[_TagIdx]["IdxNum"] = 0;
            _TagTable.Rows[_TagIdx]["Event"] = 0;
            _TagTable.Rows[_TagIdx]["StartDate"] = in_time;
            _TagTable.Rows[_TagIdx]["NumFiltered"] = 0;
            _TagTable.Rows[_TagIdx]["AveSig"] = 0L;
            _TagTable.Rows[_TagIdx]["LVP"] = 0;
            _TagTable.Rows[_TagIdx]["SVP"] = 0;
            _Files.CsvDataIn.TimeSinceLastDet = "Base";
            FirstTagInSeq(in_time, _TagIdx, _Files.CsvDataIn);
        }

        /// <summary>
        /// Screens a detection of a known tag, in order: backwards time, multipath spacing, weak
        /// signal, dummy marker, then the period filter. Example: previous at 100.0 s and current
        /// at 100.1 s gives a 0.1 s gap, handled as multipath; 99.9 s gives −0.1 s, handled as a
        /// time backup.
        /// </summary>
        private void TagData_UpdateExistingEntry(double in_Secs, string? in_time, IxvotiaFilterDbTable.DetectionStatus in_Status)
        {
            _Miles = "10600";
            var sLastDate = (string)_TagTable.Rows[_TagIdx]["LastDate"];
            in_Status.dTimeDiff = in_Secs - IxvotiaTimeTools.TallySeconds(sLastDate!, ref _StatusMessage, _Files.CsvHdrIn);
            _Files.CsvDataIn.TimeSinceLastDet = Convert.ToString(in_Status.dTimeDiff);
            if (in_Status.dTimeDiff <= 0.0)
            {
                ProcessTimeBackup(in_time, in_Status);
            }
            else if (in_Status.dTimeDiff <= 0.156)
            {
                ProcessMultipath(in_Status);
            }
            else if (_Files.CsvDataIn.SigStrengthVal < _FilterInputParams.MinSigStrength)
            {
                ProcessWeakSignalStrength(in_Status);
            }
            else if (_Files.CsvDataIn.TagCode.Contains("72ffff"))
            {
                SaveFilteredPt(ref in_Status, in_isMultipath: false, _Files.CsvDataIn, "Dummy Tag", 0.0);
            }
            else
            {
                RunThruMinModeFilter(in_Status, in_time);
            }

            // LastDate and LastRead are updated only after screening, so every check above still
            // sees the previous detection.
            _TagTable.Rows[_TagIdx]["LastDate"] = in_time;
            _TagTable.Rows[_TagIdx]["LastRead"] = _Files.CsvDataIn.Line();
        }

        /// <summary>
        /// Records a detection that failed the window or period test. A gap shorter than the last
        /// target period's lower limit is filtered as too small; otherwise the window is slid first
        /// and the detection is filtered as a bad period.
        /// </summary>
        private void TagPeriodInvalid(ref IxvotiaFilterDbTable.DetectionStatus in_Status, ref IxvotiaFilterMinMode.WindowInfo in_wInfo,
            IxvotiaCsvDataIn in_DataIn, string in_Time, bool in_WindowOk)
        {
            var stringBuilder = "";
            if (!in_WindowOk)
            {
                stringBuilder = "Acceptance window failed.";
            }

            _Miles = "2100";
            if (in_Status.dTimeDiff < _FilterInputParams
                    .TargetPrds[_FilterInputParams.TargetPrdNum - 1].dLowerLim)
            {
                SaveFilteredPt(ref in_Status, in_isMultipath: false, in_DataIn, "PRI too small. " + stringBuilder,
                    in_wInfo.dPRI);
            }
            else
            {
                AdjustWindow(ref in_Status, ref in_wInfo, in_Time);
                _Miles = "2380";
                SaveFilteredPt(ref in_Status, false, this._Files.CsvDataIn, "bad PRI, Window too large. " + stringBuilder, in_wInfo.dPRI);
            }

            _Miles = "2400";
        }

        /// <summary>
        /// Appends the detection to the pending slots with its period rounded to two decimals. It
        /// returns true when the list reaches twelve hits or the window reaches the threshold in
        /// AdjustWindow, so the caller releases the oldest slot.
        /// </summary>
        private bool TagPeriodIsOk(ref IxvotiaFilterMinMode.WindowInfo io_wInfo, string in_time)
        {
            _Miles = "1900";
            // Half-up rounding: 5.126 + 0.005 = 5.131, truncated to 513, then 5.13.
            io_wInfo.dEstPRI += 0.005;
            io_wInfo.dEstPRI = (int)(io_wInfo.dEstPRI * 100.0);
            io_wInfo.dEstPRI /= 100.0;
            var iNumHits = (int)_TagTable.Rows[_TagIdx]["IdxNum"];
        

            // A "Base" slot line means this is the first fit after a restart: the previous
            // detection (still in LastDate/LastRead) becomes slot 0 and is counted before the new
            // one is added.
            if (((string)_TagTable.Rows[_TagIdx][iNumHits * 3 + 8]).Contains("Base"))
            {
                if ((int)_TagTable.Rows[_TagIdx]["DetNum"] < 2)
                {
                    _TagTable.Rows[_TagIdx]["StartDate"] = (string)_TagTable.Rows[_TagIdx]["LastDate"];
                }

                _TagTable.Rows[_TagIdx]["DT1"] = (string)_TagTable.Rows[_TagIdx]["LastDate"];
                _TagTable.Rows[_TagIdx]["Line1"] = (string)_TagTable.Rows[_TagIdx]["LastRead"];
                _TagTable.Rows[_TagIdx]["IdxNum"] = (int)_TagTable.Rows[_TagIdx]["IdxNum"] + 1;
            }

            _Miles = "1920";
            iNumHits = (int)_TagTable.Rows[_TagIdx]["IdxNum"] * 3;
            _TagTable.Rows[_TagIdx][iNumHits + 8] = _Files.CsvDataIn.Line();
            _TagTable.Rows[_TagIdx][iNumHits + 7] = io_wInfo.dEstPRI;
            _TagTable.Rows[_TagIdx][iNumHits + 6] = in_time;


            _TagTable.Rows[_TagIdx]["IdxNum"] = (int)_TagTable.Rows[_TagIdx]["IdxNum"] + 1;
            double result = System.Convert.ToDouble(_FilterInputParams.AssignedPeriod(io_wInfo.dEstPRI), CultureInfo.InvariantCulture);
         

            if (io_wInfo.dWindowTime >= result * 12.0 * 1.3 + 1.0 || (int)_TagTable.Rows[_TagIdx]["IdxNum"] >= 12)
            {
                _Miles = "2000";
                io_wInfo.dEstPRI = MinModePRI();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Flushes every tag's pending slots, including the last one, then replaces _TagTable with
        /// a copy sorted by DetNum, largest first. Flushing comes first so the sort uses the final
        /// detection counts and _TagIdx still matches the rows being flushed.
        /// </summary>
        public async Task TagTable_SortAsync()
        {
            for (_TagIdx = 0; _TagIdx < _TagTable.Rows.Count; _TagIdx++)
            {
                DumpTable(in_Last: true, new IxvotiaFilterDbTable.DetectionStatus());
            }
            _TagTable.DefaultView.Sort = "DetNum DESC";
            _TagTable = await Task.Run(() => _TagTable.DefaultView.ToTable());

        }
    }
}
