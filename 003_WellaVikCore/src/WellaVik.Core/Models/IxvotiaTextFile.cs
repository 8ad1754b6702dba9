/*
 * Builds log file paths stamped with the current local time and opens a file selection dialog.
 * CreateLogFile makes sure the directory exists and returns a path, but does not create the file
 * itself. SelectTextFile hands its arguments to the library's dialog wrapper and returns what it
 * gives back.
 */
using System;

namespace WellaVik.Core.Models
{
    using System.IO;

    public static class IxvotiaTextFile
    {
        /// <summary>
        /// The directory string is joined directly to the file name, so it needs a trailing
        /// separator. For example, a directory ending in a backslash, id "12" and hour resolution
        /// give SR12_yyMMdd_HH.csv inside it, and with GPS appended the name ends in _Gps.csv.
        /// </summary>
        public static string CreateLogFile(string initialDirectory, string idNumber, TimeStampResolutionE timeStampResolution, bool isAppendingGps)
        {
            
            DirectoryInfo directory = new DirectoryInfo(initialDirectory);
            if (!directory.Exists)
            {
                directory.Create();
            }

            string timeStamp;
            switch (timeStampResolution)
            {
                case TimeStampResolutionE.Day:
                    {
                        timeStamp = DateTime.Now.ToString("yyMMdd");
                        break;
                    }
                case TimeStampResolutionE.Hour:
                    {
                        timeStamp = DateTime.Now.ToString("yyMMdd_HH");
                        break;
                    }
                case TimeStampResolutionE.Minute:
                    {
                        timeStamp = DateTime.Now.ToString("yyMMdd_HHmm");
                        break;
                    }
                case TimeStampResolutionE.Second:
                    {
                        timeStamp = DateTime.Now.ToString("yyMMdd_HHmmss");
                        break;
                    }
                // Any resolution without its own case gets a stamp to the second, the same as
                // Second.
                default:
                    {
                        timeStamp = DateTime.Now.ToString("yyMMdd_HHmmss");
                        break;
                    }
                    
                       
            }
            if (isAppendingGps) { return string.Format(@initialDirectory + "SR" + idNumber + "_" + timeStamp + "_Gps.csv", timeStamp); }
            else { return string.Format(@initialDirectory + "SR" + idNumber + "_" + timeStamp + ".csv", timeStamp); }
        }
        public static string SelectTextFile(string initialDirectory, string title)
        {

            return Ixvotia.NetFramework_Lib.NetWrapper.SelectFileDialog(initialDirectory, title);

        }
    }
}
