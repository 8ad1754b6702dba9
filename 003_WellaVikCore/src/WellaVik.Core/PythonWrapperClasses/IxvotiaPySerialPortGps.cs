/*
 * Starts a Python process that reads GPS data from a serial port, and turns its line-based output
 * into connection, error and position properties. Output lines arrive on a background thread
 * through OutputDataReceived. ReadScriptLine keeps only the newest FIX line under _fixLock, and
 * GetGpsDataAsync later takes that line, clears it and copies its fields into Latitude, Longitude
 * and AcqTime. Every method does its work synchronously and returns a completed task, and
 * CloseGpsPortAsync kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace WellaVik.Core.PythonWrapperClasses
{
    /// <summary>
    /// Runs the Python GPS reader (Python/pySerialGps.py, pyserial) on a serial port and parses its output.
    /// </summary>
    public class IxvotiaPySerialPortGps
    {
        private readonly Process _pyProcess;
        private readonly object _fixLock = new object();
        private string _lastFix;

        public bool IsConnected { get; private set; }
        public bool IsGpsError { get; private set; }
        public string ErrorStatus { get; private set; } = "";
        public string AcqTime { get; private set; } = "No Data";
        public string Latitude { get; private set; } = "No Data";
        public string Longitude { get; private set; } = "No Data";
        public string PythonPath { get; } = "/usr/bin/python3";
        public string PyScriptPath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Python", "pySerialGps.py");

        public IxvotiaPySerialPortGps(string baudRate, string comPort)
        {
            try
            {
                // The script path and port are quoted so each stays one argument even with spaces;
                // the baud rate is passed as is.
                _pyProcess = new Process
                {
                    StartInfo = new ProcessStartInfo(PythonPath, "\"" + PyScriptPath + "\" \"" + comPort + "\" " + baudRate)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };
                // The handler is attached before reading starts, so the first lines, such as OPEN,
                // reach ReadScriptLine.
                _pyProcess.OutputDataReceived += (sender, e) => ReadScriptLine(e.Data);
                _pyProcess.Start();
                _pyProcess.BeginOutputReadLine();
            }
            catch (Exception e)
            {
                // If starting fails, _pyProcess stays null, and CloseGpsPortAsync checks for that.
                IsGpsError = true;
                ErrorStatus = "Failed to start GPS function: " + e.Message;
            }
        }

        private void ReadScriptLine(string line)
        {
            // A null line marks the end of the process's output, meaning the script has ended. An
            // earlier ERROR message is kept instead of the generic one.
            if (line == null)
            {
                IsConnected = false;
                IsGpsError = true;
                if (ErrorStatus == "") { ErrorStatus = "Failed: the GPS function ended"; }
            }
            else if (line.StartsWith("OPEN "))
            {
                IsConnected = true;
            }
            else if (line.StartsWith("ERROR "))
            {
                // Drops the six-character "ERROR " prefix, so "ERROR port busy" gives "port busy".
                ErrorStatus = line.Substring(6);
            }
            else if (line.StartsWith("FIX "))
            {
                // Only the latest fix is kept, and an unread older one is overwritten.
                lock (_fixLock) { _lastFix = line; }
            }
        }

        public Task GetGpsDataAsync()
        {
            string fix;
            lock (_fixLock)
            {
                fix = _lastFix;
                // Because the line is taken and cleared under the lock, each fix is applied once.
                // With no new fix, the properties keep their previous values.
                _lastFix = null;
            }
            if (fix != null)
            {
                // "FIX 51.5 -0.12 12:00:01" splits into four parts, giving latitude 51.5,
                // longitude -0.12 and time 12:00:01.
                string[] parts = fix.Split(' ');
                Latitude = parts[1];
                Longitude = parts[2];
                AcqTime = parts[3];
            }
            return Task.CompletedTask;
        }

        public Task ClearTerminalBufferAsync()
        {
            // Discards a fix that has arrived but not been read, so the next GetGpsDataAsync uses
            // only newer output.
            lock (_fixLock) { _lastFix = null; }
            return Task.CompletedTask;
        }

        public Task CloseGpsPortAsync()
        {
            if (_pyProcess != null && !_pyProcess.HasExited)
            {
                _pyProcess.Kill();
            }
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}
