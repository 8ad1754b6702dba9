/*
 * Runs a background worker whose work loop does nothing except repeat until cancellation is
 * requested; Start launches it and StopFilteringData requests cancellation. The file index and
 * status text are readonly and set only in the constructor, so CurrentFileNumber always reads "1"
 * and FilterStatus always reads "Starting Filter.......". The _isFiltering flag links the two
 * calls, so cancelling happens at most once per start.
 */
using System;
using System.ComponentModel;
using MvvmCross.Commands;

namespace WellaVik.Core.Services
{
    public class DataFilterService
    {
        //------------------------------------------------------------------------------------
        // Private Class Members
        //------------------------------------------------------------------------------------
        private bool _isFiltering;
        private readonly int _currentFileIdx;
        private readonly string _filterStatus;

        private BackgroundWorker _FilterDataWorker;
        //--------------------------------------------------------------------------------
        public string CurrentFileNumber
        {
            // Converts the zero-based index to a one-based number; an index of 0 gives "1".
            get { return Convert.ToString(_currentFileIdx + 1); }
        }

        public string FilterStatus
        {
            get { return _filterStatus; }
        }
        //--------------------------------------------------------------------------------
        // DataFilterService Constructor
        //--------------------------------------------------------------------------------
        public DataFilterService()
        {
            _currentFileIdx = 0;
            _filterStatus = "Starting Filter.......";
        }
        //--------------------------------------------------------------------------------
        // Public Methods
        //--------------------------------------------------------------------------------
        public void Start()
        {
            StartFilteringData();
        }
        //--------------------------------------------------------------------------------
        // NOTE:  Using background worker for thread safety
        private void FilterData_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The loop has no sleep and re-checks CancellationPending on every turn, so it ends
            // only after CancelAsync has been called.
            do
            {
            }
            while (!_FilterDataWorker.CancellationPending);
        }
        //--------------------------------------------------------------------------------
        private void FilterData_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs when the worker finishes; if the finish came from StopFilteringData the flag is
            // already false and this call does nothing.
            StopFilteringData();
        }
        //--------------------------------------------------------------------------------
        private void FilterData_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        //--------------------------------------------------------------------------------
        public void StartFilteringData()
        {
            _FilterDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            _FilterDataWorker.DoWork += FilterData_WorkerDoWork;
            _FilterDataWorker.ProgressChanged += FilterData_WorkerProgressChanged;
            _FilterDataWorker.RunWorkerCompleted += FilterData_WorkerCompleted;

            _FilterDataWorker.RunWorkerAsync();

            // Set after the worker starts; StopFilteringData cancels only while this is true, so
            // calling it before Start does nothing.
            _isFiltering = true;
        }

        public void StopFilteringData()
        {
            if (_isFiltering)
            {
                // CancelAsync only raises CancellationPending; the work loop ends when it next
                // checks it.
                _FilterDataWorker.CancelAsync();
                _isFiltering = false;
            }
        }
    }
}
