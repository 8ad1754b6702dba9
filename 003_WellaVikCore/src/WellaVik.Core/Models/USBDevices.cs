/*
 * Identifying strings copied from one WMI USB entry, tagged with whether it came from the hub or
 * the entity query.
 */
namespace WellaVik.Core.Models
{
    public struct USBDevices
    {
        public string sDescription;
        public string sName;
        public string sClassGuid;
        public string sDeviceId;
        public string sPnpDeviceId;
        public string sPnpClass;
        public string sStatus;
        public UsbLevelE Level;
    }
}
