/*
 * Holds the header values of a receiver log file as strings, plus a second set of Line properties
 * numbered to match the header lines. GetVersion pulls the firmware version out of one header
 * line, and Clone gives a copy whose properties can be reassigned without touching the original.
 */
using System;

namespace WellaVik.Core.Models
{
    public class IxvotiaCsvHdrIn
    {
        #region String properties

        /// <summary>
        /// 1
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// 2
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 3
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 4
        /// </summary>
        public string FirmwareVer { get; set; }

        /// <summary>
        /// 5
        /// </summary>
        public string DspVer { get; set; }

        /// <summary>
        /// 6
        /// </summary>
        public string FileFormatVer { get; set; }

        /// <summary>
        /// 7.  Date in YYMMDD
        /// </summary>
        public string LogStartDate { get; set; }

        /// <summary>
        /// 8.  Time in hhmmss
        /// </summary>
        public string LogStartTime { get; set; }

        /// <summary>
        /// 9.  2 digit year (last 2 digits only)
        /// </summary>
        public string LogStartYr { get; set; }

        /// <summary>
        /// 10.  Date it ended in YYMMDD
        /// </summary>
        public string LogStopDate { get; set; }

        /// <summary>
        /// 1
        /// </summary>
        public string LineSiteName { get; set; }

        /// <summary>
        /// 2
        /// </summary>
        public string LineFileName { get; set; }

        /// <summary>
        /// 3
        /// </summary>
        public string LineSerialNum { get; set; }

        /// <summary>
        /// 4
        /// </summary>
        public string LineModelVersion { get; set; }

        /// <summary>
        /// 5
        /// </summary>
        public string LineDSP { get; set; }

        /// <summary>
        /// 6
        /// </summary>
        public string LineFormat { get; set; }

        /// <summary>
        /// 7.  yymmdd,hhmmss
        /// </summary>
        public string LineLogBeginning { get; set; }

        public string LogStartDateTime { get; set; }

        public string LogStartDateTime_Previous { get; set; }

        #endregion // String Fields

        #region Methods

        /// <summary>
        /// MemberwiseClone copies the property references; since every property is a string,
        /// reassigning one on the copy leaves the source unchanged.
        /// </summary>
        public IxvotiaCsvHdrIn Clone() => (IxvotiaCsvHdrIn)MemberwiseClone();

        /// <summary>
        /// Only the first matching receiver phrase in the chain is removed, and Replace drops every
        /// occurrence of it. The Mobile variant's phrase does not contain the plain phrase for the
        /// same model, so the order of the checks does not change the result.
        /// </summary>
        public void GetVersion(string in_Line)
        {
            var line = in_Line;
            if (line.Contains("ATS Sonic Receiver SR5000 Firmware v"))
            {
                FirmwareVer = line.Replace("ATS Sonic Receiver SR5000 Firmware v", "");
            }else if (line.Contains("ATS Sonic Receiver SR3000 Firmware v"))
            {
                FirmwareVer = line.Replace("ATS Sonic Receiver SR3000 Firmware v", "");
            }
            else if (line.Contains("ATS Sonic Receiver SR3001 Firmware v"))
            {
                FirmwareVer = line.Replace("ATS Sonic Receiver SR3001 Firmware v", "");
            }
            else if (line.Contains("ATS Sonic Receiver SR3017 Firmware v"))
            {
                FirmwareVer = line.Replace("ATS Sonic Receiver SR3017 Firmware v", "");
            }
            else if (line.Contains("ATS Sonic Receiver SR3017 Mobile Firmware v"))
            {
                FirmwareVer = line.Replace("ATS Sonic Receiver SR3017 Mobile Firmware v", "");
            }
            // Commas are stripped, so a version followed by a CSV separator keeps only the version
            // text. If no phrase matched, this works on the earlier FirmwareVer, which must then
            // already be set.
            FirmwareVer = FirmwareVer.Replace(",", "");
        }
        #endregion // Methods
    }
}
