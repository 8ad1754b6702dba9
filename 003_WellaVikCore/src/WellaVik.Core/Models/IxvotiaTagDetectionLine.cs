/*
 * Holds one tag detection record with every field as a string, so parsing or converting the time,
 * pressure, position and other values is left to the code that uses it.
 */
using System;

namespace WellaVik.Core.Models
{
    public class IxvotiaTagDetectionLine
    {
        public string Internal          { get; set; }
        public string SiteName          { get; set; }
        /// <summary>
        /// This property's name hides System.DateTime inside the class, so any code added here must
        /// spell out System.DateTime to use the type.
        /// </summary>
        public string DateTime          { get; set; }
        public string TagCode           { get; set; }
        public string Tilt              { get; set; }
        public string BatteryVoltage    { get; set; }
        public string Temperature       { get; set; }
        public string Threshold         { get; set; }
        public string Pressure          { get; set; }
        public string SignalStrength    { get; set; }
        public string Frequency         { get; set; }
        public string Misc              { get; set; }
        public string Latitude          { get; set; }
        public string Longitude         { get; set; }
        public string TimeGpsRetrieved  { get; set; }
    }
}
