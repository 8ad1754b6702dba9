/*
 * Tracks the USB receiver connection and keeps a status string, connection flags and the current
 * Device in step with what the device model reports. The constructor ends by starting a background
 * worker that loads the device list once, connects if any device is present, then loops every half
 * second running the injected load, connect or disconnect command as the connected flag and device
 * count require. State is shared between that loop and the public methods through plain fields.
 * OpenDeviceAsync has to follow a connect, since it returns early unless Device is connected and
 * has no handle yet.
 */
using MvvmCross.Commands;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading;
using WellaVik.Core.Models;

namespace WellaVik.Core.Services
{
    internal class ConnectionService
    {
        private bool   _isCancelled   = false;
        private bool   _isConnected   = false;
        private bool   _isResetFlagged = false;
        private bool   _isOpen        = false;
        /// <summary>
        /// Initial text until a connect or disconnect pass replaces it; ConnectDeviceAsync looks
        /// for "No" in it to skip connecting while no devices are listed.
        /// </summary>
        private string _connectionStatus = " No Receiver Present - Power up / Plug in USB and Wait for start up sequence to complete";
        private int    _selectedDevice = 0;
        /// <summary>
        /// Countdown for the "Broken Connection" message: set to 10 when a live connection
        /// disappears or an open fails, then lowered by one per monitor pass.
        /// </summary>
        private int    _BrokenConnectionCount = 0;

        private readonly IxvotiaUsbXpressDevicesModel _DevicesModel;
        private BackgroundWorker _loadRecConnectionsDataWorker;

        /// <summary>
        /// Placeholder device whose serial text, number and flags are filled in by the constructor.
        /// </summary>
        public IxvotiaDevice EmptyDevice = new IxvotiaDevice();
        public IxvotiaDevice Device;
        /// <summary>
        /// LoadupDevicesAsync replaces this collection rather than changing it, so anything holding
        /// the earlier reference keeps the old list.
        /// </summary>
        public ObservableCollection<IxvotiaDevice> DevicesPresent = new ObservableCollection<IxvotiaDevice>();

        private readonly IMvxAsyncCommand _connectToReceiverAsyncCmd;
        private readonly IMvxAsyncCommand _disconnectFromReceiverAsyncCmd;
        private readonly IMvxAsyncCommand _loadupRecConnectionsAsyncCmd;
        //--------------------------------------------------------------------------------
        // Public Properties
        //--------------------------------------------------------------------------------
        public bool IsCancelled
        {
            get { return _isCancelled; }
            set { _isCancelled = value; }
        }

      
          public bool IsResetFlagged
        {
            get { return _isResetFlagged; }
            set { _isResetFlagged = value; }
        }


