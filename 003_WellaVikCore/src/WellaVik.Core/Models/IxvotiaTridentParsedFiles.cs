/*
 * Splits one receiver CSV log file into partition files, each starting with a copy of the parsed
 * header. ParseCsvInputFileAsync drives the run: it opens the input, makes a first pass that
 * counts the lines and collects every line containing End, rewinds, and then reads again line by
 * line. Lines without G72 go to ProcessCsvHdrOrFooter, which fills header fields on the shared
 * working item _parsedFileItem. A Threshold line opens a new partition, and a File End: line
 * closes it and marks the next partition as a new log. G72 lines are copied into the open
 * partition, and long logs are cut at 500000-line boundaries. Each partition is added to
 * ParsedFileItems and reported through the IProgress given to the constructor.
 */
using WellaVik.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using static WellaVik.Core.Models.IxvotiaFilterStatus;

namespace WellaVik.Core.Models
{
    public class IxvotiaTridentParsedFiles
    {
        /// <summary>
        /// The reader cuts a partition when its line count reaches a multiple of this value, and
        /// NewPartitionFile caps _TotalSteps at it.
        /// </summary>
        const int ciMaxLines = 500000;
        private string _ExceptionMessage = "";
        private bool _IsNewLog;
        private int _ParsedFileNum;
        private int _SourceFileIdx;
        private long _ProgressStep;
        private long _TotalLines;
        private long _TotalSteps;
        private string _CsvInputFile;
        private string _errorMessage;
        /// <summary>
        /// A marker string set at steps of the run; the status message for a failed open includes
        /// it.
        /// </summary>
        private string _Miles;
        private string _StatusMessage;
        /// <summary>
        /// Lines containing End, collected in file order during the first pass; CleanLogStopDate
        /// takes entry LogNum - 1 as the footer of log LogNum.
        /// </summary>
        private readonly List<string> _fileEnds = new List<string>();
        private FileStream _fsInput;
        private FileStream _fsPartitionFile;
        /// <summary>
        /// The working item, changed throughout the run (log number, partition number, header,
        /// output name); each new partition stores a separate item built from it.
        /// </summary>
        private readonly IxvotiaParsedFileItem _parsedFileItem;
        private List<IxvotiaParsedFileItem> _parsedFileItems = new List<IxvotiaParsedFileItem>();
        readonly IxvotiaProgressReport _Report;
        private StreamReader _srInputCsv;
        private StreamWriter _swPartitionOutput;
        public bool IsDataLine { get; set; }
        public bool IsError { get; set; }
        public bool IsFileEnd { get; set; }
        public bool IsFirstHeader { get; set; }
        public bool IsFooterLine { get; set; }
        public bool IsHdrDefLine { get; set; }
        public bool IsHeaderRead { get; set; }
        public bool IsNullTagLine { get; set; }
        public int ParsedFileItemIdx
        {
            get => _ParsedFileNum;
            set => _ParsedFileNum = value;
        }
        public int SourceFileIdx
        {
            get => _SourceFileIdx;
            set => _SourceFileIdx = value;
        }
        public long ProgressStep 
        {
            get => _ProgressStep;
            set => _ProgressStep = value;
        }
        public long TotalSteps
        {
            get => _TotalSteps;
            set => _TotalSteps = value;
        }

        public string CsvInputFile
        {
            get => _CsvInputFile;
            set => _CsvInputFile = value;
        }
        public string ErrorMessage => _errorMessage;
        public string ExceptionMessage => _ExceptionMessage;

        readonly IProgress<IxvotiaProgressReport> _Progress;

        public string Miles
        {
            get => _Miles; 
            set => _Miles = value;
        }
        public string StatusMessage
        {
            get => _StatusMessage;
            set => _StatusMessage = value;
        }
        public List<IxvotiaParsedFileItem> ParsedFileItems
        {
            get => _parsedFileItems;
            set => _parsedFileItems = value;
        }
        public IxvotiaCsvDataIn CsvDataIn { get; set; }

