namespace WellaVik.Core.Models
{
    /// <summary>
    /// Data holder for sensor data
    /// </summary>
    public class IxvotiaSensorData
    {
        /// <summary>
        /// Readings are stored as unparsed strings; callers convert them as needed.
        /// </summary>
        public string Tilt { get; set; }
        public string VBatt { get; set; }
        public string Temp { get; set; }
        public string Pressure { get; set; }
    }
}
