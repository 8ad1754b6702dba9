/*
 * Finds receivers attached over USB and keeps a list of them for selection and connection.
 * LoadupDeviceConnectionsAsync runs GetUSBDevices on thread-pool threads to query WMI for hubs and
 * for Plug and Play entities. It keeps entries whose device ID holds both the vendor and the
 * product substring in UsbDeviceList, then turns each hub match into a Devices entry keyed by the
 * serial taken from its device ID. ConnectDevice indexes Devices, so it finds an entry only after
 * a load has filled it. DeviceCount and SelectedIndex are shared by both methods, and each method
 * overwrites them.
 */
using Ixvotia.Usb_SilabsInterface_Standard;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace WellaVik.Core.Models
{
    public class IxvotiaUsbXpressDevicesModel
    {
        public static readonly Guid USBDev_GUID = new Guid("143f20bd-7bd2-4ca6-9465-8882f2156bd6");
        public UsbLevelE UsbLevel;

        /// <summary>
        /// Set false at the start of each load and true only when the device-list stage finishes
        /// without an exception.
        /// </summary>
        private bool _isSuccessful = false;
        private int _deviceCount = 0;
        /// <summary>
        /// Index into Devices; reset to 0 when a load fails early or finds it outside 0 to
        /// DeviceCount-1.
        /// </summary>
        private int _selectedIndex = 0;
        private IxvotiaDevice _ixvotiaDevice = null;
        private List<IxvotiaDevice> _devices = new List<IxvotiaDevice>();

        public List<IxvotiaDevice> Devices
        {
            get { return _devices; }
            set { _devices = value; }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { _selectedIndex = value; }
        }

        public int DeviceCount
        {
            get { return _deviceCount; }
            set { _deviceCount = value; }
        }

        /// <summary>
        /// Holds every matched hub entry first, then every matched port entry, so slots 0 to
        /// HubIndex-1 are hubs.
        /// </summary>
        public USBDevices[] UsbDeviceList;

        public IxvotiaUsbXpressDevicesModel()
        {
            Devices = new List<IxvotiaDevice>();
        }

        /// <summary>
        /// Runs one WMI query and copies each returned object into a USBDeviceInfo. For Hub the
        /// query targets Win32_USBHub, and PNPClass and ClassGuid stay empty strings. Any other
        /// level targets Win32_PnPEntity and reads both. Each property is cast to string, so a null
        /// property value becomes a null field.
        /// </summary>
        static List<USBDeviceInfo> GetUSBDevices(UsbLevelE _Level)
        {
            string myQuerySting;
            string myPnpCass = "";
            string myClassGuid = "";
            List<USBDeviceInfo> infoList = new List<USBDeviceInfo>();

            myQuerySting = "Win32_PnPEntity";
            if (_Level == UsbLevelE.Hub)
                myQuerySting = "Win32_USBHub";

            ManagementObjectCollection collection;
            // The searcher is disposed right after Get; the returned collection is disposed
            // separately once the loop ends.
            using (var searcher = new ManagementObjectSearcher("Select * From " + myQuerySting))
                collection = searcher.Get();


            foreach (ManagementObject myHubObject in collection)
            {
                myPnpCass = "";
                myClassGuid = "";
                if (_Level != UsbLevelE.Hub)
                {
                    myPnpCass = (string)myHubObject.GetPropertyValue("PNPClass");
                    myClassGuid = (string)myHubObject.GetPropertyValue("ClassGuid");
                }
                infoList.Add(new USBDeviceInfo(
                  (string)myHubObject.GetPropertyValue("DeviceID"),
                  (string)myHubObject.GetPropertyValue("PNPDeviceID"),
                  (string)myHubObject.GetPropertyValue("Description"),
                  myClassGuid,
                  (string)myHubObject.GetPropertyValue("Name"),
                  myPnpCass,
                  (string)myHubObject.GetPropertyValue("Status")));

            }
            collection.Dispose();

            return infoList;
        }

        /// <summary>
        /// Builds the device list in two stages, each in its own try block. The first stage counts
        /// and copies matching USB entries and walks the driver's device classes. An exception
        /// there resets SelectedIndex and falls through to the second stage with whatever HubIndex
        /// had been reached. The second stage turns hub matches into Devices entries or, with no
        /// hub match, leaves a single placeholder. The method returns true only when the second
        /// stage completes.
        /// </summary>
        public async Task<bool> LoadupDeviceConnectionsAsync()
        {
            UInt32 HubIndex = 0;
            UInt32 PortIndex = 0;
            int i = 0;
            // _debug_step marks how far the method got; each catch block appends it to the
            // exception message.
            string _debug_step = "10000";
            _isSuccessful = false;

            try
            {
                // Both WMI queries run on thread-pool threads, and ConfigureAwait(false) lets the
                // rest of the method continue off the caller's context.
                List<USBDeviceInfo> HubUsbDevicesList = await Task.Run(() => GetUSBDevices(UsbLevelE.Hub)).ConfigureAwait(false);
                List<USBDeviceInfo> PortUsbDevicesList = await Task.Run(() => GetUSBDevices(UsbLevelE.Port)).ConfigureAwait(false);
                // The first pass only counts matches, so UsbDeviceList can be sized exactly. A
                // match needs both substrings in the device ID, and the non-short-circuit &
                // evaluates both checks.
                foreach (USBDeviceInfo DeviceInfo in HubUsbDevicesList)
                {
                    if (DeviceInfo.DeviceID.Contains("VID_10C4") & DeviceInfo.DeviceID.Contains("PID_EA61"))
                        HubIndex++;
                }

                foreach (USBDeviceInfo DeviceInfo in PortUsbDevicesList)
                {
                    if (DeviceInfo.DeviceID.Contains("VID_10C4") & DeviceInfo.DeviceID.Contains("PID_EA61"))
                        PortIndex++;
                }

                // Example: 2 hub matches and 1 port match give 3 slots; the hubs fill slots 0 and
                // 1 and the port fills slot 2. USBDevices is a struct, so each slot starts with
                // null strings and is written in place through the array element.
                UsbDeviceList = new USBDevices[HubIndex + PortIndex];

                foreach (USBDeviceInfo DeviceInfo in HubUsbDevicesList)
                {
                    if (DeviceInfo.DeviceID.Contains("VID_10C4") & DeviceInfo.DeviceID.Contains("PID_EA61"))
                    {
                        UsbDeviceList[i].sClassGuid = DeviceInfo.ClassGuid;
                        UsbDeviceList[i].sDescription = DeviceInfo.Description;
                        UsbDeviceList[i].sDeviceId = DeviceInfo.DeviceID;
                        UsbDeviceList[i].sName = DeviceInfo.Name;
                        UsbDeviceList[i].sPnpDeviceId = DeviceInfo.PnpDeviceID;
                        UsbDeviceList[i].sStatus = DeviceInfo.Status;
                        UsbDeviceList[i].sPnpClass = DeviceInfo.PnpClass;
                        UsbDeviceList[i].Level = UsbLevelE.Hub;
                        i++;
                    }
                }

                foreach (USBDeviceInfo DeviceInfo in PortUsbDevicesList)
                {
                    if (DeviceInfo.DeviceID.Contains("VID_10C4") & DeviceInfo.DeviceID.Contains("PID_EA61"))
                    {
                        UsbDeviceList[i].sClassGuid = DeviceInfo.ClassGuid;
                        UsbDeviceList[i].sDescription = DeviceInfo.Description;
                        UsbDeviceList[i].sDeviceId = DeviceInfo.DeviceID;
                        UsbDeviceList[i].sName = DeviceInfo.Name;
                        UsbDeviceList[i].sPnpDeviceId = DeviceInfo.PnpDeviceID;
                        UsbDeviceList[i].sStatus = DeviceInfo.Status;
                        UsbDeviceList[i].sPnpClass = DeviceInfo.PnpClass;
                        UsbDeviceList[i].Level = UsbLevelE.Port;
                        i++;
                    }
                }

                HubUsbDevicesList = null;
                PortUsbDevicesList = null;
                bool isfound = false;
                UInt32 UsbDeviceNumber = 0;
                UInt32 DeviceIndex = 0;
                int result = 0;
                Guid pGuid;
                pGuid = Guid.Empty;

                StringBuilder ClassName = new StringBuilder("");
                StringBuilder Description = new StringBuilder("");
                StringBuilder DriverId = new StringBuilder("");
                StringBuilder SourceID = new StringBuilder("");
                _debug_step = "20000";
                DriverId.Capacity = 1000;

                string[] vStr = new string[550];
                string[] strPool2 = new string[550];

                // Walks up to 200 device classes through DeviceClasses. A result of -1 ends the
                // walk, and a lower result or a class not found moves on to the next class. For a
                // found class, devices are requested by DeviceIndex until one fails, and each
                // success adds a text line to vStr. A class with no device gets one line ending in
                // 'Device = Not'. DeviceIndex is reset to 0 whenever the walk moves to the next
                // class.
                while (UsbDeviceNumber < 200)
                {
                    _debug_step = "20100";
                    result = DeviceClasses.EnumerateClasses(UsbDeviceNumber, ref ClassName, ref Description, ref isfound, ref pGuid);
                    _debug_step = "20110";
                    if (result == -1)
                    {
                        break;
                    }
                    if ((result < -1) || (!isfound))
                    {
                        UsbDeviceNumber++;
                    }
                    else
                    {
                        _debug_step = "20140";
                        result = DeviceInfo.EnumerateDevices(DeviceIndex, ClassName.ToString(), SourceID);
                        _debug_step = "20160";
                        if ((result == 0))
                        {
                            _debug_step = "20200";
                            vStr[i] = string.Format("ClassName = {0}, Description = {1}, GUID = {2}", ClassName, Description, pGuid.ToString());
                            vStr[i] += " Device = " + SourceID.ToString();
                            DeviceIndex++;
                            i++;
                        }
                        else
                        {
                            _debug_step = "20300";
                            if ((DeviceIndex == 0))
                            {
                                vStr[i] = string.Format("ClassName = {0}, Description = {1}, GUID = {2}", ClassName, Description, pGuid.ToString());
                                vStr[i] += " Device = Not";
                                i++;
                            }
                            UsbDeviceNumber++;
                            DeviceIndex = 0;
                        }

                    }

                }

                _debug_step = "21000";
                int j = 0;
                // Collects every property of each WMI entity described as 'WinUsb Device' into
                // strPool2 as 'Name : Value' lines. The value part stays empty when the property
                // is null.
                using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE Description = 'WinUsb Device'"))
                using (var collection = searcher.Get())
                foreach (ManagementObject queryObj in collection)
                {
                    _debug_step = "21100";
                    foreach (PropertyData n in queryObj.Properties)
                    {
                        strPool2[j] = n.Name.ToString() + " : ";
                        if (n.Value != null)
                            strPool2[j] += n.Value.ToString();

                        j++;
                    }
                }
            }
            catch (Exception e)
            {
                // The message is built but not rethrown; only SelectedIndex is reset before the
                // second stage runs.
                var string1 = e.Message + " " + _debug_step;
                SelectedIndex = 0;
            }

            try
            {

                _debug_step = "30000";

                // HubIndex counts only hub matches; port matches never become Devices entries.
                if (0 != HubIndex)
                {
                    Boolean bFound = false;
                    Boolean removeIt = false;

                    int ii;
                    int Index = 0;
                    string[] _arrSerial = new string[5] { "", "", "", "", "" };
                    try
                    {
                        _debug_step = "31000";

                        // DeviceCount reflects hub matches only, so the loop below reads slots 0
                        // to HubIndex-1, which hold the hub entries.
                        _deviceCount = (int)(HubIndex);

                        _debug_step = "32000";

                        for (ii = 0; ii < _deviceCount; ii++)
                        {
                            _ixvotiaDevice = new IxvotiaDevice();
                            IxvotiaDevice myTempDevice = new IxvotiaDevice();

                            if (UsbDeviceList[ii].Level == UsbLevelE.Hub)
                            {
                                _debug_step = "33000";

                                // The serial is the third backslash-separated part of the device
                                // ID, so 'A\B\C' yields 'C'. An ID with fewer than three parts is
                                // skipped.
                                _arrSerial = UsbDeviceList[ii].sDeviceId.Split('\\');
                                if (_arrSerial.Length >= 3)
                                {
                                    _debug_step = "34000";

                                    _ixvotiaDevice.DeviceSerialNum = _arrSerial[2];
                                    // Device numbers are odd and follow slot position: slot 0
                                    // gives 1, slot 1 gives 3, slot 2 gives 5.
                                    _ixvotiaDevice.DeviceNum = (UInt32)((ii + 1) * 2 - 1);
                                    bFound = false;
                                    // A matching serial marks the device as already listed. An
                                    // entry whose serial contains 'not' or 'None', such as the
                                    // 'None Available' placeholder, is picked for removal, and
                                    // Remove drops only the last such entry found.
                                    foreach (IxvotiaDevice myCurEntry in Devices)
                                    {
                                        if (myCurEntry.DeviceSerialNum == _ixvotiaDevice.DeviceSerialNum)
                                        {
                                            bFound = true;
                                        }
                                        if ((myCurEntry.DeviceSerialNum.Contains("not")) ||
                                            (myCurEntry.DeviceSerialNum.Contains("None")))
                                        {
                                            myTempDevice = myCurEntry;
                                            removeIt = true;
                                        }
                                    }
                                    if (removeIt)
                                        Devices.Remove(myTempDevice);

                                    // New serials are inserted at Index, which stays 0, so each
                                    // one lands at the front of Devices and is marked not
                                    // connected. A serial already listed keeps its existing entry
                                    // and connection flag.
                                    if (!bFound)
                                    {
                                        _ixvotiaDevice.IsConnected = false;
                                        Devices.Insert(Index, (IxvotiaDevice)_ixvotiaDevice);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string string1 = e.Message + " " + _debug_step;
                        // Returns false here, since _isSuccessful was cleared at the start, and
                        // skips the SelectedIndex check.
                        return _isSuccessful;
                    }

                    // Keeps SelectedIndex within 0 to DeviceCount-1; with 3 hubs, a stored 5
                    // becomes 0.
                    if ((SelectedIndex < 0) || (SelectedIndex >= _deviceCount))
                        SelectedIndex = 0;
                }
                else
                {
                    // With no hub match, the list is replaced by one 'None Available' placeholder
                    // and DeviceCount is 0. A later load that finds a hub removes this placeholder
                    // through the 'None' check.
                    _debug_step = "35000";

                    IxvotiaDevice myDevice = new IxvotiaDevice();
                    myDevice.DeviceSerialNum = "None Available";
                    myDevice.DeviceNum = 1;
                    myDevice.IsConnected = false;

                    _debug_step = "35200";

                    Devices.Clear();

                    _debug_step = "35300";

                    Devices.Insert(0, (IxvotiaDevice)myDevice);

                    _debug_step = "35400";

                    DeviceCount = 0;
                    SelectedIndex = 0;
                }

                _isSuccessful = true;

            }
            catch (Exception e)
            {
                string string1 = e.Message + " " + _debug_step;
            }

            return _isSuccessful;
        }

        /// <summary>
        /// Stores the driver's device count in DeviceCount and the chosen position in
        /// SelectedIndex, then marks that Devices entry connected. A position outside Devices makes
        /// the indexer throw; Devices is then cleared, false is returned and SelectedIndex keeps
        /// the invalid value. An exception from the count query also returns false and leaves
        /// Devices unchanged.
        /// </summary>
        public async Task<bool> ConnectDevice(int selectedDevice)
        {
            try
            {
                var deviceCount = await Task.Run(() => UsbExpressDev_Core.GetNumUsbDevices()).ConfigureAwait(false);

                DeviceCount = deviceCount;
                SelectedIndex = selectedDevice;
                try
                {
                    Devices[SelectedIndex].IsConnected = true;
                }
                catch (Exception)
                {
                    Devices.Clear();
                    return false;
                }

            }
            catch (Exception e)
            {
                string string1 = e.Message;
          

                return false;
            }
     

            return true;
        }
    }
}