        /// <summary>
        /// A null path returns before any field is set, which leaves _Progress and _Report null.
        /// The path is lower-cased and every "sr" becomes "SR", so D:\Logs\Sr7.CSV becomes
        /// d:\logs\SR7.csv. The lower-case .csv extension is what OpenParsedOutputFilestreams
        /// replaces when it names partitions.
        /// </summary>
        public IxvotiaTridentParsedFiles(IProgress<IxvotiaProgressReport> in_progress, string in_File, int in_FileIdx)
        {
            if (in_File == null) return;
            IsError = false;
            _Progress = in_progress;
            _Report = new IxvotiaProgressReport
            {
                RunStatus = FilterRunStatus.ParsingSourceFiles,
                CurrentSourceFileIdx = in_FileIdx,
            };
            _CsvInputFile = in_File;
            _CsvInputFile = _CsvInputFile.ToLower();
            _CsvInputFile = _CsvInputFile.Replace("sr", "SR");
            _ParsedFileNum = 0;
            _SourceFileIdx = in_FileIdx;
            _parsedFileItem = new IxvotiaParsedFileItem();
            _IsNewLog = false;
        }

        /// <summary>
        /// Receives a line with its commas already removed. The pieces at offsets 12, 15, 23 and 26
        /// go into LogStartDateTime_Previous. Then the label is stripped and the first 19
        /// characters are returned, so a line shorter than 28 characters, or a value shorter than
        /// 19, throws ArgumentOutOfRangeException.
        /// </summary>
        private string CleanLogStartDateTime(string in_line)
        {
            string sStartDateTime = in_line.Substring(12, 2) + in_line.Substring(15, 2) + "_" + in_line.Substring(23, 2) + in_line.Substring(26, 2);
            _parsedFileItem.CsvHdrIn.LogStartDateTime_Previous = sStartDateTime;
            if (in_line.Contains("File Start: "))
            {
                sStartDateTime = in_line.Replace("File Start: ", "");
            }
            else
            {
                sStartDateTime = CleanParameter(in_line, "Log Resume: ", ",");
            }
            sStartDateTime = sStartDateTime.Substring(0, 19);
            return sStartDateTime;
        }

        /// <summary>
        /// An index past the collected lines is caught: IsError is set, the message is saved and an
        /// empty string is returned. Commas are removed first, and the label is matched with or
        /// without its trailing space.
        /// </summary>
        private string CleanLogStopDate()
        {
            string sStopDateTime = "";
            try
            {
                sStopDateTime = _fileEnds[_parsedFileItem.LogNum - 1];
                sStopDateTime = sStopDateTime.Replace(",", "");
                if (sStopDateTime.Contains("File End: "))
                {
                    sStopDateTime = sStopDateTime.Replace("File End: ", "");
                }
                else if (sStopDateTime.Contains("File End:"))
                {
                    sStopDateTime = sStopDateTime.Replace("File End:", "");
                }
            }
            catch (Exception e)
            {
                IsError = true;
                _errorMessage = e.Message;
                _ExceptionMessage = e.Message;
            }
            return sStopDateTime;
        }

        /// <summary>
        /// Removes every occurrence of both strings, not only a leading label.
        /// </summary>
        private string CleanParameter(string in_line, string in_param, string in_comma)
        {
            string sRetVal = in_line.Replace(in_param, "");
            sRetVal = sRetVal.Replace(in_comma, "");
            return sRetVal;
        }

        public int CloseInputFileStream()
        {
            _fsInput.Close();
            _srInputCsv.Close();
            return 1;
        }

        /// <summary>
        /// The footer is written before closing. The writer is closed before its FileStream so that
        /// buffered text reaches the file, and the short delays between steps hand control back to
        /// the caller.
        /// </summary>
        public async Task CloseOutputFileStreamAsync(string in_Line)
        {
            InsertNewFileEnd(in_Line);
            await Task.Delay(50);
            _swPartitionOutput.Close();
            await Task.Delay(50);
            _fsPartitionFile.Close();
            await Task.Delay(50);
        }

