/*
 * Calls SiUSBXp.dll through P/Invoke and turns its status codes into simpler results: a device
 * count, a handle that is zero on failure, a byte count, or the raw status. OpenUsbDevice sets the
 * library's timeouts before opening, and the handle it returns is then passed to the read, write
 * and flush methods. ErrorMessage is shared static state: a failed open sets it and a successful
 * one clears it.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixvotia.Usb_SilabsInterface_Standard
{
    /// <summary>
    /// Wrapper over the Silicon Labs USBXpress driver library (SiUSBXp.dll).
    /// </summary>
    public static class UsbExpressDev_Core
    {
        public const int Success = 0x00; // SI_SUCCESS
        private const int ReadTimedOut = 0x12; // SI_READ_TIMED_OUT
        private const uint ReadTimeoutMs = 100; // Every read loop ends on a short read, so reads must time out.
        private const uint WriteTimeoutMs = 1000;

        public static string ErrorMessage { get; private set; } = "";

        [DllImport("SiUSBXp.dll")] private static extern int SI_GetNumDevices(ref uint numDevices);
        [DllImport("SiUSBXp.dll")] private static extern int SI_Open(uint device, ref IntPtr handle);
        [DllImport("SiUSBXp.dll")] private static extern int SI_Read(IntPtr handle, byte[] buffer, uint bytesToRead, ref uint bytesReturned, IntPtr overlapped);
        [DllImport("SiUSBXp.dll")] private static extern int SI_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);
        [DllImport("SiUSBXp.dll")] private static extern int SI_FlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive);
        [DllImport("SiUSBXp.dll")] private static extern int SI_SetTimeouts(uint readTimeout, uint writeTimeout);

        public static int GetNumUsbDevices()
        {
            uint numDevices = 0;
            // A failed count is reported as zero devices, so callers cannot tell an error from no
            // device attached.
            return SI_GetNumDevices(ref numDevices) == Success ? (int)numDevices : 0;
        }

        public static nint OpenUsbDevice(uint deviceIndex)
        {
            IntPtr handle = IntPtr.Zero;
            // The timeouts apply to the library as a whole, and this call's status is ignored;
            // only the open's status decides success.
            SI_SetTimeouts(ReadTimeoutMs, WriteTimeoutMs);
            int status = SI_Open(deviceIndex, ref handle);
            if (status != Success)
            {
                ErrorMessage = $"SI_Open({deviceIndex}) failed, status 0x{status:X2}";
                return IntPtr.Zero;
            }
            ErrorMessage = "";
            return handle;
        }

        /// <returns>the number of bytes read; 0 on timeout or error</returns>
        public static int ReadUsbDevice(nint deviceHandle, byte[] buffer, uint bytesToRead)
        {
            uint bytesReturned = 0;
            int status = SI_Read(deviceHandle, buffer, bytesToRead, ref bytesReturned, IntPtr.Zero);
            // A timeout still returns the bytes that did arrive: 7 of 64 requested gives 7. Any
            // other status gives 0, so an error looks like an empty read.
            return status == Success || status == ReadTimedOut ? (int)bytesReturned : 0;
        }

        public static int WriteUsbDevice(nint deviceHandle, byte[] buffer, uint bytesToWrite)
        {
            uint bytesWritten = 0;
            // Returns the raw status, not a count, so 0 (Success) means the write completed.
            return SI_Write(deviceHandle, buffer, bytesToWrite, ref bytesWritten, IntPtr.Zero);
        }

        /// <summary>
        /// Both flags are 1, so the transmit and receive buffers are both cleared; returns the raw
        /// status.
        /// </summary>
        public static int FlushUsbDeviceBuffer(nint deviceHandle) => SI_FlushBuffers(deviceHandle, 1, 1);
    }
}
