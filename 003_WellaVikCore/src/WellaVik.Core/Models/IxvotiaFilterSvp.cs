using System;
using MvvmCross;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

namespace WellaVik.Core.Models
{
    /// <summary>
    /// IFilterMethod implementation that passes IxvotiaPostProcessFilterParams.FilterType.SVP to
    /// its build utilities and to every DataOut call; instance fields carry state from the per-line
    /// phase into the build phase.
    /// </summary>
    public class IxvotiaFilterSvp : IFilterMethod
    {
        /// <summary>
        /// Window [lower, upper] that the post passes test intervals against; GetTagAndPeriodInfo
        /// rewrites it for each tag a pass examines, either as SVP..LVP or as estimate ± margin, so
        /// its contents are only meaningful right after that call.
        /// </summary>
        private double[] _marginLimit = new double[2];
        /// <summary>
        /// Windows, in seconds after a sensor code's detection, in which
        /// UsingSensorTags_ProcessMeasurement pairs a later detection as that code's first
        /// measurement (0.070-0.085) or second measurement (0.140-0.170); both bounds are
        /// exclusive.
        /// </summary>
        public const double cdSensorPrd1Min = .070;
        public const double cdSensorPrd1Max = .085;
        public const double cdSensorPrd2Min = .140;
        public const double cdSensorPrd2Max = .170;
        /// <summary>
        /// Indexes into the two-element margin arrays.
        /// </summary>
        private const int cLower = 0;
        private const int cUpper = 1;

        /// <summary>
        /// Index of the last tag row added: DefineTbl sets -1 so the first TagData_AddNewEntry
        /// makes it 0, and it stays equal to Rows.Count - 1 because sorting copies every row.
        /// </summary>
        private int _Row = 0;
        /// <summary>
        /// Row of _TagTable that the current CSV line belongs to, set by FindTag or
        /// TagData_AddNewEntry; most TagTable_ helpers write through it, so it must be set before
        /// they run and is stale after any sort.
        /// </summary>
        private int _TagIdx = 0;
        /// <summary>
        /// Each pass resets _ProgressStep to 1 or to a row index; _TotalSteps is set to the tag
        /// count in BuildFilterTableAsync and to the row count when files are written.
        /// </summary>
        private long _ProgressStep = 0;
        private long _TotalSteps = 0;

        private string _errorMessage;
        /// <summary>
        /// Stage marker overwritten as work advances and appended to error messages, so a failure
        /// message shows roughly how far the step got.
        /// </summary>
        private string _Miles;

        /// <summary>
        /// Receives messages from IxvotiaTimeTools by reference and also holds this class's own
        /// error texts.
        /// </summary>
        private string _StatusMessage;
        private string _SummaryOutputCsvFile;

        /// <summary>
        /// One row per distinct tag code with running sums and counts; columns come from DefineTbl,
        /// and sorting replaces the whole table with a reordered copy.
        /// </summary>
        DataTable _TagTable;

        /// <summary>
        /// Collaborators created in InitializeFilter; _Detections holds the per-detection table
        /// DBTable and the sensor table that the passes read and rewrite.
        /// </summary>
        IxvotiaFilterBuildUtilities _FilterBuild = null;
        IxvotiaFilterDbTable _Detections = null;
        IxvotiaFilterFiles _Files = null;
        IxvotiaFilterStatus _FilterStatus = null;
        IxvotiaPostProcessFilterParams _FilterInputParams = null;
        IxvotiaSensorTagInfo _SensorTagInfo = null;

        /// <summary>
        /// _Report is created in BuildFilterOutputAsync and reused, with its message overwritten,
        /// by every later progress call; the BuildFilterTableAsync passes dereference it and
        /// _Progress, so that method must have set them first.
        /// </summary>
        IxvotiaProgressReport _Report = null;
        IProgress<IxvotiaProgressReport> _Progress;

        /// <summary>
        /// Set only by InitializeFilter.
        /// </summary>
        public bool HasFilterBeenInitialized { get; private set; }
        /// <summary>
        /// Copied from the filter parameters in InitializeFilter; when true the filtered data file
        /// receives only rows marked Filtered No.
        /// </summary>
        public bool IsRemovingFilteredData { get; set; } = false;
        public int Row { get => _Row; set => _Row = value; }
        public long ProgressStep { get => _ProgressStep; set => _ProgressStep = value; }
        public long TotalSteps { get => _TotalSteps; set => _TotalSteps = value; }

        public string Miles => _Miles;
        public string ErrorMessage => _errorMessage;
        public string SummaryOutputCsvFile { get => _SummaryOutputCsvFile; set => _SummaryOutputCsvFile = value; }

        public DataTable TagTable { get => _TagTable; set => _TagTable = value; }
        /// <summary>
        /// These auto-properties keep their own values; the class's code uses the private fields
        /// set in InitializeFilter, while TagTable, FilterStatus and the counters above expose the
        /// fields themselves.
        /// </summary>
        public IxvotiaFilterBuildUtilities FilterBuild { get; set; }
        public IxvotiaFilterFiles FilterFiles { get; set; }
        public IxvotiaFilterStatus FilterStatus { get => _FilterStatus; set => _FilterStatus = value; }
        public IxvotiaSensorTagInfo SensorTagInfo { get; set; }
        public IxvotiaPostProcessFilterParams FilterInputParams { get; set; }
        public IxvotiaFilterDbTable Detections { get; set; }

        /// <summary>
        /// Compares the tag row's Sig with the current line's strength. Sig still holds the
        /// strength saved from this tag's previous line, because TagTable_SaveTagInfo runs later.
        /// The result is true when the tag has fewer than 10 valid detections and the two differ by
        /// less than 6, e.g. Sig 40, current 44 and 7 valid detections give a difference of 4, so
        /// true.
        /// </summary>
        private bool AreThereFewDetectionsAndASimilarSigStr(int in_ValidDetCnt)
        {
            int iSigDif = (int)_TagTable.Rows[_TagIdx]["Sig"];
            iSigDif -= _Files.CsvDataIn.SigStrengthVal;
            iSigDif = Math.Abs(iSigDif);
            if ((in_ValidDetCnt < 10) && (iSigDif < 6)) { return true; }

            return false;
        }

        /// <summary>
        /// Runs the build phase in order: the table passes, the summary file, the cleaned, rejected
        /// and filtered files, then the sensor file when depth or temperature is in use. Any
        /// exception reaching this method stops the remaining steps and is stored in _errorMessage
        /// with the _Miles value of the step reached instead of being thrown, so callers must check
        /// ErrorMessage. _Files is replaced by in_Files only after every step has finished.
        /// </summary>
        public async Task BuildFilterOutputAsync(IProgress<IxvotiaProgressReport> in_progress, IxvotiaFilterFiles in_Files, string in_LogStart)
        {
            try
            {
                _Miles = "2000";
                // Log start text for the sensor file comes from the input header.
                String LogStart = in_Files.CsvHdrIn.LogStartDateTime;

                _Progress = in_progress;

                // A fresh report object for this build; all later passes mutate and resend this
                // same instance.
                _Report = new IxvotiaProgressReport();
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingFilterFile;
                _Report.FilterProgressMessage = "Building Filter Tables Part A :";
                _Progress.Report(_Report);

                _Miles = "2200";
                await BuildFilterTableAsync();
                _Report.FilterProgressMessage = "Building Filtered Summary Table";
                _Progress.Report(_Report);

                _Miles = "2500";
                // SummaryTable runs on the thread pool, receives the tag table by reference so it
                // may replace it, and returns the summary file name stored on in_Files.
                in_Files.SummaryOutputCsvFile = await Task.Run(() => { return _FilterBuild.SummaryTable(ref _TagTable, in_Files.CsvInputFile); });
                _Miles = "3000";
                _Report.FilterProgressMessage = "Building Filter Files";
                _Progress.Report(_Report);

                // Uses _TagTable as left by the summary step to fill each detection's AvePRI.
                await BuildFilterNonSummaryFilesAsync(_TagTable, in_Files);
                _Miles = "3300";
                // The sensor table is only filled during ingestion when one of these flags is set,
                // so otherwise the sensor file is skipped.
                if (_SensorTagInfo.IsUsingDepth || _SensorTagInfo.IsUsingTemperature)
                {
                    _Report.FilterProgressMessage = "Building Sensor Data Table ";
                    _Progress.Report(_Report);
                    _Miles = "3500";
                    DumpSensorTagDataTable(_Detections.SensorTable, in_Files, LogStart);
                }
                _Miles = "3600";
                _Files = in_Files;
            }
            catch (Exception e)
            {
                // The report's message changes here, but no further Report call is made.
                _errorMessage = "Error Diag:" + _Miles + ". " + e.Message;
                _Report.FilterProgressMessage = "BuildFilterOutputAsync Error";
            }
        }

        /// <summary>
        /// Runs the post passes one after another and reports the saved message plus a step number
        /// 1 to 8 between them. The order is required: PRIs fill EstPrd, EstPrdCnt and each
        /// detection's EstPRI and NominalPRI; the next pass marks Filtered from those values;
        /// possible wrong IDs are voted into Tag_Corrected, which the replace pass applies;
        /// CheckFiltered reassigns filtered pulses; counts and events are recounted; finally the
        /// table is sorted by Count descending.
        /// </summary>
        public async Task BuildFilterTableAsync()
        {
            var messageSave = _Report.FilterProgressMessage;

            _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingFilterTable;
            // Total is the tag count at this point, before any pass changes rows.
            _TotalSteps = _TagTable.Rows.Count;

            // Set filtered/valid PRIs
            _Report.RunStatus = IxvotiaFilterStatus.FilterRunStatus.FilteringParsedFiles;

            _Report.FilterProgressMessage = messageSave + " 1";
            _Progress.Report(_Report);
            // Each pass runs on the thread pool and is awaited before the next starts, so no two
            // passes touch the tables at once.
            await Task.Run(() => { CalculateTablePRIs(); });
            _Report.FilterProgressMessage = messageSave + " 2";
            _Progress.Report(_Report);
            await Task.Run(() => { CalculateTableAvePRIs_AndFilterInvalidPRIs(); });
            _Report.FilterProgressMessage = messageSave + " 3";
            _Progress.Report(_Report);
            await Task.Run(() => { CalculateTableFindTagsWithPossibleWrongId(); });
            _Report.FilterProgressMessage = messageSave + " 4";
            _Progress.Report(_Report);
            await Task.Run(() => { CalculateTableReplaceTagCodesWithCorrectedId(); });
            _Report.FilterProgressMessage = messageSave + " 5";
            _Progress.Report(_Report);
            await Task.Run(() => { CalculateTableCheckFiltered(); });
            _Report.FilterProgressMessage = messageSave + " 6";
            _Progress.Report(_Report);
            await Task.Run(() => { CalculateTableCountsEvents(); });

            _Report.FilterProgressMessage = messageSave + " 7";
            _Progress.Report(_Report);
            // CalculateTableFindTagsWithPossibleWrongId left the table sorted by Count ascending;
            // this puts it back to descending for the summary.
            await TagTable_SortAsync();

            _Report.FilterProgressMessage = messageSave + " 8";
            _Progress.Report(_Report);
            _Miles = "4800";
        }

        /// <summary>
        /// For each tag, takes the estimated period (EstPrd / EstPrdCnt, capped at the tag's SVP).
        /// It writes that value, rounded to six places, and its nominal period label into every
        /// detection of the tag, marking them Filtered Yes when CheckTagPRI returns true and No
        /// otherwise. Example: EstPrd 90 over EstPrdCnt 3 is 30; with SVP 29.5 the cap gives 29.5.
        /// All detections are scanned once per tag, with progress every 256 tags.
        /// </summary>
        private void CalculateTableAvePRIs_AndFilterInvalidPRIs()
        {
            var messageSave = _Report.FilterProgressMessage + " - ";
            _ProgressStep = 1;
            foreach (DataRow row in _TagTable.Rows)
            {
                string sTagCurrent = (string)row["Tag"];
                double lowestValidPeriod = (double)row["SVP"];
                double dEstPd = GetEstimatedPeriod(row, lowestValidPeriod);
                string tagPeriod = _FilterInputParams.AssignedPeriod(dEstPd);
                // A tag's detections stay Filtered No only when CheckTagPRI finds enough
                // consistent valid intervals.
                bool ok = CheckTagPRI(row);

                foreach (DataRow detectionRow in _Detections.DBTable.Rows)
                {
                    if ((string)detectionRow["TagCode"] == sTagCurrent)
                    {
                        detectionRow["EstPRI"] = Convert.ToString(Math.Round(dEstPd, 6));
                        detectionRow["NominalPRI"] = tagPeriod;
                        if (ok) { detectionRow["Filtered"] = "Yes"; }
                        else { detectionRow["Filtered"] = "No"; }
                    }
                }
                _ProgressStep++;
                if (_ProgressStep % 256 == 0)
                {
                    _Report.FilterProgressMessage = messageSave + _ProgressStep.ToString();
                    _Progress.Report(_Report);
                }
            }
        }