        /// <summary>
        /// Must run after OpenInputFilestream and before the parsing pass. Every line containing
        /// End is collected, not only footers. Replacing the reader instead of closing the old one
        /// keeps _fsInput open, and LogNum restarts at 1 for the second pass.
        /// </summary>
        public long GetLineCountAndFileEnds()
        {
            string sLine;
            long ll_CounterReadLine = 0;
            while (!_srInputCsv.EndOfStream)
            {
                sLine = _srInputCsv.ReadLine();
                ll_CounterReadLine++;
                if (sLine.Contains("End"))
                {
                    _fileEnds.Add(sLine);
                }
            }
            _srInputCsv.BaseStream.Position = 0;
            _srInputCsv = new StreamReader(_fsInput); // a new reader, so that the re-read passes over a byte order mark as the first read did
            _parsedFileItem.LogNum = 1;
            return ll_CounterReadLine;
        }

        /// <summary>
        /// Starts the next log at partition 1; NewPartitionFile calls this when the previous log
        /// has ended.
        /// </summary>
        public void IncrementLog()
        {
            _parsedFileItem.PartitionNum = 1;
            _parsedFileItem.LogNum++;
        }

        public void IncrementPartition()
        {
            _parsedFileItem.PartitionNum++;
        }

        /// <summary>
        /// Writes a blank line, then the footer. At a size cut the line is a data row, so the
        /// footer is built from its 19 characters at offset 37, the same span UpdateCsvHeader
        /// reads, and the row must be at least 56 characters long.
        /// </summary>
        private void InsertNewFileEnd(string in_Line)
        {
            string sFileEnd;
            _swPartitionOutput.WriteLine();
            if (!in_Line.Contains("File End")) 
            { 
                sFileEnd = "File End: " + in_Line.Substring(37,19);
            }
            else
            {
                sFileEnd = in_Line;
            }
            _swPartitionOutput.WriteLine(sFileEnd);
        }

