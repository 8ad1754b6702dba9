/*
 * Stores and reads this application's settings as values under the Windows registry key
 * HKEY_CURRENT_USER\Software\IXVOTIA Acoustics by GALVEFEN\SR Series\Settings. The constructor
 * opens or creates the application key once and keeps it. Each Load and Save method reopens
 * Settings into one shared field, reads or writes one group of values, and closes it before
 * returning. Load methods cache what they read in private fields, which read-only properties
 * expose, so those properties show defaults until the matching Load call has run. On/off flags are
 * stored as the strings "T" and "F", and most methods return null on success or a short error text
 * instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Globalization;

namespace WellaVik.Core.Models
{
    /// <summary>
    /// A class that contains IXVOTIA-specific registry parameters.  It has public accessors for all of the actual values
    /// saved to the registry.  The goal is that loading and saving registry values is only handled by this class.
    /// </summary>
    public class IxvotiaRegistryParams
    {
        /// <summary>
        /// Private variables for the registry values
        /// </summary>
        private bool _isDriverInstalled;
        /// <summary>
        /// Like every flag here, this starts false and changes only when a Load method runs; in
        /// most Load methods only an exact stored "T" makes a flag true, so "t", "True", "F" or a
        /// missing value all read as false.
        /// </summary>
        private bool _isFiltering;
        private bool _isFilterOfReflectionsActive;
        private bool _isFilterOfLongPeriodsActive;
        private bool _isGpsLogActive;
        private bool _isGpsLogFunctionalityInstalled;
        private bool _isHourlyLogActive;
        /// <summary>
        /// Starts false, but LoadLoggingParams uses the opposite rule from the other flags: it
        /// becomes false only for an exact stored "F", so on a first run with no stored value it
        /// turns true.
        /// </summary>
        private bool _isSummarizingData;
        private bool _isUsingLogFile;

        /// <summary>
        /// These literal defaults are what the properties return before any Load call, and the Load
        /// methods write the same literals back when a value is missing or unreadable, so the two
        /// places must be changed together.
        /// </summary>
        private string _accessLevel = "Field";
        /// <summary>
        /// The audio limits are kept as text exactly as read; nothing in this class checks that
        /// either one is numeric or that the minimum is below the maximum.
        /// </summary>
        private string _audioMaxFreqString = "5000";
        private string _audioMinFreqString = "250";
        /// <summary>
        /// Only SaveLogFileParams and SaveManagerParams set this, to the raw exception text, and no
        /// method clears it on success, so it can still hold an earlier error after a later call
        /// succeeds.
        /// </summary>
        private string _errorMessage;
        /// <summary>
        /// FilterReflectionPeriod parses this with the invariant culture, so a dot is the decimal
        /// separator: "0.500" gives 0.5 no matter what the machine's regional settings are.
        /// </summary>
        private string _filterReflectionPeriod = "0.500"; //double.TryParse used
        private string _filterLongPeriod = "300"; //int.TryParse used
        /// <summary>
        /// Both GPS strings stay "N/A" until LoadGpsParams finds a stored value, and they go back
        /// to "N/A" if a read fails, so here "N/A" means no usable stored value.
        /// </summary>
        private string _gpsBaud = "N/A";
        private string _gpsComPort = "N/A";



        /// <summary>
        /// Get a reference to the registry key, and a few sub keys that point to specific locations.  **Open these keys as 'read/write'**
        /// </summary>
        private readonly RegistryKey _softwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
        private readonly RegistryKey _GALVEFENKey;
        /// <summary>
        /// The constructor assigns this key and _GALVEFENKey once, and both stay open for the life
        /// of the object; every Load and Save method opens Settings beneath _AppKey.
        /// </summary>
        private readonly RegistryKey _AppKey;
        /// <summary>
        /// Not readonly because every Load and Save method stores a newly opened Settings key here
        /// and closes it before returning; between calls it holds a closed key, or null before the
        /// first call.
        /// </summary>
        private RegistryKey _SettingsKey;

        /// <summary>
        /// Create public aceessors for the registry variables
        /// </summary>
        public bool IsDriverInstalled { get { return _isDriverInstalled; } }
        public bool IsFiltering { get { return _isFiltering; } }
        public bool IsFilterOfLongPeriodsActive { get { return _isFilterOfLongPeriodsActive; } }
        public bool IsFilterOfReflectionsActive { get { return _isFilterOfReflectionsActive; } }
        public bool IsGpsLogActive { get { return _isGpsLogActive; } }
        /// <summary>
        /// Reports _isGpsLogFunctionalityInstalled, which only LoadGpsLogFunInstallParams fills.
        /// </summary>
        public bool IsGpsLogFunDriverInstalled { get { return _isGpsLogFunctionalityInstalled; } }
        public bool IsHourlyLogActive { get { return _isHourlyLogActive; } }
        public bool IsSummarizingData { get { return _isSummarizingData; } }
        public bool IsUsingLogFile { get { return _isUsingLogFile; } }
        /// <summary>
        /// The only writable property; SaveManagerParams writes whatever value is set here, so
        /// assign it before that call, and a later LoadManagerParams replaces it with the stored
        /// value.
        /// </summary>
        public string AccessLevel { get { return _accessLevel; } set { _accessLevel = value; } }
        public string AudioMaxFreqString { get { return _audioMaxFreqString; } }
        public string AudioMinFreqString { get { return _audioMinFreqString; } }
        public string ErrorMessage { get { return _errorMessage; } }
        public string GpsBaud { get { return _gpsBaud; } }
        public string GpsComPort { get { return _gpsComPort; } }
        public string FilterLongPeriodString { get { return _filterLongPeriod; } }
        public string FilterReflectionPeriodString { get { return _filterReflectionPeriod; } }
        /// <summary>
        /// Converts on every read with the invariant culture, for example "300" gives 300.0; the
        /// Load methods replace only a missing value and not a malformed one, so a stored text that
        /// is not a number makes this getter throw FormatException.
        /// </summary>
        public double FilterLongPeriod { get { return Convert.ToDouble(_filterLongPeriod, CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Same conversion for the reflection period; the default "0.500" gives 0.5.
        /// </summary>
        public double FilterReflectionPeriod { get { return Convert.ToDouble(_filterReflectionPeriod, CultureInfo.InvariantCulture); } }

        #region Constructors

        /// <summary>
        /// Constructs a registry param accessor class
        /// </summary>
        public IxvotiaRegistryParams()
        {
            //Setup the location of the settings
            _GALVEFENKey = _softwareKey.CreateSubKey("IXVOTIA Acoustics by GALVEFEN");
            // CreateSubKey opens a key if it exists and creates it if not, so the first run builds
            // the application key path and later runs reuse it; the _softwareKey field initializer
            // runs before this constructor body, which is why that key is already open here with
            // write access.
            _AppKey = _GALVEFENKey.CreateSubKey("SR Series");
        }

        #endregion

        #region Public Getting Methods
        /// <summary> 
        /// Get the Last Data Folder From the Registry
        /// </summary>
        /// <returns></returns>
        public string LoadLastCombineDataFolder()
        {
            // Settings is opened again on every call because every method closes it before
            // returning.
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            string lastDataFolder;
            try
            {
                // For a missing value GetValue returns null and the cast lets null through, so a
                // first run returns null, not an empty string; the catch runs only if the read or
                // the string cast throws, for example when the stored value is not a string.
                lastDataFolder = (string)_SettingsKey.GetValue("LastCombineDataFolder");
            }
            catch (Exception)
            {
                lastDataFolder = @"";
            }

            // Closing releases the handle, and the next call opens a new one through CreateSubKey.
            _SettingsKey.Close();
            return lastDataFolder;
        }

        /// <summary> 
        /// Get the Last Data Folder From the Registry
        /// </summary>
        /// <returns></returns>
        public string LoadLastFilterDataFolder()
        {
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            string lastDataFolder;
            try
            {
                // Reads LastDataFolder, the value that SaveLastDataFolder writes; the combine
                // folder is kept under its own value name, so the two folders are remembered
                // separately.
                lastDataFolder = (string)_SettingsKey.GetValue("LastDataFolder");
            }
            catch (Exception)
            {
                lastDataFolder = @"";
            }

            _SettingsKey.Close();
            return lastDataFolder;
        }

        #endregion

        #region Public Loading Methods
        /// <summary>
        /// Load Audio Parameters
        /// </summary>
        /// <returns></returns>
        public string LoadAudioParams()
        {
            // Stays null when both reads succeed; when both fail, the second catch overwrites the
            // first, so only the minimum-frequency message is returned.
            string message = null;

            //Load all of the logging settings
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            try
            {
                //Load the Frequency Settings
                try
                {
                    _audioMaxFreqString = (string)_SettingsKey.GetValue("AudioMaxAllowedFrequency");
                }
                catch (Exception)
                {
                    _audioMaxFreqString = "5000";
                    message = "Error - Loading the Maximum Allowed Audible Frequency from the registry";
                }
                // A missing value does not throw: GetValue returns null, and this restores the
                // default without setting a message, so a first run counts as success.
                if (_audioMaxFreqString == null)
                {
                    _audioMaxFreqString = "5000";    //Set the audio to be allowed to go to 5HKz
                }

                try
                {
                    // Each frequency is read in its own try, so a bad maximum does not stop the
                    // minimum from loading.
                    _audioMinFreqString = (string)_SettingsKey.GetValue("AudioMinAllowedFrequency");
                }
                catch (Exception)
                {
                    _audioMinFreqString = "250";
                    message = "Error - Loading the Minimum Allowed Audible Frequency from the registry";
                }
                if (_audioMinFreqString == null)
                {
                    _audioMinFreqString = "250";    //Set the audio to be allowed to go to 250Hz
                }
            }
            catch (Exception)
            {
                message = "Error - Loading the Filter Settings from the registry";
            }

            _SettingsKey.Close();

            return message;
        }
        /// <summary>
        /// Load Driver Status from the registry
        /// </summary>
        /// <returns></returns>
        public string LoadDriverParams()
        {
            // Stays null if the read throws, so a failed read gives the same result as a missing
            // value.
            string stringValue = null;
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");

            //Load the driver status
            try
            {
                stringValue = (string)_SettingsKey.GetValue("IsUsbDriverInstalled");
            }
            catch (Exception)
            {
                message = "Error - Loading USB Driver Install Status from registry";
            }
            // A missing value, a failed read and "F" all give false; only an exact "T" gives true,
            // and the flag is reassigned every time, so an earlier true does not survive a failed
            // read.
            if (stringValue != "T")
            {
                _isDriverInstalled = false;
            }
            else
            {
                _isDriverInstalled = true;
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Load File Filter Params
        /// </summary>
        /// <returns></returns>
        public string LoadFileFilterParams()
        {
            string stringValue = null;
            string stringValue1 = null;             //Filtering activation switch
            string stringValue2 = null;             //Filtering activation switch
            string message = null;

            //Load all of the logging settings
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            // Each of the five values has its own try, so one unreadable entry does not stop the
            // others from loading; LoadRealTimeFilterParams reads the same five values into the
            // same fields.
            try
            {
                //Load the Booleans
                try
                {
                    stringValue = (string)_SettingsKey.GetValue("InfrequentTxsFilterIsActive");
                }
                catch (Exception)
                {
                    _isFilterOfLongPeriodsActive = false;
                    message = "Error - Loading the enable Filtering Tx output with long periods from the registry";
                }
                // After a throw, stringValue is still null, so the outcome depends only on the
                // stored text: "T" gives true, while "F", "true" or no value gives false.
                if (stringValue == "T")
                {
                    _isFilterOfLongPeriodsActive = true;
                }
                else
                {
                    _isFilterOfLongPeriodsActive = false;
                }

                try
                {
                    stringValue1 = (string)_SettingsKey.GetValue("FilteringReflectionsIsActive");
                }
                catch (Exception)
                {
                    _isFilterOfReflectionsActive = false;
                    message = "Error - Loading the enable of Reflection Filtering from the registry";
                }
                if (stringValue1 == "T")
                {
                    _isFilterOfReflectionsActive = true;
                }
                else
                {
                    _isFilterOfReflectionsActive = false;
                }

                try
                {
                    stringValue2 = (string)_SettingsKey.GetValue("IsFilterActive");
                }
                catch (Exception)
                {
                    _isFiltering = false;
                    message = "Error - Loading the enable of Filtering from the registry";
                }
                if (stringValue2 == "T")
                {
                    _isFiltering = true;
                }
                else
                {
                    _isFiltering = false;
                }

                try
                {
                    // The stored text is checked only for null; a non-numeric string is kept
                    // unchanged and fails later, when the FilterLongPeriod property converts it.
                    _filterLongPeriod = (string)_SettingsKey.GetValue("InfrequentTxFilterPeriod");
                }
                catch (Exception)
                {
                    _filterLongPeriod = "300";
                    message = "Error - Loading the Long Period value to Filter from the registry";
                }
                if (_filterLongPeriod == null)
                {
                    _filterLongPeriod = "300";
                }

                try
                {
                    // The reflection period is handled like the long period: null becomes "0.500",
                    // and any other text is kept unchanged for FilterReflectionPeriod to parse.
                    _filterReflectionPeriod = (string)_SettingsKey.GetValue("ReflectionFilterPeriod");
                }
                catch (Exception)
                {
                    _filterReflectionPeriod = "0.500";
                    message = "Error - Loading the Long Period value to Filter from the registry";
                }
                if (_filterReflectionPeriod == null)
                {
                    _filterReflectionPeriod = "0.500";
                }
            }
            catch (Exception)
            {
                message = "Error - Loading the Filter Settings from the registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Load the Gps Log Functionality install registry parameters
        /// </summary>
        /// <returns></returns>
        public string LoadGpsLogFunInstallParams()
        {
            string stringValue = null;
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                stringValue = (string)_SettingsKey.GetValue("IsGpsLogFunctionalityInstalled");
            }
            catch (Exception)
            {
                message = "Error - Loading GPS Functionality Install Status from registry";
            }
            // Uses the same rule as the driver flag: only an exact "T" makes the GPS log feature
            // count as installed.
            if (stringValue != "T")
            {
                _isGpsLogFunctionalityInstalled = false;
            }
            else
            {
                _isGpsLogFunctionalityInstalled = true;
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Load the Gps Register Settings
        /// </summary>
        /// <returns></returns>
        public string LoadGpsParams()
        {
            string stringValue = null;
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            //Load the Booleans
            try
            {
                // The @ prefix has no effect on these names because they contain no escapes, so
                // they match the plain literals that SaveGpsParams writes.
                stringValue = (string)_SettingsKey.GetValue(@"GpsLogActive");
            }
            catch (Exception)
            {
                _isGpsLogActive = false;
                message = "Error - Loading the enable Gps Setting from the registry";
            }
            // A stored "T" turns GPS logging on; a missing value or a failed read leaves it off.
            if (stringValue == "T")
            {
                _isGpsLogActive = true;
            }
            else
            {
                _isGpsLogActive = false;
            }

            try
            {
                // A failed read resets the baud to "N/A" instead of keeping the earlier value,
                // which differs from LoadManagerParams, where the access level keeps its earlier
                // value when the read fails.
                _gpsBaud = (string)_SettingsKey.GetValue(@"GpsBaud");
            }
            catch (Exception)
            {
                _gpsBaud = "N/A";
                message = "Error - Loading the GPS Baud Setting from the registry";
            }
            if (_gpsBaud == null)
            {
                _gpsBaud = "N/A";
            }

            try
            {
                _gpsComPort = (string)_SettingsKey.GetValue(@"GpsPort");
            }
            catch (Exception)
            {
                _gpsComPort = "N/A";
                message = "Error - Loading the Gps Com Port Setting from the registry";
            }
            if (_gpsComPort == null)
            {
                _gpsComPort = "N/A";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Load SD Card Logging params
        /// </summary>
        /// <returns></returns>
        public string LoadLoggingParams()
        {
            string stringValue = null;
            string message = null;

            //Load all of the logging settings
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            //Load the Booleans
            try
            {
                stringValue = (string)_SettingsKey.GetValue("SummarizeData");
            }
            catch (Exception)
            {
                _isSummarizingData = true;
                message = "Error - Loading the logging screen setting from the registry";
            }
            // Here any value other than an exact "F" turns summarizing on: no SummarizeData value
            // gives true, "F" gives false, and "T" or "no" gives true.
            if (stringValue == "F")
            {
                _isSummarizingData = false;
            }
            else
            {
                _isSummarizingData = true;
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Load Log File Params for logging
        /// </summary>
        public void LoadLogFileParams()
        {
            // This method returns nothing, so unlike the other Load methods the caller gets no
            // error text; a failure shows only in the resulting flag values.
            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // The cast is inline, so a stored value that is not a string throws
                // InvalidCastException into the catch below, which turns log-file use off.
                if ((string)_SettingsKey.GetValue("UseLogFile") == "T")
                {
                    _isUsingLogFile = true;
                }
                else
                {
                    _isUsingLogFile = false;
                }
            }
            catch (Exception)
            {
                _isUsingLogFile = false;
            }

            try
            {
                // A missing HourlyLogFiles value is not equal to "T" and so gives false.
                if ((string)_SettingsKey.GetValue("HourlyLogFiles") == "T")
                {
                    _isHourlyLogActive = true;
                }
                else
                {
                    _isHourlyLogActive = false;
                }
            }
            catch (Exception)
            {
                // A read that throws ends here and gives true, so a read failure and a missing
                // value end in different states.
                _isHourlyLogActive = true;
            }
            _SettingsKey.Close();
        }

        /// <summary>
        /// Load Access Level
        /// </summary>
        /// <returns></returns>
        public string LoadManagerParams()
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // If this read throws, _accessLevel keeps whatever it already held, either the
                // "Field" default or a value set through AccessLevel.
                _accessLevel = (string)_SettingsKey.GetValue("AccessLevel");
            }
            catch (Exception)
            {
                message = "Error - Loading Access Level from registry";
            }

            // A missing value comes back as null and becomes "Field"; an empty stored string is
            // not null, so it stays empty.
            if (_accessLevel == null)
            {
                _accessLevel = "Field"; //Use Field Level access if we didn't have a setting

            }

            _SettingsKey.Close();


            return message;
        }

        /// <summary>
        /// Load the Real Time Filter Params
        /// </summary>
        /// <returns></returns>
        public string LoadRealTimeFilterParams()
        {
            string stringValue = null;
            string stringValue1 = null;             //Filtering activation switch
            string stringValue2 = null;             //Filtering activation switch
            string message = null;

            //Load all of the logging settings
            _SettingsKey = _AppKey.CreateSubKey("Settings");

            //Load the Booleans
            try
            {
                // Reads the same five values with the same "T"-only rule as LoadFileFilterParams,
                // so calling either one leaves the fields in the same state; only the error texts
                // differ.
                stringValue = (string)_SettingsKey.GetValue("IsFilterActive");
            }
            catch (Exception)
            {
                message = "Error - Loading Driver Install Status from registry";
            }
            if (stringValue != "T")
            {
                _isFiltering = false;
            }
            else
            {
                _isFiltering = true;
            }

            try
            {
                stringValue1 = (string)_SettingsKey.GetValue("FilteringReflectionsIsActive");
            }
            catch (Exception)
            {
                message = "Error - Loading Reflection Filter setting from registry";
            }
            if (stringValue1 != "T")
            {
                _isFilterOfReflectionsActive = false;
            }
            else
            {
                _isFilterOfReflectionsActive = true;
            }

            try
            {
                stringValue2 = (string)_SettingsKey.GetValue("InfrequentTxsFilterIsActive");
            }
            catch (Exception)
            {
                message = "Error - Loading Reflection Filter setting from registry";
            }
            if (stringValue2 != "T")
            {
                _isFilterOfLongPeriodsActive = false;
            }
            else
            {
                _isFilterOfLongPeriodsActive = true;
            }

            try
            {
                // Like the file-filter loader, this checks only for null and replaces it with
                // "300"; any other text is kept for FilterLongPeriod to convert.
                _filterLongPeriod = (string)_SettingsKey.GetValue("InfrequentTxFilterPeriod");
            }
            catch (Exception)
            {
                _filterLongPeriod = "300";
                message = "Error - Loading the Infrequent decode period filter setting from the registry";
            }
            if (_filterLongPeriod == null)
            {
                _filterLongPeriod = "300";
            }

            try
            {
                _filterReflectionPeriod = (string)_SettingsKey.GetValue("ReflectionFilterPeriod");
            }
            catch (Exception)
            {
                _filterReflectionPeriod = "0.500";
                message = "Error - Loading the filter reflection period setting from the registry";
            }
            if (_filterReflectionPeriod == null)
            {
                _filterReflectionPeriod = "0.500";
            }


            _SettingsKey.Close();

            return message;
        }
        #endregion
        #region Public Saving Methods

        /// <summary>
        /// Save the parameters for the driver installation switch
        /// </summary>
        /// <param name="isDriverInstalled">driver status</param>
        /// <returns></returns>
        public string SaveDriverParams(bool isDriverInstalled)
        {
            string message = null;

            // Opening Settings happens before the try, as in most methods here, so an error while
            // opening the key reaches the caller as an exception, not as a returned message.
            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                if (isDriverInstalled)
                {
                    // Flags are stored as the strings "T" and "F", which is what the string casts
                    // in LoadDriverParams expect to read back.
                    _SettingsKey.SetValue("IsUsbDriverInstalled", "T");
                }
                else
                {
                    _SettingsKey.SetValue("IsUsbDriverInstalled", "F");
                }
            }
            catch (Exception)
            {
                message = "Error saving driver install status to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save Audio Frequency Settings
        /// </summary>
        /// <param name="audio"></param>
        /// <returns></returns>
        public string SaveAudioFrequencyParams(IxvotiaAudio audio)
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // Both values are written inside one try, so if the first SetValue throws, the
                // second is skipped and the caller gets a single message; SetValue picks the
                // registry value kind from each property's runtime type.
                _SettingsKey.SetValue("AudioMaxAllowedFrequency", audio.AudioMaxFrequencyAllowed);
                _SettingsKey.SetValue("AudioMinAllowedFrequency", audio.AudioMinFrequencyAllowed);
            }
            catch (Exception)
            {
                message = "Error saving Audio Frequency Settings to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary> 
        /// Set the Registry Entry for the Last Data Folder
        /// </summary>
        /// <returns></returns>
        public string SaveLastCombineDataFolder(string lstdataFolder)
        {
            string message = null;
            try
            {
                // Here the open happens inside the try; a null folder makes SetValue throw
                // ArgumentNullException, which becomes the returned message.
                _SettingsKey = _AppKey.CreateSubKey("Settings");
                _SettingsKey.SetValue("LastCombineDataFolder", lstdataFolder);
            }
            catch (Exception)
            {
                message = "Error saving Last Data Folder to registry";
            }
            _SettingsKey.Close();
            return message;
        }

        /// <summary> 
        /// Set the Registry Entry for the Last Data Folder
        /// </summary>
        /// <returns></returns>
        public string SaveLastDataFolder(string lstdataFolder)
        {
            string message = null;
            try
            {
                _SettingsKey = _AppKey.CreateSubKey("Settings");
                // Writes LastDataFolder, which LoadLastFilterDataFolder reads back.
                _SettingsKey.SetValue("LastDataFolder", lstdataFolder);
            }
            catch (Exception)
            {
                message = "Error saving Last Data Folder to registry";
            }
            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save the Real Time Filter params
        /// </summary>
        /// <param name="isUsingInfrequentTxFiltering"></param>
        /// <param name="isUsingReflectionFiltering"></param>
        /// <param name="isUsingFiltering"></param>
        /// <param name="reflectionPeriod"></param>
        /// <param name="inFrequentTxPeriod"></param>
        /// <returns></returns>
        public string SaveRealTimeFilterParams(bool isUsingInfrequentTxFiltering, bool isUsingReflectionFiltering, bool isUsingFiltering, string reflectionPeriod, string inFrequentTxPeriod)
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // The three flags are written first and the two periods after them, all in one
                // try, so a failure part way leaves the earlier values saved and the later ones
                // unchanged in the registry.
                if (isUsingInfrequentTxFiltering)
                {
                    _SettingsKey.SetValue("InfrequentTxsFilterIsActive", "T");
                }
                else
                {
                    _SettingsKey.SetValue("InfrequentTxsFilterIsActive", "F");
                }

                if (isUsingReflectionFiltering)
                {
                    _SettingsKey.SetValue("FilteringReflectionsIsActive", "T");
                }
                else
                {
                    _SettingsKey.SetValue("FilteringReflectionsIsActive", "F");
                }

                if (isUsingFiltering)
                {
                    _SettingsKey.SetValue("IsFilterActive", "T");
                }
                else
                {
                    _SettingsKey.SetValue("IsFilterActive", "F");
                }

                // Note the order: the signature takes reflectionPeriod before inFrequentTxPeriod.
                // Both strings are saved unchecked and parsed later with the invariant culture,
                // where a dot is the decimal separator.
                _SettingsKey.SetValue("InfrequentTxFilterPeriod", inFrequentTxPeriod);

                _SettingsKey.SetValue("ReflectionFilterPeriod", reflectionPeriod);

            }
            catch (Exception)
            {
                message = "Error saving logging settings to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save the parameters for the Gps Stuff
        /// </summary>
        /// <param name="Gps">parameters to save</param>
        /// <returns></returns>
        public string SaveGpsParams(IxvotiaReceiverGpsRetrieval Gps)
        {
            string message = null;
            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // Gps is dereferenced inside the try, so a null argument produces the error
                // message instead of an exception.
                if (Gps.IsUsingGps)
                {
                    _SettingsKey.SetValue("GpsLogActive", "T");
                }
                else
                {
                    _SettingsKey.SetValue("GpsLogActive", "F");
                }

                // Baud and port are passed as whatever types the retrieval object exposes, and
                // SetValue chooses the registry value kind from those runtime types.
                _SettingsKey.SetValue("GpsBaud", Gps.BaudRate);
                _SettingsKey.SetValue("GpsPort", Gps.ComPort);

            }
            catch (Exception)
            {
                message = "Error saving Gps settings to registry";
            }
            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save the parameters for the Gps Logging functionality driver installation switch
        /// </summary>
        /// <param name="isGpsLogFunctionalityInstalled">driver status</param>
        /// <returns></returns>
        public string SaveGpsLogFunctionalityParams(bool isGpsLogFunctionalityInstalled)
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // Uses the same "T"/"F" strings that LoadGpsLogFunInstallParams compares against.
                if (isGpsLogFunctionalityInstalled)
                {
                    _SettingsKey.SetValue("IsGpsLogFunctionalityInstalled", "T");
                }
                else
                {
                    _SettingsKey.SetValue("IsGpsLogFunctionalityInstalled", "F");
                }
            }
            catch (Exception)
            {
                message = "Error saving Gps Logging functionality install status to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save Logging Params
        /// </summary>
        /// <param name="isSummarizingData"></param>
        /// <returns></returns>
        public string SaveLoggingParams(bool isSummarizingData)
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                if (isSummarizingData)
                {
                    // LoadLoggingParams treats only "F" as off, so writing "T" here and writing
                    // nothing at all both read back as on.
                    _SettingsKey.SetValue("SummarizeData", "T");
                }
                else
                {
                    _SettingsKey.SetValue("SummarizeData", "F");
                }
            }
            catch (Exception)
            {
                message = "Error saving logging settings to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save Log File Params
        /// </summary>
        /// <param name="useLogFile"></param>
        /// <param name="createFilesHourly"></param>
        /// <returns></returns>
        public string SaveLogFileParams(bool useLogFile, bool createFilesHourly)
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // Both flags share one try: if writing UseLogFile throws, HourlyLogFiles is not
                // written.
                if (useLogFile)
                {
                    _SettingsKey.SetValue("UseLogFile", "T");
                }
                else
                {
                    _SettingsKey.SetValue("UseLogFile", "F");
                }

                if (createFilesHourly)
                {
                    _SettingsKey.SetValue("HourlyLogFiles", "T");
                }
                else
                {
                    _SettingsKey.SetValue("HourlyLogFiles", "F");
                }



            }
            catch (Exception ex)
            {
                // The raw exception text goes into ErrorMessage for the caller, while the return
                // value carries only the fixed summary text.
                _errorMessage = ex.Message;
                message = "Error saving file logging settings to registry";
            }

            _SettingsKey.Close();

            return message;
        }

        /// <summary>
        /// Save the Access Level
        /// </summary>
        /// <returns></returns>
        public string SaveManagerParams()
        {
            string message = null;

            _SettingsKey = _AppKey.CreateSubKey("Settings");
            try
            {
                // Writes whatever AccessLevel currently holds; if it has been set to null,
                // SetValue throws ArgumentNullException, and the catch turns that into the
                // returned message.
                _SettingsKey.SetValue("AccessLevel", _accessLevel);
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                message = "Error saving Access Level to registry";
            }

            _SettingsKey.Close();

            return message;
        }
        #endregion
    }
}
