/*
 * Buffers tag detections in memory and writes them as CSV rows to a log file that is replaced
 * every hour or every day. The constructor loads the on/off, hourly and GPS settings from
 * IxvotiaRegistryParams and starts a background worker at once. LogFileInit opens the file and
 * writes its header, and UpdateLogBuffer adds rows. Every 15 s the worker flushes the rows unless
 * IsWritingLogBuffer is set, and opens a new file when the hour or day changes. CloseLogFile
 * flushes the rows, stops the worker and writes an end line.
 */
using WellaVik.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace WellaVik.Core.Services
{
    public class LogFileService
    {
        private bool _isAppendingGpsData;
        private bool _isClockRunning;
        /// <summary>
        /// True only between a successful open in LogFileInit and the next close;
        /// WriteLineDataToLogFile and StopReading check it before using the writer.
        /// </summary>
        private bool _isFileOpen;
        private bool _hasError;
        private readonly bool _hourlyLogFiles;
        private readonly bool _isUsingLogFile;
        /// <summary>
        /// While true, the worker's 15 s pass skips flushing so rows can be added without being
        /// written mid-batch.
        /// </summary>
        private bool _isWritingLogBuffer;
        private bool _isWritingLogFile;
        /// <summary>
        /// Day and hour at the last file open, compared by the worker to decide when to start a new
        /// file.
        /// </summary>
        private int _oldDay;
        private int _oldHr;
        private readonly string _dspVer ;
        private string _errorMessage;
        private readonly string _serialNum;
        private FileStream _fsLogData;
        private BackgroundWorker _CheckForFileData_Worker;
        private string _csvLogFile = "";
        private string _csvLogFileShort = "";
        /// <summary>
        /// The constructor overwrites this with its recModelVer argument.
        /// </summary>
        private readonly string _recModelAndVersion = "SR3000 Series Receiver";
        private StreamWriter _wLogData;
        /// <summary>
        /// Rows added by UpdateLogBuffer are written and cleared on the worker thread;
        /// List&lt;T&gt; does no locking itself.
        /// </summary>
        public List<IxvotiaTagDetectionLine> LineData;

        public bool HasError
        {
            get { return _hasError; }
        }

        public bool IsAppendingGpsData
        {
            get { return _isAppendingGpsData; }
            set { _isAppendingGpsData = value; }
        }

        public bool IsLoggingHourlyLogFiles
        {
            get { return _hourlyLogFiles; }
        }

        public bool IsUsingLogFiles
        {
            get { return _isUsingLogFile; }
        }

        public bool IsWritingLogBuffer
        {
            get { return _isWritingLogBuffer; }
            set { _isWritingLogBuffer = value; }
        }

        public bool IsWritingLogFile
        {
            get { return _isWritingLogFile; }
            set { _isWritingLogFile = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }

        public string LogFile
        {
            get { return _csvLogFile; }
        }

        /// <summary>
        /// The flush worker starts before any file is open; until LogFileInit succeeds, its flush
        /// passes return early because _isFileOpen is false.
        /// </summary>
        public LogFileService(string serialNum, string dspVer, string recModelVer)
        {
            _hasError = false;
            _oldDay = DateTime.Now.Day;
            _oldHr = DateTime.Now.Hour;
            LineData = new List<IxvotiaTagDetectionLine>();

            IxvotiaRegistryParams regParams = new IxvotiaRegistryParams();
            regParams.LoadLogFileParams();
            regParams.LoadGpsParams();

            _hourlyLogFiles = regParams.IsHourlyLogActive;
            _isUsingLogFile = regParams.IsUsingLogFile;
            _isAppendingGpsData = regParams.IsGpsLogActive;

            _serialNum = serialNum;
            _dspVer = dspVer;
            _recModelAndVersion = recModelVer;

            StartReading();
        }

        public void CloseLogFile()
        {
            WriteLineDataToLogFile();
            StopReading();
        }

        public bool LogFileInit()
        {
            try
            {
                // With log files disabled, nothing is opened and false is returned without setting
                // an error.
                if (!_isUsingLogFile)
                {
                    return false;
                }

                // Resetting the stored day and hour here stops the worker from starting another
                // new file in the same hour or day.
                _oldDay = DateTime.Now.Day;
                _oldHr = DateTime.Now.Hour;

                if (_hourlyLogFiles)
                {
                    // Both branches differ only in the time-stamp resolution passed to the
                    // file-name builder, together with the GPS flag.
                    _csvLogFile = IxvotiaTextFile.CreateLogFile(@"c:\Contoso Instruments\IXVOTIA Trident Receiver\Log\", _serialNum, TimeStampResolutionE.Hour, IsAppendingGpsData);
                }
                else
                {
                    _csvLogFile = IxvotiaTextFile.CreateLogFile(@"c:\Contoso Instruments\IXVOTIA Trident Receiver\Log\", _serialNum, TimeStampResolutionE.Day, IsAppendingGpsData);
                }

                String[] param = _csvLogFile.Split(new char[] { '\\' });
                // If the returned path is the fixed directory plus a file name, splitting on
                // backslashes gives the drive, two folders, Log and the name, so index 4 is the
                // bare file name.
                _csvLogFileShort = param[4];

                // Append mode adds to an existing file of the same name instead of overwriting it,
                // so a reopened file gets a second header block.
                _fsLogData = new FileStream(_csvLogFile, FileMode.Append);
                _wLogData = new StreamWriter(_fsLogData);
                _isFileOpen = true;

                _wLogData.WriteLine("Site Name: PC,Log,File");
                _wLogData.WriteLine("PC Log File: " + _csvLogFile);
                _wLogData.WriteLine("Serial Number: " + _serialNum);
                _wLogData.WriteLine("IXVOTIA Acoustics Trident " + _recModelAndVersion);
                _wLogData.WriteLine("");
                _wLogData.WriteLine("DSP v" + _dspVer);
                _wLogData.WriteLine("File Format Version: 2.0");

                var date = DateTime.Now.ToString("MM/dd/yyyy");
                var time = DateTime.Now.ToString("HH:mm:ss");
                _wLogData.WriteLine("File Start: " + date + " " + time);
                _wLogData.WriteLine();


                _wLogData.Write("Internal, SiteName,,, DateTime, TagCode, Tilt, VBatt, Temp, Pressure, SigStr, Bit Period, Threshold");

                // GPS column names are added only when GPS is on, matching the extra values that
                // WriteLineDataToLogFile writes under the same flag.
                if (_isAppendingGpsData)
                {
                    _wLogData.Write(", Latitude, Longitude, Time GPS Retrieved");
                }

                _wLogData.WriteLine();
                _wLogData.WriteLine();
            }

            catch (Exception x)
            {
                _errorMessage = "Error Log File Init 40: " + x.Message;
                _hasError = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the requested GPS flag differs from the current one, the open file is ended and a
        /// new one is opened with the new flag, so GPS and non-GPS rows go to separate files. The
        /// detection itself is only buffered here.
        /// </summary>
        public void UpdateLogBuffer(IxvotiaDetection tagDetect, IxvotiaSensorData recData, bool isAppendingGpsData)
        {
            if(IsAppendingGpsData != isAppendingGpsData)
            {
                _wLogData.WriteLine("File End: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
                _isFileOpen = false;

                _wLogData.Close();
                _fsLogData.Close();

                _wLogData.Dispose();
                _fsLogData.Dispose();

              
                IsAppendingGpsData = isAppendingGpsData;

                LogFileInit();

            }

            IxvotiaTagDetectionLine detResult = new IxvotiaTagDetectionLine()
            {
                Internal = _csvLogFileShort,
                SiteName = "PC,Log,File",
                Misc = "N/A",
                DateTime = tagDetect.Time,
                TagCode = "G72" + tagDetect.Code + tagDetect.Crc,
                BatteryVoltage = recData.VBatt,
                Temperature = recData.Temp,
                SignalStrength = tagDetect.Sig,
                Threshold = tagDetect.Thres,
                Frequency = tagDetect.Freq,
                Tilt = recData.Tilt,
                Pressure = recData.Pressure,
                Latitude = tagDetect.Lat,
                Longitude = tagDetect.Long,
                TimeGpsRetrieved = tagDetect.AcqTime,
            } ;

            LineData.Add(detResult);
        }

        /// <summary>
        /// Writes each buffered row as comma-separated text and then clears the buffer. With no
        /// open file it returns early and keeps the rows for a later pass. An exception is stored
        /// in _errorMessage, and the writing flag is cleared either way.
        /// </summary>
        public void WriteLineDataToLogFile()
        {
            try
            {
                // The count is taken once, so the loop writes only the rows present at that
                // moment.
                int recCnt = LineData.Count;

                if(!_isFileOpen)
                {
                    return;
                }

                _isWritingLogFile = true;
                for (int i = 0; i < recCnt; i++)
                {
                    var tagData = LineData[i];
                    _wLogData.Write(tagData.Internal + ", " + tagData.SiteName + ", " + tagData.DateTime + ", " + tagData.TagCode + ", ");
                    _wLogData.Write(tagData.Tilt + ", " + tagData.BatteryVoltage + ", " + tagData.Temperature + ", " + tagData.Pressure + ", ");
                    _wLogData.Write(tagData.SignalStrength + ", " + tagData.Frequency + ", " + tagData.Threshold);

                    if (IsAppendingGpsData)
                    {
                        _wLogData.Write(", " + tagData.Latitude + ", " +
                                        tagData.Longitude + ", " + tagData.TimeGpsRetrieved);
                    }

                    _wLogData.WriteLine();
                }

                LineData.Clear();
            }
            catch(Exception x)
            {
                _errorMessage = x.Message;
            }

            _isWritingLogFile = false;
        }

        #region BackgroundWorker

        /// <summary>
        /// Each pass sleeps 15 s, flushes unless buffering is flagged, then checks for a new
        /// period. In hourly mode a changed hour ends the file and opens a new one; otherwise a
        /// changed day does. For example, with _oldHr 9, a pass at 10:00:12 reopens the file and
        /// LogFileInit sets _oldHr to 10. Cancellation is checked only after a full pass, so the
        /// loop can run up to about 15 s after a stop request.
        /// </summary>
        private void WriteDataToFile_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
              do
             {
                Thread.Sleep(15000);

                var day = DateTime.Now.Day;
                var hr = DateTime.Now.Hour;

                if (!_isWritingLogBuffer)
                {
                    WriteLineDataToLogFile();
                }

                if (IsLoggingHourlyLogFiles)
                {
                    if (hr != _oldHr)
                    {
                        if (_wLogData != null)
                        {
                            _wLogData.WriteLine("File End: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
                            _isFileOpen = false;

                            _wLogData.Close();
                            _fsLogData.Close();

                            _wLogData.Dispose();
                            _fsLogData.Dispose();
                        }

                        LogFileInit();
                    }
                }
                 else if (day != _oldDay && _oldDay != 0)
                {
                    if (_wLogData != null)
                    {
                        _wLogData.WriteLine("File End: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
                        _isFileOpen = false;

                        _wLogData.Close();
                        _fsLogData.Close();

                        _wLogData.Dispose();
                        _fsLogData.Dispose();
                    }

                    LogFileInit();
                }

            } while (!_CheckForFileData_Worker.CancellationPending);
        }

        /// <summary>
        /// Runs when the loop ends; _isClockRunning is already false by then, so StopReading does
        /// nothing further.
        /// </summary>
        private void CheckForFileData_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            StopReading();
        }

        public void StartReading()
        {
            _CheckForFileData_Worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            _CheckForFileData_Worker.DoWork += WriteDataToFile_WorkerDoWork;
            _CheckForFileData_Worker.RunWorkerCompleted += CheckForFileData_WorkerCompleted;
            _CheckForFileData_Worker.RunWorkerAsync();
            _isClockRunning = true;
        }

        /// <summary>
        /// Requests cancellation and, if a file is open, writes a File End line with the short date
        /// and time, then closes the writer and the stream. It does not flush buffered rows, which
        /// is why CloseLogFile flushes first.
        /// </summary>
        public void StopReading()
        {
            if (_isClockRunning)
            {
                _CheckForFileData_Worker.CancelAsync();
                _isClockRunning = false;

                if (_isFileOpen)
                {
                    _wLogData.WriteLine("File End: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
                    _isFileOpen = false;
                    _wLogData.Close();
                    _fsLogData.Close();

                    _wLogData.Dispose();
                    _fsLogData.Dispose();
                }
            }
        }
        #endregion
    }
}
