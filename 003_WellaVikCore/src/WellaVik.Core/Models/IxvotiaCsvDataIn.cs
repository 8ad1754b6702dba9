/*
 * Parses one comma-separated detection record into named string fields, working backward from a
 * located column so that extra leading text still lands in the right fields. The constructor finds
 * the threshold column by testing where a G72 tag code sits, then steps down one column per field.
 * When the tag code is not where it expects, it uses placeholder sensor values instead. Leftover
 * leading columns are joined back into FileName, and Line and LineB write the fields back out as
 * comma-joined text in two layouts.
 */
using System;

namespace WellaVik.Core.Models
{
    public class IxvotiaCsvDataIn
    {
        #region Number fields

        private int _iSigStrength;

        /// <summary>
        /// Holds the parsed form of SigStrength; -99 marks text that could not be parsed.
        /// </summary>
        public int SigStrengthVal { get => _iSigStrength; set { _iSigStrength = value; } }

        private readonly string _Miles;

        #endregion // Number fields

        #region String fields

        public string FileName { get; set; }

        public string Miles { get; }

        public string SiteName1 { get; set; }

        public string SiteName2 { get; set; }

        public string SiteName3 { get; set; }

        public string DateTime { get; set; }

        public string TagCode { get; set; }

        public string SerialNum { get; set; }

        public string Tilt { get; set; }

        public string VBatt { get; set; }

        public string Temperature { get; set; }

        public string Pressure { get; set; }

        public string SigStrength { get; set; }

        public string BitPeriod { get; set; }

        public string Threshold { get; set; }

        public string TimeSinceLastDet { get; set; }

        #endregion // String fields

        #region ctors

        public IxvotiaCsvDataIn(string in_Line, bool in_Extra, string in_SerNum)
        {
            int index;
            string[] Parts = new string[30];
            SerialNum = in_SerNum;
            _Miles = "900 + " + Parts;
            Parts = in_Line.Split(',');

            if (in_Extra)
            {
                _Miles = "6";
            }

            // The G72 tag code position puts the threshold column seven further on: tag at 5 gives
            // 12, at 6 gives 13, at 4 gives 11. If none match, the second-to-last column is the
            // starting guess.
            index = 12;
            TagCode = Parts[5];
            if (!TagCode.Contains("G72"))
            {
                index = 13;
                TagCode = Parts[6];
                if (!TagCode.Contains("G72"))
                {
                    index = 11;
                    TagCode = Parts[4];
                    if (!TagCode.Contains("G72"))
                    {
                        index = Parts.Length - 2;
                    }
                }
            }

            _Miles = "1000";
            Threshold = Parts[index];
            // Steps back over empty or single-space columns, such as the empty string that a
            // trailing comma leaves after Split.
            while (Threshold == " " || Threshold == "")
            {
                index--;
                Threshold = Parts[index];
            }
            index--;

            _Miles = "1050";
            BitPeriod = Parts[index];
            index--;

            SigStrength = Parts[index];
            try
            {
                // Convert.ToInt16 throws on empty, non-numeric or out-of-range text (outside
                // -32768..32767), and each such case stores -99.
                SigStrengthVal = Convert.ToInt16(SigStrength);

            }catch(Exception e)
            {
                SigStrengthVal = -99;
            }
            index--;

            Pressure = Parts[index];
            index--;

            Temperature = Parts[index];
            index--;

            VBatt = Parts[index];
            index--;

            Tilt = Parts[index];
            index--;

            // After seven steps back from the threshold this column should hold the tag code; with
            // the tag at Parts[5], index walks from 12 down to 5.
            TagCode = Parts[index];
            // No G72 code here, so the tag comes from a fixed column and the sensor fields get
            // placeholders; the date is then read from column 4 or 5.
            if (!TagCode.Contains("G72"))
            {
                index = in_Extra ? 6 : 5;   // the Extra line starts with the Time Since Last Det field
                TagCode = Parts[index];
                Pressure = "na";
                Temperature = "na";
                VBatt = "na";
                Tilt = "na";
                SigStrength = "-99";
                SigStrengthVal = -99;
                BitPeriod = "0";
                Threshold = "0";
            }
            else
            {
                // Spaces are stripped from the tag code; LineB puts a leading space back when
                // writing.
                TagCode = TagCode.Replace(" ", "");
            }
            index--;


            // Now grab the date and time (before Siteanme 3)
            // Must account for data sets that are too old to contain site name tags
            DateTime = Parts[index];
            // Example with the tag at Parts[5]: date 4, site names 3, 2, 1, FileName 0, leaving
            // index at -1. With too few columns an index goes negative and throws, and the catch
            // takes FileName from column 0.
            try
            {
                index--;
                SiteName3 = Parts[index];
                index--;
                SiteName2 = Parts[index];
                index--;
                SiteName1 = Parts[index];
                index--;
                FileName = Parts[index];
                index--;
            }
            catch (Exception e)
            {
                FileName = Parts[0];
            }

            // Perhaps there is a filename with commas in it?  Try to fix 'er up!
            while (index > 0)
            {
                // Joins each column from the FileName column down to column 1 back into FileName
                // with commas, leaving index at 0 when the loop runs.
                FileName = Parts[index] + "," + FileName;
                index--;
            }

            // Make sure this is what we are looking at - for the Time Since Last Det field (Ixvotia Server uptime)
            if (in_Extra)
            {
                // With the tag at Parts[6], FileName ends at column 1 and index reaches 0, so
                // column 0 supplies this field.
                TimeSinceLastDet = Parts[index];
            }
        }
        #endregion // ctors

        #region Methods
        public string Line()
        {
            // Writes the fourteen fields in column order, TimeSinceLastDet first, each followed by
            // a comma, the last one included.
            return $"{TimeSinceLastDet}," +
             $"{FileName}," +
             $"{SiteName1}," +
             $"{SiteName2}," +
             $"{SiteName3}," +
             $"{DateTime}," +
             $"{TagCode}," +
             $"{Tilt}," +
             $"{VBatt}," +
             $"{Temperature}," +
             $"{Pressure}," +
             $"{SigStrength}," +
             $"{BitPeriod}," +
             $"{Threshold},";
        }

        public string LineB()
        {
            // Same order without TimeSinceLastDet; from the tag code on, each comma is followed by
            // a space, and the tag code gets a leading space.
            return $"{FileName}," +
             $"{SiteName1}," +
             $"{SiteName2}," +
             $"{SiteName3}," +
             $"{DateTime}," +
             $" {TagCode}, " +
             $"{Tilt}, " +
             $"{VBatt}, " +
             $"{Temperature}, " +
             $"{Pressure}, " +
             $"{SigStrength}, " +
             $"{BitPeriod}, " +
             $"{Threshold},";
        }
        #endregion
    }
}