        private void NewPartitionFile(long in_TotalLines, int in_LineNum)
        {
            IxvotiaParsedFileItem oParsedFileItem = new IxvotiaParsedFileItem();
            string sPartitionHeader;

            // The log number is advanced before the file is opened, so the new log number and
            // partition 1 appear in the file name.
            if (_IsNewLog)
            {
                IncrementLog();
                _IsNewLog = false;
            }

            OpenParsedOutputFilestreams();

            if (in_TotalLines - in_LineNum > ciMaxLines)
            {
                _TotalSteps = ciMaxLines;
            }
            else
            {
                _TotalSteps = in_TotalLines - in_LineNum;
            }
            _ProgressStep = 0;
            sPartitionHeader = "Partitioned File: Log " + _parsedFileItem.LogNumTxt;
            sPartitionHeader = sPartitionHeader + " Partition " + _parsedFileItem.PartitionNumTxt;

            // The header lines are copied from the parsed header, so they show whatever the most
            // recent header lines set.
            _swPartitionOutput.WriteLine(sPartitionHeader);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineSiteName);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineFileName);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineSerialNum);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineModelVersion);
            _swPartitionOutput.WriteLine();
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineDSP);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineFormat);
            _swPartitionOutput.WriteLine(_parsedFileItem.CsvHdrIn.LineLogBeginning);
            _swPartitionOutput.WriteLine();
            _swPartitionOutput.WriteLine("FileName,SiteName,,,DateTime,TagCode,Tilt,VBatt,Temp,Pressure,SigStr,Bit Period,Threshold");
            _swPartitionOutput.WriteLine();
            oParsedFileItem.PartitionNum = _parsedFileItem.PartitionNum;
            oParsedFileItem.LogNum = _parsedFileItem.LogNum;
            // The stored item shares the header object with the working item instead of copying
            // it.
            oParsedFileItem.CsvHdrIn = _parsedFileItem.CsvHdrIn;
            oParsedFileItem.FileName = _parsedFileItem.FileName;

            _parsedFileItems.Add(oParsedFileItem);
            _parsedFileItem.CsvHdrIn.LogStartDateTime_Previous = oParsedFileItem.CsvHdrIn.LogStartDateTime;
            _ParsedFileNum++;

            // CurrentSubFileIdx is the number of partitions opened so far for this source file.
            _Report.CurrentSubFileIdx = _ParsedFileNum;
            _Progress.Report(_Report);
        }

        /// <summary>
        /// Returns 1 on success; on failure it returns -1 and records the message on the report and
        /// in ExceptionMessage instead of throwing.
        /// </summary>
        public int OpenInputFilestream()
        {
            try
            {
                _Miles = "1200";
                _ExceptionMessage = "No Message";
                _fsInput = new FileStream(_CsvInputFile!, FileMode.Open, FileAccess.Read);
                _srInputCsv = new StreamReader(_fsInput);
            }
            catch (Exception ex)
            {
                IsError = true;
                _Report.FilterStatusMessage = ex.Message;
                _ExceptionMessage = ex.Message;
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// The name is the input path with .csv replaced by _Log, then the log number, start date,
        /// start time and partition number separated by underscores, ending in .csv;
        /// FileMode.Create overwrites an existing file with that name.
        /// </summary>
        public int OpenParsedOutputFilestreams()
        {
            string sOuputFile;
            string sTmp;

            sTmp = "_Log" + _parsedFileItem.LogNumTxt + "_" + _parsedFileItem.CsvHdrIn.LogStartDate + "_";
            sTmp = sTmp + _parsedFileItem.CsvHdrIn.LogStartTime + "_" + _parsedFileItem.PartitionNumTxt + ".csv";
            sOuputFile = _CsvInputFile.Replace(".csv", sTmp);
            _parsedFileItem.FileName = sOuputFile;
            _fsPartitionFile = new FileStream(sOuputFile, FileMode.Create);
            _swPartitionOutput = new StreamWriter(_fsPartitionFile);
            return 1;
        }

        /// <summary>
        /// A failure at any stage sets IsError, reports Fail with a status message and stops. The
        /// input is closed after a failed count and after parsing.
        /// </summary>
        public async Task ParseCsvInputFileAsync()
        {
            int iRet;

            try
            {
                iRet = OpenInputFilestream();
            }
            catch (Exception eParseCsvInputFile50)
            {
                IsError = true;
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box Error Open Input Files 50: " + eParseCsvInputFile50.Message;
                _ExceptionMessage = eParseCsvInputFile50.Message;
                _Report.FilterStatusMessage = _StatusMessage;
                _Report.FilterMsgStatus = MessageStatus.Fail;
                _Progress.Report(_Report);
                return;
            }
            
            if (iRet < 0)
            {
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box Error Open Input Files 100: " + ExceptionMessage + " Miles = " + Miles;
                IsError = true;
                _Report.FilterMsgStatus = MessageStatus.Fail;
                _Report.FilterStatusMessage = _StatusMessage;
                _Progress.Report(_Report);
                return;
            }
           
            try
            {
                _TotalLines = GetLineCountAndFileEnds();
            }
            catch (Exception eReadFile33)
            {
                IsError = true;
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box Error First Read Pass 50: " + eReadFile33.Message;
                _Report.FilterStatusMessage = _StatusMessage;
                _Report.FilterMsgStatus = MessageStatus.Fail;
                _Progress.Report(_Report);
                CloseInputFileStream(); 
                return;
            }
                
            try
            {
                await ReadCsvInputFileForParsingAsync();
            }
            catch (Exception eParsingFile66)
            {
                IsError = true;
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box Error Reading Input File: " + eParsingFile66.Message;
                _Report.FilterStatusMessage = _StatusMessage;
                _Report.FilterMsgStatus = MessageStatus.Fail;
                _Progress.Report(_Report);
            }
            
            CloseInputFileStream(); 
        }

        /// <summary>
        /// Commas are stripped first, so the later comma removals find nothing. The checks run in
        /// order and the first match wins; they are substring tests, so any non-data line
        /// containing Serial, Sonic or Format is taken as that header line.
        /// </summary>
        public void ProcessCsvHdrOrFooter(string in_Line)
        {
            string sLine = in_Line;
            sLine = sLine.Replace(",", "");
            if (sLine.Contains("Site Name:"))
            {
                _parsedFileItem.CsvHdrIn.LineSiteName = sLine;
                _parsedFileItem.CsvHdrIn.SiteName = CleanParameter(sLine, "Site Name: ", @",,");
                return;
            }

            if (sLine.Contains("File Name:"))
            {
                _parsedFileItem.CsvHdrIn.LineFileName = sLine;
                _parsedFileItem.CsvHdrIn.FileName = CleanParameter(sLine, "File Name: ", ",");
                return;
            }
            if (sLine.Contains("PC Log File: "))
            {
                _parsedFileItem.CsvHdrIn.LineFileName = sLine;
                _parsedFileItem.CsvHdrIn.FileName = CleanParameter(sLine, "PC Log File: ", ",");
                return;
            }
            if (sLine.Contains("Serial"))
            {
                _parsedFileItem.CsvHdrIn.LineSerialNum = sLine;
                _parsedFileItem.CsvHdrIn.SerialNumber = CleanParameter(sLine, "Serial Number: ", @",");
                return;
            }
            if (sLine.Contains("Sonic"))
            {
                _parsedFileItem.CsvHdrIn.LineModelVersion = sLine;
                _parsedFileItem.CsvHdrIn.GetVersion(sLine);
                return; 
            }
            if (sLine.Contains("DSP v"))
            {
                _parsedFileItem.CsvHdrIn.LineDSP = sLine;
                _parsedFileItem.CsvHdrIn.DspVer = CleanParameter(sLine, "DSP v", @",");
                return;
            }
            if (sLine.Contains("Format"))
            {
                _parsedFileItem.CsvHdrIn.LineFormat = sLine;
                _parsedFileItem.CsvHdrIn.FileFormatVer = CleanParameter(sLine, "File Format Version:", @",");
                return;
            }
            if (sLine.Contains("Start:") || sLine.Contains("Log Resume"))
            {
                
                _parsedFileItem.CsvHdrIn.LineLogBeginning = sLine;
                _parsedFileItem.CsvHdrIn.LogStartDateTime = CleanLogStartDateTime(sLine);
                // From the 19-character value: LogStartDate comes from characters 0-1 and 3-4,
                // LogStartYr from 6-9, and LogStartTime from 11-12 and 14-15.
                _parsedFileItem.CsvHdrIn.LogStartDate = _parsedFileItem.CsvHdrIn.LogStartDateTime.Substring(0, 2) + _parsedFileItem.CsvHdrIn.LogStartDateTime.Substring(3, 2);
                _parsedFileItem.CsvHdrIn.LogStartYr = _parsedFileItem.CsvHdrIn.LogStartDateTime.Substring(6, 4);
                _parsedFileItem.CsvHdrIn.LogStartTime = _parsedFileItem.CsvHdrIn.LogStartDateTime.Substring(11, 2) + _parsedFileItem.CsvHdrIn.LogStartDateTime.Substring(14, 2);

                return;
            }
            if (sLine.Contains("File End: "))
            {
                IsFileEnd = true;
                _parsedFileItem.CsvHdrIn.LogStopDate = CleanLogStopDate();
                _parsedFileItem.CsvHdrIn = _parsedFileItem.CsvHdrIn.Clone(); // the closed log's items keep their own start/end
                return;
            }
            // The column header line; the reader opens a new partition when it sees it.
            if (sLine.Contains("Threshold"))
            {
                IsHdrDefLine = true;
            }
        }

        /// <summary>
        /// Data rows are written to the partition opened by an earlier Threshold line. A data row
        /// that arrives before any partition is open throws, and the catch below turns that into an
        /// error report.
        /// </summary>
        private async Task ReadCsvInputFileForParsingAsync()
        {
            int iLineNum = 1;
            string sLine;
            try
            {
                _Report.FilterMsgStatus = MessageStatus.LoadingFile;
                _Progress.Report(_Report);
                while (!_srInputCsv.EndOfStream)
                {
                    // Every 10000 lines a short delay lets the caller's context run during long
                    // files.
                    if (iLineNum % 10000 == 0)
                    {
                        await Task.Delay(1);
                    }
                    sLine = _srInputCsv.ReadLine();
                    _ProgressStep++;
                    _Miles = "160";
                    // G72 marks a data row; every other line is handled as a header or a footer.
                    if (!sLine.Contains("G72"))
                    {
                        //               process all lines not containing data.
                        //               Hdr, footer, or foot dup.
                    _Miles = "180";
                        ProcessCsvHdrOrFooter(sLine);
                    _Miles = "190";
                        // A footer closes the partition and sets _IsNewLog, so the next Threshold
                        // line starts a new log.
                        if (IsFileEnd)
                        {
                            _Miles = "200";
                            await CloseOutputFileStreamAsync(sLine);
                            _IsNewLog = true;
                            IsFileEnd = false;
                        }
                        else if (IsHdrDefLine)
                        {
                            _Miles = "250";
                            NewPartitionFile(_TotalLines, iLineNum);
                            IsHdrDefLine = false;
                        }
                        _Miles = "310";
                    }
                    else
                    {
                        //               process all lines containing data
                        _swPartitionOutput.WriteLine(sLine);
                    }
                    _Miles = "400";
                    iLineNum++;
              //      	Partition the file at maximum 5E5 lines

                    if (iLineNum % ciMaxLines == 0 && sLine.Contains("G72"))
                    {
                        //				partition log so no more than 5E5 lines in output file
                        //               process new partition
                    _Miles = "450";
                        // At a cut, the data row supplies the closing footer, and the partition
                        // number advances within the same log. UpdateCsvHeader then takes the new
                        // start date and time from that row for the next file name.
                        await CloseOutputFileStreamAsync(sLine);
                        IncrementPartition();
                        //                Insert header and footer for adjacent partition
                        if (_TotalSteps < 0)
                        {
                            break;
                        }

                        UpdateCsvHeader(sLine);
                        NewPartitionFile(_TotalLines, iLineNum);
                    }
                } // end while
            }
            catch (Exception eReadFile50)
            {
                // Errors here are reported rather than rethrown, so the catch around this call in
                // ParseCsvInputFileAsync is not reached from inside it.
                IsError = true;
                _StatusMessage = "GALVEFEN Trident Receiver SR Series Status Box Error Reading Input File: " + eReadFile50.Message;
                _Report.FilterStatusMessage = _StatusMessage;
                _Report.FilterMsgStatus = MessageStatus.Fail;
                _Progress.Report(_Report);
            }
            _swPartitionOutput?.Close(); // a log cut off before its File End footer, or by an error, keeps the rows read
            
            // ParseCsvInputFileAsync closes the input again after this returns.
            CloseInputFileStream();
        }

        /// <summary>
        /// Reads the date, year and time from a data row at offsets 37-38 and 40-41, 43-46, and
        /// 48-49 and 51-52, so the row must be at least 53 characters long.
        /// </summary>
        private void UpdateCsvHeader(string in_Line)
        {
            _parsedFileItem.CsvHdrIn.LogStartDate = in_Line.Substring(37, 2) + in_Line.Substring(40, 2);
            _parsedFileItem.CsvHdrIn.LogStartYr = in_Line.Substring(43, 4);
            _parsedFileItem.CsvHdrIn.LogStartTime = in_Line.Substring(48, 2) + in_Line.Substring(51, 2);
        }
    }
}
