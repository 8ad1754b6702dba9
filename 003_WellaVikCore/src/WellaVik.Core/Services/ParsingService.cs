/*
 * Holds a list of CSV input file names and runs a background worker over them. A caller-supplied
 * command runs when parsing is stopped. The file index and status are readonly and fixed at
 * construction, so CurrentFileNumber always returns "1" and ParsingStatus the starting text. Start
 * launches the worker, and StopParsingAsync cancels it before running the stop command.
 */
using MvvmCross.Commands;
using WellaVik.Core.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace WellaVik.Core.Services
{
    public class ParsingService
    {
        private bool _isParsing;
        private readonly int _currentFileIdx;
        private readonly string _parsingStatus;
        private readonly string[] _csvInputFiles;
        private BackgroundWorker _FileParsingWorker;
        private readonly IMvxAsyncCommand _stopInputFileParsingAsyncCmd;

        /// <summary>
        /// The stored index is zero-based; adding 1 gives the one-based number for display.
        /// </summary>
        public string CurrentFileNumber
        {
            get { return Convert.ToString(_currentFileIdx + 1); }
        }

        public string ParsingStatus
        {
            get { return _parsingStatus; }
        }

        public string[] CsvInputFiles
        {
            get { return _csvInputFiles; }
        }

        public ParsingService(IMvxAsyncCommand StopFileParsingAsyncCommand, string[] in_CsvInputFiles)
        {
            _currentFileIdx = 0;
            _parsingStatus = "Starting File Parsing.......";
            _csvInputFiles = in_CsvInputFiles;
            _stopInputFileParsingAsyncCmd = StopFileParsingAsyncCommand;
        }

        public void Start()
        {
             StartFileParsing();
         }

        #region Background Worker

        /// <summary>
        /// Blocks the worker thread for 1.5 s, then visits each input file name in order while
        /// timing the pass with a stopwatch. It never checks for cancellation.
        /// </summary>
        private void FileParsing_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            Stopwatch watch = Stopwatch.StartNew();
            int fileCnt = _csvInputFiles.Length;
            System.Threading.Tasks.Task.Delay(1500).Wait();
            for (int i = 0; i < fileCnt; i++)
            {
                string filename = _csvInputFiles[i];
            }
            watch.Stop();
        }

        /// <summary>
        /// Runs when the worker finishes; StopFileParsing does nothing if parsing was already
        /// stopped.
        /// </summary>
        private void FileParsing_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopFileParsing();
        }

        private void FileParsing_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Each call creates a new worker and wires its handlers before starting it.
        /// </summary>
        public void StartFileParsing()
        {
            _FileParsingWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            _FileParsingWorker.DoWork += FileParsing_WorkerDoWork;
            _FileParsingWorker.ProgressChanged += FileParsing_WorkerProgressChanged;
            _FileParsingWorker.RunWorkerCompleted += FileParsing_WorkerCompleted;

            _FileParsingWorker.RunWorkerAsync();
            _isParsing = true;
        }

        public void StopFileParsing()
        {
            if (_isParsing)
            {
                _FileParsingWorker.CancelAsync();
                _isParsing = false;
            }
        }

        /// <summary>
        /// Cancellation is requested first, then the caller's stop command is awaited.
        /// </summary>
        public async System.Threading.Tasks.Task StopParsingAsync()
        {
            StopFileParsing();
            await _stopInputFileParsingAsyncCmd.ExecuteAsync(null);
        }
        #endregion
    }
}
