using System;
using System.Data;

using WellaVik.Core.Models;

namespace WellaVik.Core.Models
{
    // This class is used to hold the DBtable that we build as we process files. In addition, I've
    // added a number of methods and one enumerator to aid in the setting up and teardown processes
    // so that this data can be bound to a grid view and exported in csv format at the end of the
    // operation.
    public class IxvotiaFilterDbTable
    {
        // We'll need some new columns to hold the temperature tag and other temperature data
        private DataColumn _colDetDateTime;
        private DataColumn _colTagCode;
        private DataColumn _colDetNum;
        private DataColumn _colDspVer;
        private DataColumn _colBitPrd;
        private DataColumn _colEstPRI;
        private DataColumn _colEventNum;
        private DataColumn _colFileFormatVer;
        private DataColumn _colFileName;
        private DataColumn _colFiltered;
        private DataColumn _colFilterType;
        private DataColumn _colFirmwareVer;
        private DataColumn _colLogStartDate;
        private DataColumn _colLogEndDate;
        private DataColumn _colMultipath;
        private DataColumn _colNominalPRI;
        private DataColumn _colPressure;
        private DataColumn _colRecSerialNum;
        private DataColumn _colSigStr;
        private DataColumn _colSitePt1;
        private DataColumn _colSitePt2;
        private DataColumn _colSitePt3;
        private DataColumn _colTemp;
        private DataColumn _colThreshold;
        private DataColumn _colTilt;
        private DataColumn _colTimeSinceLastDet;
        private DataColumn _colImportTime;
        private DataColumn _colVBatt;
        private DataColumn _colAvePRI;
        private DataColumn _colReleaseDate;
        private DataColumn _colFalseCode;
        private DataColumn _colFalseCodePrd;

        private DataColumn _colNotes;

        private DataColumn _colDepthTagCode;
        private DataColumn _colDepthTagDateTime;

        private DataColumn _colTempTagCode;
        private DataColumn _colTempTagDateTime;

        private DataColumn _colSensorTag;
        private DataColumn _colTagPressure;
        private DataColumn _colTagTemperature;
        private DataColumn _colTagDepth;
        private DataColumn _colSensorPrd;
        /// <summary>
        /// One row per Normal or SensorNormal detection. Temperature and Depth codes fill in an
        /// existing row instead of adding one.
        /// </summary>
        private DataTable _dtDBTbl;

        /// <summary>
        /// Stays null unless temperature or depth is in use. Each row's TagIdx is a row index into
        /// _dtDBTbl.
        /// </summary>
        private DataTable _dtSensorTbl;

        private readonly IxvotiaSensorTagInfo _SensorTagInfo;

        public int CurrentDepthTagRow
        {
            get { return _CurrentDepthTagRow; }
            set { _CurrentDepthTagRow = value; }

        }

        /// <summary>
        /// Index of the sensor table row that the next Temperature or Depth call to DataOut reads.
        /// Callers advance it, and DefineSensorDataTbl resets it to 0.
        /// </summary>
        public int Dref
        {
            get { return _Dref; }
            set { _Dref = value; }

        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
        }
        public DataTable DBTable
        {
            get { return _dtDBTbl; }
            set { _dtDBTbl = value; }
        }
        public DataTable SensorTable
        {
            get { return _dtSensorTbl; }
            set { _dtSensorTbl = value; }
        }
        public IxvotiaFilterStatus FilterStatus => _FilterStatus;
        /// <summary>
        /// Index of the DBTable row being filled. Code writes to Rows[_Pts] right after adding a
        /// row, so _Pts must equal the row count minus one at that point.
        /// </summary>
        public int Pts
        {
            get { return _Pts; }
            set { _Pts = value; }

        }

        private int _CurrentDepthTagRow;
        private int _Dref;

        private int _Pts;

        private string _errorMessage;
        /// <summary>
        /// Progress marker that DataOut appends to its error message to show how far it got.
        /// </summary>
        private string _Miles;
        private readonly IxvotiaFilterFiles _Files;
        private readonly IxvotiaFilterStatus _FilterStatus;
        private readonly IxvotiaPostProcessFilterParams _FilterInputParams;