        /// <summary>
        /// Re-measures intervals for every tag with more than one detection, using the window
        /// SVP..LVP (both exclusive) set by GetTagAndPeriodInfo in base mode. Detections are
        /// scanned in table order; the tag's first row sets the reference time. Each later row's
        /// interval is its stored TimeSinceLastDet when present, otherwise the time since that
        /// reference, which is then stored. Intervals inside the window are added to EstPrd and
        /// EstPrdCnt, which start from the ingestion values and are written back at the end.
        /// </summary>
        private void CalculateTablePRIs()
        {
            // useAlt and sEstPrd live outside the tag loop; sEstPrd keeps the last matching
            // interval text until another row matches.
            bool useAlt = false;
            int iTagIdx = 0;
            int iDetIdx;
            double dEstPrdCnt;
            double dT1;
            string sEstPrd = "";
            string sTimeOfPulseTwo, tim, sPriSav;

            _ProgressStep = 1;
            foreach (DataRow iRows in _TagTable.Rows)
            {
                if ((int)iRows["Count"] > 1)
                {
                    bool tagFnd; double dEstPrd, timeOne, dLowestValidPeriod, dSVP;
                    string tagCurrent;
                    GetTagAndPeriodInfo(0, true, iRows,
                        out tagCurrent, out tagFnd, out dEstPrd, out timeOne, out dLowestValidPeriod, out dSVP);
                    useAlt = false; // each tag's own: only alternating sensor tags halve their periods

                    // Nominal period label of the tag's SVP; rows whose interval maps to the same
                    // label supply the EstPRI text.
                    sPriSav = _FilterInputParams.AssignedPeriod(dSVP);
                    dEstPrdCnt = (double)iRows["EstPrdCnt"];
                    // iDetIdx is incremented for every detection row, matching or not, so it stays
                    // equal to the foreach position and can index DBTable.Rows.
                    iDetIdx = 0;
                    foreach (DataRow krows in _Detections.DBTable.Rows)
                    {
                        if ((string)krows["TagCode"] == tagCurrent)
                        {
                            sTimeOfPulseTwo = (string)krows["DetDateTime"];
                            if (!tagFnd)
                            {
                                timeOne = IxvotiaTimeTools.TallySeconds(sTimeOfPulseTwo, ref _StatusMessage,
                                    _Files.CsvHdrIn);
                                tagFnd = true;
                            }
                            else
                            {
                                double time; // Only used by following calc.
                                dT1 = MeasurePeriod(sTimeOfPulseTwo, timeOne, out time);
                                tim = (string)krows["TimeSinceLastDet"];
                                // TimeSinceLastDet from ingestion takes precedence over the
                                // measured value; only a missing or "0" entry is filled in.
                                if ((tim == "0") || tim == null)
                                {
                                    tim = Convert.ToString(dT1);
                                    krows["TimeSinceLastDet"] = tim;
                                }
                                else dT1 = Convert.ToDouble(tim, CultureInfo.InvariantCulture);
                                // Tags marked Y or T are halved only in alternating mode; the flag
                                // test comes first because the Sensor column exists only when
                                // sensors are in use.
                                if ((_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth) && ((string)iRows["Sensor"] == "Y" || (string)iRows["Sensor"] == "T"))
                                {
                                    if (_SensorTagInfo.IsUsingTemp4gAlternating)
                                    {
                                        dT1 = dT1 / 2;
                                        useAlt = true;
                                    }
                                }
                                // Example: SVP 30 and LVP 31 accept 30.4 but not 60.8, and not
                                // exactly 30.
                                if ((dT1 > _marginLimit[cLower]) && (dT1 < _marginLimit[cUpper]))
                                {
                                    dEstPrd = dEstPrd + dT1;
                                    dEstPrdCnt++;
                                }
                                if (_FilterInputParams.AssignedPeriod(dT1) == sPriSav)
                                {
                                    sEstPrd = tim;
                                    if (useAlt) { sEstPrd = Convert.ToString(Convert.ToDouble(sEstPrd) / 2); }
                                }

                                // Both columns are written for every non-first detection of the
                                // tag, even when its interval fell outside the window.
                                _Detections.DBTable.Rows[iDetIdx]["EstPRI"] = sEstPrd;
                                _Detections.DBTable.Rows[iDetIdx]["NominalPRI"] = sPriSav;
                            }
                        }
                        iDetIdx++;
                    }
                    // iTagIdx is incremented for every tag row, skipped ones included, so it
                    // matches the foreach position.
                    _TagTable.Rows[iTagIdx]["EstPrdCnt"] = dEstPrdCnt;
                    _TagTable.Rows[iTagIdx]["EstPrd"] = dEstPrd;
                }
                _ProgressStep++;
                iTagIdx++; // Next _TagInfo row
            }
        }

        /// <summary>
        /// Reviews tags with more than four detections against the window estimate ± 0.05, the
        /// estimate being EstPrd / EstPrdCnt capped at LVP. Scanning detections in order, each row
        /// of the tag resets the reference time, kept in dEstPeriod. Each later row of another code
        /// marked Filtered Yes is tested as a pulse of this tag; when its gap is longer than the
        /// window, the gap is divided by the whole number of estimates it spans. Matching rows are
        /// claimed for this tag, or compared by ratio when already claimed. An exception ends the
        /// pass and is stored with the tag and row counters.
        /// </summary>
        private void CalculateTableCheckFiltered()
        {
            int dDiv;
            int iTagIdx = 0;
            int j = 0;
            double dDetPrd, dT2, dDetRatio, dRatio, dTimeSinceLast, dEP;
            string sFalseCode;
            string sNotes = "";
            _ProgressStep = 1;

            try
            {
                string sEP, s, strTimeOfPulseTwo;
                foreach (DataRow iRows in _TagTable.Rows)
                {
                    if ((int)iRows["Count"] > 4)
                    {
                        string sTagCurrent;
                        bool isTagFnd;
                        double estimatedPeriod, dEstPeriod, lowestValidPeriod, sVP;
                        GetTagAndPeriodInfo(.05, false, iRows,
                            out sTagCurrent, out isTagFnd, out estimatedPeriod, out dEstPeriod, out lowestValidPeriod, out sVP);

                        _Miles = "4400";
                        foreach (DataRow jRows in _Detections.DBTable.Rows)
                        {
                            _Miles = "4400_1000";
                            strTimeOfPulseTwo = (string)jRows["DetDateTime"];
                            if ((string)jRows["TagCode"] == sTagCurrent)
                            {
                                _Miles = "4400_1100";
                                dEstPeriod = IxvotiaTimeTools.TallySeconds(strTimeOfPulseTwo, ref _StatusMessage, _Files.CsvHdrIn);
                                // Only rows of this tag move the reference time; rows claimed
                                // below keep their old time and do not.
                                isTagFnd = true;
                            }
                            else if (isTagFnd)
                            {
                                _Miles = "4400_1200";
                                // Only rows already rejected as filtered are candidates for
                                // reassignment here.
                                if ((string)jRows["Filtered"] == "Yes")
                                {
                                    _Miles = "4400_1300";
                                    double timeOfPulseTwo;
                                    dDetPrd = MeasurePeriod(strTimeOfPulseTwo, dEstPeriod, out timeOfPulseTwo);
                                    // Example: estimate 30 and gap 91 give dDiv 3 and about 30.33,
                                    // which lies outside 29.95-30.05, so that row is not claimed.
                                    if (dDetPrd > _marginLimit[cUpper])
                                    {
                                        _Miles = "4400_1400";
                                        dDiv = (int)(dDetPrd / estimatedPeriod);
                                        dT2 = dDetPrd / dDiv;
                                    }
                                    else
                                    { 
                                        _Miles = "4400_1500";
                                        dT2 = dDetPrd;
                                    }
                                    _Miles = "4400_2000";
                                    // && binds tighter than ||, so this reads: (inside the window
                                    // and gap under 600) or per-period value under 0.025.
                                    if ((dT2 > _marginLimit[cLower]) && (dT2 < _marginLimit[cUpper]) && dDetPrd < 600
                                        || dT2 < .025)
                                    {
                                        _Miles = "4400_2100";
                                        sFalseCode = (string)jRows["FalseCode"];
                                        // An empty FalseCode means no tag has claimed the row yet;
                                        // its own code is recorded as FalseCode and the row is
                                        // rewritten under the current tag.
                                        if (sFalseCode == "")
                                        {
                                            _Miles = "4400_2200";
                                            sFalseCode = (string)jRows["TagCode"];
                                            // A direct hit (no division) is averaged into the
                                            // running estimate, so later rows use the adjusted
                                            // value for dDiv and EstPRI, while the margin window
                                            // itself is not recomputed.
                                            if (dDetPrd == dT2)
                                            {
                                                _Miles = "4400_2300";
                                                estimatedPeriod = (estimatedPeriod + dT2) / 2;
                                            }
                                            // In this branch the row's code differs from the
                                            // current tag, because equal codes took the first
                                            // branch above, so this test holds here.
                                            if (sTagCurrent != sFalseCode)
                                            {
                                                _Miles = "4400_2400";
                                                jRows["FalseCode"] = sFalseCode;
                                                jRows["FalseCodePrd"] = (string)jRows["TimeSinceLastDet"];
                                                jRows["Filtered"] = "No";
                                                jRows["NominalPRI"] = _FilterInputParams.AssignedPeriod(estimatedPeriod);
                                            }
                                            _Miles = "4400_3000";
                                            jRows["TagCode"] = sTagCurrent;
                                            jRows["TimeSinceLastDet"] = Convert.ToString(dDetPrd);
                                            jRows["EstPRI"] = Convert.ToString(estimatedPeriod);
                                            sNotes = (string)jRows["Notes"];
                                        }
                                        else
                                        {
                                            _Miles = "4400_3100";
                                            // The row was claimed before. Its fit to the present
                                            // assignment is the ratio of its EstPRI to
                                            // TimeSinceLastDet, larger over smaller, with 1000
                                            // used when EstPRI does not parse. Its fit to this tag
                                            // is the estimate against dT2, compared the same way.
                                            dTimeSinceLast = Convert.ToDouble((string)jRows["TimeSinceLastDet"], CultureInfo.InvariantCulture);
                                            dEP = 1000;
                                            sEP = (string)jRows["EstPRI"];
                                            try { dEP = Convert.ToDouble(sEP, CultureInfo.InvariantCulture); }
                                            catch (Exception) { }
                                            dRatio = Math.Abs(dEP / dTimeSinceLast);
                                            if (dEP < dTimeSinceLast)
                                            {
                                                _Miles = "4400_3200";
                                                dRatio = Math.Abs(dTimeSinceLast / dEP);
                                                _Miles = "4400_3210";
                                            }
                                            _Miles = "4400_3220";
                                            dDetRatio = Math.Abs(estimatedPeriod / dT2);
                                            _Miles = "4400_3230";
                                            if (estimatedPeriod < dT2)
                                            {
                                                _Miles = "4400_3300";
                                                dDetRatio = Math.Abs(dT2 / estimatedPeriod);
                                            }
                                            _Miles = "4400_3310";
                                            s = (string)jRows["TagCode"];
                                            _Miles = "4400_3320";
                                            // Ratios closer to 1 mean a better fit. Example:
                                            // EstPRI 30 and TimeSinceLastDet 45 give 1.5, while
                                            // estimate 30 and dT2 30.5 give about 1.017, so the
                                            // row moves to this tag when its code differs from
                                            // FalseCode; a FalseCode equal to this tag also moves
                                            // it.
                                            if (((dDetRatio < dRatio) && (s != sFalseCode)) || (sFalseCode == sTagCurrent))
                                            {
                                                _Miles = "4400_3400";
                                                jRows["TagCode"] = sTagCurrent;
                                                jRows["FalseCode"] = "";
                                                jRows["FalseCodePrd"] = "";
                                                jRows["TimeSinceLastDet"] = Convert.ToString(dDetPrd);
                                                jRows["NominalPRI"] = _FilterInputParams.AssignedPeriod(dDetPrd);
                                                if (dDetPrd == dT2) { estimatedPeriod = (estimatedPeriod + dT2) / 2; }
                                                _Miles = "4400_3500";
                                                jRows["EstPRI"] = Convert.ToString(estimatedPeriod);
                                                sNotes = (string)jRows["Notes"];
                                                // An existing Multipath note is kept with a
                                                // separator added; a note already naming the old
                                                // code is dropped so notes do not pile up; then
                                                // interference text is appended when the old gap was
                                                // under 600.
                                                if (sNotes.Contains("Multipath")) { sNotes = sNotes + ", "; }
                                                else if (sNotes.Contains(s)) { sNotes = ""; }
                                                _Miles = "4400_3600";
                                                if (dTimeSinceLast < 600) { sNotes = sNotes + s + ": " + Convert.ToString(Math.Round(dTimeSinceLast, 6)) + " - expected so this pulse is probably interference "; }

                                            }
                                            else
                                            {
                                                _Miles = "4400_4000";
                                                if (dDetPrd < 600)
                                                {
                                                    sNotes = (string)jRows["Notes"] + sTagCurrent + ": " + Convert.ToString(Math.Round(dDetPrd, 6)) + " - expected so this pulse is probably interference ";
                                                }
                                            }
                                        }
                                        jRows["Notes"] = sNotes;
                                    }
                                }
                                _Miles = "4400_5000";
                            }
                            _Miles = "4400_6000";
                            // j counts detection rows across all tags and is only used in the
                            // error message.
                            j++;
                        }
                    }

                    _ProgressStep++;
                    iTagIdx++; // Next _TagInfo row
                }
            }
            catch (Exception e)
            {
                _errorMessage = "Error Diag:" + _Miles + ". " + e.Message + " At _TagInfo Row " + Convert.ToString(iTagIdx)
                    + ", _Detections.DBTable Row " + Convert.ToString(j);
                _Report.FilterProgressMessage = "BuildFilterOutputAsync Error";
            }
        }

