/*
 * Keeps the receiver's sensor-tag settings and converts tag codes and barometric pressure between
 * units. The constructor loads the saved settings from the current user's registry through
 * RegistryRead. RegistrySave writes them back as strings, which the name-lookup methods map to and
 * from the enums. Pressure conversion pivots on mBar: ConvertPressureTo_mBar stores the reference
 * pressure in mBar and ConvertPressureToDepth subtracts it, so the first has to run before depths
 * are computed. ImportSensorTagCodes fills SensorTagCodes from a code file, and several
 * conversions and lookups overwrite the shared unit field as a side effect.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using Ixvotia.NetFramework_Lib;

namespace WellaVik.Core.Models
{
    public class IxvotiaSensorTagInfo
    {
        /// <summary>
        /// Backs TypeOfDepthTag. RegistryRead sets it from the saved name, and RegistrySave writes
        /// its name back.
        /// </summary>
        private PressureTagType _typeOfPressureTag;
        /// <summary>
        /// The currently selected pressure unit. Besides the PressureUnit setter,
        /// GetPressureUnitStringName and both pressure conversions overwrite it whenever they run.
        /// </summary>
        private PressureUnitTypes _units;
        private TemperatureTagType _typeOfTemperatureTag;
        /// <summary>
        /// Depth-tag flags. RegistryRead turns on at most one of the three pulse flags, matching
        /// the saved pressure tag type, and clears all of them when depth tags are switched off.
        /// </summary>
        private bool _isUsingDepth;
        private bool _isUsingDepthSinglePulse;
        private bool _isUsingDepthStandardDoublePulse;
        private bool _isUsingDepthStandardTriplePulse;
        /// <summary>
        /// Temperature-tag flags. RegistryRead turns on at most one of the three format flags, and
        /// the 4g alternating flag changes how ConvertTemperatureFromCode decodes a code.
        /// </summary>
        private bool _isUsingTemperature;
        private bool _isUsingTemp4gAlternating;
        private bool _isUsingTempSinglePulse;
        private bool _isUsingTempStandard;
        /// <summary>
        /// Path of the sensor tag code file. RegistryRead falls back to a fixed default path when
        /// none is saved.
        /// </summary>
        private string _codeFileName;
        /// <summary>
        /// Set by ImportSensorTagCodes when it fails. Nothing in this class clears it on success.
        /// </summary>
        private string _errorMessage;
        private string _pressureUnitName;
        /// <summary>
        /// Filled by ImportSensorTagCodes with one nine-character, upper-cased entry for each line
        /// that contains G72. It stays null until an import gets past its counting pass.
        /// </summary>
        private string[] _sensorTagCodesBuf;
        /// <summary>
        /// Display precision chosen by ConvertPressureFrom_mBar: 4 for atm and 2 for the other
        /// units.
        /// </summary>
        private int _pressureValNumDecimalPlaces;
        /// <summary>
        /// Station pressure in the unit held by _units, as saved in and read from the registry; it
        /// defaults to 29.47 inHg.
        /// </summary>
        private double _barometricPressureVal;
        /// <summary>
        /// Station pressure in mBar, truncated to two decimals by ConvertPressureTo_mBar.
        /// ConvertPressureToDepth uses it as the zero-depth reference.
        /// </summary>
        private double _barometricPressureVal_mbar;
        /// <summary>
        /// Result of whichever of the two unit conversions ran last.
        /// </summary>
        private double _pressureVal;
        /// <summary>
        /// Unit names in the same order as the PressureUnitTypes values 0 to 5, so a position in
        /// this list can be passed as the unit index to the conversion and lookup methods.
        /// </summary>
        private readonly ObservableCollection<string> _pressureUnitList;
        public PressureUnitTypes PressureUnit
        {
            get => _units;
            set => _units = value;
        }
        public PressureTagType TypeOfDepthTag
        {
            get => _typeOfPressureTag;
            set => _typeOfPressureTag = value;
        }
        public TemperatureTagType TypeOfTemperatureTag
        {
            get => _typeOfTemperatureTag;
            set => _typeOfTemperatureTag = value;
        }
        public bool IsUsingDepth
        {
            get => _isUsingDepth;
            set => _isUsingDepth = value;
        }
        public bool IsUsingDepthSinglePulse
        {
            get => _isUsingDepthSinglePulse;
            set => _isUsingDepthSinglePulse = value;
        }
        public bool IsUsingDepthStandardDoublePulse
        {
            get => _isUsingDepthStandardDoublePulse;
            set => _isUsingDepthStandardDoublePulse = value;
        }
        public bool IsUsingDepthStandardTriplePulse
        {
            get => _isUsingDepthStandardTriplePulse;
            set => _isUsingDepthStandardTriplePulse = value;
        }
        public bool IsUsingTemperature
        {
            get => _isUsingTemperature;
            set => _isUsingTemperature = value;
        }
        public bool IsUsingTemp4gAlternating
        {
            get => _isUsingTemp4gAlternating;
            set => _isUsingTemp4gAlternating = value;
        }
        public bool IsUsingTempSinglePulse
        {
            get => _isUsingTempSinglePulse;
            set => _isUsingTempSinglePulse = value;
        }
        public bool IsUsingTempStandard
        {
            get => _isUsingTempStandard;
            set => _isUsingTempStandard = value;
        }
        public string CodeFileName
        {
            get => _codeFileName;
            set => _codeFileName = value;
        }
        public string ErrorMessage
        {
            get => _errorMessage;
            set => _errorMessage = value;
        }
        public string PressureUnitName
        {
            get => _pressureUnitName;
            set => _pressureUnitName = value;
        }
        /// <summary>
        /// In the unit given by PressureUnit, unlike BarometricPressure_mBar, which is always in
        /// mBar once ConvertPressureTo_mBar has run.
        /// </summary>
        public double BarometricPressure
        {
            get => _barometricPressureVal;
            set => _barometricPressureVal = value;
        }
        public double BarometricPressure_mBar
        {
            get => _barometricPressureVal_mbar;
            set => _barometricPressureVal_mbar = value;
        }
        public double PressureValue
        {
            get => _pressureVal;
            set => _pressureVal = value;
        }
        public int PressureValNumDecimalPlaces
        {
            get => _pressureValNumDecimalPlaces;
            set => _pressureValNumDecimalPlaces = value;
        }
        public string[] SensorTagCodes
        {
            get => _sensorTagCodesBuf;
            set => _sensorTagCodesBuf = value;
        }
        public ObservableCollection<string> PressureUnitList => _pressureUnitList;

        /// <summary>
        /// Reads the saved settings before anything else. Because RegistryRead uses CreateSubKey,
        /// building an instance creates the settings key path when it is missing.
        /// </summary>
        public IxvotiaSensorTagInfo()
        {
            RegistryRead();
            _pressureUnitList = new ObservableCollection<string>()
            {
                "atm", "inHg", "kPa", "mBar","mmHg", "psi"
            };
        }

        /// <summary>
        /// Converts a value in the unit at pressureUnitIdx to mBar, stores it as both the depth
        /// reference and the last converted value, and returns it truncated to two decimals.
        /// Example: index 1 (inHg) with 29.47 gives 997.9685… mBar, which truncates to 997.96. An
        /// index outside 0 to 5 matches no case, so the previous mBar reference is truncated again
        /// and returned.
        /// </summary>
        public double ConvertPressureTo_mBar(int pressureUnitIdx, double startingPressureValue)
        {
            string unitName;
            unitName = GetPressureUnitStringName(pressureUnitIdx);

            switch (unitName)
            {
                case "atm":
                    _barometricPressureVal_mbar = (startingPressureValue * 1013.25);
                    _units = PressureUnitTypes.atm;
                    break;

                case "inHg":
                    // Each case multiplies by that unit's mBar factor and records the unit.
                    // ConvertPressureFrom_mBar divides by the same factors, so changing one means
                    // changing both.
                    _barometricPressureVal_mbar = (startingPressureValue *  33.8638815);
                    _units = PressureUnitTypes.inHg;
                    break;

                case "kPa":
                    _barometricPressureVal_mbar = (startingPressureValue * 10.0);
                    _units = PressureUnitTypes.kPa;
                    break;

                case "mBar":
                    _barometricPressureVal_mbar = startingPressureValue;
                    _units = PressureUnitTypes.mBar;
                    break;

                case "mmHg":
                    _barometricPressureVal_mbar = (startingPressureValue * 1.3332239);
                    _units = PressureUnitTypes.mmHg;
                    break;

                case "psi":
                    _barometricPressureVal_mbar = (startingPressureValue * 68.9475728);
                    _units = PressureUnitTypes.psi;
                    break;
            }
                    
            // Multiplying by 100, casting to int and dividing back truncates toward zero rather
            // than rounding. So 997.9685 becomes 997.96, and a negative value moves up toward
            // zero.
            _barometricPressureVal_mbar *= 100.0;                              // Math Trunk to 2 decimal places
            _barometricPressureVal_mbar = (int)_barometricPressureVal_mbar;
            _barometricPressureVal_mbar /= 100.0; 

            _pressureVal = _barometricPressureVal_mbar;

            return _pressureVal;
        }

        /// <summary>
        /// Reads the four characters after the first three as a hexadecimal number and divides by
        /// 2.5; for example, "0A00" there is 2560 and gives 1024. A code shorter than seven
        /// characters, or with non-hex digits in that range, throws.
        /// </summary>
        public double ConvertPressureFromCode(string fullcode)
        {
            return Convert.ToInt32(fullcode.Substring(3, 4), 16) / 2.5;
        }

        /// <summary>
        /// Subtracts the stored mBar reference from pressure, scales by 10.197, then divides by
        /// 1000 and rounds to two decimals. Example: pressure 1100 with a reference of 1000 gives
        /// 1019.7, then (1019.7 + 5) / 10 = 102.47, which casts to 102 and divides by 100 to give
        /// 1.02. The reference comes from ConvertPressureTo_mBar, so that has to run first.
        /// </summary>
        public double ConvertPressureToDepth(double pressure, PressureUnitTypes pUnits)
        {
            double depth;

            depth = (pressure - _barometricPressureVal_mbar) * 10.197;
            // The (x / 1000) * 1000 step leaves x unchanged apart from floating-point rounding.
            // Adding 5 before dividing by 10 and casting rounds half up for positive values, while
            // the cast truncates toward zero for negative ones, so -1019.7 ends as -1.01.
            depth = (int)(((depth / 1000) * 1000.0 + 5) / 10);
            depth /= 100.0;
            return depth;
        }
        
        /// <summary>
        /// The inverse of ConvertPressureTo_mBar. It divides an mBar value by the factor for the
        /// unit at pressureUnitIdx, truncates it, records the display precision and unit, and
        /// stores the result as the last converted value. Example: 1013.25 mBar to psi (index 5) is
        /// 14.6959…, truncated to 14.69.
        /// </summary>
        public double ConvertPressureFrom_mBar(int pressureUnitIdx, double mBarPressureValue)
        {
            double pressureVal;
            string unitName;
            unitName = GetPressureUnitStringName(pressureUnitIdx);
            // Starts from the input, so an index outside 0 to 5 returns the mBar value unchanged
            // and leaves the decimal-place count as it was.
            pressureVal = mBarPressureValue;

            switch (unitName)
            {
                case "atm":
                    // atm keeps four decimals, kPa and mmHg keep three, and inHg, mBar and psi
                    // keep two. The decimal-place field is 2 for every unit except atm.
                    _pressureValNumDecimalPlaces = 4;
                    pressureVal = mBarPressureValue / 1013.25;
                    _units = PressureUnitTypes.atm;
                    pressureVal *= 10000.0;
                    pressureVal = (int)pressureVal;
                    pressureVal /= 10000.0;
                    break;

                case "inHg":
                    _pressureValNumDecimalPlaces = 2;
                    pressureVal = mBarPressureValue / 33.8638815;
                    _units = PressureUnitTypes.inHg;
                    pressureVal *= 100.0;
                    pressureVal = (int)pressureVal;
                    pressureVal /= 100.0;
                    break;

                case "kPa":
                    _pressureValNumDecimalPlaces = 2;
                    pressureVal = mBarPressureValue / 10.0;
                    _units = PressureUnitTypes.kPa;
                    pressureVal = (int)(pressureVal * 1000.0) / 1000.0;
                    break;

                case "mBar":
                    _pressureValNumDecimalPlaces = 2;
                    pressureVal = mBarPressureValue;
                    _units = PressureUnitTypes.mBar;
                    pressureVal = (int)(pressureVal * 100.0) / 100.0;
                    break;

                case "mmHg":
                    _pressureValNumDecimalPlaces = 2;
                    pressureVal = mBarPressureValue / 1.3332239;
                    _units = PressureUnitTypes.mmHg;
                    pressureVal = (int)(pressureVal * 1000.0) / 1000.0;
                    break;

                case "psi":
                    _pressureValNumDecimalPlaces = 2;
                    pressureVal = mBarPressureValue / 68.9475728;
                    _units = PressureUnitTypes.psi;
                    pressureVal *= 100.0;            // Math Trunk to 2 decimal places
                    pressureVal = (int)pressureVal;
                    pressureVal /= 100.0;
                    break;

            }
            _pressureVal = pressureVal;
            
            return _pressureVal;
        }

        /// <summary>
        /// Reads the same four hex characters as ConvertPressureFromCode. With the 4g alternating
        /// flag set, only the low five bits count, giving a whole number from 0 to 31; otherwise
        /// the value is read in hundredths. Example: "0A28" is 2600, which gives 26.00 normally and
        /// 8 (2600 &amp; 0x1F) in alternating mode.
        /// </summary>
        public double ConvertTemperatureFromCode(string fullcode)
        {
            double tempVal;
            int intTempVal;

            intTempVal = Convert.ToInt32(fullcode.Substring(3, 4), 16);           // convert temperature string from hex into decimal
            if (IsUsingTemp4gAlternating)
            {
                intTempVal &= 0x1F;                                                 // keep the 5 LSBs
                tempVal = (double)intTempVal;
            }
            else
            {
                tempVal = ((double)intTempVal)/100.0;
            }
            return tempVal;
        }

        /// <summary>
        /// Maps a unit name from the list to its enum value. Null or any unknown name yields atm,
        /// so a missing saved unit reads back as atm.
        /// </summary>
        public PressureUnitTypes GetPressureUnitFromStringName(string unitName)
        {
            PressureUnitTypes unitType;

            unitType = PressureUnitTypes.atm;

            switch (unitName)
            {
                case "atm":
                    unitType = PressureUnitTypes.atm;
                    break;

                case "inHg":
                    unitType = PressureUnitTypes.inHg;
                    break;

                case "kPa":
                    unitType = PressureUnitTypes.kPa;
                    break;

                case "mBar":
                    unitType = PressureUnitTypes.mBar;
                    break;

                case "mmHg":
                    unitType = PressureUnitTypes.mmHg;
                    break;

                case "psi":
                    unitType = PressureUnitTypes.psi;
                    break;
            }
            return unitType;
        }
        
        /// <summary>
        /// Casts the integer to PressureTagType and returns its name, or an empty string for a
        /// value with no case. The names are the ones GetPressureTagTypeFromStringName accepts,
        /// which lets RegistrySave and RegistryRead round-trip the tag type.
        /// </summary>
        public string GetPressureTagTypeStringName(int inType)
        {
            string strType = "";

            switch ((PressureTagType) inType)
            {
                case PressureTagType.None:
                    strType = "None";
                    break;

                case PressureTagType.Single:
                    strType = "Single";
                    break;

                case PressureTagType.StandardDouble:
                    strType = "StandardDouble";
                    break;

                case PressureTagType.StandardTriple:
                    strType = "StandardTriple";
                    break;

            }

            return strType;
        }

        /// <summary>
        /// Null or an unrecognised name falls back to StandardTriple, so a missing saved tag type
        /// means triple-pulse depth tags.
        /// </summary>
        public PressureTagType GetPressureTagTypeFromStringName(string inTagType)
        {
            PressureTagType tagType;
            tagType = PressureTagType.StandardTriple;

            switch (inTagType)
            {
                case "None":
                    tagType = PressureTagType.None;
                    break;

                case "Single":
                    tagType = PressureTagType.Single;
                    break;

                case "StandardDouble":
                    tagType = PressureTagType.StandardDouble;
                    break;

                case "StandardTriple":
                    tagType = PressureTagType.StandardTriple;
                    break;
            }

            return tagType;
        }

        /// <summary>
        /// Besides returning the name, this stores the cast index in the shared unit field, even
        /// when the index is out of range and an empty string is returned. Both conversion methods
        /// rely on this call to pick their case.
        /// </summary>
        public string GetPressureUnitStringName(int unitIdx)
        {
            string str;
            str = "";
            _units = (PressureUnitTypes)unitIdx;

            switch (_units)
            {
                case PressureUnitTypes.atm:
                    str = "atm";
                    break;

                case PressureUnitTypes.inHg:
                    str = "inHg";
                    break;

                case PressureUnitTypes.kPa:
                    str = "kPa";
                    break;

                case PressureUnitTypes.mBar:
                    str = "mBar";
                    break;

                case PressureUnitTypes.mmHg:
                    str = "mmHg";
                    break;

                case PressureUnitTypes.psi:
                    str = "psi";
                    break;
            }
            return str;
        }


        /// <summary>
        /// Follows the same pattern as the pressure version. Its names match the strings
        /// RegistryRead compares against and the ones GetTemperatureTagTypeFromStringName accepts;
        /// unknown values give an empty string.
        /// </summary>
        public string GetTemperatureTypeStringName(int inType)
        {
            string strType = "";

            switch ((TemperatureTagType) inType)
            {
                case TemperatureTagType.None:
                    strType = "None";
                    break;

                case TemperatureTagType.Single:
                    strType = "Single";
                    break;

                case TemperatureTagType.Standard:
                    strType = "Standard";
                    break;

                case TemperatureTagType.Temp4gAlternating:
                    strType = "Temp4gAlternating";
                    break;
            }

            return strType;
        }

        /// <summary>
        /// Null or an unrecognised name falls back to Standard.
        /// </summary>
        public TemperatureTagType GetTemperatureTagTypeFromStringName(string inTagType)
        {
            TemperatureTagType tagType;
            tagType = TemperatureTagType.Standard;

            switch (inTagType)
            {
                case "None":
                    tagType = TemperatureTagType.None;
                    break;

                case "Single":
                    tagType = TemperatureTagType.Single;
                    break;

                case "Standard":
                    tagType = TemperatureTagType.Standard;
                    break;

                case "Temp4gAlternating":
                    tagType = TemperatureTagType.Temp4gAlternating;
                    break;
            }

            return tagType;
        }

        /// <summary>
        /// Loads the code file in two passes: the first counts lines containing G72 to size the
        /// array, and the second fills it. Returns true on success, including when no line matches
        /// and the array is empty. A missing file or any exception sets ErrorMessage, turns off
        /// usage flags and returns false. After an exception, the array may already have been
        /// replaced by a partly filled one.
        /// </summary>
        public bool ImportSensorTagCodes(string in_CodeFileName)
        {
            bool returnVal = false;
            int _sensorLineCnt = 0;
            // Progress marker put into the error message to show how far the import got. During
            // the second pass it holds up to the first three characters of the line being read.
            string diagstr = "20000";
            string _testStr;

            try
            {
                diagstr = "20080";

                if (File.Exists(in_CodeFileName))
                {
                    diagstr = "20120";
                    using FileStream _codeStream = new FileStream(in_CodeFileName, FileMode.Open);
                    using StreamReader _codestreamReader = new StreamReader(_codeStream);

                    _sensorLineCnt = 0;                                                 // read file from beginning to end first to count how many lines with "G72" exist
                    while (!_codestreamReader.EndOfStream)
                    {
                        _testStr = _codestreamReader.ReadLine();
                        if (_testStr.Contains("G72"))
                        {
                            _sensorLineCnt++;
                        }
                    }

                    // Rewinds so the second pass sees the same lines the first one counted, which
                    // keeps the fill index inside the array sized below.
                    _codestreamReader.BaseStream.Position = 0L;                         // reset to read file again from beginning to end & reload sensor tag code array
                    _sensorTagCodesBuf = new string[_sensorLineCnt];
                    _sensorLineCnt = 0;
                    while (!_codestreamReader.EndOfStream)
                    {
                        _testStr = _codestreamReader.ReadLine();
                        diagstr = _testStr.Substring(0, Math.Min(3, _testStr.Length));

                        if(_testStr.Contains("G72"))
                            {
                                // Matching is case-sensitive. When G72 is not in the first three
                                // characters, only one leading character is dropped, as with a
                                // line starting with a quote before G72. The first nine characters
                                // are then kept and upper-cased; a line shorter than that throws
                                // and ends the import through the catch block.
                                if (!_testStr.Substring(0, 3).Contains("G72"))
                                {
                                    _testStr = _testStr.Substring(1);
                                }
                                _testStr = _testStr.Substring(0, 9);
                                _testStr = _testStr.ToUpper();
                                _sensorTagCodesBuf[_sensorLineCnt] = _testStr;
                                _sensorLineCnt++;
                            }
                    }
                    diagstr += " 20140";
                    _codeStream.Close();

                } 
                else
                {
                    // The message embeds the path that was not found, and the existing code array
                    // is left as it was.
                    _errorMessage = "Error Importing Sensor Tag Codes 6090130: Selected target file <" + in_CodeFileName + "> can not be found.";
                    _isUsingTemperature = false;
                    _isUsingDepth = false;
                    _isUsingDepthSinglePulse = false;
                    _isUsingDepthStandardDoublePulse = false;
                    _isUsingDepthStandardTriplePulse = false;
                    _isUsingTemp4gAlternating = false;
                    _isUsingTempSinglePulse = false;
                    _isUsingTempStandard = false;
                    return returnVal;
                }
            }
            catch (Exception e)
            {
                // diagstr tells which stage failed, and e.Message adds the exception's own text.
                _errorMessage = "Error Importing Sensor Tag Codes - CHECK FILE! : " + "Diag = 6090140, " + diagstr + ", " + e.Message;
                _isUsingTemperature = false;
                _isUsingDepth = false;
                _isUsingDepthSinglePulse = false;
                _isUsingDepthStandardTriplePulse = false;
                _isUsingTemp4gAlternating = false;
                _isUsingTempSinglePulse = false;
                _isUsingTempStandard = false;
                return returnVal;
            }

            returnVal = true;
            return returnVal;
         }
        
        /// <summary>
        /// GetPressureTagTypeStringName casts an int to this enum. So these assigned numbers, not
        /// the declaration order, decide which name an int maps to; RegistrySave passes the current
        /// value through that cast.
        /// </summary>
        public enum PressureTagType {None = 0, StandardDouble = 1, StandardTriple = 2, Single = 3 }

        public enum PressureUnitTypes { atm = 0, inHg = 1, kPa = 2, mBar = 3, mmHg = 4, psi = 5 }

        public enum TemperatureTagType { None = 0, Standard = 1, Temp4gAlternating = 2, Single = 3 }

        /// <summary>
        /// Loads settings from the Settings subkey under the current user's Software key, creating
        /// the vendor and product subkeys when absent. Depth flags, temperature flags, code file
        /// path and station pressure each load in their own try block. A failure in one group
        /// therefore falls back to that group's defaults without stopping the rest.
        /// </summary>
        public void RegistryRead()
        {
            string RegistryVal;

            RegistryVal = null;
            RegistryKey SoftwareKey;
            RegistryKey _companyKey;
            RegistryKey TridentKey;
            RegistryKey _SettingsKey;
			
	        // open registry key/subkeys for Settings - where values are saved and read when program goes in and out of play mode
            SoftwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
            // CreateSubKey opens the subkey if it exists and creates it otherwise, which is why
            // Software is opened with write access.
            _companyKey = SoftwareKey.CreateSubKey("Example Instruments Co");
            TridentKey = _companyKey.CreateSubKey("IXVOTIA Trident Receiver");
            _SettingsKey = TridentKey.CreateSubKey("Settings");

           // read "Settings" KEY
            try
            {
                // A saved "T", or no value at all, turns depth tags on. Anything else, such as the
                // "F" that RegistrySave writes, turns them off.
                RegistryVal = (string)_SettingsKey.GetValue("UsingDepthTags");
                if (RegistryVal == "T" || RegistryVal == null)
                {
                    _isUsingDepth = true;
                    RegistryVal = (string)_SettingsKey.GetValue("TypeOfPressureTag");
                    // Assigns the tag type and switches on it in one step. With no saved type, the
                    // lookup returns StandardTriple.
                    switch (_typeOfPressureTag = GetPressureTagTypeFromStringName(RegistryVal))
                    {
                        case PressureTagType.None:
                            _isUsingDepthSinglePulse = false;
                            _isUsingDepthStandardDoublePulse = false;
                            _isUsingDepthStandardTriplePulse = false;
                            break;

                        case PressureTagType.Single:
                            _isUsingDepthSinglePulse = true;
                            _isUsingDepthStandardDoublePulse = false;
                            _isUsingDepthStandardTriplePulse = false;
                            break;

                        case PressureTagType.StandardDouble:
                            _isUsingDepthSinglePulse = false;
                            _isUsingDepthStandardDoublePulse = true;
                            _isUsingDepthStandardTriplePulse = false;
                            break;

                        case PressureTagType.StandardTriple:
                            _isUsingDepthSinglePulse = false;
                            _isUsingDepthStandardDoublePulse = false;
                            _isUsingDepthStandardTriplePulse = true;
                            break;
                    }
                } 
                else  
                {
                    _isUsingDepth = false;
                    _isUsingDepthSinglePulse = false;
                    _isUsingDepthStandardTriplePulse = false;
                    _isUsingDepthStandardDoublePulse = false;
                }
            }
            catch (Exception)
            {
                // Reached when, for example, a value is not a string and the cast throws. Depth
                // tags are then on, with the triple-pulse flag set.
                _isUsingDepth = true;                                       // Defult Installation Values
                _isUsingDepthSinglePulse = false;
                _isUsingDepthStandardDoublePulse = false;
                _isUsingDepthStandardTriplePulse = true;
            }


            try
            {
                RegistryVal = (string)_SettingsKey.GetValue("UsingTemperatureTags");
                // Same on/off rule as depth tags. When the value is anything else, the temperature
                // flags are left as they are.
                if (RegistryVal == "T" || RegistryVal == null)
                {
                    _isUsingTemperature = true;
                    RegistryVal = (string)_SettingsKey.GetValue("TypeOfTemperatureTag");

                    // With no saved type, the format defaults to 4g alternating, whereas the catch
                    // block below falls back to Standard. An unrecognised name changes neither the
                    // flags nor the type.
                    if (RegistryVal == null)
                    {
                        _isUsingTemp4gAlternating = true;
                        _isUsingTempSinglePulse = false;
                        _isUsingTempStandard = false;
                        _typeOfTemperatureTag = TemperatureTagType.Temp4gAlternating;
                    } 
                    else if (RegistryVal == "Temp4gAlternating")
                    {
                        _isUsingTemp4gAlternating = true;
                        _isUsingTempSinglePulse = false;
                        _isUsingTempStandard = false;
                        _typeOfTemperatureTag = TemperatureTagType.Temp4gAlternating;
                    }
                    else if (RegistryVal == "Single")
                    {
                        _isUsingTemp4gAlternating = false;
                        _isUsingTempSinglePulse = true;
                        _isUsingTempStandard = false;
                        _typeOfTemperatureTag = TemperatureTagType.Single;
                    }
                    else if (RegistryVal == "Standard")
                    {
                        _isUsingTemp4gAlternating = false;
                        _isUsingTempSinglePulse = false;
                        _isUsingTempStandard = true;
                        _typeOfTemperatureTag = TemperatureTagType.Standard;
                    }
                }
            }
            catch (Exception)
            {
                _isUsingTemperature = true;                                       // Defult Installation Values
                _isUsingTemp4gAlternating = false;
                _isUsingTempSinglePulse = false;
                _isUsingTempStandard = true;
            }
            
            try
            {
                // A missing name falls back to a fixed default path. The file is not checked here;
                // ImportSensorTagCodes does that.
                _codeFileName = (string)_SettingsKey.GetValue("LastCodeFile");         // read the last sensor tag code file name 
                if (_codeFileName == null)
                {
                    _codeFileName = @"c:\Example Instruments Co\IXVOTIA Trident Receiver\Depth and Temperature Tags\SensorTagCodeFile.csv";
                }
            }
            catch (Exception)
            {
                _codeFileName = @"c:\Example Instruments Co\IXVOTIA Trident Receiver\Depth and Temperature Tags\SensorTagCodeFile.csv";
            }

            try
            {
                RegistryVal = (string)_SettingsKey.GetValue("LastPressureVal");        // read the last Barometric Pressure Station value used and the pressure units selected (bar, psi, etc.)
                if (RegistryVal == null)
                {
                    _barometricPressureVal = 29.47;
                    PressureUnit = PressureUnitTypes.inHg;
                } 
                else
                {
                    _barometricPressureVal = Convert.ToDouble(RegistryVal);
                    RegistryVal = (string)_SettingsKey.GetValue("LastPressureUnits");
                    PressureUnit = GetPressureUnitFromStringName(RegistryVal);
                }
            }
            catch (Exception)
            {
                _barometricPressureVal = 29.47;
                PressureUnit = PressureUnitTypes.inHg;
            }

            _SettingsKey.Close();
        }

        /// <summary>
        /// Writes the in-memory settings back under the same key: the two usage flags as "T" or
        /// "F", the code file path, the station pressure as text in its own unit, and the unit and
        /// tag-type names. The names come from the int-to-name lookups, so RegistryRead can map
        /// them back. The individual pulse and format flags are not written; RegistryRead derives
        /// them from the tag types.
        /// </summary>
        public void RegistrySave()
        {
            string RegistryVal;

            RegistryKey SoftwareKey;
            RegistryKey _companyKey;
            RegistryKey TridentKey;
            RegistryKey _SettingsKey;

            // open registry key/subkeys for Settings - where values are saved and read when program goes in and out of play mode
            SoftwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
            _companyKey = SoftwareKey.CreateSubKey("Example Instruments Co");
            TridentKey = _companyKey.CreateSubKey("IXVOTIA Trident Receiver");
            _SettingsKey = TridentKey.CreateSubKey("Settings");

            try
            {
                if (_isUsingDepth)
                {
                    RegistryVal = "T";
                }
                else
                {
                    RegistryVal = "F";
                }
                _SettingsKey.SetValue("UsingDepthTags", RegistryVal);

                if (_isUsingTemperature)
                {
                    RegistryVal = "T";
                } 
                else
                {
                    RegistryVal = "F";
                }

                _SettingsKey.SetValue("UsingTemperatureTags", RegistryVal);

                // Skipped when null, because RegistryKey.SetValue throws on a null value.
                if (_codeFileName != null)
                {
                    _SettingsKey.SetValue("LastCodeFile", _codeFileName);
                }
                // Stored in the user's unit, not in mBar.
                _SettingsKey.SetValue("LastPressureVal", Convert.ToString(_barometricPressureVal));
                
                // This call also sets _units to the value it already holds.
                RegistryVal = GetPressureUnitStringName((int)_units);
                _SettingsKey.SetValue("LastPressureUnits", RegistryVal);

                RegistryVal = GetPressureTagTypeStringName((int)_typeOfPressureTag);
                _SettingsKey.SetValue("TypeOfPressureTag", RegistryVal);

                RegistryVal = GetTemperatureTypeStringName((int)_typeOfTemperatureTag);
                _SettingsKey.SetValue("TypeOfTemperatureTag", RegistryVal);
         
            }
            catch (Exception)
            {
                // On any write failure, the in-memory station pressure resets to 29.47 inHg.
                // Values written before the failure stay in the registry.
                _barometricPressureVal = 29.47;
                PressureUnit = PressureUnitTypes.inHg;
            }

            _SettingsKey.Close();
        }
    }
}
