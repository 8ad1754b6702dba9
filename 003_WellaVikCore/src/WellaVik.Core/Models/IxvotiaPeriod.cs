/*
 * Derives timing figures from three timestamp strings: a reference time, a previous time and a
 * newest time. The constructor splits each string at fixed positions into a date and a time, then
 * converts both to seconds with IxvotiaTimeTools.ToSeconds. It stores the newest-minus-previous
 * gap as Period and the newest-minus-reference span divided by the detection count as AvePeriod.
 * All work happens once in the constructor; a failure leaves zeros and a message in ErrorMessage.
 */
using System;

namespace WellaVik.Core.Models
{
    internal class IxvotiaPeriod
    {
        private readonly double _Elapsed;
        private readonly double _Period;
        private readonly double _NewTimeInSecs;
        private readonly double _OldTimeInSecs;
        private readonly double _ToaTimeInSecs;
        private readonly double _AvePeriod;
        private readonly string _errorMessage;

        public string AvePeriod
        {
            get
            {
                // Values of 0.99 and up, and exactly zero, show two decimals, others three. "#"
                // drops a leading zero, e.g. 2.3456 gives "2.35", 0.5 gives ".500" and 0 gives
                // ".00".
                if (_AvePeriod > 0.99 || _AvePeriod == 0.0)
                    return Math.Round(_AvePeriod, 3).ToString("#.00");
                return Math.Round(_AvePeriod, 3).ToString("#.000");
            }
        }

        public string ErrorMessage => _errorMessage;

        public string Period
        {
            get
            {
                if (_Period > 0.99 || _Period == 0.0)
                    return Math.Round(_Period, 3).ToString("#.00");
                return Math.Round(_Period, 3).ToString("#.000");
            }
        }

        public IxvotiaPeriod(string ToaDateTime, string OldDateTime, string NewDateTime, int DetCnt)
        {
            var diag = "10";
            try
            {
                // Zeroed first so an early return or an exception still leaves defined results.
                _Period = 0.0;
                _Elapsed = 0.0;
                _AvePeriod = 0.0;
                // A null reference time returns with every result at zero and no error message.
                if (ToaDateTime == null)
                {
                    diag = "10000";
                    return;
                }

                diag = "10100";
                // Characters 1 to 10 are taken as the date and everything from index 12 as the
                // time; shorter strings throw into the catch.
                var Old_Date = OldDateTime.Substring(1, 10);
                var New_Date = NewDateTime.Substring(1, 10);
                var Toa_Date = ToaDateTime.Substring(1, 10);
                diag = "10200";
                var Old_Time = OldDateTime.Substring(12, OldDateTime.Length - 12);
                var New_Time = NewDateTime.Substring(12, NewDateTime.Length - 12);
                var Toa_Time = ToaDateTime.Substring(12, ToaDateTime.Length - 12);
                diag = "10300";
                _OldTimeInSecs = IxvotiaTimeTools.ToSeconds(Old_Date, Old_Time);
                _NewTimeInSecs = IxvotiaTimeTools.ToSeconds(New_Date, New_Time);
                _ToaTimeInSecs = IxvotiaTimeTools.ToSeconds(Toa_Date, Toa_Time);
                diag = "10400";
                _Elapsed = Elapsed(_NewTimeInSecs, _ToaTimeInSecs);
                _Period = Elapsed(_NewTimeInSecs, _OldTimeInSecs);
                diag = "10500";
                // A zero count is treated as 1, so AvePeriod then equals the whole span.
                if (DetCnt == 0)
                    DetCnt = 1;
                _AvePeriod = _Elapsed / DetCnt;
            }
            catch (Exception e)
            {
                _errorMessage = e.Message + " Diag:" + diag;
            }
        }

        public double Elapsed(double NewTime, double OldTime)
        {
            var Diff = NewTime - OldTime;
            // A negative gap counts as crossing a year boundary, so one year of seconds is added:
            // 31622400 if last year was a leap year, else 31536000. For example, -10 becomes
            // 31535990 after a common year.
            if (Diff < 0.0)
            {
                if (DateTime.IsLeapYear(DateTime.Today.Year - 1))
                    Diff += 31622400.0; // seconds in year
                else
                    Diff += 31536000.0; // seconds in year
            }

            return Diff;
        }
    }
}