        /// <summary>
        /// Recounts every tag from scratch against the window estimate ± 0.3. The tag's detections
        /// are walked in order, each interval measured from the tag's previous detection and stored
        /// in TimeSinceLastDet. Gaps over 1800 seconds start a new event. A longer gap is divided
        /// by 2, 3, ... until the quotient is at or below the upper limit. A quotient inside the
        /// window counts as a detection; any other marks the row Filtered Yes and counts it as
        /// reflected, and quotients under 0.4 are also marked Multipath.
        /// </summary>
        private void CalculateTableCountsEvents()
        {
            int iDiv;
            int iDetCnt, iEvt, iRefl;

            double dDetPrd, dT2;
            string sNotes, strEstPrd;
            string strTimeOfPulseTwo;

            var messageSave = _Report.FilterProgressMessage + " - ";
            _ProgressStep = 1;
            foreach (DataRow iRows in _TagTable.Rows)
            {
                string sTagCurrent;
                bool tagfnd; double dT1, monitoredPeriod, dLVP, dSVP;
                GetTagAndPeriodInfo(.3, false, iRows,
                    out sTagCurrent, out tagfnd, out monitoredPeriod, out dT1, out dLVP, out dSVP);
                iDetCnt = 0;
                // Event total
                iEvt = 0;
                iRefl = 0;
                _Miles = "4600";
                foreach (DataRow jRows in _Detections.DBTable.Rows)
                {
                    if ((string)jRows["TagCode"] == sTagCurrent)
                    {
                        strTimeOfPulseTwo = (string)jRows["DetDateTime"];
                        // The first detection of the tag starts both counts at 1 and only sets the
                        // reference time.
                        if (!tagfnd)
                        {
                            dT1 = IxvotiaTimeTools.TallySeconds(strTimeOfPulseTwo, ref _StatusMessage, _Files.CsvHdrIn);
                            iDetCnt++; iEvt = 1;
                        }
                        else
                        {
                            double dTime;
                            dT2 = MeasurePeriod(strTimeOfPulseTwo, dT1, out dTime);
                            if (dT2 > 1800) { iEvt++; }
                            jRows["TimeSinceLastDet"] = Convert.ToString(dT2);
                            // Example: estimate 30 gives window 29.7-30.3; a gap of 91 tries 45.5,
                            // then 30.33, then 22.75, which ends the loop but is below 29.7, so
                            // the row is counted as reflected.
                            if (dT2 > _marginLimit[cUpper] && monitoredPeriod > 0)
                            {
                                iDiv = 1;
                                dDetPrd = dT2;
                                while (dDetPrd > _marginLimit[cUpper])
                                {
                                    iDiv++;
                                    dDetPrd = dT2 / iDiv;
                                }
                            }
                            else
                            { dDetPrd = dT2; }

                            // A tag whose SVP and LVP still hold the start values 1 and 100 from
                            // TagTable_StartEntry never has intervals counted as detections.
                            if ((dDetPrd > _marginLimit[cLower]) && ((dDetPrd < _marginLimit[cUpper]))
                                && (dSVP != 1 || dLVP != 100))
                            {
                                iDetCnt++;
                            }
                            else
                            {
                                iRefl++;
                                jRows["Filtered"] = "Yes";
                                if (dDetPrd < .4)
                                {
                                    sNotes = (string)jRows["Notes"];
                                    if (!sNotes.Contains("Multipath"))
                                    { sNotes = "Multipath"; }
                                    jRows["Notes"] = sNotes;
                                    jRows["Multipath"] = "Yes";
                                }
                            }
                            // Only this branch advances the reference, so every interval is
                            // measured from the previous detection of this tag.
                            dT1 = dTime;
                        }
                        tagfnd = true;

                        jRows["DetNum"] = Convert.ToString(iDetCnt);
                        jRows["EventNum"] = Convert.ToString(iEvt);
                    }
                }
                // A tag with at most one counted detection is reported with Count 0 and one more
                // reflection.
                if (iDetCnt == 1 || iDetCnt == 0) { iDetCnt = 0; iRefl++; }
                // Rows renamed by CalculateTableReplaceTagCodesWithCorrectedId start with XXX and
                // keep their counts; their detections now carry another code, so this scan found
                // none of them.
                if (!sTagCurrent.Contains("XXX"))
                {
                    strEstPrd = Convert.ToString(iDetCnt);
                    iRows["Count"] = strEstPrd;
                    strEstPrd = Convert.ToString(iRefl);

                    iRows["Reflected"] = strEstPrd;
                    strEstPrd = Convert.ToString(iEvt);
                    iRows["Event"] = strEstPrd;
                }
                _ProgressStep++;
                if (_ProgressStep % 256 == 0)
                {
                    _Report.FilterProgressMessage = messageSave + _ProgressStep.ToString();
                    _Progress.Report(_Report);
                }
            }
        }

