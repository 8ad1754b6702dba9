/*
 * Turns a fixed-position date-time string into a DateTime and its text parts. Failures are
 * recorded in IsSuccessful and ErrorMessage instead of being thrown.
 */
using System;

namespace WellaVik.Core.Models
{
    public class IxvotiaSonicReceiverTimeStamp
        {
        private int _dayNum;
        private int _hrNum;
        private int _minNum;
        private int _monthNum;
        private int _secNum;
        private int _yearNum;
        public DateTime dtDateTime;
        public bool IsSuccessful{ get; set; }

        public string Day{ get; set; }
        public string Hr{ get; set; }
        public string Min{ get; set; }
        public string Mon{ get; set; }
        public string Sec{ get; set; }
        public string Yr{ get; set; }

        public string DateTimeStamp{ get; set; }
        public string ErrorMessage{ get; set; }

        /// <summary>
        /// Defaults every part to 1 January 2000, 00:00:00.
        /// </summary>
        public IxvotiaSonicReceiverTimeStamp()
            {
            try
                {
                IsSuccessful = false;
                Day = "01";
                Hr = "00";
                Min = "00";
                Mon = "01";
                Sec = "00";
                Yr = "2000";

                _dayNum = Convert.ToInt16(Day);
                _hrNum = Convert.ToInt16(Hr);
                _minNum = Convert.ToInt16(Min);
                _monthNum = Convert.ToInt16(Mon);
                _secNum = Convert.ToInt16(Sec);
                _yearNum = Convert.ToInt16(Yr);

                dtDateTime = new DateTime(_yearNum, _monthNum, _dayNum, _hrNum, _minNum, _secNum);
                IsSuccessful = true;
                }
            catch (Exception exTime)
                {
                ErrorMessage = "Error IxvotiaSonicReceiverTimeStamp 10: " + exTime.Message;
                }
            }

        /// <summary>
        /// Reads month from characters 1-2, day from 4-5, year from 7-10, hour from 12-13, minute
        /// from 15-16 and second from 18-19. The string therefore needs at least 20 characters, and
        /// characters 0, 3, 6, 11, 14 and 17 are not read.
        /// </summary>
        public IxvotiaSonicReceiverTimeStamp(string _datetimestamp)
            {
            try
                {
                IsSuccessful = false;
                DateTimeStamp = _datetimestamp;
                Day = DateTimeStamp.Substring(4, 2);
                Hr = DateTimeStamp.Substring(12, 2);
                Min = DateTimeStamp.Substring(15, 2);
                Mon = DateTimeStamp.Substring(1, 2);
                Sec = DateTimeStamp.Substring(18, 2);
                Yr = DateTimeStamp.Substring(7, 4);

                // A null or short string makes the substring step throw. Non-numeric parts make
                // Convert.ToInt16 throw, and out-of-range values such as month 13 make the
                // DateTime constructor throw. In every case IsSuccessful stays false and
                // ErrorMessage holds the exception text.
                _dayNum = Convert.ToInt16(Day);
                _hrNum = Convert.ToInt16(Hr);
                _minNum = Convert.ToInt16(Min);
                _monthNum = Convert.ToInt16(Mon);
                _secNum = Convert.ToInt16(Sec);
                _yearNum = Convert.ToInt16(Yr);

                dtDateTime = new DateTime(_yearNum, _monthNum, _dayNum, _hrNum, _minNum, _secNum);
                IsSuccessful = true;
                }
            catch (Exception exTime)
                {
                ErrorMessage = "Error IxvotiaSonicReceiverTimeStamp 20: " + exTime.Message;
                }
            }
        }
    }
