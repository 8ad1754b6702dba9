// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): answers the receiver discovery's
// queries on Win32_USBHub and Win32_PnPEntity with one row per simulated receiver that the file named by the
// environment variable TRIDENT_SIM_RECEIVERS lists as plugged in (the same setting as the SiUSBXp stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) => _query = queryString;

        public ManagementObjectCollection Get()
        {
            // Only the class name and one equality test are read from the query, and the select
            // list and any further conditions are ignored. The equality compares case-sensitively,
            // while WQL string comparisons ignore case.
            var query = Regex.Match(_query, @"from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
            var setting = Environment.GetEnvironmentVariable("TRIDENT_SIM_RECEIVERS");
            var serials = setting != null && File.Exists(setting)
                ? File.ReadAllLines(setting).Select(l => l.Trim()).Where(l => l.Length > 0)
                : Enumerable.Empty<string>();
            var rows = serials.Select(serial => new ManagementObject(query.Groups[1].Value, serial))
                .Where(row => !query.Groups[2].Success || Equals(row.GetPropertyValue(query.Groups[2].Value), query.Groups[3].Value));
            return new ManagementObjectCollection(rows.ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _rows;

        internal ManagementObjectCollection(List<ManagementObject> rows) => _rows = rows;

        public IEnumerator GetEnumerator() => _rows.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal ManagementObject(string wmiClass, string serial)
        {
            var deviceId = @"USB\VID_10C4&PID_EA61\" + serial;
            _values["DeviceID"] = deviceId;
            _values["PNPDeviceID"] = deviceId;
            _values["Description"] = "USBXpress Device";
            _values["Name"] = "USBXpress Device";
            _values["Status"] = "OK";
            if (wmiClass.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            {
                _values["PNPClass"] = "USBDevice";
                _values["ClassGuid"] = "{88bae032-5a81-49f0-bc3d-a4ff138216d6}";
            }
            Properties = _values.Select(v => new PropertyData(v.Key, v.Value)).ToList();
        }

        public IEnumerable<PropertyData> Properties { get; }

        /// <summary>
        /// An unknown property name gives null here, whereas System.Management throws a
        /// ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName) => _values.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
