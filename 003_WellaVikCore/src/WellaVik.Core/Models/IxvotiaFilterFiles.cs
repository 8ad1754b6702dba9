/*
 * Manages the files for one CSV filtering run: the input file, a temporary partial filtered file
 * for the SVP filter type, and the cleaned, filtered and rejected output files, whose names are
 * all built from the input path. The expected order is to open the input, call
 * GetLineCountAndFileEnd to count lines and rewind, open the output streams, and then close them.
 * The open and close methods return 1 on success, and OpenInputFilestream returns -1 on failure.
 * Callers reach the readers and writers through properties, and the flag and data-holder
 * properties carry per-line state that this class itself never reads.
 */
using System;
using System.IO;

namespace WellaVik.Core.Models
{
    //==========================================================
    //==========================================================
    public class IxvotiaFilterFiles
    {
        //==========================================================
        //================= INSTANCE METHODS =======================
        //==========================================================
        public IxvotiaFilterFiles (string in_File, IxvotiaPostProcessFilterParams.FilterType in_FilterType)
        {
            _FilterType = in_FilterType;
            _CsvInputFile = in_File;
            _SummaryOutputCsvFile = "";
            // The path is lowercased so that the later ".csv" replacements match any extension
            // casing, and then every "sr" is uppercased; for example "C:\Data\Sr01.CSV" becomes
            // "c:\data\SR01.csv".
            _CsvInputFile = _CsvInputFile.ToLower();
            _CsvInputFile = _CsvInputFile.Replace("sr", "SR");
            _Miles = "1000";
        }


        public int CloseInputFileStream ()
        {
            _fsInput.Close();
            _srInputCsv.Close();
            return 1;
        }


        public int CloseOutputFileStreams ()
        {
            // Only SVP runs open the partial writer, and the null check skips the work when
            // OpenOutputFilestreams was never called. The partial file is deleted once it is
            // closed, so it only lasts for the run.
            if (_FilterType == IxvotiaPostProcessFilterParams.FilterType.SVP && _fsPartialFileFilteredOutput != null)
            {
                _swFilteredPartialOutput.Close();
                _fsPartialFileFilteredOutput.Close();
                File.Delete(_PartialFilteredFileName);
            }

            return 1;
        }


        public long GetLineCountAndFileEnd ()
        {
            string csvLine;
            long lineCnt = 0;
            // Lines are weighted rather than counted: a "DSP" line adds 2, a line holding Site,
            // File, Serial or G72 adds 1, and any other line adds 0. For example, "DSP v2", "Site
            // Name: A" and a data row give 3. The "End" branch does not change the count.
            while (_srInputCsv.EndOfStream == false)
            {
                csvLine = _srInputCsv.ReadLine();
                if (csvLine.Contains("DSP") == true)
                    lineCnt = lineCnt + 2;
                else if (csvLine.Contains("Site") == true || csvLine.Contains("File") == true || csvLine.Contains("Serial") == true || 
                    csvLine.Contains("G72") == true)
                    lineCnt = lineCnt + 1;
                else if (csvLine.Contains("End") == true)
                    continue;
            }

            // Rewinds the input after the counting pass, so this must follow OpenInputFilestream.
            // Because the reader is replaced, callers must fetch InputCsvFile again after this
            // call.
            _srInputCsv.BaseStream.Position = 0;
            _srInputCsv = new StreamReader(_fsInput); // a new reader, so that the re-read passes over a byte order mark as the first read did
            // This moves the log and partition numbers from 0 to 1, and OpenOutputFilestreams puts
            // them into the partial file name, so that method should be called after this one.
            _LogNum = 1;
            _PartitionNum = 1;
            return lineCnt;
        }


        public int OpenInputFilestream ()
        {
            _Miles = "1200";
            _ExceptionMessage = "No Message";
            try
            {
                // A missing or locked file does not throw to the caller; its message is stored in
                // ExceptionMessage and -1 is returned.
                _fsInput = new FileStream(_CsvInputFile, System.IO.FileMode.Open, FileAccess.Read);
                _srInputCsv = new StreamReader(_fsInput);
            }
            catch (Exception ex)
            {
                _ExceptionMessage = ex.Message;
                return -1;
            }

            return 1;
        }