        /// <summary>
        /// Votes, in each tag row's Tag_Corrected, for codes that this tag's detections may belong
        /// to. The table is first replaced by a copy sorted by Count ascending. For each tag with
        /// more than four detections, its own rows set the time reference and later rows of other
        /// codes marked Filtered No are tested against the window estimate ± 0.025. A row votes for
        /// its code when that code has at least twice this tag's Count (integer division) and more,
        /// this tag has under 125, the gap spans under 3 estimates, and the row's EstPRI matches
        /// the estimate to two decimals.
        /// </summary>
        private void CalculateTableFindTagsWithPossibleWrongId()
        {
            _ProgressStep = 1;

            // Replacing _TagTable here leaves it ascending until the final sort in
            // BuildFilterTableAsync; row indexes taken before this line no longer apply.
            _TagTable.DefaultView.Sort = "Count ASC";
            _TagTable = _TagTable.DefaultView.ToTable();

            bool sValidDEBUG;
            int iTotal; int iDiv;
            double dT2A;
            double dDetPrd, dT2;
            string tim, priNominal, startTagRow;
            string[] tgRow;
            string sPri = "";
            string sOldCode = "";

            foreach (DataRow iRows in _TagTable.Rows)
            {
                // Skip validation if < 5 pulses
                if ((int)iRows["Count"] > 4)
                {
                    string sTagCurrent;
                    bool isTagFnd;
                    double estimatedPeriod, dDev, lowestValidPeriod, sVP;
                    GetTagAndPeriodInfo(.025, false, iRows,
                        out sTagCurrent, out isTagFnd, out estimatedPeriod, out dDev, out lowestValidPeriod, out sVP);

                    iTotal = (int)iRows["Count"];
                    _Miles = "4100";

                    // Find strings of pulses from the same tag
                    foreach (DataRow jRows in _Detections.DBTable.Rows)
                    {
                        tim = (string)jRows["DetDateTime"];
                        if ((string)jRows["TagCode"] == sTagCurrent)
                        {
                            dDev = IxvotiaTimeTools.TallySeconds(tim, ref _StatusMessage, _Files.CsvHdrIn);
                            isTagFnd = true;
                            startTagRow = (string)jRows["DetNum"];
                            startTagRow = startTagRow.Replace("*", "");
                            try { Convert.ToInt32(startTagRow); }
                            catch (Exception) { }
                        }
                        else if (isTagFnd)
                        {
                            double dTimeOfPulseTwo;
                            dT2 = MeasurePeriod(tim, dDev, out dTimeOfPulseTwo);
                            // iDiv is only used as a divisor when the gap exceeds the upper limit,
                            // which lies above the estimate, so it is at least 1 there.
                            iDiv = (int)(dT2 / estimatedPeriod);

                            if (dT2 > _marginLimit[cUpper]) { dDetPrd = dT2 / iDiv; }
                            else { dDetPrd = dT2; }
                            if ((dDetPrd > _marginLimit[cLower])
                                && ((dDetPrd < _marginLimit[cUpper])) && dT2 < estimatedPeriod * 10
                                || dDetPrd < .025)
                            {
                                if ((string)jRows["Filtered"] == "No")
                                {
                                    sOldCode = (string)jRows["TagCode"];
                                    // Find Old Tag Total
                                    Int32 iOldCode = 0;
                                    // Linear lookup of the other code's Count; 0 when that code
                                    // has no row.
                                    foreach (DataRow xRows in _TagTable.Rows)
                                    {
                                        if ((string)xRows["Tag"] == sOldCode)
                                        { iOldCode = (Int32)xRows["Count"]; break; }
                                    }
                                    int curCnt = iTotal;
                                    priNominal = (string)jRows["EstPRI"];
                                    sValidDEBUG = false;
                                    if (curCnt == 0)
                                    {
                                        sValidDEBUG = true;
                                    }
                                    else if ((iOldCode / curCnt >= 2) && (curCnt < 125) && (iDiv < 3))
                                    {
                                        sValidDEBUG = true;
                                    }
                                    double dT1A = Math.Round(estimatedPeriod, 2);
                                    dT2A = Math.Round(Convert.ToDouble(priNominal, CultureInfo.InvariantCulture), 2);
                                    // Both periods are compared after rounding to two decimals,
                                    // e.g. 30.004 and 29.996 both give 30.00.
                                    if ((dT1A == dT2A && iOldCode > curCnt) && sValidDEBUG)
                                    {
                                        sPri = (string)iRows["Tag_Corrected"];
                                        tgRow = sPri.Split(',');
                                        // Tag_Corrected holds pairs like CODE-N followed by a
                                        // comma. A new code is appended with count 1; otherwise
                                        // the list is rebuilt with that code's count raised by
                                        // one, skipping the empty piece after the trailing comma.
                                        // Example: A-1,B-2, plus a vote for B gives A-1,B-3,.
                                        if (!sPri.Contains((string)jRows["TagCode"]))
                                        {
                                            sPri += (string)jRows["TagCode"] + "-1,";
                                            iRows["Tag_Corrected"] = sPri;
                                        }
                                        else
                                        {
                                            int tt;
                                            sPri = "";
                                            foreach (string ts in tgRow)
                                            {
                                                if (ts.Contains((string)jRows["TagCode"]))
                                                {
                                                    string[] ta = ts.Split('-');
                                                    tt = Convert.ToInt32(ta[1]) + 1;
                                                    sPri += ta[0] + "-" + Convert.ToString(tt) + ",";
                                                }
                                                else if (ts != "") { sPri = sPri + ts + ","; }
                                            }
                                            iRows["Tag_Corrected"] = sPri;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                _ProgressStep++;
            }
        }

        /// <summary>
        /// Applies the votes. For each tag row with a non-empty Tag_Corrected, the code with the
        /// highest count wins, the first one on a tie since only a strictly higher count replaces
        /// it. With more than 3 votes, every detection carrying this tag's code is relabelled to
        /// the winner, keeps the old code in FalseCode and is set Filtered No. The tag row becomes
        /// XXX plus its code from the fourth character on, " -&gt; " and the winner. Example:
        /// A-2,B-5, picks B, since 5 &gt; 3. Tag codes need at least three characters for
        /// Substring(3).
        /// </summary>
        private void CalculateTableReplaceTagCodesWithCorrectedId()
        {
            _ProgressStep = 1;
            int iPairsCnt; int temp;
            string sOldCode, sCorrectedCode;
            string[] sCorrections;
            string[] sPair;

            foreach (DataRow iRows in _TagTable.Rows)
            {
                if ((string)iRows["Tag_Corrected"] != "")
                {
                    iPairsCnt = 0;
                    sCorrectedCode = "";
                    sCorrections = ((string)iRows["Tag_Corrected"]).Split(',');
                    foreach (string ts in sCorrections)
                    {
                        sPair = ts.Split('-');
                        if (sPair[0] != "")
                        {
                            temp = Convert.ToInt32(sPair[1]);
                            if (temp > iPairsCnt)
                            {
                                sCorrectedCode = sPair[0];
                                iPairsCnt = temp;
                            }
                        }
                    }
                    if (iPairsCnt > 3)
                    {
                        sOldCode = (string)iRows["Tag"];
                        foreach (DataRow jRows in _Detections.DBTable.Rows)
                        {
                            if ((string)jRows["TagCode"] == sOldCode)
                            {
                                jRows["FalseCode"] = sOldCode;
                                jRows["TagCode"] = sCorrectedCode;
                                // Fixes F72B053
                                jRows["Filtered"] = "No";
                            }
                        }
                        sOldCode = "XXX" + sOldCode.Substring(3) + " -> " + sCorrectedCode;
                        iRows["Tag"] = sOldCode;
                    }
                }
                _ProgressStep++;
            }
        }

        /// <summary>
        /// Decides whether a tag's detections are marked Filtered Yes in
        /// CalculateTableAvePRIs_AndFilterInvalidPRIs. The result is false (keep) only when
        /// EstPrdCnt &gt; 0, ValidAveCnt &gt; 2, ValidAveCnt is more than 10% of Count, and the
        /// mean interval AvePrd / (Count - 1) is under 3000. Example: ValidAveCnt 8, Count 20 and
        /// AvePrd 570 give 40% and 30, so false.
        /// </summary>
        private bool CheckTagPRI(DataRow in_TagInfo)
        {
            bool ok = true;
            // Estimated Period ratio
            double dPriRatio = (int)in_TagInfo["ValidAveCnt"];
            dPriRatio /= (int)in_TagInfo["Count"];
            dPriRatio *= 100;
            double dPriEst = (double)in_TagInfo["AvePrd"];
            if ((int)in_TagInfo["Count"] > 1) { dPriEst = dPriEst / ((int)in_TagInfo["Count"] - 1); }
            int iValid = (int)in_TagInfo["ValidAveCnt"];

            if (((double)in_TagInfo["EstPrdCnt"] > 0) && (iValid > 2) && (dPriRatio > 10) && (dPriEst < 3000))
            { ok = false; }
            return ok;
        }

        /// <summary>
        /// Creates the empty tag table and resets _Row to -1, so it must run after
        /// InitializeFilter, since it reads _SensorTagInfo, and before the first CSV line. The code
        /// casts cells to exactly these types, for instance (int) for Count and (long) for AveSig,
        /// so changing a column type breaks those casts. Sensor exists only when temperature or
        /// depth is in use, which is why every read of it is guarded by those flags.
        /// </summary>
        public void DefineTbl()
        {
            #region Define Tag Table
            DataColumn strt = new DataColumn("StartDate", typeof(string));
            DataColumn last = new DataColumn("LastDate", typeof(string));
            DataColumn time = new DataColumn("Time", typeof(double));
            DataColumn tag = new DataColumn("Tag", typeof(string));
            DataColumn sig = new DataColumn("Sig", typeof(int));
            DataColumn count = new DataColumn("Count", typeof(int));
            DataColumn line = new DataColumn("Line", typeof(string));
            DataColumn avePrd = new DataColumn("AvePrd", typeof(double));
            DataColumn elapsed = new DataColumn("Elapsed", typeof(double));
            DataColumn startSec = new DataColumn("StartSec", typeof(double));
            DataColumn lowestValidPeriod = new DataColumn("SVP", typeof(double));
            DataColumn lvp = new DataColumn("LVP", typeof(double));
            DataColumn estPrd = new DataColumn("EstPrd", typeof(double));
            DataColumn estPrdCnt = new DataColumn("EstPrdCnt", typeof(double));
            DataColumn estMissing = new DataColumn("Missing", typeof(double));
            DataColumn aveSig = new DataColumn("AveSig", typeof(long));
            DataColumn filtered = new DataColumn("Filtered", typeof(string));
            DataColumn reflected = new DataColumn("Reflected", typeof(int));
            DataColumn validAve = new DataColumn("ValidAve", typeof(double));
            DataColumn validCnt = new DataColumn("ValidAveCnt", typeof(int));
            DataColumn evt = new DataColumn("Event", typeof(int));
            DataColumn tag_cor = new DataColumn("Tag_Corrected", typeof(string));
            DataColumn indexCode = new DataColumn("CodeIdx", typeof(string));
            DataColumn sensor = new DataColumn("Sensor", typeof(string));

            DataTable tagtable = new DataTable("SVP_Filter_Data");

            tagtable.Columns.Add(strt);
            tagtable.Columns.Add(last);
            tagtable.Columns.Add(time);
            tagtable.Columns.Add(tag);
            tagtable.Columns.Add(sig);
            tagtable.Columns.Add(count);
            tagtable.Columns.Add(line);
            tagtable.Columns.Add(avePrd);
            tagtable.Columns.Add(elapsed);
            tagtable.Columns.Add(startSec);
            tagtable.Columns.Add(lowestValidPeriod);
            tagtable.Columns.Add(lvp);
            tagtable.Columns.Add(estPrd);
            tagtable.Columns.Add(estPrdCnt);
            tagtable.Columns.Add(estMissing);
            tagtable.Columns.Add(aveSig);
            tagtable.Columns.Add(filtered);
            tagtable.Columns.Add(reflected);
            tagtable.Columns.Add(validCnt);
            tagtable.Columns.Add(validAve);
            tagtable.Columns.Add(evt);
            tagtable.Columns.Add(tag_cor);
            tagtable.Columns.Add(indexCode);
            if (_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth)
            { tagtable.Columns.Add(sensor); }

            _TagTable = tagtable;
            _Row = -1;
            #endregion
        }

        /// <summary>
        /// Mean of the accepted intervals, EstPrd / EstPrdCnt, using the cap when no interval was
        /// accepted and as an upper bound otherwise. Example: EstPrd 92 over 3 is about 30.67; a
        /// cap of 31 keeps it, a cap of 30 returns 30.
        /// </summary>
        private double GetEstimatedPeriod(DataRow in_TagInfo, double in_LowestValidPeriod)
        {
            double period;
            double total = (double)in_TagInfo["EstPrdCnt"];
            if (total != 0) { period = (double)in_TagInfo["EstPrd"] / total; }
            else { period = in_LowestValidPeriod; }
            if (period > in_LowestValidPeriod) { period = in_LowestValidPeriod; }
            return period;
        }

        /// <summary>
        /// Returns the raw date-time text of the current line and fills the log start and line
        /// times in seconds. If either call throws, Secs becomes 0; when only the second call
        /// fails, the start time is already set, so a positive start makes the caller treat the
        /// line as before log start.
        /// </summary>
        private string GetTime(ref double out_StartSecs, ref double out_Secs)
        {
            string sTime = _Files.CsvDataIn.DateTime;
            try
            {
                out_StartSecs = IxvotiaTimeTools.CalculateLogStartSecs(_Files.CsvHdrIn, ref _StatusMessage);
                out_Secs = IxvotiaTimeTools.TallySeconds(sTime, ref _StatusMessage, _Files.CsvHdrIn);
            }
            catch (Exception)
            { out_Secs = 0; }

            return sTime;
        }

        /// <summary>
        /// Example: estimate 30 and margin 0.05 give [29.95, 30.05]; each call returns a new array.
        /// </summary>
        private double[] GetMarginLimits(double in_EstPrd, double in_mrg)
        {
            double[] marginLimit = new double[2];
            marginLimit[cLower] = in_EstPrd - in_mrg;
            marginLimit[cUpper] = in_EstPrd + in_mrg;
            return marginLimit;
        }

        /// <summary>
        /// Prepares a post pass for one tag: returns its code, SVP and LVP, an estimate, and reset
        /// scan state (not found, time 0), and sets _marginLimit as a side effect. Base mode, used
        /// only by CalculateTablePRIs, writes SVP and LVP into the existing window and returns the
        /// raw EstPrd sum. Otherwise the estimate is EstPrd / EstPrdCnt capped at LVP, and the
        /// window is that estimate ± in_mrg.
        /// </summary>
        private void GetTagAndPeriodInfo(double in_mrg, bool in_isBase, DataRow in_TagInfo, 
            out string tag, out bool isTagFound, out double dEstPrd, out double dTimeValOne, out double dLVP, out double dSVP)
        {
                dEstPrd = 1;
            // Low end of valid period
            dLVP = (double)in_TagInfo["LVP"];
            dSVP = (double)in_TagInfo["SVP"];
            tag = (string)in_TagInfo["Tag"];
            if (in_isBase)
            {
                _marginLimit[cLower] = dSVP;
                _marginLimit[cUpper] = dLVP;
                dEstPrd = (double)in_TagInfo["EstPrd"];
            }
            else
            {
                dEstPrd = GetEstimatedPeriod(in_TagInfo, dLVP);
                _marginLimit = GetMarginLimits(dEstPrd, in_mrg);
            }
            isTagFound = false;
            dTimeValOne = 0;
        }

        /// <summary>
        /// Scans every tag row for the current line's code. If a code repeats, the last match wins;
        /// with no match _TagIdx keeps its old value, so callers must rely on the return value.
        /// </summary>
        private bool FindTag()
        {
            bool isTagFnd = false;
            string strTagCurrent;
            for (int i = 0; i < _TagTable.Rows.Count; i++)
            {
                strTagCurrent = (string)_TagTable.Rows[i]["Tag"];
                if (_Files.CsvDataIn.TagCode == strTagCurrent)
                {
                    isTagFnd = true;
                    _TagIdx = i;
                }
            }
            return isTagFnd;
        }

        /// <summary>
        /// Stores the collaborators and builds the status object, build utilities and detection
        /// table for the SVP filter type, then copies the remove-filtered setting. _Files must
        /// already hold the input files, because the detection table's constructor receives it.
        /// </summary>
        public void InitializeFilter(IxvotiaFilterFiles in_Files, IxvotiaPostProcessFilterParams in_FilterInputParams, IxvotiaSensorTagInfo in_SensorTagInfo)
        {
            _Files = in_Files;
            _FilterInputParams = in_FilterInputParams;
            _SensorTagInfo = in_SensorTagInfo;
            _FilterStatus = new IxvotiaFilterStatus(IxvotiaFilterStatus.FilterRunStatus.BuildingFinalOutputFiles);
            _FilterBuild = new IxvotiaFilterBuildUtilities(_SensorTagInfo, _FilterInputParams, IxvotiaPostProcessFilterParams.FilterType.SVP);
            IsRemovingFilteredData = _FilterInputParams.IsRemovingFilteredFromFinalData;
            HasFilterBeenInitialized = true;
            _Detections = new IxvotiaFilterDbTable(_SensorTagInfo, _FilterInputParams, _Files);
        }

        /// <summary>
        /// Time of the given detection minus in_timeOfPulseOne, in tallied seconds; the detection's
        /// own time comes back through the out parameter for use as the next reference.
        /// </summary>
        private double MeasurePeriod(string in_time, double in_timeOfPulseOne, out double dTimeOfPulseTwo)
        {
            dTimeOfPulseTwo = IxvotiaTimeTools.TallySeconds(in_time, ref _StatusMessage, _Files.CsvHdrIn);
            return dTimeOfPulseTwo - in_timeOfPulseOne;
        }

        public void ProcessFiles(string in_PartialFileNum, string in_LogStartTime_Old)
        {
        }

        /// <summary>
        /// Handles one CSV line of the ingestion phase: parses it, gets the log start and line
        /// times, and logs the line either as before log start or as a detection. While _Row is a
        /// positive multiple of 100, the tag table is re-sorted by Count descending after each
        /// line. That leaves _TagIdx stale, which is harmless because the next line calls FindTag
        /// again. Any exception is stored in ErrorMessage with _Miles instead of being thrown.
        /// </summary>
        public async Task ProcessCsvDataLineAsync(string in_Line)
        {
            // startSecs & Secs must be floats for correct validation
            double startSecs = 0;
            double dSecs = 0;
            _Miles = "500";
            try
            {
                // The helpers below all read the parsed line from _Files.CsvDataIn, so it must be
                // replaced before anything else.
                _Files.CsvDataIn = new IxvotiaCsvDataIn(in_Line, false, "9000");
                string strTime = GetTime(ref startSecs, ref dSecs);
                // Lines timed before the log start never enter the tag table.
                if (startSecs > dSecs) { Log_NotStarted(); }
                else { Log_ProcessDataPoint(in_Line, dSecs, strTime); } // Need to always process
                if (_Row > 0 && _Row % 100 == 0) { await TagTable_SortAsync(); }
            }
            catch (Exception e1)
            {
                _errorMessage = _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box" + "Error ProcessCsvSvpDataLine 50: " + e1.Message + " Diag = " + _Miles;
            }
        }

        /// <summary>
        /// Builds the comma-separated debug text passed on with a repeated detection. Its fields
        /// are the stored Line, the interval, AvePrd / (Count - 1) when Count &gt; 2, Elapsed, SVP,
        /// EstPrd / EstPrdCnt or 0, Count, Reflected, ValidAveCnt, ValidAve / (ValidAveCnt - 1) or
        /// 1, and AveSig / ValidAveCnt with long division. Example: AvePrd 90 and Count 4 give 30;
        /// AveSig 250 and ValidAveCnt 5 give 50.
        /// </summary>
        private string BuildDebugEntryForFoundTag(double in_TimeDiff)
        {
            string sDEBUG;
            string otherEndPulse;
            string ourEndPulse;
            double dEstPeriod = (double)_TagTable.Rows[_TagIdx]["AvePrd"];
            double temp; double estPrd; double dudPrd; double dCorrectedPri; long tempL;
            // For a temperature tag in alternating mode the interval is halved. It is then
            // replaced by this row's Time, already set to this line's seconds, minus the Time of
            // the closest row above it marked Y with the same two characters at position 3.
            // Setting i to 0 ends the loop after the first match.
            if ((_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth) && (string)_TagTable.Rows[_TagIdx]["Sensor"] == "T" && _SensorTagInfo.IsUsingTemp4gAlternating)
            {
                in_TimeDiff = in_TimeDiff / 2;
                string tgName = (string)_TagTable.Rows[_TagIdx]["Tag"];
                // ourEndPulse = G72B053 B0
                ourEndPulse = tgName.Substring(3, 2);
                if (tgName.Contains("G72B140")) { _Miles = "1600"; }
                for (int i = _TagIdx - 1; i >= 0; i--)
                {
                    if ((string)_TagTable.Rows[i]["Sensor"] == "Y")
                    {
                        otherEndPulse = (string)_TagTable.Rows[i]["Tag"];
                        otherEndPulse = otherEndPulse.Substring(3, 2);
                        if (ourEndPulse == otherEndPulse)
                        {
                            dCorrectedPri = (double)_TagTable.Rows[_TagIdx]["Time"]
                                - (double)_TagTable.Rows[i]["Time"];
                            in_TimeDiff = dCorrectedPri;
                            i = 0;
                        }
                    }
                }
            }

            if ((int)_TagTable.Rows[_TagIdx]["Count"] > 2)
            {
                temp = (int)_TagTable.Rows[_TagIdx]["Count"] - 1;
                dEstPeriod = dEstPeriod / temp;
            }
            else { temp = 0; }
            dudPrd = (double)_TagTable.Rows[_TagIdx]["EstPrdCnt"];
            sDEBUG = (string)_TagTable.Rows[_TagIdx]["Line"];
            sDEBUG = sDEBUG + "," + Convert.ToString(in_TimeDiff);
            sDEBUG = sDEBUG + "," + Convert.ToString(dEstPeriod);
            sDEBUG = sDEBUG + "," + Convert.ToString(_TagTable.Rows[_TagIdx]["Elapsed"]);
            sDEBUG = sDEBUG + "," + Convert.ToString(_TagTable.Rows[_TagIdx]["SVP"]);
            if (dudPrd != 0)
            {
                estPrd = (double)_TagTable.Rows[_TagIdx]["EstPrd"] / dudPrd;
                sDEBUG = sDEBUG + "," + Convert.ToString(estPrd);
                if (estPrd > (double)_TagTable.Rows[_TagIdx]["LVP"])
                {
                    _Miles = "1670";
                }
            }
            else { sDEBUG += ",0"; }
            sDEBUG += "," + Convert.ToString(_TagTable.Rows[_TagIdx]["Count"]);
            _Miles = "1680";
            temp = (int)_TagTable.Rows[_TagIdx]["Reflected"];
            sDEBUG = sDEBUG + "," + Convert.ToString(temp);
            int vC = (int)_TagTable.Rows[_TagIdx]["ValidAveCnt"];
            sDEBUG = sDEBUG + "," + Convert.ToString(vC);
            if (vC > 1)
            {
                temp = (double)_TagTable.Rows[_TagIdx]["ValidAve"];
                dEstPeriod = temp / (vC - 1);
            }
            else { dEstPeriod = 1; }
            sDEBUG = sDEBUG + "," + Convert.ToString(dEstPeriod);
            tempL = (long)_TagTable.Rows[_TagIdx]["AveSig"];
            tempL /= (int)_TagTable.Rows[_TagIdx]["ValidAveCnt"];
            sDEBUG = sDEBUG + "," + Convert.ToString(tempL);
            return sDEBUG;
        }

        /// <summary>
        /// Writes the cleaned, rejected and filtered data files. The header takes site, serial,
        /// firmware, DSP, format and start date from detection row 0, so an empty detection table
        /// throws at once; the catch recognises that case and does not report it. Each detection
        /// gets AvePRI = AvePrd / Count from its tag row. It goes to the filtered file (all rows,
        /// or only Filtered No when IsRemovingFilteredData), and to the cleaned file when Filtered
        /// is No or the rejected file when Yes. All three files are closed after the catch,
        /// whatever happened.
        /// </summary>
        public async Task BuildFilterNonSummaryFilesAsync(DataTable in_TagTbl, IxvotiaFilterFiles in_Files)
        {
            string sDEBUG;
            string miles = "3100";
            try
            {
                var messageSave = _Report.FilterProgressMessage + " - ";
                in_Files.OpenNewFilteredOutputFiles();
                miles = "3110";
                sDEBUG = "Site Name: " + (string)_Detections.DBTable.Rows[0]["SitePt1"] + ",";
                sDEBUG += (string)_Detections.DBTable.Rows[0]["SitePt2"] + "," + (string)_Detections.DBTable.Rows[0]["SitePt3"];
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "File Name: " + in_Files.OutputCleanedFileName;
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "File Name: " + in_Files.OutputRejectedFileName;
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "Serial Number: " + (string)_Detections.DBTable.Rows[0]["RecSerialNum"];
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                // A missing firmware value falls back to a fixed unknown-version text instead of
                // failing the whole header.
                try { sDEBUG = "GALVEFEN Sonic Receiver Firmware v" + (string)_Detections.DBTable.Rows[0]["FirmwareVer"]; }
                catch (Exception) { sDEBUG = "GALVEFEN Sonic Receiver Firmware v00.00 - version unknown"; }
                miles = "3120";
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.CleanedDataFile.WriteLineAsync();
                await in_Files.RejectedDataFile.WriteLineAsync();
                sDEBUG = "DSP v" + (string)_Detections.DBTable.Rows[0]["DspVer"];
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "File Format Version: " + (string)_Detections.DBTable.Rows[0]["FileFormatVer"];
                sDEBUG = sDEBUG + " Cleaned Partition File: Log" + in_Files.LogNum + " Part" + in_Files.PartitionNum;
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "File Format Version: " + (string)_Detections.DBTable.Rows[0]["FileFormatVer"];
                sDEBUG = sDEBUG + " Rejected Partition File: Log" + in_Files.LogNum + " Part" + in_Files.PartitionNum;
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = "File Start: " + (string)_Detections.DBTable.Rows[0]["LogStartDate"];
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.CleanedDataFile.WriteLineAsync();
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync();
                // Add headers to files
                sDEBUG = _FilterBuild.BuildCleanedDataHdrString();
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                sDEBUG = _FilterBuild.BuildDataHdrString();
                await in_Files.FilteredDataFile.WriteLineAsync(sDEBUG);
                await in_Files.CleanedDataFile.WriteLineAsync();
                await in_Files.RejectedDataFile.WriteLineAsync();

                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingFilterFile;
                _ProgressStep = 1;
                int iRows = _Detections.DBTable.Rows.Count;
                _TotalSteps = iRows;
                miles = "3130";
                iRows = 0;
                while (iRows < _Detections.DBTable.Rows.Count)
                {
                    _ProgressStep = iRows;
                    // Progress is reported every 256 detection rows, starting with row 0.
                    if (_ProgressStep % 256 == 0)
                    {
                        _Report.FilterProgressMessage = messageSave + _ProgressStep.ToString();
                        _Progress.Report(_Report);
                    }
                    miles = "3200";
                    int j;
                    double dRate;
                    string tgChk;
                    var rowOne = (string)_Detections.DBTable.Rows[iRows]["TagCode"];
                    // Linear search over all tag rows for each detection; if a code appears twice,
                    // the last row's value is kept, and a detection whose code has no tag row
                    // keeps whatever AvePRI it had.
                    for (j = 0; j < in_TagTbl.Rows.Count; j++)
                    {
                        tgChk = (string)in_TagTbl.Rows[j]["Tag"];
                        if (rowOne == tgChk)
                        {
                            // AvePRI divides AvePrd by Count as left by the recount in
                            // CalculateTableCountsEvents.
                            dRate = (double)in_TagTbl.Rows[j]["AvePrd"] / (int)in_TagTbl.Rows[j]["Count"];
                            _Detections.DBTable.Rows[iRows]["AvePRI"] = Convert.ToString(dRate);
                        }
                    }

                    miles = "3500";
                    if (IsRemovingFilteredData)
                    {
                        if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "No")
                        {
                            sDEBUG = _FilterBuild.BuildDataLineString(iRows, _Detections.DBTable);
                            await in_Files.FilteredDataFile.WriteLineAsync(sDEBUG);
                        }
                    }
                    else
                    {
                        miles = "3500_a";
                        sDEBUG = _FilterBuild.BuildDataLineString(iRows, _Detections.DBTable);
                        miles = "3500_b";
                        await in_Files.FilteredDataFile.WriteLineAsync(sDEBUG);
                    }

                    // Add data lines to files;
                    // Data not filtered
                    if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "No")
                    {
                        sDEBUG = _FilterBuild.BuildCleanedDataLineString(iRows, _Detections);
                        await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                    }
                    // Data filtered out
                    else if ((string)_Detections.DBTable.Rows[iRows]["Filtered"] == "Yes")
                    {
                        sDEBUG = _FilterBuild.BuildCleanedDataLineString(iRows, _Detections);
                        await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                    }
                    iRows++;
                }

                // Add ending
                try
                { sDEBUG = "File End: " + (string)_Detections.DBTable.Rows[0]["LogEndDate"]; }
                catch (Exception)
                {
                    // A missing LogEndDate still writes a placeholder end line, but marks the run
                    // as failed.
                    sDEBUG = "File End: ***Error Missing";
                    _errorMessage = _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box" + "Error ViewData BuildFilterFileB 602300: " + "The File being filtered is missing" + " a 'File End:'"
                        + " Date/time!! Correct and run again!!";
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                }
                await in_Files.CleanedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.CleanedDataFile.WriteLineAsync();
                await in_Files.RejectedDataFile.WriteLineAsync(sDEBUG);
                await in_Files.RejectedDataFile.WriteLineAsync();
            }
            catch (Exception e1)
            {
                // Rows[0] on an empty detection table throws an IndexOutOfRangeException whose
                // message mentions a row; only that empty case is ignored, and every other error
                // sets Fail.
                if (!(e1.Message.Contains("row") && (_Detections.DBTable.Rows.Count == 0)))
                {
                    _errorMessage = _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box" + "Error ViewData BuildFilterFileB 602200: " + e1.Message + " Miles = " + miles;
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                }
            }
            in_Files.FilteredDataFile.Close();
            in_Files.CleanedDataFile.Close();
            in_Files.RejectedDataFile.Close();
        }
        /// <summary>
        /// Writes the sensor pairing table to a CSV whose path is the input path with every "Log"
        /// replaced by "SensorTagData_Log". The header and each line hold only the temperature
        /// and/or depth columns in use. Each cell is read in its own try, so a DBNull or missing
        /// value becomes " ," and the line is still written. The inner catch records a failure and
        /// still lets the writer close; the outer catch covers creating the file.
        /// </summary>
        private void DumpSensorTagDataTable(DataTable in_SensorTbl, IxvotiaFilterFiles in_Files, string in_LogStart)
        {
            int j;
            string sDEBUG;

            string miles = "3100";// Metrics collecting partial file processing
            try
            {
                StreamWriter w1 = new StreamWriter(new FileStream(in_Files.CsvInputFile.Replace("Log", "SensorTagData_Log"), FileMode.Create));
                try
                {
                    sDEBUG = "Sensor Tag Data File: Log" + in_Files.LogNum + " Part" + in_Files.PartitionNum;
                    w1.WriteLine(sDEBUG);
                    w1.WriteLine();
                    if (_SensorTagInfo.IsUsingDepth)
                    {
                        sDEBUG = "Barometric Pressure (mBar): " + _SensorTagInfo.BarometricPressure_mBar.ToString();
                        w1.WriteLine(sDEBUG);
                        w1.WriteLine();
                    }
                    sDEBUG = "Tag Code Date/Time,";
                    sDEBUG += "Tag Code,";
                    sDEBUG += "Secs,";
                    if (_SensorTagInfo.IsUsingTemperature)
                    {
                        sDEBUG += "Temperature Date/Time,";
                        sDEBUG += "TempCode,";
                        sDEBUG += "TempSecs,";
                        sDEBUG += "TempTimeSinceCode,";
                        sDEBUG += "Temp(C),";
                    }
                    if (_SensorTagInfo.IsUsingDepth)
                    {
                        sDEBUG += "Depth Date/Time,";
                        sDEBUG += "DepthCode,";
                        sDEBUG += "DepthTimeSinceCode,";
                        if (_SensorTagInfo.IsUsingTemperature)
                        {
                            sDEBUG += "DepthTimeSinceTemp,";
                        }
                        sDEBUG += "Press(mBar),";
                        sDEBUG += "Depth(m)";
                    }

                    w1.WriteLine(sDEBUG);

                    // Add data
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.BuildingSensorTagData;
                    _ProgressStep = 1;
                    int iRows = in_SensorTbl.Rows.Count;
                    _TotalSteps = iRows;
                    miles = "3130";
                    for (j = 0; j < in_SensorTbl.Rows.Count; j++)
                    {
                        _ProgressStep = j;
                        miles = "3200";
                        try // Catch all data for debug
                        {
                            sDEBUG = (string)in_SensorTbl.Rows[j]["CodeDateTime"] + ",";
                        }
                        catch (Exception) { sDEBUG = " ,"; }
                        try
                        {
                            sDEBUG = sDEBUG + (string)in_SensorTbl.Rows[j]["TagCode"] + ",";
                        }
                        catch (Exception) { sDEBUG += " ,"; }
                        try
                        {
                            sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["Secs"]) + ",";
                        }
                        catch (Exception) { sDEBUG += " ,"; }
                        if (_SensorTagInfo.IsUsingTemperature)
                        {
                            try
                            {
                                sDEBUG = sDEBUG + (string)in_SensorTbl.Rows[j]["TempDateTime"] + ",";

                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + (string)in_SensorTbl.Rows[j]["TempCode"] + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["TempSecs"]) + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["TempTimeSinceCode"]) + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["Temperature"]) + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                        }
                        if (_SensorTagInfo.IsUsingDepth)
                        {
                            try
                            {
                                sDEBUG = sDEBUG + (string)in_SensorTbl.Rows[j]["DepthDateTime"] + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + (string)in_SensorTbl.Rows[j]["DepthCode"] + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["DepthTimeSinceCode"]) + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }

                            if (_SensorTagInfo.IsUsingTemperature)
                            {
                                try
                                {
                                    sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["DepthTimeSinceTemp"]) + ",";
                                }
                                catch (Exception) { sDEBUG += " ,"; }

                            }

                            try
                            {
                                sDEBUG = sDEBUG + Convert.ToString((double)in_SensorTbl.Rows[j]["Pressure"]) + ",";
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                            try
                            {
                                sDEBUG += Convert.ToString((double)in_SensorTbl.Rows[j]["Depth"]);
                            }
                            catch (Exception) { sDEBUG += " ,"; }
                        }
                        w1.WriteLine(sDEBUG);
                        miles = "3500";
                    }
                    sDEBUG = "File End";
                    w1.WriteLine(sDEBUG);
                    w1.WriteLine();
                }
                catch (Exception e1)
                {
                    _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box" + "Error ViewData DumpSensorTagDataTable 604100: " + e1.Message + " Diag = " + miles;
                    _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                }
                w1.Close();
            }
            catch (Exception e1)
            {
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box" + "Error ViewData DumpSensorTagDataTable 604200: " + e1.Message + " Diag = " + miles;
                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
        }

        /// <summary>
        /// Records the detection's sensor role in the tag row's Sensor column: N for Normal, Y for
        /// a sensor code, T and D for paired temperature and depth, Tx and Dx for TemperatureX and
        /// DepthX, which are also passed back as Normal. SensorSinglePulse leaves the column as it
        /// was. A sensor code also stores _Detections.Pts in CodeIdx and copies it into the sensor
        /// table row created for this line.
        /// </summary>
        private void FlagSensorFilterType(ref IxvotiaPostProcessFilterParams.TagCodeType in_Type, bool in_IsTagFnd, bool in_isFiltered)
        {
            // Flag sensor data
            switch (in_Type)
            {
                case IxvotiaPostProcessFilterParams.TagCodeType.Normal:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "N";
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.SensorNormal:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "Y";
                    _TagTable.Rows[_TagIdx]["CodeIdx"] = _Detections.Pts;
                    _Detections.SensorTable.Rows[_Detections.CurrentDepthTagRow]["TagIdx"] = _TagTable.Rows[_TagIdx]["CodeIdx"];
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.Temperature:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "T";
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.Depth:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "D";
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.TemperatureX:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "Tx";
                    in_Type = IxvotiaPostProcessFilterParams.TagCodeType.Normal;
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.DepthX:
                    _TagTable.Rows[_TagIdx]["Sensor"] = "Dx";
                    in_Type = IxvotiaPostProcessFilterParams.TagCodeType.Normal;
                    break;
                case IxvotiaPostProcessFilterParams.TagCodeType.SensorSinglePulse:
                    break;
            }
        }

        /// <summary>
        /// Get the standard deviation
        /// </summary>
        /// <param name="in_TimeDiff"></param>
        /// <returns></returns>
        private double GetStdDeviation(double in_TimeDiff)
        {
            // Equals |SVP - interval| / √2, e.g. SVP 30 and interval 31 give about 0.707;
            // TagTable_UpdateValidPeriod accepts updates from tags with at least 10 valid
            // detections only when this is under 1, i.e. an interval within about 1.414 of SVP.
            return Math.Sqrt(Math.Pow((double)_TagTable.Rows[_TagIdx]["SVP"] - in_TimeDiff, 2) / 2);
        }

        /// <summary>
        /// Passes a line that precedes the log start straight to DataOut as filtered out with zero
        /// counts, without touching the tag table, and sets the run status to Data_Not_Started.
        /// DetectionStatus is a struct, so every field must be assigned before it can be passed by
        /// ref.
        /// </summary>
        private void Log_NotStarted()
        {
            IxvotiaFilterDbTable.DetectionStatus status;
            status.isMultipath = false;
            status.isFilteredOut = true;
            status.diag = "Log Not Started";
            status.dTimeDiff = 0;
            status.debug = "Init";
            _Detections.DataOut(_Files.CsvDataIn, ref status, IxvotiaPostProcessFilterParams.FilterType.SVP, 0, 0, 0, 0, "N/A",
                IxvotiaPostProcessFilterParams.TagCodeType.Normal);
            _FilterStatus.RunStatus = IxvotiaFilterStatus.FilterRunStatus.Data_Not_Started;
        }

        /// <summary>
        /// Classifies a line after log start: FindTag locates its row, sensor pairing runs first
        /// when sensors are in use so tagLimit carries the sensor role, then the row is updated or
        /// a new one added.
        /// </summary>
        private void Log_ProcessDataPoint(string in_Line, double in_Secs, string in_time)
        {
            bool isTagFnd;
            IxvotiaPostProcessFilterParams.TagCodeType tagLimit = IxvotiaPostProcessFilterParams.TagCodeType.Normal;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus();

            isTagFnd = FindTag();
            _Miles = "630";
            if (_SensorTagInfo.IsUsingDepth || _SensorTagInfo.IsUsingTemperature)
            { UsingSensorTags_ProcessDataLine(ref tagLimit, isTagFnd, in_Secs); }
            status.isMultipath = false;
            status.isFilteredOut = false;
            if (isTagFnd) { TagData_UpdateExistingEntry(in_Secs, in_time, status, tagLimit, in_Line); }
            else { TagData_AddNewEntry(in_Secs, in_time, status, tagLimit, in_Line); }
        }
        /// <summary>
        /// Handles a detection within 1800 seconds of the tag's previous one, once the tag has at
        /// least two. An interval passing PeriodOk may adjust SVP and LVP and join the EstPrd sum,
        /// and the possibly updated SVP is then the cut-off. An interval below it is filtered as
        /// multipath and counted in Reflected, and a weak signal is filtered too. Otherwise the raw
        /// line is copied to the filtered partial file and the valid sums and Count grow. Example:
        /// SVP 30 and interval 12 count as multipath; interval 31 with enough signal raises Count
        /// and adds 31 to AvePrd.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessCurrentDetection(string in_time, double in_Secs, double in_TimeDiff, string in_Line)
        {
            int cnt;
            double volPrd;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus() { isMultipath = false, isFilteredOut = false, diag = "" };
            status.dTimeDiff = in_TimeDiff;
            TagTable_UpdateElapsedTime(in_Secs, in_time);

            // If its a valid period update SVP and EstPrd
            // Maintain SVP and LVP
            volPrd = (double)_TagTable.Rows[_TagIdx]["SVP"];
            // PeriodOk only gates whether the interval may adjust SVP, LVP and EstPrd; the
            // filtering test below runs either way.
            if (_FilterInputParams.PeriodOk(in_TimeDiff))
            {
                _Miles = "780";
                TagTable_UpdateValidPeriod(ref volPrd, in_TimeDiff);
                // Update Estimated Period Count and Accumulate
                TagTable_UpdateEstPrdAndCount(in_TimeDiff, volPrd);

            }
            _Miles = "900";
            // if current time is smaller than this or signal is too weak
            if ((in_TimeDiff < volPrd) || (_Files.CsvDataIn.SigStrengthVal < _FilterInputParams.MinSigStrength))
            {
                status.isFilteredOut = true;
                status.diag = "";
                if (_Files.CsvDataIn.SigStrengthVal < _FilterInputParams.MinSigStrength) { status.diag += "Signal strength too low "; }
                if (in_TimeDiff < volPrd)
                {
                    if (in_TimeDiff == 0) { _TagTable.Rows[_TagIdx]["Reflected"] = 0; }
                    else
                    {
                        status.isMultipath = true;
                        if (status.diag.Length > 0) { status.diag += "and "; }
                        status.diag += "Multipath ";
                        cnt = (int)_TagTable.Rows[_TagIdx]["Reflected"] + 1;
                        _TagTable.Rows[_TagIdx]["Reflected"] = cnt;
                    }
                }
            }
            else
            {
                // Only lines that pass both tests are copied to the partial output file here.
                _Files.OutputFilteredPartialFile.WriteLine(in_Line);
                status.isFilteredOut = false;
                TagTable_ValidDetUpdateCntAndAverages(in_TimeDiff);
            }
            return status;
        }

        /// <summary>
        /// Dispatches on the tag's Count and the interval: Count 0 or less is treated as a first
        /// detection, 1 as the second, and after that the interval chooses between a current
        /// detection (up to 1800 seconds) and an expired one.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessDetection(string in_time, double in_Secs, string in_Line, double in_TimeDiff)
        {
            IxvotiaFilterDbTable.DetectionStatus status;
            _Miles = "710";
            // First detection of Tag
            if ((int)_TagTable.Rows[_TagIdx]["Count"] <= 0)
            {
                status = ProcessFirstDetection(in_time, in_Secs);
            }

            // Second detection of Tag
            else if ((int)_TagTable.Rows[_TagIdx]["Count"] == 1)
            {
                status = ProcessSecondDetection(in_time, in_TimeDiff);
            }

            // Within last thirty minutes of previous detection
            else if (in_TimeDiff <= 1800)
            {
                status = ProcessCurrentDetection(in_time, in_Secs, in_TimeDiff, in_Line);
            }
            else {
                status = ProcessExpiredDetection(in_TimeDiff); // Out of acceptable range
            }
            return status;
        }

        /// <summary>
        /// A gap over 1800 seconds is filtered out and counted as one more reflection and one more
        /// event. Count and the sums are untouched, and because Time already holds this detection,
        /// the next interval is measured from it.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessExpiredDetection(double in_TimeDiff)
        {
            int cnt;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus() { isMultipath = false, isFilteredOut = true, diag = "PRI over a half hour old", dTimeDiff = in_TimeDiff };
            cnt = (int)_TagTable.Rows[_TagIdx]["Reflected"] + 1;
            _TagTable.Rows[_TagIdx]["Reflected"] = cnt;
            cnt = (int)_TagTable.Rows[_TagIdx]["Event"] + 1;
            _TagTable.Rows[_TagIdx]["Event"] = cnt;
            return status;
        }

        /// <summary>
        /// Restarts the tag at Count 1 with cleared sums and a zero signal total, and reports this
        /// detection as filtered with the diagnosis Base.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessFirstDetection(string in_time, double in_Secs)
        {
            int cnt;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus();
            _Miles = "715";
            TagTable_StartEntry(in_time);
            TagTable_StartDetection(in_Secs, in_time, 0);
            cnt = (int)_TagTable.Rows[_TagIdx]["Reflected"] + 1;
            _TagTable.Rows[_TagIdx]["Reflected"] = cnt;
            status.dTimeDiff = 0;
            status.isFilteredOut = true;
            status.diag = "Base";
            return status;
        }

        /// <summary>
        /// Handles the tag's second detection. Elapsed keeps the raw interval; for tags whose
        /// Sensor is not N, alternating mode halves the interval before it is tested. A valid
        /// interval seeds SVP, LVP, EstPrd, AvePrd and ValidAve and sets Count 2, EstPrdCnt 1 and
        /// ValidAveCnt 2, so ValidAve / (ValidAveCnt - 1) and AvePrd / (Count - 1) both start as
        /// that interval. An invalid one restarts the tag as a first detection and counts a
        /// reflection.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessSecondDetection(string in_time, double in_TimeDiff)
        {
            int cnt;
            long ls;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus();
            _Miles = "730";
            _TagTable.Rows[_TagIdx]["Elapsed"] = in_TimeDiff;
            _TagTable.Rows[_TagIdx]["LastDate"] = in_time;
            ls = _Files.CsvDataIn.SigStrengthVal;
            if ((_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth) && (string)_TagTable.Rows[_TagIdx]["Sensor"] != "N")
            {
                if (_SensorTagInfo.IsUsingTemp4gAlternating) { in_TimeDiff = in_TimeDiff / 2; }
            }
            _Miles = "735";
            if (_FilterInputParams.PeriodOk(in_TimeDiff))
            {
                _TagTable.Rows[_TagIdx]["SVP"] = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["LVP"] = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["EstPrd"] = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["EstPrdCnt"] = 1;
                _TagTable.Rows[_TagIdx]["AvePrd"] = in_TimeDiff;
                _Miles = "750";
                _TagTable.Rows[_TagIdx]["Count"] = 2;
                _TagTable.Rows[_TagIdx]["ValidAve"] = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["ValidAveCnt"] = 2;
                _Miles = "755";
                // AveSig already holds the signal total from the first detection, or 0 if
                // ProcessFirstDetection restarted the tag, so this adds the second.
                ls += (long)_TagTable.Rows[_TagIdx]["AveSig"];
                _TagTable.Rows[_TagIdx]["AveSig"] = ls;
                status.isFilteredOut = false;
                status.diag = "Second Detection";
            }
            else
            {
                // Invalid PRI Clear first detection information and reset
                // This fix removes the problem found in F72B053 
                TagTable_StartEntry(in_time);
                TagTable_ClearAverages(ls);
                cnt = (int)_TagTable.Rows[_TagIdx]["Reflected"] + 1;
                _TagTable.Rows[_TagIdx]["Reflected"] = cnt;
                status.isFilteredOut = true;
                status.diag = "Invalid PRI";
            }
            status.isMultipath = false;
            status.dTimeDiff = in_TimeDiff;
            return status;
        }

        /// <summary>
        /// Handles an interval of zero or less: the detection is filtered as Log BackUp and counted
        /// as a reflection. The caller has already set Time to this line's seconds, so the next
        /// interval is measured from here.
        /// </summary>
        private IxvotiaFilterDbTable.DetectionStatus ProcessTimeBackup(string in_time)
        {
            int cnt;
            IxvotiaFilterDbTable.DetectionStatus status = new IxvotiaFilterDbTable.DetectionStatus();
            _Miles = "700";
            _TagTable.Rows[_TagIdx]["LastDate"] = in_time;
            cnt = (int)_TagTable.Rows[_TagIdx]["Reflected"] + 1;
            _TagTable.Rows[_TagIdx]["Reflected"] = cnt;
            status.isMultipath = false;
            status.isFilteredOut = true;
            status.diag = "Log BackUp";
            return status;
        }

        /// <summary>
        /// Appends a row for a code not seen before. _Row still equals the last row index after any
        /// sort, since sorting copies every row, so the new row is at _Row. It starts at Count 1,
        /// Reflected 0 and Event 1 with this line's signal as the signal total. The line reaches
        /// the filtered partial file only when its signal meets MinSigStrength. in_detectStatus is
        /// a struct copy, so changes here only reach TagTable_SaveTagInfo.
        /// </summary>
        private void TagData_AddNewEntry(double in_Secs, string in_time, IxvotiaFilterDbTable.DetectionStatus in_detectStatus,
            IxvotiaPostProcessFilterParams.TagCodeType in_Type, string in_Line)
        {
            _Miles = "1680";
            _Row++;
            _TagIdx = _Row; //Addition above means we need to reset to last entry!!
            _TagTable.Rows.Add(_TagTable.NewRow());
            TagTable_StartEntry(in_time);
            TagTable_StartDetection(in_Secs, in_time, _Files.CsvDataIn.SigStrengthVal);
            _TagTable.Rows[_TagIdx]["Reflected"] = 0;
            _TagTable.Rows[_TagIdx]["Event"] = 1;
            _TagTable.Rows[_TagIdx]["Tag_Corrected"] = "";
            in_detectStatus.dTimeDiff = 0;
            in_detectStatus.isMultipath = false;
            in_detectStatus.isFilteredOut = false;
            in_detectStatus.diag = "First Detection";

            TagTable_SaveTagInfo(_Row, in_Line, false, in_detectStatus, in_Type);
            if (_Files.CsvDataIn.SigStrengthVal >= _FilterInputParams.MinSigStrength)
            { _Files.OutputFilteredPartialFile.WriteLine(in_Line); }
        }

        /// <summary>
        /// Measures the interval since the tag's previous Time and stores this line's seconds as
        /// the new Time before dispatching, so every branch, backups and expired gaps included,
        /// makes this line the next reference.
        /// </summary>
        private void TagData_UpdateExistingEntry(double in_Secs, string in_time, IxvotiaFilterDbTable.DetectionStatus in_detectStatus, IxvotiaPostProcessFilterParams.TagCodeType in_Type, string in_Line)
        {
            _Miles = "690";
            in_detectStatus.dTimeDiff = in_Secs - (double)_TagTable.Rows[_TagIdx]["Time"];
            _TagTable.Rows[_TagIdx]["Time"] = in_Secs;
            if (in_detectStatus.dTimeDiff <= 0) { in_detectStatus = ProcessTimeBackup(in_time); }
            else { in_detectStatus = ProcessDetection(in_time, in_Secs, in_Line, in_detectStatus.dTimeDiff); }
            TagTable_SaveTagInfo(_TagIdx, in_Line, true, in_detectStatus, in_Type);
        }

        /// <summary>
        /// When the line's code exactly equals one of the configured sensor codes, appends a sensor
        /// table row with its time, code and seconds, points CurrentDepthTagRow at it and returns
        /// SensorNormal. Only the first matching code is used; other lines return the type
        /// unchanged.
        /// </summary>
        private IxvotiaPostProcessFilterParams.TagCodeType UsingSensorTags_IfSensorCodeAddToSensorTable(IxvotiaPostProcessFilterParams.TagCodeType in_Type, double in_Secs)
        {
            if (_Files.CsvDataIn.TagCode.Contains("B140")) { _Miles = "639"; }
            for (int i = 0; i < _SensorTagInfo.SensorTagCodes.Length; i++)
            {
                // Look for tags within the current row
                if (_Files.CsvDataIn.TagCode == _SensorTagInfo.SensorTagCodes[i])
                {
                    _Miles = "640";
                    in_Type = IxvotiaPostProcessFilterParams.TagCodeType.SensorNormal;
                    _Detections.SensorTable.Rows.Add(_Detections.SensorTable.NewRow());
                    _Detections.CurrentDepthTagRow = _Detections.SensorTable.Rows.Count - 1;
                    _Detections.SensorTable.Rows[_Detections.CurrentDepthTagRow]["CodeDateTime"] = _Files.CsvDataIn.DateTime;
                    _Detections.SensorTable.Rows[_Detections.CurrentDepthTagRow]["TagCode"] = _Files.CsvDataIn.TagCode;
                    _Detections.SensorTable.Rows[_Detections.CurrentDepthTagRow]["Secs"] = in_Secs;
                    break;
                }
            }
            return in_Type;
        }

        /// <summary>
        /// Sets the line's sensor role. A sensor code opens a new sensor row; otherwise the line is
        /// tried as a measurement following one of the sensor rows at or after Dref. A line still
        /// Normal whose known tag is marked T or D becomes TemperatureX or DepthX.
        /// </summary>
        private void UsingSensorTags_ProcessDataLine(ref IxvotiaPostProcessFilterParams.TagCodeType in_Type, bool in_isTgFnd, double in_Secs)
        {
            _Miles = "635";
            in_Type = UsingSensorTags_IfSensorCodeAddToSensorTable(in_Type, in_Secs);
            // Dref at or below the last row index means at least one sensor row is pending, so an
            // empty sensor table skips pairing.
            if ((in_Type == IxvotiaPostProcessFilterParams.TagCodeType.Normal) && _Detections.Dref <= (_Detections.SensorTable.Rows.Count-1))
            {
                _Miles = "650";
                if (_SensorTagInfo.IsUsingTemp4gAlternating) { in_Type = UsingSensorTags_ProcessAlternatingCodeMeasurement(in_Type, in_Secs); }
                else { in_Type = UsingSensorTags_ProcessMeasurement(in_Type, in_Secs); }
            }
            if ((in_Type == IxvotiaPostProcessFilterParams.TagCodeType.Normal) && in_isTgFnd)
            {
                if ((string)_TagTable.Rows[_TagIdx]["Sensor"] == "T") { in_Type = IxvotiaPostProcessFilterParams.TagCodeType.TemperatureX; }
                else if ((string)_TagTable.Rows[_TagIdx]["Sensor"] == "D") { in_Type = IxvotiaPostProcessFilterParams.TagCodeType.DepthX; }
            }
        }

        /// <summary>
        /// Alternating mode scans sensor rows from Dref that have no temperature yet. It takes the
        /// first row whose time before this line falls inside one of the TargetPrds windows
        /// (checked in order, bounds exclusive) and whose code agrees with this line's code after
        /// the masking below. A window hit with a different result skips that row's remaining
        /// windows. Example: characters 12A give 0x12A0, masked 0x1200, which agrees with 12F but
        /// not 13A. The agreeing row gets a temperature measurement and becomes Dref.
        /// </summary>
        private IxvotiaPostProcessFilterParams.TagCodeType UsingSensorTags_ProcessAlternatingCodeMeasurement(IxvotiaPostProcessFilterParams.TagCodeType in_Type, double in_Secs)
        {
            double codeTim;
            bool bFoundPeriod;
            int i;
            int z;
            for (int j = _Detections.Dref; j < _Detections.SensorTable.Rows.Count; j++)
            {
                _Miles = "655";
                if (_Detections.SensorTable.Rows[j]["TempCode"] == DBNull.Value)
                {
                    codeTim = in_Secs - (double)_Detections.SensorTable.Rows[j]["Secs"];
                    i = 0;
                    for (bFoundPeriod = false; !bFoundPeriod && i < _FilterInputParams.TargetPrdNum; i++)
                    {
                        if (codeTim < _FilterInputParams.TargetPrds[i].dUpperLim && codeTim > _FilterInputParams.TargetPrds[i].dLowerLim)
                        {
                            _Miles = "660";
                            // Take the input byte 4,5 eg FD00000/F72F2F8; Take the FD00; Multiply by 16 FD000
                            z = Convert.ToInt32(((string)_Detections.SensorTable.Rows[j]["TagCode"]).Substring(3, 3) + "0", 16);
                            // Take only the higher order bits
                            z = z & 0xFF00;
                            // Do the same for the compare code
                            if ((Convert.ToInt32(_Files.CsvDataIn.TagCode.Substring(3, 3) + "0", 16) & 0xFF00) != z)
                            { break; } // skip out this and look for the next one
                            bFoundPeriod = true;
                            UsingSensorTags_ProcessFirstMeasurement(ref in_Type, j, in_Secs, codeTim);
                            return in_Type;
                        }
                    }
                }
            }
            return in_Type;
        }

        /// <summary>
        /// Non-alternating mode scans sensor rows from Dref without a depth code. It pairs this
        /// line with the first row it follows by 0.070-0.085 seconds (first measurement) or
        /// 0.140-0.170 seconds (second). Example: a sensor code at 100.000 s and this line at
        /// 100.078 s give 0.078, a first measurement.
        /// </summary>
        private IxvotiaPostProcessFilterParams.TagCodeType UsingSensorTags_ProcessMeasurement(IxvotiaPostProcessFilterParams.TagCodeType in_Type, double in_Secs)
        {
            double codeTim;
            for (int j = _Detections.Dref; j < _Detections.SensorTable.Rows.Count; j++)
            {
                _Miles = "655";
                if (_Detections.SensorTable.Rows[j]["DepthCode"] == DBNull.Value)
                {
                    codeTim = in_Secs - (double)_Detections.SensorTable.Rows[j]["Secs"];
                    Convert.ToInt32(_Files.CsvDataIn.TagCode.Substring(3, 4), 16);
                    if (codeTim < cdSensorPrd1Max && codeTim > cdSensorPrd1Min)
                    {
                        _Miles = "660";
                        UsingSensorTags_ProcessFirstMeasurement(ref in_Type, j, in_Secs, codeTim);
                        break;
                    }
                    else if (codeTim < cdSensorPrd2Max && codeTim > cdSensorPrd2Min)
                    {
                        _Miles = "670";
                        UsingSensorTags_ProcessSecondMeasurement(ref in_Type, j, in_Secs, codeTim);
                        break;
                    }
                    else
                    {
                        if (codeTim >= cdSensorPrd2Max)
                        {
                            _Miles = "680";
                            // A row this line follows by 0.170 s or more becomes Dref, so later
                            // scans start at that row instead of earlier ones.
                            _Detections.Dref = j;
                        }
                    }
                }
            }
            return in_Type;
        }

        /// <summary>
        /// Temperature takes precedence when both sensors are in use, so the first measurement is
        /// temperature and the later 0.140-0.170 one is depth; Dref moves to the paired row.
        /// </summary>
        private void UsingSensorTags_ProcessFirstMeasurement(ref IxvotiaPostProcessFilterParams.TagCodeType in_Type, int in_DtgR, double in_Secs, double dPrd)
        {
            if (_SensorTagInfo.IsUsingTemperature) {
                UsingSensorTags_SaveTemperatureMeasurement(in_DtgR, in_Secs, dPrd);
                in_Type = IxvotiaPostProcessFilterParams.TagCodeType.Temperature;
            }
            else if (_SensorTagInfo.IsUsingDepth)
            {
                UsingSensorTags_SaveDepthMeasurement(in_DtgR, in_Secs, dPrd, false);
                in_Type = IxvotiaPostProcessFilterParams.TagCodeType.Depth;
            }
            _Detections.Dref = in_DtgR;
        }

        /// <summary>
        /// The second measurement is always depth, stored together with its time since the
        /// temperature reading.
        /// </summary>
        private void UsingSensorTags_ProcessSecondMeasurement(ref IxvotiaPostProcessFilterParams.TagCodeType in_Type, int in_DtgR, double in_Secs, double dPrd)
        {
            UsingSensorTags_SaveDepthMeasurement(in_DtgR, in_Secs, dPrd, true);
            _Detections.Dref = in_DtgR;
            in_Type = IxvotiaPostProcessFilterParams.TagCodeType.Depth;
        }

        /// <summary>
        /// Stores the depth reading on the paired sensor row and, with in_isUsingTemperature, the
        /// time since the row's TempSecs. If no temperature was recorded, the DBNull cast throws;
        /// the message goes to _errorMessage, and the depth fields already written stay.
        /// </summary>
        private void UsingSensorTags_SaveDepthMeasurement(int in_DtgR, double in_Secs, double in_Prd, bool in_isUsingTemperature)
        {
            _Detections.SensorTable.Rows[in_DtgR]["DepthDateTime"] = _Files.CsvDataIn.DateTime;
            _Detections.SensorTable.Rows[in_DtgR]["DepthCode"] = _Files.CsvDataIn.TagCode;
            _Detections.SensorTable.Rows[in_DtgR]["DepthTimeSinceCode"] = in_Prd;
            // Time since temperature code, not just depth
            if (in_isUsingTemperature)
            {
                try
                {
                    in_Prd = in_Secs - (double)_Detections.SensorTable.Rows[in_DtgR]["TempSecs"];
                    _Detections.SensorTable.Rows[in_DtgR]["DepthTimeSinceTemp"] = in_Prd;
                }
                catch (Exception e1)
                {
                    _errorMessage = e1.Message;
                }
            }
        }

        /// <summary>
        /// TempSecs stored here is what UsingSensorTags_SaveDepthMeasurement later subtracts for
        /// the time since temperature.
        /// </summary>
        private void UsingSensorTags_SaveTemperatureMeasurement(int in_DtgR, double in_Secs, double in_Prd)
        {
            _Detections.SensorTable.Rows[in_DtgR]["TempDateTime"] = _Files.CsvDataIn.DateTime;
            _Detections.SensorTable.Rows[in_DtgR]["TempCode"] = _Files.CsvDataIn.TagCode;
            _Detections.SensorTable.Rows[in_DtgR]["TempSecs"] = in_Secs;
            _Detections.SensorTable.Rows[in_DtgR]["TempTimeSinceCode"] = in_Prd;
        }
        private void TagTable_ClearAverages(long in_SigStrength)
        {
            // ValidAveCnt restarts at 1 to count the base detection, so ValidAveCnt - 1 is the
            // number of intervals summed in ValidAve.
            _TagTable.Rows[_TagIdx]["ValidAve"] = 0;
            _TagTable.Rows[_TagIdx]["ValidAveCnt"] = 1;
            _TagTable.Rows[_TagIdx]["AvePrd"] = 0;
            _TagTable.Rows[_TagIdx]["AveSig"] = in_SigStrength;
        }

        // Main data structure
        private void TagTable_SaveTagInfo(int in_rowIdx, string in_Line, bool in_isTagFound, IxvotiaFilterDbTable.DetectionStatus in_Status, IxvotiaPostProcessFilterParams.TagCodeType in_Type)
        {
            // Writes this line's code, signal and text into the tag row, so Sig holds the latest
            // signal. It then derives the mean period EstPrd / EstPrdCnt (0 when none), sets the
            // sensor role, and builds debug text for repeat detections. Finally it hands the
            // detection to DataOut with the row's Count, Event, Reflected and Tag_Corrected.
            // Passing the status by ref lets DataOut see the debug and time fields set here.
            double period;
            _TagTable.Rows[in_rowIdx]["Tag"] = _Files.CsvDataIn.TagCode;
            _TagTable.Rows[in_rowIdx]["Sig"] = _Files.CsvDataIn.SigStrengthVal;
            _TagTable.Rows[in_rowIdx]["Line"] = in_Line;

            double TotalEstPRIs = (double)_TagTable.Rows[in_rowIdx]["EstPrdCnt"];
            if (TotalEstPRIs == 0) { period = 0; }
            else { period = (double)_TagTable.Rows[in_rowIdx]["EstPrd"] / TotalEstPRIs; }

            if (_SensorTagInfo.IsUsingDepth || _SensorTagInfo.IsUsingTemperature)
            { FlagSensorFilterType(ref in_Type, in_isTagFound, in_Status.isFilteredOut); }
            if (in_isTagFound)
            {
                in_Status.debug = BuildDebugEntryForFoundTag(in_Status.dTimeDiff);
            }
            _Files.CsvDataIn.TimeSinceLastDet = Convert.ToString(in_Status.dTimeDiff);
            _Detections.DataOut(_Files.CsvDataIn, ref in_Status, IxvotiaPostProcessFilterParams.FilterType.SVP,
                (int)_TagTable.Rows[in_rowIdx]["Count"], period, (int)_TagTable.Rows[in_rowIdx]["Event"],
                (int)_TagTable.Rows[in_rowIdx]["Reflected"], (string)_TagTable.Rows[in_rowIdx]["Tag_Corrected"], in_Type);
        }

        /// <summary>
        /// Replaces _TagTable with a new table whose rows are ordered by Count descending, built on
        /// the thread pool; row indexes held before the call no longer apply, and the Sort setting
        /// stays on the old table's view.
        /// </summary>
        public async Task TagTable_SortAsync()
        {
            _TagTable.DefaultView.Sort = "Count DESC";
            _TagTable = await Task.Run(() => { return _TagTable.DefaultView.ToTable(); });
        }

        /// <summary>
        /// Sets the start and current time to this detection, zeroes Elapsed and EstPrdCnt, and
        /// seeds the signal total.
        /// </summary>
        private void TagTable_StartDetection(double in_Secs, string in_time, long in_sigstrength)
        {
            _TagTable.Rows[_TagIdx]["StartSec"] = in_Secs;
            _TagTable.Rows[_TagIdx]["Time"] = in_Secs;
            _TagTable.Rows[_TagIdx]["LastDate"] = in_time;
            _TagTable.Rows[_TagIdx]["Elapsed"] = 0;
            _TagTable.Rows[_TagIdx]["EstPrdCnt"] = 0;
            TagTable_ClearAverages(in_sigstrength);
        }

        /// <summary>
        /// The starting values double as markers. SVP 1 makes TagTable_UpdateValidPeriod take the
        /// next valid interval as SVP and LVP. EstPrd 1 makes TagTable_UpdateEstPrdAndCount restart
        /// its sum. SVP 1 together with LVP 100 keeps CalculateTableCountsEvents from counting any
        /// interval.
        /// </summary>
        private void TagTable_StartEntry(string in_time)
        {
            _TagTable.Rows[_TagIdx]["StartDate"] = in_time;
            _TagTable.Rows[_TagIdx]["Count"] = 1;
            _TagTable.Rows[_TagIdx]["EstPrd"] = 1;
            _TagTable.Rows[_TagIdx]["SVP"] = 1;
            _TagTable.Rows[_TagIdx]["LVP"] = 100;
        }

        private void TagTable_UpdateElapsedTime(double in_Secs, string in_time)
        {
            _Miles = "770";
            // Elapsed is measured from StartSec, the first detection of the tag's current run.
            double time1 = (double)_TagTable.Rows[_TagIdx]["StartSec"];
            _TagTable.Rows[_TagIdx]["Elapsed"] = in_Secs - time1;
            _TagTable.Rows[_TagIdx]["LastDate"] = in_time;
            _Miles = "775";
        }

        /// <summary>
        /// Adds an interval to the EstPrd sum when SVP passes PeriodOk and the interval is at most
        /// SVP + 6. The first accepted interval replaces the start value 1; later ones must lie
        /// between SVP and the current mean + 1. Example: EstPrd 60 over 2 is 30 with SVP 29.8, so
        /// 30.5 is added giving 90.5 over 3, while 33 is under 35.8 but above 31 and skipped. When
        /// SVP fails PeriodOk, the interval overwrites EstPrd and EstPrdCnt is left alone.
        /// </summary>
        private void TagTable_UpdateEstPrdAndCount(double in_TimeDiff, double in_SVP)
        {
            if (_FilterInputParams.PeriodOk(in_SVP))
            {
                double count;
                double estimatedPeriod = (double)_TagTable.Rows[_TagIdx]["EstPrd"];
                if (in_TimeDiff <= (in_SVP + 6))
                {
                    // dEstPeriod gets set to 1 when dEstPeriod is > LVP in above code
                    if (estimatedPeriod == 1)
                    {
                        _TagTable.Rows[_TagIdx]["EstPrd"] = in_TimeDiff;
                        _TagTable.Rows[_TagIdx]["EstPrdCnt"] = 1;

                    }
                    else
                    {
                        count = (double)_TagTable.Rows[_TagIdx]["EstPrdCnt"];
                        if (in_TimeDiff <= ((estimatedPeriod / count) + 1) && (in_TimeDiff >= in_SVP))
                        {
                            _TagTable.Rows[_TagIdx]["EstPrd"] = in_TimeDiff + estimatedPeriod;
                            count++;
                            _TagTable.Rows[_TagIdx]["EstPrdCnt"] = count;
                        }
                    }
                }
            }
            else
            {
                _TagTable.Rows[_TagIdx]["EstPrd"] = in_TimeDiff;
            }
        }

        /// <summary>
        /// Maintains the tag's shortest (SVP) and longest accepted (LVP) intervals; the first valid
        /// interval sets both. Later ones count only for few detections at a similar signal, or at
        /// least 10 with the interval within about 1.414 of SVP. A shorter interval becomes SVP,
        /// and LVP too if LVP exceeded 1.5 times it. A longer one becomes LVP if above LVP and
        /// under 1.5 × SVP. Example with few detections, SVP 30, LVP 31: 32 sets LVP 32; 29 sets
        /// SVP 29 and keeps LVP 31. io_SVP is by ref so the caller's cut-off sees the new SVP.
        /// </summary>
        private void TagTable_UpdateValidPeriod(ref double io_SVP, double in_TimeDiff)
        {
            if (io_SVP == 1)
            {
                io_SVP = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["SVP"] = in_TimeDiff;
                _TagTable.Rows[_TagIdx]["LVP"] = in_TimeDiff;
            }
            else
            {
                // Update LVP and SVP
                int temp;
                double std = GetStdDeviation(in_TimeDiff);
                temp = (int)_TagTable.Rows[_TagIdx]["ValidAveCnt"];
                if (AreThereFewDetectionsAndASimilarSigStr(temp) || (std < 1 && temp >= 10))
                {
                    if (in_TimeDiff < io_SVP)
                    {
                        io_SVP = in_TimeDiff;
                        _TagTable.Rows[_TagIdx]["SVP"] = in_TimeDiff;
                        if ((in_TimeDiff * 1.5) < (double)_TagTable.Rows[_TagIdx]["LVP"])
                        {
                            _TagTable.Rows[_TagIdx]["LVP"] = in_TimeDiff;
                        }
                    }
                    else
                    {
                        if ((in_TimeDiff > (double)_TagTable.Rows[_TagIdx]["LVP"]) && (in_TimeDiff < (io_SVP * 1.5)))
                        {
                            _TagTable.Rows[_TagIdx]["LVP"] = in_TimeDiff;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts a valid detection: ValidAve and AvePrd add the interval, ValidAveCnt and Count
        /// rise by one, and AveSig adds this line's signal; other code divides these sums by Count
        /// - 1 or ValidAveCnt.
        /// </summary>
        private void TagTable_ValidDetUpdateCntAndAverages(double in_TimeDiff)
        {
            int newTotal;
            double totalPeriod;
            totalPeriod = (double)_TagTable.Rows[_TagIdx]["ValidAve"];
            totalPeriod += in_TimeDiff;
            _TagTable.Rows[_TagIdx]["ValidAve"] = totalPeriod;
            newTotal = (int)_TagTable.Rows[_TagIdx]["ValidAveCnt"] + 1;
            _TagTable.Rows[_TagIdx]["ValidAveCnt"] = newTotal;
            long tempAveSig = (long)_TagTable.Rows[_TagIdx]["AveSig"];
            tempAveSig += _Files.CsvDataIn.SigStrengthVal;
            _TagTable.Rows[_TagIdx]["AveSig"] = tempAveSig;
            // Update AvePrd of Tag
            newTotal = (int)_TagTable.Rows[_TagIdx]["Count"] + 1;
            _TagTable.Rows[_TagIdx]["Count"] = newTotal;
            totalPeriod = (double)_TagTable.Rows[_TagIdx]["AvePrd"];
            _TagTable.Rows[_TagIdx]["AvePrd"] = totalPeriod + in_TimeDiff;
        }
    }
}