        public bool IsConnected
        {
            get { return _isConnected; }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public int DeviceCount
        {
            get { return _DevicesModel.DeviceCount; }
        }

        public int SelectedDevice
        {
            get { return _selectedDevice; }
            set { _selectedDevice = value; }
        }

        public string Status
        {
            get { return _connectionStatus; }
        }
        //--------------------------------------------------------------------------------
        // ConnectionService Constructor
        //--------------------------------------------------------------------------------
        public ConnectionService(IMvxAsyncCommand LoadupConnectionsAsyncCommand, IMvxAsyncCommand ConnectToReceiverAsyncCommand, IMvxAsyncCommand DisconnectFromReceiverAsyncCommand)
        {
            _loadupRecConnectionsAsyncCmd = LoadupConnectionsAsyncCommand;
            _connectToReceiverAsyncCmd = ConnectToReceiverAsyncCommand;
            _disconnectFromReceiverAsyncCmd = DisconnectFromReceiverAsyncCommand;

            // A blank Device exists from the start because the monitor loop reads
            // Device.ResetFlagged before any connect has run.
            Device = new IxvotiaDevice();
           
            EmptyDevice.DeviceSerialNum = "None Available";
            EmptyDevice.DeviceNum = 0;
            EmptyDevice.IsConnected = false;
            EmptyDevice.ResetFlagged = false;

            _DevicesModel = new IxvotiaUsbXpressDevicesModel();
            _isOpen = false;

            // Runs last so the worker finds _DevicesModel and the commands already assigned.
            StartConnectionMonitor();
        }
        //--------------------------------------------------------------------------------
        // ConnectionService Public Methods
        //--------------------------------------------------------------------------------
        public async Task ConnectDeviceAsync(int deviceIdx)
        {
            // Returns without connecting when no devices are listed and the status still reports
            // none; " No Receiver Present" and "Broken Connection - No Receiver Present" both
            // contain "No", while a "USB - Receiver ..." status with zero devices passes on and
            // takes the branch below.
            if (_DevicesModel.DeviceCount == 0 && _connectionStatus.Contains("No"))
            {
                return;
            }

            await _DevicesModel.ConnectDevice(deviceIdx);
            // A null entry for the index is swapped for a blank device so the flag and handle
            // writes below have an object.
            Device = _DevicesModel.Devices[deviceIdx];
            if (Device == null)
            {
                Device = new IxvotiaDevice();
            }

            // Zero devices after the connect call means the receiver went away: both flags are
            // cleared and the handle reset to IntPtr.Zero.
            if (_DevicesModel.DeviceCount == 0)
            {
                _isConnected = false;
                _isOpen = false;
                _connectionStatus = " No Receiver Present";
                Device.IsConnected = false;
                Device.DeviceHandle = IntPtr.Zero;
            }
            else
            {
                // The service flag copies the device's own flag; the status text only changes when
                // the device reports connected.
                _isConnected = Device.IsConnected;
                Device.SelectedDeviceIdx = (uint)deviceIdx;
                if (_isConnected)
                {
                    _connectionStatus = "USB - Receiver Serial ID: " + Device.DeviceSerialNum;
                    // A zero handle means the port is not open yet, so the status asks the user to
                    // wait and IsOpen stays false until OpenDeviceAsync stores a handle.
                    if (Device.DeviceHandle == IntPtr.Zero)
                    {
                        _connectionStatus = "USB - Receiver Serial ID: " + Device.DeviceSerialNum + " - Accessing USB port please wait...";
                        _isOpen = false;
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------
        public void DisconnectDeviceAsync(int deviceIdx)
        {
            // The status and flags only change when the model lists no devices; with devices still
            // present only Device is refreshed below.
            if (_DevicesModel.DeviceCount == 0)
            {
                if (_isConnected)
                {
                    // A connection that was up and is now gone starts the ten-pass countdown that
                    // the monitor loop works down.
                    _BrokenConnectionCount = 10;
                }
                _isConnected = false;
                // The reset message takes priority; it contains "reset", which the monitor loop
                // checks so it does not overwrite it with the countdown text.
                if (_isResetFlagged)
                {
                    _connectionStatus = " No Receiver Present - A reset was triggered wait for the USB connection to be restored. This could take awhile.";
                }
                else
                {
                    if (_BrokenConnectionCount > 0)
                    {
                        _connectionStatus = "Broken Connection - No Receiver Present";
                    }
                    else
                    {
                        _connectionStatus = " No Receiver Present";
                    }
                }
                _isOpen = false;
            }

            Device = _DevicesModel.Devices[deviceIdx];
            if (Device == null)
            {
                Device = new IxvotiaDevice();
            }
        }
        //--------------------------------------------------------------------------------
        public async Task OpenDeviceAsync()
        {
            // The local handle starts as IntPtr.Zero and doubles as the "not opened" value
            // compared with Device.DeviceHandle.
            IntPtr hUsbDevice = IntPtr.Zero;

            if (_DevicesModel.DeviceCount == 0)
            {
                return;
            }

            if (!Device.IsConnected)
            {
                return;
            }

            // A device that already holds a handle is not opened again, so repeat calls return at
            // once.
            if (Device.DeviceHandle != hUsbDevice)
            {
                return;
            }

            await Task.Delay(50);

            // At most one open attempt runs: a zero handle returns from inside the loop and a
            // non-zero handle ends it.
            while (hUsbDevice == IntPtr.Zero)
            {
                // Open selected device - NO NEED TO CHECK PROD_ID
                hUsbDevice = Ixvotia.Usb_SilabsInterface_Standard.UsbExpressDev_Core.OpenUsbDevice(Device.SelectedDeviceIdx);
                // Waits 250 ms after each open attempt before the result is checked.
                await Task.Delay(250);

                if (hUsbDevice == IntPtr.Zero)
                {
                    _connectionStatus = "Connection Error " + Ixvotia.Usb_SilabsInterface_Standard.UsbExpressDev_Core.ErrorMessage;
                    // A failed open starts the ten-pass broken-connection countdown and returns
                    // with the error text in the status, leaving IsOpen false.
                    _BrokenConnectionCount = 10;
                    return;
                }
            }

            Device.DeviceHandle = hUsbDevice;
            _isOpen = true;
            _connectionStatus = "USB - Receiver Serial ID: " + Device.DeviceSerialNum + " - Ready";
        }
        //--------------------------------------------------------------------------------
        public async Task LoadupDevicesAsync()
        {
            await _DevicesModel.LoadupDeviceConnectionsAsync();

            // The selected index is taken from the model after it reloads its connections.
            _selectedDevice = _DevicesModel.SelectedIndex;

            DevicesPresent = new ObservableCollection<IxvotiaDevice>(_DevicesModel.Devices);
        }

        //--------------------------------------------------------------------------------
        // NOTE:  Updater for reading USB receiver connections, as devices are plugged in and unplugged.
        private async void HandleConnection_WorkerDoWork(object sender, DoWorkEventArgs e)
        {

            // One setup pass before the loop: load the devices, then connect only if at least one
            // is present.
            await _loadupRecConnectionsAsyncCmd.ExecuteAsync();

            if (_DevicesModel.DeviceCount > 0)
            {
                await _connectToReceiverAsyncCmd.ExecuteAsync();
            }

            Thread.Sleep(500);

            try
            {
                // The outer loop is one pass about every 500 ms; the inner do-while(false) runs
                // once, and each break skips the remaining checks and goes straight to the
                // cancellation check.
                do
                {
                    do
                    {
                        try
                        {
                            // Setting IsCancelled from outside makes the worker request its own
                            // cancellation, which the CancellationPending check below turns into
                            // leaving the loop.
                            if (_isCancelled)
                            {
                                _loadRecConnectionsDataWorker.CancelAsync();
                                break;
                            }

                            // A device reporting a reset raises the service flag that
                            // DisconnectDeviceAsync uses for its reset message; the flag is
                            // cleared when a device is next connected.
                            if (Device.ResetFlagged)
                            {
                                _isResetFlagged = true;
                                await Task.Delay(1000);
                            }

                            await _loadupRecConnectionsAsyncCmd.ExecuteAsync();

                            // At most one action per pass, in this order: connect when devices
                            // appear, disconnect when they vanish, otherwise count down the
                            // broken-connection message.
                            if (!_isConnected && _DevicesModel.DeviceCount > 0)
                            {
                                _isResetFlagged = false;
                                await _connectToReceiverAsyncCmd.ExecuteAsync();
                                break;
                            }

                            if (_isConnected && _DevicesModel.DeviceCount == 0)
                            {
                                await _disconnectFromReceiverAsyncCmd.ExecuteAsync();
                                break;
                            }

                            // Example: a count of 10 gives ten passes of about 1.5 s (1 s delay
                            // plus the 500 ms sleep) before the status returns to " No Receiver
                            // Present"; while the status mentions "reset" the countdown is held.
                            if (!_isConnected && _BrokenConnectionCount > 0 && !_connectionStatus.Contains("reset"))
                            {
                                _BrokenConnectionCount--;
                                _connectionStatus = "Broken Connection - No Receiver Present";
                                
                                await Task.Delay(1000);
                                
                                if (_BrokenConnectionCount == 0)
                                {
                                    _connectionStatus = " No Receiver Present";
                                }

                                break;
                            }
                        }
                        catch (Exception) {
                            // Any exception in a pass cancels the worker, so monitoring stops once
                            // that pass reaches the cancellation check.
                            _loadRecConnectionsDataWorker.CancelAsync(); break;
                        }
                    }
                    while (false);

                    // CancellationPending becomes true only after CancelAsync, which the worker
                    // allows through WorkerSupportsCancellation.
                    if (_loadRecConnectionsDataWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    Thread.Sleep(500);
                }
                while (true);
            }
            catch (Exception)
            { }
        }

        //--------------------------------------------------------------------------------
        public void StartConnectionMonitor()
        {
            // Each call creates and starts its own worker; the field keeps only the latest one,
            // and the loop reads that field for its cancellation checks.
            _loadRecConnectionsDataWorker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            _loadRecConnectionsDataWorker.DoWork += HandleConnection_WorkerDoWork;
            _loadRecConnectionsDataWorker.RunWorkerAsync();
        }
    }
}