    public int OpenOutputFilestreams()
    {
        if (_FilterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
        {
            // For example, "c:\data\SR01.csv" with log 1 and partition 1 gives
            // "c:\data\SR01_partialF_Log1_1.csv". FileMode.Create overwrites any existing file
            // with that name.
            _PartialFilteredFileName = _CsvInputFile.Replace(".csv", "_partialF_Log" + LogNum + "_" + PartitionNum + ".csv");
            _fsPartialFileFilteredOutput = new FileStream(_PartialFilteredFileName, System.IO.FileMode.Create);
            _swFilteredPartialOutput = new StreamWriter(_fsPartialFileFilteredOutput);
        }

        return 1;
    }


    public int OpenNewFilteredOutputFiles()
    {
        // SVP runs write filtered data to a "_DData" file and every other filter type writes to
        // "_MData". The cleaned and rejected files are created for every type, and any existing
        // files are truncated.
        if (_FilterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            _OutputFilteredFileName = _CsvInputFile.Replace(".csv", "_DData.csv");
        else
            _OutputFilteredFileName = _CsvInputFile.Replace(".csv", "_MData.csv");

        _OutputCleanedFileName = _CsvInputFile.Replace(".csv", "_Cleaned.csv");
        _OutputRejectedFileName = _CsvInputFile.Replace(".csv", "_RejectedTags.csv");

        FileStream fsWriteCleaned = new FileStream(_OutputCleanedFileName, System.IO.FileMode.Create);
        FileStream fsWriteFiltered = new FileStream(_OutputFilteredFileName, System.IO.FileMode.Create);
        FileStream fsWriteRejected = new FileStream(_OutputRejectedFileName, System.IO.FileMode.Create);

        _swCleanedData = new StreamWriter(fsWriteCleaned);
        _swFilteredData = new StreamWriter(fsWriteFiltered);
        _swRejectedData = new StreamWriter(fsWriteRejected);

        return 1;
    }


    public void ProcessCsvHdrOrFooter (string in_Line)
    {
        string csvLine = in_Line;

        // Writes the line to the partial file only when it has none of the listed header markers,
        // so header and metadata lines are dropped. The partial writer exists only after
        // OpenOutputFilestreams has been called for an SVP run.
        if (csvLine.Contains("Site Name:") == false && csvLine.Contains("File Name:") == false && csvLine.Contains("PC Log File: ") == false &&
            csvLine.Contains("Serial") == false &&
            csvLine.Contains("Sonic") == false && csvLine.Contains("DSP v") == false && csvLine.Contains("Format") == false &&
            csvLine.Contains("Start:") == false && csvLine.Contains("Log Resume") == false)
            OutputFilteredPartialFile.WriteLine(csvLine);
    }


    //======================================================
    //=============== INSTANCE VARIABLES ===================
    //======================================================
    readonly IxvotiaPostProcessFilterParams.FilterType _FilterType;

    /// <summary>
    /// Both numbers stay 0 until GetLineCountAndFileEnd sets them to 1.
    /// </summary>
    int _LogNum=0;
    int _PartitionNum=0;
    string _CsvInputFile;
    string _PartialFilteredFileName;
    /// <summary>
    /// The value is "1000" after construction and "1200" once OpenInputFilestream runs.
    /// </summary>
    string _Miles;
    string _ExceptionMessage = "";
    string _OutputFilteredFileName;
    string _OutputCleanedFileName;
    string _OutputRejectedFileName;
    string _SummaryOutputCsvFile;
    FileStream _fsInput;
    FileStream _fsPartialFileFilteredOutput;
    StreamReader _srInputCsv;
    StreamWriter _swFilteredPartialOutput;
    StreamWriter _swCleanedData;
    StreamWriter _swFilteredData;
    StreamWriter _swRejectedData;

    //==========================================================
    //=============== INSTANCE PROPERTIES ======================
    //==========================================================

    public bool IsDataLine { get; set; }
        /// <summary>
        /// The flag properties and the data holders below are only stored here, for callers to set
        /// and read while they classify lines.
        /// </summary>
        public bool IsFileEnd { get; set; }
        public bool IsFirstHeader { get; set; }
        public bool IsFooterLine { get; set; }
        public bool IsHdrDefLine { get; set; }
        public bool IsHeaderRead { get; set; }
        public bool IsNullTagLine { get; set; }
        public string CsvInputFile
        {
            get { return _CsvInputFile; }
            set { _CsvInputFile = value; }
        }

        public string OutputFilteredFileName
        {
            get { return _OutputFilteredFileName; }
            set { _OutputFilteredFileName = value; }
        }

        public string OutputCleanedFileName
        {
            get { return _OutputCleanedFileName; }
            set { _OutputCleanedFileName = value; }
        }

        public string OutputRejectedFileName
        {
            get { return _OutputRejectedFileName; }
            set { _OutputRejectedFileName = value; }
        }


        public IxvotiaCsvDataIn CsvDataIn { get; set; }
        public IxvotiaCsvHdrIn CsvHdrIn { get; set; }

        public string ExceptionMessage
        {
            get { return _ExceptionMessage; }
        }
        /// <summary>
        /// Exposed as strings so they can go straight into file names.
        /// </summary>
        public string PartitionNum
        {
            get { return Convert.ToString(_PartitionNum); }
        }

        public string LogNum
        {
            get { return Convert.ToString(_LogNum); }
        }

        public string Miles
        {
            get { return _Miles; }
            set { _Miles = value; }
        }

        public string SummaryOutputCsvFile
        {
            get { return _SummaryOutputCsvFile; }
            set { _SummaryOutputCsvFile = value; }
        }

        /// <summary>
        /// Returns whichever reader is current, and that reader changes after
        /// GetLineCountAndFileEnd.
        /// </summary>
        public StreamReader InputCsvFile
        {
            get { return _srInputCsv; }
        }


        /// <summary>
        /// This is null unless OpenOutputFilestreams ran for an SVP run.
        /// </summary>
        public StreamWriter OutputFilteredPartialFile
        {
            get { return _swFilteredPartialOutput; }
        }

        /// <summary>
        /// These three writers exist only after OpenNewFilteredOutputFiles has been called.
        /// </summary>
        public StreamWriter CleanedDataFile
        {
            get { return _swCleanedData; }
        }

        public StreamWriter FilteredDataFile
        {
            get { return _swFilteredData; }
        }


        public StreamWriter RejectedDataFile
        {
            get { return _swRejectedData; }
        }
    }
}
