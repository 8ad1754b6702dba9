/*
 * Holds a receiver's editable configuration and moves it to and from the device through the USB
 * command layer. GetConfigAsync pulls a string array and slices fixed positions into the private
 * fields. The properties expose those fields, with placeholder text when a field is empty.
 * SendConfigAsync checks and normalises the fields, packs nine strings and pushes them back. Every
 * command method writes the shared _isSuccessful flag, which also decides what FileCreateRate and
 * GpsRecordRate report, and failures come back as a false result plus text in _connectionStatus,
 * _errorInstructions or _errorMessage.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixvotia.Usb_SilabsInterface_Standard;

namespace WellaVik.Core.Models
{
    public class IxvotiaConfig_UsbXpress 
    {
        /// <summary>
        /// Supplies the DeviceHandle read by every command method. It stays null when the
        /// parameterless constructor is used.
        /// </summary>
        private readonly IxvotiaDevice _device; //context device
        private IxvotiaDeviceConnection _deviceConnection;

        /// <summary>
        /// Written by every command method and cleared at the start of SendConfigAsync. The two
        /// rate getters read it, so a failed call makes them report Undefined.
        /// </summary>
        private bool _isSuccessful;   //flag indicating whether a communication request was successful or not
        private string _connectionStatus;
        private string _date;
        private string _dSPVer;          //dsp version.
        private string _errorInstructions;
        private string _errorMessage;
        private FileCreationRateE _fileCreateRate;   //frequency of starting a new file
        private string _fileFormatVer;   //seg_file format version
        /// <summary>
        /// SendConfigAsync rebuilds it on every send, e.g. year "09" and number "123" give
        /// "SR09123".
        /// </summary>
        private string _filenamePrefix;  //typically "SRxxxxx", derived from serialnum
        private string _flavor;          //hit type single,double,etc.
        private GpsRecordRateE _gpsRecordRate;       //frequency for writing GPS coordinates
        private string _firmwareVer;     //firmware version
        private string _model;           //SR9000
        private string _pressureAdjust;
        private string _pressureOffset;
        private string _timeZoneOffset;
        private string _serialNum;
        private string _serialYr;
        private string _siteNamePartA;
        private string _siteNamePartB;
        private string _siteNamePartC;
        private string _temperatureAdjust;
        private string _temperatureOffset;
        private string _time;

        /// <summary>
        /// Read-only view of the same flag that IsSuccessful exposes.
        /// </summary>
        public bool IsCommunicationSuccessful => _isSuccessful;

        public bool IsSuccessful
        {
            get => _isSuccessful;
            set => _isSuccessful = value;
        }

        public int FileCreateRate
        {
            get
            {
                // The getter writes back to the field. An Undefined rate is first promoted to
                // EveryBootup, then forced to Undefined whenever the last command failed, so after
                // a failure the field itself holds Undefined and the earlier choice is not kept.
                if (_fileCreateRate == FileCreationRateE.Undefined)
                    _fileCreateRate = FileCreationRateE.EveryBootup;
                if (!_isSuccessful)
                    _fileCreateRate = FileCreationRateE.Undefined;
                return (int) _fileCreateRate;
            }
            // The int is cast without a range check, so a number outside the enum is stored as is.
            set => _fileCreateRate = (FileCreationRateE) value;
        }

        public int GpsRecordRate
        {
            get
            {
                // Same two-step rule as FileCreateRate: Undefined becomes BootupOnly, then a
                // failed last command resets the field to Undefined.
                if (_gpsRecordRate == GpsRecordRateE.Undefined)
                    _gpsRecordRate = GpsRecordRateE.BootupOnly;
                if (!_isSuccessful)
                    _gpsRecordRate = GpsRecordRateE.Undefined;
                return (int) _gpsRecordRate;
            }
            set => _gpsRecordRate = (GpsRecordRateE) value;
        }

        public string ConnectionStatusString
        {
            get
            {
                // Shows "waiting..." until some command method has written a status.
                if (string.IsNullOrEmpty(_connectionStatus))
                    return "waiting...";
                return _connectionStatus;
            }
            set => _connectionStatus = value;
        }

        public string DSPVer
        {
            // Inited during retrieval.
            get
            {
                if (string.IsNullOrEmpty(_dSPVer))
                    return "?????";
                return _dSPVer;
            }
            set => _dSPVer = value;
        }

        public string ErrorInstructionString
        {
            get
            {
                // Returns a single space when nothing is set; SendConfigAsync also resets the
                // field to a space before it starts checking.
                if (string.IsNullOrEmpty(_errorInstructions))
                    return " ";
                return _errorInstructions;
            }
            set => _errorInstructions = value;
        }

        public string ErrorMessage => _errorMessage;

        public string FileFormatVer
        {
            get
            {
                if (string.IsNullOrEmpty(_fileFormatVer))
                    return "???";
                return _fileFormatVer;
            }
            set => _fileFormatVer = value;
        }

        public string FileNamePrefix
        {
            get
            {
                // Returns the fixed "SR9000" text until SendConfigAsync builds a prefix from the
                // serial number.
                if (string.IsNullOrEmpty(_filenamePrefix))
                    return "SR9000";
                return _filenamePrefix;
            }
            set => _filenamePrefix = value;
        }

        public string PressureAdjust
        {
            get
            {
                // The getter placeholder " 0.0" and the setter default "00.0" are both four
                // characters, the width SendConfigAsync requires.
                if (string.IsNullOrEmpty(_pressureAdjust))
                    return " 0.0";
                return _pressureAdjust;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    value = "00.0";
                _pressureAdjust = value;
            }
        }

        public string PressureOffset
        {
            get
            {
                // GetConfigAsync fills this as two digits, a dot and one digit.
                if (string.IsNullOrEmpty(_pressureOffset))
                    return "00.0";
                return _pressureOffset;
            }
            set => _pressureOffset = value;
        }

        public string RecDate
        {
            get
            {
                if (string.IsNullOrEmpty(_date))
                    return "??/??/??";
                return _date;
            }
            set => _date = value;
        }

        public string RecModel
        {
            get
            {
                if (string.IsNullOrEmpty(_model))
                    return "??????";
                return _model;
            }
            set => _model = value;
        }

        public string RecModelFlavor
        {
            get
            {
                if (string.IsNullOrEmpty(_flavor))
                    return "?";
                return _flavor;
            }
            set => _flavor = value;
        }

        public string RecTime
        {
            get
            {
                if (string.IsNullOrEmpty(_time))
                    return "??:??:??";
                return _time;
            }
            set
            {
                // Empty input is stored as "12:00:00", so "??:??:??" appears only when the field
                // was never set or was filled empty by GetConfigAsync.
                if (string.IsNullOrEmpty(value))
                    value = "12:00:00";
                _time = value;
            }
        }


        public string RecTimeZoneOffset
        {
            get
            {
                if (string.IsNullOrEmpty(_timeZoneOffset))
                    return "???";
                return _timeZoneOffset;
            }
            set
            {
                // Empty input becomes "0". SendConfigAsync passes this value to the device without
                // any check.
                if (string.IsNullOrEmpty(value))
                    value = "0";
                _timeZoneOffset = value;
            }
        }

        public string SerialNum
        {
            get
            {
                if (string.IsNullOrEmpty(_serialNum))
                    return "???";
                return _serialNum;
            }
            set
            {
                // Empty input becomes "000", which passes SendConfigAsync's three-character
                // numeric check.
                if (string.IsNullOrEmpty(value))
                    value = "000";
                _serialNum = value;
            }
        }

        public string SerialNumYear
        {
            // Split first two chars of serial number into year and last 3 digits, to here. 
            get
            {
                if (string.IsNullOrEmpty(_serialYr))
                    return "??";
                return _serialYr;
            }
            set
            {
                // Empty input becomes "09", the same default that SendConfigAsync applies.
                if (string.IsNullOrEmpty(value))
                    value = "09";
                _serialYr = value;
            }
        }

        public string SiteNamePartA
        {
            // Get/Set from here...(3 char Audio ID code)
            get
            {
                if (string.IsNullOrEmpty(_siteNamePartA))
                    return "???";
                return _siteNamePartA;
            }
            set
            {
                // Empty input becomes "IXV"; SendConfigAsync still requires exactly three letters
                // or digits here.
                if (string.IsNullOrEmpty(value))
                    value = "IXV";
                _siteNamePartA = value;
            }
        }

        public string SiteNamePartB
        {
            // ...(2 char)
            get
            {
                if (string.IsNullOrEmpty(_siteNamePartB))
                    return "??";
                return _siteNamePartB;
            }
            set
            {
                // Empty input becomes "IH" here, while SendConfigAsync substitutes "PE" if the
                // field is still empty at send time.
                if (string.IsNullOrEmpty(value))
                    value = "IH";
                _siteNamePartB = value;
            }
        }

        public string SiteNamePartC
        {
            // ...(2 char)
            get
            {
                if (string.IsNullOrEmpty(_siteNamePartC))
                    return "??";
                return _siteNamePartC;
            }
            set
            {
                // Empty input becomes "00"; sending requires exactly two letters or digits.
                if (string.IsNullOrEmpty(value))
                    value = "00";
                _siteNamePartC = value;
            }
        }

        public string SupervisoryVer
        {
            // Firmware version.
            get
            {
                if (string.IsNullOrEmpty(_firmwareVer))
                    return "?????";
                // Strips everything but digits and dots and stores the result back, e.g. "V1.23b"
                // becomes "1.23". A later GetConfigAsync overwrites the field with the device's
                // raw text again.
                _firmwareVer = Regex.Replace(_firmwareVer, "[^0-9.]+", "");
                return _firmwareVer;
            }
            set => _firmwareVer = value;
        }


        public string TemperatureAdjust
        {
            // Note: Must handle lack of 4 characters with " ", "0", "-".
            get
            {
                if (string.IsNullOrEmpty(_temperatureAdjust))
                    return " 0.0";
                return _temperatureAdjust;
            }
            set
            {
                // Same four-character defaults as PressureAdjust, checked the same way on send.
                if (string.IsNullOrEmpty(value))
                    value = "00.0";
                _temperatureAdjust = value;
            }
        }


        public string TemperatureOffset
        {
            get
            {
                if (string.IsNullOrEmpty(_temperatureOffset))
                    return "00.0";
                return _temperatureOffset;
            }
            set => _temperatureOffset = value;
        }

        public IxvotiaDeviceConnection DeviceConnection => _deviceConnection;

        public IxvotiaConfig_UsbXpress(IxvotiaDevice device)
        {
            // Only the reference is kept; the device's handle is read at each command call.
            _device = device;
        }

        /// <summary>
        /// Leaves _device null, so the command methods have no device handle to use.
        /// </summary>
        public IxvotiaConfig_UsbXpress()
        {
        }

        public async Task<bool> EnterConfigAsync()
        {
            // This must work == first file instruction for the receiver.
            try
            {
                // The command runs synchronously, then the method waits 250 ms before reporting.
                // Any exception, including one from a null device, is kept in ErrorMessage and the
                // method reports false.
                _isSuccessful = IxvotiaUsbXpressCmds.EnterConfigCmd(_device.DeviceHandle);
                await Task.Delay(250);
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                _isSuccessful = false;
            }

            return _isSuccessful;
        }

        public async Task<bool> ExitConfigAsync()
        {
            try
            {
                // Mirrors EnterConfigAsync but issues ExitTimingCmd, with the same 250 ms pause
                // and error capture.
                _isSuccessful = IxvotiaUsbXpressCmds.ExitTimingCmd(_device.DeviceHandle);
                await Task.Delay(250);
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                _isSuccessful = false;
            }

            return _isSuccessful;
        }

        public async Task<bool> GetConfigAsync()
        {
            // Marker added to ErrorMessage on failure. It changes only after all parsing has
            // finished, so an exception raised while parsing carries this first value.
            var diag = "20";
            string[] values = null;
            try
            {
                // PullConfigCmd fills values. On a false result the method returns before touching
                // any field, so earlier retrieved values stay in place.
                _isSuccessful = IxvotiaUsbXpressCmds.PullConfigCmd(_device.DeviceHandle, out values);
                await Task.Delay(250);
                if (!_isSuccessful)
                {
                    _isSuccessful = false;
                    _connectionStatus = "Configuration retrieval failed at " + DateTime.Now;
                    return _isSuccessful;
                }

                //parse and update parameters defined at the top of this class if pull request was successful
                var serialNum = values[23];
                // Position 23 holds the serial, split as e.g. "09123" into year "09" and number
                // "123". A short string, or an array with too few items, throws into the catch,
                // and the fields parsed before that point stay changed.
                _serialYr = serialNum.Substring(0, 2);
                _serialNum = serialNum.Substring(2, 3);
                _model = values[2];
                _flavor = values[5];
                // Line breaks inside the flavor text become spaces so it shows on one line.
                _flavor = _flavor.Replace('\n', ' ');
                _flavor = _flavor.Replace('\r', ' ');
                _firmwareVer = values[4];
                _fileFormatVer = values[25];
                _dSPVer = values[17];
                // Keeps only the first 11 characters of the date entry.
                _date = values[10].Substring(0, 11);
                _time = values[11];
                var temp = values[12];
                // Drops the first two characters of the zone entry, e.g. a five-character value
                // keeps its last three.
                _timeZoneOffset = temp.Substring(2, temp.Length - 2);
                _siteNamePartA = values[7];
                _siteNamePartB = values[8];
                _siteNamePartC = values[9];
                // Three device digits gain a decimal point after the second, e.g. "123" becomes
                // "12.3"; fewer than three characters throws.
                _pressureOffset = values[21].Substring(0, 2) + "." + values[21].Substring(2, 1);
                _temperatureOffset = values[19].Substring(0, 2) + "." + values[19].Substring(2, 1);
                // Success depends only on the serial year: it must parse as a nonzero integer.
                // "00" reports failure even though every field was just updated, and non-numeric
                // text throws into the catch.
                if (Convert.ToInt32(_serialYr, CultureInfo.InvariantCulture) != 0)
                {
                    _isSuccessful = true;
                    _connectionStatus = "Configuration successfully retrieved at " + DateTime.Now;
                }
                else
                {
                    _isSuccessful = false;
                    _connectionStatus = "Configuration retrieval failed at " + DateTime.Now;
                }

                diag = "23000";
                values = null;
            }
            catch (Exception e)
            {
                _errorMessage = e.Message + " Diag:" + diag;
                _isSuccessful = false;
            }

            return _isSuccessful;
        }

        public async Task<bool> SendConfigAsync()
        {
            //send configuration to receiver.
            //set/do these default values first for the rest of the error checking:  
            var buffToWrite = new string[9];
            // _isSuccessful is cleared first, so it stays false on every early return. Checks run
            // in a fixed order and stop at the first bad field, leaving a status and a message in
            // _errorInstructions. Fields checked earlier keep any defaults or stripping already
            // applied.
            _isSuccessful = false;
            _errorInstructions = " ";
            if (string.IsNullOrEmpty(_serialYr))
                _serialYr = "09";
            try
            {
                // Convert.ToInt32 is called only for its exception: text that is not an integer
                // jumps to the catch, which reports the same problem as a wrong length.
                if (_serialYr.Length > 0)
                    Convert.ToInt32(_serialYr);
                // The year must be exactly two characters after parsing, so "9" fails while "09"
                // passes.
                if (_serialYr.Length != 2)
                {
                    _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                    _errorInstructions =
                        "The first two digits of the serial number are invalid. Please correct and try again.";
                    return false;
                }
            }
            catch (Exception)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions =
                    "The first two digits of the serial number are invalid. Please correct and try agin.";
                return false;
            }

            buffToWrite[0] = _serialYr;
            if (string.IsNullOrEmpty(_serialNum))
                _serialNum = "000";
            try
            {
                if (_serialNum.Length > 0)
                    Convert.ToInt32(_serialNum);
                // The number must be exactly three characters, e.g. "123" passes and "12" fails.
                if (_serialNum.Length != 3)
                {
                    _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                    _errorInstructions =
                        "The last three digits of the serial number are invalid. Please correct and try again.";
                    return false;
                }
            }
            catch (Exception)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions =
                    "The last three digits of the serial number are invalid. Please correct and try again.";
                return false;
            }

            buffToWrite[1] = _serialNum;
            // Update prefix automatically, based on the serial number.
            _filenamePrefix = "SR" + _serialYr + _serialNum;
            buffToWrite[2] = _filenamePrefix;
            if (string.IsNullOrEmpty(_siteNamePartA))
                _siteNamePartA = "IXV";
            // rg finds any character that is not an ASCII letter or digit. answer records whether
            // one was present before stripping, so stripping alone cannot make a bad entry pass.
            // The stripped text is written back even when the check fails.
            var rg = new Regex("[^0-9a-zA-Z]+");
            var answer = rg.IsMatch(_siteNamePartA);
            _siteNamePartA = Regex.Replace(_siteNamePartA, "[^0-9a-zA-Z]+", "");
            // Needs exactly three characters after stripping, e.g. "AB1" passes, while "AB" and
            // "A-B" fail.
            if (_siteNamePartA.Length != 3 || answer)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions =
                    "The first text entry in the Site/System name is invalid. Please correct and try again.";
                return false;
            }

            if (string.IsNullOrEmpty(_siteNamePartB))
                _siteNamePartB = "PE";
            answer = rg.IsMatch(_siteNamePartB);
            _siteNamePartB = Regex.Replace(_siteNamePartB, "[^0-9a-zA-Z]+", "");
            if (_siteNamePartB.Length != 2 || answer)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions =
                    "The middle text entry in the Site/System name is invalid. Please correct and try again.";
                return false;
            }

            if (string.IsNullOrEmpty(_siteNamePartC))
                _siteNamePartC = "00";
            answer = rg.IsMatch(_siteNamePartC);
            _siteNamePartC = Regex.Replace(_siteNamePartC, "[^0-9a-zA-Z]+", "");
            if (_siteNamePartC.Length != 2 || answer)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions =
                    "The last text entry in the Site/System name is invalid. Please correct and try again.";
                return false;
            }

            if (string.IsNullOrEmpty(_siteNamePartC))
                _siteNamePartC = "00";
            // Slots 3 to 5 carry the three site name parts in order.
            buffToWrite[3] = _siteNamePartA;
            buffToWrite[4] = _siteNamePartB;
            buffToWrite[5] = _siteNamePartC;
            if (string.IsNullOrEmpty(_pressureAdjust))
                _pressureAdjust = "00.0";
            // answer first flags any character other than digits, dot, whitespace or minus. The
            // value is then cleaned, parsed with the invariant culture and re-formatted with
            // exactly one decimal. A failed parse leaves temp at zero, but answer is set, so the
            // check below still rejects it.
            rg = new Regex(@"[^0-9.\s-]+");
            answer = rg.IsMatch(_pressureAdjust);
            _pressureAdjust = Regex.Replace(_pressureAdjust, @"[^0-9.\\\s-]+", "");
            answer = !decimal.TryParse(_pressureAdjust, NumberStyles.Number, CultureInfo.InvariantCulture, out var temp) || answer;
            _pressureAdjust =
                string.Format(CultureInfo.InvariantCulture, "{0:0.0}",
                    temp); // Must use formatting with one decimal to leave .0 in resulting value.
            // One-digit values format to three characters and get a leading space: "2.5" becomes "
            // 2.5", "-1.5" and "12.3" stay four characters, and "123" formats as "123.0" and fails
            // the length check.
            if (_pressureAdjust.Length == 3)
                _pressureAdjust = " " + _pressureAdjust;
            if (_pressureAdjust.Length != 4 || answer)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions = "The Pressure Adjust value is invalid. Please correct and try agin.";
                return false;
            }

            // Joins characters 0–1 and 3, e.g. " 2.5" becomes " 25" and "-1.5" becomes "-15".
            buffToWrite[6] = _pressureAdjust.Substring(0, 2); //drops the decimal pt:.
            buffToWrite[6] += _pressureAdjust.Substring(3, 1);
            if (string.IsNullOrEmpty(_temperatureAdjust))
                _temperatureAdjust = "00.0";
            // Same clean, parse, format and pad steps as the pressure value, with the same
            // four-character rule.
            rg = new Regex(@"[^0-9.\s-]+");
            answer = rg.IsMatch(_temperatureAdjust);
            _temperatureAdjust = Regex.Replace(_temperatureAdjust, @"[^0-9.\\\s-]+", "");
            answer = !decimal.TryParse(_temperatureAdjust, NumberStyles.Number, CultureInfo.InvariantCulture, out temp) || answer;
            _temperatureAdjust =
                string.Format(CultureInfo.InvariantCulture, "{0:0.0}",
                    temp); // Must use formatting with one decimal to leave .0 in resulting value.
            if (_temperatureAdjust.Length == 3)
                _temperatureAdjust = " " + _temperatureAdjust;
            if (_temperatureAdjust.Length != 4 || answer)
            {
                _connectionStatus = "Configuration failed to be sent at " + DateTime.Now;
                _errorInstructions = "The Temperature Adjust value is invalid. Please correct and try agin.";
                return false;
            }

            // Same packing as the pressure value, e.g. "12.3" becomes "123".
            buffToWrite[7] = _temperatureAdjust.Substring(0, 2); // Drops the decimal pt:
            buffToWrite[7] += _temperatureAdjust.Substring(3, 1);
            //note: keep it simple here, since only one item:
            buffToWrite[8] = _timeZoneOffset;
            // The time zone offset fills slot 8 unchecked and may be null. The status text says
            // "sent" whatever the result, so callers must rely on the returned bool.
            _isSuccessful = IxvotiaUsbXpressCmds.SendConfigCmd(_device.DeviceHandle, buffToWrite);
            await Task.Delay(10);
            _connectionStatus = "Configuration sent at " + DateTime.Now;
            return _isSuccessful;
        }
    }
}
