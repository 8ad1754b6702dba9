/*
 * Lists the machine's serial ports and tracks which one is selected, as an index into a name list
 * taken once in the constructor, so ports that appear later are not seen. A selection set by name
 * is turned into an index, and a separate port number is kept as text.
 */
using System;
using System.IO.Ports;

namespace WellaVik.Core.Models
{
    public class IxvotiaComPortList
    {
        private string _selectedComport;
        public string strLastPortUsed;

        public string _PortUsed ;
        private int _selectedComPortIdx;
        private int _selectedComPortNum;
        private readonly string[] _comPorts;
        public SerialPort DevicePort;

        public IxvotiaComPortList(string selectedComport)
        {
            _selectedComport = selectedComport;
            _comPorts = SerialPort.GetPortNames();
        }

        public int SelectedComPortIdx
        {
            get => _selectedComPortIdx;
            set => _selectedComPortIdx = value;
        }

        public decimal NumSerialPortsAvailable => _comPorts.Length;
        public string[] AvailableComPorts => _comPorts;

        public string SelectedComPortName
        {
            // Throws IndexOutOfRangeException when no ports exist.
            get => _comPorts[_selectedComPortIdx];
            // Keeps the index of the last matching name; an unknown name leaves the index
            // unchanged but is still recorded.
            set
            {
                int iIdx = 0;
                _selectedComport = value;
                foreach (string i in _comPorts)
                {
                    if (i == value)
                    {
                        _selectedComPortIdx = iIdx;
                    }
                    iIdx++;
                }
            }
        }

        /// <summary>
        /// Returned as text, with 0 (including the default before any set) reported as "1"; the
        /// setter needs numeric text or it throws.
        /// </summary>
        public string SelectedComPortNum
        {
            get
            {
                _PortUsed = Convert.ToString(_selectedComPortNum);
                if (_PortUsed == "0")
                {
                    _PortUsed = "1";
                }
                return _PortUsed;
            }
            set
            {
                _PortUsed = value;
                _selectedComPortNum = Convert.ToInt32(value);
            }
        }
    }
}
