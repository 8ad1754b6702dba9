/*
 * Tracks how long a logging session has run. The constructor starts a background worker that
 * records the start time as "MM/dd/yy HH:mm:ss" and refreshes an elapsed-time string about every
 * 250 ms until cancelled. LogStatus is plain settable text that starts as "Initializing".
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace WellaVik.Core.Services
{
    class LogMessageService
    {
        private bool _isLogging;
        private string _logElapsedTime;
        private string _logStartTime;
        private string _logStatus;
        private BackgroundWorker _loadLogUserMessagesDataWorker;

        public string LogElapsedTime
        {
            get { return _logElapsedTime;  }
        }

        public string LogStartTime
        {
            get { return _logStartTime; }
        }

        public string LogStatus
        {
            get { return _logStatus; }
            set { _logStatus = value; }
        }

        public LogMessageService()
        {
            _logStatus = "Initializing";
            StartLogMessageTask();
        }

        #region Backgroundworker

        /// <summary>
        /// The start time is captured once when the worker begins. Each pass rebuilds a TimeSpan
        /// from whole days, hours, minutes and seconds, dropping milliseconds, and formats it with
        /// "g". For example, 1 h 2 min 3.7 s gives "1:02:03", and 1 day 2 h 3 min 4 s gives
        /// "1:2:03:04".
        /// </summary>
        private void LogMessaging_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            
                string date;
                string time;
                DateTime start = DateTime.Now;

                date = DateTime.Now.ToString("MM/dd/yy");
                time = DateTime.Now.ToString("HH:mm:ss");

                _logStartTime = date + " " + time;

                TimeSpan timeElapsed;

                   try
                {
                    while (true)
                    {
                        try
                        {
                            var timeDif = DateTime.Now - start;
                            timeElapsed = new TimeSpan(timeDif.Days, timeDif.Hours, timeDif.Minutes, timeDif.Seconds);
                            _logElapsedTime = timeElapsed.ToString("g");

                            if (_loadLogUserMessagesDataWorker.CancellationPending)
                            {
                                break;
                            }
                        }
                            catch(Exception)
                        {
                            _loadLogUserMessagesDataWorker.CancelAsync();
                        }

                        if (_loadLogUserMessagesDataWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        Thread.Sleep(250);
                    }
                }
                catch(Exception)
                {
                    return;
                }

            return;
        }

        private void LoadLogUserMsgs_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
           // Runs once the loop has returned; _isLogging is already false after a normal stop, so
           // this only requests cancellation when the loop ended some other way.
           StopLogMessageTask();
        }

        private void LoadLogUserMsgs_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
           var clockTime = ((Tuple<TimeSpan, string>)e.UserState).Item1;
            _logElapsedTime = clockTime.ToString("g");
        }

        public void StartLogMessageTask()
        {
            _loadLogUserMessagesDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            _loadLogUserMessagesDataWorker.DoWork += LogMessaging_WorkerDoWork;
            _loadLogUserMessagesDataWorker.ProgressChanged += LoadLogUserMsgs_WorkerProgressChanged;
            _loadLogUserMessagesDataWorker.RunWorkerCompleted += LoadLogUserMsgs_WorkerCompleted;

            _loadLogUserMessagesDataWorker.RunWorkerAsync();
            _isLogging = true;
        }

        /// <summary>
        /// Only requests cancellation; the loop sees it within one 250 ms sleep.
        /// </summary>
        public void StopLogMessageTask()
        {
            if (_isLogging)
            {
                _loadLogUserMessagesDataWorker.CancelAsync();
                _isLogging = false;
            }
        }

        #endregion
    }
}