        /// <summary>
        /// DataOut takes this by ref so that depth handling can clear isFilteredOut for the caller.
        /// UpdateDBtableFilterData only gets a copy.
        /// </summary>
        public struct DetectionStatus
        {
            public bool isMultipath;
            public bool isFilteredOut;
            public string diag;
            public string debug;
            public double dTimeDiff;
        }

        /// <summary>Constructor</summary> 
        /// <param name="in_SensorTagInfo">Sensor tag settings and conversions</param>
        /// <param name="in_InputParams">Input parameter data</param>
        /// <param name="in_Files">File data object</param>
        public IxvotiaFilterDbTable(IxvotiaSensorTagInfo in_SensorTagInfo, IxvotiaPostProcessFilterParams in_InputParams, IxvotiaFilterFiles in_Files)
        {
            _SensorTagInfo = in_SensorTagInfo;

            _FilterInputParams = in_InputParams;
            _Files = in_Files;

            _dtDBTbl = new DataTable("Tag_Database");
            _FilterStatus = new IxvotiaFilterStatus(IxvotiaFilterStatus.FilterRunStatus.BuildingDataTable);
            // Columns must be created before they are added. The sensor columns exist only when a
            // sensor is in use, which is the same condition guarding the add below.
            DefineTagDBTableColumns();
            AddTagDBTableMainColumns();

            if (_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth)
            {
                AddTagDBTableSensorTagColumns();
                // This also resets _Dref to 0.
                DefineSensorDataTbl();
            }

            _Pts = 0; // Start out at zero - since we're zero based
            _CurrentDepthTagRow = 0;
        }

        /// <summary>This method adds an entry to the Def table for sensortag scanning</summary>
        /// <param name="in_UsingSensorTag">Sensor tag flag for the new entry</param>
        private void AddNewSensorTagEntry(String in_UsingSensorTag)
        {
            // Rows[_Pts] must be the row just added. Sensor cells get blank text or 0, so rows
            // with no sensor reading hold values rather than DBNull.
            _dtDBTbl.Rows.Add(_dtDBTbl.NewRow());
            _dtDBTbl.Rows[_Pts]["SensorTag"] = in_UsingSensorTag;
            _dtDBTbl.Rows[_Pts]["SensorPrd"] = 0;

            if (_SensorTagInfo.IsUsingTemperature)
            {
                _dtDBTbl.Rows[_Pts]["TempTagCode"] = "";
                _dtDBTbl.Rows[_Pts]["TempTagDateTime"] = "";
                _dtDBTbl.Rows[_Pts]["TagTemperature"] = 0;
            }

            if (_SensorTagInfo.IsUsingDepth)
            {
                _dtDBTbl.Rows[_Pts]["DepthTagCode"] = "";
                _dtDBTbl.Rows[_Pts]["DepthTagDateTime"] = "";
                _dtDBTbl.Rows[_Pts]["TagPressure"] = 0;
                _dtDBTbl.Rows[_Pts]["TagDepth"] = 0;
            }
        }
        /// <summary>This method adds the columns to the output table</summary>
        private void AddTagDBTableMainColumns()
        {
            // The order of these Add calls fixes the column order of the table. ReleaseDate comes
            // after FalseCodePrd here, although it is defined after it in DefineTagDBTableColumns.
            _dtDBTbl.Columns.Add(_colDetDateTime);
            _dtDBTbl.Columns.Add(_colTagCode);
            _dtDBTbl.Columns.Add(_colDetNum);
            _dtDBTbl.Columns.Add(_colDspVer);
            _dtDBTbl.Columns.Add(_colBitPrd);
            _dtDBTbl.Columns.Add(_colEstPRI);
            _dtDBTbl.Columns.Add(_colEventNum);
            _dtDBTbl.Columns.Add(_colFileFormatVer);
            _dtDBTbl.Columns.Add(_colFileName);
            _dtDBTbl.Columns.Add(_colFiltered);
            _dtDBTbl.Columns.Add(_colFilterType);
            _dtDBTbl.Columns.Add(_colFirmwareVer);
            _dtDBTbl.Columns.Add(_colLogStartDate);
            _dtDBTbl.Columns.Add(_colLogEndDate);
            _dtDBTbl.Columns.Add(_colMultipath);
            _dtDBTbl.Columns.Add(_colNominalPRI);
            _dtDBTbl.Columns.Add(_colPressure);
            _dtDBTbl.Columns.Add(_colRecSerialNum);
            _dtDBTbl.Columns.Add(_colSigStr);
            _dtDBTbl.Columns.Add(_colSitePt1);
            _dtDBTbl.Columns.Add(_colSitePt2);
            _dtDBTbl.Columns.Add(_colSitePt3);
            _dtDBTbl.Columns.Add(_colTemp);
            _dtDBTbl.Columns.Add(_colThreshold);
            _dtDBTbl.Columns.Add(_colTilt);
            _dtDBTbl.Columns.Add(_colTimeSinceLastDet);
            _dtDBTbl.Columns.Add(_colImportTime);
            _dtDBTbl.Columns.Add(_colVBatt);
            _dtDBTbl.Columns.Add(_colAvePRI);
            _dtDBTbl.Columns.Add(_colFalseCode);
            _dtDBTbl.Columns.Add(_colFalseCodePrd);
            _dtDBTbl.Columns.Add(_colReleaseDate);
            _dtDBTbl.Columns.Add(_colNotes);

        }

