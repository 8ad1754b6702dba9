using System;
using LibUsbDotNet;

namespace WellaVik.Core.Models
{
    /// <summary>
    /// Acquisition data model for the receiver connected to the android device.
    /// </summary>
    public class IxvotiaDevice
    {
        /// <summary>
        /// Convenience properties for getting context device info.
        /// </summary>
        public bool HasFactoryPrivilege { get; set; }

        public bool IsConnected { get; set; }
        public bool ResetFlagged { get; set; }
        public int Status { get; set; }
        public uint DeviceNum { get; set; }
        public uint SelectedDeviceIdx { get; set; }

        public string DeviceSerialNum { get; set; }

        public nint DeviceHandle { get; set; }
        public UsbDevice Device { get; set; }

        /// <summary>
        /// A fresh instance has no connection, handle or UsbDevice, and SelectedDeviceIdx keeps its
        /// default of zero.
        /// </summary>
        public IxvotiaDevice()
        {
            IsConnected = false;
            Status = 0;
            DeviceNum = 0;
            // This is display text shown before detection, not a real serial.
            DeviceSerialNum = "Receiver not yet detected";
            DeviceHandle = 0;
            Device = null;
            HasFactoryPrivilege = true;
            ResetFlagged = false;
        }
    }
}
