/*
 * Filters one parsed CSV input file through an SVP or MinMode filter implementation and reports
 * progress through one shared progress report. ReadCsvInputFileAsync must run first. It picks the
 * filter and opens the input. It then reads every line, sending lines containing "G72" to
 * InputDataLineAsync and all others to InputNonDataLineAsync, and finally sorts the filter's tag
 * table. FilterCsvInputFileAsync then runs the filter over that table, closes the outputs and sets
 * a Complete or Fail status. Errors are caught and turned into a StatusMessage plus a Fail status
 * instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WellaVik.Core.Models
{
    internal class IxvotiaFilterTridentData
    {
        /// <summary>
        /// Replaced by the sink passed to FilterCsvInputFileAsync; every Report call sends the same
        /// _Report object.
        /// </summary>
        IProgress<IxvotiaProgressReport> _Progress;
        /// <summary>
        /// One report object is mutated and re-sent for every update, so each field keeps its last
        /// value until it is overwritten.
        /// </summary>
        readonly IxvotiaProgressReport _Report;
        string _StatusMessage;
        long   _ProgressStep;

        readonly IxvotiaPostProcessFilterParams.FilterType _FilterType;
        readonly IxvotiaPostProcessFilterParams _FilterInputParams;
        readonly IxvotiaSensorTagInfo _SensorTagInfo;

        /// <summary>
        /// Step marker set before each risky call; the run-filter error message appends it so the
        /// failing step shows in StatusMessage.
        /// </summary>
        string _Miles;

        /// <summary>
        /// Stays null when the chosen CsvInputFiles slot is null, because the constructor returns
        /// before creating it.
        /// </summary>
        readonly IxvotiaFilterFiles _Files;

        IxvotiaFilterMinMode    _minModeFilter;
        IxvotiaFilterSvp        _svpFilter;
        /// <summary>
        /// Set by ReadCsvInputFileAsync to the SVP or MinMode instance; the other methods that use
        /// it depend on that call having run.
        /// </summary>
        IFilterMethod       _FilterMethod;

        //=================Public Methods Below=================

        public string StatusMessage
        {
            get => _StatusMessage;
            set => _StatusMessage = value;
        }

        /// <summary>
        /// Counts lines read from the input; OpenOutput resets it to zero for each file.
        /// </summary>
        public long ProgressStep           //number of log messages or lines of data to be checked
        {
            get => _ProgressStep;
            set => _ProgressStep = value;
        }

        /// <summary>
        /// Seeds the report with the sub-file and source-file indices; in_SourceIdx selects which
        /// CsvInputFiles entry is opened.
        /// </summary>
        public IxvotiaFilterTridentData(IProgress<IxvotiaProgressReport> in_progress, int in_FileIdx, IxvotiaPostProcessFilterParams in_InputParams, int in_SourceIdx)
        {
            _Miles = "1000";
            _Progress = in_progress;
            _Report = new IxvotiaProgressReport
            {
                CurrentSubFileIdx = in_FileIdx,
                CurrentSourceFileIdx = in_SourceIdx
            };

            _FilterInputParams = in_InputParams;
            _FilterType = _FilterInputParams.FilterMethod; //Filter algorithm type

            if (_FilterInputParams.CsvInputFiles[in_SourceIdx] == null)              //Checking if file is null
                return;       //Make sure this is not the very last parsed file which resluts to a null pointer

            _Files = new IxvotiaFilterFiles(_FilterInputParams.CsvInputFiles[in_SourceIdx], _FilterType);
            _Miles = "1200";
            _SensorTagInfo = _FilterInputParams.SensorTagInfo;
        }

        /// <summary>
        /// Builds the filter output from the tag table, passing the previous log start time from
        /// the input header. It then closes the outputs and reports that the partition summary file
        /// is built.
        /// </summary>
        async Task IxvotiaRunFilter()
        {
            _Miles = "2000";
            await _FilterMethod.BuildFilterOutputAsync(_Progress, _Files, _Files.CsvHdrIn.LogStartDateTime_Previous);

            _Miles = "2100";
            _Files.CloseOutputFileStreams();
            _Miles = "2200";
            _Report.FilterPartitionFileStatus = IxvotiaFilterStatus.PartitionFileStatus.PartitionSummaryFileBuilt;
            _Progress.Report(_Report);

            return;
        }

        /// <summary>
        /// Runs the filter only when the tag table exists and has rows. A filter ErrorMessage
        /// containing "Err" marks the run as failed, and in_item is returned unchanged.
        /// </summary>
        public async Task<IxvotiaParsedFileItem> FilterCsvInputFileAsync(IProgress<IxvotiaProgressReport> in_progress, IxvotiaParsedFileItem in_item)
        {
            _Miles = "4000";
            _Progress = in_progress;
            _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.PreparingToFilter;
            _Report.RunStatus = IxvotiaFilterStatus.FilterRunStatus.FilteringParsedFiles;
            _Report.PartitionFileCount = in_item.PartitionNum;
            _Report.LogFileCount = in_item.LogNum;
            _Progress.Report(_Report);

            try
            {
                if (_FilterMethod.TagTable != null)
                {
                    if (_FilterMethod.TagTable.Rows.Count > 0)
                    {
                        _Miles = "3950";
                        await IxvotiaRunFilter();
                        try
                        {
                            if (_FilterMethod.ErrorMessage != null && _FilterMethod.ErrorMessage.Contains("Err"))
                            {
                                _StatusMessage = _FilterMethod.ErrorMessage;
                                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        _Files.CloseOutputFileStreams();
                    }
                }
                _Files.CloseOutputFileStreams();
                // Keeps a Fail set by the error-message check from being replaced by Complete.
                if (_Report.FilterMsgStatus != IxvotiaFilterStatus.MessageStatus.Fail)
                    _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Complete;
            }
            catch (Exception exFilter)
            {
                _StatusMessage = "Contoso Trident Receiver SR Series Status Box Error Running Last Filter Data: Diag:" + _Miles + " " + exFilter.Message;
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
            _Progress.Report(_Report);
            return in_item;
        }
        /// <summary>
        /// Lines containing "G72ffff" skip the filter and only raise IsNullTagLine. With SVP, every
        /// data line, those included, is also copied to the partial output file.
        /// </summary>
        public async Task InputDataLineAsync(string in_Line)
        {
            // Data line detected
            {
                _Files.IsDataLine = true;
                _Miles = "170";

                if (in_Line.Contains("G72ffff") == false)
                {
                    await _FilterMethod.ProcessCsvDataLineAsync(in_Line);
                }
                else
                    _Files.IsNullTagLine = true;

                if (_FilterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
                {
                    await _Files.OutputFilteredPartialFile.WriteLineAsync(in_Line);
                }
            }
        }
        /// <summary>
        /// Clears IsDataLine. When the files object flags a header definition line, the filter's
        /// data header string is rebuilt on a thread-pool task.
        /// </summary>
        public async Task InputNonDataLineAsync()
        {
            _Files.IsDataLine = false;
            if (_Files.IsHdrDefLine == true)        // Header A line detected
            {
                _Miles = "350";
                await Task.Run(()=> _FilterMethod.FilterBuild.BuildDataHdrString());
                _Miles = "370";
            }
        }
        /// <summary>
        /// Creates the detections table from the sensor tags, params and files, opens the output
        /// streams, then has the filter define its table; ProgressStep restarts at zero.
        /// </summary>
        void OpenOutput()
        {
            _Miles = "4000";
            _FilterMethod.Detections = new IxvotiaFilterDbTable(_SensorTagInfo, _FilterInputParams, _Files);
            _Miles = "4100";
            _Files.OpenOutputFilestreams();
            _ProgressStep = 0L;
            _Miles = "4200";
            _FilterMethod.DefineTbl();
        }

        /// <summary>
        /// A null FileName marks the trailing empty record and returns at once. SVP selects
        /// IxvotiaFilterSvp, and any other FilterType, CompareTest included, selects
        /// IxvotiaFilterMinMode. An open failure, whether an exception or a negative return from
        /// OpenInputFilestream, reports Fail with a StatusMessage and returns without reading.
        /// </summary>
        public async Task<IxvotiaParsedFileItem> ReadCsvInputFileAsync(IxvotiaParsedFileItem in_item)
        {
            _Miles = "3000";

            if (in_item.FileName == null)               //Check last record to filter. Last record is null. Nothing to filter
                return in_item;
            var item = in_item;

            _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Readinginput;
            _Report.RunStatus = IxvotiaFilterStatus.FilterRunStatus.ReadingParsedFiles;
            _Report.PartitionFileCount = in_item.PartitionNum;
            _Progress.Report(_Report);

            if (_FilterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                _Miles = "3100";
                _svpFilter = new IxvotiaFilterSvp();
                _FilterMethod = _svpFilter;
            }
            else
            {
                _Miles = "3200";
                _minModeFilter = new IxvotiaFilterMinMode();
                _FilterMethod = _minModeFilter;
            }

            int ret;
            try
            {
                _Files.CsvInputFile = item.FileName;
                _Files.CsvHdrIn = item.CsvHdrIn;

                _Miles = "3300";
                ret = _Files.OpenInputFilestream();
                _Miles = "3400";
            }
            catch (Exception exReadFilesOpen)
            {
                _StatusMessage = "Contoso Trident Receiver SR Series Status Box Error Open Input Files 50: " + exReadFilesOpen.Message;
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                _Progress.Report(_Report);
                return item;
            }

            if (ret < 0)
                {
                _StatusMessage = "Contoso Trident Receiver SR Series Status Box Error Open Input Files 100: " + _Files.ExceptionMessage + " Miles = " + _Files.Miles;
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                _Progress.Report(_Report);
                return item;
                }

            try
            {
                _Miles = "3700";
                await ReadCsvInputFileForFilteringAsync();
            }
            catch (Exception exReadingFile)
            {
                _StatusMessage = "Contoso Trident Receiver SR Series Status Box Error Reading Input File: " + exReadingFile.Message;
                _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
                _Progress.Report(_Report);
                _Miles = "3800";
                // On a read error, both the input stream and the output streams are closed before
                // returning.
                _Files.CloseInputFileStream();
                _Miles = "3900";
                _Files.CloseOutputFileStreams();
                return item;
            }
            return item;
        }

        /// <summary>
        /// Initializes the filter and opens the outputs before the loop. It reads to the end of the
        /// stream, then sorts the tag table before closing the input, so FilterCsvInputFileAsync
        /// works on a sorted table.
        /// </summary>
        async Task ReadCsvInputFileForFilteringAsync()
        {
            int iLineNum = 1;
            long elapsedAvemsB = 0;

            _FilterMethod.InitializeFilter(_Files, _FilterInputParams, _SensorTagInfo);
            _Report.FilterMsgStatus = IxvotiaFilterStatus.MessageStatus.LoadingFile;
            _Report.RunStatus = IxvotiaFilterStatus.FilterRunStatus.ReadingParsedFiles;
            _Progress.Report(_Report);

            OpenOutput();

            string line;
            while (_Files.InputCsvFile.EndOfStream == false)
            {
                Stopwatch watch1 = Stopwatch.StartNew();
                // Reset for each line so the flag reflects only the current line.
                _Files.IsNullTagLine = false;
                line = await _Files.InputCsvFile.ReadLineAsync();
                _ProgressStep += 1L;
                _Miles = "160";

                if (line.Contains("G72"))
                {
                    _Miles = "170";
                    Stopwatch watch2 = Stopwatch.StartNew();
                    await InputDataLineAsync(line);
                    watch2.Stop();
                    elapsedAvemsB += watch2.ElapsedMilliseconds;
                }
                else
                {
                    _Miles = "180";
                    await InputNonDataLineAsync();
                }
                _Miles = "400";

                if (iLineNum % 50 == 0)
                {
                    watch1.Stop();
                    long elapsedMs = watch1.ElapsedMilliseconds;
                    _Report.CurrentLineNumber = iLineNum;
                    _Progress.Report(_Report);                      
                    _Report.TimeMs_A = elapsedMs;
                    _Report.TimeMs_B = elapsedAvemsB / iLineNum;
                }
                iLineNum++;
            }

            await _FilterMethod.TagTable_SortAsync();
            _Files.CloseInputFileStream();
        }
    }
}