        /// <summary>This method adds the columns to the output table</summary>
        private void AddTagDBTableSensorTagColumns()
        {
            // Only called under the same condition that created these columns. Otherwise the
            // fields are null, and Columns.Add(null) throws.
            _dtDBTbl.Columns.Add(_colSensorTag);

            if (_SensorTagInfo.IsUsingTemperature)
            {
                _dtDBTbl.Columns.Add(_colTempTagDateTime);
                _dtDBTbl.Columns.Add(_colTempTagCode);
                _dtDBTbl.Columns.Add(_colTagTemperature);
            }

            if (_SensorTagInfo.IsUsingDepth)
            {
                _dtDBTbl.Columns.Add(_colDepthTagDateTime);
                _dtDBTbl.Columns.Add(_colDepthTagCode);
                _dtDBTbl.Columns.Add(_colTagPressure);
                _dtDBTbl.Columns.Add(_colTagDepth);
            }

            _dtDBTbl.Columns.Add(_colSensorPrd);

        }

        /// <summary>This method takes the input data and adds it to the output table according to the filtering results</summary>
        /// <param name="in_DataIn">Input data</param>
        /// <param name="in_Status">Current status</param>
        /// <param name="in_FilterMethod">Filter method being used</param>
        /// <param name="in_DetNum">Detection number</param>
        /// <param name="in_PRI">PRI for the detection</param>
        /// <param name="in_Event">Event number</param>
        /// <param name="in_NumFiltered">Number filtered so far</param>
        /// <param name="in_OtherPosCode">Other codes, pipe delimited, stripped out of the position date and time</param>
        /// <param name="in_CodeType">Tag type so we know what we're printing</param>
        public void DataOut(IxvotiaCsvDataIn in_DataIn, ref DetectionStatus in_Status, IxvotiaPostProcessFilterParams.FilterType in_FilterMethod, int in_DetNum, double in_PRI, int in_Event, int in_NumFiltered, string in_OtherPosCode, IxvotiaPostProcessFilterParams.TagCodeType in_CodeType)
        {
            // The 7xxx values are checkpoints reported in the error message.
            _Miles = "7000";

            // Added error trapping
            try
            {
                _Miles = "7010";

                // Are we including sensortag entries or not...
                if (_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth)
                {
                    // Normal and SensorNormal add a new row flagged "N" or "Y". Temperature and
                    // Depth add no row; they write into the row named by the sensor table's TagIdx
                    // at _Dref.
                    switch (in_CodeType)
                    {
                        case IxvotiaPostProcessFilterParams.TagCodeType.Normal:
                            _Miles = "7020";
                            AddNewSensorTagEntry("N");
                            break;
                        case IxvotiaPostProcessFilterParams.TagCodeType.SensorNormal:
                            _Miles = "7030";
                            AddNewSensorTagEntry("Y");
                            break;
                        case IxvotiaPostProcessFilterParams.TagCodeType.Temperature:
                            _Miles = "7040";
                            UpdateDBtableTemperatureData();
                            break;
                        case IxvotiaPostProcessFilterParams.TagCodeType.Depth:
                            _Miles = "7050";
                            // in_Status is passed on by ref, so a cleared isFilteredOut is visible
                            // to the caller.
                            UpdateDBtableDepthData(in_Event, ref in_Status);
                            break;
                    }
                }
                else
                {
                    // Without sensors, every code type adds a plain row here.
                    _dtDBTbl.Rows.Add(_dtDBTbl.NewRow());
                }

                _Miles = "7120";

                // Standard and filter data go only into the row just added at _Pts.
                if (in_CodeType != IxvotiaPostProcessFilterParams.TagCodeType.Depth && in_CodeType != IxvotiaPostProcessFilterParams.TagCodeType.Temperature)
                {
                    UpdateDBtableStandardTagData(in_DataIn);

                    _Miles = "7130";
                    UpdateDBtableFilterData(in_DataIn, in_FilterMethod, in_Status, in_PRI, in_NumFiltered, in_DetNum, in_Event, in_OtherPosCode);
                    _Miles = "7150";
                }

                _Miles = "7160";

                // Do this only if not depth or temperature
                if (in_CodeType != IxvotiaPostProcessFilterParams.TagCodeType.Depth && in_CodeType != IxvotiaPostProcessFilterParams.TagCodeType.Temperature)
                {
                    // With sensors in use, only the codes that added a row advance _Pts, so it
                    // stays on the row to fill next.
                    _Pts += 1;
                }
            }
            catch (Exception ex)
            {
                // The error is not rethrown, so callers must check FilterStatus.MsgStatus. Errors
                // caught inside UpdateDBtableFilterData and the sensor updates only set
                // ErrorMessage and never reach this handler.
                _errorMessage = ex.Message + " Error DataOut 100: " + ex.Message + " Diag: " + _Miles;
                _FilterStatus.MsgStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
        }

        /// <summary>This method defines the table we'll use for collecting the data</summary>
        public void DefineSensorDataTbl()
        {
            // TagIdx holds the DBTable row index that a sensor reading belongs to.
            var dtSensorDateTime = new DataColumn("CodeDateTime", typeof(string));
            var dtSensorCode = new DataColumn("TagCode", typeof(string));
            var dtSensorTimeSinceCode = new DataColumn("Secs", typeof(System.Double));
            var dtSensorTagIdx = new DataColumn("TagIdx", typeof(int)); // Mark the row this one ties to

            _dtSensorTbl = new DataTable("Sensor_Data_Table");

            _dtSensorTbl.Columns.Add(dtSensorDateTime);
            _dtSensorTbl.Columns.Add(dtSensorCode);
            _dtSensorTbl.Columns.Add(dtSensorTimeSinceCode);
            _dtSensorTbl.Columns.Add(dtSensorTagIdx);

            if (_SensorTagInfo.IsUsingTemperature)
            {

                var dtTempDateTime = new DataColumn("TempDateTime", typeof(string));
                var dtTempCode = new DataColumn("TempCode", typeof(string));
                var dtTempTimeSinceCode = new DataColumn("TempSecs", typeof(System.Double));
                var dtTempTimeSinceLastTemp = new DataColumn("TempTimeSinceCode", typeof(System.Double));
                var dtTemperature = new DataColumn("Temperature", typeof(System.Double));

                _dtSensorTbl.Columns.Add(dtTempDateTime);
                _dtSensorTbl.Columns.Add(dtTempCode);
                _dtSensorTbl.Columns.Add(dtTempTimeSinceCode);
                _dtSensorTbl.Columns.Add(dtTempTimeSinceLastTemp);
                _dtSensorTbl.Columns.Add(dtTemperature);

            }

            if (_SensorTagInfo.IsUsingDepth)
            {
                var dtDepthDateTime = new DataColumn("DepthDateTime", typeof(string));
                var dtDepthCode = new DataColumn("DepthCode", typeof(string));

                var dtDepthTimeSinceCode = new DataColumn("DepthTimeSinceCode", typeof(System.Double));

                if (_SensorTagInfo.IsUsingTemperature)
                {
                    // This column exists only when both sensors are used. The depth update reads
                    // it only in that case. It is added before the other depth columns, which
                    // shifts their positions.
                    var dtDepthTimeSinceTemp = new DataColumn("DepthTimeSinceTemp", typeof(System.Double));
                    _dtSensorTbl.Columns.Add(dtDepthTimeSinceTemp);
                }

                var dtPressure = new DataColumn("Pressure", typeof(System.Double));
                var dtDepth = new DataColumn("Depth", typeof(System.Double));

                _dtSensorTbl.Columns.Add(dtDepthDateTime);
                _dtSensorTbl.Columns.Add(dtDepthCode);
                _dtSensorTbl.Columns.Add(dtDepthTimeSinceCode);
                _dtSensorTbl.Columns.Add(dtPressure);
                _dtSensorTbl.Columns.Add(dtDepth);
            }

            _Dref = 0;

        }

        /// <summary>This method is for setting up original table columns</summary>
        private void DefineTagDBTableColumns()
        {
            // All main columns are text. Numbers written into them are stored as their string
            // conversion.
            _colDetDateTime = new DataColumn("DetDateTime", typeof(string));
            _colTagCode = new DataColumn("TagCode", typeof(string));
            _colDetNum = new DataColumn("DetNum", typeof(string));
            _colDspVer = new DataColumn("DspVer", typeof(string));
            _colBitPrd = new DataColumn("BitPrd", typeof(string));
            _colEstPRI = new DataColumn("EstPRI", typeof(string));
            _colEventNum = new DataColumn("EventNum", typeof(string));
            _colFileFormatVer = new DataColumn("FileFormatVer", typeof(string));
            _colFileName = new DataColumn("FileName", typeof(string));
            _colFiltered = new DataColumn("Filtered", typeof(string));
            _colFilterType = new DataColumn("FilterType", typeof(string));
            _colFirmwareVer = new DataColumn("FirmwareVer", typeof(string));
            _colLogStartDate = new DataColumn("LogStartDate", typeof(string));
            _colLogEndDate = new DataColumn("LogEndDate", typeof(string));
            _colMultipath = new DataColumn("Multipath", typeof(string));
            _colNominalPRI = new DataColumn("NominalPRI", typeof(string));
            _colPressure = new DataColumn("Pressure", typeof(string));
            _colRecSerialNum = new DataColumn("RecSerialNum", typeof(string));
            _colSigStr = new DataColumn("SigStr", typeof(string));
            _colSitePt1 = new DataColumn("SitePt1", typeof(string));
            _colSitePt2 = new DataColumn("SitePt2", typeof(string));
            _colSitePt3 = new DataColumn("SitePt3", typeof(string));
            _colTemp = new DataColumn("Temp", typeof(string));
            _colThreshold = new DataColumn("Threshold", typeof(string));
            _colTilt = new DataColumn("Tilt", typeof(string));
            _colTimeSinceLastDet = new DataColumn("TimeSinceLastDet", typeof(string));
            _colImportTime = new DataColumn("ImportTime", typeof(string));
            _colVBatt = new DataColumn("VBatt", typeof(string));
            _colAvePRI = new DataColumn("AvePRI", typeof(string));
            _colFalseCode = new DataColumn("FalseCode", typeof(string));
            _colFalseCodePrd = new DataColumn("FalseCodePrd", typeof(string));
            _colReleaseDate = new DataColumn("ReleaseDate", typeof(string));
            _colNotes = new DataColumn("Notes", typeof(string));

            if (_SensorTagInfo.IsUsingTemperature || _SensorTagInfo.IsUsingDepth)
            {
                _colSensorTag = new DataColumn("SensorTag", typeof(string));

                if (_SensorTagInfo.IsUsingTemperature)
                {
                    _colTempTagDateTime = new DataColumn("TempTagDateTime", typeof(string));
                    _colTempTagCode = new DataColumn("TempTagCode", typeof(string));
                    _colTagTemperature = new DataColumn("TagTemperature", typeof(Double));
                }

                if (_SensorTagInfo.IsUsingDepth)
                {
                    _colDepthTagDateTime = new DataColumn("DepthTagDateTime", typeof(string));
                    _colDepthTagCode = new DataColumn("DepthTagCode", typeof(string));
                    _colTagPressure = new DataColumn("TagPressure", typeof(Double));
                    _colTagDepth = new DataColumn("TagDepth", typeof(Double));
                }

                _colSensorPrd = new DataColumn("SensorPrd", typeof(Double));
            }
        }

        /// <summary>This routine rounds to the nearest 5th place value, which is .0001,.0002, etc</summary>
        private double RoundAnswer(double in_valueToBeRounded)
        {
            // This is an additional methodology being tested for rounding, as in Visual Basic
            return (int)(in_valueToBeRounded * 10000 + 0.5) / 10000.0;
        }

        /// <summary>This method updates the DB table for depth data</summary>
        /// <param name="in_Event">Event data</param>
        /// <param name="in_Status">Status object</param>
        private void UpdateDBtableDepthData(int in_Event, ref DetectionStatus in_Status)
        {
            try
            {
                // There is no range check on _Dref or TagIdx. A bad index throws, and the outer
                // catch only sets ErrorMessage.
                var intTagIdx = (int)_dtSensorTbl.Rows[_Dref]["TagIdx"];

                _dtDBTbl.Rows[intTagIdx]["SensorTag"] = "D";
                _dtDBTbl.Rows[intTagIdx]["DepthTagCode"] = _dtSensorTbl.Rows[_Dref]["DepthCode"];
                _dtDBTbl.Rows[intTagIdx]["DepthTagDateTime"] = _dtSensorTbl.Rows[_Dref]["DepthDateTime"];

                // Pressure is converted from the depth code's text, and depth is then derived from
                // that pressure treated as mBar. Both tables get the same values.
                var dTemp = _SensorTagInfo.ConvertPressureFromCode(_dtDBTbl.Rows[intTagIdx]["DepthTagCode"].ToString());
                _dtDBTbl.Rows[intTagIdx]["TagPressure"] = dTemp;
                _dtSensorTbl.Rows[_Dref]["Pressure"] = dTemp;

                dTemp = _SensorTagInfo.ConvertPressureToDepth(dTemp, IxvotiaSensorTagInfo.PressureUnitTypes.mBar);

                _dtDBTbl.Rows[intTagIdx]["TagDepth"] = dTemp;
                _dtSensorTbl.Rows[_Dref]["Depth"] = dTemp;

                // This is purely to put the most accurate estimate of how long the data was collected  
                try
                {
                    _Miles = "7065";

                    // sets up the value if we have both a temp and a depth sensor
                    if (_SensorTagInfo.IsUsingTemperature)
                    {
                        // The period is the mean of the two intervals: 30 and 50 give 40. A DBNull
                        // cell fails the cast and goes to the catch below.
                        dTemp = (double)_dtSensorTbl.Rows[_Dref]["TempTimeSinceCode"] + (double)_dtSensorTbl.Rows[_Dref]["DepthTimeSinceTemp"];
                        dTemp /= 2;
                    }
                    else // sets the value if we only have a depth sensor
                    {
                        dTemp = (double)_dtSensorTbl.Rows[_Dref]["DepthTimeSinceCode"];
                    }
                    // Lowered the accuracy by 2 digits in the output from 6 places to 4
                    _dtDBTbl.Rows[intTagIdx]["SensorPrd"] = RoundAnswer(dTemp);

                    _Miles = "7070";

                    // Deals with retaining the "filtered" data for sensortags
                    if (in_Status.isFilteredOut)
                    {
                        // Mark it as if we never did this...
                        in_Status.isFilteredOut = false;
                        // This undoes what UpdateDBtableFilterData wrote for a filtered row, but
                        // on the row this depth code ties to rather than on _Pts.
                        _dtDBTbl.Rows[intTagIdx]["Filtered"] = "No";
                        // The "*" appended for filtered rows is stripped before parsing: "0*"
                        // gives 0 and is written back as "1". Any other count leaves the cell's
                        // text unchanged.
                        var detNum = Convert.ToInt32(((string)_dtDBTbl.Rows[intTagIdx]["DetNum"]).Replace("*", ""));

                        if (detNum == 0) // If we've got a first rep in the series, bump it up...
                        {
                            detNum += 1;
                            _dtDBTbl.Rows[intTagIdx]["DetNum"] = Convert.ToString(detNum);
                        }

                        _dtDBTbl.Rows[intTagIdx]["EventNum"] = Convert.ToString(in_Event);
                    }
                }
                catch (Exception)
                {
                    // If we encounter an error because there are no time since values, then we call it a tedious 50% (even though I kind of hate this, it does prevent the sensorprd from being null or crashing the calc engine later)
                    dTemp = (double)_dtSensorTbl.Rows[_Dref]["DepthTimeSinceCode"] / 2;
                    // Any error in the inner block lands here, including one from the filtered-out
                    // handling, and resets SensorPrd. A DepthTimeSinceCode of 60 gives 30. If that
                    // cell is also DBNull, the cast throws to the outer catch.
                    _dtDBTbl.Rows[intTagIdx]["SensorPrd"] = RoundAnswer(dTemp);
                }
            }
            catch (Exception e)
            {
                // Only ErrorMessage is set. MsgStatus stays as it was and DataOut carries on.
                _errorMessage = e.Message;
            }
        }

        /// <summary>This method updates the DB table with filter status data</summary>
        /// <param name="in_DataIn">Input data streat to be used</param>
        /// <param name="in_FilterMethod">Method being used</param>
        /// <param name="in_Status">Status string being added</param>
        /// <param name="in_PRI">PRI to be used</param>
        /// <param name="in_NumFiltered">Number filtered to this point</param>
        /// <param name="in_DetNum">Detection number</param>
        /// <param name="in_Event">Event number for tagging</param>
        /// <param name="in_OtherPosCode">Other codes to be ignored/removed from the date time string.</param>
        private void UpdateDBtableFilterData(IxvotiaCsvDataIn in_DataIn, IxvotiaPostProcessFilterParams.FilterType in_FilterMethod, DetectionStatus in_Status, double in_PRI, int in_NumFiltered, int in_DetNum, int in_Event, string in_OtherPosCode)
        {
            try
            {
                // Clean this up so if time since last is blank, a zero is put
                if (in_DataIn.TimeSinceLastDet == null || in_DataIn.TimeSinceLastDet == "")
                {
                    // The blank value is replaced in in_DataIn itself, not only in the table.
                    in_DataIn.TimeSinceLastDet = "0";
                }

                _dtDBTbl.Rows[_Pts]["TimeSinceLastDet"] = in_DataIn.TimeSinceLastDet;
                // This is the local time of the write, not of the detection, formatted with the
                // current culture.
                _dtDBTbl.Rows[_Pts]["ImportTime"] = Convert.ToString(DateTime.Now);

                if (in_FilterMethod == IxvotiaPostProcessFilterParams.FilterType.MinMode)
                {
                    _dtDBTbl.Rows[_Pts]["FilterType"] = "MinMode";
                    // AvePRI is "0" for both filter types.
                    _dtDBTbl.Rows[_Pts]["AvePRI"] = "0";
                }
                else
                {
                    _dtDBTbl.Rows[_Pts]["FilterType"] = "SVP";
                    _dtDBTbl.Rows[_Pts]["AvePRI"] = "0";
                }

                if (in_Status.isFilteredOut)
                {
                    _dtDBTbl.Rows[_Pts]["Filtered"] = "Yes";
                    _dtDBTbl.Rows[_Pts]["NominalPRI"] = "0";
                    // A filtered row carries the filtered count with a "*", so 3 becomes "3*". The
                    // depth update strips the "*" again.
                    _dtDBTbl.Rows[_Pts]["DetNum"] = Convert.ToString(in_NumFiltered) + "*";
                    _dtDBTbl.Rows[_Pts]["EstPRI"] = "0";
                    _dtDBTbl.Rows[_Pts]["EventNum"] = "0";
                }
                else
                {
                    _dtDBTbl.Rows[_Pts]["Filtered"] = "No";
                    // The nominal period comes from the filter parameters' mapping of the
                    // estimated PRI.
                    _dtDBTbl.Rows[_Pts]["NominalPRI"] = _FilterInputParams.AssignedPeriod(in_PRI);
                    _dtDBTbl.Rows[_Pts]["DetNum"] = Convert.ToString(in_DetNum);
                    _dtDBTbl.Rows[_Pts]["EstPRI"] = Convert.ToString(in_PRI);
                    _dtDBTbl.Rows[_Pts]["EventNum"] = Convert.ToString(in_Event);
                }

                _Miles = "7140";

                if (in_Status.isMultipath)
                {
                    _dtDBTbl.Rows[_Pts]["Multipath"] = "Yes";
                }
                else
                {
                    _dtDBTbl.Rows[_Pts]["Multipath"] = "No";
                }

                _dtDBTbl.Rows[_Pts]["FalseCode"] = in_OtherPosCode;

                _dtDBTbl.Rows[_Pts]["ReleaseDate"] = ""; // Minimal DataOut does not merge tag release data
                _dtDBTbl.Rows[_Pts]["Notes"] = in_Status.diag;
            }
            catch (Exception ex)
            {
                // As in the sensor updates, only ErrorMessage is set here.
                _errorMessage = ex.Message + "Diag:" + _Miles;
            }
        }

        /// <summary>This method breaks out the standard tag data and filters it into the output stream</summary>
        private void UpdateDBtableStandardTagData(IxvotiaCsvDataIn in_DataIn)
        {
            // There is no catch here. A failure, such as CsvHdrIn not yet being set, reaches
            // DataOut's handler, which sets Fail. Header values are repeated on every row.
            _dtDBTbl.Rows[_Pts]["DetDateTime"] = in_DataIn.DateTime;
            _dtDBTbl.Rows[_Pts]["TagCode"] = in_DataIn.TagCode;
            _dtDBTbl.Rows[_Pts]["DspVer"] = _Files.CsvHdrIn.DspVer;
            _dtDBTbl.Rows[_Pts]["BitPrd"] = in_DataIn.BitPeriod;
            _dtDBTbl.Rows[_Pts]["FileFormatVer"] = _Files.CsvHdrIn.FileFormatVer;
            _dtDBTbl.Rows[_Pts]["FileName"] = in_DataIn.FileName;
            _dtDBTbl.Rows[_Pts]["FirmwareVer"] = _Files.CsvHdrIn.FirmwareVer;
            _dtDBTbl.Rows[_Pts]["LogStartDate"] = _Files.CsvHdrIn.LogStartDateTime;
            _dtDBTbl.Rows[_Pts]["LogEndDate"] = _Files.CsvHdrIn.LogStopDate;
            _dtDBTbl.Rows[_Pts]["Pressure"] = in_DataIn.Pressure;
            _dtDBTbl.Rows[_Pts]["RecSerialNum"] = _Files.CsvHdrIn.SerialNumber;
            _dtDBTbl.Rows[_Pts]["SigStr"] = in_DataIn.SigStrength;
            _dtDBTbl.Rows[_Pts]["SitePt1"] = in_DataIn.SiteName1;
            _dtDBTbl.Rows[_Pts]["SitePt2"] = in_DataIn.SiteName2;
            _dtDBTbl.Rows[_Pts]["SitePt3"] = in_DataIn.SiteName3;
            _dtDBTbl.Rows[_Pts]["Temp"] = in_DataIn.Temperature;
            _dtDBTbl.Rows[_Pts]["Threshold"] = in_DataIn.Threshold;
            _dtDBTbl.Rows[_Pts]["Tilt"] = in_DataIn.Tilt;
            _dtDBTbl.Rows[_Pts]["VBatt"] = in_DataIn.VBatt;
        }

        /// <summary>This method updates the DB table for temperature data</summary>
        private void UpdateDBtableTemperatureData()
        {
            try
            {
                // We neeed to attach the data to the right spot... 
                var intTagIdx = (int)_dtSensorTbl.Rows[_Dref]["TagIdx"];

                // Set the sensortag flag...
                _dtDBTbl.Rows[intTagIdx]["SensorTag"] = "T";

                // Add the data for that tag type...
                _dtDBTbl.Rows[intTagIdx]["TempTagCode"] = _dtSensorTbl.Rows[_Dref]["TempCode"];
                _dtDBTbl.Rows[intTagIdx]["TempTagDateTime"] = _dtSensorTbl.Rows[_Dref]["TempDateTime"];

                // A DBNull cell fails this cast and is caught below.
                var dTemp = (double)_dtSensorTbl.Rows[_Dref]["TempTimeSinceCode"];
                // RoundAnswer keeps four decimals and rounds halves up, so 12.34567 gives 12.3457.
                // Inputs must stay below about 214748, because the scaled value passes through an
                // int.
                _dtDBTbl.Rows[intTagIdx]["SensorPrd"] = RoundAnswer(dTemp);

                // Temperature comes from the code text, not from the time value above.
                dTemp = _SensorTagInfo.ConvertTemperatureFromCode(_dtDBTbl.Rows[intTagIdx]["TempTagCode"].ToString());

                _dtDBTbl.Rows[intTagIdx]["TagTemperature"] = dTemp;
                _dtSensorTbl.Rows[_Dref]["Temperature"] = dTemp;
            }
            catch (Exception ex)
            {
                // Only ErrorMessage is set; MsgStatus is left as it was.
                this._errorMessage = ex.Message;
            }
        }
    }
}
