/*
 * Shows live sensor readings from a LogDataService while the page is open, turning temperature,
 * voltage and tilt into gauge needle angles from -90 to 90. Prepare marks sensor data as needed
 * and starts a one-second timer that blinks a "Wait" status while the receiver time is unknown. It
 * also sets the voltage gauge range from the firmware version and hands the service a command to
 * call for updates. That command fetches data and raises change notifications; the angles are
 * recalculated inside the string getters when the view reads them. GoBack undoes these steps in
 * reverse before closing.
 */
namespace WellaVik.Core.ViewModels
{
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using WellaVik.Core.Services;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines the <see cref="SensorStatusViewModel" />.
    /// </summary>
    public class SensorStatusViewModel : MvxViewModel<LogDataService>
    {
        private bool _isRetrievingSensorData = false;

        /// <summary>
        /// Gauge range in hundredths of a volt; Prepare overwrites both values according to the
        /// firmware version.
        /// </summary>
        int _maxGaugeVoltage = 332;
        int _minGaugeVoltage = 150;

        /// <summary>
        /// Flips on each timer tick so the status alternates between "Wait" and "Wait...".
        /// </summary>
        private bool _isOddSec = false;

        private string _sensorStatus = "Wait";

        private int _angleTemperature = 0;
        private int _angleTilt = 0;
        private int _angleVoltage = 0;

        private readonly IMvxNavigationService _navigationService;
        private LogDataService _logdata = null;

        /// <summary>
        /// Defines the timer.
        /// </summary>
        private Timer timer;

        public IMvxAsyncCommand OkAsyncCommand => new MvxAsyncCommand(GoBack);
        /// <summary>
        /// CanExecuteReadSensorData reports false while an update is running, so overlapping
        /// updates are not started through this command.
        /// </summary>
        private IMvxAsyncCommand GetSensorDataAsyncCommand => new MvxAsyncCommand(UpdateSensorScreenDataAsync, CanExecuteReadSensorData);

        public bool IsRetrievingSensorData
        {
            get => _isRetrievingSensorData;
            private set => SetProperty(ref _isRetrievingSensorData, value);
        }

        public int VoltageAngle
        {
            get => _angleVoltage;
            private set => SetProperty(ref _angleVoltage, value);
        }

        public int TemperatureAngle
        {
            get => _angleTemperature;
            private set => SetProperty(ref _angleTemperature, value);
        }

        public int TiltAngle
        {
            get => _angleTilt;
            private set => SetProperty(ref _angleTilt, value);
        }

        public string RecDate { get { return this._logdata.RecDate; } }

        public string RecFirmwareVer { get { return this._logdata.RecFirmwareVer; } }

        public string RecPressure { get { return this._logdata.RecPressure; } }

        public string RecTime { get { return this._logdata.RecTime; } }

        public string RecTemperature
        {
            get
            {
                double maxTemp = 40;
                double minTemp = 0;
                // With a 0 to 40 °C range, the midpoint is 20 and the coefficient is 90/20 = 4.5
                // degrees per °C. Examples: 30 °C gives 90 - (int)(4.5 × 10) = 45, and 10 °C gives
                // -45. Readings of 0 or below give -90, and readings above 40 give 90. Exactly 20
                // or exactly 40 matches no branch, so the previous angle stays.
                double medTemp = maxTemp - (maxTemp - minTemp) / 2;
                double tempDegC = Convert.ToDouble(this._logdata.RecTemperature);
                double angleCoefficient = 90 / (maxTemp - medTemp);

                if (tempDegC > medTemp && tempDegC < maxTemp)
                {
                    TemperatureAngle = 90 - (int)(angleCoefficient * (maxTemp - tempDegC));
                }
                else if (tempDegC <= minTemp)
                {
                    TemperatureAngle = -90;
                }
                else if (tempDegC < medTemp)
                {
                    TemperatureAngle = (int)(angleCoefficient * (medTemp - tempDegC) * -1);
                }
                else if (tempDegC > maxTemp)
                {
                    TemperatureAngle = 90;
                }
                RaisePropertyChanged(() => TemperatureAngle);

                // The receiver usually records "TMP999.9" when the recorder is turned off
                // and cannot obtain the temperature, so it is reported as an error.
                if (this._logdata.RecTemperature.Contains("99.9"))
                {
                    return "Error";
                }
                return this._logdata.RecTemperature;
            }
        }

        public string RecTilt
        {
            get
            {
                try
                {
                    // Tilt text containing "N", or text that Convert.ToInt32 rejects, gives an
                    // angle of 0; otherwise the number is used as the angle directly. The field is
                    // set without SetProperty, so TiltAngle is raised by hand below.
                    if (!this._logdata.RecTilt.Contains("N"))
                    {
                        _angleTilt = Convert.ToInt32(this._logdata.RecTilt);
                    }
                    else
                    {
                        _angleTilt = 0;
                    }
                }
                catch (Exception)
                {
                    _angleTilt = 0;
                }
                RaisePropertyChanged(() => TiltAngle);
                return this._logdata.RecTilt;
            }
        }

