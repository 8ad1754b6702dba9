/*
 * USB levels a query can target; in GetUSBDevices only Hub selects the hub query, and any other
 * value selects the entity query.
 */
namespace WellaVik.Core.Models
{
    public enum UsbLevelE
    {
        Hub,
        Port,
        Port1,
        Port2
    }
}
