/*
 * Builds comma-separated text for filtered detection data: header and data lines for a full export
 * and a cleaned export, and a per-tag summary CSV. Each detection line is put together from one
 * DataTable row by section builders called in a fixed order that mirrors BuildDataHdrString or
 * BuildCleanedDataHdrString, so header and line builders must change together. The filter type
 * given at construction (SVP or another type) and the sensor tag flags decide which optional
 * columns appear. SummaryTable writes the summary file and keeps the tag table in _tagTable for
 * the row builders. Those builders write Filtered and Reflected cells back into it, and progress
 * and status are exposed through properties.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using Microsoft.Extensions.Logging;
using WellaVik.Core.Models;

namespace WellaVik.Core.Models
{
    public class IxvotiaFilterBuildUtilities
    {
        #region Member Variables
        /// <summary>
        /// Zero-based index of the tag row SummaryTable is writing; _totalSteps holds the number of
        /// tag rows.
        /// </summary>
        private int _progressSteps;
        private int _totalSteps;
        /// <summary>
        /// Diagnostic text for the current BuildDataLineString call. It is cleared at the start of
        /// each line and reported only if a later step of that same line throws.
        /// </summary>
        private string _statusDiagMessage;
        /// <summary>
        /// Error text set when a detection line or the summary file fails. Success never clears it,
        /// so it keeps the last failure until a caller resets it.
        /// </summary>
        private string _statusMessage;
        /// <summary>
        /// Path of the summary CSV. It is set when the writer is created and returned by
        /// SummaryTable.
        /// </summary>
        private string _outputSummaryFileName;
        /// <summary>
        /// Marker set by SummaryTable_AddSvpRow and SummaryTable_WriteDataLineToFile and read
        /// through Miles.
        /// </summary>
        private string _Miles;
        /// <summary>
        /// Tag table passed to SummaryTable. The public row builders index into it, so SummaryTable
        /// must have set it before they are called directly.
        /// </summary>
        private DataTable _tagTable;

        private IxvotiaFilterStatus.MessageStatus _messageStatus;
        private IxvotiaFilterStatus.PartitionFileStatus _partitionFileStatus;
        private readonly IxvotiaSensorTagInfo _sensorTagInfo;
        private readonly IxvotiaPostProcessFilterParams _filterInputParams;
        /// <summary>
        /// Selects the SVP-only columns in headers, data lines and summary rows. It also selects
        /// whether SummaryTable_AddSvpRow or SummaryTable_AddMinModeRow builds each summary row.
        /// </summary>
        private readonly IxvotiaPostProcessFilterParams.FilterType _filterType;
        #endregion Member Variables

        #region Public Methods

        public int ProgressSteps
        {
            get
            {
                return _progressSteps;
            }

            set
            {
                _progressSteps = value;
            }
        }
        public int TotalSteps
        {
            get
            {
                return _totalSteps;
            }

            set
            {
                _totalSteps = value;
            }
        }
        public string Miles
        {
            get
            {
                return _Miles;
            }
        }
        public string StatusMessage
        {
            get
            {
                return _statusMessage;
            }

            set
            {
                _statusMessage = value;
            }
        }
        public IxvotiaFilterStatus.MessageStatus FilterMessageStatus
        {
            get
            {
                return _messageStatus;
            }

            set
            {
                _messageStatus = value;
            }
        }
        public IxvotiaFilterStatus.PartitionFileStatus FilterPartitionFileStatus
        {
            get
            {
                return _partitionFileStatus;
            }

            set
            {
                _partitionFileStatus = value;
            }
        }

        /// <summary>
        /// All three arguments are stored unchanged. A null value fails only later, when a builder
        /// reads it.
        /// </summary>
        public IxvotiaFilterBuildUtilities(IxvotiaSensorTagInfo in_sensorTagInfo,
            IxvotiaPostProcessFilterParams in_filterParams,
            IxvotiaPostProcessFilterParams.FilterType in_filterType)
        {
            _sensorTagInfo = in_sensorTagInfo;
            _filterType = in_filterType;
            _filterInputParams = in_filterParams;
        }
        /// <summary>
        /// Its columns line up with BuildCleanedDataLineString: Internal heads the FileName column
        /// and SiteName spans the three site columns. BuildPressureSensorHdrString(false) returns
        /// null when no sensor is in use, and concatenating null adds nothing.
        /// </summary>
        public string BuildCleanedDataHdrString()
        {
            return "Internal,"
                + "SiteName,,,"
                + "DateTime,".ToString()
                + "TagCode,".ToString()
                + "Tilt,".ToString()
                + "VBatt,".ToString()
                + "Temp,".ToString()
                + "Pressure,".ToString()
                + "SigStr,".ToString()
                + "BitPrd,".ToString()
                + "Threshold".ToString()
                + BuildPressureSensorHdrString(false);
        }
        /// <summary>
        /// Columns follow the order in which BuildDataLineString emits its sections. AvePRI,
        /// FalseCode and ReleaseDate appear only for SVP, matching BuildPriDataString and
        /// BuildFilterAddedDataString.
        /// </summary>
        public string BuildDataHdrString()
        {
            string sDataHdr = "Detection Date/Time,";

            sDataHdr += "TagCode,";
            sDataHdr += "RecSerialNum,";
            sDataHdr += "FirmwareVer,";
            sDataHdr += "DspVer,";
            sDataHdr += "FileFormatVer,";
            sDataHdr += "LogStartDate,";
            sDataHdr += "LogEndDate,";
            sDataHdr += "FileName,";
            sDataHdr += "SitePt1,SitePt2,SitePt3,";
            sDataHdr += "Tilt,";
            sDataHdr += "VBatt,";
            sDataHdr += "Temp,";
            sDataHdr += "Pressure,";
            sDataHdr += "SigStr,";
            sDataHdr += "BitPrd,";
            sDataHdr += "Threshold,";
            sDataHdr += "ImportTime,";
            sDataHdr += "TimeSinceLastDet,";
            sDataHdr += "Multipath,";
            sDataHdr += "FilterType,";
            sDataHdr += "Filtered,";
            sDataHdr += "NominalPRI,";
            sDataHdr += "DetNum,";
            sDataHdr += "EventNum,";
            sDataHdr += "EstPRI,";
            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                sDataHdr += "AvePRI,";
                sDataHdr += "FalseCode,";
                sDataHdr += "ReleaseDate,";
            }
            sDataHdr += "Notes";
            // The database-style sensor fragment starts with a comma because Notes is written
            // without a trailing one here.
            if (_sensorTagInfo.IsUsingTemperature || _sensorTagInfo.IsUsingDepth)
            {
                sDataHdr += BuildPressureSensorHdrString(true);
            }
            return sDataHdr;
        }
        /// <summary>
        /// Builds one detection line from row in_Pt by appending section strings that each end in a
        /// comma. Every cell is cast to string, so a missing column or a non-string value throws.
        /// The catch puts the exception text, the current sMiles marker and any diagnostic text
        /// into _statusMessage. It returns the line built up to the failing section, because a
        /// failing += leaves sDataLine unchanged; if the first read fails the result is a single
        /// space.
        /// </summary>
        public string BuildDataLineString(int in_Pt, DataTable in_DbTbl)
        {
            string sDataLine = " ";
            // sMiles records the last section started, so a failure message shows where it
            // happened; for example, 3000 means the receiver measurement section.
            string sMiles = "1000";
            DataTable dtDB = in_DbTbl;

            try
            {
                // Cleared for each line so that a log-date note from an earlier row is not
                // reported with this row's error.
                _statusDiagMessage = "";
                // detection date and time
                sDataLine = (string)dtDB.Rows[in_Pt]["DetDateTime"] + ",";

                sDataLine += (string)dtDB.Rows[in_Pt]["TagCode"] + ",";
                sDataLine += (string)dtDB.Rows[in_Pt]["RecSerialNum"] + ",";

                sMiles = "1200";
                sDataLine += BuildVersionDataString(in_Pt, dtDB);

                sMiles = "1500";
                sDataLine += BuildLogDatesString(in_Pt, dtDB);

                sDataLine += (string)dtDB.Rows[in_Pt]["FileName"] + ",";

                sMiles = "2000";
                // site names as read directly from the segmented file
                sDataLine += BuildSiteString(in_Pt, dtDB);

                sMiles = "3000";
                sDataLine += BuildReceiverMeasurementDataString(in_Pt, dtDB);

                sMiles = "4000";
                sDataLine += BuildFilterAddedDataString(in_Pt, dtDB);

                sMiles = "5000";
                if (_sensorTagInfo.IsUsingDepth || _sensorTagInfo.IsUsingTemperature)
                {
                    sDataLine += BuildSensorDataString(in_Pt, dtDB);
                }
            }
            catch (Exception e)
            {
                _statusMessage = e.Message + " Diag: " + sMiles + _statusDiagMessage;
            }
            return sDataLine;
        }
        /// <summary>
        /// Column order here is FileName, three site parts, detection time (followed by a comma and
        /// a space), tag code, receiver measurements and optional sensor data. Any exception is
        /// swallowed without a status update, so a failing row yields a single space or the partial
        /// line built so far.
        /// </summary>
        public string BuildCleanedDataLineString(int in_Pt, IxvotiaFilterDbTable in_DbTbl)
        {
            string sDataLine = " ";
            DataTable dtDB = in_DbTbl.DBTable;

            try
            {
                sDataLine = (string)dtDB.Rows[in_Pt]["FileName"] + ",";
                sDataLine += BuildSiteString(in_Pt, dtDB);
                sDataLine += (string)dtDB.Rows[in_Pt]["DetDateTime"] + ", ";
                sDataLine += (string)dtDB.Rows[in_Pt]["TagCode"] + ",";
                sDataLine += BuildReceiverMeasurementDataString(in_Pt, dtDB);

                if (_sensorTagInfo.IsUsingTemperature || _sensorTagInfo.IsUsingDepth)
                {
                    sDataLine += BuildSensorDataString(in_Pt, dtDB);
                }
            }
            catch (Exception) { }
            return sDataLine;
        }

        /// <summary>
        /// Writes the depth sensor time, code, pressure and depth. A value of exactly zero becomes
        /// a blank field: 0.0 converts to "0", giving "0,", which is replaced by " ,". Non-zero
        /// values use the current culture's number format.
        /// </summary>
        private string BuildDepthDataString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine = (string)in_dtDB.Rows[in_Pt]["DepthTagDateTime"] + ","
                + (string)in_dtDB.Rows[in_Pt]["DepthTagCode"] + ",";

            string s = System.Convert.ToString((double)in_dtDB.Rows[in_Pt]["TagPressure"]) + ",";
            if (s.CompareTo("0,") == 0)
            {
                s = " ,";
            }
            sDataLine = sDataLine + s;

            s = System.Convert.ToString((double)in_dtDB.Rows[in_Pt]["TagDepth"]) + ",";
            if (s.CompareTo("0,") == 0)
            {
                s = " ,";
            }
            sDataLine = sDataLine + s;

            return sDataLine;
        }
        /// <summary>
        /// Appends the filter-added columns, then the PRI fields from BuildPriDataString, then
        /// FalseCode and ReleaseDate for SVP only, then Notes. Only the Notes read is guarded, for
        /// example against an absent column or a non-string value. Failures in the earlier columns
        /// propagate to BuildDataLineString.
        /// </summary>
        private string BuildFilterAddedDataString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine = (string)in_dtDB.Rows[in_Pt]["ImportTime"] + ",";

            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["TimeSinceLastDet"] + ",";
            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["Multipath"] + ",";
            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["FilterType"] + ",";

            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["Filtered"] + ",";

            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["NominalPRI"] + ",";
            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["DetNum"] + ",";
            sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["EventNum"] + ",";

            sDataLine += BuildPriDataString(in_Pt, in_dtDB);

            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["FalseCode"] + ",";
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["ReleaseDate"] + ",";
            }

            try
            {
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["Notes"] + ",";
            }
            catch (Exception)
            {
                sDataLine += " ,";
            }
            return sDataLine;
        }
        /// <summary>
        /// A failed LogEndDate read writes Missing in its place and leaves a note in
        /// _statusDiagMessage. BuildDataLineString reports that note only if a later section of the
        /// same line throws.
        /// </summary>
        private string BuildLogDatesString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine = (string)in_dtDB.Rows[in_Pt]["LogStartDate"] + ",";
            try
            {
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["LogEndDate"] + ",";
            }
            catch (Exception e)
            {
                _statusDiagMessage = e.Message + " BuildLogDatesString: ";
                _statusDiagMessage += " Missing 'End Log Date'. Suspected lack of 'File End' in file being filtered.";
                sDataLine += "Missing,";
            }
            return sDataLine;
        }
        /// <summary>
        /// Seven receiver measurement columns, each followed by a comma. The full and the cleaned
        /// line builders both use it.
        /// </summary>
        private string BuildReceiverMeasurementDataString(int in_Pt, DataTable in_dtDB)
        {
            return (string)in_dtDB.Rows[in_Pt]["Tilt"] + ","
                + (string)in_dtDB.Rows[in_Pt]["VBatt"] + ","
                + (string)in_dtDB.Rows[in_Pt]["Temp"] + ","
                + (string)in_dtDB.Rows[in_Pt]["Pressure"] + ","
                + (string)in_dtDB.Rows[in_Pt]["SigStr"] + ","
                + (string)in_dtDB.Rows[in_Pt]["BitPrd"] + ","
                + (string)in_dtDB.Rows[in_Pt]["Threshold"] + ",";
        }

        /// <summary>
        /// in_isDB true gives the full-export form: a leading ",SensorTag,", column names, and
        /// SensorPrd at the end. False gives the readable form, with a leading comma before each
        /// group. For example, with only temperature in use and true, the result is
        /// ",SensorTag,TempDateTime,TempSensorCode,TagTemp(C),SensorPrd". With false and no sensor
        /// in use, s stays null.
        /// </summary>
        private string BuildPressureSensorHdrString(bool in_isDB)
        {
            string s = null;
            if (in_isDB)
            {
                s = ",SensorTag,";
            }
            if (_sensorTagInfo.IsUsingTemperature)
            {
                if (in_isDB)
                {
                    s += "TempDateTime,TempSensorCode,TagTemp(C),";
                }
                else
                {
                    s += ",Temperature Date/Time,Temp SensorCode,Tag Temp(C)";
                }
            }
            if (_sensorTagInfo.IsUsingDepth)
            {
                if (in_isDB)
                {
                    s += "DepthDateTime,DepthSensorCode,";
                    s += "TagPress(mBar),TagDepth(m),";
                }
                else
                {
                    s += ",Depth Date/Time,Depth SensorCode,";
                    s += "Tag Press(mBar),Tag Depth(m)";
                }
            }
            if (in_isDB)
            {
                s += "SensorPrd";
            }
            return s;
        }
        /// <summary>
        /// Returns the EstPRI field, plus AvePRI for SVP. EstPRI text is copied unchanged when it
        /// parses to a finite number; unparseable, infinite or NaN values are written as NaN.
        /// </summary>
        private string BuildPriDataString(int in_Pt, DataTable in_dtDB)
        {
            double d;
            double dd;
            string s = (string)in_dtDB.Rows[in_Pt]["EstPRI"];
            try
            {
                d = System.Convert.ToDouble(s);
                if (Double.IsInfinity(d) || Double.IsNaN(d))
                {
                    s = "NaN,";
                }
                else
                {
                    s = (string)in_dtDB.Rows[in_Pt]["EstPRI"] + ",";
                }
            }
            catch (Exception)
            {
                s = "NaN,";
            }
            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                try
                {
                    // For alternating tags, T rows have AvePRI halved and rounded to four
                    // decimals. For example, "3.33333" halves to 1.666665; times 10000 that is
                    // 16666.65, which Convert.ToInt32 rounds to 16667, so 1.6667 is written. Other
                    // rows copy the AvePRI text unchanged.
                    if (_sensorTagInfo.IsUsingTemp4gAlternating)
                    {
                        if ((string)in_dtDB.Rows[in_Pt]["SensorTag"] == "T")
                        {
                            dd = System.Convert.ToDouble((string)in_dtDB.Rows[in_Pt]["AvePRI"]) / 2;
                            dd = System.Convert.ToDouble(System.Convert.ToInt32(dd * 10000)) / 10000;
                            s = s + System.Convert.ToString(dd) + ",";
                        }
                        else
                        {
                            s = s + (string)in_dtDB.Rows[in_Pt]["AvePRI"] + ",";
                        }
                    }
                    else
                    {
                        s = s + (string)in_dtDB.Rows[in_Pt]["AvePRI"] + ",";
                    }
                }
                catch
                {
                    // Any failure to read, parse or round AvePRI writes 0 in its place, so the SVP
                    // column count still holds.
                    s = s + "0,";
                }
            }
            return s;
        }
        /// <summary>
        /// Writes SensorTag, then the temperature and depth fields as configured, then the sensor
        /// period. A tag containing N gets eight empty fields instead. That matches three
        /// temperature columns, four depth columns and one period column when both sensors are in
        /// use.
        /// </summary>
        private string BuildSensorDataString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine;
            if (((string)in_dtDB.Rows[in_Pt]["SensorTag"]).Contains("N"))
            {
                sDataLine = (string)in_dtDB.Rows[in_Pt]["SensorTag"] + ",";
                sDataLine += ",,,,,,,,";
            }
            else
            {
                sDataLine = (string)in_dtDB.Rows[in_Pt]["SensorTag"] + ",";

                if (_sensorTagInfo.IsUsingTemperature)
                {
                    sDataLine += BuildTemperatureDataString(in_Pt, in_dtDB);
                }

                if (_sensorTagInfo.IsUsingDepth)
                {
                    sDataLine += BuildDepthDataString(in_Pt, in_dtDB);
                }

                // sensor (pressure or temperature) period
                sDataLine = sDataLine + System.Convert.ToString((double)in_dtDB.Rows[in_Pt]["SensorPrd"]) + ",";
            }
            return sDataLine;
        }
        /// <summary>
        /// If reading any site part fails, all three are written as blank fields, keeping the
        /// column count.
        /// </summary>
        private string BuildSiteString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine;
            try
            {
                sDataLine = (string)in_dtDB.Rows[in_Pt]["SitePt1"] + ",";
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["SitePt2"] + ",";
                sDataLine = sDataLine + (string)in_dtDB.Rows[in_Pt]["SitePt3"] + ",";
            }
            catch (Exception)
            {
                sDataLine = " , , ,";
            }
            return sDataLine;
        }
        /// <summary>
        /// The SVP layout adds an Ave column after Nominal, where SummaryTable_AddSvpRow writes the
        /// average period. Sensor Tag appears only when a sensor is in use, matching
        /// BuildSummarySigAndSensorString.
        /// </summary>
        private string BuildFilterSummaryHdrLineString()
        {
            string sSummaryHdr = "First Date/Time,Last Date/Time,Elapsed (secs),Tag Code,Det Num,Nominal,";

            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                sSummaryHdr = sSummaryHdr + "Ave,";
            }
            sSummaryHdr = sSummaryHdr + "Est,Smallest,Largest,Ave,Min Allowed,# Filtered (Bad PRI)";
            if (_sensorTagInfo.IsUsingDepth || _sensorTagInfo.IsUsingTemperature)
            {
                sSummaryHdr = sSummaryHdr + ",Sensor Tag";
            }

            return sSummaryHdr;
        }
        /// <summary>
        /// Writes the count, nominal period, average, estimate and accepted range for an SVP
        /// summary row. An asterisk marks a filtered count and an average above seven times the
        /// estimate: estimate 2.0 with average 15.0 gives 15.00*. It also marks an estimate with no
        /// nominal match, which depends on BuildAssignedPrdString having set isEstPrd first.
        /// </summary>
        private string BuildSummaryCountAndPrdsString(DataRow in_tableRow, double in_EstPrd, double in_AvePrd, bool in_isFiltered)
        {
            bool isEstPrd = false;
            string sSummaryLine = "," + System.Convert.ToString(in_tableRow["Count"]);

            if (in_isFiltered)
            {
                sSummaryLine += "*";
            }

            sSummaryLine += BuildAssignedPrdString(in_EstPrd, in_tableRow, ref isEstPrd);

            sSummaryLine += String.Format(",{0:F2}", in_AvePrd);
            if (in_AvePrd > 7 * in_EstPrd)
            {
                sSummaryLine += "*";
            }

            sSummaryLine += String.Format(",{0:F2}", in_EstPrd);
            if (isEstPrd)
            {
                sSummaryLine += "*";
            }

            sSummaryLine += String.Format(",{0:F3}", in_tableRow["SVP"]);

            sSummaryLine += String.Format(",{0:F3}", in_tableRow["LVP"]);
            return sSummaryLine;
        }
        /// <summary>
        /// First four summary columns: start date, last date, elapsed seconds to two decimals, and
        /// tag.
        /// </summary>
        private string BuildSummaryDateAndTagString(DataRow in_tableRow)
        {
            return (string)in_tableRow["StartDate"] + ","
                + (string)in_tableRow["LastDate"]
                + String.Format(",{0:F2}", in_tableRow["Elapsed"])
                + "," + (string)in_tableRow["Tag"];
        }
        /// <summary>
        /// AveSig is a sum divided here by the valid period count: 9000 over 10 gives 900, marked
        /// with * when below MinSigStrength. A count of zero leaves the sum undivided. The minimum
        /// strength and the Reflected count follow.
        /// </summary>
        private string BuildSummarySigAndSensorString(DataRow in_tableRow, int in_VldPrdCnt)
        {
            string sSensor;
            long lAveSig = (long)in_tableRow["AveSig"];
            if (in_VldPrdCnt > 0)
            {
                lAveSig /= in_VldPrdCnt;
            }

            string s = "," + System.Convert.ToString(lAveSig);
            if ((int)lAveSig < _filterInputParams.MinSigStrength)
            {
                s += "*";
            }
            s = s + "," + System.Convert.ToString(_filterInputParams.MinSigStrength);

            s = s + "," + System.Convert.ToString(in_tableRow["Reflected"]);
            // For T or D sensor rows on a non-alternating tag, s becomes null. Concatenation in
            // SummaryTable_AddSvpRow then adds nothing, so the row ends after the accepted range
            // columns.
            if (_sensorTagInfo.IsUsingTemperature || _sensorTagInfo.IsUsingDepth)
            {
                sSensor = (string)in_tableRow["Sensor"];
                if (sSensor == "T" || sSensor == "D")
                {
                    if (_sensorTagInfo.IsUsingTemp4gAlternating)
                    {
                        s = s + "," + (string)in_tableRow["Sensor"];
                    }
                    else
                    {
                        s = null;
                    }
                }
                else
                {
                    s = s + "," + (string)in_tableRow["Sensor"];
                }
            }
            return s;
        }
        /// <summary>
        /// Time and code are separated by a comma and a space. A zero temperature is blanked only
        /// for non-alternating tags; alternating tags keep the 0.
        /// </summary>
        private string BuildTemperatureDataString(int in_Pt, DataTable in_dtDB)
        {
            string sDataLine = (string)in_dtDB.Rows[in_Pt]["TempTagDateTime"] + ", "
                + (string)in_dtDB.Rows[in_Pt]["TempTagCode"] + ",";

            string s = System.Convert.ToString((double)in_dtDB.Rows[in_Pt]["TagTemperature"]) + ",";
            if (!_sensorTagInfo.IsUsingTemp4gAlternating)
            {
                if (s.CompareTo("0,") == 0)
                {
                    s = " ,";
                }
            }
            sDataLine = sDataLine + s;

            return sDataLine;
        }
        private string BuildVersionDataString(int in_Pt, DataTable in_dtDB)
        {
            return (string)in_dtDB.Rows[in_Pt]["FirmwareVer"] + ","
                + (string)in_dtDB.Rows[in_Pt]["DspVer"] + ","
                + (string)in_dtDB.Rows[in_Pt]["FileFormatVer"] + ",";
        }
        /// <summary>
        /// Maps the estimated period to a nominal one through AssignedPeriod; an estimate of 0
        /// writes 0 without a lookup. An empty result means no match, so the flag is set and
        /// whichever of SVP and LVP lies nearer the estimate is looked up instead. For example,
        /// estimate 5.3 with SVP 5.0 and LVP 6.0 gives distances 0.3 and 0.7, so SVP's nominal
        /// period is written.
        /// </summary>
        private string BuildAssignedPrdString(double in_EstPrd, DataRow in_Row, ref bool in_isEstPrd)
        {
            string sAssignedPrd, sAssignedPeriod;
            double rUpper, rLower;

            if (in_EstPrd == 0)
            {
                sAssignedPeriod = "0";
            }
            else
            {
                sAssignedPeriod = _filterInputParams.AssignedPeriod(in_EstPrd);
            }

            if (sAssignedPeriod == "")
            {
                in_isEstPrd = true;
                rLower = in_EstPrd - (double)in_Row["SVP"];
                rUpper = (double)in_Row["LVP"] - in_EstPrd;
                if (rLower < rUpper)
                {
                    sAssignedPrd = "," + _filterInputParams.AssignedPeriod((double)in_Row["SVP"]);
                }
                else
                {
                    sAssignedPrd = "," + _filterInputParams.AssignedPeriod((double)in_Row["LVP"]);
                }
            }
            else
            {
                sAssignedPrd = "," + sAssignedPeriod;
            }

            return sAssignedPrd;
        }
        /// <summary>
        /// Returns false (keep) only when an estimate exists, more than two valid periods were
        /// averaged, over 10 percent of detections gave valid periods, and the average is under 25
        /// times the estimate. It also outputs the average period, the estimate and the valid
        /// count. Example: Count 20, ValidAveCnt 15, AvePrd 95, EstPrd 50 over EstPrdCnt 10 gives
        /// 75 percent, average 95/19 = 5 and estimate 5; since 5 &lt; 125, the tag is kept.
        /// </summary>
        private bool CheckIfFiltered(DataRow in_tableRow, ref double in_AvePrd, ref double in_EstPrd, ref int in_ValidPrdCnt)
        {
            bool isFiltered = true;
            int nCount;
            double nEstCount;
            double nValidPrdPercent;

            // how many detections
            nCount = (int)in_tableRow["Count"];

            nValidPrdPercent = (int)in_tableRow["ValidAveCnt"];
            nValidPrdPercent /= (double)nCount;
            nValidPrdPercent *= 100;

            // ave PRI (but valid ave is one less then count
            in_AvePrd = (double)in_tableRow["AvePrd"];
            // The sum spans Count - 1 intervals between detections. A non-positive result falls
            // back to the row's Elapsed time.
            in_AvePrd = in_AvePrd / ((double)nCount - 1);
            if (in_AvePrd <= 0)
            {
                in_AvePrd = System.Convert.ToDouble((double)in_tableRow["Elapsed"]);
            }

            // For alternating tags the average is halved, as AvePRI is for T rows in
            // BuildPriDataString.
            if (_sensorTagInfo.IsUsingTemp4gAlternating)
            {
                in_AvePrd = in_AvePrd / 2;
            }

            // how many valid ave prds were used to compute the ave
            in_ValidPrdCnt = (int)in_tableRow["ValidAveCnt"];

            // did the est work
            nEstCount = (double)in_tableRow["EstPrdCnt"];
            // With no estimate count, in_EstPrd keeps the caller's value (1 from
            // SummaryTable_AddSvpRow), and the nEstCount > 0 check below leaves the tag filtered.
            if (nEstCount != 0)
            {
                in_EstPrd = (double)in_tableRow["EstPrd"] / nEstCount;
            }

            // ok to com, est is > 0, there are at least 3 PRIs to ave, ave PRI is < 25 time est PRI, 10 pct good Prds
            if (nEstCount > 0 && in_ValidPrdCnt > 2 && nValidPrdPercent > 10.0 && in_AvePrd < (25 * in_EstPrd))
            {
                isFiltered = false;
            }
            // For alternating tags using a sensor, T rows are always kept, overriding the checks
            // above.
            if (_sensorTagInfo.IsUsingTemp4gAlternating && (_sensorTagInfo.IsUsingTemperature || _sensorTagInfo.IsUsingDepth))
            {
                if ((string)in_tableRow["Sensor"] == "T")
                {
                    // used for SetValuePass 4'ing temperature only tags
                    // identifies a midway stuck at temp transition
                    isFiltered = false;
                }
            }

            return isFiltered;
        }
        /// <summary>
        /// Writes three header lines, then one line per tag row unless that row's builder returns
        /// null. Progress fields are updated for each row. Any exception sets Fail status and a
        /// message containing the sMiles marker. The table is changed in place and handed back
        /// through the ref parameter.
        /// </summary>
        public string SummaryTable(ref DataTable in_dtTagTbl, string in_CsvFile)
        {

            string sMiles = "100";
            // Both statuses are set before any work starts; afterwards only a failure changes the
            // message status.
            _messageStatus = IxvotiaFilterStatus.MessageStatus.BuildingSummaryTable;
            _partitionFileStatus = IxvotiaFilterStatus.PartitionFileStatus.PartitionFileBuilt;
            _tagTable = in_dtTagTbl;
            try
            {
                StreamWriter wSummaryFile = SummaryTable_CreateFileWriter(in_CsvFile);
                SummaryTable_WriteHeaderToFile(wSummaryFile, _filterType);


                sMiles = "300";
                if (_tagTable.Rows.Count != 0)
                {

                    // TotalSteps is set only when rows exist; with an empty table only the headers
                    // are written.
                    _totalSteps = _tagTable.Rows.Count;

                    sMiles = "400";
                    // for each tag in the table
                    for (int iInx = 0; iInx < _tagTable.Rows.Count; iInx++)
                    {
                        _progressSteps = iInx;
                        if (_filterInputParams.IsRemovingFilteredFromFinalData)
                        {
                            sMiles = "410";

                        }

                        SummaryTable_WriteDataLineToFile(wSummaryFile, iInx);
                    }

                }
                wSummaryFile.Close();
            }
            catch (Exception e)
            {
                _statusMessage = "Fabrikam Trident Receiver SR Series Status Box Error ViewData BuildFilter SummaryTable 6020100: " + e.Message
                    + " Miles = " + sMiles;
                _messageStatus = IxvotiaFilterStatus.MessageStatus.Fail;
            }
            in_dtTagTbl = _tagTable;
            // If the failure happened before the writer was created, this holds whatever an
            // earlier call left, or null.
            return _outputSummaryFileName;
        }

        /// <summary>
        /// Builds one SVP summary line for tag row in_TagIdx and stores the outcome in the row's
        /// Filtered cell as the text True or False. rEstPrd starts at 1, and CheckIfFiltered leaves
        /// it unchanged when the row has no estimate count.
        /// </summary>
        public string SummaryTable_AddSvpRow(int in_TagIdx)
        {
            bool bFiltered;
            int nTagIdx, nValidCount = 0;
            double rAvePrd, rEstPrd;

            rAvePrd = 0;
            rEstPrd = 1;

            nTagIdx = in_TagIdx;

            DataRow SummaryLineData = _tagTable.Rows[nTagIdx];

            bFiltered = CheckIfFiltered(SummaryLineData, ref rAvePrd, ref rEstPrd, ref nValidCount);

            string sSummaryLine = BuildSummaryDateAndTagString(SummaryLineData);

            if (sSummaryLine.Contains("72B1"))
            {
                _Miles = "1000";
            }

            // some counts had ave > 10 * est or filtered
            if (!bFiltered)
            {
                _Miles = "1000";
                // these are not filtered by est
                _tagTable.Rows[nTagIdx]["Filtered"] = "False";

                sSummaryLine = sSummaryLine + BuildSummaryCountAndPrdsString(SummaryLineData, rEstPrd, rAvePrd, false);
            }
            else
            {
                _Miles = "3000";
                _tagTable.Rows[nTagIdx]["Filtered"] = "True";

                // summary for filtered
                if ((int)_tagTable.Rows[nTagIdx]["Count"] == 1)
                {
                    sSummaryLine = sSummaryLine + ",0*,NA,NA,NA,NA,NA";
                    // tag reflections
                    _tagTable.Rows[nTagIdx]["Reflected"] = (int)SummaryLineData["Reflected"] + 1;
                }
                else
                {
                    sSummaryLine = sSummaryLine + BuildSummaryCountAndPrdsString(SummaryLineData, rEstPrd, rAvePrd, true);
                }
            }

            // remove any filtered detectiions
            if (_filterInputParams.IsRemovingFilteredFromFinalData & bFiltered)
            {
                sSummaryLine = null;
            }
            else
            {
                sSummaryLine = sSummaryLine + BuildSummarySigAndSensorString(SummaryLineData, nValidCount);
            }

            return sSummaryLine;
        }
        /// <summary>
        /// Returns null for tags with three or fewer detections when filtered data is being
        /// removed. Elapsed seconds are recomputed by parsing StartDate and LastDate. The columns
        /// then follow the min-mode header: nominal period from AssignedPeriod, estimate, SVP and
        /// LVP as the accepted range, average signal, minimum strength and NumFiltered.
        /// </summary>
        public string SummaryTable_AddMinModeRow(int in_TagIdx)
        {
            string sSummaryLine, sAssignedPeriod;
            sSummaryLine = null;
            string sDate;
            int nDetNum;
            long lAveSig;
            double rDiffTime, rEstPri;
            if ((int)_tagTable.Rows[in_TagIdx]["DetNum"] > 3 || !_filterInputParams.IsRemovingFilteredFromFinalData)
            {
                sSummaryLine = (String)_tagTable.Rows[in_TagIdx]["StartDate"];
                sDate = sSummaryLine;
                // diff time
                DateTime date1 = System.Convert.ToDateTime(sDate);
                TimeSpan elapsed = System.Convert.ToDateTime((String)_tagTable.Rows[in_TagIdx]["LastDate"]) - date1;
                rDiffTime = elapsed.TotalSeconds;

                sSummaryLine = sSummaryLine + "," + (String)_tagTable.Rows[in_TagIdx]["LastDate"];
                sSummaryLine = sSummaryLine + "," + System.Convert.ToString(rDiffTime);

                // Tag ID
                sSummaryLine = sSummaryLine + "," + (String)_tagTable.Rows[in_TagIdx]["Tag"];

                // Detection Number
                nDetNum = (int)_tagTable.Rows[in_TagIdx]["DetNum"];
                sSummaryLine = sSummaryLine + "," + System.Convert.ToString(nDetNum);

                // A zero DetNum is still written as 0, but 1 is used for the AveSig division
                // because long division by zero throws.
                if (nDetNum == 0)
                {
                    nDetNum = 1;
                }

                // Pri count
                rEstPri = (double)_tagTable.Rows[in_TagIdx]["EstPRI"];
                sAssignedPeriod = _filterInputParams.AssignedPeriod(rEstPri);
                sSummaryLine = sSummaryLine + "," + sAssignedPeriod;

                sSummaryLine += String.Format(",{0:F2}", rEstPri);
                sSummaryLine += String.Format(",{0:F3}", _tagTable.Rows[in_TagIdx]["SVP"]);
                sSummaryLine += String.Format(",{0:F3}", _tagTable.Rows[in_TagIdx]["LVP"]);

                // AveSig
                lAveSig = (long)_tagTable.Rows[in_TagIdx]["AveSig"];
                lAveSig /= nDetNum;
                sSummaryLine = sSummaryLine + "," + System.Convert.ToString(lAveSig);

                // MinMode
                sSummaryLine = sSummaryLine + "," + System.Convert.ToString(_filterInputParams.MinSigStrength);

                // Filtered
                sSummaryLine = sSummaryLine + "," + System.Convert.ToString(_tagTable.Rows[in_TagIdx]["NumFiltered"]);
            }
            return sSummaryLine;
        }
        /// <summary>
        /// Replaces .csv with _summary.csv, so run.csv becomes run_summary.csv. FileMode.Create
        /// overwrites an existing file of that name.
        /// </summary>
        private StreamWriter SummaryTable_CreateFileWriter(string in_CsvFile)
        {
            // open a writer for the summary table
            _outputSummaryFileName = in_CsvFile.Replace(".csv", "_summary.csv");
            return new StreamWriter(new FileStream(_outputSummaryFileName, FileMode.Create));
        }
        /// <summary>
        /// The row builder is chosen by filter type. A null line is not written, which is how
        /// removed tags and short min-mode tags are dropped.
        /// </summary>
        private void SummaryTable_WriteDataLineToFile(StreamWriter in_wSummaryFile, int in_Row)
        {
            if (_filterInputParams.IsRemovingFilteredFromFinalData)
            {
                _Miles = "410";
            }
            string sSummaryLine;
            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {

                sSummaryLine = SummaryTable_AddSvpRow(in_Row);
            }
            else
            {
                sSummaryLine = SummaryTable_AddMinModeRow(in_Row);
            }

            if (sSummaryLine != null)
            {
                in_wSummaryFile.WriteLine(sSummaryLine);
            }
        }
        /// <summary>
        /// The first line puts Period Info over the Nominal column, index 5. The second puts
        /// Accepted Range over Smallest: index 8 in the SVP layout, which has the extra Ave column,
        /// and index 7 otherwise. _filterType, not in_Filter, selects the layout.
        /// </summary>
        private void SummaryTable_WriteHeaderToFile(StreamWriter in_wSummaryFile, IxvotiaPostProcessFilterParams.FilterType in_Filter)
        {
            // write summary header to output file

            in_wSummaryFile.WriteLine(",,,,,Period Info");
            if (_filterType == IxvotiaPostProcessFilterParams.FilterType.SVP)
            {
                in_wSummaryFile.WriteLine(",,,,,,,,Accepted Range,,Sig Str");
            }
            else
            {
                in_wSummaryFile.WriteLine(",,,,,,,Accepted Range,,Sig Str");
            }

            string sSummaryHdr = BuildFilterSummaryHdrLineString();

            in_wSummaryFile.WriteLine(sSummaryHdr);
        }
        #endregion Public Methods
    }

}