        public string RecVoltage
        {
            get
            {
                // The voltage is scaled to whole hundredths. Example with the "3001" range of 0 to
                // 362: the midpoint is 362 - 181 = 181 and the coefficient is 90/181 ≈ 0.497. A
                // reading of "3.30" becomes 330, which is above the midpoint, so the angle is 90 -
                // (int)(0.497 × 32) = 75. With the 0 to 1200 range, the midpoint is 600 and the
                // coefficient is 0.15.
                int medGaugeVoltage = _maxGaugeVoltage - (_maxGaugeVoltage - _minGaugeVoltage) / 2;
                int recVoltage = (int)(Convert.ToDouble(this._logdata.RecVoltage) * 100);
                double angleCoefficient = 90.0 / (_maxGaugeVoltage - medGaugeVoltage);

                if (recVoltage >= _maxGaugeVoltage)
                {
                    VoltageAngle = 90;
                }
                else if (recVoltage <= _minGaugeVoltage)
                {
                    VoltageAngle = -90;
                }
                else if (recVoltage > medGaugeVoltage)
                {
                    VoltageAngle = 90 - (int)(angleCoefficient * (_maxGaugeVoltage - recVoltage));
                }
                else
                {
                    VoltageAngle = (int)(angleCoefficient * (medGaugeVoltage - recVoltage) * -1);
                }
                RaisePropertyChanged(() => VoltageAngle);
                return this._logdata.RecVoltage;
            }
        }

        public string SensorStatus
        {
            get { return _sensorStatus; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SensorStatusViewModel"/> class.
        /// </summary>
        /// <param name="navigationService">The navigationService<see cref="IMvxNavigationService"/>.</param>
        public SensorStatusViewModel(IMvxNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public override void Prepare(LogDataService logdata)
        {
            _logdata = logdata;
            // Tells the service that sensor data is wanted before the timer and the update command
            // start; GoBack clears this flag.
            _logdata.NeedSensorData = true;
            // start a timer at 1.4 seconds on 1 second intervals
            timer = new Timer(this.TickTimer, null, 1400, 1000);

            // Firmware containing "3001" uses a 0 to 3.62 V gauge, and all other firmware uses 0
            // to 12.00 V. The timer is already running at this point, but it only touches
            // SensorStatus.
            if (logdata.RecFirmwareVer.Contains("3001"))
            {
                _maxGaugeVoltage = 362;
                _minGaugeVoltage = 0;
            }
            else
            {
                _maxGaugeVoltage = 1200;
                _minGaugeVoltage = 0;
            }
            // The service keeps this command and calls it to refresh the page.
            _logdata.StartSensorService(GetSensorDataAsyncCommand);
        }

        /// <summary>
        /// The CanExecuteReadSensorData.
        /// </summary>
        /// <returns><see cref="bool"/>.</returns>
        private bool CanExecuteReadSensorData()
        {
            if (!IsRetrievingSensorData) { return true; }
            return false;
        }

        /// <summary>
        /// Method to back out of the Get Sensor Data Page.
        /// </summary>
        /// <returns><see cref="Task"/>.</returns>
        private async Task GoBack()
        {
            // Teardown runs in reverse order of Prepare: clear the flag, stop the timer, await the
            // service stop, then close the page.
            _logdata.NeedSensorData = false;
            timer?.Dispose();
            await _logdata.StopSensorServiceAsync();
            await _navigationService.Close(this);
        }

        /// <summary>
        /// Runs on a timer thread every second. While the receiver time contains "?", the status
        /// alternates between "Wait" and "Wait..." on successive ticks; once a real time arrives,
        /// the status is cleared. The field is set directly, so the notification is raised by hand.
        /// </summary>
        private void TickTimer(object state)
        {
            if (_logdata.RecTime.Contains("?"))
            {
                if (_isOddSec)
                {
                    _sensorStatus = "Wait";
                    _isOddSec = false;
                }
                else
                {
                    _isOddSec = true;
                    _sensorStatus = "Wait...";
                }
            }
            else
            {
                _sensorStatus = "";
            }
            RaisePropertyChanged(() => SensorStatus);

            Thread.Sleep(500);
        }

        /// <summary>
        /// Method to load the data on the page.
        /// </summary>
        /// <returns><see cref="Task"/>.</returns>
        private async Task UpdateSensorScreenDataAsync()
        {
            // Set through the property so its notification fires, and CanExecuteReadSensorData
            // reports false until the flag is cleared at the end.
            IsRetrievingSensorData = true;
            await _logdata.GetSensorDataAsync();
            await RaisePropertyChanged("RecBattUsage");
            await RaisePropertyChanged(() => RecDate);
            await RaisePropertyChanged("RecDateTime");

            await RaisePropertyChanged(() => RecPressure);
            // Raising these three makes the view read their getters, which is where the gauge
            // angles are recalculated.
            await RaisePropertyChanged(() => RecTemperature);
            await RaisePropertyChanged(() => RecTilt);
            await RaisePropertyChanged(() => RecTime);
            await RaisePropertyChanged(() => RecVoltage);
            await RaisePropertyChanged("RecFirmwareVer");

            IsRetrievingSensorData = false;
        }
    }
}
