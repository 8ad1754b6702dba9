/*
 * Monitors an optional GPS serial link through a terminal object and exposes its position,
 * acquisition time and error text as display strings. The full constructor stores the commands and
 * the shared port settings and starts a worker at once; every 750 ms the worker creates the
 * terminal when IsUsingGps turns on, closes it when it turns off, and while it is open starts the
 * get-data command and updates the error flag. IsGpsFunOpen on the settings object records whether
 * the terminal is open, and the properties use it to choose between live values, "No Data" and
 * "N/A". StopGpsDataMonitor cancels the worker and runs the stop command.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

using MvvmCross.Commands;

using WellaVik.Core.Models;

namespace WellaVik.Core.Services
{

    // Class: GpsSerialInputService

    public class GpsSerialInputService
    {

        //------------------------------------------------------------------------------
        public GpsSerialInputService(
            IMvxAsyncCommand GetGpsDataAsyncCommand,
            IMvxAsyncCommand StartGpsDataMonitorAsyncCommand,
            IMvxAsyncCommand StopGpsDataMonitorAsyncCommand,
            IxvotiaReceiverGpsRetrieval gpsPortConnectInfo
            )
        {
            _getGpsDataAsyncCmd = GetGpsDataAsyncCommand;
            _stopGpsDataMonitorAsyncCmd = StopGpsDataMonitorAsyncCommand;
            // The settings object is shared: the worker writes IsGpsFunOpen on it, and the
            // properties read it.
            _gpsPortConnectInfo = gpsPortConnectInfo;

            // NOTE:  Start Th monitoring of the data port
            StartGpsDataMonitor();
        }
        //------------------------------------------------------------------------------
        public GpsSerialInputService()
        {
            // This form starts no worker and sets no port settings or commands.
            _isGpsLogging = false;
        }
        //------------------------------------------------------------------------------
        public async Task GetGpsDataAsync()
        {
            // Forwards to the terminal that the worker creates once GPS is switched on.
            await _pySerialGpsPortTerminal.GetGpsDataAsync();
        }
        //------------------------------------------------------------------------------
        // NOTE:  Clear the terminal buffer
        public async Task RefreshAsync()
        {
            await _pySerialGpsPortTerminal.ClearTerminalBufferAsync();
        }
        //------------------------------------------------------------------------------
        public async Task StopLoggingAsync()
        {
            // The null check lets this run even if the worker never created a terminal; a 5 ms
            // delay follows either way.
            if (_pySerialGpsPortTerminal != null)
                await _pySerialGpsPortTerminal.CloseGpsPortAsync();
            await Task.Delay(5);
        }
        //------------------------------------------------------------------------------
        // NOTE:  Using background worker for thread safety
        private void ReadGpsData_WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // An initial 500 ms wait plus 750 ms per pass puts the first check about 1.25 s after
            // the start.
            Thread.Sleep(500);
            do
            {
                Thread.Sleep(750);
                // Switching GPS on creates a terminal with the baud rate and COM port from the
                // settings and marks it open; while it is already open no new terminal is made.
                if (_gpsPortConnectInfo.IsUsingGps)
                {
                    if (!_gpsPortConnectInfo.IsGpsFunOpen)
                    {
                        _pySerialGpsPortTerminal = new WellaVik.Core.PythonWrapperClasses.IxvotiaPySerialPortGps(_gpsPortConnectInfo.BaudRate, _gpsPortConnectInfo.ComPort);
                        _gpsPortConnectInfo.IsGpsFunOpen = true;
                    }
                }
                // Switching GPS off closes the port and clears the open flag; the terminal object
                // is kept, so GpsAdditionalInfo and GpsErr can still read its error text.
                if (!_gpsPortConnectInfo.IsUsingGps)
                {
                    if (_gpsPortConnectInfo.IsGpsFunOpen)
                    {
                        _pySerialGpsPortTerminal.CloseGpsPortAsync();
                        _gpsPortConnectInfo.IsGpsFunOpen = false;
                    }
                }

                if (_gpsPortConnectInfo.IsGpsFunOpen)
                {
                    // Fetch the GPS data
                    _getGpsDataAsyncCmd.ExecuteAsync();

                    // An error is flagged when the terminal is not connected or has any non-empty
                    // error text; otherwise the terminal's own error flag is used.
                    if (!_pySerialGpsPortTerminal.IsConnected || _pySerialGpsPortTerminal.ErrorStatus != "")
                    {
                        _isGpsError = true;
                    }
                    else
                    {
                        _isGpsError = _pySerialGpsPortTerminal.IsGpsError;
                    }
                }

            } while (!_ReadGpsDataWorker.CancellationPending);
        }
        //==================================================================
        private void ReadGpsData_WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Completion also runs StopGpsDataMonitor, which executes the stop command.
            StopGpsDataMonitor();
        }
        //--------------------------------------------------------------------------------
        private void ReadGpsData_WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }
    	//==================================================================
        public void StartGpsDataMonitor()
        {
            _ReadGpsDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            _ReadGpsDataWorker.DoWork += ReadGpsData_WorkerDoWork;
            _ReadGpsDataWorker.ProgressChanged += ReadGpsData_WorkerProgressChanged;
            _ReadGpsDataWorker.RunWorkerCompleted += ReadGpsData_WorkerCompleted;

            _ReadGpsDataWorker.RunWorkerAsync();
            _isGpsLogging = true;

        }
        //--------------------------------------------------------------------------------
        public void StopGpsDataMonitor()
        {
            // Cancels only while logging, but the stop command runs on every call.
            if (_isGpsLogging)
            {
                _ReadGpsDataWorker.CancelAsync();
                _isGpsLogging = false;
            }
            _stopGpsDataMonitorAsyncCmd.ExecuteAsync();
        }

        //------------------------------------------------------------------------------------
        // Private Class Members
        //------------------------------------------------------------------------------------
        private bool _needGpsData = false;
        private bool _isGpsError = false;
        private bool _isGpsLogging = false;

        private BackgroundWorker _ReadGpsDataWorker;
        private readonly IMvxAsyncCommand _getGpsDataAsyncCmd;
        private readonly IMvxAsyncCommand _stopGpsDataMonitorAsyncCmd;
        private readonly IxvotiaReceiverGpsRetrieval _gpsPortConnectInfo;
        private WellaVik.Core.PythonWrapperClasses.IxvotiaPySerialPortGps _pySerialGpsPortTerminal;
        //------------------------------------------------------------------------------------
        // Public class properties
        //------------------------------------------------------------------------------------
        public bool NeedGpsData
        {
            get { return _needGpsData; }
            set { _needGpsData = value; }
        }

        public bool IsUsingGps
        {
            get { return _gpsPortConnectInfo.IsUsingGps; }
        }

        public bool IsGpsLogging
        {
            get { return _isGpsLogging; }
        }

        public bool IsGpsErr
        {
            get { return _isGpsError; }
        }

        public bool GpsConnected
        {
            // The && evaluates IsGpsFunOpen first, so the terminal is read only while GPS is open.
            get { return _gpsPortConnectInfo.IsGpsFunOpen && _pySerialGpsPortTerminal.IsConnected; }
        }

        public string GpsAcqTime
        {
            get {
                {
                    // Three results: open and connected gives AcqTime, open but not connected
                    // gives "No Data", and closed gives "N/A".
                    if (_gpsPortConnectInfo.IsGpsFunOpen)
                    {
                        if (!_pySerialGpsPortTerminal.IsConnected)
                        {
                            return "No Data";
                        }

                        return _pySerialGpsPortTerminal.AcqTime;
                    }

                    // Return N/A if no GPS connected
                    return "N/A";
                }
            }
        }

        public string GpsBaudRate
        {
            get { return _gpsPortConnectInfo.BaudRate; }
        }

        public string GpsAdditionalInfo
        {
            get
            {
                // Empty unless a terminal exists and its error text matches. Contains is
                // case-sensitive, so "Failed to start GPS function" matches the first test only
                // while the error flag is set and never matches "Function"; both tests give the
                // same path text.
                string addMsg = "";
                if (_pySerialGpsPortTerminal != null)
                {
                    if ((_isGpsError) && (_pySerialGpsPortTerminal.ErrorStatus.Contains("Failed to start GPS function")))
                    {
                        addMsg = "paths: " + _pySerialGpsPortTerminal.PyScriptPath + ", " + _pySerialGpsPortTerminal.PythonPath;
                    }
                    if (_pySerialGpsPortTerminal.ErrorStatus.Contains("Function"))
                    {
                        addMsg = "paths: " + _pySerialGpsPortTerminal.PyScriptPath + ", " + _pySerialGpsPortTerminal.PythonPath;
                    }
                }

                return addMsg;
            }
        }

        public string GpsErr
        {
            get
            {
                string errMsg = "";
                // While GPS is open: with the error flag set and no connection, text containing
                // "Fail" is returned as is and other text such as "timeout" becomes "Not
                // connecting timeout"; without the error flag a missing connection gives "Not
                // connected", otherwise the terminal's error text is returned.
                if (_gpsPortConnectInfo.IsGpsFunOpen)
                {
                    if ((_isGpsError) && (!_pySerialGpsPortTerminal.IsConnected))
                    {
                        if (_pySerialGpsPortTerminal.ErrorStatus.Contains("Fail")) return _pySerialGpsPortTerminal.ErrorStatus;
                        return "Not connecting " + _pySerialGpsPortTerminal.ErrorStatus;
                    }

                    if (!_pySerialGpsPortTerminal.IsConnected)
                    {
                        return "Not connected";
                    }

                    return _pySerialGpsPortTerminal.ErrorStatus;
                }

                // No COM port specified
                if (_isGpsError)
                {
                    // With GPS closed the text always ends with "Functionality closed."; an error
                    // flag and terminal error "X" give "Error: X, Functionality closed.".
                    errMsg = "Error: ";

                    if (_pySerialGpsPortTerminal != null)
                        if (_pySerialGpsPortTerminal.ErrorStatus != null)
                            errMsg = errMsg + _pySerialGpsPortTerminal.ErrorStatus + ", ";
                }

                errMsg = errMsg + "Functionality closed.";

                return errMsg;
            }
        }


        public string GpsPort
        {
            get { return _gpsPortConnectInfo.ComPort; }
        }

        public string Latitude
        {
            get {
                // Same three results as GpsAcqTime: the live latitude, "No Data" when not
                // connected, or "N/A" when GPS is closed.
                if (_gpsPortConnectInfo.IsGpsFunOpen)
                {
                    if (!_pySerialGpsPortTerminal.IsConnected)
                    {
                        return "No Data";
                    }
                    return _pySerialGpsPortTerminal.Latitude;
                }
                else
                {
                    return "N/A";
                }
            }
        }

        public string Longitude
        {
            get {
                // Same choice as Latitude, returning the terminal's longitude when open and
                // connected.
                if (_gpsPortConnectInfo.IsGpsFunOpen)
                {
                    if (!_pySerialGpsPortTerminal.IsConnected)
                    {
                        return "No Data";
                    }
                    
                    return _pySerialGpsPortTerminal.Longitude;
                }
                else
                {
                    return "N/A";
                }
            }
        }
    }
}
