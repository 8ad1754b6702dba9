/*
 * Holds the GPS source choice: whether GPS is used, the chosen baud rate and port, and the option
 * lists a picker can offer. The constructor seeds the choices and fills fixed lists. The lists are
 * observable, so bound views see any later additions.
 */
using System.Collections.ObjectModel;

namespace WellaVik.Core.Models
{
    public class IxvotiaReceiverGpsRetrieval
    {
        private bool _isUsingGps;
        private bool _isGpsFunOpen;
        private string _baudrate;
        private string _port;
        private readonly ObservableCollection<string> _acceptableBaudrates;
        private readonly ObservableCollection<string> _presentComPorts;

        public bool IsGpsFunOpen
        {
            get => _isGpsFunOpen;
            set => _isGpsFunOpen = value;
        }

        public bool IsUsingGps
        {
            get => _isUsingGps;
            set => _isUsingGps = value;
        }

        public string BaudRate
        {
            get
            {
                // Empty shows "None" with three trailing spaces, which does not equal the plain
                // "None" list entry.
                if (string.IsNullOrEmpty(_baudrate))
                    return "None   ";
                return _baudrate;
            }
            set => _baudrate = value;
        }

        public string ComPort
        {
            get
            {
                // The padded "None " likewise does not equal the list's "None".
                if (string.IsNullOrEmpty(_port))
                    return "None ";
                return _port;
            }
            set => _port = value;
        }

        public ObservableCollection<string> BaudRateList => _acceptableBaudrates;

        public ObservableCollection<string> ComPortList => _presentComPorts;

        public IxvotiaReceiverGpsRetrieval(string seedBaudrate, string seedComPort,
            bool seedIsUsingGps)
        {
            _baudrate = seedBaudrate;
            _port = seedComPort;
            _isUsingGps = seedIsUsingGps;
            // Always starts closed, whatever the seeds.
            _isGpsFunOpen = false;
            _acceptableBaudrates = new ObservableCollection<string>
            {
                "4800",
                "9600",
                "115200",
                "None"
            };

            // Starts with only "None"; this class adds no real ports.
            _presentComPorts = new ObservableCollection<string>
            {
                "None"
            };
        }
    }
}
