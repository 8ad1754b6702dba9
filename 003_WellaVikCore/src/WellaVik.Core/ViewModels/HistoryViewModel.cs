/*
 * Shows history figures kept by a LogDataService: detections in the last hour and since startup,
 * battery usage and error status. Prepare sets NeedHistoryData, records the current last-hour
 * count and starts a one-second timer that animates a wait message until that count changes. It
 * also passes a refresh command to the service. The refresh awaits GetHistoryDataAsync and then
 * tells the view to re-read the figures. OK stops the service, clears NeedHistoryData, disposes
 * the timer and closes.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using WellaVik.Core.Services;
using System.Threading;
using System.Threading.Tasks;

namespace WellaVik.Core.ViewModels
{
    public class HistoryViewModel
        : MvxViewModel<LogDataService>
    {
        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(GoBack);
        /// <summary>
        /// The can-execute check blocks a second refresh while IsRetrievingHistoryData is true.
        /// Each read builds a new command, so only the instance handed to the service in Prepare is
        /// used.
        /// </summary>
        private IMvxAsyncCommand GetHistoryDataAsyncCommand => new MvxAsyncCommand(UpdateHistoryScreenDataAsync, CanExecuteReadHistoryData);

        public bool IsRetrievingHistoryData
        {
            get { return _isRetrievingHistoryData; }
            private set => SetProperty(ref _isRetrievingHistoryData, value);
        }

        /// <summary>
        /// No setter: TickTimer writes the field and raises the change itself.
        /// </summary>
        public string DetectionStatus
        {
            get
            {
                return _detectionStatus;
            }
        }

        public string RecBattUsage
        {
            get
            {
                return _logdata.RecBatteryUsage;
            }
        }

        public string DetectionsLastHour
        {
            get
            {
                return _logdata.DetectsLastHr;
            }
        }

        public string DetectionsSinceStartUp
        {
            get
            {
                return _logdata.DetectsSinceStartup;
            }
        }

        public string LogErrorStatus
        {
            get
            {
                return _logdata.RecErrorStatusDescription;
            }
        }


        private bool _isRetrievingHistoryData;
        private bool _isOddSec;
        private string _detectionStatus = "Wait";
        private string _detectsLastHrStartVal;

        private readonly IMvxNavigationService _navigationService;
        private LogDataService _logdata;

        public HistoryViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(LogDataService logDataService)
        {
            _logdata = logDataService;
            _logdata.NeedHistoryData = true;   // If history is coming, it will be triggered so
            //  we aren't loading detections from the file from startup unless at least the History screen is activated
            _detectsLastHrStartVal = _logdata.DetectsLastHr;  // initialize the old detections# to current

            // The first tick comes 1.4 s after Prepare. The callback runs on a thread-pool thread,
            // not the UI thread.
            timer = new Timer(TickTimer, null, 1400, 1000);  // Every 1000msecs, run this timer loop on the secs

            _logdata.StartHistoryService(GetHistoryDataAsyncCommand);
        }

        private bool CanExecuteReadHistoryData()
        {
            if (!IsRetrievingHistoryData)
                return true;
            return false;
        }

        private async Task GoBack()
        {
            // The service is stopped first; then NeedHistoryData is cleared, the timer disposed
            // and the view closed.
            await _logdata.StopHistoryServiceAsync();
            _logdata.NeedHistoryData = false;      // Stop constantly reading the history file now
            timer.Dispose();
            await _navigationService.Close(this);
        }

        private Timer timer;
        /// <summary>
        /// While the last-hour count still equals the value captured in Prepare, the status
        /// alternates between "Wait" and "Wait..." each tick. Once it differs, for example "12"
        /// becoming "13", the status is blank. The start value is never updated, so the status
        /// stays blank unless the count returns to it.
        /// </summary>
        private void TickTimer(object state)
        {
            if (_logdata.DetectsLastHr == _detectsLastHrStartVal)
            {
                if (_isOddSec)
                {
                    _detectionStatus = "Wait";
                    _isOddSec = false;
                }
                else
                {
                    _isOddSec = true;
                    _detectionStatus = "Wait...";
                }
            }
            else
            {
                _detectionStatus = "";
            }

            RaisePropertyChanged(() => DetectionStatus);
            // Blocks the thread-pool thread for half of each one-second tick.
            Thread.Sleep(500);
        }

        private async Task UpdateHistoryScreenDataAsync()
        {
            // Marks the refresh as busy so the command's can-execute check refuses a new run until
            // this one finishes.
            IsRetrievingHistoryData = true;

            await _logdata.GetHistoryDataAsync();

            await RaisePropertyChanged(() => DetectionsLastHour);      // update GUI
            await RaisePropertyChanged(() => DetectionsSinceStartUp);
            await RaisePropertyChanged("LogDetectionsFiltered");
            await RaisePropertyChanged(() => LogErrorStatus);
            await RaisePropertyChanged(() => RecBattUsage);

            IsRetrievingHistoryData = false;
        }
    }
}
