// Stand-in for LibUsbDotNet (not served by NuGet): only the type IxvotiaDevice declares a property of.
namespace LibUsbDotNet
{
    public class UsbDevice
    {
    }
}
