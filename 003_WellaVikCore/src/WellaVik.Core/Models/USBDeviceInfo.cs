/*
 * Wraps Windows device enumeration: USBDeviceInfo is a plain record of one device's WMI fields,
 * and two static helpers call cfgmgr32 and setupapi through P/Invoke.
 * DeviceClasses.EnumerateClasses and DeviceInfo.EnumerateDevices each take an index, so a caller
 * can step through entries one call at a time. Each call fills StringBuilders that the caller owns
 * and reports its outcome as an int code instead of throwing. The helpers share no state, but a
 * class name from the first can be passed as the className of the second to list the present
 * devices of that class.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WellaVik.Core.Models
{
    /// <summary>
    /// One USB device as reported by WMI (Win32_USBHub / Win32_PnPEntity).
    /// </summary>
    public class USBDeviceInfo
    {
        public string DeviceID { get; }
        public string PnpDeviceID { get; }
        public string Description { get; }
        public string ClassGuid { get; }
        public string Name { get; }
        public string PnpClass { get; }
        public string Status { get; }

        /// <summary>
        /// Stores each argument as given, with no check or trimming, so any property may be null;
        /// nothing changes them afterwards.
        /// </summary>
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description, string classGuid, string name, string pnpClass, string status)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
            ClassGuid = classGuid;
            Name = name;
            PnpClass = pnpClass;
            Status = status;
        }
    }

    /// <summary>
    /// Windows setupapi enumeration of the installed device classes.
    /// </summary>
    public static class DeviceClasses
    {
        private const int CR_SUCCESS = 0;
        /// <summary>
        /// The config manager returns this code when classIndex is past the last class, and it is
        /// mapped to -1 so callers can tell the end of the list from a failure.
        /// </summary>
        private const int CR_NO_SUCH_VALUE = 0x25;

        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Enumerate_Classes(uint classIndex, ref Guid classGuid, uint flags);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern bool SetupDiClassNameFromGuid(ref Guid classGuid, StringBuilder className, int classNameSize, out int requiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetClassDescription(ref Guid classGuid, StringBuilder description, int descriptionSize, out int requiredSize);

        /// <returns>-1 past the end of the list, below -1 on an error, 0 when found</returns>
        public static int EnumerateClasses(uint classIndex, ref StringBuilder className, ref StringBuilder description, ref bool isFound, ref Guid classGuid)
        {
            isFound = false;
            // Flags are 0, and classGuid is overwritten with the GUID of the class at classIndex;
            // the two setupapi calls below then look up that GUID.
            int result = CM_Enumerate_Classes(classIndex, ref classGuid, 0);
            if (result == CR_NO_SUCH_VALUE) { return -1; }
            // Any other config manager failure gives -2, so the codes read: 0 found, -1 end of
            // list, -2 enumeration failed, -3 name lookup failed.
            if (result != CR_SUCCESS) { return -2; }
            // Capacity is raised to at least 256 and is passed as the buffer size, so a builder
            // that already has 512 keeps 512 and the native call can fill all of it.
            className.Capacity = Math.Max(className.Capacity, 256);
            description.Capacity = Math.Max(description.Capacity, 256);
            if (!SetupDiClassNameFromGuid(ref classGuid, className, className.Capacity, out _)) { return -3; }
            // The result of the description lookup is not checked, so a class whose description
            // can't be read is still reported as found, with whatever description holds.
            SetupDiGetClassDescription(ref classGuid, description, description.Capacity, out _);
            isFound = true;
            return 0;
        }
    }

    /// <summary>
    /// Windows setupapi enumeration of the present devices of one class.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Limits the device set to devices present in the system now.
        /// </summary>
        private const int DIGCF_PRESENT = 0x02;

        /// <summary>
        /// The field order and types follow the native SP_DEVINFO_DATA; cbSize has to be set to
        /// this struct's marshalled size before SetupDiEnumDeviceInfo will fill it in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern bool SetupDiClassGuidsFromName(string className, ref Guid classGuidList, int classGuidListSize, out int requiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <returns>0 when the device at deviceIndex was found (its instance id in deviceId), else -1</returns>
        public static int EnumerateDevices(uint deviceIndex, string className, StringBuilder deviceId)
        {
            Guid classGuid = Guid.Empty;
            // Only one GUID slot is passed, so just the first GUID listed for the class name is
            // used; an unknown name returns -1.
            if (!SetupDiClassGuidsFromName(className, ref classGuid, 1, out _)) { return -1; }
            // Each call builds a new device set and destroys it again, so listing n devices builds
            // n sets, and an index refers to the devices present when that call runs.
            IntPtr deviceInfoSet = SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
            // A handle of -1 (INVALID_HANDLE_VALUE) means the set could not be made, and there is
            // nothing to destroy.
            if (deviceInfoSet == new IntPtr(-1)) { return -1; }
            try
            {
                var deviceInfoData = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                if (!SetupDiEnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfoData)) { return -1; }
                // At least 1000 characters are offered for the instance id; the required size is
                // discarded, so an id longer than the buffer fails the call and gives -1.
                deviceId.Capacity = Math.Max(deviceId.Capacity, 1000);
                return SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfoData, deviceId, deviceId.Capacity, out _) ? 0 : -1;
            }
            finally
            {
                // Runs on every path after the set was created, including the early -1 from a
                // failed enumeration, so the native list is always freed.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }
    }
}
