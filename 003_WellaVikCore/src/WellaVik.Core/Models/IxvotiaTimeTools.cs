/*
 * Turns receiver date/time strings into second counts so times can be subtracted.
 * CalculateLogStartSecs pads the log header's start time into the layout TallySeconds expects, so
 * log start and record times are counted the same way. TallySeconds counts from the start of the
 * year and adds one year's seconds when a time falls in the year after the log's start year.
 * TimeDiffInSeconds splits two strings at fixed positions and subtracts their ToSeconds totals.
 * Every method reads fields at fixed character offsets, so the input layout has to match exactly.
 */
using System;
using System.Globalization;

namespace WellaVik.Core.Models
{
    internal static class IxvotiaTimeTools
    {
        public static double CalculateLogStartSecs(IxvotiaCsvHdrIn in_CsvHdr, ref string io_Msg)
        {
            // Adds the leading space and the six fractional-second digits that TallySeconds'
            // offsets expect. The start time must be laid out as two-digit month and day,
            // four-digit year, then hours, minutes and seconds, with one-character separators.
            return TallySeconds(" " + in_CsvHdr.LogStartDateTime + ".000000", ref io_Msg, in_CsvHdr);
        }



        /// <summary>
        /// Parses fixed offsets in a string with one leading character: month at 1, day at 4, the
        /// last two year digits at 9, hours at 12, minutes at 15, and nine characters of seconds at
        /// 18 (SS.ffffff). The separator characters are never checked. On any exception, io_Message
        /// is set and the total summed so far is returned; otherwise io_Message is untouched.
        /// </summary>
        public static double TallySeconds(string in_Time, ref string io_Message, IxvotiaCsvHdrIn in_CsvHdr)
        {
            bool _isLeapYear;
            string _time;
            string _year;
            string _month;
            string _day;
            string _hours;
            string _minutes;
            string _seconds;
            double _deltaYr;
            double _numLeapDays;
            double dayOffsetVal;
            string diagstr = "1000";
            double signedNumDays = 0.0;

            try
            {
                _time = in_Time;
                diagstr = "1100";

                _seconds = _time.Substring(18, 9);                              // isolate seconds
                _year = _time.Substring(9, 2);                                  // isolate year
                _month = _time.Substring(1, 2);                                 // isolate month

                diagstr = "1130";
                _day = _time.Substring(4, 2);                                   // isolate day of the month
                _hours = _time.Substring(12, 2);                                // isolate hours
                _minutes = _time.Substring(15, 2);                              // isolate minutes

                signedNumDays = Convert.ToDouble(_seconds, CultureInfo.InvariantCulture);      // convert seconds to signed double
                signedNumDays += Convert.ToDouble(_minutes, CultureInfo.InvariantCulture)*60.0;    // multiply # of minutes by #s of seconds in a min and add to signedNumDays
                diagstr = "1200";
                signedNumDays += Convert.ToDouble(_hours, CultureInfo.InvariantCulture)*60.0*60.0; // multiply # of hours by #s of seconds in an hr and add to signedNumDays
                // The day number itself, not day minus one, is multiplied by 86400. Because both
                // times are counted the same way, this offset drops out when two results are
                // subtracted.
                signedNumDays += Convert.ToDouble(_day, CultureInfo.InvariantCulture)*24.0*60.0*60.0; // Niave time difference calc: multiply # of days by number of sec in a day and add to signedNumDays


                //-----------------------------------------------
                //Leap Year Adjustment
                //  check cases where 2015 -> 2016 because when log_start_yr =2016 we don't want to count the leap day
                //-----------------------------------------------

                diagstr = "1300";
                double _yr = Convert.ToDouble(_year, CultureInfo.InvariantCulture);
                // The two-digit year from the string is compared directly with LogStartYr. Both
                // have to use the same number of digits for the difference to come out as 0 or 1.
                double _logYr = Convert.ToDouble(in_CsvHdr.LogStartYr, CultureInfo.InvariantCulture);
                _deltaYr = _yr - _logYr;
                _numLeapDays = 0.0;
                diagstr = "1400";
                // Only a difference of exactly one year adds anything: 366 days of seconds when
                // the start year is divisible by 4, otherwise 365. Example: start year 16 with a
                // time in year 17 adds 31,622,400. The same year, or two or more years later, adds
                // nothing.
                if (_logYr % 4.0 == 0)
                {
                    if (_deltaYr == 1.0) { _numLeapDays = 365.0 * 24.0 * 60.0 * 60.0 + (24.0 * 60.0 * 60.0); }
                }
                else
                {
                    if (_deltaYr == 1.0) { _numLeapDays = 365.0 * 24.0 * 60.0 * 60.0; }
                }

                _isLeapYear = false;
                // Divisibility by 4 alone decides whether February counts 29 days in the month
                // table below.
                if (_yr % 4.0 == 0)
                {
                    _isLeapYear = true;
                }
                if (_isLeapYear)
                {
                    dayOffsetVal = 29.0;
                }
                else
                {
                    dayOffsetVal = 28.0;
                }

                // Adds the days of all months before the given one. Example: month 3, day 2,
                // 01:00:00 in a leap year gives (31 + 29 + 2) × 86400 + 3600 = 5,360,400 seconds.
                // A month outside 1 to 12 adds nothing.
                switch (Convert.ToInt32(_month))                                                        // increment total # of secs as a function of month after the beginning of the year
                {                                
                    case 1:                                                                             // nothing for January
                        signedNumDays += 0.0;
                        break;
                        
                    case 2:                                                                             // # of sec accumulated in January
                        signedNumDays += ((31.0) * 24.0 * 60.0 * 60.0);
                        break;

                    case 3:                                                                             // # of sec accumulated in January and February
                        signedNumDays += (((31.0) + dayOffsetVal) * 24.0 * 60.0 * 60.0);
                        break;

                    case 4:                                                                             // etc....
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 5:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 6:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 7:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 8:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 9:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 10:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 11:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                        break;

                    case 12:
                        signedNumDays += (((31.0) + dayOffsetVal + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                        break;
                }

                signedNumDays += _numLeapDays;            //  Add in number of seconds for leap year
            }
            catch (Exception convExc)
            {
                io_Message = "Example Instruments Trident Receiver SR Series Status BoxError 06020200: " + convExc.Message + " Diag: TallySeconds - " + diagstr;
            }

            return signedNumDays;
        }


        

        /// <summary>
        /// Difference in seconds between two date/time strings (new minus old)
        /// </summary>
        public static double TimeDiffInSeconds(string OldDateTime, string NewDateTime)
        {
            double timeDiff = 0;
            try
            {
                // Both strings need one leading character, a ten-character date at 1, and the time
                // from 12 to the end. A malformed string throws inside this block, and the result
                // stays 0.
                string _oldDate = OldDateTime.Substring(1, 10);
                string _oldTime = OldDateTime.Substring(12, OldDateTime.Length - 12);
                
                double oldTotal = ToSeconds(_oldDate, _oldTime);

                string _newDate = NewDateTime.Substring(1, 10);
                string _newTime = NewDateTime.Substring(12, NewDateTime.Length - 12);

                double newTotal = ToSeconds(_newDate, _newTime);

                timeDiff = newTotal - oldTotal;
            }
            catch (Exception)
            {
            }
            return timeDiff;
        }

        /// <summary>
        /// Counts seconds from the start of 2000 using fixed offsets: date fields at 0 and 3 with a
        /// four-digit year at 6, and time fields for hours at 0, minutes at 3 and seconds at 6.
        /// Going by the arithmetic, the second date field is counted as days and the first selects
        /// the month total, whatever the variable names say. Example: first field 01, second 05,
        /// year 2000 and time 00:00:30 give 30 + 5 × 86400 = 432,030. Invalid fields throw to the
        /// caller.
        /// </summary>
        public static double ToSeconds(string _Date, string _Time)
        {
            
            double numsec;            

            string _hours = _Time.Substring(0, 2);
            string _minutes = _Time.Substring(3, 2);

            string _seconds;
            // Times shorter than 14 characters give whole seconds from two digits. Longer ones
            // take eight characters and turn the colon into a decimal point, so 12:34:56:789000
            // yields 56.78900.
            if (_Time.Length < 14)
            {
                _seconds = _Time.Substring(6, 2);
            }
            else
            {
                _seconds = _Time.Substring(6, 8);
                _seconds = _seconds.Replace(":", ".");
            }

            string _day = _Date.Substring(0, 2);
            string _month = _Date.Substring(3, 2);
            int year = Convert.ToInt32(_Date.Substring(6, 4), CultureInfo.InvariantCulture);

            numsec = Convert.ToDouble(_seconds, CultureInfo.InvariantCulture);      // convert seconds to signed double
            numsec += Convert.ToDouble(_minutes, CultureInfo.InvariantCulture) * 60.0;   
            numsec += Convert.ToDouble(_hours, CultureInfo.InvariantCulture) * 60.0 * 60.0; 
            numsec += Convert.ToDouble(_month, CultureInfo.InvariantCulture) * 24.0 * 60.0 * 60.0; 
            // Adds whole days from the start of 2000 to the start of the year, leap days included.
            // A year before 2000 makes this negative, and a year outside 1 to 9999 throws.
            numsec += (new DateTime(year, 1, 1) - new DateTime(2000, 1, 1)).TotalSeconds;            // the years since 2000
            // The month table below always counts February as 28 days. This line adds the leap day
            // when the first date field, the one that selects the month total, is past 2.
            if (DateTime.IsLeapYear(year) && Convert.ToInt32(_day, CultureInfo.InvariantCulture) > 2)
                numsec += 24.0 * 60.0 * 60.0;                                                       // 29 February, for the months after it

           switch (Convert.ToInt32(_day, CultureInfo.InvariantCulture))                                                        // increment total # of secs as a function of month after the beginning of the year
            {                                
                case 1:                                                                             // nothing for January
                    numsec += 0.0;
                    break;
                        
                case 2:                                                                             // # of sec accumulated in January
                    numsec += ((31.0) * 24.0 * 60.0 * 60.0);
                    break;

                case 3:                                                                             // # of sec accumulated in January and February
                    numsec += (((31.0) + 28.0) * 24.0 * 60.0 * 60.0);
                    break;

                case 4:                                                                             // etc....
                    numsec += (((31.0) + 28.0 + (31.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 5:
                    numsec += (((31.0) + 28.0 + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 6:
                    numsec += (((31.0) + 28.0 + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 7:
                    numsec += (((31.0) + 28.0 + (31.0) + (30.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 8:
                    numsec += (((31.0) + 28.0 + (31.0) + (30.0) + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 9:
                    numsec += (((31.0) + 28.0 + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 10:
                    numsec += ((31.0 + 28.0 + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 11:
                    numsec += ((31.0 + 28.0 + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0) + (31.0)) * 24.0 * 60.0 * 60.0);
                    break;

                case 12:
                    numsec += ((31.0 + 28.0 + (31.0) + (30.0) + (31.0) + (30.0) + (31.0) + (31.0) + (30.0) + (31.0) + (30.0)) * 24.0 * 60.0 * 60.0);
                    break;
            }
           return numsec;
        }
    }
}
